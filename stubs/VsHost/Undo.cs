// Stand-in for a text buffer's undo manager (IOleUndoManager) and its units: every buffer change is
// recorded as an edit unit whose Do reverses it (the reversing change is recorded in turn, on the redo
// stack while undoing); compound actions are parent units. Units are enumerated oldest first.
// Called members only; the others throw NotImplementedException.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;

namespace VsHost
{
	public sealed class UndoManager : IOleUndoManager
	{
		public readonly List<IOleUndoUnit> m_lUndo = new List<IOleUndoUnit>();
		public readonly List<IOleUndoUnit> m_lRedo = new List<IOleUndoUnit>();
		private readonly List<IOleParentUndoUnit> m_lOpen = new List<IOleParentUndoUnit>();
		private bool m_bUndoing;
		private bool m_bRedoing;

		public void Open(IOleParentUndoUnit qParent) { m_lOpen.Add(qParent); }

		public int Close(IOleParentUndoUnit qParent, int fCommit)
		{
			if (m_lOpen.Count == 0 || m_lOpen[m_lOpen.Count - 1] != qParent)
				return VSConstants.E_INVALIDARG;
			m_lOpen.RemoveAt(m_lOpen.Count - 1);
			ParentUnit p = qParent as ParentUnit;
			if (fCommit != 0 && (p == null || p.m_lChildren.Count > 0))
				Add(qParent);
			return VSConstants.S_OK;
		}

		// Into the open parent, else onto the redo stack while undoing and the undo stack otherwise
		public void Add(IOleUndoUnit qUnit)
		{
			if (m_lOpen.Count > 0)
				m_lOpen[m_lOpen.Count - 1].Add(qUnit);
			else if (m_bUndoing)
				m_lRedo.Add(qUnit);
			else
			{
				m_lUndo.Add(qUnit);
				if (!m_bRedoing)
					m_lRedo.Clear();
			}
		}

		public void UndoTo(IOleUndoUnit qUnit)
		{
			m_bUndoing = true;
			try { Unwind(m_lUndo, qUnit); } finally { m_bUndoing = false; }
		}

		public void RedoTo(IOleUndoUnit qUnit)
		{
			m_bRedoing = true;
			try { Unwind(m_lRedo, qUnit); } finally { m_bRedoing = false; }
		}

		// Does the units from the top of the stack down to qTo (only the top one for null)
		private void Unwind(List<IOleUndoUnit> lStack, IOleUndoUnit qTo)
		{
			if (qTo != null && !lStack.Contains(qTo))
				throw new COMException("Not on the stack", VSConstants.E_INVALIDARG);
			while (lStack.Count > 0)
			{
				IOleUndoUnit u = lStack[lStack.Count - 1];
				lStack.RemoveAt(lStack.Count - 1);
				u.Do(this);
				if (qTo == null || u == qTo)
					break;
			}
		}

		public void EnumUndoable(out IEnumOleUndoUnits qEnum) { qEnum = new UnitEnum(m_lUndo.ToArray()); }
		public void EnumRedoable(out IEnumOleUndoUnits qEnum) { qEnum = new UnitEnum(m_lRedo.ToArray()); }

		public void GetLastRedoDescription(out string strDesc)
		{
			if (m_lRedo.Count == 0)
				throw new COMException("Nothing to redo", VSConstants.E_FAIL);
			m_lRedo[m_lRedo.Count - 1].GetDescription(out strDesc);
		}

		public int GetOpenParentState(out uint a) { throw Shell.NI(); }
		public void DiscardFrom(IOleUndoUnit a) { throw Shell.NI(); }
		public void GetLastUndoDescription(out string a) { throw Shell.NI(); }
		public void Enable(int a) { throw Shell.NI(); }
	}

	// Undoes one buffer change: puts the old texts back, and the buffer's carets at its start
	public sealed class EditUnit : IOleUndoUnit
	{
		private readonly TextBuffer m_qBuffer;
		private readonly ChangeList m_qChanges;

		public EditUnit(TextBuffer qBuffer, ChangeList qChanges) { m_qBuffer = qBuffer; m_qChanges = qChanges; }

		public void Do(IOleUndoManager qManager)
		{
			List<Change> l = new List<Change>();
			foreach (ITextChange c in m_qChanges)
				l.Add(new Change(m_qBuffer.CurrentSnapshot, new Span(c.NewPosition, c.NewLength), c.OldText));
			m_qBuffer.Apply(l);
			foreach (View v in m_qBuffer.m_lViews)
				v.MoveCaret(new SnapshotPoint(m_qBuffer.CurrentSnapshot, l[0].NewPosition));
		}

		public void GetDescription(out string strDesc) { strDesc = "Edit"; }
		public void GetUnitType(out Guid g, out int nID) { g = Guid.Empty; nID = 0; }
		public void OnNextAdd() { }
	}

	// A compound action: its units are done newest first, inside a new parent
	public sealed class ParentUnit : IOleParentUndoUnit
	{
		public readonly List<IOleUndoUnit> m_lChildren = new List<IOleUndoUnit>();

		public void Add(IOleUndoUnit qUnit) { m_lChildren.Add(qUnit); }

		public void Do(IOleUndoManager qManager)
		{
			ParentUnit p = new ParentUnit();
			qManager.Open(p);
			for (int i = m_lChildren.Count - 1; i >= 0; --i)
				m_lChildren[i].Do(qManager);
			qManager.Close(p, 1);
		}

		public void GetDescription(out string strDesc) { strDesc = "Edit"; }
		public void GetUnitType(out Guid g, out int nID) { g = Guid.Empty; nID = 0; }
		public void OnNextAdd() { }
		public void Open(IOleParentUndoUnit a) { throw Shell.NI(); }
		public int Close(IOleParentUndoUnit a, int b) { throw Shell.NI(); }
		public int FindUnit(IOleUndoUnit a) { throw Shell.NI(); }
		public void GetParentState(out uint a) { throw Shell.NI(); }
	}

	public sealed class UnitEnum : IEnumOleUndoUnits
	{
		private readonly IOleUndoUnit[] m_aUnits;
		private int m_nNext;

		public UnitEnum(IOleUndoUnit[] aUnits) { m_aUnits = aUnits; }

		public int Next(uint celt, IOleUndoUnit[] rgelt, out uint pceltFetched)
		{
			pceltFetched = 0;
			while (pceltFetched < celt && m_nNext < m_aUnits.Length)
				rgelt[pceltFetched++] = m_aUnits[m_nNext++];
			return (pceltFetched == celt) ? VSConstants.S_OK : VSConstants.S_FALSE;
		}
		public int Skip(uint a) { throw Shell.NI(); }
		public int Reset() { throw Shell.NI(); }
		public void Clone(out IEnumOleUndoUnits a) { throw Shell.NI(); }
	}
}
