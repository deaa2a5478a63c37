// Stand-in for Visual Studio's text buffer: one object that is the editor's ITextBuffer, the text
// document read from a file (ITextDocument) and the IVsTextLines adapter. It keeps real text in
// immutable snapshots whose versions carry their change lists (so SnapshotPoint/SnapshotSpan
// TranslateTo work), applies batched edits (ITextEdit), raises IVsTextLinesEvents.OnChangeLineText for
// every change and records every change on its undo manager. Called members only; the others throw
// NotImplementedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;

namespace VsHost
{
	public sealed class TextBuffer : ITextBuffer, IVsTextLines, IConnectionPointContainer, ITextDocument
	{
		private readonly string m_strPath;
		private readonly ContentType m_qContentType;
		private Snapshot m_qSnapshot;
		public readonly UndoManager m_qUndoManager = new UndoManager();
		public readonly ConnectionPoint<IVsTextLinesEvents> m_qEvents = new ConnectionPoint<IVsTextLinesEvents>();
		public readonly List<View> m_lViews = new List<View>();
		public readonly List<int> m_lBookmarks = new List<int>();

		public TextBuffer(string strPath, string strText)
		{
			m_strPath = strPath;
			string strExt = Path.GetExtension(strPath ?? "").ToLowerInvariant();
			// Any extension other than ".txt" counts as code here, whereas Visual Studio chooses
			// the content type from the registered file-extension mappings.
			m_qContentType = new ContentType(strExt != "" && strExt != ".txt");
			m_qSnapshot = new Snapshot(this, new Version(this, 0, strText.Length), strText);
		}

		public ITextSnapshot CurrentSnapshot { get { return m_qSnapshot; } }
		public IContentType ContentType { get { return m_qContentType; } }
		public string FilePath { get { return m_strPath; } }
		public ITextEdit CreateEdit() { return new Edit(this); }
		public ITextSnapshot Insert(int nPos, string strText) { return Replace(new Span(nPos, 0), strText); }
		public ITextSnapshot Delete(Span span) { return Replace(span, ""); }
		public ITextSnapshot Replace(Span span, string strText) { return Apply(new List<Change>() { new Change(m_qSnapshot, span, strText) }); }
		/// <summary>
		/// File.WriteAllText writes UTF-8 without a byte order mark and ignores the document's
		/// encoding; unlike Visual Studio's ITextDocument.Save, it also raises no file-action event
		/// and does not clear a dirty state.
		/// </summary>
		public void Save() { File.WriteAllText(m_strPath, m_qSnapshot.GetText()); }

		// Applies replacements of text of the current snapshot, all at once, as the next version
		internal Snapshot Apply(List<Change> lChanges)
		{
			Snapshot qOld = m_qSnapshot;
			string strOld = qOld.GetText();
			List<Change> l = new List<Change>(lChanges);
			l.Sort((a, b) => (a.OldPosition != b.OldPosition) ? a.OldPosition.CompareTo(b.OldPosition) : lChanges.IndexOf(a).CompareTo(lChanges.IndexOf(b)));
			StringBuilder sb = new StringBuilder();
			int nPos = 0, nDelta = 0;
			ChangeList qList = new ChangeList();
			foreach (Change c in l)
			{
				if (c.OldPosition < nPos)
					throw new InvalidOperationException("Overlapping edits");
				sb.Append(strOld, nPos, c.OldPosition - nPos).Append(c.NewText);
				nPos = c.OldEnd;
				c.NewPosition = c.OldPosition + nDelta;
				nDelta += c.NewLength - c.OldLength;
				qList.Add(c);
			}
			sb.Append(strOld, nPos, strOld.Length - nPos);
			Version qVersion = new Version(this, qOld.m_qVersion.VersionNumber + 1, sb.Length);
			qOld.m_qVersion.m_qChanges = qList;
			qOld.m_qVersion.m_qNext = qVersion;
			m_qSnapshot = new Snapshot(this, qVersion, sb.ToString());

			// Last change first: the positions of the earlier changes still hold when theirs are raised
			for (int i = l.Count - 1; i >= 0; --i)
			{
				Change c = l[i];
				TextLineChange[] a = { new TextLineChange() };
				qOld.GetLineCol(c.OldPosition, out a[0].iStartLine, out a[0].iStartIndex);
				qOld.GetLineCol(c.OldEnd, out a[0].iOldEndLine, out a[0].iOldEndIndex);
				// The new text's lines, as a snapshot's
				Snapshot qNew = new Snapshot(null, null, c.NewText);
				int nLast = qNew.LineCount - 1;
				a[0].iNewEndLine = a[0].iStartLine + nLast;
				a[0].iNewEndIndex = ((nLast == 0) ? a[0].iStartIndex : 0) + c.NewLength - qNew.m_lStarts[nLast];
				m_qEvents.Raise(s => s.OnChangeLineText(a, (i == 0) ? 1 : 0));
			}
			m_qUndoManager.Add(new EditUnit(this, qList));
			return m_qSnapshot;
		}

		// IVsTextLines
		public int GetLengthOfLine(int nLine, out int nLength)
		{
			nLength = 0;
			if (nLine < 0 || nLine >= m_qSnapshot.LineCount)
				return VSConstants.E_INVALIDARG;
			nLength = m_qSnapshot.GetLineFromLineNumber(nLine).Length;
			return VSConstants.S_OK;
		}

		public int GetLineData(int nLine, LINEDATA[] aLineData, MARKERDATA[] aMarkerData)
		{
			if (nLine < 0 || nLine >= m_qSnapshot.LineCount)
				return VSConstants.E_INVALIDARG;
			ITextSnapshotLine qLine = m_qSnapshot.GetLineFromLineNumber(nLine);
			string strBreak = qLine.GetLineBreakText();
			aLineData[0].pszText = Marshal.StringToCoTaskMemUni(qLine.GetText());
			aLineData[0].iLength = qLine.Length;
			aLineData[0].iEolType = (strBreak == "\r\n" ? EOLTYPE.eolCRLF : strBreak == "\r" ? EOLTYPE.eolCR : strBreak == "\n" ? EOLTYPE.eolLF : EOLTYPE.eolNONE);
			return VSConstants.S_OK;
		}

		public int ReleaseLineData(LINEDATA[] aLineData)
		{
			Marshal.FreeCoTaskMem(aLineData[0].pszText);
			aLineData[0].pszText = IntPtr.Zero;
			return VSConstants.S_OK;
		}

		public int GetUndoManager(out IOleUndoManager qUndoManager) { qUndoManager = m_qUndoManager; return VSConstants.S_OK; }
		/// <summary>
		/// The flags are always 0, so the buffer never reports itself as read-only, whereas Visual
		/// Studio returns the flags actually set on the buffer.
		/// </summary>
		public int GetStateFlags(out uint uFlags) { uFlags = 0; return VSConstants.S_OK; }
		/// <summary>
		/// Guid.Empty is always returned here, whereas Visual Studio returns the language service
		/// that was set for the buffer.
		/// </summary>
		public int GetLanguageServiceID(out Guid guidLang) { guidLang = Guid.Empty; return VSConstants.S_OK; }

		// IConnectionPointContainer
		public void FindConnectionPoint(ref Guid g, out IConnectionPoint qCP)
		{
			// An unknown GUID gives null without an error, whereas COM's FindConnectionPoint fails
			// with CONNECT_E_NOCONNECTION, which .NET surfaces as a COMException.
			qCP = (g == typeof(IVsTextLinesEvents).GUID) ? m_qEvents : null;
		}

		public ITextEdit CreateEdit(EditOptions a, int? b, object c) { throw Shell.NI(); }
		public IReadOnlyRegionEdit CreateReadOnlyRegionEdit() { throw Shell.NI(); }
		public void TakeThreadOwnership() { throw Shell.NI(); }
		public bool CheckEditAccess() { throw Shell.NI(); }
		public void ChangeContentType(IContentType a, object b) { throw Shell.NI(); }
		public bool IsReadOnly(int a) { throw Shell.NI(); }
		public bool IsReadOnly(int a, bool b) { throw Shell.NI(); }
		public bool IsReadOnly(Span a) { throw Shell.NI(); }
		public bool IsReadOnly(Span a, bool b) { throw Shell.NI(); }
		public NormalizedSpanCollection GetReadOnlyExtents(Span a) { throw Shell.NI(); }
		public bool EditInProgress { get { throw Shell.NI(); } }
		public event EventHandler<SnapshotSpanEventArgs> ReadOnlyRegionsChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler<TextContentChangedEventArgs> Changed { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler<TextContentChangedEventArgs> ChangedLowPriority { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler<TextContentChangedEventArgs> ChangedHighPriority { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler<TextContentChangingEventArgs> Changing { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler PostChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler<ContentTypeChangedEventArgs> ContentTypeChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public PropertyCollection Properties { get { throw Shell.NI(); } }
		public int LockBuffer() { throw Shell.NI(); }
		public int UnlockBuffer() { throw Shell.NI(); }
		public int InitializeContent(string a, int b) { throw Shell.NI(); }
		public int SetStateFlags(uint a) { throw Shell.NI(); }
		public int GetPositionOfLine(int a, out int b) { throw Shell.NI(); }
		public int GetPositionOfLineIndex(int a, int b, out int c) { throw Shell.NI(); }
		public int GetLineIndexOfPosition(int a, out int b, out int c) { throw Shell.NI(); }
		public int GetLineCount(out int a) { throw Shell.NI(); }
		public int GetSize(out int a) { throw Shell.NI(); }
		public int SetLanguageServiceID(ref Guid a) { throw Shell.NI(); }
		public int Reserved1() { throw Shell.NI(); }
		public int Reserved2() { throw Shell.NI(); }
		public int Reserved3() { throw Shell.NI(); }
		public int Reserved4() { throw Shell.NI(); }
		public int Reload(int a) { throw Shell.NI(); }
		public int LockBufferEx(uint a) { throw Shell.NI(); }
		public int UnlockBufferEx(uint a) { throw Shell.NI(); }
		public int GetLastLineIndex(out int a, out int b) { throw Shell.NI(); }
		public int Reserved5() { throw Shell.NI(); }
		public int Reserved6() { throw Shell.NI(); }
		public int Reserved7() { throw Shell.NI(); }
		public int Reserved8() { throw Shell.NI(); }
		public int Reserved9() { throw Shell.NI(); }
		public int Reserved10() { throw Shell.NI(); }
		public int GetMarkerData(int a, int b, MARKERDATA[] c) { throw Shell.NI(); }
		public int ReleaseMarkerData(MARKERDATA[] a) { throw Shell.NI(); }
		public int GetLineText(int a, int b, int c, int d, out string e) { throw Shell.NI(); }
		public int CopyLineText(int a, int b, int c, int d, IntPtr e, ref int f) { throw Shell.NI(); }
		public int ReplaceLines(int a, int b, int c, int d, IntPtr e, int f, TextSpan[] g) { throw Shell.NI(); }
		public int CanReplaceLines(int a, int b, int c, int d, int e) { throw Shell.NI(); }
		public int CreateLineMarker(int a, int b, int c, int d, int e, IVsTextMarkerClient f, IVsTextLineMarker[] g) { throw Shell.NI(); }
		public int EnumMarkers(int a, int b, int c, int d, int e, uint f, out IVsEnumLineMarkers g) { throw Shell.NI(); }
		public int FindMarkerByLineIndex(int a, int b, int c, uint d, out IVsTextLineMarker e) { throw Shell.NI(); }
		public int AdviseTextLinesEvents(IVsTextLinesEvents a, out uint b) { throw Shell.NI(); }
		public int UnadviseTextLinesEvents(uint a) { throw Shell.NI(); }
		public int GetPairExtents(TextSpan[] a, TextSpan[] b) { throw Shell.NI(); }
		public int ReloadLines(int a, int b, int c, int d, IntPtr e, int f, TextSpan[] g) { throw Shell.NI(); }
		public int IVsTextLinesReserved1(int a, LINEDATA[] b, int c) { throw Shell.NI(); }
		public int GetLineDataEx(uint a, int b, int c, int d, LINEDATAEX[] e, MARKERDATA[] f) { throw Shell.NI(); }
		public int ReleaseLineDataEx(LINEDATAEX[] a) { throw Shell.NI(); }
		public int CreateEditPoint(int a, int b, out object c) { throw Shell.NI(); }
		public int ReplaceLinesEx(uint a, int b, int c, int d, int e, IntPtr f, int g, TextSpan[] h) { throw Shell.NI(); }
		public int CreateTextPoint(int a, int b, out object c) { throw Shell.NI(); }
		public void EnumConnectionPoints(out IEnumConnectionPoints a) { throw Shell.NI(); }
		public void SetEncoderFallback(EncoderFallback a) { throw Shell.NI(); }
		public void Rename(string a) { throw Shell.NI(); }
		public ReloadResult Reload() { throw Shell.NI(); }
		public ReloadResult Reload(EditOptions a) { throw Shell.NI(); }
		public void SaveAs(string a, bool b) { throw Shell.NI(); }
		public void SaveAs(string a, bool b, bool c) { throw Shell.NI(); }
		public void SaveAs(string a, bool b, IContentType c) { throw Shell.NI(); }
		public void SaveAs(string a, bool b, bool c, IContentType d) { throw Shell.NI(); }
		public void SaveCopy(string a, bool b) { throw Shell.NI(); }
		public void SaveCopy(string a, bool b, bool c) { throw Shell.NI(); }
		public void UpdateDirtyState(bool a, DateTime b) { throw Shell.NI(); }
		ITextBuffer ITextDocument.TextBuffer { get { throw Shell.NI(); } }
		public bool IsDirty { get { throw Shell.NI(); } }
		public DateTime LastSavedTime { get { throw Shell.NI(); } }
		public DateTime LastContentModifiedTime { get { throw Shell.NI(); } }
		public Encoding Encoding { get { throw Shell.NI(); } set { throw Shell.NI(); } }
		public bool IsReloading { get { throw Shell.NI(); } }
		public event EventHandler<EncodingChangedEventArgs> EncodingChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler<TextDocumentFileActionEventArgs> FileActionOccurred { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public event EventHandler DirtyStateChanged { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
		public void Dispose() { throw Shell.NI(); }
	}

	// The text of one version; lines end at "\r\n", "\r" or "\n"
	public sealed class Snapshot : ITextSnapshot
	{
		private readonly TextBuffer m_qBuffer;
		internal readonly Version m_qVersion;
		private readonly string m_strText;
		internal readonly List<int> m_lStarts = new List<int>() { 0 };

		public Snapshot(TextBuffer qBuffer, Version qVersion, string strText)
		{
			m_qBuffer = qBuffer;
			m_qVersion = qVersion;
			m_strText = strText;
			for (int i = 0; i < strText.Length; ++i)
			{
				// Only "\r\n", "\r" and "\n" end a line here; the Visual Studio editor also breaks
				// lines at U+0085, U+2028 and U+2029.
				if (strText[i] == '\n' || (strText[i] == '\r' && (i + 1 == strText.Length || strText[i + 1] != '\n')))
					m_lStarts.Add(i + 1);
			}
		}

		// The end of a line's text (before its break)
		internal int LineEnd(int nLine)
		{
			if (nLine + 1 == m_lStarts.Count)
				return m_strText.Length;
			int nEnd = m_lStarts[nLine + 1] - 1;
			return (nEnd > m_lStarts[nLine] && m_strText[nEnd] == '\n' && m_strText[nEnd - 1] == '\r') ? nEnd - 1 : nEnd;
		}

		internal void GetLineCol(int nPos, out int nLine, out int nCol)
		{
			nLine = GetLineNumberFromPosition(nPos);
			nCol = nPos - m_lStarts[nLine];
		}

		public ITextBuffer TextBuffer { get { return m_qBuffer; } }
		public ITextVersion Version { get { return m_qVersion; } }
		public int Length { get { return m_strText.Length; } }
		public int LineCount { get { return m_lStarts.Count; } }
		public char this[int n] { get { return m_strText[n]; } }
		public string GetText() { return m_strText; }
		public string GetText(int nStart, int nLength) { return m_strText.Substring(nStart, nLength); }
		public string GetText(Span span) { return m_strText.Substring(span.Start, span.Length); }
		public ITextSnapshotLine GetLineFromLineNumber(int nLine)
		{
			if (nLine < 0 || nLine >= m_lStarts.Count)
				throw new ArgumentOutOfRangeException("lineNumber");
			return new Line(this, nLine);
		}
		public ITextSnapshotLine GetLineFromPosition(int nPos) { return new Line(this, GetLineNumberFromPosition(nPos)); }
		public int GetLineNumberFromPosition(int nPos)
		{
			if (nPos < 0 || nPos > m_strText.Length)
				throw new ArgumentOutOfRangeException("position");
			int n = m_lStarts.BinarySearch(nPos);
			return (n >= 0) ? n : ~n - 1;
		}
		public char[] ToCharArray(int a, int b) { throw Shell.NI(); }
		public void CopyTo(int a, char[] b, int c, int d) { throw Shell.NI(); }
		public ITrackingPoint CreateTrackingPoint(int a, PointTrackingMode b) { throw Shell.NI(); }
		public ITrackingPoint CreateTrackingPoint(int a, PointTrackingMode b, TrackingFidelityMode c) { throw Shell.NI(); }
		public ITrackingSpan CreateTrackingSpan(Span a, SpanTrackingMode b) { throw Shell.NI(); }
		public ITrackingSpan CreateTrackingSpan(Span a, SpanTrackingMode b, TrackingFidelityMode c) { throw Shell.NI(); }
		public ITrackingSpan CreateTrackingSpan(int a, int b, SpanTrackingMode c) { throw Shell.NI(); }
		public ITrackingSpan CreateTrackingSpan(int a, int b, SpanTrackingMode c, TrackingFidelityMode d) { throw Shell.NI(); }
		public void Write(TextWriter a, Span b) { throw Shell.NI(); }
		public void Write(TextWriter a) { throw Shell.NI(); }
		public IContentType ContentType { get { throw Shell.NI(); } }
		public IEnumerable<ITextSnapshotLine> Lines { get { throw Shell.NI(); } }
	}

	public sealed class Line : ITextSnapshotLine
	{
		private readonly Snapshot m_qSnapshot;
		private readonly int m_nLine;

		public Line(Snapshot qSnapshot, int nLine) { m_qSnapshot = qSnapshot; m_nLine = nLine; }

		public ITextSnapshot Snapshot { get { return m_qSnapshot; } }
		public int LineNumber { get { return m_nLine; } }
		public SnapshotPoint Start { get { return new SnapshotPoint(m_qSnapshot, m_qSnapshot.m_lStarts[m_nLine]); } }
		public SnapshotPoint End { get { return new SnapshotPoint(m_qSnapshot, m_qSnapshot.LineEnd(m_nLine)); } }
		public SnapshotPoint EndIncludingLineBreak { get { return End + LineBreakLength; } }
		public int Length { get { return End - Start; } }
		public int LengthIncludingLineBreak { get { return Length + LineBreakLength; } }
		public int LineBreakLength
		{
			get { return ((m_nLine + 1 < m_qSnapshot.LineCount) ? m_qSnapshot.m_lStarts[m_nLine + 1] : m_qSnapshot.Length) - m_qSnapshot.LineEnd(m_nLine); }
		}
		public SnapshotSpan Extent { get { return new SnapshotSpan(Start, End); } }
		public string GetText() { return Extent.GetText(); }
		public string GetLineBreakText() { return m_qSnapshot.GetText(End, LineBreakLength); }
		public string GetTextIncludingLineBreak() { throw Shell.NI(); }
		public SnapshotSpan ExtentIncludingLineBreak { get { throw Shell.NI(); } }
	}

	public sealed class Version : ITextVersion
	{
		private readonly TextBuffer m_qBuffer;
		private readonly int m_nNumber;
		private readonly int m_nLength;
		internal Version m_qNext;
		internal ChangeList m_qChanges;

		public Version(TextBuffer qBuffer, int nNumber, int nLength) { m_qBuffer = qBuffer; m_nNumber = nNumber; m_nLength = nLength; }

		public ITextVersion Next { get { return m_qNext; } }
		public INormalizedTextChangeCollection Changes { get { return m_qChanges; } }
		public ITextBuffer TextBuffer { get { return m_qBuffer; } }
		public int VersionNumber { get { return m_nNumber; } }
		public int Length { get { return m_nLength; } }
		public int ReiteratedVersionNumber { get { throw Shell.NI(); } }
		public ITrackingPoint CreateTrackingPoint(int a, PointTrackingMode b) { throw Shell.NI(); }
		public ITrackingPoint CreateTrackingPoint(int a, PointTrackingMode b, TrackingFidelityMode c) { throw Shell.NI(); }
		public ITrackingSpan CreateTrackingSpan(Span a, SpanTrackingMode b) { throw Shell.NI(); }
		public ITrackingSpan CreateTrackingSpan(Span a, SpanTrackingMode b, TrackingFidelityMode c) { throw Shell.NI(); }
		public ITrackingSpan CreateTrackingSpan(int a, int b, SpanTrackingMode c) { throw Shell.NI(); }
		public ITrackingSpan CreateTrackingSpan(int a, int b, SpanTrackingMode c, TrackingFidelityMode d) { throw Shell.NI(); }
		public ITrackingSpan CreateCustomTrackingSpan(Span a, TrackingFidelityMode b, object c, CustomTrackToVersion d) { throw Shell.NI(); }
	}

	// One replacement: OldText at OldPosition of the version before, NewText at NewPosition after
	public sealed class Change : ITextChange
	{
		public Change(ITextSnapshot qSnapshot, Span span, string strNewText)
		{
			OldPosition = span.Start;
			OldText = qSnapshot.GetText(span);
			NewText = strNewText;
		}

		public int OldPosition { get; private set; }
		public int NewPosition { get; internal set; }
		public string OldText { get; private set; }
		public string NewText { get; private set; }
		public int OldLength { get { return OldText.Length; } }
		public int NewLength { get { return NewText.Length; } }
		public int OldEnd { get { return OldPosition + OldLength; } }
		public int NewEnd { get { return NewPosition + NewLength; } }
		public Span OldSpan { get { throw Shell.NI(); } }
		public Span NewSpan { get { throw Shell.NI(); } }
		public int Delta { get { throw Shell.NI(); } }
		public int LineCountDelta { get { throw Shell.NI(); } }
	}

	/// <summary>
	/// The changes are listed just as they were applied, sorted by old position; Visual Studio's
	/// normalized collection also merges adjacent and overlapping changes into one.
	/// </summary>
	public sealed class ChangeList : List<ITextChange>, INormalizedTextChangeCollection
	{
		public bool IncludesLineChanges { get { throw Shell.NI(); } }
	}

	// A batch of edits against the snapshot current when it was made, applied together
	public sealed class Edit : ITextEdit
	{
		private readonly TextBuffer m_qBuffer;
		private readonly ITextSnapshot m_qSnapshot;
		private readonly List<Change> m_lChanges = new List<Change>();

		public Edit(TextBuffer qBuffer) { m_qBuffer = qBuffer; m_qSnapshot = qBuffer.CurrentSnapshot; }

		public ITextSnapshot Snapshot { get { return m_qSnapshot; } }
		public bool Canceled { get; private set; }
		public bool Insert(int nPos, string strText) { return Replace(new Span(nPos, 0), strText); }
		public bool Delete(Span span) { return Replace(span, ""); }
		/// <summary>
		/// A change is always accepted, because read-only regions are never checked, whereas Visual
		/// Studio returns false when a change touches a read-only region.
		/// </summary>
		public bool Replace(Span span, string strText) { m_lChanges.Add(new Change(m_qSnapshot, span, strText)); return true; }
		public void Cancel() { Canceled = true; }
		public ITextSnapshot Apply()
		{
			if (Canceled || m_qBuffer.CurrentSnapshot != m_qSnapshot)
				throw new InvalidOperationException("The edit is canceled or its snapshot is not current");
			return (m_lChanges.Count > 0) ? m_qBuffer.Apply(m_lChanges) : m_qSnapshot;
		}
		public bool Insert(int a, char[] b, int c, int d) { throw Shell.NI(); }
		public bool Delete(int a, int b) { throw Shell.NI(); }
		public bool Replace(int a, int b, string c) { throw Shell.NI(); }
		public bool HasEffectiveChanges { get { throw Shell.NI(); } }
		public bool HasFailedChanges { get { throw Shell.NI(); } }
		public void Dispose() { throw Shell.NI(); }
	}

	// "code" for source files, plain "text" otherwise
	public sealed class ContentType : IContentType
	{
		private readonly bool m_bCode;

		public ContentType(bool bCode) { m_bCode = bCode; }

		public bool IsOfType(string strType) { return strType == "text" || strType == "any" || (m_bCode && strType == "code"); }
		public string TypeName { get { throw Shell.NI(); } }
		public string DisplayName { get { throw Shell.NI(); } }
		public IEnumerable<IContentType> BaseTypes { get { throw Shell.NI(); } }
	}
}
