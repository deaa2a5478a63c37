/*
 * Implements two OLE undo units. The parent unit gathers child units in a list, and while a nested
 * parent is open it passes Open, Close, Add and GetParentState down to it, so groups can nest to
 * any depth. Undoing a parent opens a fresh parent on the undo manager, replays the children from
 * last to first inside it, then commits it. The opposite stack therefore gets one matching group.
 * Undoing a marker unit only adds a new marker, so the marker reappears on the opposite stack.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using VSHub;

namespace garvetia
{
    public class netNGOleParentUndoUnit : IOleParentUndoUnit
    {
        /// <summary>
        /// With children [A, B, C], the loop calls C.Do, then B.Do, then A.Do; any units those
        /// calls add go into the new parent opened just above.
        /// </summary>
        public virtual void Do(IOleUndoManager pUndoManager)
        {
            int iCtUndoUnits = m_Children.Count;
            netNGOleParentUndoUnit pngUnit;

            IOleParentUndoUnit pUnit = null;

            bool isOurs = false;

            if (pUndoManager != null )
            {
                pngUnit = new netNGOleParentUndoUnit();
                if (pngUnit != null )
                {
                    pUnit = pngUnit;
                    pUndoManager.Open(pngUnit);
                    isOurs = true;
                }
            }

            if (iCtUndoUnits > 0)
            {
                int idxUnit;
                do
                {
                    // idxUnit steps down from Count - 1 to 0, and the loop stops once iCtUndoUnits
                    // reaches 0.
                    idxUnit = iCtUndoUnits - 1;
                    m_Children[idxUnit].Do(pUndoManager);
                    iCtUndoUnits = idxUnit;
                }
                while (iCtUndoUnits > 0);
            }

            if (pUndoManager != null && isOurs )
            {
                // A commit flag of 1 makes the manager keep the finished group instead of
                // discarding it.
                pUndoManager.Close(pUnit, 1);
            }

        }       // STDMETHOD(Do)

        public virtual void GetDescription(out String pBstr)
        {
            pBstr = "ViEmu Marker";
        }       // STDMETHOD(GetDescription)

        public virtual void GetUnitType(out Guid pClsid, out int plID)
        {
            pClsid = NGUndo_Guids.CLSID_NGUndoParentUnit_Ten;
            plID = 0;
        }       // STDMETHOD(GetUnitType)


        public virtual void OnNextAdd()
        {
        }       // STDMETHOD(OnNextAdd)

        /// <summary>
        /// A nested parent that is already open receives the new one, so the newest group is always
        /// opened inside the deepest open one; a null argument is ignored.
        /// </summary>
        public virtual void Open(IOleParentUndoUnit pPUU)
        {
            if (pPUU != null )
            {
                IOleParentUndoUnit pUnit = this.m_srpOpenParentUndoUnit;
                if (pUnit != null )
                {
                    pUnit.Open(pPUU);
                }
                else
                {
                    m_srpOpenParentUndoUnit = pPUU;
                }
            }
        }       // STDMETHOD(Open)

        public virtual int Close(IOleParentUndoUnit pPUU, int fCommit)
        {
            int iResult;
            IOleParentUndoUnit pUnit = m_srpOpenParentUndoUnit;
            // With nothing nested open, the last child is told that an addition follows, and 1 is
            // returned, which the enclosing parent reads at the check below as this unit itself
            // being closed.
            if ( pUnit == null )
            {
                int iCt = m_Children.Count;
                if (iCt != 0)
                {
                    m_Children[(iCt-1)].OnNextAdd();
                }
                return 1;
            }

            iResult = pUnit.Close(pPUU, fCommit);

            // A result of 0 means a unit deeper down was closed, and it is returned unchanged;
            // negative error codes also pass through as they are.
            if ( iResult != 0 )
            {   // == SUCCESS
                if ( iResult == 1 ) // S_UNITCLOSED
                {
                    // The unit being closed must be the very one open here; a mismatch returns
                    // E_INVALIDARG and leaves it open.
                    if ( m_srpOpenParentUndoUnit != pPUU )
                    {
                        return VSConstants.E_INVALIDARG;
                    }
                    // Only a committed group becomes a child; an aborted one is dropped, though
                    // the open slot is still cleared.
                    if ( fCommit != 0 )
                    {
                        m_Children.Add((IOleUndoUnit)pPUU);
                    }
                    m_srpOpenParentUndoUnit = null;
                    iResult = VSConstants.S_OK;
                }
            }

            return iResult;

        }       // STDMETHOD(Close)

        public virtual void Add(IOleUndoUnit pUU)
        {
            IOleParentUndoUnit pUnit = m_srpOpenParentUndoUnit;
            // With no nested parent open, the previous last child gets OnNextAdd before the new
            // unit is appended, so children stay in the order they were added.
            if ( pUnit == null )
            {
                int iCt = m_Children.Count;
                if (iCt > 0)
                {
                    m_Children[(iCt-1)].OnNextAdd();
                }
                m_Children.Add(pUU);
            }
            else
            {   // Add to whatever our open parent is.
                pUnit.Add(pUU);
            }
        }       // STDMETHOD(Add)

        /// <summary>
        /// Only direct children are compared, by reference; units inside nested parents are not
        /// searched.
        /// </summary>
        public virtual int FindUnit(IOleUndoUnit pUU)
        {
            foreach ( IOleUndoUnit pCurUnit in m_Children )
            {
                if ( pUU == pCurUnit )
                {
                    return VSConstants.S_OK;
                }
            }
            return VSConstants.S_FALSE;
        }       // STDMETHOD(FindUnit)

        /// <summary>
        /// Reports the nested open parent's state, or 0 when nothing is nested.
        /// </summary>
        public virtual void GetParentState(out UInt32 dwState)
        {
            IOleParentUndoUnit pUnit = m_srpOpenParentUndoUnit;
            if ( pUnit != null )
            {
                pUnit.GetParentState(out dwState);
            }
            else
            {
                dwState = 0;
            }
        }       // STDMETHOD(GetParentState)

        /// <summary>
        /// Do walks this list from the end, so the most recently added unit is replayed first.
        /// </summary>
        private readonly List<IOleUndoUnit> m_Children = new List<IOleUndoUnit>();        // vector of IOleUndoUnit children.
        private IOleParentUndoUnit m_srpOpenParentUndoUnit;      // the open parent
    }       // class netNGOleParentUndoUnit

    public class netNGOleMarkerUndoUnit : IOleUndoUnit
    {
        /// <summary>
        /// A new marker is added with no group around it, so the marker sits as a single unit on
        /// the opposite stack.
        /// </summary>
        public virtual void Do(IOleUndoManager pUndoManager)
        {
            if (pUndoManager != null )
            {
                netNGOleMarkerUndoUnit pOleUndoMarkerUndoUnit;
                pOleUndoMarkerUndoUnit = new netNGOleMarkerUndoUnit();

                if (pOleUndoMarkerUndoUnit != null )
                {
                    pUndoManager.Add(pOleUndoMarkerUndoUnit);
                }
            }
        }       // STDMETHOD(Do)

        public virtual void GetDescription(out String pBstr)
        {
            pBstr = "ViEmu Marker";
        }       // STDMETHOD(GetDescription)

        public virtual void GetUnitType(out Guid pClsid, out int plID)
        {
            pClsid = NGUndo_Guids.CLSID_NGUndoMarkerUnit_Ten;
            plID = 0;
        }       // STDMETHOD(GetUnitType)

        public virtual void OnNextAdd()
        {
        }       // STDMETHOD(OnNextAdd)

    }       // class netNGOleMarkerUndoUnit

}       // namespace garvetia
