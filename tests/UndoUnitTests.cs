/*
 * Tests of the parent and marker undo units, using two fakes. Manager logs the calls a unit makes
 * on it, and Unit writes its own name into that log when it is done. Each test builds units, calls
 * Do with a fresh Manager and compares the log, so the order of entries shows the replay order and
 * the opens and closes around it. Manager's other members throw, so any call to them fails the
 * test.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.OLE.Interop;
using garvetia;
using VSHub;
using Xunit;

namespace Tests
{
    public class UndoUnitTests
    {
        // Records what the parent unit asks of the manager; each child's Do writes its name
        private class Manager : IOleUndoManager
        {
            public readonly List<string> Log = new List<string>();
            public void Open(IOleParentUndoUnit pPUU) { Log.Add("open"); }
            /// <summary>
            /// fCommit is logged so the log shows whether the parent closed committed (1).
            /// </summary>
            public int Close(IOleParentUndoUnit pPUU, int fCommit) { Log.Add("close " + fCommit); return 0; }
            public void Add(IOleUndoUnit pUU) { Log.Add("add"); }
            public int GetOpenParentState(out uint pdwState) { throw new NotImplementedException(); }
            public void DiscardFrom(IOleUndoUnit pUU) { throw new NotImplementedException(); }
            public void UndoTo(IOleUndoUnit pUU) { throw new NotImplementedException(); }
            public void RedoTo(IOleUndoUnit pUU) { throw new NotImplementedException(); }
            public void EnumUndoable(out IEnumOleUndoUnits ppEnum) { throw new NotImplementedException(); }
            public void EnumRedoable(out IEnumOleUndoUnits ppEnum) { throw new NotImplementedException(); }
            public void GetLastUndoDescription(out string pBstr) { throw new NotImplementedException(); }
            public void GetLastRedoDescription(out string pBstr) { throw new NotImplementedException(); }
            public void Enable(int fEnable) { throw new NotImplementedException(); }
        }

        private class Unit : IOleUndoUnit
        {
            private readonly string m_strName;
            public Unit(string strName) { m_strName = strName; }
            /// <summary>
            /// The cast holds only for the Manager fake, which is the only manager these tests
            /// pass.
            /// </summary>
            public void Do(IOleUndoManager pUndoManager) { ((Manager)pUndoManager).Log.Add(m_strName); }
            public void GetDescription(out string pBstr) { pBstr = m_strName; }
            public void GetUnitType(out Guid pClsid, out int plID) { pClsid = Guid.Empty; plID = 0; }
            public void OnNextAdd() { }
        }

        [Fact]
        public void ParentUnitReplaysItsChildrenNewestFirstInsideAFreshParent()
        {
            // "first" is added before "second", and the expected log has "second" first. This
            // shows children replayed newest to oldest, inside one open and a committed close.
            var qParent = new netNGOleParentUndoUnit();
            qParent.Add(new Unit("first"));
            qParent.Add(new Unit("second"));
            var qManager = new Manager();

            qParent.Do(qManager);

            Assert.Equal(new[] { "open", "second", "first", "close 1" }, qManager.Log);
        }

        [Fact]
        public void NestedParentCollectsUnitsAndJoinsItsParentWhenCommitted()
        {
            var qOuter = new netNGOleParentUndoUnit();
            var qInner = new netNGOleParentUndoUnit();
            // While qInner is open, Add on qOuter goes into qInner. Closing with commit 1 returns
            // 0 and files qInner as a child of qOuter.
            qOuter.Open(qInner);
            qOuter.Add(new Unit("inside"));
            Assert.Equal(0, qOuter.Close(qInner, 1));
            // FindUnit returns 0 when the unit is found and non-zero when it is not.
            Assert.Equal(0, qOuter.FindUnit(qInner));
            Assert.NotEqual(0, qOuter.FindUnit(new Unit("other")));

            var qManager = new Manager();
            qOuter.Do(qManager);
            // Each parent opens itself on the manager around its children, so the nesting gives
            // two opens and two closes.
            Assert.Equal(new[] { "open", "open", "inside", "close 1", "close 1" }, qManager.Log);
        }

        [Fact]
        public void MarkerUnitLeavesANewMarkerWhenDone()
        {
            var qManager = new Manager();
            Guid g;
            int nID;
            // Separate instances are used for the type and for Do, so neither check depends on the
            // other's state.
            new netNGOleMarkerUndoUnit().GetUnitType(out g, out nID);
            new netNGOleMarkerUndoUnit().Do(qManager);
            Assert.Equal(NGUndo_Guids.CLSID_NGUndoMarkerUnit_Ten, g);
            // Doing a marker only adds one new unit to the manager.
            Assert.Equal(new[] { "add" }, qManager.Log);
        }
    }
}
