/*
 * Follows one text buffer's line changes through the IVsTextLinesEvents connection point and keeps
 * vi positions in step with them. Local marks live in a dictionary keyed by mark character, and
 * registered MarkBank structures are reached by raw pointer. OnChangeLineText moves both with
 * AdjustPos, then passes the same range to each registered Interceptor's BufAccess. Interceptors
 * and mark banks must be unregistered before they go away, because only references or pointers to
 * them are kept here.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using garvetia;

namespace VSHub
{
	// One per text buffer, shared by the buffer's views: tells their BufAccess objects about changes
	// and keeps the buffer's marks in step with them
	public sealed class Listener : IVsTextLinesEvents, IDisposable
	{
		private IVsTextLines m_qLines;
		private IConnectionPoint m_qConnectionPoint;
		/// <summary>
		/// The cookie from Advise, needed to Unadvise in Dispose.
		/// </summary>
		private uint m_uCookie;
		private readonly List<Interceptor> m_lInterceptors = new List<Interceptor>();
		private readonly Dictionary<sbyte, VI_TPos> m_dLocalMarks = new Dictionary<sbyte, VI_TPos>();
		/// <summary>
		/// Pointers are kept as IntPtr because C# pointer types cannot be generic type arguments,
		/// and the memory they point at is not owned here.
		/// </summary>
		private readonly List<IntPtr> m_lMarkBanks = new List<IntPtr>();

		public Listener(IVsTextLines qLines)
		{
			m_qLines = qLines;
			IConnectionPointContainer qCPC = qLines as IConnectionPointContainer;
			if (qCPC != null)
			{
				Guid guidEvents = typeof(IVsTextLinesEvents).GUID;
				qCPC.FindConnectionPoint(ref guidEvents, out m_qConnectionPoint);
				// A buffer that is not a connection point container, or offers no such point,
				// gives no change events.
				if (m_qConnectionPoint != null)
					m_qConnectionPoint.Advise(this, out m_uCookie);
			}
		}

		public IVsTextLines GetLines()
		{
			return m_qLines;
		}

		public void RegisterInterceptor(Interceptor qInt)
		{
			if (!m_lInterceptors.Contains(qInt))
				m_lInterceptors.Add(qInt);
		}

		public void UnregisterInterceptor(Interceptor qInt)
		{
			m_lInterceptors.Remove(qInt);
		}

		public unsafe bool GetLocalMark(sbyte ch, VI_TPos* plp)
		{
			VI_TPos pos;
			if (!m_dLocalMarks.TryGetValue(ch, out pos))
				return false;
			*plp = pos;
			return true;
		}

		public void SetLocalMark(sbyte ch, VI_TPos lp)
		{
			m_dLocalMarks[ch] = lp;
		}

		public void RemoveLocalMark(sbyte ch)
		{
			m_dLocalMarks.Remove(ch);
		}

		public unsafe void RegisterMarkBank(MarkBank* pmb)
		{
			if (!m_lMarkBanks.Contains((IntPtr)pmb))
				m_lMarkBanks.Add((IntPtr)pmb);
		}

		public unsafe void UnregisterMarkBank(MarkBank* pmb)
		{
			m_lMarkBanks.Remove((IntPtr)pmb);
		}

		// A position after the changed text moves with it; one inside the removed text goes to its start
		public static VI_TPos AdjustPos(VI_TPos pos, VI_TPos posStart, VI_TPos posOldEnd, VI_TPos posNewEnd)
		{
			// Worked case: a change starts at (2,4), with old end (2,10) and new end (3,1). (1,9)
			// stays where it is, and (2,6) lies in the removed text, so it goes to (2,4). (2,12)
			// shares the old end line and becomes (3,12-10+1) = (3,3). (5,7) shifts by the line
			// difference to (6,7).
			if (pos < posStart)
				return pos;
			if (pos < posOldEnd)
				return posStart;
			if (pos.line == posOldEnd.line)
				return new VI_TPos() { line = posNewEnd.line, col = pos.col - posOldEnd.col + posNewEnd.col };
			return new VI_TPos() { line = pos.line - posOldEnd.line + posNewEnd.line, col = pos.col };
		}

		public unsafe void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
		{
			try
			{
				// Only the first entry of the change array is used.
				TextLineChange c = pTextLineChange[0];
				VI_TPos posStart = new VI_TPos() { line = (uint)c.iStartLine, col = (uint)c.iStartIndex };
				VI_TPos posOldEnd = new VI_TPos() { line = (uint)c.iOldEndLine, col = (uint)c.iOldEndIndex };
				VI_TPos posNewEnd = new VI_TPos() { line = (uint)c.iNewEndLine, col = (uint)c.iNewEndIndex };

				// The keys are copied first because the dictionary is written to during the loop.
				foreach (sbyte ch in new List<sbyte>(m_dLocalMarks.Keys))
					m_dLocalMarks[ch] = AdjustPos(m_dLocalMarks[ch], posStart, posOldEnd, posNewEnd);
				foreach (IntPtr p in m_lMarkBanks)
				{
					MarkBank* pmb = (MarkBank*)p;
					// Each bank holds nMarks entries in parallel line and column arrays, which are
					// updated in place.
					for (int i = 0; i < pmb->nMarks; ++i)
					{
						VI_TPos pos = AdjustPos(new VI_TPos() { line = pmb->aLines[i], col = pmb->aCols[i] }, posStart, posOldEnd, posNewEnd);
						pmb->aLines[i] = pos.line;
						pmb->aCols[i] = pos.col;
					}
				}

				// Marks are adjusted before the views are told, so a view reacting to the change
				// already sees the moved marks.
				foreach (Interceptor qInt in m_lInterceptors)
				{
					if (qInt.GetBufAccess() != null)
						qInt.GetBufAccess().NotifyChange(posStart, posOldEnd, posNewEnd);
				}
			}
			catch (Exception e)
			{
				ExceptionHandling.HandleException(e);
			}
		}

		public void OnChangeLineAttributes(int iFirstLine, int iLastLine)
		{
		}

		public void Dispose()
		{
			if (m_qConnectionPoint != null)
				m_qConnectionPoint.Unadvise(m_uCookie);
			m_qConnectionPoint = null;
			// Local marks and mark bank pointers are kept; only the event link and the interceptor
			// list are dropped.
			m_lInterceptors.Clear();
		}
	}
}
