/*
 * Connects a vi emulation core, which works in VI_TPos line and column positions and native
 * buffers, to a Visual Studio text view. It reads line text through IVsTextLines, writes through
 * an ITextEdit session or the edit buffer, and pushes the cursor and selection to the view or
 * pulls them back from it. Positions live in three spaces: buffer columns, visual-buffer positions
 * and tab-expanded global columns. The Calc methods convert between them, and most first flush any
 * open compound action so the snapshots include recent edits. Undo is grouped at two depths: outer
 * groups add marker units to the undo manager, and internal groups open one compound action on the
 * view. Search highlighting is kept as sorted line regions marked pending or done; NotifyChange,
 * HighlightSearch and ApplyBatchedHLSearchUpdate mark regions pending, and IHLS_Refresh rescans
 * only the visible window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CKTen_CSharpHelper;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.OLE.Interop;

using VTUIHelper;
using garvetia;

namespace ObtaNix
{
    public sealed partial class BufAccess 
        : IDisposable
    {
        /// <summary>
        /// Byte offset into the native search_t copy held in m_pHLSearch. HighlightSearch sets the
        /// signed byte at this offset to 0 right after each copy.
        /// </summary>
        private const int HLSearchMarkFlagOffset = 1049;
        /// <summary>
        /// Byte offset into the native object returned by Hub.Get().GetViCore(). HighlightSearch
        /// reads one byte at this offset and treats any nonzero value as on.
        /// </summary>
        private const int ViCoreHLSearchOptionOffset = 4632;

        Microsoft.VisualStudio.Text.Editor.IWpfTextView m_qView;
        Microsoft.VisualStudio.TextManager.Interop.IVsTextView m_qViewAdapter;
        /// <summary>
        /// Buffer behind the view. RequireTextLines fetches it lazily from m_qViewAdapter while it
        /// is null, and FullCleanUp clears it so the next use fetches it again.
        /// </summary>
        Microsoft.VisualStudio.TextManager.Interop.IVsTextLines m_qLines;
        Interceptor m_qInterceptor;
        /// <summary>
        /// Target for raw editor commands. x_Escape, x_ShiftDown, x_ShiftUp and ManualUndoTo call
        /// it directly, so SetCmdTarget must have run before any of them is used.
        /// </summary>
        IOleCommandTarget m_qCommandTarget;
        Listener m_qListener;
        /// <summary>
        /// Open batched edit, or null. While it is set and not canceled, every insert, delete and
        /// replace goes into it, and positions resolve against its snapshot rather than the
        /// buffer's current one, so offsets do not move as edits queue up.
        /// </summary>
        ITextEdit m_qEditSession;
        /// <summary>
        /// Taggers and classifiers registered through the Add methods. Every selection or highlight
        /// change is sent to each registered object in turn.
        /// </summary>
        private readonly List<ViEmuSelectionTagger> m_lstSelectionMarkers;
        private readonly List<ViEmuHLSearchTagger> m_lstHLSearchMarkers;
        private readonly List<ViEmuClassifier> m_lstClassifiers;
        /// <summary>
        /// Character ranges drawn by SetSelectionRange since the last ClearSelectionRange.
        /// </summary>
        readonly List<VI_TRange> m_SelectionRanges;
        readonly List<VI_TRange> m_HLSearchMarkers;
        /// <summary>
        /// Caret object whose enable state and shape are set by EnableViEmuCaret and
        /// ForceCaretShape. Both skip their call while it is null.
        /// </summary>
        ViCaret m_Caret;
        garvetia.ViCaretShape m_caretShape;
        /// <summary>
        /// Cursor as the core sees it. UpdateCursorAndSel sends it to the view, and GrabCursorPos,
        /// GrabState and CheckExternalChanges read it back from the view.
        /// </summary>
        VI_TPos m_posCursor;
        uint m_uFontWidth;
        bool m_bInsertTabs;
        uint m_uTabSize;
        uint m_uIndentSize;
        /// <summary>
        /// Null-terminated native UTF-16 string for one indent level, owned here. BuildIndentString
        /// frees the old string before allocating the next one.
        /// </summary>
        unsafe char* m_pszIndentString;
        bool m_bWordWrap;
        bool m_is_csharp;
        bool m_is_vb;
        bool m_is_jsharp;
        /// <summary>
        /// m_uLockedLine and m_pszLine hold a cached line for read-only sessions.
        /// SetReadOnlySession frees m_pszLine when the session ends and sets m_uLockedLine to
        /// uint.MaxValue, which means no line is cached.
        /// </summary>
        bool m_bLineLocked;
        uint m_uLockedLine;
        unsafe char* m_pszLine;
        unsafe char* m_pszFileName;
        bool m_splitting_line;
        bool m_bReadOnlySession;
        unsafe garvetia.ViPerViewMemory* m_pViPerViewMemory;
        unsafe garvetia.ViOptions* m_pLocalViOptions;
        /// <summary>
        /// State of the single held line: whether data is held, for which line, and the LINEDATA
        /// that GetLineData filled. XA_Beg and XA_End are the only writers of the first two.
        /// </summary>
        bool m_X_bLineAccess;
        uint m_X_uLine;
        LINEDATA[] m_X_LineData;
        /// <summary>
        /// Compound action queried from the view adapter. RequireCompoundAction caches it, and
        /// internal undo groups and the flush calls use it.
        /// </summary>
        IVsCompoundAction m_srpCompoundAction;
        /// <summary>
        /// Depth of the outer undo groups opened by BegUndoGroup. Only the step from 0 to 1 and the
        /// step back to 0 do any work.
        /// </summary>
        int m_nUndoGroups;
        IOleUndoManager m_srpUndoManager;
        /// <summary>
        /// Set by every edit path and fold command. It decides whether EndUndoGroup adds a closing
        /// marker and whether the Calc methods need to flush pending edits.
        /// </summary>
        bool m_bSomethingDone;
        bool m_bLastWasUndo;
        bool m_bPreservedCursor;
        /// <summary>
        /// Depth of internal groups. The compound action is opened on the step from 0 to 1 and
        /// closed on the step back to 0.
        /// </summary>
        int m_nInternalUndoGroups;
        IOleParentUndoUnit m_srpParentUndoUnit;
        /// <summary>
        /// Set when a change arrives outside any undo group and outside undo or redo, and by the
        /// fold commands. The next outermost BegUndoGroup turns it into a marker unit and clears
        /// it.
        /// </summary>
        bool m_had_external_op;
        bool m_first_change;
        /// <summary>
        /// Nesting counter raised around Redo, so that NotifyChange does not take replayed edits as
        /// external changes.
        /// </summary>
        uint m_doing_undo_redo;
        bool m_bHaveSel;
        VI_TPos m_posSelBeg;
        VI_TPos m_posSelEnd;
        garvetia.TextRangeType m_typeSel;
        /// <summary>
        /// Selection corners last pushed to the view by UpdateCursorAndSel. CheckExternalChanges
        /// compares the view's selection against them.
        /// </summary>
        VI_TPos m_posSavedSelBeg;
        VI_TPos m_posSavedSelEnd;
        /// <summary>
        /// True when the view holds a selection that this class either read or set.
        /// UpdateCursorAndSel sets it only for a non-empty range.
        /// </summary>
        bool m_bHaveVSSel;
        bool m_highlighting;
        /// <summary>
        /// m_has_HLSearch means a pattern is stored in m_pHLSearch, and m_highlighting means
        /// highlights are currently drawn. NotifyChange and ApplyBatchedHLSearchUpdate act only
        /// when both are true.
        /// </summary>
        bool m_has_HLSearch;
        unsafe garvetia.search_t* m_pHLSearch;
        bool m_HLSearch_ignorecase;
        bool m_HLSearch_smartcase;
        /// <summary>
        /// While set, NotifyChange only widens the inclusive dirty line range from
        /// m_HLSearch_upd_from to m_HLSearch_upd_to. ApplyBatchedHLSearchUpdate rescans that range
        /// once and clears the flag.
        /// </summary>
        bool m_HLSearch_batched_update;
        uint m_HLSearch_upd_from;
        uint m_HLSearch_upd_to;
        /// <summary>
        /// Sorted, non-overlapping, inclusive line intervals, each either pending rescan or done.
        /// IHLS_Refresh checks the visible window against this list.
        /// </summary>
        readonly List<IHLSRegion> m_lIHLSRegions;
        /// <summary>
        /// When false, IHLS_Refresh returns at once. HighlightSearch and IHLS_Deactivate switch it.
        /// </summary>
        bool m_ihls_active;
        /// <summary>
        /// m_group_undo_input lets EnsureInputUndoGroupOpen open a group. m_use_edit_breakline
        /// makes SplitAndAutoindent always use the editor's Edit.BreakLine command.
        /// </summary>
        bool m_group_undo_input;
        bool m_use_edit_breakline;
        /// <summary>
        /// Set by BegPaste for non-block pastes inside an open session. While it is set,
        /// SplitLineAt sends every split to m_PasteFirstPos, and both fields of that position at
        /// uint.MaxValue mean it is not yet recorded.
        /// </summary>
        bool m_bBatchedPasteInProgress;
        VI_TPos m_PasteFirstPos;
        garvetia.TextRangeType m_type;

        public Microsoft.VisualStudio.Text.Editor.IWpfTextView GetView() { return m_qView; }
        public Microsoft.VisualStudio.TextManager.Interop.IVsTextView GetViewAdapter() { return m_qViewAdapter; }
        public Microsoft.VisualStudio.TextManager.Interop.IVsTextLines GetTextLines() { return m_qLines; }

        /// <summary>
        /// Reacts to a change given by its start, old end and new end. It flags edits made outside
        /// our undo groups, updates search highlighting for the touched lines (held back during a
        /// batch), and drops held line data, whose pointer no longer matches the text.
        /// </summary>
        public void NotifyChange(VI_TPos start, VI_TPos old_end, VI_TPos new_end)
        {
            // Register an external operation when no undo group is open and we aren't undoing or redoing
            if (m_nUndoGroups == 0 && m_doing_undo_redo == 0 && !m_first_change)
            {
                m_had_external_op = true;
            }

            // Without a view adapter there is no held line data and no drawn highlight, so the
            // rest is skipped.
            if (m_qViewAdapter != null)
            {
                if (m_has_HLSearch && m_highlighting)
                {
                    uint start_line, upd_to, new_end_line;
                    // During a batched update, the dirty line range [upd_from, upd_to] is only
                    // widened and shifted here. The rescan runs once, in
                    // ApplyBatchedHLSearchUpdate.
                    if (m_HLSearch_batched_update)
                    {
                        new_end_line = new_end.line;
                        // delta is the line count added (positive) or removed (negative) by this
                        // change. For example, a change whose end moves from line 10 to line 13
                        // gives 3.
                        int delta = (int) (new_end_line - old_end.line);
                        if (delta > 0)
                        {
                            start_line = start.line;
                            upd_to = m_HLSearch_upd_to;
                            if (start_line <= upd_to)
                            {
                                m_HLSearch_upd_to = upd_to + (uint) delta;
                            }
                        }
                        else
                        {
                            start_line = start.line;
                            upd_to = m_HLSearch_upd_to;
                            if (start_line <= upd_to)
                            {
                                // Removing more lines than upd_to holds clamps the value at 0, so
                                // it does not wrap around as an unsigned number. For example,
                                // upd_to 2 with delta -5 gives 0.
                                m_HLSearch_upd_to = ((uint) (-delta) >= upd_to ? 0 : upd_to - (uint) (-delta));
                            }
                        }
                        // The range is then stretched to include both the start line and the new
                        // end line of the change.
                        if (start_line < m_HLSearch_upd_from)
                            m_HLSearch_upd_from = start_line;
                        if (start_line > m_HLSearch_upd_to)
                            m_HLSearch_upd_to = start_line;
                        if (new_end_line < m_HLSearch_upd_from)
                            m_HLSearch_upd_from = new_end_line;
                        if (new_end_line > m_HLSearch_upd_to)
                            m_HLSearch_upd_to = new_end_line;
                    }
                    else
                    {
                        // Outside a batch, the touched lines are marked pending and the visible
                        // window is rescanned at once.
                        VI_TPos pos_from = new VI_TPos();
                        pos_from.line = start.line;
                        pos_from.col = 0;
                        // The range ends at the end of the new last line, so the whole of that
                        // line is covered.
                        int col = (int)GetLineLength(new_end.line);
                        VI_TPos pos_to = new VI_TPos();
                        pos_to.line = new_end.line;
                        pos_to.col = (uint)col;
                        uint from_line = pos_from.line;
                        // The rescan starts one line above the change, because a match can cross
                        // the line break into the edited line.
                        if (from_line != 0)
                        {
                            pos_from.line = from_line - 1;
                        }
                        InternalHighlightSearch(pos_from, pos_to);
                        IHLS_Refresh();
                    }
                }

                // The text has changed, so a held LINEDATA pointer may point at old text. It is
                // released here so the next read fetches fresh data.
                XA_End();
            }
            // From here on, any change outside an undo group and outside undo or redo sets
            // m_had_external_op.
            m_first_change = false;

            return;
        }

        /// <summary>
        /// Stores the command target used for Escape, the shift commands and the Undo status query.
        /// </summary>
        public void SetCmdTarget(IOleCommandTarget qCommandTarget)
        {
            m_qCommandTarget = qCommandTarget;

            return;
        }

        public Listener GetListener() { return m_qListener; }

        public void SetListener(Listener qLis)
        {
            m_qListener = qLis;

            return;
        }

        /// <summary>
        /// Each added selection tagger receives later selection ranges when
        /// ViNative.UseSelectionTaggers is on. It is cleared by ClearSelectionRange and
        /// OnUseVSSelChanged in either mode.
        /// </summary>
        public void AddSelectionMarker(ViEmuSelectionTagger qSelectionMarker)
        {
            m_lstSelectionMarkers.Add(qSelectionMarker);
        }

        /// <summary>
        /// Each added search tagger receives highlight ranges when selection taggers are in use.
        /// ClearHLSearchRanges clears it in every mode.
        /// </summary>
        public void AddHLSearchMarker(ViEmuHLSearchTagger qHLSearchMarker)
        {
            m_lstHLSearchMarkers.Add(qHLSearchMarker);
        }

        /// <summary>
        /// Classifiers always receive the incremental search range. They also get selection and
        /// highlight ranges when taggers are not in use.
        /// </summary>
        public void AddClassifier(ViEmuClassifier qClassifier)
        {
            m_lstClassifiers.Add(qClassifier);
        }

        /// <summary>
        /// Light clean-up: only held line data is released. Undo groups and cached interfaces stay
        /// as they are.
        /// </summary>
        public void CleanUp()
        {
            XA_End();

            return;
        }

        /// <summary>
        /// Full reset for the buffer. Held line data is released, all outer undo groups are closed,
        /// and the cached compound action, undo manager and buffer are dropped, so the Require
        /// methods fetch fresh ones on next use.
        /// </summary>
        public void FullCleanUp()
        {
            XA_End();
            // Each EndUndoGroup call lowers the outer depth by one, so this loop runs the count
            // down to zero. The last call also closes every internal group.
            for (int n = m_nUndoGroups; n != 0; n--)
            { 
                EndUndoGroup(); 
            }
            // Undo groups are closed before the compound action and undo manager are dropped,
            // because EndUndoGroup still needs the undo manager to add its closing marker unit.
            m_srpCompoundAction = null;
            m_srpUndoManager = null;
            // Clearing m_qLines makes RequireTextLines ask the view adapter for the buffer again
            // on next use.
            m_qLines = null;
            m_bSomethingDone = false;
            m_bLastWasUndo = false;

            return;
        }

        /// <summary>
        /// Sends queued compound-action edits to the buffer, but only when an edit was recorded
        /// since the outermost group opened. The compound action is queried lazily.
        /// </summary>
        public void FlushEditActions()
        {
            if ((m_bSomethingDone) && (RequireCompoundAction()))
                m_srpCompoundAction.FlushEditActions();

            return;
        }

        /// <summary>
        /// Reads the caret and, when the editor selection is in use, the selection from the view
        /// into the cursor and selection fields. Without a selection, both corners collapse onto
        /// the cursor as a char range.
        /// </summary>
        public void GrabState()
        {
            int iStartLine;
            int iStartCol;
            int iEndLine;
            int iEndCol;

            GrabCursorPos();

            if (ViNative.UseVSSelection)
            {
                // A zero result from GetSelection is taken to mean a selection is present. The
                // view's anchor and end then become the selection corners.
                if (m_qViewAdapter.GetSelection(out iStartLine, out iStartCol, out iEndLine, out iEndCol) == 0)
                {
                    m_bHaveSel = true;
                    m_bHaveVSSel = true;
                    m_posSelBeg.line = (uint)iStartLine;
                    m_posSelBeg.col = (uint)iStartCol;
                    m_posSelEnd.line = (uint)iEndLine;
                    m_posSelEnd.col = (uint)iEndCol;
                    // Box mode in the view maps to a block range, and any other mode maps to a
                    // char range, so a line range never comes back from the view.
                    if (m_qViewAdapter.GetSelectionMode() == TextSelMode.TSM_BOX)
                        m_typeSel = TextRangeType.vi_rt_block;
                    else
                        m_typeSel = TextRangeType.vi_rt_char;
                }
                else
                {
                    m_bHaveSel = false;
                    m_bHaveVSSel = false;
                    m_posSelBeg = m_posCursor;
                    m_posSelEnd = m_posCursor;
                    m_typeSel = TextRangeType.vi_rt_char;
                }
            }
            else
            {
                m_bHaveSel = false;
                m_bHaveVSSel = false;
                m_posSelBeg = m_posCursor;
                m_posSelEnd = m_posCursor;
                m_typeSel = TextRangeType.vi_rt_char;
            }

            return;
        }

        public bool HaveSel()
        {
            return m_bHaveSel;
        }

        public TextRangeType GetSelType()
        {
            return m_typeSel;
        }

        /// <summary>
        /// Detects caret or selection moves made in the editor since our last push. When there are
        /// any, it copies the view's caret and selection into our fields and returns true. Without
        /// a view it returns false and changes nothing.
        /// </summary>
        public bool CheckExternalChanges(bool bGrabIfChanged)
        {
            bool bChanged = false;
            int iCaretLine;
            int iCaretCol;
            int iAnchLine;
            int iAnchCol;
            int iEndLine;
            int iEndCol;
            byte fNowHaveSelection;
            VI_TPos oldVSSelectionBegin;
            VI_TPos oldVSSelectionEnd;

            IVsTextView iqViewAdapter = m_qViewAdapter;
            if ((iqViewAdapter != null) && (m_qView != null))
            {
                // The caret and the selection are both read before comparing, because the user may
                // have changed either one.
                iqViewAdapter.GetCaretPos(out iCaretLine, out iCaretCol);

                int iResult = m_qViewAdapter.GetSelection(
                    out iAnchLine, out iAnchCol, out iEndLine, out iEndCol);
                oldVSSelectionBegin = new VI_TPos();
                oldVSSelectionBegin.line = (uint)iAnchLine;
                oldVSSelectionBegin.col = (uint)iAnchCol;
                oldVSSelectionEnd = new VI_TPos();
                oldVSSelectionEnd.line = (uint)iEndLine;
                oldVSSelectionEnd.col = (uint)iEndCol;
                // If the selection appears or disappears, that counts as a change. If a selection
                // exists, it is compared with the extents we last pushed. Otherwise only the caret
                // is compared.
                if (ViNative.UseVSSelection && ((iResult == 0) != m_bHaveVSSel))
                {
                    bChanged = true;
                }
                else if (m_bHaveVSSel)
                {
                    if (oldVSSelectionBegin != m_posSavedSelBeg || oldVSSelectionEnd != m_posSavedSelEnd)
                    { 
                        bChanged = true;
                    }
                }
                else if (iCaretLine != (int)m_posCursor.line || iCaretCol != (int)m_posCursor.col)
                { 
                    bChanged = true;
                }
                // Grab changed state
                if (bChanged)
                {
                    // The view's caret becomes our cursor. The selection is then taken from the
                    // view, or collapsed onto the cursor when the view has none.
                    VI_TPos current_pos = new VI_TPos();
                    current_pos.line = (uint)iCaretLine;
                    current_pos.col = (uint)iCaretCol;
                    m_posCursor = current_pos;
                    fNowHaveSelection = (iResult == 0 ? (byte)1 : (byte)0);
                    m_bHaveSel = (fNowHaveSelection != 0);
                    m_bHaveVSSel = (fNowHaveSelection != 0);
                    if (fNowHaveSelection != 0)
                    {
                        m_posSelBeg = oldVSSelectionBegin;
                        m_posSelEnd = oldVSSelectionEnd;
                        if (m_qViewAdapter.GetSelectionMode() == TextSelMode.TSM_BOX)
                            m_typeSel = TextRangeType.vi_rt_block;
                        else
                            m_typeSel = TextRangeType.vi_rt_char;
                    }
                    else
                    {
                        m_posSelBeg = m_posCursor;
                        m_posSelEnd = m_posCursor;
                        m_typeSel = TextRangeType.vi_rt_char; 
                    }
                }
                return bChanged;
            }
            else
            { 
                return false; 
            }
        }

        /// <summary>
        /// Opens one ITextEdit on the edit buffer when edit sessions are enabled. Every later
        /// insert, delete and replace is queued in it until EndBatchedSession runs.
        /// </summary>
        public void StartBatchedSession()
        {
            if (ViNative.UseEditSessions)
            {
                if (m_qEditSession != null)
                {
                    // A session that is still open is canceled, not applied, so its queued edits
                    // are lost.
                    EndBatchedSession(false);
                }
                Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
                ITextBuffer editBuffer = qView == null ? null : qView.TextViewModel.EditBuffer;
                if (editBuffer != null)
                {
                    m_qEditSession = editBuffer.CreateEdit();
                }
            }
        }

        /// <summary>
        /// Applies or cancels the open session. Exceptions are reported, and the session is dropped
        /// either way, so the next StartBatchedSession opens a fresh one.
        /// </summary>
        public void EndBatchedSession(bool _bApply)
        {
            if (ViNative.UseEditSessions && m_qEditSession != null)
            {
                try
                {
                    if (_bApply)
                        m_qEditSession.Apply();
                    else
                        m_qEditSession.Cancel();
                }
                catch (Exception ex)
                {
                    ExceptionHandling.HandleException(ex);
                }
                m_qEditSession = null;
            }
        }

        /// <summary>
        /// A canceled session counts as closed. Every write path uses the same test before choosing
        /// the session over the buffer.
        /// </summary>
        public bool IsInBatchedSession()
        {
            return (m_qEditSession != null && !m_qEditSession.Canceled);
        }

        public void SetReadOnlySession(bool _bReadOnlySession)
        {
            m_bReadOnlySession = _bReadOnlySession;
            // Leaving a read-only session frees the cached line text and resets the locked line to
            // MaxValue, which means no line is cached.
            if (!_bReadOnlySession)
            {
                unsafe
                {
                    ViNative.Free((void*)m_pszLine);
                    m_pszLine = null;
                    m_uLockedLine = uint.MaxValue;
                }
            }
        }

        public bool GetReadOnlySession()
        {
            return m_bReadOnlySession;
        }

        public unsafe char* GetFileName()
        {
            return m_pszFileName;
        }

        /// <summary>
        /// Line count of the view's current text snapshot. Any exception, such as one caused by a
        /// missing view, is reported and gives 0.
        /// </summary>
        public uint GetNumLines()
        {
            try
            {
                var qView = m_qView;
                return (uint)qView.TextSnapshot.LineCount;
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex);
                return 0;
            }
        }

        /// <summary>
        /// Length of a buffer line without its line break, read through IVsTextLines. Gives 0 when
        /// the buffer is missing or the call fails.
        /// </summary>
        public uint GetLineLength(uint line)
        {
            return X_GetLineLength(line);
        }

        public void UnlockLine(uint line)
        {
            m_bLineLocked = false;
            return;
        }

        /// <summary>
        /// Pushes our cursor and selection to the editor. With the editor selection in use, the
        /// view's selection is set, or only the caret when there is nothing to select. Otherwise
        /// the selection is drawn through taggers or classifiers, and the view only gets the caret.
        /// </summary>
        public void UpdateCursorAndSel()
        {
            IVsTextView iqViewAdapter = m_qViewAdapter;
            if (iqViewAdapter == null)
                return;

            if (ViNative.UseVSSelection)
            {
                // A VS selection is pushed only when it is non-empty or is a line or block
                // selection. Otherwise just the caret moves.
                if (m_bHaveSel && (m_posSelBeg != m_posSelEnd || m_typeSel != TextRangeType.vi_rt_char))
                {
                    // A column of uint.MaxValue means end of line. It is replaced with the real
                    // length here, so the stored selection keeps the real column from then on.
                    if (m_posSelBeg.col == uint.MaxValue) { m_posSelBeg.col = GetLineLength(m_posSelBeg.line); }
                    if (m_posSelEnd.col == uint.MaxValue) { m_posSelEnd.col = GetLineLength(m_posSelEnd.line); }
                    VI_TPos[] positions = new VI_TPos[2];
                    GetVisualSelExtents(ref positions[0], ref positions[1]);

                    // The code uses v as the index of the earlier corner and 1 - v as the index of
                    // the later one.
                    int v = ViNative.VI_CalcPosnOrder(positions[0], positions[1]);
                    // A line selection spans from column 0 of its first line to the start of the
                    // line after its last line, or to the end of the last line of the buffer.
                    if (m_typeSel == TextRangeType.vi_rt_line)
                    {
                        positions[v] = GetPosHardBOL(positions[v].line);
                        int r = 1 - v;
                        uint last_line = positions[r].line;
                        if (last_line < GetNumLines() - 1)
                            positions[r] = GetPosCursorDown(last_line, 0);
                        else
                            positions[r] = GetPosEOL(last_line);
                    }
                    else if (m_typeSel == TextRangeType.vi_rt_block && CalcVisualCol(positions[v]) == CalcVisualCol(positions[1 - v]))
                    {
                        positions[v].col += 1;
                    }

                    int nLTopScrLine;
                    int nLTopScrCol;
                    int nLCurScrLine;
                    int nLCurScrCol;
                    bool refresh = false;
                    // A stream selection whose anchor matches and whose end is at column 0 is
                    // moved by the editor's own shift-down or shift-up command instead of
                    // SetSelection. The editor then scrolls and extends the selection itself. Word
                    // wrap turns this off.
                    if (0 == m_qViewAdapter.GetSelection(
                        out nLTopScrLine, out nLTopScrCol,
                        out nLCurScrLine, out nLCurScrCol) &&
                        positions[1].col == 0 &&
                        m_typeSel != TextRangeType.vi_rt_block &&
                        ((int)positions[0].line == nLTopScrLine && (int)positions[0].col == nLTopScrCol) &&
                        m_qViewAdapter.GetSelectionMode() == TextSelMode.TSM_STREAM &&
                        ((int)positions[1].col == nLCurScrCol))
                    {
                        VI_TPos position_down = GetPosCursorDown((uint)nLCurScrLine, 0);
                        VI_TPos position_up = GetPosCursorUp((uint)nLCurScrLine, 0);
                        uint nNewBotLine = position_down.line;
                        uint nNewTopLine = position_up.line;
                        uint nOldBotLine = positions[1].line;
                        // nNewBotLine is the line below the view's current end, and nNewTopLine is
                        // the line above it. When our wanted end equals one of them, a single
                        // shift-down or shift-up command reaches the same selection.
                        if (nOldBotLine == nNewBotLine && (int)nNewBotLine != nLCurScrLine)
                        {
                            if (!m_bWordWrap)
                            { x_ShiftDown(); refresh = true; }
                        }
                        else if (nOldBotLine == nNewTopLine && (int)nNewTopLine != nLCurScrLine && !m_bWordWrap)
                        { x_ShiftUp(); refresh = true; }
                    }
                    // SetSelection is used whenever the shift-command path did not run.
                    if (!refresh)
                    {
                        m_qViewAdapter.SetSelection(
                            (int)positions[0].line, (int)positions[0].col,
                            (int)positions[1].line, (int)positions[1].col);
                        if (m_typeSel == TextRangeType.vi_rt_block)
                        {
                            m_qViewAdapter.SetSelectionMode(TextSelMode.TSM_BOX);
                        }
                        else
                        {
                            m_qViewAdapter.SetSelectionMode(TextSelMode.TSM_STREAM);
                        }
                    }
                    // The pushed extents are stored so that CheckExternalChanges can tell our own
                    // selection from a selection the user made.
                    m_posSavedSelBeg = positions[0];
                    m_posSavedSelEnd = positions[1];
                    m_bHaveVSSel = (positions[0] != positions[1]);
                    return;
                }

                // Nothing to select: the caret goes to the cursor, and the view's selection state
                // is taken as cleared.
                iqViewAdapter.SetCaretPos((int)m_posCursor.line, (int)m_posCursor.col);
                ForceCaretShape(false);
                m_bHaveVSSel = false;
            }
            else if (RequireTextLines())
            {
                // Editor selection not in use: old drawn ranges are cleared before the current
                // ones are added.
                ClearSelectionRange();
                if (m_bHaveSel)
                {
                    switch(m_typeSel)
                    {
                        case TextRangeType.vi_rt_char: // one range from start to end
                            {
                                // End-of-line columns become real lengths, and the corners are
                                // ordered so that the drawn range always runs forward.
                                VI_TPos posBeg = m_posSelBeg;
                                VI_TPos posEnd = m_posSelEnd;
                                if (posBeg.col == uint.MaxValue) { posBeg.col = GetLineLength(posBeg.line); }
                                if (posEnd.col == uint.MaxValue) { posEnd.col = GetLineLength(posEnd.line); }
                                if (posBeg < posEnd)
                                    SetSelectionRange(posBeg.line, posBeg.col, posEnd.line, posEnd.col);
                                else
                                    SetSelectionRange(posEnd.line, posEnd.col, posBeg.line, posBeg.col);
                            }
                            break;
                        case TextRangeType.vi_rt_line: // one range covering whole lines
                            {
                                VI_TPos[] positions = new VI_TPos[2];
                                GetVisualSelExtents(ref positions[0], ref positions[1]);

                                int v = ViNative.VI_CalcPosnOrder(positions[0], positions[1]);
                                int r = 1 - v;
                                // Line mode draws one more column than the line length so the line
                                // break is highlighted as well.
                                SetSelectionRange(positions[v].line, 0, positions[r].line, GetLineLength(positions[r].line) + 1);
                            }
                            break;
                        case TextRangeType.vi_rt_block: // one range per line
                            {
                                VI_TPos[] positions = new VI_TPos[2];
                                GetVisualSelExtents(ref positions[0], ref positions[1]);
                                VI_TPos[] cameos = new VI_TPos[2];
                                uint begcol;
                                uint endcol;
                                uint line;

                                cameos[0] = CalcVisualPosition(positions[0]);
                                cameos[1] = CalcVisualPosition(positions[1]);
                                // Block mode sorts the corners by line and by expanded column,
                                // then draws one range per line. Each range is worked out in
                                // global columns so that tabs on different lines still line up.
                                if (cameos[0].line > cameos[1].line)
                                {
                                    uint tmpline = cameos[0].line;
                                    cameos[0].line = cameos[1].line;
                                    cameos[1].line = tmpline;
                                }
                                begcol = CalcVisualGColumn(cameos[0]);
                                cameos[0].col = begcol;
                                endcol = CalcVisualGColumn(cameos[1]);
                                cameos[1].col = endcol;
                                if (begcol > endcol)
                                {
                                    uint tmp = begcol;
                                    cameos[0].col = endcol;
                                    cameos[1].col = tmp;
                                }
                                endcol = cameos[1].col;
                                if (cameos[0].col == endcol)
                                {
                                    cameos[1].col = endcol + 1;
                                }

                                // Each line in the block gets its own range. It is found by
                                // turning the shared global columns back into that line's visual
                                // columns and then into buffer positions.
                                for (line = cameos[0].line; line <= cameos[1].line; line++)
                                {
                                    VI_TPos gbeg = cameos[0]; gbeg.line = line;
                                    begcol = CalcVisualColumnFromG(gbeg);
                                    VI_TPos gend = cameos[1]; gend.line = line;
                                    endcol = CalcVisualColumnFromG(gend);
                                    VI_TPos visual_beg = new VI_TPos();
                                    visual_beg.line = line;
                                    visual_beg.col = begcol;
                                    // CalcNearestPhysicalPosition clamps the column to the visual
                                    // line, so a line shorter than the block gets a range that
                                    // stops at its end.
                                    VI_TPos beg = CalcNearestPhysicalPosition(visual_beg);
                                    VI_TPos visual_end = new VI_TPos();
                                    visual_end.line = line;
                                    visual_end.col = endcol;
                                    VI_TPos end = CalcNearestPhysicalPosition(visual_end);
                                    SetSelectionRange(beg.line, beg.col, end.line, end.col);
                                }
                            }
                            break;
                    }
                }
                if (m_qViewAdapter != null)
                {
                    m_qViewAdapter.SetCaretPos((int)m_posCursor.line, (int)m_posCursor.col);
                }
                ForceCaretShape(false);
                m_bHaveVSSel = false;
            }

            return;
        }

        /// <summary>
        /// Rereads the tab, indent, font width and word wrap settings when the editor preferences
        /// change.
        /// </summary>
        public void OnUserPreferencesChanged()
        {
            ReadUserPreferences();
            return;
        }

        /// <summary>
        /// Switches between drawing the selection ourselves and using the editor's selection. The
        /// selection collapses onto the cursor. The mode now out of use is cleared: either our
        /// selection taggers, or the view's selection, which is set to an empty range at the
        /// cursor.
        /// </summary>
        public void OnUseVSSelChanged()
        {
            m_posSelBeg = m_posCursor;
            m_posSelEnd = m_posCursor;
            if (ViNative.UseVSSelection)
            {
                foreach (var m in m_lstSelectionMarkers)
                {
                    m.ClearSelection();
                }
            }
            else
            {
                SetVSSelection(m_posCursor, m_posCursor, TextRangeType.vi_rt_char);
            }
            return;
        }

        /// <summary>
        /// Toggles a bookmark through the Edit.ToggleBookmark command when the buffer is available.
        /// </summary>
        public void SetVSMark(VI_TPos pos)
        {
            if (RequireTextLines())
            {
                string command = "Edit.ToggleBookmark";
                Hub.Get().ExecuteDTECommand(command, false);
            }
            return;
        }

        /// <summary>
        /// Sends one char range from start to after_end to every classifier. RemoveIncSearch clears
        /// it from all of them.
        /// </summary>
        public void SetIncSearch(VI_TPos start, VI_TPos after_end)
        {
            VI_TRange range = new VI_TRange();
            range.posBeg = start;
            range.posEnd = after_end;
            range.rngt = TextRangeType.vi_rt_char;
            foreach (var m in m_lstClassifiers)
                m.Set_IncSearchRange(range);
        }

        public void RemoveIncSearch()
        {
            foreach (var m in m_lstClassifiers)
                m.Clear_IncSearchRange();
        }

        /// <summary>
        /// Length of a line in the visual snapshot, which can be shorter than the buffer when text
        /// is hidden by outlining. Gives 0 without a view or when the lookup throws.
        /// </summary>
        public uint GetVisualLineLength(uint v_line)
        {
            // Pending compound-action edits are flushed first, so the visual snapshot includes
            // edits made in the current group.
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();

            uint res = 0;
            Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
            if (qView != null)
            { 
                try
                {
                    res = (uint)qView.VisualSnapshot.GetLineFromLineNumber((int)v_line).Length; 
                }
                catch (Exception ex)
                {
                    ExceptionHandling.HandleException(ex);
                }
            }
            return res;
        }

        public uint GetVisualNumLines()
        {
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();

            return m_qView != null ? (uint)m_qView.VisualSnapshot.LineCount : 1u;
        }

        /// <summary>
        /// Maps a buffer position into the visual buffer. Virtual spaces beyond the end of the line
        /// are added back onto the mapped column, and an end-of-line column stays uint.MaxValue.
        /// Without a view it returns (0,0).
        /// </summary>
        public VI_TPos CalcVisualPosition(VI_TPos physical_pos)
        {
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();

            VI_TPos res = new VI_TPos();
            res.line = 0;
            res.col = 0;
            Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
            if (qView == null)
                return res;

            // uint.MaxValue means end of line. It is kept through the mapping rather than being
            // turned into a real column.
            bool was_max_col = physical_pos.col == uint.MaxValue;
            VirtualSnapshotPoint vsnpoint = Conversions.VirtualSnapshotPointFromPos(qView.TextSnapshot, physical_pos);
            SnapshotPoint snpoint = vsnpoint.Position;
            // GetNearestPointInVisualBuffer is used so that a position inside hidden text still
            // maps to a point in the visual buffer.
            res = Conversions.PosFromSnapshotPoint(m_qView.TextViewModel.GetNearestPointInVisualBuffer(snpoint));
            if (vsnpoint.IsInVirtualSpace)
            {
                res.col = (uint)vsnpoint.VirtualSpaces + res.col;
            }
            if (was_max_col)
            {
                res.col = uint.MaxValue;
            }
            return res;
        }


        /// <summary>
        /// Maps a visual position back to the text buffer, clamping it to the end of the visual
        /// line first. The mapping uses Positive tracking and Predecessor affinity. When no point
        /// in the buffer is found, (0,0) is returned.
        /// </summary>
        public VI_TPos CalcNearestPhysicalPosition(VI_TPos visual_pos)
        {
            VI_TPos res = new VI_TPos();
            res.line = 0;
            res.col = 0;
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();

            // The column is clamped to the length of the visual line, so a column in virtual space
            // maps onto the end of the line. CalcEquivalentPhysicalPosition keeps that excess
            // instead.
            uint visual_line_length = GetVisualLineLength(visual_pos.line);
            if (visual_pos.col > visual_line_length)
                visual_pos.col = visual_line_length;

            VirtualSnapshotPoint vsnpoint = Conversions.VirtualSnapshotPointFromPos(m_qView.VisualSnapshot, visual_pos);
            SnapshotPoint snpoint = vsnpoint.Position;
            SnapshotPoint? pt = m_qView.BufferGraph.MapDownToBuffer(snpoint, PointTrackingMode.Positive, m_qView.TextBuffer, PositionAffinity.Predecessor);
            if (pt.HasValue)
            {
                res = Conversions.PosFromSnapshotPoint(pt.Value);
                if (vsnpoint.IsInVirtualSpace)
                {
                    res.col = (uint)vsnpoint.VirtualSpaces + res.col;
                }
            }
            return res;
        }

        public VI_TPos CalcEquivalentPhysicalPosition(VI_TPos visual_pos)
        {
            uint physical_line_length = GetVisualLineLength(visual_pos.line);
            // The part beyond the end of the line is taken off before mapping down and added back
            // afterwards, so virtual-space columns survive the move into the edit buffer.
            uint cols_vim_virtual_space = (visual_pos.col > physical_line_length)
                ? (visual_pos.col - physical_line_length) : 0;
            visual_pos.col -= cols_vim_virtual_space;
            VirtualSnapshotPoint vsnpoint = Conversions.VirtualSnapshotPointFromPos(m_qView.VisualSnapshot, visual_pos);
            SnapshotPoint snpoint = vsnpoint.Position;
            SnapshotPoint? pt = m_qView.BufferGraph.MapDownToBuffer(snpoint, PointTrackingMode.Positive, m_qView.TextBuffer, PositionAffinity.Predecessor);
            if (pt.HasValue)
            {
                VI_TPos res = Conversions.PosFromSnapshotPoint(pt.Value);
                res.col += cols_vim_virtual_space;
                return res;
            }
            VI_TPos zero = new VI_TPos();
            zero.line = 0;
            zero.col = 0;
            return zero;
        }

        /// <summary>
        /// Turns a column of a visual-snapshot line into a global column with tabs expanded. With
        /// tab size 4 and the line tab, a, b, column 2 passes the tab to 4 and the a to 5, giving
        /// 5. On the line ab, column 5 gives 2 for the text plus 3 beyond it, which is 5.
        /// uint.MaxValue passes through unchanged.
        /// </summary>
        public uint CalcVisualGColumn(VI_TPos visual_pos)
        {
            uint visual_column = visual_pos.col;
            if (visual_column == uint.MaxValue) 
                return uint.MaxValue;

            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction()) 
                m_srpCompoundAction.FlushEditActions();
            VirtualSnapshotPoint vsnpoint = Conversions.VirtualSnapshotPointFromPos(m_qView.VisualSnapshot, visual_pos);
            SnapshotPoint snpoint = vsnpoint.Position;
            ITextSnapshotLine textSnapshotLine = snpoint.GetContainingLine();
            if (textSnapshotLine != null)
            {
                string csline = textSnapshotLine.GetText();
                uint gcol = 0;
                // Scan line to determine *global* column index
                uint i = 0;
                // This converts a column in the visual snapshot to a "global" column with tabs
                // expanded. Columns past the end of the text are added one for one.
                if (0u < visual_column)
                {
                    do
                    {
                        if (i >= (uint)csline.Length)
                        {
                            break;
                        }
                        if (csline[(int)i] != '\t')
                        {
                            gcol++;
                        }
                        else
                        {
                            uint tabsize = this.m_uTabSize;
                            gcol = (tabsize + gcol) / tabsize * tabsize;
                        }
                        i++;
                    }
                    while (i < visual_column);
                    if (i < visual_column)
                        gcol = visual_column - i + gcol;
                }
                return gcol;
            }
            return visual_column;
        }

        /// <summary>
        /// Turns a global column back into a column of the visual line. With tab size 4 and the
        /// line tab, a, b, global 5 gives 2, while global 2 lies inside the tab and gives 0. On the
        /// line ab, global 5 gives 5, the last 3 as virtual space. uint.MaxValue passes through
        /// unchanged.
        /// </summary>
        public uint CalcVisualColumnFromG(VI_TPos visual_gpos)
        {
            uint gcol = visual_gpos.col;
            if (gcol == uint.MaxValue) return uint.MaxValue;
           
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();
            VirtualSnapshotPoint vsnpoint = Conversions.VirtualSnapshotPointFromPos(m_qView.VisualSnapshot, visual_gpos);
            SnapshotPoint snpoint = vsnpoint.Position;
            ITextSnapshotLine textSnapshotLine = snpoint.GetContainingLine();
            if (textSnapshotLine != null)
            {
                string csline = textSnapshotLine.GetText();
                uint vcol = 0;
                uint i = 0;
                if (0u < (uint)csline.Length)
                {
                    // This is the reverse of CalcVisualGColumn. It walks characters until the
                    // expanded column reaches gcol and stops on a tab that passes it. An empty
                    // line returns gcol without change.
                    while (vcol != gcol)
                    {
                        if (csline[(int)i] != '\t')
                        {
                            vcol++;
                        }
                        else
                        {
                            uint tabsize = this.m_uTabSize;
                            vcol = (tabsize + vcol) / tabsize * tabsize;
                        }
                        if (vcol > gcol)
                            break;
                        i++;
                        if (i >= (uint)csline.Length)
                            break;
                    }
                }
                // i is the number of characters walked, which is the visual column whenever the
                // text reached gcol.
                uint visual_col = i;
                if (gcol > vcol) // virtual space requested, actual text ended
                {
                    // Past the end of the text, the remaining global columns are added after the
                    // last character as virtual space.
                    visual_col = (i - vcol) + gcol;
                }
                return visual_col;
            }
            return gcol;
        }

        public void SetCursorPos(VI_TPos pos)
        {
            m_posCursor = pos;
            return;
        }

        public VI_TPos GetCursorPos()
        {
            return m_posCursor;
        }

        /// <summary>
        /// Moves one column left and stays at column 0.
        /// </summary>
        public VI_TPos GetPosLeft(VI_TPos pos)
        {
            uint col = pos.col;
            if (col > 0u)
                pos.col = col - 1;
            return pos;
        }

        /// <summary>
        /// Moves one column right, up to the line length, which is one past the last character. A
        /// missing buffer counts as length 0, so the column does not move.
        /// </summary>
        public VI_TPos GetPosRight(VI_TPos pos)
        {
            uint linelen;
            int len;
            if (RequireTextLines() && m_qLines.GetLengthOfLine((int) pos.line, out len) == 0)
            { linelen = (uint)len; }
            else
            { linelen = 0; }
            uint col = pos.col;
            if (col < linelen)
                pos.col = col + 1;
            return pos;
        }

        /// <summary>
        /// Goes to the line below uFromLine, or stays on the last line, and picks the character at
        /// the wanted visual column. Virtual space is not allowed, so on a short line the result is
        /// the column at its end.
        /// </summary>
        public VI_TPos GetPosCursorDown(uint uFromLine, uint uDesiredVisualCol)
        {
            uint uTgtLine;
            VI_TPos posEOL = GetPosVisualEOL(uFromLine);
            uint numlines = GetNumLines();
            uint downline = posEOL.line + 1;
            if (downline < numlines)
            {
                uTgtLine = downline;
            }
            else
            {
                uTgtLine = numlines - 1;
            }
            int nCol = (int)CalcPhysCol(uTgtLine, uDesiredVisualCol, false);
            VI_TPos res = new VI_TPos();
            res.line = uTgtLine;
            res.col = (uint)nCol;
            return res;
        }

        public VI_TPos GetPosCursorUp(uint uFromLine, uint uDesiredVisualCol)
        {
            uint uTgtLine;
            VI_TPos currentline = GetPosVisualHardBOL(uFromLine);
            uint upline = currentline.line;
            if (upline > 0)
            {
                uTgtLine = upline - 1;
            }
            else
            {
                uTgtLine = 0;
            }
            VI_TPos prevlineb = GetPosVisualHardBOL(uTgtLine);
            uTgtLine = prevlineb.line;
            int nCol = (int)CalcPhysCol(uTgtLine, uDesiredVisualCol, false);
            VI_TPos res = new VI_TPos();
            res.line = uTgtLine;
            res.col = (uint)nCol;
            return res;
        }

        public VI_TPos GetPosHardBOL(uint uLine)
        {
            VI_TPos p = new VI_TPos();
            p.line = uLine;
            p.col = 0;
            return p;
        }

        public VI_TPos GetPosHardBOL(VI_TPos pos)
        {
            VI_TPos p = new VI_TPos();
            p.line = pos.line;
            p.col = 0;
            return p;
        }

        /// <summary>
        /// Both branches return column 0 of uLine.
        /// </summary>
        public VI_TPos GetPosVisualHardBOL(uint uLine)
        {
            if (uLine > 0)
            {
                GetPosEOL(uLine - 1);
                VI_TPos visualbolnext = new VI_TPos();
                visualbolnext.line = uLine;
                visualbolnext.col = 0;
                return visualbolnext;
            }
            else
            {
                VI_TPos vcursornext = new VI_TPos();
                vcursornext.line = 0;
                vcursornext.col = 0;
                return vcursornext;
            }
        }

        public VI_TPos GetPosVisualHardBOL(VI_TPos pos)
        {
            return GetPosVisualHardBOL(pos.line);
        }

        public VI_TPos GetPosSoftBOL(uint uLine)
        {
            VI_TPos p = new VI_TPos();
            p.line = uLine;
            p.col = 0;
            return GetPosSoftBOL(p);
        }

        /// <summary>
        /// Finds the first character that is neither a space nor a tab. A line of only blanks, an
        /// empty line, or a line that cannot be read gives column 0.
        /// </summary>
        public unsafe VI_TPos GetPosSoftBOL(VI_TPos pos)
        {
            uint final_col = 0;
            if (XA_Beg(pos.line))
            {
                char* pline = (char*)m_X_LineData[0].pszText.ToPointer();
                int nLen = m_X_LineData[0].iLength;
                for (uint nCol = 0; nCol < (uint)nLen; nCol++)
                {
                    char c = pline[nCol];
                    if (c != ' ' && c != '\t')
                    {
                        final_col = nCol;
                        break;
                    }
                }
            }
            pos.col = final_col;
            return pos;
        }

        /// <summary>
        /// Position of the last character of the line, which is the length minus one, or 0 for an
        /// empty line.
        /// </summary>
        public VI_TPos GetPosBeforeEOL(uint uLine)
        {
            uint nLen;
            int len;
            if (RequireTextLines() && m_qLines.GetLengthOfLine((int)uLine, out len) == 0)
            { nLen = (uint)len; }
            else
            { nLen = 0; }
            VI_TPos pos = new VI_TPos();
            pos.line = uLine;
            pos.col = nLen;
            uint col = pos.col;
            if (col > 0)
                pos.col = col - 1;
            return pos;
        }

        public VI_TPos GetPosBeforeEOL(VI_TPos pos)
        {
            uint ulen;
            int len;
            if (RequireTextLines() && m_qLines.GetLengthOfLine((int)pos.line, out len) == 0)
            { ulen = (uint)len; }
            else
            { ulen = 0; }
            VI_TPos lp = new VI_TPos();
            lp.line = pos.line;
            lp.col = ulen;
            uint col = lp.col;
            if (col > 0)
                lp.col = col - 1;
            return lp;
        }

        /// <summary>
        /// Position one past the last character, where an append would go. Gives column 0 when the
        /// buffer is missing.
        /// </summary>
        public VI_TPos GetPosEOL(uint uLine)
        {
            uint nLen;
            int len;
            if (RequireTextLines() && m_qLines.GetLengthOfLine((int)uLine, out len) == 0)
            { nLen = (uint)len; }
            else
            { nLen = 0; }
            VI_TPos lp = new VI_TPos();
            lp.line = uLine;
            lp.col = nLen;
            return lp;
        }

        public VI_TPos GetPosEOL(VI_TPos pos)
        {
            uint ulen;
            int len;
            if (RequireTextLines() && m_qLines.GetLengthOfLine((int)pos.line, out len) == 0)
            { ulen = (uint)len; }
            else
            { ulen = 0; }
            VI_TPos lp = new VI_TPos();
            lp.line = pos.line;
            lp.col = ulen;
            return lp;
        }

        /// <summary>
        /// End of the given line, with the line length as its column. A line at or past the end of
        /// the buffer is clamped to the last line.
        /// </summary>
        public VI_TPos GetPosVisualEOL(uint uLine)
        {
            uint col = 0;
            if (uLine + 1 < GetNumLines())
            {
                GetPosEOL(uLine);
                int nLen2;
                if (RequireTextLines() && m_qLines.GetLengthOfLine((int)uLine, out nLen2) == 0)
                { col = (uint)nLen2; }
                else
                { col = 0; }
                VI_TPos posvcursorbol = new VI_TPos();
                posvcursorbol.line = uLine;
                posvcursorbol.col = col;
                return posvcursorbol;
            }
            else
            {
                uLine = GetNumLines() - 1;
                int nLen3;
                if (RequireTextLines() && m_qLines.GetLengthOfLine((int)uLine, out nLen3) == 0)
                { col = (uint)nLen3; }
                else
                { col = 0; }
                VI_TPos posvcursorbol = new VI_TPos();
                posvcursorbol.line = uLine;
                posvcursorbol.col = col;
                return posvcursorbol;
            }
        }

        public VI_TPos GetPosVisualEOL(VI_TPos pos)
        {
            return GetPosVisualEOL(pos.line);
        }

        public VI_TPos GetSelBeg()
        {
            return m_posSelBeg;
        }

        public VI_TPos GetSelEnd()
        {
            return m_posSelEnd;
        }

        /// <summary>
        /// Stores a selection for the core only. Nothing reaches the view until UpdateCursorAndSel
        /// runs.
        /// </summary>
        public void SetSelection(VI_TPos beg, VI_TPos end, TextRangeType rngt)
        {
            m_bHaveSel = true;
            m_posSelBeg = beg;
            m_posSelEnd = end;
            m_typeSel = rngt;
        }

        /// <summary>
        /// Drops the selection and collapses both corners onto the cursor as a char range.
        /// </summary>
        public void ResetSel()
        {
            m_bHaveSel = false;
            m_posSelBeg = m_posCursor;
            m_posSelEnd = m_posSelBeg;
            m_typeSel = TextRangeType.vi_rt_char;
            return;
        }

        /// <summary>
        /// Sets the view's selection directly and leaves our own selection fields unchanged. Block
        /// ranges use box mode, and all others use stream mode.
        /// </summary>
        public void SetVSSelection(VI_TPos beg, VI_TPos end, TextRangeType rngt)
        {
            if (m_qViewAdapter != null)
            {
                m_qViewAdapter.SetSelection((int)beg.line, (int)beg.col, (int)end.line, (int)end.col);
                if (rngt == TextRangeType.vi_rt_block)
                {
                    m_qViewAdapter.SetSelectionMode(TextSelMode.TSM_BOX);
                }
                else
                {
                    m_qViewAdapter.SetSelectionMode(TextSelMode.TSM_STREAM);
                }
            }
            return;
        }

        /// <summary>
        /// Stores a search pattern for highlighting and marks the buffer for rescanning. When the
        /// core has highlighting switched off, it clears all highlights instead.
        /// </summary>
        public unsafe void HighlightSearch(garvetia.search_t* pSearch, bool ignorecase, bool smartcase)
        {
            // The highlight is rebuilt only when the pattern or the case options changed, or
            // highlighting is currently off. Repeating the same search costs nothing.
            if (!m_has_HLSearch || !m_highlighting
                    || !ViNative.SearchEquals(pSearch, m_pHLSearch)
                    || ignorecase != m_HLSearch_ignorecase
                    || smartcase != m_HLSearch_smartcase)
            {
                // The pattern is copied into our own native search_t, and the byte at
                // HLSearchMarkFlagOffset in the copy is then set to 0.
                ViNative.CopySearch(m_pHLSearch, pSearch);
                *((sbyte*)m_pHLSearch + HLSearchMarkFlagOffset) = 0;
                m_has_HLSearch = true;
                m_HLSearch_ignorecase = ignorecase;
                m_HLSearch_smartcase = smartcase;
                // The flag at this offset of the core decides whether highlighting is on. When it
                // is on, the whole buffer is marked pending and then only the visible window is
                // rescanned.
                if (*((byte*)Hub.Get().GetViCore() + ViCoreHLSearchOptionOffset) != 0)
                {
                    uint numl = GetNumLines();
                    uint linelen;
                    int len;
                    if (RequireTextLines() && m_qLines.GetLengthOfLine((int)numl - 1, out len) == 0)
                    { linelen = (uint)len; }
                    else
                    { linelen = 0; }
                    VI_TPos range_end = new VI_TPos();
                    range_end.line = numl - 1;
                    range_end.col = linelen;
                    VI_TPos range_start = new VI_TPos();
                    range_start.line = 0;
                    range_start.col = 0;
                    // The whole buffer, from 0 to the end of its last line, is marked pending.
                    // IHLS_Refresh then scans only the visible part and marks it done.
                    InternalHighlightSearch(range_start, range_end);
                    m_highlighting = true;
                    m_ihls_active = true;
                    IHLS_Refresh();
                }
                else
                {
                    // With highlighting off, every drawn highlight is removed and later refreshes
                    // do nothing.
                    m_ihls_active = false;
                    ClearHLSearchRanges();
                    m_highlighting = false;
                }
            }
        }

        public void BegUndoGroup()
        {

            // Only the outermost group does the setup work. If an external edit happened since the
            // last group, a marker unit goes in first, so an undo stops at the edge between that
            // edit and ours.
            if (++m_nUndoGroups == 1)
            {
                if (m_had_external_op && RequireUndoManager())
                {
                    var umum = new netNGOleMarkerUndoUnit();
                    if (umum != null)
                    {
                        m_srpUndoManager.Add((IOleUndoUnit)umum);
                    }
                    // clear flag *after* actual undo is added to undo manager
                    m_had_external_op = false;
                }
                // Both flags start afresh for the new outer group, so EndUndoGroup adds a closing
                // marker only when this group recorded an edit.
                m_bSomethingDone = false;
                m_bPreservedCursor = false;
            }

            return;
        }

        public void EndUndoGroup()
        {
            if (m_nUndoGroups > 0)
            {
                // Going from depth 1 to 0 closes every internal group that is still open, then
                // adds a closing marker. The marker is added only if an edit was recorded, so an
                // empty group leaves no marker.
                if (--m_nUndoGroups == 0)
                {
                    if (m_nInternalUndoGroups > 0)
                        for (int n = m_nInternalUndoGroups; n > 0; n--)
                        { 
                            InternalEndUndoGroup(); 
                        }
                    else
                    { m_nInternalUndoGroups = 0; }

                    if (m_bSomethingDone && RequireUndoManager())
                    {
                        var umum = new netNGOleMarkerUndoUnit();
                        if (umum != null)
                        {
                            m_srpUndoManager.Add((IOleUndoUnit)umum);
                        }
                    }
                }
            }
            else
            { m_nUndoGroups = 0; }
            return;
        }

        /// <summary>
        /// Lets a caller record an edit made outside the Internal methods, so that the outer group
        /// closes with a marker.
        /// </summary>
        public void MarkSomethingDone()
        {
            m_bSomethingDone = true;
            return;
        }

        public void EnsureInputUndoGroupClosed()
        {
            var ng = m_nUndoGroups;
            if (ng != 0)
            {
                // This closes the input undo groups one level at a time. The body repeats
                // EndUndoGroup, and ng counts the iterations separately from m_nUndoGroups.
                do
                {
                    --ng;
                    if (m_nUndoGroups > 0)
                    {
                        if (--m_nUndoGroups == 0)
                        {
                            if (m_nInternalUndoGroups > 0)
                                for (int n = m_nInternalUndoGroups; n > 0; n--)
                                { 
                                    InternalEndUndoGroup(); 
                                }
                            else
                            { m_nInternalUndoGroups = 0; }
                            if (m_bSomethingDone && RequireUndoManager())
                            {
                                var umum = new netNGOleMarkerUndoUnit();
                                if (umum != null)
                                {
                                    m_srpUndoManager.Add((IOleUndoUnit)umum);
                                }
                            }
                        }
                    }
                    else
                    { m_nUndoGroups = 0; }
                } while (ng != 0);
            }
            return;
        }

        /// <summary>
        /// Opens an outer group for typed input only when none is open and grouping is allowed.
        /// ReadUserPreferences sets grouping to allowed on every read.
        /// </summary>
        public void EnsureInputUndoGroupOpen()
        {
            if (m_nUndoGroups != 0 || !m_group_undo_input)
                return;
            BegUndoGroup();
            return;
        }

        public bool AllowsUndoGroupInput()
        {
            return m_group_undo_input;
        }

        /// <summary>
        /// Starts a paste. One internal group spans every insert and split of the paste, so they
        /// undo as one step. Must be paired with EndPaste.
        /// </summary>
        public void BegPaste(TextRangeType type)
        {
            InternalBegUndoGroup();

            // The paste anchor is used only inside a live edit session and only for non-block
            // pastes. Every split during the paste then goes to the first position, because
            // offsets in the session snapshot do not move.
            if (m_qEditSession != null && !m_qEditSession.Canceled)
            {
                m_type = type;
                if (type != TextRangeType.vi_rt_block)
                {
                    m_bBatchedPasteInProgress = true;
                    VI_TPos unset_pos = new VI_TPos();
                    unset_pos.line = uint.MaxValue;
                    unset_pos.col = uint.MaxValue;
                    m_PasteFirstPos = unset_pos;
                }
            }
            return;
        }

        /// <summary>
        /// The anchor flag is cleared before the group closes, so later splits go back to their own
        /// positions.
        /// </summary>
        public void EndPaste()
        {
            m_bBatchedPasteInProgress = false;
            InternalEndUndoGroup();
            return;
        }

        /// <summary>
        /// Wraps a series of edits in one compound action until EndLongOp. Nested calls only change
        /// the depth.
        /// </summary>
        public void BegLongOp()
        {
            InternalBegUndoGroup();

            return;
        }

        public void EndLongOp()
        {
            InternalEndUndoGroup();
            return;
        }

        /// <summary>
        /// Turns the emulated caret on or off. Ignored while there is no caret object.
        /// </summary>
        public void EnableViEmuCaret(bool bEnable)
        {
            var qCaret = m_Caret;
            if (qCaret != null)
            {
                qCaret.SetCaretEnabled(bEnable);
            }
            return;
        }

        /// <summary>
        /// Stores the shape and applies it at once.
        /// </summary>
        public void SetCaretType(garvetia.ViCaretShape caret)
        {
            m_caretShape = caret;
            ForceCaretShape();
            return;
        }

        /// <summary>
        /// Sets the caret's width and height from the current shape. Underline is half a line high,
        /// block is a full line and overstrike is three quarters. With no view the line height is
        /// 15, which gives 7, 15 and 11 pixels.
        /// </summary>
        public void ForceCaretShape(bool bForce)
        {
            uint uMilliLength;
            uint uPixelHeight;

            switch (m_caretShape)
            {
                case ViCaretShape.vi_caret_underline:
                    // Set up width
                    uMilliLength = m_uFontWidth;

                    // Set up height
                    {
                        int line_height = 15;
                        Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
                        if (qView != null) { line_height = (int)(uint)qView.LineHeight; }
                        uPixelHeight = (uint)(line_height >> 1);
                    }
                    break;
                case ViCaretShape.vi_caret_block:
                    // Set up width
                    uMilliLength = m_uFontWidth;

                    // Set up height
                    {
                        int line_height = 15;
                        Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
                        if (qView != null) { line_height = (int)(uint)qView.LineHeight; }
                        uPixelHeight = (uint)line_height;
                    }
                    break;
                case ViCaretShape.vi_caret_overstrike:
                    // Set up width
                    uMilliLength = m_uFontWidth;

                    // Set up height
                    uPixelHeight = X_GetLineHeightInPixels() * 3 >> 2;
                    break;
                // Any other shape gets a thin caret, 2 wide and a full line high.
                default:
                    // Set up width
                    uMilliLength = 2;

                    // Set up height
                    uPixelHeight = X_GetLineHeightInPixels();

                    break;
            }

            var qCaret = m_Caret;
            if (qCaret != null)
            { qCaret.SetCaretShape(uMilliLength, uPixelHeight); }

            return;
        }

        public void ForceCaretShape()
        {
            ForceCaretShape(false);
            return;
        }

        /// <summary>
        /// Splits a line by inserting that line's terminator at pos, sets the '.' mark there and
        /// returns the number of the new line below. The column is clamped to the line length, so a
        /// column in virtual space splits at the end of the line.
        /// </summary>
        public unsafe uint SplitLineAt(VI_TPos pos)
        {
            uint linelen;
            int len;
            char* pszLinebreak = GetLineTerminator(pos.line);
            // Sanitize position
            if (RequireTextLines() && m_qLines.GetLengthOfLine((int)pos.line, out len) == 0)
            { linelen = (uint)len; }
            else
            { linelen = 0; }
            // A column past the end, including uint.MaxValue, becomes the line length.
            if (pos.col > linelen)
                pos.col = linelen;

            // All non-block paste splits share m_PasteFirstPos, so lines are inserted in order at
            // the same snapshot offset.
            if (m_bBatchedPasteInProgress)
            {
                // Both fields set to MaxValue mean the anchor has not been set yet, so the first
                // split records it.
                if (m_PasteFirstPos.line == uint.MaxValue && m_PasteFirstPos.col == uint.MaxValue)
                {
                    m_PasteFirstPos = pos;
                }
                else
                    pos = m_PasteFirstPos; // A paste imposes that all pos should be the initial one
            }
            try
            {
                // An insert that throws is reported, and the split still sets the mark and returns
                // a line number.
                InternalInsertText(pos, pszLinebreak);
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex);
            }
            SetLocalMark((sbyte)'.', pos);
            // The returned line is one below the position actually split, which during a batched
            // paste is the paste anchor.
            return pos.line + 1;
        }

        /// <summary>
        /// Puts the cursor on the line at the indent of the nearest non-empty line above, and
        /// indents the line itself to that depth when it has text. For example, with indent size 4
        /// and the line above starting at visual column 8, a non-empty target line gets 2 levels
        /// and the cursor column becomes 8.
        /// </summary>
        public void SetCursorOrInsAutoIndent(uint line)
        {
            uint new_cursor_col = 0;
            if (line > 0)
            {
                uint prevline = line;
                bool found = false;
                // search for the nearest previous line with at least one character
                do
                {
                    prevline--;
                    int prvlinelen;
                    // This walks back to the nearest line above that is not empty. Its first
                    // non-blank visual column becomes the new indent.
                    if (RequireTextLines() && m_qLines.GetLengthOfLine((int)prevline, out prvlinelen) == 0 && prvlinelen != 0)
                    {
                        found = true;
                        break;
                    }
                }
                while (prevline > 0);

                if (found)
                {
                    VI_TPos prvpos = new VI_TPos();
                    prvpos.line = prevline;
                    prvpos.col = 0;
                    VI_TPos prvbol = GetPosSoftBOL(prvpos);
                    // The indent is measured as a visual column, so each tab counts at its full
                    // width.
                    new_cursor_col = CalcVisualCol(prvbol);
                }
                int linelen;
                if (RequireTextLines() && m_qLines.GetLengthOfLine((int)line, out linelen) == 0 && linelen != 0)
                {
                    // Indent is added in whole levels only, and only when the target line already
                    // has text. A leftover of less than one level is dropped.
                    uint levels = new_cursor_col / m_uIndentSize;
                    while (levels != 0)
                    { --levels; vi_ut_Indent(line); }
                }
            }
            // The cursor column is set to the visual indent even when the line has no text to
            // carry it.
            VI_TPos cur = new VI_TPos();
            cur.line = line;
            cur.col = new_cursor_col;
            m_posCursor = cur;
        }

        public void SplitAndAutoindent(VI_TPos pos)
        {
            // The split is done directly only while an undo group is open and Edit.BreakLine is
            // not preferred. Otherwise the editor's command does it, so its language indenting
            // applies.
            if (!m_use_edit_breakline && m_nUndoGroups != 0)
            {
                SplitLineAt(pos);
                SetCursorOrInsAutoIndent(pos.line + 1);
            }
            else
            {
                m_posCursor = pos;
                ResetSel();
                UpdateCursorAndSel();
                // This flag stays set while the command runs, so handlers called back during it
                // can tell our split from a user edit.
                m_splitting_line = true;
                string command = "Edit.BreakLine";
                Hub.Get().ExecuteDTECommand(command, false);
                XA_End();
                m_splitting_line = false;
                GrabCursorPos();
                m_bSomethingDone = true;
            }
            VI_TPos mark_pos = new VI_TPos();
            mark_pos.line = pos.line + 1;
            mark_pos.col = 0;
            SetLocalMark((sbyte)'.', mark_pos);
            return;
        }

        /// <summary>
        /// Redoes one group. It finds the unit to redo to on the redo stack, applies any open edit
        /// session first, calls RedoTo, and then reads the caret back. The counter keeps
        /// NotifyChange from counting the replayed edits as external.
        /// </summary>
        public void Redo()
        {
            IOleUndoUnit[] uu;
            IOleUndoUnit iqRedoTo = null;
            IEnumOleUndoUnits redos = null;
            uint n;
            string ld = null;
            string ltd = null;
            string ls = null;

            ++m_doing_undo_redo;
            if (RequireUndoManager())
            {
                m_srpUndoManager.EnumRedoable(out redos);
                if (redos != null)
                {
                    uu = new IOleUndoUnit[1];
                    n = 0;
                    // Each unit's description and type are read, but only the type decides the
                    // target.
                    if (Microsoft.VisualStudio.ErrorHandler.Succeeded(redos.Next(1, uu, out n)))
                    {
                        while (n > 0)
                        {
                            ld = "";
                            uu[0].GetDescription(out ld);
                            Guid ut;
                            int uc;
                            uu[0].GetUnitType(out ut, out uc);
                            // This walks the redo stack to the last marker unit, so a single redo
                            // replays a whole group. If there is no marker, only the top unit is
                            // redone.
                            if (ut == ViNative.MarkerUndoUnitType)
                            {
                                iqRedoTo = uu[0];
                            }
                            else if (iqRedoTo == null)
                            {
                                iqRedoTo = uu[0];
                            }
                            if (!Microsoft.VisualStudio.ErrorHandler.Succeeded(redos.Next(1, uu, out n)))
                            {
                                break;
                            }
                        }
                    }
                }

                if (iqRedoTo != null)
                {
                    // An open edit session is applied before RedoTo, so the undo manager works
                    // on a committed buffer. The session is then reopened, whether or not the
                    // redo succeeds.
                    bool b = IsInBatchedSession();
                    try
                    {
                        ltd = "";
                        iqRedoTo.GetDescription(out ltd);
                        if (b)
                        {
                            EndBatchedSession(true);
                        }
                        m_srpUndoManager.RedoTo(iqRedoTo);
                        if (b)
                        {
                            StartBatchedSession();
                        }
                    }
                    catch (Exception)
                    {
                        try
                        {
                            ls = "";
                            m_srpUndoManager.GetLastRedoDescription(out ls);
                            bool s = IsInBatchedSession();
                            if (s)
                            {
                                EndBatchedSession(true);
                            }
                            // If RedoTo fails for the chosen unit, RedoTo(null) redoes only the
                            // top unit. A second failure is ignored.
                            m_srpUndoManager.RedoTo(null);
                        }
                        catch (Exception)
                        {
                        }
                        // The session is reopened only when it was open before and the failure
                        // path left it closed.
                        if (b && !IsInBatchedSession())
                        {
                            StartBatchedSession();
                        }
                    }
                }
                GrabCursorPos();
            }
            // The counter is lowered on every path, including when there is no undo manager.
            --m_doing_undo_redo;

            return;
        }

        /// <summary>
        /// Inserts one character at pos and returns the position of the last character inserted. A
        /// tab turns into spaces when tabs are not inserted, and a position beyond the end of the
        /// line pads the line first.
        /// </summary>
        public unsafe VI_TPos InsertChar(VI_TPos pos, char ch)
        {
            SetLocalMark((sbyte)'.', pos);
            // Line data is released before the edit. PossiblyCompleteLineToVisualCol may insert
            // padding, so XA_End is called again after it.
            XA_End();
            char* pszStr;
            uint nLen;
            // The visual column is taken before padding. It stays valid afterwards, because the
            // padding only fills up to it.
            uint nCol = CalcVisualCol(pos);
            VI_TPos posEOL = GetPosEOL(pos.line);
            // When the cursor is past the end of the line in virtual space, the line is first
            // padded with whitespace up to that visual column. The physical column is then worked
            // out again over the padded text.
            if (CalcVisualCol(posEOL) < nCol && PossiblyCompleteLineToVisualCol(pos.line, nCol))
            {
                pos.col = CalcPhysCol(pos.line, nCol, false);
            }
            XA_End();
            if (ch == '\t' && !m_bInsertTabs)
            {
                // A tab becomes enough spaces to reach the next tab stop. For example, with tab
                // size 4 at visual column 6 it becomes 2 spaces.
                nLen = CalcNumSpacesForTab(nCol);
                // (nLen + 1) * 2 bytes hold nLen UTF-16 characters plus the terminator.
                pszStr = (char*)ViNative.Alloc((nLen + 1) * 2);
                for (uint zu = 0; zu < nLen; ++zu)
                {
                    pszStr[zu] = ' ';
                }
                pszStr[nLen] = '\0';
            }
            else
            {
                // 4 bytes hold the character and its terminator.
                pszStr = (char*)ViNative.Alloc(4);
                *pszStr = ch;
                pszStr[1] = '\0';
                nLen = 1;
            }

            try
            {
                InternalInsertText(pos, pszStr);
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex);
            }
            // The buffer is freed on every path, because insert failures are caught above.
            ViNative.Free((void*)pszStr);
            VI_TPos retpos = new VI_TPos();
            retpos.line = pos.line;
            // The return value is the position of the last character inserted, not the one after
            // it.
            retpos.col = pos.col + nLen - 1;
            return retpos;
        }

        public unsafe void InsertString(VI_TPos pos, char* psz)
        {
            InsertString(pos, psz, uint.MaxValue);
            return;
        }

        /// <summary>
        /// Deletes the single character at pos and sets the '.' mark there. A column at or past the
        /// end of the line deletes nothing, so this never joins lines.
        /// </summary>
        public void DeleteChar(VI_TPos pos)
        {
            SetLocalMark((sbyte)'.', pos);
            XA_End();
            uint linelen;
            int len;
            if (RequireTextLines() && m_qLines.GetLengthOfLine((int)pos.line, out len) == 0)
            { linelen = (uint)len; } 
            else
            { linelen = 0; }
            uint col = pos.col;
            if (col < linelen)
            {
                VI_TPos end_pos = new VI_TPos();
                end_pos.line = pos.line;
                end_pos.col = col + 1;
                try
                {
                    InternalDeleteText(pos, end_pos);
                }
                catch (Exception ex)
                {
                    ExceptionHandling.HandleException(ex);
                }
            }
            return;
        }

        /// <summary>
        /// Deletes from posFirst up to, but not including, posAfterLast, given in either order.
        /// Equal positions do nothing and set no mark.
        /// </summary>
        public void DeleteCharRange(VI_TPos posFirst, VI_TPos posAfterLast)
        {
            if ((posFirst.line != posAfterLast.line) || (posFirst.col != posAfterLast.col))
            {
                SetLocalMark((sbyte)'.', posFirst);
                if (RequireTextLines())
                {
                    // bring them into the right order if necessary
                    if (posFirst > posAfterLast)
                    {
                        VI_TPos q = posFirst;
                        posFirst = posAfterLast;
                        posAfterLast = q;
                    }
                    // Outside a batched session, move the caret to the start of the deleted range
                    if (m_qEditSession == null || m_qEditSession.Canceled)
                    {
                        // Outside a session the caret is moved to the start of the range first, so
                        // the editor does not leave it inside the deleted text.
                        m_qViewAdapter.SetCaretPos((int)posFirst.line, (int)posFirst.col);
                    }
                    try
                    {
                        InternalDeleteText(posFirst, posAfterLast);
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandling.HandleException(ex);
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Overwrites the character at pos and returns the position of the last character written.
        /// A tab replaces the characters under its visual width, any other character replaces one,
        /// and the line is padded first when pos is in virtual space.
        /// </summary>
        public unsafe VI_TPos ReplaceWithChar(VI_TPos pos, char ch)
        {
            SetLocalMark((sbyte)'.', pos);
            XA_End();

            char* pszOutbuf;
            uint nLen;      // number of characters inserted
            uint nNumDel;   // number of characters replaced
            uint nCol = CalcVisualCol(pos);
            VI_TPos posEOL = GetPosEOL(pos.line);
            if (CalcVisualCol(posEOL) < nCol && PossiblyCompleteLineToVisualCol(pos.line, nCol))
            {
                pos.col = CalcPhysCol(pos.line, nCol, false);
            }
            XA_End();

            // For example, with tab size 4 at visual column 2, a tab covers columns 2 and 3, so
            // the characters under those two columns are replaced.
            if (ch == '\t')
            {
                if (!m_bInsertTabs)
                {
                    // Fill with spaces out to the next tab stop
                    uint nSpaces = CalcNumSpacesForTab(nCol);
                    pszOutbuf = (char*)ViNative.Alloc((nSpaces + 1) * 2);
                    for (uint zu = 0; zu < nSpaces; ++zu)
                    {
                        pszOutbuf[zu] = ' ';
                    }
                    pszOutbuf[nSpaces] = '\0';
                    nLen = nSpaces;
                    // Spaces replace the characters that cover the same visual width. Characters
                    // are counted up to the physical column nSpaces visual columns further on.
                    nNumDel = CalcOffsetToVisualColumns(pos, nSpaces) - pos.col;
                }
                else
                {
                    // Single tab character
                    pszOutbuf = (char*)ViNative.Alloc(4);
                    *pszOutbuf = '\t';
                    pszOutbuf[1] = '\0';
                    nLen = 1;
                    // Replace as many chars as the tab covers visually
                    nNumDel = CalcOffsetToVisualColumns(pos, CalcNumSpacesForTab(nCol)) - pos.col;
                }
            }
            else
            {
                // A control character is stored as a space.
                if (ch < ' ') ch = ' ';

                // Non-tab: one for one
                pszOutbuf = (char*)ViNative.Alloc(4);
                *pszOutbuf = ch;
                pszOutbuf[1] = '\0';
                nLen = 1;
                nNumDel = 1;
            }
            VI_TPos end_pos = new VI_TPos();

            try
            {
                uint linelen = GetLineLength(pos.line);
                uint sccol = pos.col;
                // The deletion is clamped to the end of the line, so a replace near the end does
                // not delete the line break.
                if (sccol + nNumDel > linelen)
                {
                    nNumDel = linelen - sccol;
                }
                end_pos = pos;
                end_pos.col = end_pos.col + nNumDel;
                // A single replace keeps the change as one edit rather than a delete followed by
                // an insert.
                InternalReplaceText(pos, end_pos, pszOutbuf);
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex);
            }

            ViNative.Free((void*)pszOutbuf);

            VI_TPos retpos = new VI_TPos();
            retpos.line = pos.line;
            retpos.col = pos.col + nLen - 1;
            // The flags are set here as well as inside InternalReplaceText, so they hold even when
            // the replace throws.
            m_bSomethingDone = true;
            m_bLastWasUndo = false;
            return retpos;
        }

        /// <summary>
        /// Joins with the second argument set to true.
        /// </summary>
        public void JoinLines(uint line)
        {
            JoinLines(line, true);
            return;
        }

        /// <summary>
        /// Pads a line with whitespace at its physical end, so that its visual length reaches
        /// uVisualCol. Returns true only when padding was inserted; a line that is already long
        /// enough is left alone.
        /// </summary>
        public unsafe bool PossiblyCompleteLineToVisualCol(uint uLine, uint uVisualCol)
        {
            char* pszOutbuf;
            uint nLen;
            uint nRowLen;
            VI_TPos p;
            VI_TPos posEOL;
            int linelen;
            uint nRowl;
            if (RequireTextLines() && m_qLines.GetLengthOfLine((int)uLine, out linelen) == 0)
            { nRowl = (uint)linelen; }
            else
            { nRowl = 0; }
            posEOL = GetPosEOL(uLine);
            nRowLen = CalcVisualCol(posEOL);

            // Only a target beyond the current visual end needs padding.
            if (uVisualCol > nRowLen)
            {
                XA_End();
                // Fill out line with spaces, or with tabs when the line is empty and tabs are inserted
                bool bIsEmpty = false;
                if (nRowLen == 0)
                { bIsEmpty = true; }
                bool bTabMode = false;
                if (bIsEmpty && m_bInsertTabs)
                { bTabMode = true; }

                // Padding runs from the current visual end to the wanted column. For an empty line
                // with tabs on, tab size 4 and a target of 10, this gives 2 tabs and 2 spaces.
                nLen = uVisualCol - nRowLen;
                pszOutbuf = (char*)ViNative.Alloc((nLen + 1) * 2);

                if (bTabMode)
                {
                    uint nTabSize = m_uTabSize;
                    uint nNumTabs = nLen / nTabSize;
                    uint nNumSpaces = nLen - nTabSize * nNumTabs;

                    for (uint nCur = 0; nCur < nNumTabs; nCur++)
                    {
                        pszOutbuf[nCur] = '\t';
                    }
                    for (uint nCur = 0; nCur < nNumSpaces; nCur++)
                    {
                        pszOutbuf[nNumTabs + nCur] = ' ';
                    }
                    pszOutbuf[nNumSpaces + nNumTabs] = '\0';
                }
                else
                {
                    for (uint nCur = 0; nCur < nLen; nCur++)
                    {
                        pszOutbuf[nCur] = ' ';
                    }
                    pszOutbuf[nLen] = '\0';
                }
                p = new VI_TPos();
                p.line = uLine;
                // The padding goes after the last character, at the physical line length read
                // above.
                p.col = nRowl;
                try
                {
                    InternalInsertText(p, pszOutbuf);
                }
                catch (Exception ex)
                {
                    ExceptionHandling.HandleException(ex);
                }

                ViNative.Free((void*)pszOutbuf);
                return true;
            }
            else
            {
                return false;
            }
        }

        public uint CalcVisualCursorDown(uint line, uint nl)
        {
            if (nl != 0)
            {
                do
                {
                    --nl;
                    VI_TPos cpos2 = GetPosCursorDown(line, 0);
                    line = cpos2.line;
                } while (line != GetNumLines() - 1 && nl != 0);
            }
            return line;
        }

        public uint CalcVisualCursorUp(uint line, uint nl)
        {
            if (nl != 0)
            {
                do
                {
                    --nl;
                    VI_TPos cpos2 = GetPosCursorUp(line, 0);
                    line = cpos2.line;
                }
                while (line != 0 && nl != 0);
            }
            return line;
        }

        /// <summary>
        /// Copies the selection corners. For line selections it widens them to whole lines and
        /// keeps their direction: the corner on the earlier line gets column 0, and the one on the
        /// later line gets its end. Char and block selections come back unchanged.
        /// </summary>
        public void GetVisualSelExtents(ref VI_TPos pPosBeg, ref VI_TPos pPosEnd)
        {
            pPosBeg = m_posSelBeg;
            pPosEnd = m_posSelEnd;
            if (m_typeSel == TextRangeType.vi_rt_line)
            {
                uint selbeg = m_posSelBeg.line;
                uint selend = m_posSelEnd.line;
                if (selbeg > selend)
                {
                    VI_TPos temp2 = GetPosVisualEOL(selbeg);
                    pPosBeg = temp2;
                    VI_TPos v = GetPosVisualHardBOL(m_posSelEnd.line);
                    pPosEnd = v;
                }
                else
                {
                    VI_TPos temp4 = GetPosVisualEOL(selend);
                    pPosEnd = temp4;
                    VI_TPos temp3 = GetPosVisualHardBOL(m_posSelBeg.line);
                    pPosBeg = temp3;
                }
            }
            return;
        }

        /// <summary>
        /// Reads one character through held line data, so repeated reads on the same line reuse it.
        /// Returns '\0' for a column past the end or for a line that cannot be read.
        /// </summary>
        public unsafe char GetChar(uint line, uint col)
        {
            if (XA_Beg(line))
            {
                LINEDATA[] linedata = m_X_LineData;
                if (col < (uint)linedata[0].iLength)
                {
                    return ((char*)linedata[0].pszText.ToPointer())[col];
                }
            }
            return '\0';
        }

        public char GetChar(VI_TPos pos)
        {
            return GetChar(pos.line, pos.col);
        }

        /// <summary>
        /// Inserts one indent level at the start of a non-empty line and returns the indent
        /// string's length. The length is returned even when the line was empty and nothing was
        /// inserted.
        /// </summary>
        public unsafe uint Indent(uint line)
        {
            int linelen;
            if (RequireTextLines() && m_qLines.GetLengthOfLine((int)line, out linelen) == 0 && linelen != 0)
            {
                VI_TPos pos = new VI_TPos();
                pos.line = line;
                pos.col = 0;
                InsertString(pos, m_pszIndentString, uint.MaxValue);
            }
            char* pszBlankBuf = m_pszIndentString;
            char* p = pszBlankBuf;
            while (*p != '\0')
            { p++; }
            return (uint)(p - pszBlankBuf);
        }

        /// <summary>
        /// Indents each non-empty line from first_line to last_line, both included.
        /// </summary>
        public unsafe void Indent(uint first_line, uint last_line)
        {
            for (uint line = first_line; line <= last_line; line++)
            {
                int linelen;
                if (RequireTextLines() && m_qLines.GetLengthOfLine((int)line, out linelen) == 0 && linelen != 0)
                {
                    VI_TPos pos = new VI_TPos();
                    pos.line = line;
                    pos.col = 0;
                    InsertString(pos, m_pszIndentString, uint.MaxValue);
                }
                // Stops at uint.MaxValue, where the increment would wrap to 0 and the loop would
                // never end.
                if (line == uint.MaxValue)
                    break;
            }
        }

        /// <summary>
        /// Removes up to one indent level of leading blanks from uLine. It returns the number of
        /// characters deleted, plus the rest of the level when the line ran empty. With indent 4, a
        /// line of two spaces then text returns 2, while a line of only two spaces returns 4.
        /// </summary>
        public uint Unindent(uint uLine)
        {
            uint s = m_uIndentSize;
            uint n = 0;
            uint uTabSize = m_uTabSize;
            int linelen;

            if (RequireTextLines())
            {
                m_qLines.GetLengthOfLine((int)uLine, out linelen);
            }
            // An indent size of 0 removes nothing.
            if (s == 0)
                return 0;

            while (true)
            {
                // This removes one indent width of leading whitespace, one character at a time,
                // from the front of the line.
                if (!RequireTextLines() || m_qLines.GetLengthOfLine((int)uLine, out linelen) != 0 || linelen == 0)
                    break;
                char first_char_in_unindent = GetChar(uLine, 0);
                VI_TPos delete_pos = new VI_TPos();
                delete_pos.line = uLine;
                delete_pos.col = 0;
                if (first_char_in_unindent == ' ')
                {
                    DeleteChar(delete_pos);
                    ++n;
                    --s;
                }
                else if (first_char_in_unindent == '\t')
                {
                    ++n;
                    DeleteChar(delete_pos);
                    // A tab wider than what is left to remove ends the loop. The tab is still
                    // deleted, so the line may shift further left than one level.
                    if (uTabSize > s)
                        break;
                    s -= uTabSize;
                }
                else
                    break;
                if (s == 0)
                    return n;
            }
            // If the line runs out of text before a full level is removed, the leftover is added
            // to the count.
            if (s != 0)
            {
                // Count the remaining shift when the line ran out of text
                if (!RequireTextLines() || m_qLines.GetLengthOfLine((int)uLine, out linelen) != 0 || linelen == 0)
                    n = s + n;
            }
            return n;
        }

        /// <summary>
        /// Unindents each line from first_line to last_line by one level, the same way as
        /// Unindent(uint), but returns nothing.
        /// </summary>
        public void Unindent(uint first_line, uint last_line)
        {
            uint i;
            uint s;
            uint n;
            uint uTabSize;
            uint j;

            s = m_uIndentSize;
            uTabSize = m_uTabSize;
            for (i = first_line; i <= last_line; i++)
            {
                if (RequireTextLines())
                {
                    int t;
                    m_qLines.GetLengthOfLine((int)i, out t);
                }
                n = 0;
                // j is how much of the level is still to be removed on this line, and n is the
                // column of the next character to look at.
                j = s;
                if (s != 0)
                {
                    while (GetLineLength(i) != 0)
                    {
                        char c = GetChar(i, n);
                        VI_TPos delete_pos = new VI_TPos();
                        delete_pos.line = i;
                        delete_pos.col = n;
                        if (c == ' ')
                        {
                            DeleteChar(delete_pos);
                            --j;
                            // Inside an edit session, deletes do not shift later offsets in the
                            // snapshot, so the column index moves forward over each removed space.
                            if (m_qEditSession != null && !m_qEditSession.Canceled)
                            {
                                ++n;
                            }
                        }
                        else if (c == '\t')
                        {
                            DeleteChar(delete_pos);
                            if (m_qEditSession != null && !m_qEditSession.Canceled)
                            {
                                ++n;
                            }
                            if (uTabSize > j)
                                break;
                            j -= uTabSize;
                        }
                        else
                            break;
                        if (j == 0)
                            break;
                    }
                }
                // Same guard as in Indent: stops at uint.MaxValue before the counter wraps.
                if (i == uint.MaxValue)
                    break;
            }
        }

        /// <summary>
        /// Indents a line to the next multiple of the indent size and returns the net number of
        /// columns added. An empty line gets nothing inserted and returns the full indent length.
        /// </summary>
        public unsafe uint IndentRound(uint line)
        {
            uint cmod;
            char* pszBlankBuf;
            char* p;
            uint n1;
            uint lineleadsp;
            VI_TPos end_pos;
            VI_TPos start_pos;
            int linelen;
            if (RequireTextLines() && m_qLines.GetLengthOfLine((int)line, out linelen) == 0)
            {
                lineleadsp = (uint)linelen;
            } 
            else
            {
                lineleadsp = 0;
            }
            // n1 is the length of the indent string in characters.
            pszBlankBuf = m_pszIndentString;
            p = pszBlankBuf;
            while (*p != '\0')
            { p++; }
            n1 = (uint)(p - pszBlankBuf);
            if (lineleadsp != 0)
            {
                // First the indent is rounded down to a multiple of the level, then one level is
                // added. With indent 4 and 6 leading spaces, 2 are deleted and 4 are inserted.
                cmod = CalcLeadingSpaces(line) % m_uIndentSize;
                if (cmod != 0)
                {
                    end_pos = new VI_TPos();
                    end_pos.line = line;
                    end_pos.col = cmod;
                    start_pos = new VI_TPos();
                    start_pos.line = line;
                    start_pos.col = 0;
                    DeleteCharRange(start_pos, end_pos);
                }
                start_pos = new VI_TPos();
                start_pos.line = line;
                start_pos.col = 0;
                InsertString(start_pos, m_pszIndentString, uint.MaxValue);
                return n1 - cmod;
            }
            return n1;
        }

        /// <summary>
        /// Unindents a line down to the previous multiple of the indent size. The amount is worked
        /// out from leading spaces only, then removed with the same space-and-tab loop as Unindent.
        /// </summary>
        public uint UnindentRound(uint line)
        {
            uint uOverShift = CalcLeadingSpaces(line);
            uint n1;
            uint s = m_uIndentSize;
            // Unindent removes only enough to reach the level below. With indent 4 and 6 leading
            // spaces, 2 are removed. With 8, 4 are removed.
            uint r = uOverShift % s;
            if (r != 0)
                n1 = r;
            else
                n1 = s;
            uint n = 0;

            uint uTabSize;
            uTabSize = m_uTabSize;
            int linelen;
            if (RequireTextLines())
            {
                m_qLines.GetLengthOfLine((int)line, out linelen);
            }
            // s now counts down from the amount to remove, not the full level.
            s = n1;
            if (n1 != 0)
            {
                while (true)
                {
                    if (!RequireTextLines() || m_qLines.GetLengthOfLine((int)line, out linelen) != 0 || linelen == 0)
                        break;
                    char c = GetChar(line, 0);
                    VI_TPos delete_pos = new VI_TPos();
                    delete_pos.line = line;
                    delete_pos.col = 0;
                    if (c == ' ')
                    {
                        DeleteChar(delete_pos);
                        ++n;
                        --s;
                    }
                    else if (c == '\t')
                    {
                        ++n;
                        DeleteChar(delete_pos);
                        if (uTabSize > s)
                            break;
                        s -= uTabSize;
                    }
                    else
                        break;
                    if (s == 0)
                        return n;
                }
                if (s != 0)
                {
                    if (!RequireTextLines() || m_qLines.GetLengthOfLine((int)line, out linelen) != 0 || linelen == 0)
                        n = s + n;
                }
            }
            return n;
        }

        /// <summary>
        /// Counts leading space characters only, so a tab ends the count. Gives 0 for an empty or
        /// unreadable line.
        /// </summary>
        public unsafe uint CalcLeadingSpaces(uint line)
        {
            uint result = 0;
            if (XA_Beg(line))
            {
                char* pline = (char*)m_X_LineData[0].pszText.ToPointer();
                int len = m_X_LineData[0].iLength;
                uint c = 0;
                if (0u < (uint)len)
                {
                    while (pline[c] == ' ')
                    {
                        c += 1;
                        if (c >= (uint)len)
                            break;
                    }
                }
                result = c;
            }
            return result;
        }

        /// <summary>
        /// Leaves overtype mode, then sends the Escape command to the view's command target.
        /// </summary>
        public void x_Escape()
        {
            IntPtr pIn;
            IntPtr pOut;
            Microsoft.VisualStudio.Package.Variant varIn;
            Microsoft.VisualStudio.Package.Variant varOut;

            x_SetOverStrike(false);

            varIn = new Microsoft.VisualStudio.Package.Variant();
            varOut = new Microsoft.VisualStudio.Package.Variant();

            // Marshal.GetIUnknownForObject adds a reference to each pointer, and the Release calls
            // below give them back.
            pIn = Marshal.GetIUnknownForObject(varIn);
            pOut = Marshal.GetIUnknownForObject(varOut);
            Guid cmdset = VSConstants.VSStd2K;
            // Command 103 in the VSStd2K set is sent as Escape. The variants are wrapped in COM
            // pointers only for this call and released right after it.
            m_qCommandTarget.Exec(ref cmdset, 103, 0, pIn, pOut); // Escape
            Marshal.Release(pIn);
            Marshal.Release(pOut);
            return;
        }

        public void x_SetOverStrike(bool bOverStrike)
        {
            // Change notifications are off while overtype is written, so our own change does not
            // trigger ReadUserPreferences.
            Hub.Get().DisableUserPreferencesChangedHandling();
            VIEWPREFERENCES[] vp = new VIEWPREFERENCES[1];
            FRAMEPREFERENCES[] fp = new FRAMEPREFERENCES[1];

            if (Microsoft.VisualStudio.ErrorHandler.Succeeded(Hub.Get().GetEditorServices().GetTextManager().GetUserPreferences(vp, fp, null, null)))
            {
                vp[0].fOvertype = (uint)(bOverStrike ? 1 : 0);
                Hub.Get().GetEditorServices().GetTextManager().SetUserPreferences(vp, null, null, null);
            }
            Hub.Get().EnableUserPreferencesChangedHandling();

            return;
        }

        /// <summary>
        /// Sends command 14 of the VSStd2K set to the view's command target, with the same variant
        /// handling as x_Escape. UpdateCursorAndSel calls it to extend a stream selection by one
        /// line.
        /// </summary>
        public void x_ShiftDown()
        {
            IntPtr pIn;
            IntPtr pOut;
            Microsoft.VisualStudio.Package.Variant varIn;
            Microsoft.VisualStudio.Package.Variant varOut;

            varIn = new Microsoft.VisualStudio.Package.Variant();
            varOut = new Microsoft.VisualStudio.Package.Variant();

            pIn = Marshal.GetIUnknownForObject(varIn);
            pOut = Marshal.GetIUnknownForObject(varOut);

            Guid cmdset = VSConstants.VSStd2K;
            m_qCommandTarget.Exec(ref cmdset, 14, 0, pIn, pOut);
            Marshal.Release(pIn);
            Marshal.Release(pOut);

            return;
        }

        /// <summary>
        /// Same as x_ShiftDown, but with command 12. UpdateCursorAndSel calls it for the upward
        /// case.
        /// </summary>
        public void x_ShiftUp()
        {
            IntPtr pIn;
            IntPtr pOut;
            Microsoft.VisualStudio.Package.Variant varIn;
            Microsoft.VisualStudio.Package.Variant varOut;

            varIn = new Microsoft.VisualStudio.Package.Variant();
            varOut = new Microsoft.VisualStudio.Package.Variant();

            pIn = Marshal.GetIUnknownForObject(varIn);
            pOut = Marshal.GetIUnknownForObject(varOut);

            Guid cmdset = VSConstants.VSStd2K;
            m_qCommandTarget.Exec(ref cmdset, 12, 0, pIn, pOut);
            Marshal.Release(pIn);
            Marshal.Release(pOut);

            return;
        }

        public bool GetInsertTabs()
        {
            return m_bInsertTabs;
        }

        public uint GetTabSize()
        {
            return m_uTabSize;
        }

        public uint GetIndentSize()
        {
            return m_uIndentSize;
        }

        public unsafe char* GetIndentStr()
        {
            return m_pszIndentString;
        }

        public VI_TPos GetScreenLineBOL(ViScreenLine scrline)
        {
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();

            VI_TPos r;
            // Without formatted lines there is no screen line to pick, so the cursor is returned.
            if (m_qView != null && m_qView.TextViewLines.Count > 0)
            {
                uint first_line = CalcFirstFullyVisibleLine(m_qView.TextViewLines);
                uint last_line = CalcLastFullyVisibleLine(m_qView.TextViewLines);
                Microsoft.VisualStudio.Text.Formatting.ITextViewLine textViewLine;
                switch (scrline)
                {
                    case ViScreenLine.vi_screen_line_top:
                        textViewLine = m_qView.TextViewLines[(int)first_line];
                        break;
                    case ViScreenLine.vi_screen_line_bot:
                        textViewLine = m_qView.TextViewLines[(int)last_line];
                        break;
                    case ViScreenLine.vi_screen_line_mid:
                    default:
                        textViewLine = m_qView.TextViewLines[(int)(first_line + (last_line - first_line) / 2)];
                        break;
                }
                r = Conversions.PosFromSnapshotPoint(textViewLine.Start);
            }
            else
                r = m_posCursor;
            return r;
        }


        public uint GetNumScreenLines()
        {
            int linecount = (m_qView != null) ? (int)(m_qView.ViewportHeight / m_qView.LineHeight) : 0;
            if (m_qView != null && m_qView.TextViewLines.Count > 0)
            {
                uint first_line = CalcFirstFullyVisibleLine(m_qView.TextViewLines);
                uint last_line = CalcLastFullyVisibleLine(m_qView.TextViewLines);
                int res = (int)(last_line + 1 - first_line);
                // The count taken from fully visible lines is used unless it differs from the
                // viewport height divided by the line height by more than 3. In that case the
                // estimate from the height is used.
                if (Math.Abs(res - linecount) > 3)
                {
                    res = linecount;
                }
                return (uint)res;

            }
            else
                return 0;
        }


        /// <summary>
        /// Scrolls so that the line holding pos is at the top, bottom or middle of the viewport.
        /// The middle case places the line half a viewport below the top edge.
        /// </summary>
        public void SetToScreenLine(VI_TPos pos, ViScreenLine scrline)
        {
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();
            if (m_qView != null)
            {
                VirtualSnapshotPoint vsnpoint = Conversions.VirtualSnapshotPointFromPos(m_qView.TextSnapshot, pos);
                switch (scrline)
                {
                    case ViScreenLine.vi_screen_line_top:
                        m_qView.DisplayTextLineContainingBufferPosition(vsnpoint.Position, 0, Microsoft.VisualStudio.Text.Editor.ViewRelativePosition.Top);
                        break;
                    case ViScreenLine.vi_screen_line_bot:
                        m_qView.DisplayTextLineContainingBufferPosition(vsnpoint.Position, 0, Microsoft.VisualStudio.Text.Editor.ViewRelativePosition.Bottom);
                        break;
                    case ViScreenLine.vi_screen_line_mid:
                    default:
                        m_qView.DisplayTextLineContainingBufferPosition(vsnpoint.Position, m_qView.ViewportHeight * 0.5, Microsoft.VisualStudio.Text.Editor.ViewRelativePosition.Top);
                        break;
                }
            }
            return;
        }

        /// <summary>
        /// Scrolls the viewport down by nl lines. Does nothing without a view. The up and page
        /// variants below work the same way.
        /// </summary>
        public void ScrollDown(uint nl)
        {
            Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
            if (qView != null)
            { 
                qView.ViewScroller.ScrollViewportVerticallyByLines(Microsoft.VisualStudio.Text.Editor.ScrollDirection.Down, (int)nl); 
            }
            return;
        }

        public void ScrollUp(uint nl)
        {
            Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
            if (qView != null)
            { 
                qView.ViewScroller.ScrollViewportVerticallyByLines(Microsoft.VisualStudio.Text.Editor.ScrollDirection.Up, (int)nl); 
            }
        }

        public void ScrollPageDown()
        {
            Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
            if (qView != null)
            {
                qView.ViewScroller.ScrollViewportVerticallyByPage(Microsoft.VisualStudio.Text.Editor.ScrollDirection.Down);
            }
        }

        public void ScrollPageUp()
        {
            Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
            if (qView != null)
            {
                qView.ViewScroller.ScrollViewportVerticallyByPage(Microsoft.VisualStudio.Text.Editor.ScrollDirection.Up);
            }
        }

        /// <summary>
        /// Returns pos when its line is fully on screen. Otherwise it returns a point on the first
        /// or last fully visible screen line, at the wanted visual column clamped to that line.
        /// </summary>
        public VI_TPos GetClosestOnScreen(VI_TPos pos, uint desired_visual_col)
        {
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();

            uint result_line;

            Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
            if (qView != null)
            {
                VirtualSnapshotPoint vsnpoint = Conversions.VirtualSnapshotPointFromPos(qView.TextSnapshot, pos);
                uint first_line = CalcFirstFullyVisibleLine(m_qView.TextViewLines);
                uint last_line = CalcLastFullyVisibleLine(m_qView.TextViewLines);
                // uint.MaxValue means no clipping is needed.
                result_line = uint.MaxValue;

                SnapshotPoint point = vsnpoint.Position;
                if (m_qView.TextViewLines.ContainsBufferPosition(point))
                {
                    SnapshotPoint point2 = vsnpoint.Position;
                    uint view_line =
                        (uint)(m_qView.TextViewLines.GetIndexOfTextLine
                        (m_qView.TextViewLines.GetTextViewLineContainingBufferPosition(point2)));
                    if (view_line < first_line)
                    {
                        result_line = first_line;
                    }
                    else if (view_line > last_line)
                    {
                        result_line = last_line;
                    }
                }
                else
                {
                    // Position outside of the formatted lines, clip it to the bottom or top of the screen
                    Microsoft.VisualStudio.Text.SnapshotSpan formatted_span = m_qView.TextViewLines.FormattedSpan;
                    try
                    {
                        SnapshotPoint point3 = vsnpoint.Position;
                        // The point is translated to the snapshot of the formatted lines before
                        // comparing, because the two snapshots may differ.
                        SnapshotPoint new_pos = point3.TranslateTo(formatted_span.Snapshot, PointTrackingMode.Positive);
                        SnapshotPoint displayed_start = formatted_span.Start;
                        if (new_pos < displayed_start)
                        {
                            result_line = first_line;
                        }
                        else
                        {
                            SnapshotPoint displayed_end = formatted_span.End;
                            if (new_pos > displayed_end)
                            {
                                result_line = last_line;
                            }
                        }
                    }
                    catch (Exception eh)
                    {
                        ExceptionHandling.HandleException(eh);
                    }
                }

                if (result_line != uint.MaxValue)
                {
                    Microsoft.VisualStudio.Text.Formatting.ITextViewLine line = m_qView.TextViewLines[(int)result_line];
                    int target_column = (int)desired_visual_col;
                    if ((int)desired_visual_col >= line.Length)
                    {
                        uint linelen = (uint)line.Length;
                        // A wanted column past the end of the screen line is clamped to its last
                        // character, or to 0 for a line with at most one character.
                        target_column = (1u >= linelen ? 0 : (int)linelen - 1);
                    }

                    return Conversions.PosFromSnapshotPoint(line.Start + target_column);
                }
            }
            
            return pos;
        }

        /// <summary>
        /// Moves down by screen lines. A one-line move from a position on a formatted line uses the
        /// rendered lines, so wrapped lines are stepped one segment at a time, and the result is
        /// turned back into a visual position.
        /// </summary>
        public VI_TPos GetPosRenderDown(VI_TPos pos, uint nl, bool use_desired_visual_col, uint desired_visual_col)
        {
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();

            if (m_qView == null) { return pos; }
            var lines = m_qView.TextViewLines;

            // The visual position is first mapped to the buffer, because the rendered lines are
            // looked up by buffer points.
            var curr_pos = CalcNearestPhysicalPosition(pos);
            var span = lines.FormattedSpan;
            var vsnpoint = Conversions.VirtualSnapshotPointFromPos(span.Snapshot, curr_pos);
            SnapshotPoint point = vsnpoint.Position;
            if (m_qView.TextViewLines.ContainsBufferPosition(point))
            {
                Microsoft.VisualStudio.Text.Formatting.ITextViewLine line = lines.GetTextViewLineContainingBufferPosition(point);

                var begin = line.Start;
                int column = point - begin;

                int curr = lines.GetIndexOfTextLine(line);
                if (curr + 1 < lines.Count && nl == 1)
                {
                    Microsoft.VisualStudio.Text.Formatting.ITextViewLine next_line = lines[curr + 1];
                    // Without a wanted column, the offset from the start of the current screen
                    // line is kept.
                    if (use_desired_visual_col)
                    {
                        if (desired_visual_col == uint.MaxValue)
                        {
                            column = next_line.Length - 1;
                        }
                        else if (desired_visual_col < (uint)next_line.Length)
                        {
                            column = (int)desired_visual_col;
                        }
                    }

                    // The column is kept within the screen line one below. The wanted column is
                    // used only when it fits, and MaxValue means the last character.
                    int target_column = Math.Max(Math.Min(next_line.Length - 1, column), 0);
                    VI_TPos posnext = Conversions.PosFromSnapshotPoint(next_line.Start + target_column);
                    return CalcVisualPosition(posnext);
                }
            }

            // Outside the formatted lines, or for moves of more than one line, this falls back to
            // stepping through lines of the visual snapshot.
            pos.line = pos.line + nl;
            int line_number = Math.Min((int)pos.line, m_qView.VisualSnapshot.LineCount - 1);
            pos.line = (uint)line_number;
            ITextSnapshotLine text_line = m_qView.VisualSnapshot.GetLineFromLineNumber(line_number);
            if ((int)pos.col >= text_line.Length)
            {
                pos.col = (uint)(text_line.Length - 1);
            }
            return pos;
        }

        public VI_TPos GetPosRenderUp(VI_TPos pos, uint nl, bool use_desired_visual_col, uint desired_visual_col)
        {
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();

            if (m_qView == null) { return pos; }
            var lines = m_qView.TextViewLines;

            var curr_pos = CalcNearestPhysicalPosition(pos);
            var span = lines.FormattedSpan;
            var vsnpoint = Conversions.VirtualSnapshotPointFromPos(span.Snapshot, curr_pos);
            SnapshotPoint point = vsnpoint.Position;
            if (m_qView.TextViewLines.ContainsBufferPosition(point))
            {
                Microsoft.VisualStudio.Text.Formatting.ITextViewLine line = lines.GetTextViewLineContainingBufferPosition(point);

                var begin = line.Start;
                int column = point - begin;

                int curr = lines.GetIndexOfTextLine(line);
                if (curr > 0 && nl == 1)
                {
                    Microsoft.VisualStudio.Text.Formatting.ITextViewLine previous_line = lines[curr - 1];
                    if (use_desired_visual_col)
                    {
                        if (desired_visual_col == uint.MaxValue)
                        {
                            column = previous_line.Length - 1;
                        }
                        else if (desired_visual_col < (uint)previous_line.Length)
                        {
                            column = (int)desired_visual_col;
                        }
                    }

                    int target_column = Math.Max(Math.Min(previous_line.Length - 1, column), 0);
                    return CalcVisualPosition(Conversions.PosFromSnapshotPoint(previous_line.Start + target_column));
                }
            }

            uint line_number = pos.line;
            uint nline = line_number <= nl ? 0 : line_number - nl;
            pos.line = nline;
            Microsoft.VisualStudio.Text.ITextSnapshotLine text_line = m_qView.VisualSnapshot.GetLineFromLineNumber((int)nline);
            if ((int)pos.col >= text_line.Length)
            {
                pos.col = (uint)(text_line.Length - 1);
            }
            return pos;
        }

        /// <summary>
        /// First non-whitespace character of the screen line holding pos, as a visual position. A
        /// screen line of only whitespace gives its end. Positions off the formatted lines come
        /// back unchanged.
        /// </summary>
        public VI_TPos GetPosRenderSBOL(VI_TPos pos)
        {
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();

            if (m_qView == null) { return pos; }
            var lines = m_qView.TextViewLines;

            var curr_pos = CalcNearestPhysicalPosition(pos);
            var span = lines.FormattedSpan;
            var vsnpoint = Conversions.VirtualSnapshotPointFromPos(span.Snapshot, curr_pos);
            SnapshotPoint point = vsnpoint.Position;
            if (m_qView.TextViewLines.ContainsBufferPosition(point))
            {
                var line = lines.GetTextViewLineContainingBufferPosition(point);
                SnapshotPoint end = line.End;
                SnapshotPoint point2 = line.Start;
                Microsoft.VisualStudio.Text.SnapshotSpan snapshotSpan = new Microsoft.VisualStudio.Text.SnapshotSpan(point2, end);
                string text = snapshotSpan.GetText();
                var begin = 0;
                for (; begin < text.Length; ++begin)
                {
                    if (!char.IsWhiteSpace(text, begin))
                        break;
                }
                var r = Conversions.PosFromSnapshotPoint(line.Start + begin);
                return CalcVisualPosition(r);
            }
            else
                return pos;
        }

        /// <summary>
        /// Start of the screen line holding pos, so on a wrapped line this is the start of the
        /// wrapped segment.
        /// </summary>
        public VI_TPos GetPosRenderHBOL(VI_TPos pos)
        {
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();

            if (m_qView == null) { return pos; }
            var lines = m_qView.TextViewLines;

            var curr_pos = CalcNearestPhysicalPosition(pos);
            var span = lines.FormattedSpan;
            var vsnpoint = Conversions.VirtualSnapshotPointFromPos(span.Snapshot, curr_pos);
            SnapshotPoint point = vsnpoint.Position;
            if (m_qView.TextViewLines.ContainsBufferPosition(point))
            {
                var line = lines.GetTextViewLineContainingBufferPosition(point);
                var r = Conversions.PosFromSnapshotPoint(line.Start);
                return CalcVisualPosition(r);
            }
            else
                return pos;
        }

        /// <summary>
        /// Last character of the screen line holding pos; an empty screen line gives its start.
        /// Positions off the formatted lines come back unchanged.
        /// </summary>
        public VI_TPos GetPosRenderEOL(VI_TPos pos)
        {
            if (m_nInternalUndoGroups != 0 && m_bSomethingDone && RequireCompoundAction())
                m_srpCompoundAction.FlushEditActions();

            if (m_qView == null) { return pos; }
            var lines = m_qView.TextViewLines;

            var curr_pos = CalcNearestPhysicalPosition(pos);
            var span = lines.FormattedSpan;
            var vsnpoint = Conversions.VirtualSnapshotPointFromPos(span.Snapshot, curr_pos);
            SnapshotPoint point = vsnpoint.Position;
            if (m_qView.TextViewLines.ContainsBufferPosition(point))
            {
                Microsoft.VisualStudio.Text.Formatting.ITextViewLine line = lines.GetTextViewLineContainingBufferPosition(point);
                var res_snapshot_point = new SnapshotPoint();
                if (line.Length == 0)
                {
                    res_snapshot_point = line.End;
                }
                else
                {
                    res_snapshot_point = line.End - 1;
                }
                var pos2 = Conversions.PosFromSnapshotPoint(res_snapshot_point);
                return CalcVisualPosition(pos2);
            }
            else
                return pos;
        }

        public unsafe garvetia.ViPerViewMemory* GetViPerViewMemory()
        {
            return m_pViPerViewMemory;
        }

        public unsafe garvetia.ViOptions* GetViOptions()
        {
            return m_pLocalViOptions;
        }

        /// <summary>
        /// Marks are stored by the listener. This reads one into plp and returns the listener's
        /// result.
        /// </summary>
        public unsafe bool GetLocalMark(sbyte ch, VI_TPos* plp)
        {
            return (m_qListener.GetLocalMark(ch, plp));
        }


        public void SetLocalMark(sbyte ch, VI_TPos lp)
        {
            m_qListener.SetLocalMark(ch, lp);
            // When marks are synced with bookmarks, only the lowercase marks a to z toggle a
            // bookmark.
            if (ViNative.SyncMarksWithBookmarks && ch >= (sbyte)'a' && ch <= (sbyte)'z' && RequireTextLines())
            {
                string command = "Edit.ToggleBookmark";
                Hub.Get().ExecuteDTECommand(command, false);
            }
            return;
        }

        public void RemoveLocalMark(sbyte ch)
        {
            m_qListener.RemoveLocalMark(ch);
            return;
        }

        /// <summary>
        /// Registration is skipped while no listener is set. UnregisterMarkBank below does the
        /// same.
        /// </summary>
        public unsafe void RegisterMarkBank(garvetia.MarkBank* pmb)
        {
            var qLis = m_qListener;
            if (qLis != null)
            {
                qLis.RegisterMarkBank(pmb);
            }

            return;
        }

        public unsafe void UnregisterMarkBank(garvetia.MarkBank* pmb)
        {
            var qLis = m_qListener;
            if (qLis != null)
            {
                qLis.UnregisterMarkBank(pmb);
            }
            return;
        }

        /// <summary>
        /// Splits the window only if the view is not split already.
        /// </summary>
        public void WindowSplit()
        {
            VSS_TSplitStatus vsschecksplitstatus = ViNative.CheckForSplit(m_qViewAdapter);
            if (!vsschecksplitstatus.bSplit)
            {
                string command = "Window.Split";
                Hub.Get().ExecuteDTECommand(command, false);
            }
            return;
        }

        /// <summary>
        /// Moves focus to the other pane of a split window. WindowUp and WindowDown do the same
        /// thing.
        /// </summary>
        public void WindowNext()
        {
            VSS_TSplitStatus vssChecksplitstatusResult = ViNative.CheckForSplit(m_qViewAdapter);
            if (vssChecksplitstatusResult.bSplit)
            {
                vssChecksplitstatusResult.pOtherView.SendExplicitFocus();
            }
            return;
        }

        public void WindowUp()
        {
            VSS_TSplitStatus vssChecksplitstatusResult = ViNative.CheckForSplit(m_qViewAdapter);
            if (vssChecksplitstatusResult.bSplit)
            {
                vssChecksplitstatusResult.pOtherView.SendExplicitFocus();
            }
            return;
        }

        public void WindowDown()
        {
            VSS_TSplitStatus vssChecksplitstatusResult = ViNative.CheckForSplit(m_qViewAdapter);
            if (vssChecksplitstatusResult.bSplit)
            {
                vssChecksplitstatusResult.pOtherView.SendExplicitFocus();
            }
            return;
        }

        /// <summary>
        /// In a split window, Window.Split runs again instead of closing the file. An unsplit
        /// window closes the file.
        /// </summary>
        public void WindowClose()
        {
            VSS_TSplitStatus vssChecksplitstatusResult = ViNative.CheckForSplit(m_qViewAdapter);
            if (vssChecksplitstatusResult.bSplit)
            {
                string command = "Window.Split";
                Hub.Get().ExecuteDTECommand(command, false);
            }
            else
            {
                string command = "File.Close";
                Hub.Get().ExecuteDTECommand(command, false);
            }
            return;
        }

        /// <summary>
        /// Hides the text in the range as a fold and returns the cursor as read back from the view
        /// afterwards.
        /// </summary>
        public unsafe VI_TPos CreateFold(VI_TRange* pRng)
        {
            {
                var range_span = Conversions.SpanFromRange(m_qView.TextSnapshot, pRng);
                // The range is selected first because Edit.HideSelection folds the current
                // selection. The fold counts as an external undo step.
                m_qView.Selection.Select(range_span, false);
                try
                {
                    string command = "Edit.HideSelection";
                    Hub.Get().ExecuteDTECommand(command);
                    m_bSomethingDone = true;
                    m_bLastWasUndo = false;
                    m_had_external_op = true;
                }
                catch (Exception ex)
                {
                    ExceptionHandling.HandleException(ex);
                }
                GrabState();
            }
            return m_posCursor;
        }

        /// <summary>
        /// Stops hiding the fold at pos and returns the cursor as the view reports it. The change
        /// counts both as an edit and as an external operation.
        /// </summary>
        public VI_TPos RemoveFold(VI_TPos pos)
        {
            if (pos != m_posCursor)
            { 
                // The caret is moved in the editor first, because the outlining commands act at
                // the caret position.
                m_posCursor = pos; UpdateCursorAndSel();
            }
            string command = "Edit.StopHidingCurrent";
            Hub.Get().ExecuteDTECommand(command, false);
            GrabState();
            m_bSomethingDone = true;
            m_had_external_op = true;
            return m_posCursor;
        }

        /// <summary>
        /// Uses the toggle command, so opening a fold that is already open closes it. CloseFold
        /// behaves the same way.
        /// </summary>
        public VI_TPos OpenFold(VI_TPos pos)
        {
            ToggleFold(pos);
            m_bSomethingDone = true;
            return m_posCursor;
        }

        public VI_TPos CloseFold(VI_TPos pos)
        {
            ToggleFold(pos);
            m_bSomethingDone = true;
            return m_posCursor;
        }

        /// <summary>
        /// Runs the expansion toggle at pos, then reads the caret and selection back from the view.
        /// </summary>
        public VI_TPos ToggleFold(VI_TPos pos)
        {
            if (pos != m_posCursor)
            {
                m_posCursor = pos;
                UpdateCursorAndSel();
            }
            string command = "Edit.ToggleOutliningExpansion";
            Hub.Get().ExecuteDTECommand(command, false);
            GrabState();
            m_bSomethingDone = true;
            return m_posCursor;
        }

        /// <summary>
        /// Does the same single toggle as ToggleFold.
        /// </summary>
        public VI_TPos ToggleFoldRecursive(VI_TPos pos)
        {
            ToggleFold(pos);
            m_bSomethingDone = true;
            return m_posCursor;
        }

        /// <summary>
        /// Collapses to definitions through the editor command and reads the cursor back.
        /// </summary>
        public VI_TPos CloseAllFolds()
        {
            string command = "Edit.CollapseToDefinitions";
            Hub.Get().ExecuteDTECommand(command, false);
            GrabState();
            m_bSomethingDone = true;
            return m_posCursor;
        }

        /// <summary>
        /// Uses the toggle-all command, so its effect depends on the current folding state.
        /// </summary>
        public VI_TPos OpenAllFolds()
        {
            string command = "Edit.ToggleAllOutlining";
            Hub.Get().ExecuteDTECommand(command, false);
            GrabState();
            m_bSomethingDone = true;
            return m_posCursor;
        }

        public bool IsSplittingLine()
        {
            return m_splitting_line;
        }

        /// <summary>
        /// Checks search highlighting again when the view regains focus, if a view and buffer are
        /// known.
        /// </summary>
        public void GainedAttention()
        {
            if (m_qViewAdapter != null && m_qLines != null)
            {
                ReevalHLSearch();
            }
            return;
        }

        public void LostAttention()
        {
            int n;
            // When focus is lost, all internal and outer undo groups are closed, so no compound
            // action stays open in an unfocused view.
            n = m_nInternalUndoGroups;
            if (n > 0)
                for (; n > 0; n--)
                { 
                    InternalEndUndoGroup(); 
                }
            else
            { m_nInternalUndoGroups = 0; }

            n = m_nUndoGroups;
            if (n > 0)
                for (; n > 0; n--)
                { 
                    EndUndoGroup(); 
                }
            else
            { m_nUndoGroups = 0; }

            return;
        }

        public void InitBatchedHLSearchUpdate()
        {
            if (!m_HLSearch_batched_update)
            {
                // The range starts inverted, with from set to the last line and to set to 0, so
                // the first NotifyChange can widen it. If nothing changes, ito < ifrom and Apply
                // rescans nothing.
                m_HLSearch_upd_from = GetNumLines() - 1;
                m_HLSearch_upd_to = 0;
                m_HLSearch_batched_update = true;
            }
        }

        public void ApplyBatchedHLSearchUpdate()
        {
            if (m_HLSearch_batched_update)
            {
                if (m_has_HLSearch && m_highlighting)
                {
                    // The line count may have dropped since the range was recorded, so both ends
                    // are clamped to the last existing line.
                    if (m_HLSearch_upd_from > GetNumLines() - 1)
                        m_HLSearch_upd_from = GetNumLines() - 1;
                    if (m_HLSearch_upd_to > GetNumLines() - 1)
                        m_HLSearch_upd_to = GetNumLines() - 1;
                    uint ifrom = m_HLSearch_upd_from;
                    uint ito = m_HLSearch_upd_to;
                    if (ito >= ifrom)
                    {
                        if (ifrom != 0)
                        { m_HLSearch_upd_from = ifrom - 1; }
                        VI_TPos range_start = new VI_TPos();
                        range_start.line = m_HLSearch_upd_from;
                        range_start.col = 0;
                        var current_linelen = GetLineLength(ito);
                        VI_TPos range_end = new VI_TPos();
                        range_end.line = m_HLSearch_upd_to;
                        range_end.col =  current_linelen;
                        InternalHighlightSearch(range_start, range_end);
                        IHLS_Refresh();
                    }
                }
                // The flag is cleared even when highlighting is off, so the next batch starts with
                // a fresh range.
                m_HLSearch_batched_update = false;
            }
        }

        public bool IsReadOnly()
        {
            uint statef = 0;
            // The buffer counts as read-only when either the file system or the user read-only
            // flag is set.
            if (Microsoft.VisualStudio.ErrorHandler.Succeeded(m_qLines.GetStateFlags(out statef))
                && (statef & (uint)(BUFFERSTATEFLAGS.BSF_FILESYS_READONLY | BUFFERSTATEFLAGS.BSF_USER_READONLY)) != 0)
                { return true; }
            return false;
        }

        /// <summary>
        /// Rescans highlight matches in the visible window, padded one line above and two below,
        /// unless every line there is already done.
        /// </summary>
        public void IHLS_Refresh()
        {
            // While an undo group is open, the rescan is put off. An edit in the middle of a group
            // would make it stale.
            if (m_nUndoGroups != 0 || m_nInternalUndoGroups != 0 || !m_ihls_active)
                { return; }
            uint lastline;
            uint firstline;
            VI_TPos top = GetScreenLineBOL(ViScreenLine.vi_screen_line_top);
            VI_TPos cbot = GetScreenLineBOL(ViScreenLine.vi_screen_line_bot);
            VI_TPos bot = GetPosVisualEOL(cbot.line);
            // The checked window reaches one line above the top of the screen and two lines below
            // the bottom, so matches at the edge of the screen are ready before scrolling.
            if (top.line > 0)
            {
                VI_TPos ctop = new VI_TPos();
                ctop.line = top.line - 1;
                ctop.col = 0;
                top = ctop;
            }
            if (bot.line < GetNumLines() - 1)
            {
                uint ln = CalcVisualCursorDown(bot.line, 2);
                bot = GetPosVisualEOL(ln);
            }
            lastline = bot.line;
            firstline = top.line;
            // A window fully covered by one done region needs no rescan.
            if (!IHLS_IsFullyInState((int)firstline, (int)lastline, IHLSRegionState.IHLS_DONE))
            {
                LowLevelRescanHLS(top, bot);
                IHLS_Mark((int)firstline, (int)lastline, IHLSRegionState.IHLS_DONE);
            }

            return;
        }

        /// <summary>
        /// Same as GetLineLength.
        /// </summary>
        private uint X_GetLineLength(uint line)
        {
            uint linelen;
            int len;
            if (RequireTextLines() && m_qLines.GetLengthOfLine((int)line, out len) == 0)
            { linelen = (uint)len; }
            else
            { linelen = 0; }
            return linelen;
        }

        /// <summary>
        /// Line height of the view in pixels, or 15 without a view.
        /// </summary>
        private uint X_GetLineHeightInPixels()
        {
            int line_height = 15;
            Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
            if (qView != null) { line_height = (int)(uint)qView.LineHeight; }
            return (uint)line_height;
        }

        /// <summary>
        /// One line's data stays open at a time. Asking for a different line releases the current
        /// one first. Any edit must call XA_End first, or the pointer held may point into stale
        /// text.
        /// </summary>
        private bool XA_Beg(uint line)
        {
            if (RequireTextLines())
            {
                if (!m_X_bLineAccess || m_X_uLine != line)
                {
                    XA_End();
                    if (m_qLines.GetLineData((int)line, m_X_LineData, null) == 0)
                    {
                        m_X_uLine = line;
                        m_X_bLineAccess = true;
                    }
                }
            }
            // If GetLineData fails, this returns false. Callers then use empty or zero defaults.
            return m_X_bLineAccess;
        }

        /// <summary>
        /// Releases the held line data. The line number is reset to 0, so only m_X_bLineAccess
        /// tells whether anything is held.
        /// </summary>
        private void XA_End()
        {
            if (m_X_bLineAccess && RequireTextLines())
            {
                m_qLines.ReleaseLineData(m_X_LineData);
                m_X_bLineAccess = false;
                m_X_uLine = 0;
            }
        }

        /// <summary>
        /// Reads the held line's length; only meaningful after a successful XA_Beg.
        /// </summary>
        private uint XA_GetLen()
        {
            int iLength = m_X_LineData[0].iLength;
            return (uint)iLength;
        }

        /// <summary>
        /// Pointer into the held line's text, valid only until the next XA_End.
        /// </summary>
        private unsafe char* XA_GetPtr()
        {
            char* psz = (char*)m_X_LineData[0].pszText.ToPointer();
            return psz;
        }

        /// <summary>
        /// Turns a buffer column into a visual column with tabs expanded. Gives 0 when the line
        /// cannot be read.
        /// </summary>
        private unsafe uint CalcVisualCol(VI_TPos pos)
        {
            uint res = 0;
            if (XA_Beg(pos.line))
            {
                uint i = 0;
                uint len = (uint)m_X_LineData[0].iLength;
                if (0u < len)
                {
                    char* pline = (char*)m_X_LineData[0].pszText.ToPointer();
                    while (i < pos.col)
                    {
                        if (pline[i] == '\t')
                        {
                            uint tabsize = m_uTabSize;
                            // A tab moves forward to the next multiple of the tab size. With tab
                            // size 4, a tab at visual column 5 ends at 8.
                            res = (tabsize + res) / tabsize * tabsize;
                        }
                        else { ++res; }
                        ++i;
                        if (i >= len)
                            break;
                    }
                }
                // Columns past the end of the line are counted as virtual space, one visual column
                // each.
                if (i < pos.col)
                    res = pos.col - i + res;
            }
            return res;
        }

        /// <summary>
        /// Turns a visual column into a buffer column on uLine. With tab size 4 and the line tab,
        /// x, visual column 2 lies inside the tab and gives 0, and visual column 5 gives 2.
        /// </summary>
        private unsafe uint CalcPhysCol(uint uLine, uint uReqVisualCol, bool bAllowVirtual)
        {
            XA_Beg(uLine);

            uint uVisualCol = 0;
            uint uPhysCol = 0;
            uint len = (uint)m_X_LineData[0].iLength;
            if (0u < len)
            {
                char* pline = (char*)m_X_LineData[0].pszText.ToPointer();
                while (uVisualCol < uReqVisualCol)
                {
                    uint uAdd;
                    if (pline[uPhysCol] == '\t')
                    {
                        uint tabsize = m_uTabSize;
                        uAdd = (tabsize + uVisualCol) / tabsize * tabsize - uVisualCol;
                    }
                    else
                    { uAdd = 1; }
                    // This stops before a tab that would jump past the wanted column, so the
                    // result is the character that contains the column rather than the one after
                    // it.
                    if (uVisualCol + uAdd > uReqVisualCol)
                    { break; }
                    uVisualCol += uAdd;
                    uPhysCol += 1;
                    if (uPhysCol >= len)
                        break;
                }
            }
            // With virtual space allowed and the line used up, the rest of the visual gap is added
            // as extra physical columns.
            if (bAllowVirtual && (int)uPhysCol == m_X_LineData[0].iLength && uVisualCol < uReqVisualCol)
            {
                uPhysCol = (uReqVisualCol - uVisualCol) + uPhysCol;
            }
            return uPhysCol;
        }

        private uint CalcPhysCol(uint uLine, uint uReqVisualCol)
        {
            return CalcPhysCol(uLine, uReqVisualCol, false);
        }

        /// <summary>
        /// True when the visual column lies past the visual end of the line.
        /// </summary>
        private bool IsVisualColBeyondEOL(uint uVisualColumn, uint uCurLine)
        {
            VI_TPos posEOL = GetPosEOL(uCurLine);
            uint nlineend = CalcVisualCol(posEOL);
            return (nlineend < uVisualColumn);
        }

        /// <summary>
        /// Index into the formatted line collection, not a buffer line number, of the first fully
        /// visible line.
        /// </summary>
        private uint CalcFirstFullyVisibleLine(Microsoft.VisualStudio.Text.Editor.ITextViewLineCollection lines)
        {
            int i;
            for (i = 0; i < lines.Count; i++)
            {
                if (lines[i].VisibilityState == Microsoft.VisualStudio.Text.Formatting.VisibilityState.FullyVisible)
                {
                    return (uint)i;
                }
            }
            // If no line is fully visible, the first line that is even partly visible is used.
            return (uint)lines.IndexOf(lines.FirstVisibleLine);
        }

        /// <summary>
        /// Same search as above, starting from the bottom.
        /// </summary>
        private uint CalcLastFullyVisibleLine(Microsoft.VisualStudio.Text.Editor.ITextViewLineCollection lines)
        {
            int i;
            for (i = lines.Count - 1; i >= 0 ;i--)
            {
                if (lines[i].VisibilityState == Microsoft.VisualStudio.Text.Formatting.VisibilityState.FullyVisible)
                {
                    return (uint)i;
                }
            }
            return (uint)lines.IndexOf(lines.LastVisibleLine);
        }

        /// <summary>
        /// Edit buffer of the view model, or null without a view. GetVisualBuffer below does the
        /// same for the visual buffer.
        /// </summary>
        private ITextBuffer GetEditBuffer()
        {
            Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
            if (qView == null) { return null; }
            return qView.TextViewModel.EditBuffer;
        }

        private ITextBuffer GetVisualBuffer()
        {
            Microsoft.VisualStudio.Text.Editor.IWpfTextView qView = m_qView;
            if (qView == null) { return null; }
            return qView.TextViewModel.VisualBuffer;
        }

        /// <summary>
        /// Copies the view's caret into m_posCursor. Without an adapter the cursor becomes (0,0).
        /// </summary>
        private void GrabCursorPos()
        {
            int nLine = 0;
            int nCol = 0;
            IVsTextView iqViewAdapter = m_qViewAdapter;
            if (iqViewAdapter != null)
            {
                iqViewAdapter.GetCaretPos(out nLine, out nCol);
            }
            VI_TPos new_pos = new VI_TPos();
            new_pos.line = (uint)nLine;
            new_pos.col = (uint)nCol;
            m_posCursor = new_pos;
            return;
        }

        /// <summary>
        /// Rebuilds the native indent string for one level: all spaces when tabs are not inserted,
        /// otherwise tabs followed by spaces.
        /// </summary>
        private unsafe void BuildIndentString()
        {
            if (m_pszIndentString != null)
            {
                ViNative.Free((void*)m_pszIndentString);
            }
            if (!m_bInsertTabs)
            {
                m_pszIndentString = (char*)ViNative.Alloc((m_uIndentSize + 1) * 2);
                for (uint nGN = 0; nGN < m_uIndentSize; ++nGN)
                {
                    m_pszIndentString[nGN] = ' ';
                }
                m_pszIndentString[m_uIndentSize] = '\0';
                return;
            }

            uint nRequestedVC = m_uIndentSize;
            uint nTabSize = m_uTabSize;
            // With tabs on, the indent uses as many tabs as fit and fills the rest with spaces.
            // Indent 10 with tab size 4 gives 2 tabs and 2 spaces.
            uint nTabsNeeded = nRequestedVC / nTabSize;
            uint nSpacesNeeded = (nRequestedVC - nTabSize * nTabsNeeded);

            uint nTotalChars = nTabsNeeded + nSpacesNeeded;
            m_pszIndentString = (char*)ViNative.Alloc((nTotalChars + 1) * 2);
            for (uint i = 0; i < nTabsNeeded; ++i)
            {
                m_pszIndentString[i] = '\t';
            }
            for (uint j = 0; j < nSpacesNeeded; ++j)
            {
                m_pszIndentString[nTabsNeeded + j] = ' ';
            }
            m_pszIndentString[nTotalChars] = '\0';
            return;
        }

        /// <summary>
        /// Fetches the buffer from the view adapter on first use. While it cannot be fetched, every
        /// call tries again and returns false.
        /// </summary>
        private bool RequireTextLines()
        {
            if (m_qLines == null)
            {
                IVsTextView iqViewAdapter = m_qViewAdapter;
                if (iqViewAdapter != null)
                {
                    iqViewAdapter.GetBuffer(out m_qLines);
                }
            }
            return m_qLines != null;
        }

        /// <summary>
        /// Fetches and caches the buffer's undo manager. A missing buffer clears the cache and
        /// returns false.
        /// </summary>
        private bool RequireUndoManager()
        {
            RequireTextLines();
            IVsTextLines iqTL = m_qLines;
            if (iqTL != null)
            {
                if (m_srpUndoManager == null)
                {
                    iqTL.GetUndoManager(out m_srpUndoManager);
                }
            }
            else
            { m_srpUndoManager = null; }
            return m_srpUndoManager != null;
        }

        /// <summary>
        /// Inserts one indent level at the start of the line, empty or not, and returns its length
        /// in characters. SetCursorOrInsAutoIndent calls it once per level.
        /// </summary>
        private unsafe uint vi_ut_Indent(uint uLine)
        {
            char* pszBlankBuf = m_pszIndentString;
            VI_TPos pos;
            pos = new VI_TPos();
            pos.line = uLine;
            pos.col = 0;
            InsertString(pos, pszBlankBuf, uint.MaxValue);
            char* p;
            p = pszBlankBuf;
            while (*p != '\0')
            { p++; }
            uint result = (uint)(p - pszBlankBuf);
            return result;
        }

        /// <summary>
        /// Removes up to one indent level of leading spaces and tabs and returns the number of
        /// characters deleted. A tab wider than the rest of the level is still deleted and ends the
        /// loop.
        /// </summary>
        private uint vi_ut_Unindent(uint uLine)
        {
            uint n = 0;
            uint uTabSize = m_uTabSize;
            uint s = m_uIndentSize;
            if (s != 0)
            {
                do
                {
                    int linelen;
                    if (!RequireTextLines() || m_qLines.GetLengthOfLine((int)uLine, out linelen) != 0 || linelen == 0)
                        break;
                    char first_char = GetChar(uLine, 0);
                    VI_TPos delete_pos = new VI_TPos();
                    delete_pos.line = uLine;
                    delete_pos.col = 0;
                    if (first_char == ' ')
                    {
                        DeleteChar(delete_pos);
                        ++n;
                        --s;
                    }
                    else if (first_char == '\t')
                    {
                        DeleteChar(delete_pos);
                        ++n;
                        if (uTabSize > s)
                            break;
                        s -= uTabSize;
                    }
                    else
                        break;
                }
                while (s != 0);
            }
            return n;
        }

        /// <summary>
        /// Spaces from uVisualCol to the next tab stop, always from 1 to the tab size. At a stop it
        /// is the full tab size, so with tab size 4, column 8 gives 4.
        /// </summary>
        private uint CalcNumSpacesForTab(uint uVisualCol)
        {
            uint tabsize = m_uTabSize;
            return (tabsize + uVisualCol) / tabsize * tabsize - uVisualCol;
        }

        /// <summary>
        /// Buffer column reached by moving uVisualColumns visual columns right from pos.
        /// </summary>
        private uint CalcOffsetToVisualColumns(VI_TPos pos, uint uVisualColumns)
        {
            uint visual_col = CalcVisualCol(pos);
            return CalcPhysCol(pos.line, visual_col + uVisualColumns, false);
        }

        /// <summary>
        /// Line below uLine, or the last line when uLine is at or past it.
        /// </summary>
        private uint CalcFirstLineVisuallyBelow(uint uLine)
        {
            VI_TPos posEOL = GetPosVisualEOL(uLine);
            uint numlines = GetNumLines();
            uint downline = posEOL.line + 1;
            return downline < numlines ? downline : numlines - 1;
        }

        /// <summary>
        /// Line above uLine, or 0.
        /// </summary>
        private uint CalcLastLineVisuallyAbove(uint uLine)
        {
            VI_TPos posBOL = GetPosVisualHardBOL(uLine);
            uint line = posBOL.line;
            return line > 0 ? line - 1 : 0;
        }

        /// <summary>
        /// Gives the same result as CalcLastLineVisuallyAbove, because GetPosVisualHardBOL keeps
        /// the line number.
        /// </summary>
        private uint CalcFirstLineVisuallyAbove(uint uLine)
        {
            VI_TPos posBOL = GetPosVisualHardBOL(uLine);
            uint line = posBOL.line;
            uint upline = line > 0 ? line - 1 : 0;
            return GetPosVisualHardBOL(upline).line;
        }

        /// <summary>
        /// Queries the view adapter for IVsCompoundAction through Hub and caches the result.
        /// Without an adapter the cache is cleared and false is returned.
        /// </summary>
        private bool RequireCompoundAction()
        {
            object qCompoundAction = null;
            if (m_qViewAdapter != null)
            {
                if (m_srpCompoundAction == null)
                {
                    Hub.Get().QueryInterface((object)m_qViewAdapter, typeof(IVsCompoundAction), ref qCompoundAction);
                    m_srpCompoundAction = (IVsCompoundAction)qCompoundAction;
                }
            }
            else
            {
                m_srpCompoundAction = null;
            }
            return m_srpCompoundAction != null;
        }

        private void InternalBegUndoGroup()
        {
            // Only the outermost internal group opens a compound action. If opening it fails, the
            // depth goes back down, so a later InternalEndUndoGroup does not try to close an
            // action that was never opened.
            if (++m_nInternalUndoGroups == 1 && RequireCompoundAction()
                && !Microsoft.VisualStudio.ErrorHandler.Succeeded(m_srpCompoundAction.OpenCompoundAction("")))
            {
                m_nInternalUndoGroups--;
            }
        }

        private void InternalEndUndoGroup()
        {
            if (m_nInternalUndoGroups > 0)
            {
                // Only the step back to zero closes the compound action. If closing fails, the
                // depth goes back up so the action is still counted as open. In that case
                // FullCleanUp and LostAttention can leave a group still counted.
                if (--m_nInternalUndoGroups == 0 && RequireCompoundAction()
                    && Microsoft.VisualStudio.ErrorHandler.Failed(m_srpCompoundAction.CloseCompoundAction()))
                {
                    m_nInternalUndoGroups++;
                }
            }
            else
            {
                m_nInternalUndoGroups = 0;
            }
        }

        /// <summary>
        /// Reads editor preferences: the caret width from the font, then tab size, indent size, tab
        /// insertion, word wrap and the language flags from the buffer's language service. A
        /// failure in either part is reported and leaves the earlier values.
        /// </summary>
        private void ReadUserPreferences()
        {
            // Input grouping is turned on by every read.
            m_group_undo_input = true;
            if (RequireTextLines())
            {
                try
                {
                    FONTCOLORPREFERENCES[] fontPrefs = new FONTCOLORPREFERENCES[1];
                    if (Microsoft.VisualStudio.ErrorHandler.Succeeded(Hub.Get().GetEditorServices().GetTextManager().GetUserPreferences(null, null, null, fontPrefs))
                        && fontPrefs[0].hRegularViewFont != IntPtr.Zero)
                    {
                        // The font comes from the editor's regular view font handle, and the Font
                        // made from it is disposed after measuring.
                        System.Drawing.Font font = System.Drawing.Font.FromHfont(fontPrefs[0].hRegularViewFont);
                        if (font != null)
                        {
                            System.Drawing.Size proposedSize = new System.Drawing.Size(int.MaxValue, int.MaxValue);
                            System.Drawing.Size textSize = System.Windows.Forms.TextRenderer.MeasureText("X", font, proposedSize,
                                System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.NoPadding);
                            // The width is half of the measured width of "X" and is used as the
                            // width of the block or underline caret.
                            m_uFontWidth = (uint)(textSize.Width * 0.5);
                            font.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandling.HandleException(ex);
                }

                Guid langId = default(Guid);
                try
                {
                    if (0 == m_qLines.GetLanguageServiceID(out langId))
                    {
                        LANGPREFERENCES[] langPrefs = new LANGPREFERENCES[1];
                        langPrefs[0].guidLang = langId;
                        if (Microsoft.VisualStudio.ErrorHandler.Succeeded(Hub.Get().GetEditorServices().GetTextManager().GetUserPreferences(null, null, langPrefs, null)))
                        {
                            m_bInsertTabs = langPrefs[0].fInsertTabs != 0;
                            m_uTabSize = langPrefs[0].uTabSize;
                            m_uIndentSize = langPrefs[0].uIndentSize;
                            // A zero tab or indent size would divide by zero in the column maths,
                            // so both fall back to 8.
                            if (m_uTabSize == 0)
                            {
                                m_uTabSize = 8;
                            }
                            if (m_uIndentSize == 0)
                            {
                                m_uIndentSize = 8;
                            }
                            // The indent string is rebuilt whenever the language settings are
                            // read, so it matches the new sizes.
                            BuildIndentString();
                        }
                        m_bWordWrap = langPrefs[0].fWordWrap != 0;
                    }
                    Guid csharpLangId = new Guid("{0x694DD9B6, 0xB865, 0x4C5B, {0xAD, 0x85, 0x86, 0x35, 0x6E, 0x9C, 0x88, 0xDC}}");
                    Guid vbLangId = new Guid("{0xE34ACDC0, 0xBAAE, 0x11D0, {0x88, 0xBF, 0x00, 0xA0, 0xC9, 0x11, 0x00, 0x49}}");
                    Guid jsharpLangId = new Guid("{0xE6FDF88A, 0xF3D1, 0x11D4, {0x85, 0x76, 0x00, 0x02, 0xA5, 0x16, 0xEC, 0xE8}}");
                    // Each flag is true only when the buffer's language service GUID equals the
                    // matching constant.
                    m_is_csharp = langId == csharpLangId;
                    m_is_vb = langId == vbLangId;
                    m_is_jsharp = langId == jsharpLangId;
                }
                catch (Exception ex)
                {
                    ExceptionHandling.HandleException(ex);
                }
            }
        }

        /// <summary>
        /// Answers from the view-wide word wrap setting.
        /// </summary>
        private bool LineDoesntWrap(uint line)
        {
            return !m_bWordWrap;
        }

        private void InternalHighlightSearch(VI_TPos from, VI_TPos to)
        {
            // The dirty range is padded by one line on each side, clamped to the buffer, so
            // matches that cross a line break next to the edit are rescanned.
            int first = (int)from.line;
            if (first > 0)
            {
                first--;
            }
            int last = (int)to.line;
            if (last < (int)(GetNumLines() - 1))
            {
                last++;
            }
            // Marked lines are rescanned by IHLS_Refresh once they fall inside its window.
            IHLS_Mark(first, last, IHLSRegionState.IHLS_PENDING_RESCAN);
        }

        /// <summary>
        /// m_lIHLSRegions stays a list of non-overlapping line intervals in ascending order. The
        /// new interval overrides the state of every line it covers.
        /// </summary>
        private void IHLS_Mark(int first, int last, IHLSRegionState state)
        {
            // Trim existing regions that overlap the new one
            for (int i = 0; i < m_lIHLSRegions.Count; i++)
            {
                // For example, with [0,9] DONE and a new [3,5] PENDING, the old region becomes
                // [0,2], a tail [6,9] DONE is inserted after it, and the new region is later
                // placed between them.
                IHLSRegion region = m_lIHLSRegions[i];
                if (region.end >= first && region.start <= last)
                {
                    // This region overlaps the new one and starts before it, so only its head is
                    // kept. If it also reaches past `last`, its tail is split off into a new
                    // region placed right after it.
                    if (region.start < first)
                    {
                        if (region.end < last)
                        {
                            region.end = first - 1;
                        }
                        else
                        {
                            if (region.end > last)
                            {
                                IHLSRegion tail = new IHLSRegion();
                                tail.start = last + 1;
                                tail.end = region.end;
                                tail.state = region.state;
                                m_lIHLSRegions.Insert(i + 1, tail);
                            }
                            region.end = first - 1;
                        }
                    }
                    else if (region.end <= last)
                    {
                        // The region lies fully inside the new one. Setting end to start-1 makes
                        // it empty, and IHLS_RemoveEmpty deletes it.
                        region.end = region.start - 1;
                    }
                    else
                    {
                        // The region starts inside the new one and reaches past it, so its head is
                        // cut off.
                        region.start = last + 1;
                    }
                }
                // IHLSRegion is a struct, so the edited copy has to be written back into the list.
                m_lIHLSRegions[i] = region;
            }
            IHLS_RemoveEmpty();

            IHLSRegion new_region = new IHLSRegion();
            new_region.start = first;
            new_region.end = last;
            new_region.state = state;
            int pos = 0;
            // The new region goes before the first region that starts after its end, which keeps
            // the list sorted.
            while (pos < m_lIHLSRegions.Count && m_lIHLSRegions[pos].start <= new_region.end)
            {
                pos++;
            }
            if (pos < m_lIHLSRegions.Count)
                m_lIHLSRegions.Insert(pos, new_region);
            else
                m_lIHLSRegions.Add(new_region);

            // Merging runs after insertion, so the new region can join equal-state neighbours on
            // both sides.
            IHLS_CoalesceContiguous();
            IHLS_RemoveEmpty();
        }

        private void IHLS_RemoveEmpty()
        {
            int i = 0;
            while (i < m_lIHLSRegions.Count)
            {
                IHLSRegion region = m_lIHLSRegions[i];
                // A region with end below start is empty; end == start covers one line.
                if (region.end < region.start)
                    m_lIHLSRegions.RemoveAt(i);
                else
                    i++;
            }
        }

        private void IHLS_CoalesceContiguous()
        {
            int i = 0;
            while (i < m_lIHLSRegions.Count)
            {
                IHLSRegion current = m_lIHLSRegions[i];
                if (i + 1 != m_lIHLSRegions.Count)
                {
                    IHLSRegion next = m_lIHLSRegions[i + 1];
                    // Neighbouring regions in the same state are merged. For example, [0,4] DONE
                    // and [5,9] DONE become [0,9] DONE.
                    if (next.start == current.end + 1 && current.state == next.state)
                    {
                        next.start = current.start;
                        m_lIHLSRegions[i + 1] = next;
                        m_lIHLSRegions.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
                else
                {
                    i++;
                }
            }
        }

        private bool IHLS_IsFullyInState(int first, int last, IHLSRegionState state)
        {
            foreach (IHLSRegion region in m_lIHLSRegions)
            {
                if (region.end >= first && region.start <= last)
                {
                    if (region.state != state)
                        return false;
                    // This returns true only when one region in the requested state covers all of
                    // [first,last]. A range split across regions, or one that has a gap, returns
                    // false and triggers a rescan.
                    if (first >= region.start && last <= region.end)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stops refreshes and removes all drawn highlights.
        /// </summary>
        private void IHLS_Deactivate()
        {
            m_ihls_active = false;
            ClearHLSearchRanges();
        }

        /// <summary>
        /// Passing null undoes one step by running the editor's Undo command, if it is enabled.
        /// Otherwise Edit.Undo repeats until the target unit has been undone. It stops early when
        /// the target is no longer on the stack.
        /// </summary>
        private void ManualUndoTo(IOleUndoUnit pUndoTo)
        {
            IEnumOleUndoUnits undos = null;
            // The null path first checks through QueryStatus that Undo is enabled, and only then
            // runs it.
            if (pUndoTo == null)
            {
                Guid cmdGroup = VSConstants.GUID_VSStandardCommandSet97;
                OLECMD[] cmds = new OLECMD[1];
                cmds[0].cmdID = (uint)VSConstants.VSStd97CmdID.Undo;
                if (m_qCommandTarget.QueryStatus(ref cmdGroup, 1, cmds, IntPtr.Zero) == 0
                    && (cmds[0].cmdf & (uint)OLECMDF.OLECMDF_ENABLED) != 0)
                {
                    string command = "Edit.Undo";
                    Hub.Get().ExecuteDTECommand(command, false);
                }
            }
            else if (RequireUndoManager())
            {
                // Each pass enumerates the undo stack again, because every Edit.Undo changes it.
                bool keep_going = true;
                string command;
                do
                {
                    bool found = false;
                    bool more_after = false;
                    m_srpUndoManager.EnumUndoable(out undos);
                    if (undos != null)
                    {
                        IOleUndoUnit[] uu = new IOleUndoUnit[1];
                        uint n = 0;
                        if (Microsoft.VisualStudio.ErrorHandler.Succeeded(undos.Next(1, uu, out n)))
                        {
                            while (n > 0)
                            {
                                // The units are compared by reference, because each COM unit is
                                // passed on as the same object.
                                if ((object)uu[0] == (object)pUndoTo)
                                {
                                    found = true;
                                }
                                else if (found)
                                {
                                    more_after = true;
                                }
                                if (!Microsoft.VisualStudio.ErrorHandler.Succeeded(undos.Next(1, uu, out n)))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    undos = null;
                    // A target that is not on the stack ends the loop before any undo runs.
                    if (!found)
                        break;
                    // When nothing follows the target in the enumeration, the undo in this pass is
                    // the last one.
                    if (!more_after)
                        keep_going = false;
                    command = "Edit.Undo";
                }
                while (!Microsoft.VisualStudio.ErrorHandler.Failed(Hub.Get().ExecuteDTECommand(command, false)) && keep_going);
            }
        }

        /// <summary>
        /// Draws one char range of the selection, to taggers or to classifiers depending on
        /// ViNative.UseSelectionTaggers, and records it in m_SelectionRanges.
        /// </summary>
        private void SetSelectionRange(uint beg_line, uint beg_col, uint end_line, uint end_col)
        {
            VI_TPos posEnd = new VI_TPos();
            posEnd.line = end_line;
            posEnd.col = end_col;
            VI_TPos posBeg = new VI_TPos();
            posBeg.line = beg_line;
            posBeg.col = beg_col;
            VI_TRange range = new VI_TRange();
            range.posBeg = posBeg;
            range.posEnd = posEnd;
            range.rngt = TextRangeType.vi_rt_char;
            if (ViNative.UseSelectionTaggers)
            {
                foreach (var m in m_lstSelectionMarkers)
                    m.SetSelection(beg_line, beg_col, end_line, end_col);
            }
            else
            {
                foreach (var m in m_lstClassifiers)
                    m.Add_VisualRange(range);
            }
            m_SelectionRanges.Add(range);
        }

        private void ClearSelectionRange()
        {
            foreach (var m in m_lstSelectionMarkers)
                m.ClearSelection();
            foreach (var m in m_lstClassifiers)
                m.Clear_VisualRanges();
            m_SelectionRanges.Clear();
        }

        /// <summary>
        /// Draws one search highlight range, to search taggers or to classifiers depending on the
        /// same setting. The range is not recorded here.
        /// </summary>
        private void AddHLSearchRange(uint beg_line, uint beg_col, uint end_line, uint end_col)
        {
            VI_TPos posEnd = new VI_TPos();
            posEnd.line = end_line;
            posEnd.col = end_col;
            VI_TPos posBeg = new VI_TPos();
            posBeg.line = beg_line;
            posBeg.col = beg_col;
            VI_TRange range = new VI_TRange();
            range.posBeg = posBeg;
            range.posEnd = posEnd;
            range.rngt = TextRangeType.vi_rt_char;
            if (ViNative.UseSelectionTaggers)
            {
                foreach (var m in m_lstHLSearchMarkers)
                    m.AddMarker(beg_line, beg_col, end_line, end_col);
            }
            else
            {
                foreach (var m in m_lstClassifiers)
                    m.Add_HLSearchRange(range);
            }
        }

        /// <summary>
        /// Removes the highlight markers between the range's corners, through whichever kind of
        /// receiver the setting selects.
        /// </summary>
        private void RemoveHLSearchRange(VI_TRange range)
        {
            if (ViNative.UseSelectionTaggers)
            {
                foreach (var m in m_lstHLSearchMarkers)
                    m.RemoveMarkers(range.posBeg, range.posEnd);
            }
            else
            {
                foreach (var m in m_lstClassifiers)
                    m.Remove_HLSearchRanges(range);
            }
        }

        /// <summary>
        /// Clears both taggers and classifiers whatever the current mode, so no highlight is left
        /// over after a mode change.
        /// </summary>
        private void ClearHLSearchRanges()
        {
            foreach (var m in m_lstHLSearchMarkers)
                m.ClearMarkers();
            foreach (var m in m_lstClassifiers)
                m.Clear_HLSearchRanges();
        }

        /// <summary>
        /// Inserts text at pos, into the open session or directly into the edit buffer. Each insert
        /// is its own internal group, so inside BegLongOp or BegPaste it joins the outer compound
        /// action.
        /// </summary>
        private unsafe void InternalInsertText(VI_TPos pos, char* text)
        {
            InternalBegUndoGroup();
            // A null pointer inserts an empty string.
            string str = text != null ? new string(text) : "";
            if (m_qEditSession != null && !m_qEditSession.Canceled)
            {
                // In a session, the position resolves against the session snapshot, not the
                // buffer's current one.
                VirtualSnapshotPoint point = Conversions.VirtualSnapshotPointFromPos(m_qEditSession.Snapshot, pos);
                m_qEditSession.Insert(point.Position.Position, str);
            }
            else
            {
                ITextBuffer buffer = GetEditBuffer();
                if (buffer != null)
                {
                    VirtualSnapshotPoint point = Conversions.VirtualSnapshotPointFromPos(buffer.CurrentSnapshot, pos);
                    buffer.Insert(point.Position.Position, str);
                }
            }
            InternalEndUndoGroup();
            m_bSomethingDone = true;
            m_bLastWasUndo = false;
        }

        /// <summary>
        /// Deletes from beg_pos up to end_pos, with both ends resolved in the same snapshot. The
        /// buffer path reads m_qView directly.
        /// </summary>
        private void InternalDeleteText(VI_TPos beg_pos, VI_TPos end_pos)
        {
            InternalBegUndoGroup();
            if (m_qEditSession != null && !m_qEditSession.Canceled)
            {
                VirtualSnapshotPoint beg = Conversions.VirtualSnapshotPointFromPos(m_qEditSession.Snapshot, beg_pos);
                VirtualSnapshotPoint end = Conversions.VirtualSnapshotPointFromPos(m_qEditSession.Snapshot, end_pos);
                Span span = new Span(beg.Position.Position, end.Position.Position - beg.Position.Position);
                m_qEditSession.Delete(span);
            }
            else
            {
                ITextBuffer buffer = m_qView.TextViewModel.EditBuffer;
                if (buffer != null)
                {
                    VirtualSnapshotPoint beg = Conversions.VirtualSnapshotPointFromPos(buffer.CurrentSnapshot, beg_pos);
                    VirtualSnapshotPoint end = Conversions.VirtualSnapshotPointFromPos(buffer.CurrentSnapshot, end_pos);
                    Span span = new Span(beg.Position.Position, end.Position.Position - beg.Position.Position);
                    buffer.Delete(span);
                }
            }
            InternalEndUndoGroup();
            m_bSomethingDone = true;
            m_bLastWasUndo = false;
        }

        /// <summary>
        /// Replaces the text from beg_pos to end_pos with text as one change, through the session
        /// or the buffer.
        /// </summary>
        private unsafe void InternalReplaceText(VI_TPos beg_pos, VI_TPos end_pos, char* text)
        {
            InternalBegUndoGroup();
            string str = text != null ? new string(text) : "";
            if (m_qEditSession != null && !m_qEditSession.Canceled)
            {
                VirtualSnapshotPoint beg = Conversions.VirtualSnapshotPointFromPos(m_qEditSession.Snapshot, beg_pos);
                VirtualSnapshotPoint end = Conversions.VirtualSnapshotPointFromPos(m_qEditSession.Snapshot, end_pos);
                Span span = new Span(beg.Position.Position, end.Position.Position - beg.Position.Position);
                m_qEditSession.Replace(span, str);
            }
            else
            {
                ITextBuffer buffer = GetEditBuffer();
                if (buffer != null)
                {
                    VirtualSnapshotPoint beg = Conversions.VirtualSnapshotPointFromPos(buffer.CurrentSnapshot, beg_pos);
                    VirtualSnapshotPoint end = Conversions.VirtualSnapshotPointFromPos(buffer.CurrentSnapshot, end_pos);
                    Span span = new Span(beg.Position.Position, end.Position.Position - beg.Position.Position);
                    buffer.Replace(span, str);
                }
            }
            InternalEndUndoGroup();
            m_bSomethingDone = true;
            m_bLastWasUndo = false;
        }

        /// <summary>
        /// Calls ReleaseResources only when called through Dispose.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Describes a range for per-line work: its corners, its type and, for blocks, its visual
        /// column bounds. The BufAccess field is used to turn those columns into buffer columns.
        /// </summary>
        private struct TRngIter
        {
            private BufAccess m_qBA;
            private VI_TPos m_posBeg;
            private VI_TPos m_posEnd;
            private garvetia.TextRangeType m_rngt;
            private uint m_uFirstVisualCol;
            private uint m_uLastVisualCol;

            /// <summary>
            /// new hides object.GetType, so on a variable of this struct type the call returns the
            /// range type instead of a Type.
            /// </summary>
            public new garvetia.TextRangeType GetType()
            {
                return m_rngt;
            }

            public uint GetNumLines()
            {
                // This counts lines inclusively. Lines 3 to 5 give 3.
                return 1u - m_posBeg.line + m_posEnd.line;
            }

            public uint GetFirstLine()
            {
                return m_posBeg.line;
            }

            public uint GetLastLine()
            {
                return m_posEnd.line;
            }

            public uint GetLine()
            {
                return m_posBeg.line;
            }

            public VI_TPos GetPosBeg()
            {
                return m_posBeg;
            }

            public VI_TPos GetPosEnd()
            {
                return m_posEnd;
            }

            public uint GetFirstVisualCol()
            {
                return m_uFirstVisualCol;
            }

            public uint GetLastVisualCol()
            {
                return m_uLastVisualCol;
            }

            /// <summary>
            /// Width in visual columns, the last minus the first; for 4 and 8 it is 4.
            /// </summary>
            public uint GetNumVisualCols()
            {
                return m_uLastVisualCol - m_uFirstVisualCol;
            }

            /// <summary>
            /// Converts the block's visual bounds to buffer columns on uLine and writes the start
            /// and the count through whichever pointers are non-null.
            /// </summary>
            public unsafe bool GetLineHam(uint uLine, uint* puPhysBeg, uint* puNumCharsLine)
            {
                // Both bounds use CalcPhysCol without virtual space. On a line shorter than the
                // block, both stop at the line end, so the count is 0 and the result is false.
                uint physBeg = m_qBA.CalcPhysCol(uLine, m_uFirstVisualCol);
                uint physEnd = m_qBA.CalcPhysCol(uLine, m_uLastVisualCol);
                if (puPhysBeg != null)
                {
                    *puPhysBeg = physBeg;
                }
                if (puNumCharsLine != null)
                {
                    *puNumCharsLine = physEnd - physBeg;
                }
                // This returns true if the block covers at least one character on this line.
                return physEnd != physBeg;
            }
        }

        /// <summary>
        /// Inclusive line interval with a highlight state; an end below the start means the region
        /// is empty.
        /// </summary>
        private struct IHLSRegion
        {
            public int start;
            public int end;
            public IHLSRegionState state;
        }

        /// <summary>
        /// Highlight state of a line region.
        /// </summary>
        private enum IHLSRegionState : int
        {
            IHLS_PENDING_RESCAN = 0,
            IHLS_DONE = 1,
        }
    }
}
