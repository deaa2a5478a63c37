// Stand-in for a Visual Studio text view: one object that is the view adapter (IVsTextView, with its
// command filter chain and compound actions) and the editor's IWpfTextView with its caret, selection,
// scroller, view model and buffer graph (the visual buffer is the text buffer). It has no renderer: a
// fixed viewport of c_nLines lines of LineHeight pixels, one view line per buffer line, and no
// adornment layers. At the end of its command chain it does the editor's default editing for the keys.
// Called members only; the others throw NotImplementedException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using TextBounds = Microsoft.VisualStudio.Text.Formatting.TextBounds;
using Cmd2K = Microsoft.VisualStudio.VSConstants.VSStd2KCmdID;

using VSHub;

namespace VsHost
{
	public sealed class View : IVsTextView, IWpfTextView, IVsCompoundAction, IOleCommandTarget, ITextCaret, ITextSelection,
		IViewScroller, ITextViewModel, IBufferGraph
	{
		public const int c_nLines = 20;
		private const double c_dLineHeight = 15;
		private readonly TextManager m_qTextManager;
		public readonly TextBuffer m_qBuffer;
		public readonly List<IOleCommandTarget> m_lFilters = new List<IOleCommandTarget>();
		private readonly List<ParentUnit> m_lCompoundActions = new List<ParentUnit>();
		// The caret is the selection's active end; no selection when the anchor is at the caret
		private SnapshotPoint m_ptCaret;
		private SnapshotPoint m_ptAnchor;
		private TextSelMode m_SelMode;
		private bool m_bCaretHidden;
		// Columns past the end of the caret's line (virtual space)
		private int m_nCaretVirtual;
		public int m_nTopLine;
		private ViewLines m_qViewLines;
		public readonly List<Region> m_lRegions = new List<Region>();
		// The view's taggers and classifier, as the editor made them
		public ViEmuSelectionTagger m_qSelectionTagger;
		public ViEmuHLSearchTagger m_qHLSearchTagger;
		public ViEmuClassifier m_qClassifier;

		public View(TextManager qTextManager, TextBuffer qBuffer)
		{
			m_qTextManager = qTextManager;
			m_qBuffer = qBuffer;
			m_ptCaret = m_ptAnchor = new SnapshotPoint(qBuffer.CurrentSnapshot, 0);
			qBuffer.m_lViews.Add(this);
		}

		// The start of the filter chain: the last filter added, or the view's own editing
		public IOleCommandTarget TopTarget { get { return (m_lFilters.Count > 0) ? m_lFilters[m_lFilters.Count - 1] : this; } }

		private SnapshotPoint Track(SnapshotPoint pt) { return pt.TranslateTo(m_qBuffer.CurrentSnapshot, PointTrackingMode.Positive); }
		public SnapshotPoint CaretPoint { get { return m_ptCaret = Track(m_ptCaret); } }
		public SnapshotSpan SelectionSpan
		{
			get
			{
				m_ptAnchor = Track(m_ptAnchor);
				return (m_ptAnchor < CaretPoint) ? new SnapshotSpan(m_ptAnchor, m_ptCaret) : new SnapshotSpan(m_ptCaret, m_ptAnchor);
			}
		}

		// Moves the caret, dropping the selection, and scrolls it into view
		public void MoveCaret(SnapshotPoint pt)
		{
			m_nCaretVirtual = 0;
			m_ptCaret = m_ptAnchor = pt;
			ScrollToCaret();
		}

		private void ScrollToCaret()
		{
			int nLine = CaretPoint.GetContainingLine().LineNumber;
			if (nLine < m_nTopLine)
				m_nTopLine = nLine;
			else if (nLine >= m_nTopLine + c_nLines)
				m_nTopLine = nLine - c_nLines + 1;
		}

		private void ScrollTo(int nTopLine)
		{
			m_nTopLine = Math.Max(0, Math.Min(nTopLine, m_qBuffer.CurrentSnapshot.LineCount - 1));
		}

		// A point of the current text; the column is kept within the line
		private SnapshotPoint PointAt(int nLine, int nCol)
		{
			ITextSnapshot s = m_qBuffer.CurrentSnapshot;
			ITextSnapshotLine qLine = s.GetLineFromLineNumber(Math.Max(0, Math.Min(nLine, s.LineCount - 1)));
			return qLine.Start + Math.Max(0, Math.Min(nCol, qLine.Length));
		}

		private static void LineCol(SnapshotPoint pt, out int nLine, out int nCol)
		{
			ITextSnapshotLine qLine = pt.GetContainingLine();
			nLine = qLine.LineNumber;
			nCol = pt - qLine.Start;
		}

		private bool IsLine(int nLine) { return nLine >= 0 && nLine < m_qBuffer.CurrentSnapshot.LineCount; }

		// IVsTextView
		public int GetBuffer(out IVsTextLines qLines) { qLines = m_qBuffer; return VSConstants.S_OK; }
		public int GetCaretPos(out int nLine, out int nCol)
		{
			LineCol(CaretPoint, out nLine, out nCol);
			if (m_ptCaret != m_ptCaret.GetContainingLine().End)
				m_nCaretVirtual = 0;
			nCol += m_nCaretVirtual;
			return VSConstants.S_OK;
		}

		public int SetCaretPos(int nLine, int nCol)
		{
			if (!IsLine(nLine))
				return VSConstants.E_INVALIDARG;
			MoveCaret(PointAt(nLine, nCol));
			m_nCaretVirtual = Math.Max(0, nCol - m_ptCaret.GetContainingLine().Length);
			return VSConstants.S_OK;
		}

		// S_OK when there is a selection
		public int GetSelection(out int nAnchorLine, out int nAnchorCol, out int nEndLine, out int nEndCol)
		{
			m_ptAnchor = Track(m_ptAnchor);
			LineCol(m_ptAnchor, out nAnchorLine, out nAnchorCol);
			LineCol(CaretPoint, out nEndLine, out nEndCol);
			return (m_ptAnchor != m_ptCaret) ? VSConstants.S_OK : VSConstants.S_FALSE;
		}

		public int SetSelection(int nAnchorLine, int nAnchorCol, int nEndLine, int nEndCol)
		{
			if (!IsLine(nAnchorLine) || !IsLine(nEndLine))
				return VSConstants.E_INVALIDARG;
			m_ptAnchor = PointAt(nAnchorLine, nAnchorCol);
			m_ptCaret = PointAt(nEndLine, nEndCol);
			m_nCaretVirtual = 0;
			ScrollToCaret();
			return VSConstants.S_OK;
		}

		public TextSelMode GetSelectionMode() { return m_SelMode; }
		/// <summary>
		/// The mode is only stored: box mode changes neither how selections are edited nor how they
		/// are reported.
		/// </summary>
		public int SetSelectionMode(TextSelMode mode) { m_SelMode = mode; return VSConstants.S_OK; }

		public int AddCommandFilter(IOleCommandTarget qFilter, out IOleCommandTarget qNext)
		{
			qNext = TopTarget;
			m_lFilters.Add(qFilter);
			return VSConstants.S_OK;
		}

		public int RemoveCommandFilter(IOleCommandTarget qFilter) { m_lFilters.Remove(qFilter); return VSConstants.S_OK; }
		public int SendExplicitFocus() { m_qTextManager.m_qActiveView = this; return VSConstants.S_OK; }

		// IWpfTextView
		public IAdornmentLayer GetAdornmentLayer(string strName) { return null; }
		// The same lines until the text or the viewport changes
		public IWpfTextViewLineCollection TextViewLines
		{
			get
			{
				if (m_qViewLines == null || !m_qViewLines.IsFor(this))
					m_qViewLines = new ViewLines(this);
				return m_qViewLines;
			}
		}
		public IViewScroller ViewScroller { get { return this; } }
		public ITextCaret Caret { get { return this; } }
		public ITextSelection Selection { get { return this; } }
		public ITextBuffer TextBuffer { get { return m_qBuffer; } }
		public IBufferGraph BufferGraph { get { return this; } }
		public ITextSnapshot TextSnapshot { get { return m_qBuffer.CurrentSnapshot; } }
		public ITextSnapshot VisualSnapshot { get { return m_qBuffer.CurrentSnapshot; } }
		public ITextViewModel TextViewModel { get { return this; } }
		public double ViewportHeight { get { return c_nLines * c_dLineHeight; } }
		public double LineHeight { get { return c_dLineHeight; } }
		// Nothing is laid out or drawn, so there is no layout to report
		public event EventHandler<TextViewLayoutChangedEventArgs> LayoutChanged { add { } remove { } }

		/// <summary>
		/// Only Top is told apart from every other position, and the pixel distance is rounded to
		/// whole 15-pixel lines, so the line always lands on a line boundary; the editor positions
		/// it by pixels.
		/// </summary>
		public void DisplayTextLineContainingBufferPosition(SnapshotPoint pt, double dDistance, ViewRelativePosition relativeTo)
		{
			int nLine = Track(pt).GetContainingLine().LineNumber;
			int nOffset = (int)Math.Round(dDistance / c_dLineHeight);
			ScrollTo((relativeTo == ViewRelativePosition.Top) ? nLine - nOffset : nLine - c_nLines + 1 + nOffset);
		}

		// IVsCompoundAction: a parent unit open on the undo manager
		public int OpenCompoundAction(string strDescription)
		{
			ParentUnit p = new ParentUnit();
			m_lCompoundActions.Add(p);
			m_qBuffer.m_qUndoManager.Open(p);
			return VSConstants.S_OK;
		}

		public int CloseCompoundAction()
		{
			if (m_lCompoundActions.Count == 0)
				return VSConstants.E_UNEXPECTED;
			ParentUnit p = m_lCompoundActions[m_lCompoundActions.Count - 1];
			m_lCompoundActions.Remove(p);
			return m_qBuffer.m_qUndoManager.Close(p, 1);
		}

		/// <summary>
		/// Empty, since this stub keeps no pending edits to flush.
		/// </summary>
		public int FlushEditActions() { return VSConstants.S_OK; }

		// IOleCommandTarget: the end of the chain, the editor's own handling
		public int QueryStatus(ref Guid guidGroup, uint cCmds, OLECMD[] aCmds, IntPtr pCmdText)
		{
			for (int i = 0; i < cCmds; ++i)
			{
				bool bUndo = guidGroup == VSConstants.GUID_VSStandardCommandSet97 && aCmds[i].cmdID == (uint)VSConstants.VSStd97CmdID.Undo;
				aCmds[i].cmdf = bUndo ? (uint)(OLECMDF.OLECMDF_SUPPORTED | (m_qBuffer.m_qUndoManager.m_lUndo.Count > 0 ? OLECMDF.OLECMDF_ENABLED : 0)) : 0;
			}
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Only the VSStd2K commands in the switch are carried out, with no completion, autoformat
		/// or smart indent; others give OLECMDERR_E_NOTSUPPORTED, and other groups
		/// OLECMDERR_E_UNKNOWNGROUP.
		/// </summary>
		public int Exec(ref Guid guidGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			if (guidGroup != VSConstants.VSStd2K)
				return (int)Constants.OLECMDERR_E_UNKNOWNGROUP;
			int nLine, nCol;
			GetCaretPos(out nLine, out nCol);
			SnapshotPoint ptCaret = CaretPoint;
			ITextSnapshotLine qLine = ptCaret.GetContainingLine();
			switch ((Cmd2K)nCmdID)
			{
				case Cmd2K.TYPECHAR:
					char ch = (char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn);
					// Characters below a space are dropped; a typed character replaces any
					// selection, or in overtype the character at the caret.
					if (ch >= ' ')
						Type(ch.ToString(), m_qTextManager.m_ViewPrefs.fOvertype != 0);
					break;
				case Cmd2K.RETURN: Type(NewLine(), false); break;
				case Cmd2K.TAB:
					// Tab always types at the caret, replacing any selection, rather than
					// indenting the selected lines; with spaces it pads to the next stop, so
					// column 6 with a tab size of 4 gives 4 - 6 % 4 = 2 spaces.
					uint uTab = m_qTextManager.m_LangPrefs.uTabSize;
					Type(m_qTextManager.m_LangPrefs.fInsertTabs != 0 ? "\t" : new string(' ', (int)(uTab - nCol % uTab)), false);
					break;
				case Cmd2K.BACKSPACE:
					// Backspace at a line's start joins it to the previous line; at the very start
					// of the text, nothing is deleted.
					if (SelectionSpan.IsEmpty && ptCaret.Position > 0)
						m_ptAnchor = (ptCaret == qLine.Start) ? m_qBuffer.CurrentSnapshot.GetLineFromLineNumber(nLine - 1).End : ptCaret - 1;
					Type("", false);
					break;
				case Cmd2K.DELETE:
					if (SelectionSpan.IsEmpty)
						m_ptAnchor = (ptCaret == qLine.End) ? qLine.EndIncludingLineBreak : ptCaret + 1;
					Type("", false);
					break;
				case Cmd2K.LEFT: MoveCaret((ptCaret == qLine.Start) ? (IsLine(nLine - 1) ? PointAt(nLine - 1, int.MaxValue) : ptCaret) : ptCaret - 1); break;
				case Cmd2K.RIGHT: MoveCaret((ptCaret == qLine.End) ? (IsLine(nLine + 1) ? PointAt(nLine + 1, 0) : ptCaret) : ptCaret + 1); break;
				// Up and Down keep the column, virtual columns included, clamped to the target
				// line; they track no x position, and a preferred column is lost after a short
				// line.
				case Cmd2K.UP: MoveCaret(PointAt(nLine - 1, nCol)); break;
				case Cmd2K.DOWN: MoveCaret(PointAt(nLine + 1, nCol)); break;
				case Cmd2K.HOME: case Cmd2K.BOL: MoveCaret(qLine.Start); break;
				case Cmd2K.END: case Cmd2K.EOL: MoveCaret(qLine.End); break;
				// Page keys scroll by a whole viewport and then move the caret by the same number
				// of lines; near either end, both clamp to the text.
				case Cmd2K.PAGEUP: ScrollTo(m_nTopLine - c_nLines); MoveCaret(PointAt(nLine - c_nLines, nCol)); break;
				case Cmd2K.PAGEDN: ScrollTo(m_nTopLine + c_nLines); MoveCaret(PointAt(nLine + c_nLines, nCol)); break;
				// The _EXT keys move only the caret end, so the anchor stays and the selection
				// grows or shrinks.
				case Cmd2K.UP_EXT: m_ptCaret = PointAt(nLine - 1, nCol); m_nCaretVirtual = 0; ScrollToCaret(); break;
				case Cmd2K.DOWN_EXT: m_ptCaret = PointAt(nLine + 1, nCol); m_nCaretVirtual = 0; ScrollToCaret(); break;
				// Cancel only drops the selection; the caret does not move.
				case Cmd2K.CANCEL: m_ptAnchor = ptCaret; break;
				default: return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
			}
			return VSConstants.S_OK;
		}

		// Replaces the selection (or, overtyping, the character at the caret) with the text; the caret
		// goes after it
		private void Type(string strText, bool bOvertype)
		{
			// Typing in virtual space inserts at the line's end, with no padding spaces.
			SnapshotSpan span = SelectionSpan;
			if (bOvertype && span.IsEmpty && span.Start < span.Start.GetContainingLine().End)
				span = new SnapshotSpan(span.Start, 1);
			if (span.IsEmpty && strText == "")
				return;
			ITextSnapshot s = m_qBuffer.Replace(span, strText);
			MoveCaret(new SnapshotPoint(s, span.Start + strText.Length));
		}

		// The buffer's first line break, or CRLF
		private string NewLine()
		{
			string str = m_qBuffer.CurrentSnapshot.GetLineFromLineNumber(0).GetLineBreakText();
			return (str != "") ? str : "\r\n";
		}

		// ITextCaret (its position is not reported: nothing draws it)
		public bool IsHidden { get { return m_bCaretHidden; } set { m_bCaretHidden = value; } }
		public event EventHandler<CaretPositionChangedEventArgs> PositionChanged { add { } remove { } }

		// ITextSelection
		public void Select(SnapshotSpan span, bool bReversed)
		{
			// bReversed puts the caret at the span's start; the selection mode is left unchanged.
			m_ptAnchor = bReversed ? span.End : span.Start;
			m_ptCaret = bReversed ? span.Start : span.End;
			m_nCaretVirtual = 0;
			ScrollToCaret();
		}

		// IViewScroller
		public void ScrollViewportVerticallyByLines(ScrollDirection dir, int nLines)
		{
			ScrollTo(m_nTopLine + ((dir == ScrollDirection.Down) ? nLines : -nLines));
		}

		public bool ScrollViewportVerticallyByPage(ScrollDirection dir)
		{
			int nTop = m_nTopLine;
			ScrollViewportVerticallyByLines(dir, c_nLines);
			return nTop != m_nTopLine;
		}

		// ITextViewModel and IBufferGraph: the visual buffer is the text buffer
		public ITextBuffer EditBuffer { get { return m_qBuffer; } }
		public ITextBuffer VisualBuffer { get { return m_qBuffer; } }
		public SnapshotPoint GetNearestPointInVisualBuffer(SnapshotPoint pt) { return Track(pt); }
		public SnapshotPoint? MapDownToBuffer(SnapshotPoint pt, PointTrackingMode mode, ITextBuffer qTarget, PositionAffinity affinity)
		{
			// Maps only into this view's own buffer, and any other target gives null, since there
			// is no projection graph.
			return (qTarget == m_qBuffer) ? pt.TranslateTo(m_qBuffer.CurrentSnapshot, mode) : (SnapshotPoint?)null;
		}

		public int CloseView() { throw Shell.NI(); }
		public int Initialize(IVsTextLines a, IntPtr b, uint c, INITVIEW[] d) { throw Shell.NI(); }
		public int GetSelectionSpan(TextSpan[] a) { throw Shell.NI(); }
		public int ClearSelection(int a) { throw Shell.NI(); }
		public int CenterLines(int a, int b) { throw Shell.NI(); }
		public int GetSelectedText(out string a) { throw Shell.NI(); }
		public int GetSelectionDataObject(out Microsoft.VisualStudio.OLE.Interop.IDataObject a) { throw Shell.NI(); }
		public int GetTextStream(int a, int b, int c, int d, out string e) { throw Shell.NI(); }
		public int SetBuffer(IVsTextLines a) { throw Shell.NI(); }
		public IntPtr GetWindowHandle() { throw Shell.NI(); }
		public int GetScrollInfo(int a, out int b, out int c, out int d, out int e) { throw Shell.NI(); }
		public int SetScrollPosition(int a, int b) { throw Shell.NI(); }
		public int UpdateCompletionStatus(IVsCompletionSet a, uint b) { throw Shell.NI(); }
		public int UpdateTipWindow(IVsTipWindow a, uint b) { throw Shell.NI(); }
		public int GetWordExtent(int a, int b, uint c, TextSpan[] d) { throw Shell.NI(); }
		public int RestrictViewRange(int a, int b, IVsViewRangeClient c) { throw Shell.NI(); }
		public int ReplaceTextOnLine(int a, int b, int c, string d, int e) { throw Shell.NI(); }
		public int GetLineAndColumn(int a, out int b, out int c) { throw Shell.NI(); }
		public int GetNearestPosition(int a, int b, out int c, out int d) { throw Shell.NI(); }
		public int UpdateViewFrameCaption() { throw Shell.NI(); }
		public int CenterColumns(int a, int b, int c) { throw Shell.NI(); }
		public int EnsureSpanVisible(TextSpan a) { throw Shell.NI(); }
		public int PositionCaretForEditing(int a, int b) { throw Shell.NI(); }
		public int GetPointOfLineColumn(int a, int b, POINT[] c) { throw Shell.NI(); }
		public int GetLineHeight(out int a) { throw Shell.NI(); }
		public int HighlightMatchingBrace(uint a, uint b, TextSpan[] c) { throw Shell.NI(); }
		public int SetTopLine(int a) { throw Shell.NI(); }
		public ISpaceReservationManager GetSpaceReservationManager(string a) { throw Shell.NI(); }
		public IWpfTextViewLine GetTextViewLineContainingBufferPosition(SnapshotPoint a) { throw Shell.NI(); }
		public FrameworkElement VisualElement { get { throw Shell.NI(); } }
		public Brush Background { get { throw Shell.NI(); } set { throw Shell.NI(); } }
		public IFormattedLineSource FormattedLineSource { get { throw Shell.NI(); } }
		public ILineTransformSource LineTransformSource { get { throw Shell.NI(); } }
		public double ZoomLevel { get { throw Shell.NI(); } set { throw Shell.NI(); } }
		public event EventHandler<BackgroundBrushChangedEventArgs> BackgroundBrushChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler<ZoomLevelChangedEventArgs> ZoomLevelChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public void DisplayTextLineContainingBufferPosition(SnapshotPoint a, double b, ViewRelativePosition c, double? d, double? e) { throw Shell.NI(); }
		public SnapshotSpan GetTextElementSpan(SnapshotPoint a) { throw Shell.NI(); }
		public void Close() { throw Shell.NI(); }
		public void QueueSpaceReservationStackRefresh() { throw Shell.NI(); }
		ITextViewLine ITextView.GetTextViewLineContainingBufferPosition(SnapshotPoint a) { throw Shell.NI(); }
		public bool InLayout { get { throw Shell.NI(); } }
		ITextViewLineCollection ITextView.TextViewLines { get { throw Shell.NI(); } }
		public ITrackingSpan ProvisionalTextHighlight { get { throw Shell.NI(); } set { throw Shell.NI(); } }
		public ITextViewRoleSet Roles { get { throw Shell.NI(); } }
		public ITextDataModel TextDataModel { get { throw Shell.NI(); } }
		public double MaxTextRightCoordinate { get { throw Shell.NI(); } }
		public double ViewportLeft { get { throw Shell.NI(); } set { throw Shell.NI(); } }
		public double ViewportTop { get { throw Shell.NI(); } }
		public double ViewportRight { get { throw Shell.NI(); } }
		public double ViewportBottom { get { throw Shell.NI(); } }
		public double ViewportWidth { get { throw Shell.NI(); } }
		public bool IsClosed { get { throw Shell.NI(); } }
		public IEditorOptions Options { get { throw Shell.NI(); } }
		public bool IsMouseOverViewOrAdornments { get { throw Shell.NI(); } }
		public bool HasAggregateFocus { get { throw Shell.NI(); } }
		public event EventHandler ViewportLeftChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler ViewportHeightChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler ViewportWidthChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler<MouseHoverEventArgs> MouseHover { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler Closed { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler LostAggregateFocus { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler GotAggregateFocus { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public PropertyCollection Properties { get { throw Shell.NI(); } }
		public int AbortCompoundAction() { throw Shell.NI(); }
		public void EnsureVisible() { throw Shell.NI(); }
		public CaretPosition MoveTo(ITextViewLine a, double b) { throw Shell.NI(); }
		public CaretPosition MoveTo(ITextViewLine a, double b, bool c) { throw Shell.NI(); }
		public CaretPosition MoveTo(ITextViewLine a) { throw Shell.NI(); }
		public CaretPosition MoveTo(SnapshotPoint a) { throw Shell.NI(); }
		public CaretPosition MoveTo(SnapshotPoint a, PositionAffinity b) { throw Shell.NI(); }
		public CaretPosition MoveTo(SnapshotPoint a, PositionAffinity b, bool c) { throw Shell.NI(); }
		public CaretPosition MoveTo(VirtualSnapshotPoint a) { throw Shell.NI(); }
		public CaretPosition MoveTo(VirtualSnapshotPoint a, PositionAffinity b) { throw Shell.NI(); }
		public CaretPosition MoveTo(VirtualSnapshotPoint a, PositionAffinity b, bool c) { throw Shell.NI(); }
		public CaretPosition MoveToPreferredCoordinates() { throw Shell.NI(); }
		public CaretPosition MoveToNextCaretPosition() { throw Shell.NI(); }
		public CaretPosition MoveToPreviousCaretPosition() { throw Shell.NI(); }
		public ITextViewLine ContainingTextViewLine { get { throw Shell.NI(); } }
		public double Left { get { throw Shell.NI(); } }
		public double Width { get { throw Shell.NI(); } }
		public double Right { get { throw Shell.NI(); } }
		public double Top { get { throw Shell.NI(); } }
		public double Height { get { throw Shell.NI(); } }
		public double Bottom { get { throw Shell.NI(); } }
		public CaretPosition Position { get { throw Shell.NI(); } }
		public bool OverwriteMode { get { throw Shell.NI(); } }
		public bool InVirtualSpace { get { throw Shell.NI(); } }
		public void Select(VirtualSnapshotPoint a, VirtualSnapshotPoint b) { throw Shell.NI(); }
		public VirtualSnapshotSpan? GetSelectionOnTextViewLine(ITextViewLine a) { throw Shell.NI(); }
		public void Clear() { throw Shell.NI(); }
		public ITextView TextView { get { throw Shell.NI(); } }
		public NormalizedSnapshotSpanCollection SelectedSpans { get { throw Shell.NI(); } }
		public ReadOnlyCollection<VirtualSnapshotSpan> VirtualSelectedSpans { get { throw Shell.NI(); } }
		public VirtualSnapshotSpan StreamSelectionSpan { get { throw Shell.NI(); } }
		public TextSelectionMode Mode { get { throw Shell.NI(); } set { throw Shell.NI(); } }
		public bool IsReversed { get { throw Shell.NI(); } }
		public bool IsEmpty { get { throw Shell.NI(); } }
		public bool IsActive { get { throw Shell.NI(); } set { throw Shell.NI(); } }
		public bool ActivationTracksFocus { get { throw Shell.NI(); } set { throw Shell.NI(); } }
		public VirtualSnapshotPoint ActivePoint { get { throw Shell.NI(); } }
		public VirtualSnapshotPoint AnchorPoint { get { throw Shell.NI(); } }
		public VirtualSnapshotPoint Start { get { throw Shell.NI(); } }
		public VirtualSnapshotPoint End { get { throw Shell.NI(); } }
		public event EventHandler SelectionChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public void ScrollViewportVerticallyByPixels(double a) { throw Shell.NI(); }
		public void ScrollViewportVerticallyByLine(ScrollDirection a) { throw Shell.NI(); }
		public void ScrollViewportHorizontallyByPixels(double a) { throw Shell.NI(); }
		public void EnsureSpanVisible(SnapshotSpan a) { throw Shell.NI(); }
		public void EnsureSpanVisible(SnapshotSpan a, EnsureSpanVisibleOptions b) { throw Shell.NI(); }
		public void EnsureSpanVisible(VirtualSnapshotSpan a, EnsureSpanVisibleOptions b) { throw Shell.NI(); }
		public bool IsPointInVisualBuffer(SnapshotPoint a, PositionAffinity b) { throw Shell.NI(); }
		public SnapshotPoint GetNearestPointInVisualSnapshot(SnapshotPoint a, ITextSnapshot b, PointTrackingMode c) { throw Shell.NI(); }
		public ITextDataModel DataModel { get { throw Shell.NI(); } }
		public ITextBuffer DataBuffer { get { throw Shell.NI(); } }
		public void Dispose() { throw Shell.NI(); }
		public Collection<ITextBuffer> GetTextBuffers(Predicate<ITextBuffer> a) { throw Shell.NI(); }
		public IMappingPoint CreateMappingPoint(SnapshotPoint a, PointTrackingMode b) { throw Shell.NI(); }
		public IMappingSpan CreateMappingSpan(SnapshotSpan a, SpanTrackingMode b) { throw Shell.NI(); }
		public SnapshotPoint? MapDownToSnapshot(SnapshotPoint a, PointTrackingMode b, ITextSnapshot c, PositionAffinity d) { throw Shell.NI(); }
		public SnapshotPoint? MapDownToFirstMatch(SnapshotPoint a, PointTrackingMode b, Predicate<ITextSnapshot> c, PositionAffinity d) { throw Shell.NI(); }
		public SnapshotPoint? MapDownToInsertionPoint(SnapshotPoint a, PointTrackingMode b, Predicate<ITextSnapshot> c) { throw Shell.NI(); }
		public NormalizedSnapshotSpanCollection MapDownToBuffer(SnapshotSpan a, SpanTrackingMode b, ITextBuffer c) { throw Shell.NI(); }
		public NormalizedSnapshotSpanCollection MapDownToSnapshot(SnapshotSpan a, SpanTrackingMode b, ITextSnapshot c) { throw Shell.NI(); }
		public NormalizedSnapshotSpanCollection MapDownToFirstMatch(SnapshotSpan a, SpanTrackingMode b, Predicate<ITextSnapshot> c) { throw Shell.NI(); }
		public SnapshotPoint? MapUpToBuffer(SnapshotPoint a, PointTrackingMode b, PositionAffinity c, ITextBuffer d) { throw Shell.NI(); }
		public SnapshotPoint? MapUpToSnapshot(SnapshotPoint a, PointTrackingMode b, PositionAffinity c, ITextSnapshot d) { throw Shell.NI(); }
		public SnapshotPoint? MapUpToFirstMatch(SnapshotPoint a, PointTrackingMode b, Predicate<ITextSnapshot> c, PositionAffinity d) { throw Shell.NI(); }
		public NormalizedSnapshotSpanCollection MapUpToBuffer(SnapshotSpan a, SpanTrackingMode b, ITextBuffer c) { throw Shell.NI(); }
		public NormalizedSnapshotSpanCollection MapUpToSnapshot(SnapshotSpan a, SpanTrackingMode b, ITextSnapshot c) { throw Shell.NI(); }
		public NormalizedSnapshotSpanCollection MapUpToFirstMatch(SnapshotSpan a, SpanTrackingMode b, Predicate<ITextSnapshot> c) { throw Shell.NI(); }
		public ITextBuffer TopBuffer { get { throw Shell.NI(); } }
		public event EventHandler<GraphBuffersChangedEventArgs> GraphBuffersChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler<GraphBufferContentTypeChangedEventArgs> GraphBufferContentTypeChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
	}

	// The formatted lines: the buffer lines in the viewport, all fully visible
	public sealed class ViewLines : IWpfTextViewLineCollection
	{
		private readonly List<IWpfTextViewLine> m_lLines = new List<IWpfTextViewLine>();
		private readonly ITextSnapshot m_qSnapshot;
		private readonly int m_nTopLine;

		/// <summary>
		/// One view line per buffer line and no word wrap, so a long line never spans several view
		/// lines.
		/// </summary>
		public ViewLines(View qView)
		{
			m_qSnapshot = qView.TextSnapshot;
			m_nTopLine = qView.m_nTopLine;
			for (int i = m_nTopLine; i < Math.Min(m_nTopLine + View.c_nLines, m_qSnapshot.LineCount); ++i)
				m_lLines.Add(new ViewLine(m_qSnapshot.GetLineFromLineNumber(i)));
		}

		public bool IsFor(View qView) { return m_qSnapshot == qView.TextSnapshot && m_nTopLine == qView.m_nTopLine; }

		public int Count { get { return m_lLines.Count; } }
		public IWpfTextViewLine this[int n] { get { return m_lLines[n]; } }
		ITextViewLine IList<ITextViewLine>.this[int n] { get { return m_lLines[n]; } set { throw Shell.NI(); } }
		public IWpfTextViewLine FirstVisibleLine { get { return m_lLines[0]; } }
		public IWpfTextViewLine LastVisibleLine { get { return m_lLines[m_lLines.Count - 1]; } }
		ITextViewLine ITextViewLineCollection.FirstVisibleLine { get { return FirstVisibleLine; } }
		ITextViewLine ITextViewLineCollection.LastVisibleLine { get { return LastVisibleLine; } }
		public SnapshotSpan FormattedSpan { get { return new SnapshotSpan(m_lLines[0].Start, LastVisibleLine.EndIncludingLineBreak); } }
		public int IndexOf(ITextViewLine qLine) { return m_lLines.IndexOf(qLine as IWpfTextViewLine); }
		public int GetIndexOfTextLine(ITextViewLine qLine) { return IndexOf(qLine); }
		public bool ContainsBufferPosition(SnapshotPoint pt) { return GetTextViewLineContainingBufferPosition(pt) != null; }
		ITextViewLine ITextViewLineCollection.GetTextViewLineContainingBufferPosition(SnapshotPoint pt) { return GetTextViewLineContainingBufferPosition(pt); }

		// A line holds its text and line break; the buffer's last line also its end
		public IWpfTextViewLine GetTextViewLineContainingBufferPosition(SnapshotPoint pt)
		{
			foreach (IWpfTextViewLine qLine in m_lLines)
			{
				if (pt >= qLine.Start && (pt < qLine.EndIncludingLineBreak || (pt == qLine.End && qLine.LineBreakLength == 0)))
					return qLine;
			}
			return null;
		}

		public Geometry GetTextMarkerGeometry(SnapshotSpan a) { throw Shell.NI(); }
		public Geometry GetTextMarkerGeometry(SnapshotSpan a, bool b, Thickness c) { throw Shell.NI(); }
		public Geometry GetLineMarkerGeometry(SnapshotSpan a) { throw Shell.NI(); }
		public Geometry GetLineMarkerGeometry(SnapshotSpan a, bool b, Thickness c) { throw Shell.NI(); }
		public Geometry GetMarkerGeometry(SnapshotSpan a, bool b, Thickness c) { throw Shell.NI(); }
		public Geometry GetMarkerGeometry(SnapshotSpan a) { throw Shell.NI(); }
		public ReadOnlyCollection<IWpfTextViewLine> WpfTextViewLines { get { throw Shell.NI(); } }
		public bool IntersectsBufferSpan(SnapshotSpan a) { throw Shell.NI(); }
		public ITextViewLine GetTextViewLineContainingYCoordinate(double a) { throw Shell.NI(); }
		public Collection<ITextViewLine> GetTextViewLinesIntersectingSpan(SnapshotSpan a) { throw Shell.NI(); }
		public SnapshotSpan GetTextElementSpan(SnapshotPoint a) { throw Shell.NI(); }
		public TextBounds GetCharacterBounds(SnapshotPoint a) { throw Shell.NI(); }
		public Collection<TextBounds> GetNormalizedTextBounds(SnapshotSpan a) { throw Shell.NI(); }
		public bool IsValid { get { throw Shell.NI(); } }
		public void Insert(int a, ITextViewLine b) { throw Shell.NI(); }
		public void RemoveAt(int a) { throw Shell.NI(); }
		public void Add(ITextViewLine a) { throw Shell.NI(); }
		public void Clear() { throw Shell.NI(); }
		public bool Contains(ITextViewLine a) { throw Shell.NI(); }
		public void CopyTo(ITextViewLine[] a, int b) { throw Shell.NI(); }
		public bool Remove(ITextViewLine a) { throw Shell.NI(); }
		public bool IsReadOnly { get { throw Shell.NI(); } }
		public IEnumerator<ITextViewLine> GetEnumerator() { throw Shell.NI(); }
		IEnumerator IEnumerable.GetEnumerator() { throw Shell.NI(); }
	}

	public sealed class ViewLine : IWpfTextViewLine
	{
		private readonly ITextSnapshotLine m_qLine;

		public ViewLine(ITextSnapshotLine qLine) { m_qLine = qLine; }

		public SnapshotPoint Start { get { return m_qLine.Start; } }
		public SnapshotPoint End { get { return m_qLine.End; } }
		public SnapshotPoint EndIncludingLineBreak { get { return m_qLine.EndIncludingLineBreak; } }
		public int LineBreakLength { get { return m_qLine.LineBreakLength; } }
		public int Length { get { return m_qLine.Length; } }
		/// <summary>
		/// Every formatted line reports FullyVisible, since lines have no pixel position in the
		/// viewport.
		/// </summary>
		public VisibilityState VisibilityState { get { return VisibilityState.FullyVisible; } }
		public TextRunProperties GetCharacterFormatting(SnapshotPoint a) { throw Shell.NI(); }
		public Rect VisibleArea { get { throw Shell.NI(); } }
		public ReadOnlyCollection<TextLine> TextLines { get { throw Shell.NI(); } }
		public SnapshotPoint? GetBufferPositionFromXCoordinate(double a, bool b) { throw Shell.NI(); }
		public SnapshotPoint? GetBufferPositionFromXCoordinate(double a) { throw Shell.NI(); }
		public VirtualSnapshotPoint GetVirtualBufferPositionFromXCoordinate(double a) { throw Shell.NI(); }
		public VirtualSnapshotPoint GetInsertionBufferPositionFromXCoordinate(double a) { throw Shell.NI(); }
		public bool ContainsBufferPosition(SnapshotPoint a) { throw Shell.NI(); }
		public SnapshotSpan GetTextElementSpan(SnapshotPoint a) { throw Shell.NI(); }
		public TextBounds GetCharacterBounds(SnapshotPoint a) { throw Shell.NI(); }
		public TextBounds GetCharacterBounds(VirtualSnapshotPoint a) { throw Shell.NI(); }
		public TextBounds GetExtendedCharacterBounds(SnapshotPoint a) { throw Shell.NI(); }
		public TextBounds GetExtendedCharacterBounds(VirtualSnapshotPoint a) { throw Shell.NI(); }
		public TextBounds? GetAdornmentBounds(object a) { throw Shell.NI(); }
		public Collection<TextBounds> GetNormalizedTextBounds(SnapshotSpan a) { throw Shell.NI(); }
		public bool IntersectsBufferSpan(SnapshotSpan a) { throw Shell.NI(); }
		public ReadOnlyCollection<object> GetAdornmentTags(object a) { throw Shell.NI(); }
		public object IdentityTag { get { throw Shell.NI(); } }
		public ITextSnapshot Snapshot { get { throw Shell.NI(); } }
		public bool IsFirstTextViewLineForSnapshotLine { get { throw Shell.NI(); } }
		public bool IsLastTextViewLineForSnapshotLine { get { throw Shell.NI(); } }
		public double Baseline { get { throw Shell.NI(); } }
		public SnapshotSpan Extent { get { throw Shell.NI(); } }
		public IMappingSpan ExtentAsMappingSpan { get { throw Shell.NI(); } }
		public SnapshotSpan ExtentIncludingLineBreak { get { throw Shell.NI(); } }
		public IMappingSpan ExtentIncludingLineBreakAsMappingSpan { get { throw Shell.NI(); } }
		public int LengthIncludingLineBreak { get { throw Shell.NI(); } }
		public double Left { get { throw Shell.NI(); } }
		public double Top { get { throw Shell.NI(); } }
		public double Height { get { throw Shell.NI(); } }
		public double TextTop { get { throw Shell.NI(); } }
		public double TextBottom { get { throw Shell.NI(); } }
		public double TextHeight { get { throw Shell.NI(); } }
		public double TextLeft { get { throw Shell.NI(); } }
		public double TextRight { get { throw Shell.NI(); } }
		public double TextWidth { get { throw Shell.NI(); } }
		public double Width { get { throw Shell.NI(); } }
		public double Bottom { get { throw Shell.NI(); } }
		public double Right { get { throw Shell.NI(); } }
		public double EndOfLineWidth { get { throw Shell.NI(); } }
		public double VirtualSpaceWidth { get { throw Shell.NI(); } }
		public bool IsValid { get { throw Shell.NI(); } }
		public LineTransform LineTransform { get { throw Shell.NI(); } }
		public LineTransform DefaultLineTransform { get { throw Shell.NI(); } }
		public double DeltaY { get { throw Shell.NI(); } }
		public TextViewLineChange Change { get { throw Shell.NI(); } }
	}

	// An outlining region (made by Edit.HideSelection); its span follows the buffer's changes
	public sealed class Region
	{
		private SnapshotSpan m_Span;
		public bool m_bCollapsed = true;

		public Region(SnapshotSpan span) { m_Span = span; }

		public SnapshotSpan Span
		{
			get { return m_Span = m_Span.TranslateTo(m_Span.Snapshot.TextBuffer.CurrentSnapshot, SpanTrackingMode.EdgeExclusive); }
		}
	}
}
