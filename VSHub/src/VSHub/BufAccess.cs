/*
 * Lets the vi engine work on one editor view and its text buffer: it reads lines, converts between
 * physical, visual and tab-expanded columns, edits text, manages undo grouping, and mirrors its
 * own cursor and selection into the IDE. Reads go through a one-line cache (XA_Beg/XA_End) over
 * IVsTextLines. Edits go to the view model's edit buffer or, inside a batched session, to an
 * ITextEdit whose positions refer to the snapshot taken when the session opened. Each edit runs in
 * an internal compound-action level that nests inside the outer undo groups opened by
 * BegUndoGroup, and view-based queries flush pending compound edits first while such a level is
 * open. Cursor and selection live in fields: GrabState and CheckExternalChanges read them from the
 * IDE, and UpdateCursorAndSel pushes them out. Search highlighting is tracked per line in a sorted
 * list of pending or done regions, which IHLS_Refresh rescans for the lines on screen.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Microsoft.VisualStudio.OLE.Interop;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;

using NGBridge;
using garvetia;

namespace VSHub
{
  // Helper for all the actual buffer manipulation operations
  public sealed partial class BufAccess : IDisposable
  {
    /// <summary>
    /// Rectangular range between two positions. Lines are ordered so the begin line is the smaller
    /// one. Visual columns are kept as a half-open span [first, last) of tab-expanded columns, so
    /// GetLineHam can map the span back onto the physical characters of any single line. The struct
    /// holds its owning BufAccess to do those conversions.
    /// </summary>
    private struct TRngIter
    {
      // VI_ORIENT_HORZ
      public new garvetia.TextRangeType GetType() { return m_rngt; }

      public uint GetNumLines() { return 1U - m_posBeg.line + m_posEnd.line; }
      public uint GetFirstLine() { return m_posBeg.line; }
      public uint GetLastLine() { return m_posEnd.line; }

      // VI_ORIENT_VERT
      public uint GetLine() { return m_posBeg.line; }

      /// <summary>
      /// The begin position is whichever corner lies on the lower-numbered line, with that corner's
      /// own physical column, not the block's left edge.
      /// </summary>
      public VI_TPos GetPosBeg() { return m_posBeg; }
      public VI_TPos GetPosEnd() { return m_posEnd; }
      public uint GetFirstVisualCol() { return m_uFirstVisualCol; }
      public uint GetLastVisualCol() { return m_uLastVisualCol; }
      /// <summary>
      /// The last visual column is one past the rightmost selected column, so this is the block
      /// width; corners that share a visual column give a width of 1.
      /// </summary>
      public uint GetNumVisualCols() { return m_uLastVisualCol - m_uFirstVisualCol; }

      /// <summary>
      /// Maps the block's visual column span onto line uLine. Both edges go through CalcPhysCol
      /// without virtual space, so edges past the line's end clamp to its length. Example: on line
      /// "ab", a block over visual columns 4 to 7 clamps both edges to 2, writes begin 2 and count
      /// 0, and returns false because the block does not reach into that line. Either output
      /// pointer may be null to skip it.
      /// </summary>
      [return: MarshalAs(UnmanagedType.U1)]
      public unsafe bool GetLineHam( uint uLine, uint* puPhysBeg, uint* puNumCharsLine )
      {
        uint uEffFirstVisualCol = m_qBA.CalcPhysCol( uLine, m_uFirstVisualCol );
        uint uEffLastVisualCol = m_qBA.CalcPhysCol( uLine, m_uLastVisualCol );
        if( puPhysBeg != null ) *puPhysBeg = uEffFirstVisualCol;
        if( puNumCharsLine != null ) *puNumCharsLine = uEffLastVisualCol - uEffFirstVisualCol;
        return uEffFirstVisualCol != uEffLastVisualCol;
      }

      // The block with corners posA and posB, up to and including posB's column
      public TRngIter( BufAccess qBA, VI_TPos posA, VI_TPos posB, garvetia.TextRangeType rngt )
      {
        m_qBA = qBA;
        m_rngt = rngt;
        m_posBeg = ( posA.line <= posB.line ) ? posA : posB;
        m_posEnd = ( posA.line <= posB.line ) ? posB : posA;
        uint uColA = qBA.CalcVisualCol( posA ), uColB = qBA.CalcVisualCol( posB );
        m_uFirstVisualCol = Math.Min( uColA, uColB );
        m_uLastVisualCol = Math.Max( uColA, uColB ) + 1;
      }

      /// <summary>
      /// Owner used by GetLineHam for line-specific column conversions.
      /// </summary>
      private BufAccess m_qBA;
      private VI_TPos m_posBeg;
      private VI_TPos m_posEnd;
      private garvetia.TextRangeType m_rngt;
      private uint m_uFirstVisualCol;
      private uint m_uLastVisualCol;
    };

    /// <summary>
    /// WPF view used for snapshots, formatted view lines, scrolling and buffer edits; most
    /// view-based methods return a neutral value when it is null.
    /// </summary>
    private IWpfTextView m_qView;
    /// <summary>
    /// Legacy view adapter used for the caret, the IDE selection and split-window queries;
    /// RequireTextLines fetches the text lines from it on demand.
    /// </summary>
    private IVsTextView m_qViewAdapter;
    /// <summary>
    /// Legacy text lines used for line reads, line lengths, the undo manager and language settings;
    /// fetched lazily by RequireTextLines and dropped by FullCleanUp.
    /// </summary>
    private IVsTextLines m_qLines;
    private Interceptor m_qInterceptor;
    /// <summary>
    /// Command target that receives the cancel and extend-selection commands of x_Escape,
    /// x_ShiftDown and x_ShiftUp and is queried by ManualUndoTo; set through SetCmdTarget.
    /// </summary>
    private IOleCommandTarget m_qCommandTarget;
    /// <summary>
    /// Keeps the local marks; every edit method sets the '.' mark through it.
    /// </summary>
    private Listener m_qListener;
    /// <summary>
    /// The open ITextEdit while a batched session is active, null otherwise; the inserts, deletes
    /// and replaces go to it instead of straight to the buffer.
    /// </summary>
    private ITextEdit m_qEditSession;
    /// <summary>
    /// Cursor kept by this class. UpdateCursorAndSel pushes it to the IDE, and GrabCursorPos or
    /// CheckExternalChanges read it back.
    /// </summary>
    private VI_TPos m_posCursor;
    /// <summary>
    /// Half the measured width of "X" in the editor font, set by ReadUserPreferences and used as
    /// the width of block, underline and half-block carets.
    /// </summary>
    private uint m_uFontWidth;
    private bool m_bInsertTabs;
    /// <summary>
    /// Tab and indent sizes from the language preferences; ReadUserPreferences replaces a reported
    /// 0 with 8 before any column math divides by them.
    /// </summary>
    private uint m_uTabSize;
    private uint m_uIndentSize;
    /// <summary>
    /// Null-terminated UTF-16 indent string in CoTaskMem, rebuilt by BuildIndentString, which frees
    /// the previous one first.
    /// </summary>
    private unsafe char* m_pszIndentString;
    private bool m_bWordWrap;
    private bool m_is_csharp;
    private bool m_is_vb;
    private bool m_is_jsharp;
    /// <summary>
    /// Line lock state and cached line text for read-only sessions; SetReadOnlySession frees
    /// m_pszLine and resets m_uLockedLine to uint.MaxValue when read-only mode ends.
    /// </summary>
    private bool m_bLineLocked;
    private uint m_uLockedLine;
    private unsafe char* m_pszLine;
    private unsafe char* m_pszFileName;
    /// <summary>
    /// True only while SplitAndAutoindent runs Edit.BreakLine; exposed through IsSplittingLine.
    /// </summary>
    private bool m_splitting_line;
    private bool m_bReadOnlySession;
    private unsafe garvetia.ViPerViewMemory* m_pViPerViewMemory;
    private unsafe garvetia.ViOptions* m_pLocalViOptions;
    /// <summary>
    /// One-line read cache. While m_X_bLineAccess is set, m_X_LineData holds the data of line
    /// m_X_uLine, fetched by XA_Beg and not yet released by XA_End.
    /// </summary>
    private bool m_X_bLineAccess;
    private uint m_X_uLine;
    private LINEDATA[] m_X_LineData;
    /// <summary>
    /// Compound action obtained lazily from the view adapter; it groups the internal undo levels
    /// counted by m_nInternalUndoGroups.
    /// </summary>
    private IVsCompoundAction m_srpCompoundAction;
    /// <summary>
    /// Nesting depth of outer undo groups; marker units are added to the undo stack only when the
    /// outermost level opens or closes.
    /// </summary>
    private int m_nUndoGroups;
    private IOleUndoManager m_srpUndoManager;
    /// <summary>
    /// Set by edits and fold commands since the outermost undo group opened; it decides whether
    /// EndUndoGroup adds its end marker and whether FlushEditActions does anything.
    /// </summary>
    private bool m_bSomethingDone;
    private bool m_bLastWasUndo;
    private bool m_bPreservedCursor;
    /// <summary>
    /// Nesting depth of internal compound-action levels; while it is nonzero, view queries flush
    /// pending edit actions first.
    /// </summary>
    private int m_nInternalUndoGroups;
    private IOleParentUndoUnit m_srpParentUndoUnit;
    /// <summary>
    /// Set when the buffer changed outside any undo group; the next outermost BegUndoGroup then
    /// adds a marker unit and clears it.
    /// </summary>
    private bool m_had_external_op;
    /// <summary>
    /// While set, the next change notification is not counted as external; NotifyChange clears it.
    /// </summary>
    private bool m_first_change;
    /// <summary>
    /// Counts redo work in progress so that NotifyChange does not count its buffer changes as
    /// external.
    /// </summary>
    private uint m_doing_undo_redo;
    /// <summary>
    /// Selection kept on the vi side: a flag, two ends and a range type. A column of uint.MaxValue
    /// means end of line and is resolved before the selection is shown.
    /// </summary>
    private bool m_bHaveSel;
    private VI_TPos m_posSelBeg;
    private VI_TPos m_posSelEnd;
    private garvetia.TextRangeType m_typeSel;
    /// <summary>
    /// Selection ends that UpdateCursorAndSel last gave the IDE; CheckExternalChanges compares the
    /// IDE selection with these.
    /// </summary>
    private VI_TPos m_posSavedSelBeg;
    private VI_TPos m_posSavedSelEnd;
    /// <summary>
    /// True when the IDE itself currently holds a non-empty selection set from this state or read
    /// from it.
    /// </summary>
    private bool m_bHaveVSSel;
    /// <summary>
    /// m_highlighting means highlights are shown; m_has_HLSearch means m_pHLSearch holds a copied
    /// search to compare new searches against.
    /// </summary>
    private bool m_highlighting;
    private bool m_has_HLSearch;
    private unsafe garvetia.search_t* m_pHLSearch;
    private bool m_HLSearch_ignorecase;
    private bool m_HLSearch_smartcase;
    /// <summary>
    /// While set, NotifyChange only widens the line range from m_HLSearch_upd_from to
    /// m_HLSearch_upd_to, and ApplyBatchedHLSearchUpdate rescans it once.
    /// </summary>
    private bool m_HLSearch_batched_update;
    private uint m_HLSearch_upd_from;
    private uint m_HLSearch_upd_to;
    /// <summary>
    /// Inclusive line intervals marked pending or done; IHLS_Mark keeps them sorted by start and
    /// non-overlapping.
    /// </summary>
    private readonly List<IHLSRegion> m_lIHLSRegions = new List<IHLSRegion>();
    /// <summary>
    /// Whether IHLS_Refresh does any work; set when highlighting starts, cleared when it is
    /// switched off.
    /// </summary>
    private bool m_ihls_active;
    /// <summary>
    /// Whether EnsureInputUndoGroupOpen opens a group; ReadUserPreferences sets it to true.
    /// </summary>
    private bool m_group_undo_input;
    /// <summary>
    /// When false and an undo group is open, SplitAndAutoindent splits lines itself instead of
    /// running Edit.BreakLine.
    /// </summary>
    private bool m_use_edit_breakline;
    /// <summary>
    /// Batched paste state: m_PasteFirstPos holds (uint.MaxValue, uint.MaxValue) until the first
    /// SplitLineAt of the paste records its position there.
    /// </summary>
    private bool m_bBatchedPasteInProgress;
    private VI_TPos m_PasteFirstPos;
    /// <summary>
    /// Range type of the current paste, stored by BegPaste only inside a batched session.
    /// </summary>
    private garvetia.TextRangeType m_type;

    public IWpfTextView GetView() { return m_qView; }
    public IVsTextView GetViewAdapter() { return m_qViewAdapter; }
    public IVsTextLines GetTextLines() { return m_qLines; }

    /// <summary>
    /// Reacts to a buffer change from start through old_end that now ends at new_end. It flags
    /// external changes, updates or queues highlight rescans, and drops the cached line, whose data
    /// may describe the text before the change.
    /// </summary>
    public void NotifyChange( VI_TPos start, VI_TPos old_end, VI_TPos new_end )
    {
      // A change made while no undo group is open and no redo is running counts as external,
      // unless m_first_change is still set; BegUndoGroup then adds a marker unit before new edits.
      if( m_nUndoGroups == 0 && m_doing_undo_redo == 0 && !m_first_change )
      {
        m_had_external_op = true;
      }

      if( m_qViewAdapter != null )
      {
        if( m_has_HLSearch && m_highlighting )
        {
          if( m_HLSearch_batched_update )
          {
            uint uChangeBegLine = start.line;
            uint uNewEndLine = new_end.line;
            int nLineDelta = (int)uNewEndLine - (int)old_end.line;
            if( nLineDelta > 0 )
            {
              if( uChangeBegLine <= m_HLSearch_upd_to ) m_HLSearch_upd_to += (uint)nLineDelta;
            }
            else
            {
              // Removed lines shrink the end, which stops at 0 rather than going below it.
              if( uChangeBegLine <= m_HLSearch_upd_to ) m_HLSearch_upd_to = ( (uint)(-nLineDelta) < m_HLSearch_upd_to ? m_HLSearch_upd_to - ((uint)(-nLineDelta)) : 0 );
            }
            if( uChangeBegLine < m_HLSearch_upd_from ) m_HLSearch_upd_from = uChangeBegLine;
            if( uChangeBegLine > m_HLSearch_upd_to ) m_HLSearch_upd_to = uChangeBegLine;
            if( uNewEndLine < m_HLSearch_upd_from ) m_HLSearch_upd_from = uNewEndLine;
            if( uNewEndLine > m_HLSearch_upd_to ) m_HLSearch_upd_to = uNewEndLine;
          }
          else
          {
            uint uLine;
            VI_TPos posHLSBeg, posHLSEnd;

            // Reevaluate HLSearch terms on the affected lines, starting one line above the change
            posHLSBeg = default( VI_TPos );
              posHLSBeg.line = start.line;
              posHLSBeg.col = 0;
            posHLSEnd = posHLSBeg;
              uLine = new_end.line;
            posHLSEnd.line = uLine;
              // The rescan runs through the end of the change's new last line.
              // InternalHighlightSearch widens the range by one more line on each side before
              // marking it pending, and IHLS_Refresh then rescans only the lines on screen.
              posHLSEnd.col = X_GetLineLength( uLine );
            if( posHLSBeg.line != 0 ) --posHLSBeg.line;
            InternalHighlightSearch( posHLSBeg, posHLSEnd );
            IHLS_Refresh();
          }
        }

        // End the buffer line access here
        XA_End();
      }
      // From here on, changes outside undo groups count as external.
      m_first_change = false;
    }


    /// <summary>
    /// Must be set before x_Escape, x_ShiftDown, x_ShiftUp or ManualUndoTo run, since they call
    /// this target.
    /// </summary>
    public void SetCmdTarget( IOleCommandTarget qCommandTarget ) { m_qCommandTarget = qCommandTarget; }

    public Listener GetListener() { return m_qListener; }
    public void SetListener( Listener qLis ) { m_qListener = qLis; }

    /// <summary>
    /// The registered taggers and classifiers are the display targets for selection, highlight and
    /// incremental-search ranges; the hub's capability checks decide which list a given range goes
    /// to.
    /// </summary>
    public void AddSelectionMarker( ViEmuSelectionTagger qSelectionMarker )
    {
      m_lstSelectionMarkers.Add( qSelectionMarker );
    }

    public void AddHLSearchMarker( ViEmuHLSearchTagger qHLSearchMarker )
    {
      m_lstHLSearchMarkers.Add( qHLSearchMarker );
    }

    public void AddClassifier( ViEmuClassifier qClassifier )
    {
      m_lstClassifiers.Add( qClassifier );
    }

    public void CleanUp()
    {
      // Shutdown caching for buffer line access here after each command has finalized
      XA_End();
    }

    /// <summary>
    /// Ends line access and closes every open outer undo group; the outermost close also closes the
    /// internal levels. It then drops the compound action, undo manager and text lines, so the
    /// Require methods fetch them again on next use.
    /// </summary>
    public void FullCleanUp()
    {
      // End line access if there is one
      XA_End();

      // If there are still active undo groups, get rid of them
      int nLoopCnt = m_nUndoGroups;
      // Counts down from the depth captured before the loop, so each EndUndoGroup call closes
      // exactly one level.
      if( nLoopCnt != 0 )
      {
        do
        {
          --nLoopCnt;
          EndUndoGroup();
        }
        while( nLoopCnt != 0 );
      }

      // End life cycles of other services
      m_srpCompoundAction = null;
      m_srpUndoManager = null;
      m_qLines = null;

      m_bSomethingDone = false;
      m_bLastWasUndo = false;
    }

    public void FlushEditActions()
    {
      // Commits pending compound-action edits so the view reflects them. It does nothing unless an
      // edit was made in the current undo group and the compound action can be obtained.
      if (m_bSomethingDone && RequireCompoundAction())
      {
        m_srpCompoundAction.FlushEditActions();
      }
    }

    // Backs up the cursor and selection state. Performed e.g. at start of command and after mouse up.
    public void GrabState()
    {
      // The caret is read first, so that when there is no IDE selection both ends collapse onto
      // the fresh cursor.
      GrabCursorPos();

      if (Hub.Get().IsVSMultiSelectionPossible())
      {
        int nBegLine, nBegCol, nEndLine, nEndCol;
        // A return of 0 from GetSelection is taken as a selection being present; box mode maps to
        // a block range and any other mode to a character range.
        if (0 == m_qViewAdapter.GetSelection( out nBegLine, out nBegCol, out nEndLine, out nEndCol ))
        {
          VI_TPos posBeg = new VI_TPos();
          posBeg.line = (uint)nBegLine;
          posBeg.col = (uint)nBegCol;
          VI_TPos posEnd = new VI_TPos();
          posEnd.line = (uint)nEndLine;
          posEnd.col = (uint)nEndCol;

          m_bHaveSel = m_bHaveVSSel = true;
          m_posSelBeg = posBeg;
          m_posSelEnd = posEnd;
          m_typeSel = (m_qViewAdapter.GetSelectionMode() == TextSelMode.SM_BOX) ? garvetia.TextRangeType.VI_TRANGE_BLOCK : garvetia.TextRangeType.VI_TRANGE_CHAR;
        }
        else
        {
          m_bHaveSel = m_bHaveVSSel = false;
            m_posSelBeg = m_posSelEnd = m_posCursor;
          m_typeSel = garvetia.TextRangeType.VI_TRANGE_CHAR;
        }
      }
      else
      {
        // Without multi-selection support the IDE selection is not read at all, and the vi
        // selection collapses to the cursor.
        m_bHaveSel = m_bHaveVSSel = false;
          m_posSelBeg = m_posSelEnd = m_posCursor;
        m_typeSel = garvetia.TextRangeType.VI_TRANGE_CHAR;
      }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool HaveSel()
    {
      return m_bHaveSel;
    }

    public garvetia.TextRangeType GetSelType()
    {
      return m_typeSel;
    }

    // Call this before processing an event to see whether somebody external did some change.
    // Returns true if the cursor moved or the selection changed; in that case the internal
    // state is updated to reflect the current situation
    [return: MarshalAs(UnmanagedType.U1)]
    public bool CheckExternalChanges([MarshalAs(UnmanagedType.U1)] bool bGrabIfChanged)
    {
      // Detects outside changes by comparing with what was last known. The IDE state is reloaded
      // if the selection's presence differs from m_bHaveVSSel, if the IDE selection differs from
      // the ends last pushed out, or, without a selection, if the caret moved. Selection
      // coordinates are converted even when GetSelection fails, but they are only used when it
      // succeeds.
      bool bChanged = false;

      if (m_qViewAdapter != null && m_qView != null)
      {
        int nCurLine, nCurCol;
        m_qViewAdapter.GetCaretPos(out nCurLine, out nCurCol);

        VI_TPos posBeg = new VI_TPos();
        VI_TPos posEnd = new VI_TPos();
        int nBegLine, nBegCol, nEndLine, nEndCol;
        int nRetVal = m_qViewAdapter.GetSelection(out nBegLine, out nBegCol, out nEndLine, out nEndCol);
        posBeg.line = (uint)nBegLine;
        posBeg.col = (uint)nBegCol;
        posEnd.line = (uint)nEndLine;
        posEnd.col = (uint)nEndCol;

        // The XOR is true when a selection appeared or disappeared in the IDE since the last
        // update.
        if( Hub.Get().IsVSMultiSelectionPossible() && ( ( 0 == nRetVal ) ^ m_bHaveVSSel ) )
        {
          bChanged = true;
        }
        else if( m_bHaveVSSel )
        {
          // Compares with m_posSavedSelBeg and m_posSavedSelEnd rather than the vi selection,
          // because UpdateCursorAndSel may have widened line and block selections before pushing
          // them.
          if( !( posBeg == m_posSavedSelBeg ) || !( posEnd == m_posSavedSelEnd ) )
          {
            bChanged = true;
          }
        }
        else
        {
          if( nCurLine != (int)m_posCursor.line || nCurCol != (int)m_posCursor.col )
          {
            bChanged = true;
          }
        }

        if( bChanged )
        {
          m_posCursor.line = (uint)nCurLine;
          m_posCursor.col = (uint)nCurCol;
          // Adopts the IDE selection as is, with the range type taken from the selection mode, or
          // collapses onto the new caret when there is none.
          m_bHaveVSSel = m_bHaveSel = (0 == nRetVal);
          if( m_bHaveVSSel )
          {
            m_posSelBeg = posBeg;
            m_posSelEnd = posEnd;
            m_typeSel = (m_qViewAdapter.GetSelectionMode() == TextSelMode.SM_BOX) ? garvetia.TextRangeType.VI_TRANGE_BLOCK : garvetia.TextRangeType.VI_TRANGE_CHAR;
          }
          else
          {
              m_posSelBeg = m_posSelEnd = m_posCursor;
            m_typeSel = garvetia.TextRangeType.VI_TRANGE_CHAR;
          }
        }
      }

      return bChanged;
    }

    // These open and close a batched edit session on the edit buffer. While a session is open,
    // edits are collected and applied together.
    public void StartBatchedSession()
    {
      // Batching depends on the hub; when it is unavailable both this call and EndBatchedSession
      // do nothing, and edits go straight to the buffer.
      if( Hub.Get().IsEditSessionBatchingPossible() )
      {
        // Close potentially aready-opened edit session
        if( m_qEditSession != null )
        {
          // A session that is already open is cancelled, not applied, so its queued edits are
          // lost.
          EndBatchedSession( false );
        }

        // Open a new ITextEdit session
        ITextBuffer qSrv = GetEditBuffer();
        // Later edits in this session resolve their positions against the session's Snapshot, the
        // text as it was when CreateEdit was called.
        if( qSrv != null ) m_qEditSession = qSrv.CreateEdit();
      }
    }

    // See StartBatchedSession()
    public void EndBatchedSession( [MarshalAs(UnmanagedType.U1)] bool _bApply )
    {
      // Apply commits all queued edits as one change and Cancel discards them; failures are passed
      // to the exception handler rather than thrown.
      if( Hub.Get().IsEditSessionBatchingPossible() && m_qEditSession != null )
      {
        try
        {
          if( _bApply )
          {
            m_qEditSession.Apply();
          }
          else
          {
            m_qEditSession.Cancel();
          }
        }
        catch( Exception _qE )
        {
          ExceptionHandling.HandleException( _qE );
        }

        // Forget the ITextEdit whether it was applied or cancelled
        m_qEditSession = null;
      }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsInBatchedSession()
    {
      // A cancelled edit counts as no session, so the edit helpers fall back to direct buffer
      // edits.
      return m_qEditSession != null && !m_qEditSession.Canceled;
    }

    // Read-only session?
    public unsafe void SetReadOnlySession( [MarshalAs(UnmanagedType.U1)] bool _bReadOnlySession )
    {
      // Leaving read-only mode frees the cached line text and resets the locked line to the
      // uint.MaxValue sentinel.
      m_bReadOnlySession = _bReadOnlySession;
      if( !_bReadOnlySession )
      {
        Marshal.FreeCoTaskMem( new IntPtr( m_pszLine ) );
        m_pszLine = null;
        m_uLockedLine = uint.MaxValue;
      }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool GetReadOnlySession()
    {
      return m_bReadOnlySession;
    }

    public unsafe char* GetFileName()
    {
      return m_pszFileName;
    }

    public uint GetNumLines()
    {
      try
      {
        // Counts the lines of the view's text snapshot; any failure is reported and yields 0.
        return (uint)m_qView.TextSnapshot.LineCount;
      }
      catch( Exception _qE )
      {
        ExceptionHandling.HandleException( _qE );
        return 0;
      }
    }

    public uint GetLineLength( uint line )
    {
      return X_GetLineLength( line );
    }

    // Routine to unlock a locked line
    public void UnlockLine( uint line )
    {
      m_bLineLocked = false;
    }

    /// <summary>
    /// Pushes the vi cursor and selection to the display. With IDE multi-selection support the
    /// selection becomes the IDE's own selection. Otherwise it is painted through the taggers or
    /// classifiers, and the IDE only gets the caret. Wherever the caret alone is set, its shape is
    /// reapplied.
    /// </summary>
    public void UpdateCursorAndSel()
    {
      if( m_qViewAdapter == null ) return;

      if (Hub.Get().IsVSMultiSelectionPossible())
      {
        // A selection is pushed when it spans characters, or when it is a line or block selection
        // even of zero width; otherwise only the caret moves.
        if (m_bHaveSel && ( !( m_posSelBeg == m_posSelEnd ) || m_typeSel != garvetia.TextRangeType.VI_TRANGE_CHAR ))
        {
          // uint.MaxValue columns stand for end of line and are replaced by the line length; this
          // also changes the stored selection.
          if (m_posSelBeg.col == uint.MaxValue)
          {
            m_posSelBeg.col = X_GetLineLength( m_posSelBeg.line );
          }
          if (m_posSelEnd.col == uint.MaxValue)
          {
            m_posSelEnd.col = X_GetLineLength( m_posSelEnd.line );
          }

          VI_TPos[] ap = new VI_TPos[2];
          GetVisualSelExtents( ref ap[0], ref ap[1] );

          // The helper yields 0 or 1, the index in ap of the cursor end; 1 - idxCursor is the
          // other end.
          int idxCursor = (int)UtilRecurse.mrc_BinIndexOfCursorPos( ap[0], ap[1] );
          // Fix up line selections so that all of the last selected line gets included
          if (m_typeSel == garvetia.TextRangeType.VI_TRANGE_LINE)
          {
            {
              VI_TPos posTmp = new VI_TPos();
              posTmp.line = ap[idxCursor].line; posTmp.col = 0;
              ap[idxCursor] = posTmp;
            }

              {
              uint uOtherLine = ap[1 - idxCursor].line;
              if( uOtherLine < GetNumLines() - 1 )
              {
                // Go down a position
                    ap[1 - idxCursor] = GetPosCursorDown( uOtherLine, 0 );
              }
              else
              {
                // Go to the EOL of the last line
                    ap[1 - idxCursor] = GetPosEOL( uOtherLine );
              }
            }
          }
          else if (m_typeSel == garvetia.TextRangeType.VI_TRANGE_BLOCK && CalcVisualCol(ap[idxCursor]) == CalcVisualCol(ap[1-idxCursor]))
          {
            // Ends that share a visual column would make an empty box, so the cursor end moves one
            // character right to make the block one column wide.
            ++ap[idxCursor].col;
          }

          int nSelBegLine, nSelBegCol, nSelEndLine, nSelEndCol;
          // Special case: the IDE already holds a stream selection that starts at ap[0] and ends
          // at column 0, and the new end is also at column 0. If the new end is exactly one line
          // below or above the IDE's current end and word wrap is off, the IDE's own extend-down
          // or extend-up command is sent instead of setting the selection directly.
          if (0 == m_qViewAdapter.GetSelection( out nSelBegLine, out nSelBegCol, out nSelEndLine, out nSelEndCol ) && ap[1].col == 0 &&
                   m_typeSel != garvetia.TextRangeType.VI_TRANGE_BLOCK && (int)ap[0].line == nSelBegLine && (int)ap[0].col == nSelBegCol &&
                   m_qViewAdapter.GetSelectionMode() == TextSelMode.SM_STREAM && (int)ap[1].col == nSelEndCol)
          {
            VI_TPos posLineBelow = GetPosCursorDown( (uint)nSelEndLine, 0 );
            VI_TPos posLineAbove = GetPosCursorUp( (uint)nSelEndLine, 0 );
            uint uPosLineBefore = posLineAbove.line;
            uint uPosLineAfter = posLineBelow.line;

            if ( ap[1].line == uPosLineAfter && (int)uPosLineAfter != nSelEndLine && !m_bWordWrap )
            {
              this.x_ShiftDown();
            }
            else if ( ap[1].line == uPosLineBefore && (int)uPosLineBefore != nSelEndLine && !m_bWordWrap )
            {
              this.x_ShiftUp();
            }
            else
            {
              m_qViewAdapter.SetSelection( (int)ap[0].line, (int)ap[0].col, (int)ap[1].line, (int)ap[1].col );
              m_qViewAdapter.SetSelectionMode( ( m_typeSel == garvetia.TextRangeType.VI_TRANGE_BLOCK ) ? TextSelMode.SM_BOX : TextSelMode.SM_STREAM );
            }
          }
          else
          {
            m_qViewAdapter.SetSelection( (int)ap[0].line, (int)ap[0].col, (int)ap[1].line, (int)ap[1].col );
            m_qViewAdapter.SetSelectionMode( ( m_typeSel == garvetia.TextRangeType.VI_TRANGE_BLOCK ) ? TextSelMode.SM_BOX : TextSelMode.SM_STREAM );
          }

          // Saved so that CheckExternalChanges can tell a selection set here from one the user
          // made in the IDE.
          m_posSavedSelBeg = ap[0];
          m_posSavedSelEnd = ap[1];

          // The IDE holds a selection only if the pushed ends differ.
          m_bHaveVSSel = ap[0] != ap[1];
        }
        else
        {
          // No visible selection: place the caret and restore its shape.
          if (m_qViewAdapter != null) m_qViewAdapter.SetCaretPos((int)m_posCursor.line, (int)m_posCursor.col);
          ForceCaretShape();
          m_bHaveVSSel = false;
        }
      }
      else
      {
        // Without multi-selection support the selection is painted through taggers or classifiers,
        // replacing the ranges painted before.
        if( m_qLines != null || RequireTextLines() )
        {
          ClearSelectionRange();

          if( m_bHaveSel )
          {
            switch( m_typeSel )
            {
              case garvetia.TextRangeType.VI_TRANGE_BLOCK:
                {
                  // Block selections are painted as one character range per line. Columns are
                  // first converted to tab-expanded (G) columns so the box keeps straight edges
                  // across lines with tabs, then converted back to each line's own columns.
                  VI_TPos[] ap = new VI_TPos[ 2 ];
                  GetVisualSelExtents( ref ap[ 0 ], ref ap[ 1 ] );
                  VI_TPos posBeg = CalcVisualPosition( ap[ 0 ] );
                  VI_TPos posEnd = CalcVisualPosition( ap[ 1 ] );

                  // Lines and columns are sorted separately, since either corner may be the top
                  // one or the left one.
                  if( posBeg.line > posEnd.line )
                  {
                    uint u = posBeg.line;
                    posBeg.line = posEnd.line;
                    posEnd.line = u;
                  }

                  uint uColMin = CalcVisualGColumn( posBeg );
                  posBeg.col = uColMin;
                  uint uColMax = CalcVisualGColumn( posEnd );
                  posEnd.col = uColMax;

                  if( uColMin > uColMax )
                  {
                    uint u = uColMin;
                    posBeg.col = uColMax;
                    posEnd.col = u;
                  }

                  // A zero-width block is widened to one column so that it stays visible.
                  if( posBeg.col == posEnd.col ) posEnd.col = posBeg.col + 1;

                  for( uint uLineIter = posBeg.line; uLineIter <= posEnd.line; ++uLineIter )
                  {
                    VI_TPos posGBeg = posBeg; posGBeg.line = uLineIter;
                    // Each edge is mapped from its G-column to this line's visual column and then
                    // to a physical position; a G-column inside a tab snaps to that tab's
                    // character.
                    uint uColInLine = CalcVisualColumnFromG( posGBeg );
                    VI_TPos posGEnd = posEnd; posGEnd.line = uLineIter;
                    uint uEndLineCol = CalcVisualColumnFromG( posGEnd );

                    VI_TPos posBase = new VI_TPos();
                      posBase.line = uLineIter;
                      posBase.col = uColInLine;
                    VI_TPos posPhysBase = CalcNearestPhysicalPosition( posBase );
                    VI_TPos posEndBase = new VI_TPos();
                      posEndBase.line = uLineIter;
                      posEndBase.col = uEndLineCol;
                    VI_TPos posPhysEndBase = CalcNearestPhysicalPosition( posEndBase );

                    SetSelectionRange( posPhysBase.line, posPhysBase.col, posPhysEndBase.line, posPhysEndBase.col );
                  }
                }
                break;

              case garvetia.TextRangeType.VI_TRANGE_LINE:
                {
                  VI_TPos[] ap = new VI_TPos[ 2 ];
                  GetVisualSelExtents( ref ap[ 0 ], ref ap[ 1 ] );
                  // Line selections run from column 0 of the cursor end's line to one column past
                  // the length of the other end's line.
                  int nBinCursorIdx = (int)UtilRecurse.mrc_BinIndexOfCursorPos( ap[ 0 ], ap[ 1 ] );
                  int nBinXAnchorIdx = 1 - nBinCursorIdx;
                  uint uBinAnchorLine = ap[ nBinXAnchorIdx ].line;
                  uint uAnchorLineLen = X_GetLineLength( uBinAnchorLine );

                  SetSelectionRange( ap[ nBinCursorIdx ].line, 0, ap[ nBinXAnchorIdx ].line, uAnchorLineLen + 1 );
                }
                break;

              case garvetia.TextRangeType.VI_TRANGE_CHAR:
                {
                  VI_TPos posStart = new VI_TPos();
                  VI_TPos posEnd = new VI_TPos();
                  posStart = m_posSelBeg;
                  posEnd = m_posSelEnd;

                  // uint.MaxValue columns mean end of line; the two ends are then put in order
                  // before painting.
                  if( posStart.col == uint.MaxValue )
                  {
                    posStart.col = X_GetLineLength( posStart.line );
                  }

                  if( posEnd.col == uint.MaxValue )
                  {
                    posEnd.col = X_GetLineLength( posEnd.line );
                  }

                  if( posStart < posEnd )
                  {
                    SetSelectionRange( posStart.line, posStart.col, posEnd.line, posEnd.col );
                  }
                  else
                  {
                    SetSelectionRange( posEnd.line, posEnd.col, posStart.line, posStart.col );
                  }
                }
                break;
            }
          }

          // In this branch the caret always goes to the cursor, and the IDE is recorded as holding
          // no selection, since the taggers do the painting.
          if( m_qViewAdapter != null ) m_qViewAdapter.SetCaretPos( (int)m_posCursor.line, (int)m_posCursor.col );
          ForceCaretShape();
          m_bHaveVSSel = false;
        }
      }
    }

    // Notify about a change in user preferences
    public void OnUserPreferencesChanged()
    {
      // Rereads font width, tab, indent, word wrap and language settings, and rebuilds the indent
      // string.
      ReadUserPreferences();
    }

    // Handle changes of the VS selection mode setting
    public void OnUseVSSelChanged()
    {
      // Collapses the vi selection to the cursor, then clears what the newly chosen display mode
      // would otherwise keep showing: the tagger selections with multi-selection support, the IDE
      // selection without it.
      m_posSelBeg = m_posCursor; m_posSelEnd = m_posCursor;
      if ( Hub.Get().IsVSMultiSelectionPossible() )
      {
        foreach ( ViEmuSelectionTagger qSelMarker in m_lstSelectionMarkers )
        {
          qSelMarker.ClearSelection();
        }
      }
      else
      {
        SetVSSelection( m_posCursor, m_posCursor, garvetia.TextRangeType.VI_TRANGE_CHAR );
      }
    }
    

    // Called when a local mark is set. This toggles a VS bookmark.
    public void SetVSMark( VI_TPos pos )
    {
      // Runs the IDE's bookmark toggle command when the text lines are available; SetLocalMark
      // calls this for marks 'a' to 'z'.
      if (RequireTextLines())
      {
        String strCommand = "Edit.ToggleBookmark";
        Hub.Get().ExecuteDTECommand(strCommand, false);
      }
    }


    /// <summary>
    /// Display targets registered through AddSelectionMarker, AddHLSearchMarker and AddClassifier.
    /// </summary>
    private readonly List<ViEmuSelectionTagger> m_lstSelectionMarkers = new List<ViEmuSelectionTagger>();
    private readonly List<ViEmuHLSearchTagger> m_lstHLSearchMarkers = new List<ViEmuHLSearchTagger>();
    private readonly List<ViEmuClassifier> m_lstClassifiers = new List<ViEmuClassifier>();
    // We use this to store the last selected ranges for the non-VSMulti Selection version
    private readonly List<VI_TRange> m_SelectionRanges = new List<VI_TRange>();
    private readonly List<VI_TRange> m_HLSearchMarkers = new List<VI_TRange>();
    /// <summary>
    /// Caret overlay; ForceCaretShape and EnableViEmuCaret do nothing while it is null.
    /// </summary>
    private ViCaret m_Caret = null;
    /// <summary>
    /// Shape chosen by SetCaretType; ForceCaretShape turns it into a pixel size.
    /// </summary>
    private garvetia.ViCaretShape m_caretShape;

    public void SetIncSearch(VI_TPos start, VI_TPos after_end)
    {
        // Builds a character range from start up to after_end and gives it to every classifier as
        // the incremental-search highlight.
        VI_TRange range = UtilRecurse.rcs_CreateRange( start, after_end, garvetia.TextRangeType.VI_TRANGE_CHAR );
        foreach( ViEmuClassifier qClassifier in m_lstClassifiers )
        {
            qClassifier.Set_IncSearchRange( range );
        }
    }

    public void RemoveIncSearch()
    {
        foreach( ViEmuClassifier qClassifier in m_lstClassifiers )
        {
            qClassifier.Clear_IncSearchRange();
        }
    }

    // Accesses the length of visual line 'v_line'
    public uint GetVisualLineLength( uint v_line )
    {
      // Pending compound edits are flushed first so that the visual snapshot includes them.
      if( m_nInternalUndoGroups != 0 ) FlushEditActions();

      uint uLength = 0;
      if (m_qView != null)
      {
        try
        {
          // Any failure, such as a line number past the end, is reported and yields 0.
          uLength = (uint)m_qView.VisualSnapshot.GetLineFromLineNumber((int)v_line).Length;
        }
        catch (Exception _qE)
        {
          ExceptionHandling.HandleException(_qE);
        }
      }

      return uLength;
    }

    public uint GetVisualNumLines()
    {
      if( m_nInternalUndoGroups != 0 ) FlushEditActions();

      // Without a view the buffer counts as one line.
      return (m_qView != null) ? (uint)m_qView.VisualSnapshot.LineCount : 1;
    }

    // Calculates the visual position for a position inside our output buffer
    public VI_TPos CalcVisualPosition( VI_TPos physical_pos )
    {
      // Maps a buffer position to the view's visual buffer, which can differ from the text buffer,
      // for example where regions are collapsed, and takes the nearest visual point. Virtual
      // spaces past the line end are carried over. A uint.MaxValue column stays uint.MaxValue so
      // end-of-line positions keep that meaning. Returns (0,0) without a view.
      if( m_nInternalUndoGroups != 0 ) FlushEditActions();

      VI_TPos visual_pos = new VI_TPos();
      visual_pos.line = 0;
      visual_pos.col = 0;

      IWpfTextView qView = m_qView;
      if( qView == null ) return visual_pos;

      bool virtual_point = false;
      if (physical_pos.col == uint.MaxValue) virtual_point = true;

      VirtualSnapshotPoint qPlainPoint = Conversions.VirtualSnapshotPointFromPos( qView.TextSnapshot, physical_pos );
      SnapshotPoint qSnapPoint = qPlainPoint.Position;

      visual_pos = Conversions.PosFromSnapshotPoint( m_qView.TextViewModel.GetNearestPointInVisualBuffer( qSnapPoint ) );

      if (qPlainPoint.IsInVirtualSpace)
        visual_pos.col += (uint)qPlainPoint.VirtualSpaces;

      if (virtual_point)
        visual_pos.col = uint.MaxValue;

      return visual_pos;
    }

    // Calculates the physical position for an existing visual position. For positions beyond the
    // end of the visual line, use CalcEquivalentPhysicalPosition() instead
    public VI_TPos CalcNearestPhysicalPosition( VI_TPos visual_pos )
    {
      // The result stays (0,0) when the point cannot be mapped down to the text buffer.
      VI_TPos physical_pos = new VI_TPos();
      physical_pos.line = 0;
      physical_pos.col = 0;

      if( m_nInternalUndoGroups != 0 ) FlushEditActions();

      // Clamp the position to the line length
      uint uLineLen = GetVisualLineLength( visual_pos.line );
        // Columns past the end of the visual line are clamped to its end;
        // CalcEquivalentPhysicalPosition keeps such columns instead.
        if (visual_pos.col > uLineLen) visual_pos.col = uLineLen;

      // If the view is hosted by a projection buffer and the active part of the projection buffer
      // isn't the main part, this mapping does not give a position.
      VirtualSnapshotPoint qPlainPoint = Conversions.VirtualSnapshotPointFromPos( m_qView.VisualSnapshot, visual_pos );
      SnapshotPoint qSnapPoint = qPlainPoint.Position;
      // Positive tracking with predecessor affinity maps a point that sits on a projection
      // boundary to the end of the span before it.
      SnapshotPoint? qSnapPointNul = m_qView.BufferGraph.MapDownToBuffer( qSnapPoint, PointTrackingMode.Positive, m_qView.TextBuffer, PositionAffinity.Predecessor );
      if( qSnapPointNul != null )
      {
        physical_pos = Conversions.PosFromSnapshotPoint( (SnapshotPoint)qSnapPointNul );
        if( qPlainPoint.IsInVirtualSpace )
          physical_pos.col += (uint)qPlainPoint.VirtualSpaces;
      }

      return physical_pos;
    }

    // Calculates the physical position equivalent to a visual position that may lie beyond the end of the line.
    public VI_TPos CalcEquivalentPhysicalPosition( VI_TPos visual_pos )
    {
      // Splits the column into the part inside the visual line and the virtual part past it, maps
      // the inner part down to the text buffer, then adds the virtual part back. Example: on a
      // visual line of length 10, column 14 maps column 10 down and adds 4. Returns (0,0) if the
      // point cannot be mapped.
      VI_TPos physical_pos = new VI_TPos();
      physical_pos.line = 0;
      physical_pos.col = 0;

      // Get the length of the specified line and calculate the extent of virtual space
      uint uVirtualSpaces = 0;
      uint uLineLen = GetVisualLineLength( visual_pos.line );
      if( visual_pos.col > uLineLen ) uVirtualSpaces = visual_pos.col - uLineLen;
      visual_pos.col -= uVirtualSpaces;

      // Get the physical position of the point at the EOL
      VirtualSnapshotPoint qPlainPoint = Conversions.VirtualSnapshotPointFromPos( m_qView.VisualSnapshot, visual_pos );
      SnapshotPoint qSnapPoint = qPlainPoint.Position;
      SnapshotPoint? qSnapPointNul = m_qView.BufferGraph.MapDownToBuffer( qSnapPoint, PointTrackingMode.Positive, m_qView.TextBuffer, PositionAffinity.Predecessor );
      if( qSnapPointNul != null )
      {
        VI_TPos physical_eol_pos = Conversions.PosFromSnapshotPoint( (SnapshotPoint)qSnapPointNul );
          physical_eol_pos.col += uVirtualSpaces;
        return physical_eol_pos;
      }
      else return physical_pos;
    }


    // Converts a visual position's column into a "G-column", where tabs are expanded to tab stops
    public uint CalcVisualGColumn( VI_TPos visual_pos )
    {
      uint g_col = visual_pos.col;
      // uint.MaxValue, meaning end of line, passes through unchanged.
      if( g_col == uint.MaxValue ) return uint.MaxValue;

      if( m_nInternalUndoGroups != 0 ) FlushEditActions();
        
      // Walk the line, expanding tabs to the next tab stop
      IWpfTextView qView = m_qView;
      // Walks the characters before the given column: a tab advances to the next multiple of the
      // tab size, anything else by one. Example with tab size 4 on "\tab": column 2 gives 4 after
      // the tab and 5 after 'a'. Columns past the end add one each, so on "ab" column 5 gives 2 +
      // 3 = 5. Column 0 always gives 0.
      VirtualSnapshotPoint qVSnapPoint = Conversions.VirtualSnapshotPointFromPos( qView.VisualSnapshot, visual_pos );
      SnapshotPoint qSnapPnt = qVSnapPoint.Position;
      ITextSnapshotLine qLine = qSnapPnt.GetContainingLine();
      if( qLine != null )
      {
        string strLine = qLine.GetText();
        uint col_Decl = 0, col_Iter = 0;
        if (0 < g_col)
        {
          do
          {
            if (col_Iter >= strLine.Length) break;

            if( strLine[ (int)col_Iter ] == '\t' )
            {
              uint uTabSize = m_uTabSize;
              col_Decl = ( ( uTabSize + col_Decl ) / uTabSize ) * uTabSize;
            }
            else col_Decl += 1;

            col_Iter += 1;
          }
          while( col_Iter < g_col );

          // Spaces after EOL
          if( col_Iter < g_col )
          {
            col_Decl = g_col - col_Iter + col_Decl;
          }
        }

        return col_Decl;
      }

      return g_col;
    }

    public uint CalcVisualColumnFromG( VI_TPos visual_gpos )
    {
      // Inverse of CalcVisualGColumn. It walks the line with the same tab expansion until the
      // wanted G-column is reached and returns the character index there. Example with tab size 4
      // on "\tab": G-column 5 gives 2, and G-column 2, which lies inside the tab, gives 0. On an
      // empty line the G-column itself is returned, e.g. 3 gives 3.
      uint g_col = visual_gpos.col;
      if( g_col == uint.MaxValue ) return uint.MaxValue;

      if( m_nInternalUndoGroups != 0 ) FlushEditActions();

      // Walk the line, expanding tabs to the next tab stop, until the wanted G-column is reached

      IWpfTextView qView = m_qView;
      VirtualSnapshotPoint qVSnapPoint = Conversions.VirtualSnapshotPointFromPos( qView.VisualSnapshot, visual_gpos );
      SnapshotPoint qSnapPnt = qVSnapPoint.Position;
      ITextSnapshotLine qLine = qSnapPnt.GetContainingLine();
      if( qLine != null )
      {
        string strLine = qLine.GetText();
        uint colG_Decl = 0, col_Iter = 0;
        if (col_Iter < (uint)strLine.Length)
        {
          while( colG_Decl != g_col )
          {
            if( strLine[ (int)col_Iter ] != '\t' ) ++colG_Decl;
            else
            {
              uint uTabSize = m_uTabSize;
              colG_Decl = ( ( uTabSize + colG_Decl ) / uTabSize ) * uTabSize;
            }

            // Overshooting the target means it lies inside the tab just consumed, so the index
            // stays on that tab.
            if (colG_Decl > g_col) break;

            ++col_Iter;
            if (col_Iter >= (uint)strLine.Length) break;
          }
        }

        uint uVisualCol = col_Iter;

        // Past the last character, the remaining G-columns become plain columns one for one.
        if( g_col > colG_Decl )
        {
          uVisualCol = col_Iter - colG_Decl + g_col;
        }

        return uVisualCol;
      }

      return g_col;
    }

    // Sets the current cursor position
    public void SetCursorPos( VI_TPos pos ) { m_posCursor = pos; }

    // Retrieves the current cursor position
    public VI_TPos GetCursorPos() { return m_posCursor; }

    // This routine returns the position one step left of the
    // input position (current implementation ignores fold boundaries)
    public VI_TPos GetPosLeft( VI_TPos pos )
    {
      uint uCol = pos.col;

      VI_TPos posNew = pos;
      // Stops at column 0; it does not move to the previous line.
      if( 0 < uCol ) posNew.col = uCol - 1;
      return posNew;
    }

    // This routine returns the position one step right of the
    // input position (current implementation ignores fold boundaries)
    public VI_TPos GetPosRight( VI_TPos pos )
    {
      uint uLineLen = X_GetLineLength( pos.line );
      uint uCol = pos.col;

      VI_TPos posNew = pos;
      // Stops at the line length, the position just past the last character; it does not move to
      // the next line.
      if( uCol < uLineLen ) posNew.col = uCol + 1;

      return posNew;
    }

    // This routine returns the position one line below uFromLine aligned
    // to the intended vertical position (ignores fold boundaries)
    public VI_TPos GetPosCursorDown( uint uFromLine, uint uDesiredVisualCol )
    {
      // The column comes from CalcPhysCol without virtual space, so a desired column past the
      // target line's end clamps to its length, and one inside a tab snaps to the tab. On the last
      // line the line stays the same.
      uint uFirstLineVisuallyBelow = CalcFirstLineVisuallyBelow( uFromLine );
      return new VI_TPos() { line = uFirstLineVisuallyBelow, col = CalcPhysCol( uFirstLineVisuallyBelow, uDesiredVisualCol, false ) };
    }

    // This routine returns the position one line above uFromLine aligned
    // to the intended vertical position (ignores fold boundaries)
    public VI_TPos GetPosCursorUp( uint uFromLine, uint uDesiredVisualCol )
    {
      uint uFirstLineVisuallyAbove = CalcFirstLineVisuallyAbove( uFromLine );
      return new VI_TPos() { line = uFirstLineVisuallyAbove, col = CalcPhysCol( uFirstLineVisuallyAbove, uDesiredVisualCol, false ) };
    }

    // This routine returns the position of the hard beginning
    // of line (first character is position zero). It ignores
    // potential fold boundaries
    public VI_TPos GetPosHardBOL( uint uLine )
    {
      VI_TPos pos = new VI_TPos();
      pos.line = uLine;
      pos.col = 0;
      return pos;
    }
    public VI_TPos GetPosHardBOL( VI_TPos pos )
    {
      VI_TPos posEffect = new VI_TPos();
      posEffect.line = pos.line;
      posEffect.col = 0;
      return posEffect;
    }


    // This routine returns the position of the hard beginning
    // of line (first character is position zero)
    public VI_TPos GetPosVisualHardBOL( uint uLine )
    {
      // Always column 0 of uLine; the result does not depend on the text.
      if( uLine > 0 )
      {
        GetPosEOL( uLine - 1 );
        VI_TPos posPhys = new VI_TPos();
          posPhys.line = uLine;
          posPhys.col = 0;
        return posPhys;
      }
      VI_TPos posZero = new VI_TPos();
        posZero.line = 0;
        posZero.col = 0;
      return posZero;
    }

    public VI_TPos GetPosVisualHardBOL( VI_TPos pos )
    {
      return GetPosVisualHardBOL( pos.line );
    }


    // Returns the position of the first non-blank character of the line
    public VI_TPos GetPosSoftBOL( uint uLine )
    {
      return GetPosSoftBOL( new VI_TPos() { line = uLine, col = 0 } );
    }

    public unsafe VI_TPos GetPosSoftBOL( VI_TPos pos )
    {
      // Iterate through the character line and find the position of the first non-space
      uint uLoopVar, uFirstNonSpace = 0;
      // Scans the cached line for the first character that is neither a space nor a tab. An empty
      // or all-blank line, or one that cannot be read, gives column 0, not its end.
      if( XA_Beg( pos.line ) )
      {
        char* pszLineData = XA_GetPtr();

        for( uLoopVar = 0; uLoopVar < XA_GetLen(); ++uLoopVar )
        {
          char ch = pszLineData[ uLoopVar ];
          if( ch != ' ' && ch != '\t' )
          {
            uFirstNonSpace = uLoopVar;
            break;
          }
        }
      }

      VI_TPos posEffect = new VI_TPos();
        posEffect.line = pos.line;
        posEffect.col = uFirstNonSpace;
      return posEffect;
    }

    //
    // This routine returns the position of the hard end of
    // line (i.e. just before the \n \r chars in the line)
    public VI_TPos GetPosBeforeEOL( uint uLine )
    {
      // The last character's column: length 5 gives column 4, and an empty line gives column 0.
      uint uLineLen = X_GetLineLength( uLine );
      VI_TPos pos = new VI_TPos() { line = uLine, col = (uint)uLineLen };

      uint u = pos.col;
      if (0 < u)
      {
        pos.col = u - 1;
      }

      return pos;
    }

    // This routine returns the position of the hard end of
    // line (i.e. just before the \n \r chars in the line) for the line
    // contained in the given position; ignores any fold boundaries
    public VI_TPos GetPosBeforeEOL( VI_TPos pos )
    {
      uint uLineLen = X_GetLineLength( pos.line );
      VI_TPos posDecl = new VI_TPos() { line = pos.line, col = uLineLen };

      uint u = posDecl.col;
      if( 0 < u )
      {
        posDecl.col = u - 1;
      }

      return posDecl;
    }

    // This routine returns the position of the hard end of line
    // for the line numbered uLine; ignores any fold boundaries
    public VI_TPos GetPosEOL( uint uLine )
    {
      // The column equals the line length, just past the last character; 0 if the line cannot be
      // read.
      int nLineLen = (int)( X_GetLineLength( uLine ) );
      VI_TPos pos = new VI_TPos() { line = uLine, col = (uint)nLineLen };

      return pos;
    }

    // This routine returns the position of the hard end
    // of line for the line contained in the given position;
    // ignores any fold boundaries
    public VI_TPos GetPosEOL( VI_TPos pos )
    {
      int nLineLen = (int)( X_GetLineLength( pos.line ) );
      VI_TPos posDecl = new VI_TPos() { line = pos.line, col = (uint)nLineLen };

      return posDecl;
    }


    // This routine returns the position of the end of the line numbered uLine
    public VI_TPos GetPosVisualEOL( uint uLine )
    {
      VI_TPos posDecl;

      // Lines past the end are clamped to the end of the last line.
      if( ( uLine + 1 ) < GetNumLines() )
      {
        GetPosEOL( uLine );

        int nLineLen = (int)X_GetLineLength( uLine );
        posDecl = new VI_TPos() { line = uLine, col = (uint)nLineLen };
        return posDecl;
      }

      uLine = GetNumLines() - 1;
      int nPrevLineLen = (int)X_GetLineLength( uLine );
      posDecl = new VI_TPos() { line = uLine, col = (uint)nPrevLineLen };
      return posDecl;
    }

    // This routine returns the position of the end of the line in
    // which the position pos is in.
    public VI_TPos GetPosVisualEOL( VI_TPos pos )
    {
      return GetPosVisualEOL( pos.line );
    }

    public VI_TPos GetSelBeg()
    {
      return m_posSelBeg;
    }

    public VI_TPos GetSelEnd()
    {
      return m_posSelEnd;
    }

    public void SetSelection( VI_TPos beg, VI_TPos end, garvetia.TextRangeType rngt )
    {
      // Only updates the stored selection; UpdateCursorAndSel must run before it shows.
      m_bHaveSel = true;
      m_posSelBeg = beg;
      m_posSelEnd = end;
      m_typeSel = rngt;
    }

    // Resets selection to nonselected
    public void ResetSel()
    {
      // Collapses both ends onto the current cursor.
      m_bHaveSel = false;
      m_posSelBeg = m_posCursor;
      m_posSelEnd = m_posSelBeg;
      m_typeSel = garvetia.TextRangeType.VI_TRANGE_CHAR;
    }

    // Selects a new region with the specified RangeType
    public void SetVSSelection( VI_TPos beg, VI_TPos end, garvetia.TextRangeType rngt )
    {
      // Pushes a selection straight to the IDE without touching the stored vi selection; block
      // ranges use box mode.
      if( m_qViewAdapter != null )
      {
        m_qViewAdapter.SetSelection( (int)beg.line, (int)beg.col, (int)end.line, (int)end.col );
        m_qViewAdapter.SetSelectionMode( rngt == garvetia.TextRangeType.VI_TRANGE_BLOCK ? TextSelMode.SM_BOX : TextSelMode.SM_STREAM );
      }
    }


    public unsafe void HighlightSearch( garvetia.search_t* pSearch, [MarshalAs(UnmanagedType.U1)] bool ignorecase, [MarshalAs(UnmanagedType.U1)] bool smartcase )
    {
      // Does nothing when highlighting is already on for an equal search with the same case flags.
      // Otherwise the search is copied into m_pHLSearch. If the core's hlsearch option is set, the
      // whole buffer is marked for rescanning and the screen refreshed; if not, all highlights are
      // removed.
      if( !m_has_HLSearch || !m_highlighting || !garvetia.ViNative.SearchEquals( pSearch, m_pHLSearch ) || ignorecase != m_HLSearch_ignorecase || smartcase != m_HLSearch_smartcase )
      {
        garvetia.ViNative.CopySearch( m_pHLSearch, pSearch );

        m_pHLSearch->is_on = 0;

        m_has_HLSearch = true;

        m_HLSearch_ignorecase = ignorecase;
        m_HLSearch_smartcase = smartcase;

        if (Hub.Get().GetViCore()->hlsearch != 0)
        {
          // The whole buffer, from (0,0) to the end of the last line, is marked pending; only the
          // lines on screen are rescanned now, the rest when a later IHLS_Refresh covers them.
          uint uNumLines = GetNumLines();
          uint uLastLineLen = X_GetLineLength( uNumLines - 1 );
          VI_TPos endPos = new VI_TPos() { line = uNumLines - 1, col = uLastLineLen };
          VI_TPos begPos = new VI_TPos() { line = 0, col = 0 };

          InternalHighlightSearch( begPos, endPos );
          m_highlighting = true;
          m_ihls_active = true;

          IHLS_Refresh();
        }
        else
        {
          m_ihls_active = false;
          ClearHLSearchRanges();
          m_highlighting = false;
        }
      }
    }

    public void BegUndoGroup()
    {
      // Only the outermost open does any work. If an external change happened since the last
      // group, a marker unit goes on the undo stack before new edits, and the edit and
      // preserved-cursor flags are reset.
      if (++m_nUndoGroups == 1)
      {
        // Compensate for potential loss of undo stack due to external operations
        if (m_had_external_op && RequireUndoManager())
        {
          netNGOleMarkerUndoUnit qUndoMarker = new netNGOleMarkerUndoUnit();
          if (qUndoMarker != null)
          {
            m_srpUndoManager.Add( qUndoMarker );
          }
          // Cleared only when the undo manager was available, so the marker is retried at the next
          // outermost open otherwise.
          m_had_external_op = false;
        }

        m_bSomethingDone = false;
        m_bPreservedCursor = false;
      }
    }

    // Undo group towards the automatic buffer action stack
    public void EndUndoGroup()
    {
      // Closing with no open group just resets the count to 0.
      if( m_nUndoGroups > 0 )
      {
        if( --m_nUndoGroups == 0 )
        {
          // Close off the internal undo groups before doing the manual closure.
          int nLoopCntA = m_nInternalUndoGroups;
          // Loops over a captured count, because each InternalEndUndoGroup call decrements
          // m_nInternalUndoGroups itself; the internal levels are closed so their edits are
          // committed before the end marker.
          if (0 < nLoopCntA)
          {
            do
            {
              --nLoopCntA;
              InternalEndUndoGroup();
            }
            while (0 != nLoopCntA);
          }
          else m_nInternalUndoGroups = 0;

          // We only need the undo marker if we actually did something
          if( m_bSomethingDone && RequireUndoManager() )
          {
            netNGOleMarkerUndoUnit qEndMarker = new netNGOleMarkerUndoUnit();
            if( qEndMarker != null )
            {
              m_srpUndoManager.Add( qEndMarker );
            }
          }
        }
      }
      else m_nUndoGroups = 0;
    }

    // Used for when you need to set the m_bSomethingDone flag, but are agnostic of the underlying operation.
    public void MarkSomethingDone()
    {
      // Lets operations that edit through IDE commands still make EndUndoGroup add its end marker.
      m_bSomethingDone = true;
    }


    // Ensure the m_nUndoGroups == 0, closing all open groups
    public void EnsureInputUndoGroupClosed()
    {
      // Each EndUndoGroup closes one level, and the last call performs the outermost close with
      // its marker.
      int nLoopCntA = m_nUndoGroups;
      if (0 != nLoopCntA)
      {
        do
        {
          --nLoopCntA;
          EndUndoGroup();
        }
        while (0 != nLoopCntA);
      }
    }

    // When the user config item is set, begin grouping the next bunch of user inputs
    public void EnsureInputUndoGroupOpen()
    {
      // Opens a group only when none is open and input grouping is enabled, so repeated calls do
      // not nest.
      if( m_nUndoGroups == 0 && m_group_undo_input )
      {
        BegUndoGroup();
      }
    }

    // This is an accessor to the m_group_undo_input state
    [return: MarshalAs(UnmanagedType.U1)]
    public bool AllowsUndoGroupInput()
    {
      return m_group_undo_input;
    }


    // These two functions are called before and after a paste operation. While a batched paste is
    // in progress, all line splits are inserted at the position of the first one.
    public void BegPaste( garvetia.TextRangeType type )
    {
      // Always opens an internal level, which EndPaste closes. Only in a batched session and for
      // non-block pastes is the first-split sentinel armed; block pastes and direct edits split
      // where asked.
      InternalBegUndoGroup();

      if( IsInBatchedSession() )
      {
        m_type = type;
        if( type != garvetia.TextRangeType.VI_TRANGE_BLOCK )
        {
          m_bBatchedPasteInProgress = true;
          m_PasteFirstPos = new VI_TPos() { line = uint.MaxValue, col = uint.MaxValue };
        }
      }
    }

    // See BegPaste()
    public void EndPaste()
    {
      // The batched flag is cleared before the level closes; m_PasteFirstPos keeps its value until
      // the next BegPaste re-arms it.
      m_bBatchedPasteInProgress = false;
      InternalEndUndoGroup();
    }


    // Group a long operation into a single internal undo action
    public void BegLongOp()
    {
      // Internal levels nest, and only the outermost open and close reach the compound action.
      InternalBegUndoGroup();
    }

    public void EndLongOp()
    {
      InternalEndUndoGroup();
    }


    // As in: Overrides the IDE caret with a ViEmu caret
    public void EnableViEmuCaret([MarshalAs(UnmanagedType.U1)] bool bEnable)
    {
      if( m_Caret != null )
      {
        m_Caret.SetCaretEnabled( bEnable );
      }
    }

    public void SetCaretType( garvetia.ViCaretShape caret )
    {
      // Stores the shape and reapplies it at once. When the extension compatibility system reports
      // its tracked extension present, the overlay caret is turned off in map mode and on in every
      // other mode.
      m_caretShape = caret;
      ForceCaretShape();

      if (Hub.Get().GetExtensionCompatibilitySystem().IsVisualAssistPresent())
      {
        if (Hub.Get().GetViMode() == garvetia.ViMode.VI_MODE_MAP)
        {
          m_Caret.SetCaretEnabled(false);
        }
        else
        {
          m_Caret.SetCaretEnabled(true);
        }
      }
    }

    /// <summary>
    /// Converts the stored shape to pixels. Block and line carets take the full line height,
    /// underline three quarters and half-block half. The width is m_uFontWidth, except for the line
    /// caret, which is 2 pixels wide. Example: a line height of 16 gives an underline 12 high and a
    /// half-block 8 high.
    /// </summary>
    public void ForceCaretShape([MarshalAs(UnmanagedType.U1)] bool bForce)
    {
      uint uWidth, uHeight;
      switch (m_caretShape)
      {
        case garvetia.ViCaretShape.CARET_BLOCK:
          uWidth = m_uFontWidth;
          uHeight = X_GetLineHeightInPixels();
          break;
        case garvetia.ViCaretShape.CARET_UNDERLINE:
          uWidth = m_uFontWidth;
          uHeight = X_GetLineHeightInPixels() * 3 / 4;
          break;
        case garvetia.ViCaretShape.CARET_HALFBLOCK:
          uWidth = m_uFontWidth;
          uHeight = X_GetLineHeightInPixels() / 2;
          break;
        default:  // CARET_LINE
          uWidth = 2;
          uHeight = X_GetLineHeightInPixels();
          break;
      }

      if (m_Caret != null)
        m_Caret.SetCaretShape(uWidth, uHeight);
    }

    public void ForceCaretShape()
    {
      ForceCaretShape(false);
    }

    // Insert a new line at predefined position, return the number of the next line
    public unsafe uint SplitLineAt( VI_TPos pos )
    {
      // Retrieve proper line terminator character/sequence for this file
      char* pszLineTerminator = GetLineTerminator( pos.line );

      // Columns past the end are clamped, so the terminator goes in no later than the line end.
      uint uLineLen = X_GetLineLength( pos.line );
      if( pos.col > uLineLen ) pos.col = uLineLen;

      // The first split of a batched paste records its position, and later splits of the same
      // paste reuse it, so the returned line number also follows that first position.
      if (m_bBatchedPasteInProgress)
      {
        if (m_PasteFirstPos.line == uint.MaxValue && m_PasteFirstPos.col == uint.MaxValue)
        {
          m_PasteFirstPos = pos;
        }
        else
        {
          pos = m_PasteFirstPos;
        }
      }

      // Insert the string
      try
      {
        // A failed insertion is reported, and the mark and return value are still produced.
        InternalInsertText( pos, pszLineTerminator );
      }
      catch( Exception _qE )
      {
        ExceptionHandling.HandleException( _qE );
      }

      // So that when you do 'o' or '<Enter>' the mark
      // position of '.' is correctly before the inserted line
      m_qListener.SetLocalMark( (sbyte)'.', pos );

      // Number of the line that starts after the inserted break.
      return pos.line + 1;
    }

    // Helper to SplitAndAutoindent, also used by IntelliSense handling.
    public void SetCursorOrInsAutoIndent( uint line )
    {
      // Copies the indentation of the nearest non-empty line above. The tab-expanded column of
      // that line's first non-blank character, divided by the indent size, gives how many indent
      // strings to insert, and they are inserted only when the target line has text. Example:
      // eight spaces above with indent size 4 inserts the string twice. The cursor column is set
      // to that visual column either way, so on an empty line it lies past the line end.
      uint uVisualCol = 0;
      if (line > 0)
      {
        // Find the last non-empty line above and take its indentation
        uint uLastNonEmptyLine = line;
        while (true)
        {
          --uLastNonEmptyLine;
          if (0 != X_GetLineLength(uLastNonEmptyLine))
          {
            VI_TPos pos = GetPosSoftBOL(uLastNonEmptyLine);
            uVisualCol = CalcVisualCol(pos);
            break;
          }
          if (uLastNonEmptyLine == 0) break;
        }

        if (0 != X_GetLineLength(line))
        {
          uint nIndentCnt = uVisualCol / m_uIndentSize;
          if (0 != nIndentCnt)
          {
            do
            {
              --nIndentCnt;
              vi_ut_Indent(line);
            }
            while (0 != nIndentCnt);
          }
        }
      }

      VI_TPos pos2 = new VI_TPos() { line = line, col = uVisualCol };

      m_posCursor = pos2;
    }

    // Split line.
    public void SplitAndAutoindent( VI_TPos pos )
    {
      // With m_use_edit_breakline off and an undo group open, the split and the indentation are
      // done here. Otherwise the cursor and an empty selection are pushed to the IDE and its own
      // line break runs, after which the cached line is dropped and the caret reread, since the
      // IDE moved it.
      if( !m_use_edit_breakline && m_nUndoGroups != 0 )
      {
        SplitLineAt( pos );
        SetCursorOrInsAutoIndent( pos.line + 1 );
      }
      else
      {
        m_posCursor = pos;
        ResetSel();
        UpdateCursorAndSel();

        // Let the IDE break the line, so that its own auto-indentation applies
        m_splitting_line = true;
        string command = "Edit.BreakLine";
        Hub.Get().ExecuteDTECommand(command, false);
        XA_End();
        m_splitting_line = false;

        GrabCursorPos();
        m_bSomethingDone = true;
      }

      // The '.' mark always ends at the start of the new line.
      VI_TPos posNext = new VI_TPos();
        posNext.line = pos.line + 1;
        posNext.col = 0;
      m_qListener.SetLocalMark( (sbyte)'.', posNext );
    }

    // Perform "Redo"
    public void Redo()
    {
      // Redoes up to one chosen unit of the undo manager's redo list. m_doing_undo_redo stays
      // raised for the whole call so that NotifyChange does not count the resulting changes as
      // external.
      IOleUndoUnit[] srpUndoable;
      IOleUndoUnit pRedoable = null;
      IEnumOleUndoUnits qEnumer = null;
      bool bWasOnHUB;
      Guid g;
      uint i;
      int nUnitID;
      string strMRV_RedoCmd = null;
      string pszDesc = null;
      string pszDescLast = null;

      // Marks that buffer changes during this time are not external operations
      m_doing_undo_redo++;

      if( RequireUndoManager() )
      {
        m_srpUndoManager.EnumRedoable( out qEnumer );
        if( qEnumer != null )
        {
          srpUndoable = new IOleUndoUnit[ 1 ];
          i = 0;
          // Enumerates every redoable unit. A unit of this class's marker type replaces the choice
          // each time one is seen, so the last marker enumerated wins; without any marker the
          // first unit is taken.
          while( Microsoft.VisualStudio.ErrorHandler.Succeeded( qEnumer.Next( 1, srpUndoable, out i ) ) )
          {
            if( i == 0 ) break;
            strMRV_RedoCmd = "";
            srpUndoable[ 0 ].GetDescription( out strMRV_RedoCmd );

            // Prefer our own marker units; otherwise take the first redoable unit
            srpUndoable[ 0 ].GetUnitType( out g, out nUnitID );
            if( g == NGUndo_Guids.CLSID_NGUndoMarkerUnit_Ten )
            {
              pRedoable = srpUndoable[ 0 ];
            }
            else if( pRedoable == null )
            {
              pRedoable = srpUndoable[ 0 ];
            }
          }
        }

        if( pRedoable != null )
        {
          // An open ITextEdit would conflict with the redo changing the buffer, so it is applied
          // first and a new one is opened afterwards, whether or not the redo succeeds.
          bWasOnHUB = IsInBatchedSession();
          try
          {
            pszDesc = "";
            pRedoable.GetDescription( out pszDesc );
            if( bWasOnHUB ) EndBatchedSession( true );
            m_srpUndoManager.RedoTo( pRedoable );
            if( bWasOnHUB ) StartBatchedSession();
          }
          catch( Exception )
          {
            // If RedoTo throws, the fallback redoes with RedoTo(null) and ignores any further
            // failure; a session is reopened afterwards only if one was open before and none is
            // open now.
            try
            {
              // Try as if the last one was the topmost one
              pszDescLast = "";
              m_srpUndoManager.GetLastRedoDescription( out pszDescLast );
              if( IsInBatchedSession() ) EndBatchedSession( true );
              m_srpUndoManager.RedoTo( null );
            }
            catch( Exception )
            { }
            if( bWasOnHUB && !IsInBatchedSession() ) StartBatchedSession();
          }
        }
        // The caret moved with the redone edits, so the cursor is reread.
        GrabCursorPos();
      }

      m_doing_undo_redo--;
    }

    // Insert a character at a predefined position
    public unsafe VI_TPos InsertChar( VI_TPos pos, [MarshalAs(UnmanagedType.U2)] char ch )
    {
      // The '.' mark goes to the insertion point, and the cached line is dropped before the line
      // changes.
      m_qListener.SetLocalMark( (sbyte)'.', pos );
      XA_End();

      // Calculate visual column the character will reside after insertion
      uint uVisualCol = CalcVisualCol( pos );

      // If trying to position cursor in a non-existing line, try to expand it
      VI_TPos posPhys1 = GetPosEOL( pos.line );
      // When the column lies past the line end, the line is first padded with blanks up to that
      // visual column, and the physical column is recomputed on the padded line.
      if( CalcVisualCol( posPhys1 ) < uVisualCol && PossiblyCompleteLineToVisualCol( pos.line, uVisualCol ) )
      {
        pos.col = CalcPhysCol( pos.line, uVisualCol, false );
      }
      XA_End();

      // Construct a string to insert. This string contains either one character, or a stream
      // of blanks, depending on the character being inserted and the user preferences for inserting
      // raw tab bytes or not.
      char* pszChars;
      uint uNumSpacesForTab, uLoopVar, uLenInserted;
      // A tab without tab insertion becomes the number of spaces up to the next tab stop. Example:
      // tab size 4 at visual column 6 inserts 2 spaces.
      if( ch == '\t' && !m_bInsertTabs )
      {
        uNumSpacesForTab = CalcNumSpacesForTab( uVisualCol );
        // Byte count for the spaces plus a terminator, at two bytes per UTF-16 character.
        ulong uu = ( ( uNumSpacesForTab + 1 ) <= 0x7fffffff ) ? ( (ulong)( uNumSpacesForTab + 1 ) << 1 ) : ulong.MaxValue;
        pszChars = (char*)Marshal.AllocCoTaskMem( (int)uu );
        for( uLoopVar = 0; uLoopVar < uNumSpacesForTab; ++uLoopVar )
        {
          ( (ushort*)pszChars )[ uLoopVar ] = ' ';
        }

        ( (ushort*)pszChars )[ uNumSpacesForTab ] = '\0';

        uLenInserted = uNumSpacesForTab;
      }
      else
      {
        // Just insert the single character into a string
        pszChars = (char*)Marshal.AllocCoTaskMem( sizeof( char ) * 2 );
        *pszChars = ch;
        *( (ushort*)pszChars + 1 ) = '\0';
        uLenInserted = 1;
      }

      // Actually insert it
      try
      {
        // The native buffer is freed after the call, since InternalInsertText has copied the text
        // into a managed string by then.
        InternalInsertText( pos, pszChars );
      }
      catch( Exception _qE )
      {
        ExceptionHandling.HandleException( _qE );
      }
      // Kill dynamic memory allocated for string
      Marshal.FreeCoTaskMem( new IntPtr( pszChars ) );

      VI_TPos posIncr = new VI_TPos();
      posIncr.line = pos.line;
      // Returns the position of the last inserted character: two spaces inserted at column 4 give
      // column 5.
      posIncr.col = pos.col + uLenInserted - 1;

      return posIncr;
    }

    // Inserts a string at given position
    public unsafe void InsertString( VI_TPos pos, char* psz )
    {
      InsertString( pos, psz, uint.MaxValue );
    }

    // Deletes the character at the given position. Line ends are not deleted.
    public void DeleteChar( VI_TPos pos )
    {
      // Positions at or past the line end change nothing except the mark, so line breaks are never
      // joined here.
      m_qListener.SetLocalMark( (sbyte)'.', pos );

      XA_End();

      uint uLineLen = X_GetLineLength( pos.line );
      uint uCol = pos.col;

      int nEnd_Col;
      VI_TPos posRange;
      if( uCol < uLineLen )
      {
        // Regular deletion.
        nEnd_Col = (int)uCol + 1;
        int nEnd_Line = (int)pos.line;
          posRange = new VI_TPos();
          posRange.line = (uint)nEnd_Line;
          posRange.col = (uint)nEnd_Col;

        try
        {
          InternalDeleteText( pos, posRange );
        }
        catch( Exception _qE )
        {
          ExceptionHandling.HandleException( _qE );
        }
      }
    }

    // Delete a range of characters
    public void DeleteCharRange( VI_TPos posFirst, VI_TPos posAfterLast )
    {
      // An empty range does nothing, not even set the mark. Otherwise the ends are ordered, and
      // the caret moves to the start only outside a batched session.
      if (!( posFirst == posAfterLast ))
      {
        m_qListener.SetLocalMark( (sbyte)'.', posFirst );

        if( m_qLines != null || RequireTextLines() )
        {
          // Swap positions if supplied in the wrong order
          if( posFirst > posAfterLast )
          {
            VI_TPos posSwp = posFirst;
            posFirst = posAfterLast;
            posAfterLast = posSwp;
          }

          // Set a reasonable caret position. Top of the edited range seems ok.
          if( !IsInBatchedSession() ) m_qViewAdapter.SetCaretPos( (int)posFirst.line, (int)posFirst.col );

          // Delete the range
          try
          {
            InternalDeleteText( posFirst, posAfterLast );
          }
          catch( Exception _qE )
          {
            ExceptionHandling.HandleException( _qE );
          }
        }
      }
    }

    // Replaces the character at the given position
    public unsafe VI_TPos ReplaceWithChar( VI_TPos pos, [MarshalAs(UnmanagedType.U2)] char ch )
    {
      // Overwrites text at pos with ch, or with the spaces or tab that stand for it, and returns
      // the position of the last character written. The span replaced has the same visual width as
      // what is written, clamped at the line end, so that writing past the end becomes an append.
      m_qListener.SetLocalMark( (sbyte)'.', pos );
      XA_End();


      // Calculate visual column the character will currently reside in
      // (either virtually or after being physically inserted)
      uint uVisualCol = CalcVisualCol( pos );

      // If trying to position cursor in a non-existing line, try to expand it
      VI_TPos posPhys2 = GetPosEOL( pos.line );
      if( CalcVisualCol( posPhys2 ) < uVisualCol && PossiblyCompleteLineToVisualCol( pos.line, uVisualCol ) )
      {
        pos.col = CalcPhysCol( pos.line, uVisualCol, false );
      }
      XA_End();

      ulong uu;
      char* pszChars;
      uint uNumSpacesForTab, uLoopVar, uLenInserted, uVisualColOffset;
      // A tab replaces as many characters as its visual width covers. Example: with tab size 4 at
      // column 1 of "abcdef" the tab is 3 columns wide, so "bcd" is replaced either by three
      // spaces or by one tab character.
      if( ch == '\t' )
      {
        if( !m_bInsertTabs )
        {
          uNumSpacesForTab = CalcNumSpacesForTab( uVisualCol );
          uu = ( ( uNumSpacesForTab + 1 ) <= 0x7fffffff ) ? ( (ulong)( uNumSpacesForTab + 1 ) << 1 ) : ulong.MaxValue;
          pszChars = (char*)Marshal.AllocCoTaskMem( (int)uu );
          for( uLoopVar = 0; uLoopVar < uNumSpacesForTab; ++uLoopVar )
          {
            ( (ushort*)pszChars )[ uLoopVar ] = ' ';
          }

          ( (ushort*)pszChars )[ uNumSpacesForTab ] = '\0';

          uLenInserted = uNumSpacesForTab;
          uVisualColOffset = CalcOffsetToVisualColumns( pos, uNumSpacesForTab ) - pos.col;
        }
        else
        {
          pszChars = (char*)Marshal.AllocCoTaskMem( sizeof( char ) * 2 );
          *(ushort*)pszChars = '\t';
          *( (ushort*)pszChars + 1 ) = '\0';
          uLenInserted = 1;

          uint uVisibleTabSpace = CalcNumSpacesForTab( uVisualCol );
          uVisualColOffset = CalcOffsetToVisualColumns( pos, uVisibleTabSpace ) - pos.col;
        }
      }
      else
      {
        // Control characters below 32 are written as spaces; the tab was handled above.
        ch = ( ch < 32 ) ? ' ' : ch;
        pszChars = (char*)Marshal.AllocCoTaskMem( sizeof( char ) * 2 );
        *pszChars = ch;
        *( (ushort*)pszChars + 1 ) = '\0';
        uLenInserted = 1;
        uVisualColOffset = 1;
      }

      VI_TPos posEnd = new VI_TPos();
      try
      {
        uint uEndLine = pos.line;
        uint uLineLen = X_GetLineLength( uEndLine );
        uint uEndCol = pos.col;
        // Clamps the end to the line length: at the last column of a 5-character line one
        // character is replaced, and at column 5 none is.
        if( ( uEndCol + uVisualColOffset ) > uLineLen ) uVisualColOffset = uLineLen - uEndCol;
        posEnd = pos;
          posEnd.col = posEnd.col + uVisualColOffset;
        InternalReplaceText( pos, posEnd, pszChars );
      }
      catch( Exception _qE )
      {
        ExceptionHandling.HandleException( _qE );
      }
      // Kill dynamic memory allocated for string
      Marshal.FreeCoTaskMem( new IntPtr( pszChars ) );

      VI_TPos posIncr = new VI_TPos();
      posIncr.line = pos.line;
      posIncr.col = pos.col + uLenInserted - 1;

      // Marks the current group as having edits and the last action as not an undo.
      m_bSomethingDone = true;
      m_bLastWasUndo = false;

      return posIncr;
    }

    public void JoinLines( uint line )
    {
      JoinLines( line, true );
    }

    // Fills the line with blanks up to the given visual column
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool PossiblyCompleteLineToVisualCol( uint uLine, uint uVisualCol )
    {
      // This function is called when we want to move the cursor to a non-existing 'EOL position'
      // or if we insert a character at a non-existing EOL position. This function fills that
      // position with spaces and possibly tabs (if tab insertion has been turned on).

      uint uLineLen = X_GetLineLength( uLine );

      // Pads from the physical end of the line. Returns false with no change when the line already
      // reaches the visual column.
      VI_TPos posEOL = GetPosEOL( uLine );
      uint uEOLVisualCol = CalcVisualCol( posEOL );

      if( uVisualCol > uEOLVisualCol )
      {
        XA_End();

        // Tabs are only used when filling from the visual start of the line
        bool bLineVisuallyEmpty = ( uEOLVisualCol == 0 );
        // Tabs are used only when the line is visually empty and tab insertion is on, so every tab
        // starts at a tab stop and counts a full tab size. Example: tab size 4 and target column
        // 10 on an empty line give 2 tabs and 2 spaces.
        bool bTabsNeeded = false;
        if( bLineVisuallyEmpty && m_bInsertTabs )
        {
          bTabsNeeded = true;
        }

        uint uSpacesNeeded = uVisualCol - uEOLVisualCol;

        // Sized for the all-spaces case; the tab variant writes fewer characters into it.
        ulong uu = ( ( uSpacesNeeded + 1 ) <= 0x7fffffff ) ? ( (ulong)( uSpacesNeeded + 1 ) << 1 ) : ulong.MaxValue;
        char* pszFill = (char*)Marshal.AllocCoTaskMem( (int)uu );
        //
        // Write the string contents

        if( bTabsNeeded )
        {
          // Calculate various amounts
          uint uTabSize = m_uTabSize;
          uint uNumTabsNeeded = uSpacesNeeded / uTabSize;
          uint uSpacesBetweenTabs = uSpacesNeeded - uTabSize * uNumTabsNeeded;

          // Insert required tabs first
          uint uLoopVar1 = 0;
          if( 0 < uNumTabsNeeded )
          {
            do
            {
              ( (ushort*)pszFill )[ uLoopVar1 ] = '\t';
              ++uLoopVar1;
            }
            while( uLoopVar1 < uNumTabsNeeded );
          }

          // Then possible remaining spaces
          ushort* ptr = (ushort*)pszFill + uNumTabsNeeded;
          for( uint uLoopVar2 = uSpacesBetweenTabs; uLoopVar2 > 0; --uLoopVar2 )
          {
            *ptr = ' ';
            ++ptr;
          }

          *( (ushort*)pszFill + ( uSpacesBetweenTabs + uNumTabsNeeded ) ) = '\0';
        }
        else // Just spaces then
        {
          uint uLoopVar3 = 0;
          if( 0 < uSpacesNeeded )
          {
            do
            {
              ( (ushort*)pszFill )[ uLoopVar3 ] = ' ';
              ++uLoopVar3;
            }
            while( uLoopVar3 < uSpacesNeeded );
          }

          ( (ushort*)pszFill )[ uSpacesNeeded ] = '\0';
        }

        // Insert into the physical buffer
        VI_TPos posInsert = new VI_TPos() { line = uLine, col = uLineLen };
        try
        {
          InternalInsertText( posInsert, pszFill );
        }
        catch( Exception _qE )
        {
          ExceptionHandling.HandleException( _qE );
        }

        Marshal.FreeCoTaskMem( new IntPtr( pszFill ) );

        // True even if the insertion itself failed and was reported.
        return true;
      }

      return false;
    }

    // Calculate the line matching the desired down cursor movement from the given physical line
    public uint CalcVisualCursorDown( uint line, uint nl )
    {
      // Steps nl times through GetPosCursorDown, stopping early at the last line; nl 0 returns the
      // line unchanged.
      if( nl != 0 )
      {
        do
        {
          --nl;
          line = GetPosCursorDown( line, 0 ).line;
        }
        while( line != GetNumLines() - 1 && nl != 0 );
      }
      return line;
    }

    // Calculate the line matching the desired up cursor movement from the given physical line
    public uint CalcVisualCursorUp( uint line, uint nl )
    {
      if( nl != 0 )
      {
        do
        {
          --nl;
          line = GetPosCursorUp( line, 0 ).line;
        }
        while( line != 0 && nl != 0 );
      }
      return line;
    }

    // Returns the selection extents, extending line selections to whole lines
    public void GetVisualSelExtents( ref VI_TPos pPosBeg, ref VI_TPos pPosEnd )
    {
      // Character and block selections are returned as stored. Line selections widen to column 0
      // of their top line and the end of their bottom line, keeping the direction: if the begin
      // lies below the end, pPosBeg gets the end of the begin line and pPosEnd column 0 of the end
      // line.
      pPosBeg = m_posSelBeg; pPosEnd = m_posSelEnd;

      // We only need to worry about this in the line selection case
      if( m_typeSel == garvetia.TextRangeType.VI_TRANGE_LINE )
      {
        uint uPhBegLine = m_posSelBeg.line,
                 uPhEndLine = m_posSelEnd.line;

        if( uPhBegLine > uPhEndLine )
        {
          pPosBeg = GetPosVisualEOL( uPhBegLine );
          pPosEnd = GetPosVisualHardBOL( m_posSelEnd.line );
        }
        else
        {
          pPosEnd = GetPosVisualEOL( uPhEndLine );
          pPosBeg = GetPosVisualHardBOL( m_posSelBeg.line );
        }
      }
    }

    // Returns the specified character, or '\0' beyond the end of the line
    [return: MarshalAs(UnmanagedType.U2)]
    public unsafe char GetChar( uint line, uint col )
    {
        // Reads through the one-line cache, so repeated calls on the same line fetch it once;
        // returns '\0' when the line cannot be read or the column is at or past its end.
        if (XA_Beg(line))
        {
            if (col < XA_GetLen())
            {
                return (char)((ushort*)XA_GetPtr())[col];
            }
        }
        return '\0';
    }


    [return: MarshalAs(UnmanagedType.U2)]
    public unsafe char GetChar(VI_TPos pos)
    {
        ushort ch;
        uint uCol = pos.col, uLine = pos.line;
        if (XA_Beg(uLine))
        {
            if (uCol < XA_GetLen())
            {
                ch = ((ushort*)XA_GetPtr())[uCol];
            }
            else ch = 0;
        }
        else ch = 0;
        return (char)ch;
    }

    // This routine inserts indentation string at beginning of physical line 'line'. It returns a
    // 'logical' indentation amount, e.g. number of blank characters inserted (independent of their actual
    // widths, which can vary e.g. if tabs are involved).
    public unsafe uint Indent(uint line)
    {
      // Empty lines are left alone, yet the indent string's length is returned in every case,
      // counted in characters rather than columns.
      if( X_GetLineLength( line ) != 0 )
      {
          VI_TPos posStart = new VI_TPos();
        {
          posStart.line = line; posStart.col = 0;
        }
          InsertString(posStart, m_pszIndentString);
      }

        // Calculate the string length of indentation string
        char* pszEnd = m_pszIndentString;
      if( *pszEnd != '\0' )
      {
        do ++pszEnd;
            while( *pszEnd != '\0' );
      }

      return (uint)( pszEnd - m_pszIndentString );
    }

    // This routine indents the specified lines
    public unsafe void Indent( uint first_line, uint last_line )
    {
      // Only the non-empty lines of the inclusive range get the indent string.
      for( uint uLineIter = first_line; uLineIter <= last_line; ++uLineIter )
      {
        if( X_GetLineLength( uLineIter ) != 0 )
        {
            VI_TPos posStart = new VI_TPos();
          {
            posStart.line = uLineIter; posStart.col = 0;
          }
            InsertString(posStart, m_pszIndentString);
        }
      }
    }

    // This routine unindents at a single line
    public uint Unindent( uint line )
    {
      // Removes up to one indent size of leading blanks, always deleting at column 0. A space
      // counts one column and a tab counts the tab size; a tab wider than what is left is still
      // deleted and then ends the loop. Returns the number of characters deleted, plus the unused
      // remainder when the line ends up empty. Example: indent size 4 on a line of two spaces
      // deletes both and returns 4.
      uint uIndentSize = m_uIndentSize;
      uint uUnindented = 0, uTabSize = m_uTabSize;

      uint uLineLen = X_GetLineLength( line );

      uUnindented = 0;
      uint uCounter = uIndentSize;
      if( uIndentSize != 0 )
      {
        while( true )
        {
          if( X_GetLineLength( line ) == 0 )
            break;

          VI_TPos pos = new VI_TPos() {line = line, col = 0};
          char ch = GetChar( pos );
          if( ch == ' ' )
          {
              DeleteChar(new VI_TPos() { line = line, col = 0 });
            ++uUnindented;
            --uCounter;
          }
          else if( ch == '\t' )
          {
            ++uUnindented;

            DeleteChar(new VI_TPos() { line = line, col = 0 } );

            if( uTabSize > uCounter ) break;

            uCounter -= uTabSize;
          }
          else break;

          if( uCounter == 0 ) break;
        }

        // Lines that are now completely empty count the remaining indentation as removed
        if( uCounter != 0 && X_GetLineLength( line ) == 0 )
        {
          uUnindented = uCounter + uUnindented;
        }
      }

      return uUnindented;
    }

    // This routine unindents the specified lines
    public void Unindent( uint first_line, uint last_line )
    {
      // Each line of the inclusive range follows the same rule as the single-line version, without
      // a return value.
      uint uIndentSize = m_uIndentSize;
      uint uTabSize = m_uTabSize;

      for( uint uLineIter = first_line; uLineIter <= last_line; ++uLineIter )
      {
        uint uLineLen = X_GetLineLength( uLineIter );

        uint uCounter1 = 0;
        uint uCounter2 = uIndentSize;
        if( uIndentSize != 0 )
        {
          // For direct edits the column stays 0, since each deletion shifts the next character
          // into column 0.
          while( X_GetLineLength( uLineIter ) != 0 )
          {
            VI_TPos pos = new VI_TPos();
              pos.line = uLineIter; pos.col = uCounter1;
            char ch = GetChar( pos );
            if( ch == ' ' )
            {
              DeleteChar(new VI_TPos() { line = uLineIter, col = uCounter1 });
              --uCounter2;

              // In batched sessions the deletions are not applied yet, so move on to the next column.
              if (IsInBatchedSession()) ++uCounter1;
            }
            else if( ch == '\t' )
            {
              DeleteChar(new VI_TPos() { line = uLineIter, col = uCounter1 });
              if (IsInBatchedSession()) ++uCounter1;

              if( uTabSize > uCounter2 ) break;

              uCounter2 -= uTabSize;
            }
            else break;

            if( uCounter2 == 0 ) break;
          }
        }
      }
    }

    // This routine indents at a single line, rounding the amount
    // of current leading whitespace to a multiple of the indent size. Return value
    // is the number of columns the line's indentation was increased by.
    public unsafe uint IndentRound( uint line )
    {
      // Brings the leading spaces up to the next multiple of the indent size. The spaces past the
      // last multiple are deleted, then a whole indent string is inserted. Example: indent size 4
      // with 6 leading spaces deletes 2 and inserts 4, giving 8, and returns 2. Empty lines are
      // not changed, and the full indent length is returned for them.
      uint uLineLen = X_GetLineLength( line );

      // Obtain the length of the indentation string
      char* pszEnd = m_pszIndentString;
      if( *pszEnd != '\0' )
      {
        do ++pszEnd;
            while( *pszEnd != '\0' );
      }
      uint uIndentLen = (uint)( pszEnd - m_pszIndentString );

      if( uLineLen != 0 )
      {
        // Only spaces are counted, so a leading tab ends the count.
        uint uIgnoreCol = CalcLeadingSpaces( line ) % m_uIndentSize;
        if( uIgnoreCol != 0 )
        {
            VI_TPos posEndOfTabSpace = new VI_TPos();
          {
            posEndOfTabSpace.line = line;
            posEndOfTabSpace.col = uIgnoreCol;
          }
            VI_TPos posBOL = new VI_TPos();
            posBOL.line = line; posBOL.col = 0;
            DeleteCharRange(posBOL, posEndOfTabSpace);
        }

        VI_TPos posIndent = new VI_TPos();
        {
          posIndent.line = line; posIndent.col = 0;
        }
          InsertString(posIndent, m_pszIndentString);

        return ( uIndentLen - uIgnoreCol );
      }
      return uIndentLen;
    }

    // This routine un-indents at a single line, rounding the amount
    // of current leading whitespace down to a multiple of the indent size. Return value
    // is the number of columns the line's indentation was reduced by.
    public uint UnindentRound( uint line )
    {
      // Removes back to the previous multiple of the indent size. The amount is the leading spaces
      // modulo the indent size, or a whole indent size when already aligned. Example: indent size
      // 4 removes 2 from 6 spaces and 4 from 8. The deletion then follows the same column counting
      // as Unindent.
      uint uLeadingSpaces = CalcLeadingSpaces( line );
      uint uIndentSize = m_uIndentSize;
      uint uUnindented = 0, uTabSize = m_uTabSize;

      uint uToUnindent = uLeadingSpaces % uIndentSize;
      uIndentSize = ( uToUnindent == 0 ) ? uIndentSize : uToUnindent;

      uint uLineLen = X_GetLineLength( line );

      uUnindented = 0;
      uint uCounter = uIndentSize;
      if( uIndentSize != 0 )
      {
        while( true )
        {
          if( X_GetLineLength( line ) == 0 )
            break;

          VI_TPos posEOL1 = new VI_TPos();
          {
            posEOL1.line = line; posEOL1.col = 0;
          }
          char ch = GetChar( posEOL1 );
          if( ch == ' ' )
          {
              DeleteChar(new VI_TPos() { line = line, col = 0 });
            ++uUnindented;
            --uCounter;
          }
          else if( ch == '\t' )
          {
            ++uUnindented;

              DeleteChar(new VI_TPos() { line = line, col = 0 });

            if( uTabSize > uCounter ) break;

            uCounter -= uTabSize;
          }
          else break;

          if( uCounter == 0 ) break;
        }

        // Lines that are now completely empty count the remaining indentation as removed
        if( uCounter != 0 && X_GetLineLength( line ) == 0 )
        {
          uUnindented = uCounter + uUnindented;
        }
      }

      return uUnindented;
    }

    /// <summary>
    /// Counts only spaces, so a tab ends the count; an all-space line returns its length, and an
    /// unreadable line returns 0.
    /// </summary>
    public unsafe uint CalcLeadingSpaces( uint line )
    {
      uint uLoopVar = 0;
      if( XA_Beg( line ) )
      {
        char* pszLineData = XA_GetPtr();

        for( uLoopVar = 0; uLoopVar < XA_GetLen(); ++uLoopVar )
        {
          if( pszLineData[ uLoopVar ] != ' ' ) break;
        }
      }
      return uLoopVar;
    }

    // Escape to IDE command mode
    public void x_Escape()
    {
      // Turns IDE overtype off first, then sends the standard cancel command.
      x_SetOverStrike( false );

      // The empty variants are passed as COM pointers and released after Exec.
      IntPtr pvaIn = Marshal.GetIUnknownForObject( new Variant() );
      IntPtr pvaOut = Marshal.GetIUnknownForObject( new Variant() );
      Guid rGuidVSStd2K = VSConstants.VSStd2K;
      m_qCommandTarget.Exec( ref rGuidVSStd2K, (uint)VSConstants.VSStd2KCmdID.CANCEL, 0, pvaIn, pvaOut );
      Marshal.Release( pvaIn );
      Marshal.Release( pvaOut );
    }

    // Replace or overstrike in the IDE
    public void x_SetOverStrike( [MarshalAs(UnmanagedType.U1)] bool bOverStrike )
    {
      // Preference-change handling is off around the write, so this change does not reach the
      // handler; only the overtype field of the view preferences just read is changed.
      Hub.Get().DisableUserPreferencesChangedHandling();

      VIEWPREFERENCES[] view_preferences = { new VIEWPREFERENCES() };
      FRAMEPREFERENCES[] framework_preferences = { new FRAMEPREFERENCES() };

      // Update the new prefs without changing anything else
      if (ErrorHandler.Succeeded(Hub.Get().GetEditorServices().GetTextManager().GetUserPreferences(view_preferences, framework_preferences, null, null)))
      {
        view_preferences[0].fOvertype = (uint)(bOverStrike ? 1 : 0);                           // Change the pref

        Hub.Get().GetEditorServices().GetTextManager().SetUserPreferences(view_preferences, null, null, null);
      }

      Hub.Get().EnableUserPreferencesChangedHandling();
    }

    /// <summary>
    /// Sends the IDE's extend-selection-down command; UpdateCursorAndSel uses it to grow a line
    /// selection by one line.
    /// </summary>
    public void x_ShiftDown()
    {
      IntPtr pvaIn = Marshal.GetIUnknownForObject(new Variant());
      IntPtr pvaOut = Marshal.GetIUnknownForObject(new Variant());
      Guid rGuidVSStd2K = VSConstants.VSStd2K;
      m_qCommandTarget.Exec(ref rGuidVSStd2K, (uint)VSConstants.VSStd2KCmdID.DOWN_EXT, 0, pvaIn, pvaOut);
      Marshal.Release(pvaIn);
      Marshal.Release(pvaOut);
    }

    /// <summary>
    /// Sends the IDE's extend-selection-up command, the counterpart of x_ShiftDown.
    /// </summary>
    public void x_ShiftUp()
    {
      IntPtr pvaIn = Marshal.GetIUnknownForObject(new Variant());
      IntPtr pvaOut = Marshal.GetIUnknownForObject( new Variant() );
      Guid rGuidVSStd2K = VSConstants.VSStd2K;
      m_qCommandTarget.Exec(ref rGuidVSStd2K, (uint)VSConstants.VSStd2KCmdID.UP_EXT, 0, pvaIn, pvaOut);
      Marshal.Release( pvaIn );
      Marshal.Release( pvaOut );
    }

    [return: MarshalAs(UnmanagedType.U1)]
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

    public VI_TPos GetScreenLineBOL( garvetia.ViScreenLine scrline )
    {
        if (m_nInternalUndoGroups != 0) FlushEditActions();

        uint uFirstVisible;
        uint uListStart;
        if ( m_qView != null && m_qView.TextViewLines.Count > 0 )
        {
          uListStart = CalcFirstFullyVisibleLine( m_qView.TextViewLines );
            // Holds the index of the last fully visible line.
            uFirstVisible = CalcLastFullyVisibleLine( m_qView.TextViewLines );
            ITextViewLine qLine;

            switch( scrline )
            {
            case garvetia.ViScreenLine.VI_SL_TOP:
              qLine = m_qView.TextViewLines[ (int)( uListStart ) ];
              break;

            case garvetia.ViScreenLine.VI_SL_BOTTOM:
              qLine = m_qView.TextViewLines[ (int)( uFirstVisible ) ];
              break;

            default:
              // Half way between the first and last fully visible lines.
              qLine = m_qView.TextViewLines[ (int)( uListStart + ( uFirstVisible - uListStart ) / 2 ) ];
              break;
            }

            return Conversions.PosFromSnapshotPoint( qLine.Start );
        }
      return m_posCursor;
    }

    /// <summary>
    /// Counts the fully visible lines, but falls back to the viewport height divided by the line
    /// height when the two differ by more than 3. Example: a 600-pixel viewport with 20-pixel lines
    /// gives 30; 29 fully visible lines return 29, while 10 return 30. Returns 0 without a view or
    /// formatted lines.
    /// </summary>
    public uint GetNumScreenLines()
    {
      // Page size is not going to be fractional in practice
      int nPageSize = ( m_qView != null ) ? (int)(m_qView.ViewportHeight/m_qView.LineHeight) : 0;

      if( m_qView != null && m_qView.TextViewLines.Count > 0 )
      {
        // Count the fully visible lines, falling back to the page size if they differ too much
        uint uFirstLine = CalcFirstFullyVisibleLine( m_qView.TextViewLines );
        int nNumLines = (int)CalcLastFullyVisibleLine( m_qView.TextViewLines ) - (int)( uFirstLine ) + 1;

          nNumLines = ( Math.Abs( nNumLines - nPageSize ) <= 3 ) ? nNumLines : nPageSize;
        return (uint)nNumLines;
      }
      return 0;
    }

    public void SetToScreenLine( VI_TPos pos, garvetia.ViScreenLine scrline )
    {
        if (m_nInternalUndoGroups != 0) FlushEditActions();

        if (m_qView != null)
        {
          // Scrolls so that the line holding pos sits at the top or the bottom, or, for the middle
          // case, with its top half a viewport height below the top.
          VirtualSnapshotPoint qVirtSnap = Conversions.VirtualSnapshotPointFromPos( m_qView.TextSnapshot, pos );
          SnapshotPoint qSnapPnt = qVirtSnap.Position;
          switch( scrline )
          {
            case garvetia.ViScreenLine.VI_SL_TOP:
              {
                m_qView.DisplayTextLineContainingBufferPosition( qSnapPnt, 0, ViewRelativePosition.Top );
              }
              break;

            case garvetia.ViScreenLine.VI_SL_BOTTOM:
              {
                m_qView.DisplayTextLineContainingBufferPosition( qSnapPnt, 0, ViewRelativePosition.Bottom );
              }
              break;

            default: // VI_SL_MIDDLE
              {
                m_qView.DisplayTextLineContainingBufferPosition( qSnapPnt, m_qView.ViewportHeight/2.0, ViewRelativePosition.Top );
              }
              break;
          }
        }
    }

    public void ScrollDown( uint nl )
    {
      if( m_qView != null )
      {
        // Moves only the viewport; the stored cursor is not changed.
        m_qView.ViewScroller.ScrollViewportVerticallyByLines( ScrollDirection.Down, (int)nl );
      }
    }

    public void ScrollUp( uint nl )
    {
      if( m_qView != null )
      {
        m_qView.ViewScroller.ScrollViewportVerticallyByLines( ScrollDirection.Up, (int)nl );
      }
    }

    public void ScrollPageDown()
    {
      if( m_qView != null )
      {
        m_qView.ViewScroller.ScrollViewportVerticallyByPage( ScrollDirection.Down );
      }
    }

    public void ScrollPageUp()
    {
      if( m_qView != null )
      {
        m_qView.ViewScroller.ScrollViewportVerticallyByPage( ScrollDirection.Up );
      }
    }

    // Returns the position closest to pos that lies on a fully visible screen line
    public VI_TPos GetClosestOnScreen( VI_TPos pos, uint desired_visual_col )
    {
        // Leaves pos alone when it already lies on a fully visible line. A position on a partly
        // visible line, or off screen, moves to the top or bottom fully visible line depending on
        // which side it lies, at desired_visual_col within that line.
        if (m_nInternalUndoGroups != 0) FlushEditActions();

        uint uNumLines;
          uint uTopScreenLine;
          uint uLineNum = uint.MaxValue;
          ITextViewLine qViewLine;
          SnapshotPoint qSnapPoint;

        if (m_qView != null)
        {

          VirtualSnapshotPoint qVirtSnap = Conversions.VirtualSnapshotPointFromPos( m_qView.TextSnapshot, pos );

          uTopScreenLine = CalcFirstFullyVisibleLine( m_qView.TextViewLines );
          // Holds the index of the last fully visible line, not a count.
          uNumLines = CalcLastFullyVisibleLine( m_qView.TextViewLines );
          uLineNum = uint.MaxValue;

          qSnapPoint = qVirtSnap.Position;
          if( m_qView.TextViewLines.ContainsBufferPosition( qSnapPoint ) )
          {
            SnapshotPoint osp = qVirtSnap.Position;
            uint uScreenLineNum = (uint)m_qView.TextViewLines.GetIndexOfTextLine( m_qView.TextViewLines.GetTextViewLineContainingBufferPosition( osp ) );

            // A position already on a fully visible line is left as it is
            if( uScreenLineNum < uTopScreenLine ) uLineNum = uTopScreenLine;
            else if( uScreenLineNum > uNumLines ) uLineNum = uNumLines;
          }
          else
          {
            // Position is off-screen, clamp it to the top or bottom of the screen
            SnapshotSpan rss = m_qView.TextViewLines.FormattedSpan;

            try
            {
              // The point is translated to the formatted span's snapshot before comparing; a
              // failure is reported and pos is returned unchanged.
              SnapshotPoint tsp = qVirtSnap.Position.TranslateTo( rss.Snapshot, PointTrackingMode.Positive );
              SnapshotPoint qSpanStart = rss.Start;
              if( tsp < qSpanStart )
              {
                uLineNum = uTopScreenLine;
              }
              else
              {
                SnapshotPoint qSpanEnd = rss.End;
                if( tsp > qSpanEnd )
                  uLineNum = uNumLines;
              }
            }
            catch( Exception _qE )
            {
              ExceptionHandling.HandleException( _qE );
            }
          }

          if( uLineNum != uint.MaxValue )
          {
            qViewLine = m_qView.TextViewLines[ (int)uLineNum ];

            // For now, saturate horizontal placement
            int desiredViewLineOffs = (int)desired_visual_col;
            // Offsets at or past the line length go to its last character, or to 0 for a line of
            // length 1 or less.
            if( (int)desired_visual_col >= qViewLine.Length )
            {
              uint len = (uint)qViewLine.Length;
              desiredViewLineOffs = ( 1 < len ) ? qViewLine.Length - 1 : 0;
            }
            return Conversions.PosFromSnapshotPoint( qViewLine.Start + desiredViewLineOffs );
          }
        }

      return pos;
    }

    // Actual rendered down/up.
    public VI_TPos GetPosRenderDown( VI_TPos pos, uint nl, [MarshalAs(UnmanagedType.U1)] bool use_desired_visual_col, uint desired_visual_col )
    {
        // Moves by rendered view lines, so a wrapped line is stepped through segment by segment.
        // pos is first converted from visual to buffer coordinates. A single step from a formatted
        // line with another formatted line below lands on that next view line, and the result is
        // converted back to visual coordinates.
        if (m_nInternalUndoGroups != 0) FlushEditActions();

        ITextViewLineCollection qLCol;
        int nIdxCaret, nSaturatedIdx;
        SnapshotPoint qSnap;
        ITextSnapshotLine qSnapLine;
        int nOffset, nInclusiveOffset;
        ITextViewLine qTargetLine;

        if (m_qView == null) return pos;

        qLCol = m_qView.TextViewLines;
        VI_TPos ap;

          VI_TPos realPos = CalcNearestPhysicalPosition( pos );
          VirtualSnapshotPoint qVVSSP;
          SnapshotSpan vss = qLCol.FormattedSpan;
          qVVSSP = Conversions.VirtualSnapshotPointFromPos( vss.Snapshot, realPos );
          qSnap = qVVSSP.Position;
        if( m_qView.TextViewLines.ContainsBufferPosition( qSnap ) )
        {
            ITextViewLine qCaretLine = qLCol.GetTextViewLineContainingBufferPosition( qSnap );
            SnapshotPoint qViewLineStart = qCaretLine.Start;
            nOffset = qSnap - qViewLineStart;
          nIdxCaret = qLCol.GetIndexOfTextLine( qCaretLine );

          if( ( nIdxCaret + 1 < qLCol.Count ) && ( nl == 1 ) )
          {
            qTargetLine = qLCol[ nIdxCaret + 1 ];

            if( use_desired_visual_col )
            {
              // Column choice: uint.MaxValue goes to the line's last character, a desired column
              // past the line keeps the current offset, and anything else uses the desired column;
              // the result is clamped to the line, with 0 for an empty one.
              nOffset = ( desired_visual_col == uint.MaxValue ) ? qTargetLine.Length - 1 : ( ( desired_visual_col >= (uint)qTargetLine.Length ) ? nOffset : (int)desired_visual_col );
            }

            nInclusiveOffset = Math.Max( Math.Min( qTargetLine.Length - 1, nOffset ), 0 );
            ap = Conversions.PosFromSnapshotPoint( qTargetLine.Start + nInclusiveOffset );
            return CalcVisualPosition( ap );
          }
        }

        // If the caret view position wasn't onscreen, or we moved downwards past the end of the current view line,
        // fall back on plain physical line movement.
        pos.line += nl;
        // The fallback adds nl visual lines, saturating at the last one, and clamps the column to
        // the line's last character.
        nSaturatedIdx = Math.Min( (int)( pos.line ), m_qView.VisualSnapshot.LineCount - 1 );
          pos.line = (uint)nSaturatedIdx;
          qSnapLine = m_qView.VisualSnapshot.GetLineFromLineNumber( nSaturatedIdx );
        if( (int)pos.col >= qSnapLine.Length ) pos.col = (uint)( qSnapLine.Length - 1 );
        return pos;
    }

    // Actual rendered down/up
    public VI_TPos GetPosRenderUp( VI_TPos pos, uint nl, [MarshalAs(UnmanagedType.U1)] bool use_desired_visual_col, uint desired_visual_col )
    {
        if (m_nInternalUndoGroups != 0) FlushEditActions();

        ITextViewLine qTargetLine;
        int nOffset;
        ITextViewLineCollection qLCol;
        uint uNL, uNewLineIdx;
        ITextSnapshotLine qSnapLine;
        int nOffset2;

        if (m_qView == null) return pos;

        qLCol = m_qView.TextViewLines;
        VI_TPos ap;

        SnapshotPoint qCSP;

          VI_TPos realPos = CalcNearestPhysicalPosition( pos );
          VirtualSnapshotPoint qVss;
          SnapshotSpan vss = qLCol.FormattedSpan;
          qVss = Conversions.VirtualSnapshotPointFromPos( vss.Snapshot, realPos );
          qCSP = qVss.Position;
        if( m_qView.TextViewLines.ContainsBufferPosition( qCSP ) )
        {
            ITextViewLine qCaretLine = qLCol.GetTextViewLineContainingBufferPosition( qCSP );
            SnapshotPoint qViewLineStart = qCaretLine.Start;
            nOffset2 = qCSP - qViewLineStart;
          int nIdx = qLCol.GetIndexOfTextLine( qCaretLine );

          if( ( nIdx > 0 ) && ( nl == 1 ) )
          {
            qTargetLine = qLCol[ nIdx - 1 ];

            if( use_desired_visual_col )
            {
              nOffset2 = ( desired_visual_col == uint.MaxValue ) ? qTargetLine.Length - 1 : ( ( desired_visual_col >= (uint)qTargetLine.Length ) ? nOffset2 : (int)desired_visual_col );
            }

            nOffset = Math.Max( Math.Min( qTargetLine.Length - 1, nOffset2 ), 0 );
            ap = Conversions.PosFromSnapshotPoint( qTargetLine.Start + nOffset );
            return CalcVisualPosition( ap );
          }
        }

        //
        // If the caret view position wasn't onscreen, or we moved upwards past the start of the current view line, fall
        // back on plain physical line movement.
        uNL = pos.line;
        uNewLineIdx = ( nl >= uNL ) ? 0 : ( uNL - nl );
        pos.line = uNewLineIdx;
        qSnapLine = m_qView.VisualSnapshot.GetLineFromLineNumber( (int)uNewLineIdx );
        if( (int)pos.col >= qSnapLine.Length ) pos.col = (uint)( qSnapLine.Length - 1 );
        return pos;
    }

    // Actual rendered sbol.
    public VI_TPos GetPosRenderSBOL( VI_TPos pos )
    {
        // Finds the first non-whitespace character in the view line holding pos, so on a wrapped
        // line only that segment is scanned. An all-whitespace segment gives its end, and pos is
        // returned unchanged when it is not on a formatted line.
        if (m_nInternalUndoGroups != 0) FlushEditActions();

        int nLeadIdx;
        string strLine;
        ITextViewLine qTarget;
        ITextViewLineCollection qLCol;

        if (m_qView == null) return pos;

        qLCol = m_qView.TextViewLines;
        VI_TPos ap;

        SnapshotPoint qSpline;

          VI_TPos realPos = CalcNearestPhysicalPosition( pos );
          VirtualSnapshotPoint vbs;
          SnapshotSpan js = qLCol.FormattedSpan;
          vbs = Conversions.VirtualSnapshotPointFromPos( js.Snapshot, realPos );
          qSpline = vbs.Position;
        if( m_qView.TextViewLines.ContainsBufferPosition( qSpline ) )
        {
          qTarget = qLCol.GetTextViewLineContainingBufferPosition( qSpline );
          SnapshotPoint qStart;
          SnapshotPoint qEnd;
            qEnd = qTarget.End;
            qStart = qTarget.Start;
          SnapshotSpan qTargetSpan = new SnapshotSpan( qStart, qEnd );
          strLine = qTargetSpan.GetText();
          nLeadIdx = 0;
          if( 0 < strLine.Length )
          {
            while( char.IsWhiteSpace( strLine, nLeadIdx ) )
            {
              ++nLeadIdx;
              if( nLeadIdx >= strLine.Length ) break;
            }
          }

            ap = Conversions.PosFromSnapshotPoint( qTarget.Start + nLeadIdx );
          return CalcVisualPosition( ap );
        }
      return pos;
    }

    // Actual rendered hbol.
    public VI_TPos GetPosRenderHBOL( VI_TPos pos )
    {
        // Start of the rendered view line holding pos, the start of its wrapped segment, converted
        // back to visual coordinates.
        if (m_nInternalUndoGroups != 0) FlushEditActions();

        SnapshotPoint qCaretSP;
        ITextViewLineCollection qLCol;

        if (m_qView == null) return pos;

        qLCol = m_qView.TextViewLines;
        VI_TPos ap;

          VI_TPos realPos = CalcNearestPhysicalPosition( pos );
          VirtualSnapshotPoint qVVSSP;
          SnapshotSpan vss = qLCol.FormattedSpan;
          qVVSSP = Conversions.VirtualSnapshotPointFromPos( vss.Snapshot, realPos );
          qCaretSP = qVVSSP.Position;
        if( m_qView.TextViewLines.ContainsBufferPosition( qCaretSP ) )
        {
          SnapshotPoint qStart;
          qStart = qLCol.GetTextViewLineContainingBufferPosition( qCaretSP ).Start;
            ap = Conversions.PosFromSnapshotPoint( qStart );
          return CalcVisualPosition( ap );
        }
      return pos;
    }

    // Actual rendered EOL.
    public VI_TPos GetPosRenderEOL( VI_TPos pos )
    {
        // Last character of the rendered view line, or its end when the segment is empty,
        // converted back to visual coordinates.
        if (m_nInternalUndoGroups != 0) FlushEditActions();

        SnapshotPoint qSnPos,
                         qTargetSP;
        ITextViewLine qTarget;
        ITextViewLineCollection qLCol;

        if (m_qView == null) return pos;

        qLCol = m_qView.TextViewLines;
        VI_TPos ap;

          VI_TPos realPos = CalcNearestPhysicalPosition( pos );
          VirtualSnapshotPoint qPlainPoint;
          SnapshotSpan vss = qLCol.FormattedSpan;
          qPlainPoint = Conversions.VirtualSnapshotPointFromPos( vss.Snapshot, realPos );
          qTargetSP = qPlainPoint.Position;
        if( m_qView.TextViewLines.ContainsBufferPosition( qTargetSP ) )
        {
          qTarget = qLCol.GetTextViewLineContainingBufferPosition( qTargetSP );
          qSnPos = new SnapshotPoint();
        {
            if (qTarget.Length == 0)
              qSnPos = qTarget.End;
            else qSnPos = qTarget.End-1;
        }
            ap = Conversions.PosFromSnapshotPoint( qSnPos );
          return CalcVisualPosition( ap );
        }
      return pos;
    }
    // End of helper handler functions

    // Accessor to obtain the per-view memory of the vi core
    public unsafe garvetia.ViPerViewMemory* GetViPerViewMemory()
    {
      return m_pViPerViewMemory;
    }

    public unsafe garvetia.ViOptions* GetViOptions()
    {
      return m_pLocalViOptions;
    }

    //
    // BufAccess-level forwarding routines to the Listener
    //

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool GetLocalMark( sbyte ch, VI_TPos* plp )
    {
      return m_qListener.GetLocalMark( ch, plp );
    }

    public void SetLocalMark( sbyte ch, VI_TPos lp )
    {
      m_qListener.SetLocalMark( ch, lp );
      // The IDE bookmark is toggled only when the hub allows bookmarks and only for marks 'a' to
      // 'z'.
      if( Hub.Get().IsVSBookmarksPossible() && 97 <= ch && ch <= 122 )
      {
        // the a-z marks are also handled by VS' bookmarks
        SetVSMark( lp );
      }
    }

    public void RemoveLocalMark( sbyte ch )
    {
      m_qListener.RemoveLocalMark( ch );
    }

    // Mark banks
    public unsafe void RegisterMarkBank(garvetia.MarkBank* pmb)
    {
      // Ignored while no listener is attached.
      if (m_qListener != null) m_qListener.RegisterMarkBank(pmb);
    }

    public unsafe void UnregisterMarkBank(garvetia.MarkBank* pmb)
    {
      if (m_qListener != null) m_qListener.UnregisterMarkBank(pmb);
    }

    public unsafe VI_TPos CreateFold(VI_TRange* pRng)
    {
      // Selects the range in the view and hides it with the IDE's hide-selection command.
      SnapshotSpan qSelSpan = Conversions.SpanFromRange(m_qView.TextSnapshot, pRng);
      m_qView.Selection.Select(qSelSpan, false);
      try
      {
        Hub.Get().ExecuteDTECommand("Edit.HideSelection");
        m_bSomethingDone = true;
        m_bLastWasUndo = false;
        // Counted as an external change, so the next undo group starts with a marker unit.
        m_had_external_op = true;
      }
      catch( Exception _qE )
      {
        ExceptionHandling.HandleException( _qE );
      }
      // The IDE moved the caret and selection, so state is reread, and the cursor returned comes
      // from that reread.
      GrabState();
      return m_posCursor;
    }

    public VI_TPos RemoveFold( VI_TPos pos )
    {
        // The cursor is pushed to the IDE first, since the stop-hiding command acts at the caret.
        if( !( pos == m_posCursor ) )
        {
          m_posCursor = pos;
          UpdateCursorAndSel();
        }
        
        String strCommand = "Edit.StopHidingCurrent";
        Hub.Get().ExecuteDTECommand(strCommand, false);

        GrabState();
        m_bSomethingDone = true;
        m_had_external_op = true;

        return m_posCursor;
    }

    public VI_TPos OpenFold( VI_TPos pos )
    {
      // Delegates to ToggleFold, so it flips the outlining state at pos whatever that state is;
      // CloseFold and ToggleFoldRecursive do the same.
      ToggleFold( pos );
      m_bSomethingDone = true;
      return m_posCursor;
    }

    public VI_TPos CloseFold( VI_TPos pos )
    {
      ToggleFold( pos );
      m_bSomethingDone = true;
      return m_posCursor;
    }

    public VI_TPos ToggleFold( VI_TPos pos )
    {
        // Move the cursor in place first
        if (!( pos == m_posCursor ))
        {
          // The IDE command acts at the caret, so the cursor is pushed there first unless it is
          // already there.
          m_posCursor = pos;
          UpdateCursorAndSel();
        }
        
        String strCommand = "Edit.ToggleOutliningExpansion";
        Hub.Get().ExecuteDTECommand(strCommand, false);

        GrabState();
        m_bSomethingDone = true;
        return m_posCursor;
    }

    public VI_TPos ToggleFoldRecursive( VI_TPos pos )
    {
      ToggleFold( pos );
      m_bSomethingDone = true;
      return m_posCursor;
    }

    public VI_TPos CloseAllFolds()
    {
        // Collapses to definitions, then rereads the caret and selection, which the command may
        // have moved.
        String strCommand = "Edit.CollapseToDefinitions";
        Hub.Get().ExecuteDTECommand(strCommand, false);

        GrabState();
        m_bSomethingDone = true;
        return m_posCursor;
    }

    public VI_TPos OpenAllFolds()
    {
        // Runs the IDE's toggle-all-outlining command, so the result depends on the current
        // outlining state.
        String strCommand = "Edit.ToggleAllOutlining";
        Hub.Get().ExecuteDTECommand(strCommand, false);

        GrabState();
        m_bSomethingDone = true;
        return m_posCursor;
    }

    // Window management, forwarded to the IDE's split window commands

    public void WindowSplit()
    {
      VSS_TSplitStatus splitStatus = Hub.Get().QuerySplitStatus(m_qViewAdapter);

      // Splits only when the window is not already split, because Window.Split toggles the split.
      if (!splitStatus.bSplit)
      {
        String strCommand = "Window.Split";
        Hub.Get().ExecuteDTECommand(strCommand, false);
      }
    }

    public void WindowNext()
    {
      VSS_TSplitStatus sss = Hub.Get().QuerySplitStatus( m_qViewAdapter );
      // Moves focus to the other pane of a split window and does nothing without a split; WindowUp
      // and WindowDown do the same.
      if( sss.bSplit == true )
      {
        sss.pOtherView.SendExplicitFocus();
      }
    }

    public void WindowUp()
    {
      WindowNext();
    }

    public void WindowDown()
    {
      WindowNext();
    }

    public void WindowClose()
    {
      VSS_TSplitStatus splitStatus = Hub.Get().QuerySplitStatus(m_qViewAdapter);

      // In a split window Window.Split removes the split; otherwise the file is closed.
      if (splitStatus.bSplit)
      {
        String strCommand = "Window.Split";
        Hub.Get().ExecuteDTECommand(strCommand, false);
      }
      else
      {
        String strCommand = "File.Close";
        Hub.Get().ExecuteDTECommand(strCommand, false);
      }
    }
    // End of window management

    // Are we currently within an IDE line split?
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsSplittingLine()
    {
      return m_splitting_line;
    }

    public void GainedAttention()
    {
      // Re-evaluates search highlights only when a view adapter and text lines are available.
      if( m_qViewAdapter != null && m_qLines != null ) ReevalHLSearch();
    }

    public void LostAttention()
    {
      // Closes every internal level, then every outer group, each by its own captured count, so no
      // undo group stays open while the view is inactive; counts at or below zero are reset to 0.
      int nLoopVar = m_nInternalUndoGroups;
      if( 0 < nLoopVar )
      {
        do InternalEndUndoGroup();
        while( 0 != --nLoopVar );
      }
      else m_nInternalUndoGroups = 0;

      nLoopVar = m_nUndoGroups;
      if( 0 < nLoopVar )
      {
        do EndUndoGroup();
        while( 0 != --nLoopVar );
      }
      else m_nUndoGroups = 0;
    }


    // Begin the update of a batch of HL search changes
    public void InitBatchedHLSearchUpdate()
    {
      // Starts with an inverted range, from the last line down to 0, which NotifyChange widens
      // with each change; calling again while batching keeps the range gathered so far.
      if( !m_HLSearch_batched_update )
      {
        m_HLSearch_upd_from = GetNumLines() - 1;
        m_HLSearch_upd_to = 0;
        m_HLSearch_batched_update = true;
      }
    }

    // End a batch of HL search changes
    public void ApplyBatchedHLSearchUpdate()
    {
      // Clamps the range to the buffer. If it is non-empty, it marks from one line above its start
      // through the end of its last line for rescanning and refreshes the screen. The batch flag
      // is cleared even when highlighting is off.
      if( m_HLSearch_batched_update )
      {
        if( m_has_HLSearch && m_highlighting )
        {
          if( m_HLSearch_upd_from > GetNumLines() - 1 ) m_HLSearch_upd_from = GetNumLines() - 1;
          if( m_HLSearch_upd_to > GetNumLines() - 1 ) m_HLSearch_upd_to = GetNumLines() - 1;

          uint uRevalFromLine = m_HLSearch_upd_from;
          uint uRevalToLine = m_HLSearch_upd_to;
          if( uRevalToLine >= uRevalFromLine )
          {
            uint uNumChars;

            VI_TPos posBeg = new VI_TPos();
              posBeg.line = uRevalFromLine;
              posBeg.col = 0;

            if( uRevalFromLine != 0 ) --m_HLSearch_upd_from;

            VI_TPos posBegX = new VI_TPos();
              posBegX.line = m_HLSearch_upd_from;
              posBegX.col = 0;

            // The end column is the last line's length, so that line is fully covered.
            uNumChars = X_GetLineLength( uRevalToLine );

            VI_TPos posEnd = new VI_TPos();
              posEnd.line = m_HLSearch_upd_to;
              posEnd.col = uNumChars;

            InternalHighlightSearch( posBegX, posEnd );

            IHLS_Refresh();
          }
        }
        m_HLSearch_batched_update = false;
      }
    }


    // Auxiliary internal functions. Utilities.
    //
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsReadOnly()
    {
      // Tests the buffer's state flags against the READ_ONLY mask; a failed query counts as
      // writable.
      uint uFlags = 0;
      if( ErrorHandler.Succeeded( m_qLines.GetStateFlags( out uFlags ) ) )
      {
        const int READ_ONLY = 3; // read-only state flags
        if( ( uFlags & READ_ONLY ) != 0 ) return true;
      }
      return false;
    }

    public void IHLS_Refresh()
    {
      if( m_nUndoGroups == 0 && m_nInternalUndoGroups == 0 && m_ihls_active )
      {
        uint uHiMrk, uLoMrk, N, uMarkChngSteps;

        // Determine the scope of the refresh, pulling in entire lines
        VI_TPos posHLSBeg = GetScreenLineBOL( garvetia.ViScreenLine.VI_SL_TOP );
        VI_TPos posHLSEnd = GetScreenLineBOL( garvetia.ViScreenLine.VI_SL_BOTTOM );
        posHLSEnd = GetPosVisualEOL( posHLSEnd.line );

        uLoMrk = posHLSBeg.line;
        if( uLoMrk > 0 )
        {
          posHLSBeg = new VI_TPos() { line = uLoMrk - 1, col = 0 };
        }

        // Forward bias the refresh to some lines down as well
        uMarkChngSteps = 2;
        N = posHLSEnd.line;
        if( N < GetNumLines() - 1 )
        {
          do
          {
            --uMarkChngSteps;
            N = GetPosCursorDown( N, 0 ).line;
          }
          while( N != GetNumLines() - 1 && uMarkChngSteps != 0 );
          posHLSEnd = GetPosVisualEOL( N );
        }
        uHiMrk = posHLSEnd.line;
        uLoMrk = posHLSBeg.line;
        // Lines that a single region already marks done are skipped.
        if( !IHLS_IsFullyInState( (int)uLoMrk, (int)uHiMrk, IHLSRegionState.IHLS_DONE ) )
        {
          // Rescan and remember the areas we updated
          LowLevelRescanHLS( posHLSBeg, posHLSEnd );
          // Marked done only after the rescan, so the next refresh over these lines does nothing
          // until a change marks them pending again.
          IHLS_Mark( (int)uLoMrk, (int)uHiMrk, IHLSRegionState.IHLS_DONE );
        }
      }
    }


    //
    // Line access caching - Speedup for accesses to the text lines
    //
    private uint X_GetLineLength( uint line )
    {
      uint uLength;
      int nLength = 0;
      // Asks the text lines each time, without the cache; 0 when the text lines are unavailable or
      // the call fails.
      if( RequireTextLines() && 0 == m_qLines.GetLengthOfLine( (int)line, out nLength ) ) uLength = (uint)nLength;
      else uLength = 0;

      return uLength;
    }

    private uint X_GetLineHeightInPixels()
    {
        // Fixed fallback height used when there is no view.
        int nLineHeight = 0x0f;
        IWpfTextView w = m_qView;
      if( w != null) nLineHeight = (int)( (uint)w.LineHeight );

      return (uint)nLineHeight;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    private bool XA_Beg( uint line )
    {
      // Caches one line's data. A line already held is reused; otherwise the previous one is
      // released and the new one fetched. Returns whether a line is held, and XA_GetPtr and
      // XA_GetLen must only be used after it returns true. Held data must be released with XA_End
      // before the buffer changes, which the edit methods and NotifyChange do.
      if( RequireTextLines() )
      {
        if( !m_X_bLineAccess || m_X_uLine != line )
        {
          XA_End();
          if( 0 == m_qLines.GetLineData( (int)line, m_X_LineData, null ) )
          {
            m_X_uLine = line;
            m_X_bLineAccess = true;
          }
        }
      }
      return m_X_bLineAccess;
    }

    private void XA_End()
    {
      // Does nothing when no line is held.
      if( m_X_bLineAccess && RequireTextLines() )
      {
        m_qLines.ReleaseLineData( m_X_LineData );
        m_X_bLineAccess = false;
        m_X_uLine = 0;
      }
    }

    /// <summary>
    /// Valid only after XA_Beg returned true.
    /// </summary>
    private uint XA_GetLen()
    {
      return (uint)m_X_LineData[ 0 ].iLength;
    }

    private unsafe char* XA_GetPtr()
    {
      return (char*)m_X_LineData[ 0 ].pszText.ToPointer();
    }
    //
    // End of line access caching
    //

    // Calculates the 'visual' column position, expanding tabs to tab stops.
    // Positions beyond the end of the line count one column each.
    private unsafe uint CalcVisualCol( VI_TPos pos )
    {
      // Walks the line up to pos.col, expanding each tab to the next multiple of the tab size.
      // Example with tab size 4 on "a\tb": column 3 gives 1, then 4 for the tab, then 5. Columns
      // past the end add one each, so column 5 on that line gives 5 + 2 = 7; on an empty line the
      // column itself is returned. A line that cannot be read gives 0.
      uint Col = 0;
      if (XA_Beg(pos.line))
      {
        uint ColDecl = 0;
        if ( ColDecl < XA_GetLen() )
        {
          while( ColDecl < pos.col )
          {
            if( ( (ushort*)XA_GetPtr() )[ ColDecl ] == '\t' )
            {
              uint uTabSize = m_uTabSize;
              Col = ( ( uTabSize + Col ) / uTabSize ) * uTabSize;
            }
            else ++Col;
            ++ColDecl;
            if (ColDecl >= XA_GetLen()) break;
          }
        }
        uint cDecl = pos.col;
        if( ColDecl < cDecl )
        {
          Col = cDecl - ColDecl + Col;
        }
      }

        return Col;
    }

    // Similar to CalcVisualCol but the other way round: physical column for a visual column
    private unsafe uint CalcPhysCol( uint uLine, uint uReqVisualCol, [MarshalAs( UnmanagedType.U1 )] bool bAllowVirtual )
    {
      // Walks characters while the next one still fits: a character adds 1 visual column, a tab up
      // to the next tab stop, and a character that would cross uReqVisualCol stops the walk, so a
      // visual column inside a tab returns the tab's index. Example with tab size 4 on "a\tb":
      // visual 4 gives 2 and visual 2 gives 1. Without bAllowVirtual the result stops at the line
      // length; with it, columns past the end add one each, so "ab" at visual 5 gives 5.
      XA_Beg( uLine );
      uint uCol = 0;
      uint uVisualCol = 0;

      if( uVisualCol < XA_GetLen() )
      {
        uint uColDecl;
        while( uVisualCol < uReqVisualCol )
        {
          if( ( (ushort*)XA_GetPtr() )[ uCol ] != '\t' ) uColDecl = 1;
          else
          {
            uint uTabSize = m_uTabSize;
            uColDecl = ( uVisualCol + uTabSize ) / uTabSize * uTabSize - uVisualCol;
          }
          if( uVisualCol + uColDecl > uReqVisualCol ) break;

          uVisualCol += uColDecl;
          ++uCol;
          if (uCol >= (uint)XA_GetLen()) break;
        }
      }

      if( bAllowVirtual && uCol == (uint)XA_GetLen() && uVisualCol < uReqVisualCol )
      {
        uCol = uReqVisualCol - uVisualCol + uCol;
      }

      return uCol;
    }

    // - do not allow rollover at EOL
    // - allowVirtual option is FALSE by default
    private uint CalcPhysCol( uint uLine, uint uReqVisualCol )
    {
      // No virtual columns: a visual column past the end gives the line length.
      return CalcPhysCol( uLine, uReqVisualCol, false );
    }

    // Returns true if a visual position beyond the actual end of line is requested
    [return: MarshalAs(UnmanagedType.U1)]
    bool IsVisualColBeyondEOL( uint uVisualColumn, uint uCurLine )
    {
      // True when the visual column lies past the line's tab-expanded end.
      VI_TPos posEOL = GetPosEOL( uCurLine );
      return CalcVisualCol( posEOL ) < uVisualColumn;
    }

    // Index of the first fully visible line, or of the first visible line if none is fully visible
    private uint CalcFirstFullyVisibleLine( ITextViewLineCollection lines )
    {
      // Index, within the formatted lines, of the first fully visible line; falls back to the
      // first visible line when none is fully visible.
      for( int nIdx = 0; nIdx < lines.Count; ++nIdx )
      {
        if( lines[ nIdx ].VisibilityState == VisibilityState.FullyVisible ) return (uint)nIdx;
      }
      return (uint)lines.IndexOf( lines.FirstVisibleLine );
    }

    // Index of the last fully visible line, or of the last visible line if none is fully visible
    private uint CalcLastFullyVisibleLine( ITextViewLineCollection lines )
    {
      // Index of the last fully visible line; falls back to the last visible line when none is
      // fully visible.
      for( int nIdx = lines.Count - 1; nIdx >= 0; --nIdx )
      {
        if( lines[ nIdx ].VisibilityState == VisibilityState.FullyVisible ) return (uint)nIdx;
      }
      return (uint)lines.IndexOf( lines.LastVisibleLine );
    }

    private ITextBuffer GetEditBuffer()
    {
      if( m_qView == null ) return null;
      // The view model's edit buffer, which receives direct edits and batched sessions.
      return m_qView.TextViewModel.EditBuffer;
    }

    private ITextBuffer GetVisualBuffer()
    {
      if( m_qView == null ) return null;
      return m_qView.TextViewModel.VisualBuffer;
    }

    private void GrabCursorPos()
    {
      // Reads the caret from the view adapter; without an adapter the cursor becomes (0,0).
      int nLine = 0, nIdx = 0;
      IVsTextView v = m_qViewAdapter;
      if( v != null )
      {
        v.GetCaretPos( out nLine, out nIdx );
      }

      VI_TPos pos = new VI_TPos();
        pos.line = (uint)nLine;
        pos.col = (uint)nIdx;
      m_posCursor = pos;
    }

    private unsafe void BuildIndentString()
    {
      // Frees the previous string first. Without tab insertion the string is indent-size spaces;
      // with it, as many tabs as fit followed by the remaining spaces. Example: indent size 6 with
      // tab size 4 gives one tab and two spaces. The buffer holds two bytes per character plus a
      // terminator.
      if( m_pszIndentString != null ) Marshal.FreeCoTaskMem( new IntPtr( m_pszIndentString ) );

      if( !m_bInsertTabs )
      {
        ulong uu = ( ( m_uIndentSize + 1 ) <= 0x7fffffff ) ? ( (ulong)( m_uIndentSize + 1 ) << 1 ) : ulong.MaxValue;
        m_pszIndentString = (char*)Marshal.AllocCoTaskMem( (int)uu ); // +1 for the null terminator

          uint uLoopVar;
        for( uLoopVar = 0; uLoopVar < m_uIndentSize; ++uLoopVar )
        {
          ( (ushort*)m_pszIndentString )[ uLoopVar ] = ' ';
        }

        ( (ushort*)m_pszIndentString )[ m_uIndentSize ] = '\0';
      }
      else
      {
        uint uTabSize = m_uTabSize;
        uint uTabsNeeded = m_uIndentSize / uTabSize;
        uint uRemainder = m_uIndentSize - uTabSize * uTabsNeeded;
        uint nCharsWillBeInBuffer = uTabsNeeded + uRemainder;

        ulong uu = ( ( nCharsWillBeInBuffer + 1 ) <= 0x7fffffff ) ? ( (ulong)( nCharsWillBeInBuffer + 1 ) << 1 ) : ulong.MaxValue;
        m_pszIndentString = (char*)Marshal.AllocCoTaskMem( (int)uu );

        uint uLoopVar;
        for( uLoopVar = 0; uLoopVar < uTabsNeeded; uLoopVar++ )
        {
          ( (ushort*)m_pszIndentString )[ uLoopVar ] = '\t';
        }
        if( uRemainder > 0 )
        {
          ushort* ptr = (ushort*)m_pszIndentString + uTabsNeeded;
          for( uLoopVar = uRemainder; uLoopVar > 0; --uLoopVar )
          {
            *ptr = ' ';
            ++ptr;
          }
        }

        *( (ushort*)m_pszIndentString + nCharsWillBeInBuffer ) = '\0';
      }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    private bool RequireTextLines()
    {
      // Fetches the text lines from the view adapter on first need and keeps them until
      // FullCleanUp; returns whether they are available.
      if( m_qLines == null )
      {
        IVsTextView v = m_qViewAdapter;
        if( v != null )
        {
          v.GetBuffer( out m_qLines );
        }
      }

      return m_qLines != null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    private bool RequireUndoManager()
    {
      // The undo manager comes from the text lines and is kept once fetched; when the text lines
      // are unavailable the cached manager is dropped.
      RequireTextLines();

      IVsTextLines v = m_qLines;
      if( v != null )
      {
        if( m_srpUndoManager == null ) v.GetUndoManager( out m_srpUndoManager );
      }
      else m_srpUndoManager = null;

      return m_srpUndoManager != null;
    }

    private unsafe uint vi_ut_Indent( uint uLine )
    {
      // Do the indentation
      char* pszIndentStr = m_pszIndentString;
      {
          VI_TPos posIns = new VI_TPos();
        {
          posIns.line = uLine; posIns.col = 0;
        }
          InsertString(posIns, pszIndentStr);
      }

      // Return number of columns we indented by
      char* pszEnd = pszIndentStr;
      if( *pszIndentStr != '\0' )
      {
        do ++pszEnd;
            while( *pszEnd != '\0' );
      }
      return (uint)( pszEnd - pszIndentStr );
    }

    private uint vi_ut_Unindent( uint uLine )
    {
      // Same deletion rule as Unindent, but it returns only the characters deleted, without adding
      // the remainder for lines that end up empty.
      uint uIndentSize = m_uIndentSize, uTabSize = m_uTabSize, uUnindented = 0;
      if( uIndentSize != 0 )
      {
        char ch;
        while( X_GetLineLength( uLine ) != 0 )
        {
            VI_TPos posBOL = new VI_TPos() { line = uLine, col = 0 };
          ch = GetChar( posBOL );
          if( ch == ' ' )
          {
              DeleteChar(new VI_TPos() { line = uLine, col = 0 });
            ++uUnindented;
            --uIndentSize;
          }
          else if( ch == '\t' )
          {
              DeleteChar(new VI_TPos() { line = uLine, col = 0 } );
            ++uUnindented;
            if( uTabSize > uIndentSize ) break;
            uIndentSize -= uTabSize;
          }
          else break;

          if( uIndentSize == 0 ) break;
        }
      }

      return uUnindented;
    }

    // Calculate number of spaces character will take up after tab expansion if inserted now
    private uint CalcNumSpacesForTab( uint uVisualCol )
    {
      // Distance to the next tab stop, between 1 and the tab size. Example with tab size 4: column
      // 6 gives 2 and column 8 gives 4.
      uint uTabSize = m_uTabSize;
      return ( ( uTabSize + uVisualCol ) / uTabSize ) * uTabSize - uVisualCol;
    }

    // Calculate the physical column that lies the given number of visual columns after pos
    private uint CalcOffsetToVisualColumns( VI_TPos pos, uint uVisualColumns )
    {
      // Returns a physical column, not a distance; callers subtract pos.col to get the span
      // length.
      uint uCurrentVisualCol = CalcVisualCol( pos );
      return CalcPhysCol( pos.line, uCurrentVisualCol + uVisualColumns, false );
    }

    // Calculates the first line below / last line above the given line
    private uint CalcFirstLineVisuallyBelow( uint uLine )
    {
      // The line after uLine, clamped to the last line.
      VI_TPos posVisualEOL = GetPosVisualEOL( uLine );
      uLine = posVisualEOL.line;
      uint uLimit = GetNumLines();
        uint uIdx = uLine + 1;
        return ( uIdx < uLimit ) ? uIdx : ( uLimit - 1 );
    }

    private uint CalcLastLineVisuallyAbove( uint uLine )
    {
      // The line before uLine, clamped to 0.
      VI_TPos posVisualHardBOL = GetPosVisualHardBOL( uLine );
      uLine = posVisualHardBOL.line;
      return ( uLine > 0 ) ? uLine - 1 : 0;
    }

    private uint CalcFirstLineVisuallyAbove( uint uLine )
    {
      // The line before uLine, clamped to 0, passed once more through GetPosVisualHardBOL.
      VI_TPos posVisualHardBOL = GetPosVisualHardBOL( uLine );
      uLine = posVisualHardBOL.line;
      uint uLine2 = ( uLine > 0 ) ? uLine - 1 : 0;

      VI_TPos posVisualHardBOL2 = GetPosVisualHardBOL( uLine2 );
      return posVisualHardBOL2.line;
    }

    // Check if we can get a compound action helper
    [return: MarshalAs(UnmanagedType.U1)]
    private bool RequireCompoundAction()
    {
      object result = null;
      if( m_qViewAdapter != null )
      {
        // Queries the view adapter for the compound-action interface once and keeps it; without an
        // adapter the cached interface is dropped.
        if( m_srpCompoundAction == null ) { Hub.Get().QueryInterface(m_qViewAdapter, typeof(IVsCompoundAction), ref result); m_srpCompoundAction = (IVsCompoundAction)result; }
      }
      else m_srpCompoundAction = null;

      return m_srpCompoundAction != null;
    }

    // Undo group towards the internal stack
    private void InternalBegUndoGroup()
    {
      // Opens the compound action only at the outermost level. If opening fails the count is
      // rolled back so the next call tries again; when no compound action is available the level
      // is still counted.
      if( ++m_nInternalUndoGroups == 1 && RequireCompoundAction() )
      {
        if( !ErrorHandler.Succeeded( m_srpCompoundAction.OpenCompoundAction( "" ) ) )
        {
          --m_nInternalUndoGroups;
        }
      }
    }

    // End corresponding Undo group for the internal stack
    private void InternalEndUndoGroup()
    {
      if( m_nInternalUndoGroups > 0 )
      {
        // Closes the compound action when the outermost level ends. If closing fails the count
        // goes back to 1 so a later call retries; ending with no open level resets the count to 0.
        if( --m_nInternalUndoGroups == 0 && RequireCompoundAction() )
        {
          if( ErrorHandler.Failed( m_srpCompoundAction.CloseCompoundAction() ) )
          {
            ++m_nInternalUndoGroups;
          }
        }
      }
      else m_nInternalUndoGroups = 0;
    }

    // Internal routine for reading the user preferences
    private void ReadUserPreferences()
    {
      // Input grouping is always enabled here. The rest is read only when the text lines are
      // available, and a failure in the font part is reported without stopping the language part.
      m_group_undo_input = true;
      if( RequireTextLines() )
      {
        try
        {
          FONTCOLORPREFERENCES[] pFontColorPrefs = { new FONTCOLORPREFERENCES() };
          if( ErrorHandler.Succeeded( Hub.Get().GetEditorServices().GetTextManager().GetUserPreferences( null, null, null, pFontColorPrefs ) ) )
          {
            // Derive the caret width from the editor font
            if( pFontColorPrefs[ 0 ].hRegularViewFont != IntPtr.Zero )
            {
              System.Drawing.Font qFont = System.Drawing.Font.FromHfont( pFontColorPrefs[ 0 ].hRegularViewFont );
              if( qFont != null )
              {
                // Measured without padding in an unbounded area; half the width of "X" becomes the
                // caret width, and the font created from the handle is disposed after measuring.
                System.Drawing.Size qSize = new System.Drawing.Size( int.MaxValue, int.MaxValue );
                System.Drawing.Size qFont_x_Size = TextRenderer.MeasureText( "X", qFont, qSize, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding );

                m_uFontWidth = (uint)( qFont_x_Size.Width * 0.5 );
                qFont.Dispose();
              }
            }
          }
        }
        catch( Exception _qE )
        {
          ExceptionHandling.HandleException( _qE );
        }

        Guid guidLang = new Guid();
        try
        {
          if( 0 == m_qLines.GetLanguageServiceID( out guidLang ) )
          {
            LANGPREFERENCES[] pLangPrefs = new LANGPREFERENCES[ 1 ] { new LANGPREFERENCES() };
            pLangPrefs[ 0 ].guidLang = guidLang;
            if( ErrorHandler.Succeeded( Hub.Get().GetEditorServices().GetTextManager().GetUserPreferences( null, null, pLangPrefs, null ) ) )
            {
              bool bInsertTabs = pLangPrefs[ 0 ].fInsertTabs != 0;
              m_bInsertTabs = bInsertTabs;

              m_uTabSize = pLangPrefs[ 0 ].uTabSize;
              m_uIndentSize = pLangPrefs[ 0 ].uIndentSize;

              // A size of 0 from the IDE is replaced by 8 before BuildIndentString and the column
              // math use it.
              if( m_uTabSize == 0 ) m_uTabSize = 8;
              if( m_uIndentSize == 0 ) m_uIndentSize = 8;

              BuildIndentString();
            }
            bool bWordWrap = pLangPrefs[ 0 ].fWordWrap != 0;
            m_bWordWrap = bWordWrap;
          }

          // Test against some special languages
          Guid g_CSHARP = new Guid( "{0x694DD9B6, 0xB865, 0x4C5B, {0xAD, 0x85, 0x86, 0x35, 0x6E, 0x9C, 0x88, 0xDC}}" );
          // The buffer's language service id is compared with these fixed ids to set the three
          // language flags.
          Guid g_VB = new Guid( "{0xE34ACDC0, 0xBAAE, 0x11D0, {0x88, 0xBF, 0x00, 0xA0, 0xC9, 0x11, 0x00, 0x49}}" );
          Guid g_JSHARP = new Guid( "{0xE6FDF88A, 0xF3D1, 0x11D4, {0x85, 0x76, 0x00, 0x02, 0xA5, 0x16, 0xEC, 0xE8}}" );

          m_is_csharp = guidLang == g_CSHARP;
          m_is_vb = guidLang == g_VB;
          m_is_jsharp = guidLang == g_JSHARP;
        }
        catch( Exception _qE )
        {
          ExceptionHandling.HandleException( _qE );
        }
      }
    }

    // True if word wrap is turned off
    [return: MarshalAs(UnmanagedType.U1)]
    private bool LineDoesntWrap( uint line )
    {
      // Depends only on the word-wrap preference, the same for every line.
      return !m_bWordWrap;
    }

    // Marks the given lines (with one line of slack on each side) for an HLSearch rescan
    private void InternalHighlightSearch( VI_TPos from, VI_TPos to )
    {
      int nBegLine = (int)from.line; if( nBegLine > 0 ) --nBegLine;
      int nEndLine = (int)to.line; if( nEndLine < (int)( GetNumLines() - 1 ) ) ++nEndLine;

      IHLS_Mark( nBegLine, nEndLine, IHLSRegionState.IHLS_PENDING_RESCAN );
    }

    /// <summary>
    /// Inclusive line interval with its highlight state; an end below the start marks an emptied
    /// region that IHLS_RemoveEmpty drops.
    /// </summary>
    private struct IHLSRegion
    {
      public int start, end;
      public IHLSRegionState state;
    };

    /// <summary>
    /// Pending lines still need a rescan; done lines were rescanned by IHLS_Refresh.
    /// </summary>
    private enum IHLSRegionState { IHLS_PENDING_RESCAN, IHLS_DONE };

    // Sets the state of the lines [first,last], adjusting the existing regions
    private void IHLS_Mark( int first, int last, IHLSRegionState state )
    {
      // Gives lines first to last the given state. Overlapped regions are cut back or split around
      // the new range and emptied ones removed. The new region goes before the first region that
      // starts after it, and touching regions of equal state are merged. Example: [0,20] done,
      // then marking [5,8] pending, gives [0,4] done, [5,8] pending and [9,20] done.
      int iterList, i, f;

      // May extend, shrink, split or remove any existing intervals
      iterList = 0;
      if( 0 < m_lIHLSRegions.Count )
      {
        do
        {
          IHLSRegion er = m_lIHLSRegions[ iterList ];
          i = er.end;
          if( i >= first )
          {
            f = er.start;
            if( f <= last )
            {
              // Old region is overlapped by new one somewhere
              if( f < first )
              {
                // The region starts before the new range, so its head is kept; when it also ends
                // after the range, its tail becomes a separate region inserted right after it.
                if( i < last )
                {
                  er.end = first - 1;
                }
                else
                {
                  if( i > last )
                  {
                    //Split old region around new position
                    IHLSRegion qer;
                    qer.start = last + 1;
                    qer.end = i;
                    qer.state = er.state;
                    // The inserted tail is visited next, but it starts after last, so it is left
                    // alone.
                    m_lIHLSRegions.Insert( iterList + 1, qer );
                  }

                  er.end = first - 1;
                }
              }
              else if( i <= last )
              { // Whole of old is contained by the new scope
                // The whole region lies inside the new range; setting its end below its start
                // empties it for removal.
                er.end = f - 1;
              }
              else
              { // 'Bottom' of the new region encroaches on the upper part of the old one. The empty region gets removed right after...
                er.start = last + 1;
              }
            }
          } // Otherwise the old one was entirely above the new one
          // The list holds struct copies, so the changed region is written back.
          m_lIHLSRegions[ iterList ] = er;

          ++iterList;
        }
        while( iterList < m_lIHLSRegions.Count );
      }

      IHLS_RemoveEmpty();

      // Insert the new region at the right place, then concatenate regions of the same type
      IHLSRegion r;
      r.start = first;
      r.end = last;
      r.state = state;

      iterList = 0;
      if( 0 < m_lIHLSRegions.Count )
      {
        int l2 = r.end;
        do
        {
          // Insert position: before the first region whose start lies past the new end.
          if( m_lIHLSRegions[ iterList ].start > l2 )
          {
            break;
          }
          ++iterList;
        }
        while( iterList < m_lIHLSRegions.Count );

        m_lIHLSRegions.Insert( iterList, r );
      }
      else
      {
        m_lIHLSRegions.Add( r );
      }

      IHLS_CoalesceContiguous();
      IHLS_RemoveEmpty();
    }

    // Remove regions in the ihls region collection that have end<start
    private void IHLS_RemoveEmpty()
    {
      // The index does not advance after a removal, because the next region moves into the same
      // index.
      int iterList = 0;
      if( 0 < m_lIHLSRegions.Count )
      {
        do
        {
          IHLSRegion qr = m_lIHLSRegions[ iterList ];
          if( qr.end < qr.start )
          {
            m_lIHLSRegions.RemoveAt( iterList );
          }
          else
          {
            ++iterList;
          }
        }
        while( iterList < m_lIHLSRegions.Count );
      }
    }

    // Coalesce contiguous regions of the same type
    private void IHLS_CoalesceContiguous()
    {
      // Merges a region into the next one when they touch and share a state, by moving the next
      // one's start back and removing the current one. The index does not advance, so the merged
      // region can absorb its next neighbour too. Example: [0,4], [5,8] and [9,20], all done,
      // become [0,20].
      int slot2;
      int slot = 0;
      if( 0 < m_lIHLSRegions.Count )
      {
        slot2 = 1;
        do
        {
          IHLSRegion qr = m_lIHLSRegions[ slot ];
          if( slot2 != m_lIHLSRegions.Count )
          {
            IHLSRegion qr2 = m_lIHLSRegions[ slot2 ];
            if( qr2.start == qr.end + 1 && qr.state == qr2.state )
            {
              qr2.start = qr.start;
              m_lIHLSRegions[ slot2 ] = qr2;
              m_lIHLSRegions.RemoveAt( slot );
              continue;
            }
            ++slot;
            ++slot2;
          }
          else
          {
            ++slot;
            ++slot2;
            continue;
          }
        }
        while( slot < m_lIHLSRegions.Count );
      }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    private bool IHLS_IsFullyInState( int first, int last, IHLSRegionState state )
    {
      int i, j;
      foreach( IHLSRegion qIHLS in m_lIHLSRegions )
      {
        j = qIHLS.end;
        if( j >= first )
        {
          i = qIHLS.start;
          if( i <= last )
          {
            if( qIHLS.state != state ) return false;
            if( first >= i && last <= j ) return true;
          }
        }
      }

      // Totally uncovered
      return false;
    }

    private void IHLS_Deactivate()
    {
      // Stops region refreshes and removes all painted highlights.
      m_ihls_active = false;
      ClearHLSearchRanges();
    }

    private void ManualUndoTo( IOleUndoUnit pUndoTo )
    {
      IEnumOleUndoUnits qEnum = null;
      // With no target, runs one IDE undo if the Undo command is enabled. With a target, it
      // repeatedly enumerates the undo list and runs an IDE undo. It stops when the target is no
      // longer listed or an undo fails, or after the pass in which no unit follows the target in
      // enumeration order; that pass still performs one last undo.
      if( pUndoTo == null )
      {
        //No range, just perform single undo if available
        OLECMD[] qCommands = new OLECMD[ 1 ];
        qCommands[ 0 ].cmdID = (uint)VSConstants.VSStd97CmdID.Undo;
        Guid rGuidVSStandardCommandSet97 = VSConstants.GUID_VSStandardCommandSet97;
        if( 0 == m_qCommandTarget.QueryStatus( ref rGuidVSStandardCommandSet97, 1, qCommands, System.IntPtr.Zero ) && ( ( qCommands[ 0 ].cmdf & (uint)OLECMDF.OLECMDF_ENABLED ) != 0 ) )
        {
          string strCommand = "Edit.Undo";
          Hub.Get().ExecuteDTECommand( strCommand, false );
        }
      }
      else if( RequireUndoManager() )
      {
        // Range version of call
        bool bNeedPerfDec = true;

        bool bSawTargetPos, bHaveOtherPos;
        bool bStillGoing;
        do
        {
          bSawTargetPos = false; bHaveOtherPos = false;
          m_srpUndoManager.EnumUndoable( out qEnum );
          if( qEnum != null )
          {
            IOleUndoUnit[] qUndoUnitArr = new IOleUndoUnit[ 1 ];
            uint uFetched = 0;
            while( Microsoft.VisualStudio.ErrorHandler.Succeeded( qEnum.Next( 1, qUndoUnitArr, out uFetched ) ) )
            {
              if( uFetched == 0 ) break;

              if( qUndoUnitArr[ 0 ] == pUndoTo )
              {
                bSawTargetPos = true;
              }
              else
              {
                // Becomes true once any unit is enumerated after the target.
                bHaveOtherPos |= bSawTargetPos;
              }
            }
          }
          qEnum = null;
          if( !bSawTargetPos ) break;

          // Keep undoing only while there are units beyond the target
          if( !bHaveOtherPos ) bNeedPerfDec = false;
          string strCommand = "Edit.Undo";
          int hr1 = Hub.Get().ExecuteDTECommand( strCommand, false );
          bStillGoing = Microsoft.VisualStudio.ErrorHandler.Failed( hr1 );
        }
        while( !bStillGoing && bNeedPerfDec );
      }
    }

    private void SetSelectionRange( uint beg_line, uint beg_col, uint end_line, uint end_col )
    {
        VI_TPos xPos = new VI_TPos();
        {
          xPos.line = end_line; xPos.col = end_col;
        }
        VI_TPos yPos = new VI_TPos();
        {
          yPos.line = beg_line; yPos.col = beg_col;
        }
        // Paints one character range, through the selection taggers when the hub allows tagging
        // and through the classifiers otherwise; the range is also kept in m_SelectionRanges until
        // ClearSelectionRange.
        VI_TRange range = UtilRecurse.rcs_CreateRange(yPos, xPos, garvetia.TextRangeType.VI_TRANGE_CHAR);
        if (Hub.Get().IsVSSelectionTaggingPossible())
        {
          foreach ( ViEmuSelectionTagger qSelMarker in m_lstSelectionMarkers )
          {
            qSelMarker.SetSelection( beg_line, beg_col, end_line, end_col );
          }
        }
        else
        {
          foreach( ViEmuClassifier qClassifier in m_lstClassifiers )
          {
            qClassifier.Add_VisualRange( range );
          }
        }

        // Store locally
        m_SelectionRanges.Add( range );
    }

    private void ClearSelectionRange()
    {
      // Clears both display paths, whichever one was used.
      foreach( ViEmuSelectionTagger qSelMarker in m_lstSelectionMarkers )
      {
        qSelMarker.ClearSelection();
      }

      foreach( ViEmuClassifier qClassifier in m_lstClassifiers )
      {
        qClassifier.Clear_VisualRanges();
      }
      m_SelectionRanges.Clear();
    }

    private void AddHLSearchRange( uint beg_line, uint beg_col, uint end_line, uint end_col )
    {
      VI_TPos xPos = new VI_TPos();
      {
        xPos.line = end_line; xPos.col = end_col;
      }
      VI_TPos yPos = new VI_TPos();
      {
        yPos.line = beg_line; yPos.col = beg_col;
      }
      VI_TRange qRange = UtilRecurse.rcs_CreateRange( yPos, xPos, garvetia.TextRangeType.VI_TRANGE_CHAR );
      // Uses the same tagging check as selections to choose between the highlight taggers and the
      // classifiers.
      if( Hub.Get().IsVSSelectionTaggingPossible() )
      {
        foreach( ViEmuHLSearchTagger qHLSearchMarker in m_lstHLSearchMarkers )
        {
          qHLSearchMarker.AddMarker( beg_line, beg_col, end_line, end_col );
        }
      }
      else
      {
        foreach( ViEmuClassifier qClassifier in m_lstClassifiers )
        {
          qClassifier.Add_HLSearchRange( qRange );
        }
      }
    }

    private void RemoveHLSearchRange( VI_TRange range )
    {
      // Removes highlight markers between the range's ends through the same display path that
      // AddHLSearchRange chose.
      if( Hub.Get().IsVSSelectionTaggingPossible() )
      {
        foreach( ViEmuHLSearchTagger qHLSearchMarker in m_lstHLSearchMarkers )
        {
          qHLSearchMarker.RemoveMarkers( range.posBeg, range.posEnd );
        }
      }
      else
      {
        foreach( ViEmuClassifier qClassifier in m_lstClassifiers )
        {
          qClassifier.Remove_HLSearchRanges( range );
        }
      }
    }

    private void ClearHLSearchRanges()
    {
      foreach( ViEmuHLSearchTagger qHLSearchMarker in m_lstHLSearchMarkers )
      {
        qHLSearchMarker.ClearMarkers();
      }

      foreach( ViEmuClassifier qClassifier in m_lstClassifiers )
      {
        qClassifier.Clear_HLSearchRanges();
      }
    }

    private unsafe void InternalInsertText( VI_TPos pos, char* text )
    {
      // Every edit runs in its own internal undo level, so it joins any compound action already
      // open; a null text inserts an empty string.
      InternalBegUndoGroup();
      ITextBuffer qSrv;


      // Copy the null-terminated buffer into a string
      string strTarget;
      if( text != null ) strTarget = new string( text );
      else strTarget = "";

      // In a batched session the position is resolved against the session's snapshot, so all
      // positions in one session refer to the text as it was when the session began; otherwise the
      // current snapshot is used and the change applies at once.
      if( IsInBatchedSession() )
      {
        VirtualSnapshotPoint qVSnapPoint = Conversions.VirtualSnapshotPointFromPos( m_qEditSession.Snapshot, pos );
        SnapshotPoint qSnapPoint = qVSnapPoint.Position;

            m_qEditSession.Insert( qSnapPoint.Position, strTarget );
      }
      else
      {
        qSrv = GetEditBuffer();
        if( qSrv != null )
        {
              VirtualSnapshotPoint qVSnapPoint = Conversions.VirtualSnapshotPointFromPos( qSrv.CurrentSnapshot, pos );
          SnapshotPoint qSnapPoint = qVSnapPoint.Position;
            qSrv.Insert( qSnapPoint.Position, strTarget );
        }
      }
      InternalEndUndoGroup();
      // Marks the current undo group as having edits, so EndUndoGroup adds its end marker.
      m_bSomethingDone = true;
      m_bLastWasUndo = false;
    }

    private void InternalDeleteText( VI_TPos beg_pos, VI_TPos end_pos )
    {
      // Deletes the span between the two positions, resolved against the same snapshot as in
      // InternalInsertText; beg_pos must not lie after end_pos, since the span length is their
      // difference.
      InternalBegUndoGroup();
      ITextBuffer qSrv;

      if( IsInBatchedSession() )
      {
        VirtualSnapshotPoint qVSnapshot = Conversions.VirtualSnapshotPointFromPos( m_qEditSession.Snapshot, beg_pos );
        VirtualSnapshotPoint qVSnapPointEnd = Conversions.VirtualSnapshotPointFromPos( m_qEditSession.Snapshot, end_pos );

        SnapshotPoint qSnapPointEnd = qVSnapPointEnd.Position;
        SnapshotPoint qSnapshot = qVSnapshot.Position;

        SnapshotPoint qSnapshot2 = qVSnapshot.Position;
        Span qSpan = new Span( qSnapshot2.Position, qSnapPointEnd.Position - qSnapshot.Position );
            m_qEditSession.Delete( qSpan );
      }
      else
      {
        qSrv = m_qView.TextViewModel.EditBuffer;
        if( qSrv != null )
        {
          VirtualSnapshotPoint qPlainPoint = Conversions.VirtualSnapshotPointFromPos( qSrv.CurrentSnapshot, beg_pos );
          VirtualSnapshotPoint qPlainPointEND = Conversions.VirtualSnapshotPointFromPos( qSrv.CurrentSnapshot, end_pos );
          SnapshotPoint qSnapPointEND = qPlainPointEND.Position;
          SnapshotPoint qBegVSP = qPlainPoint.Position;
          SnapshotPoint qBegVspSp = qPlainPoint.Position;
          Span plainPointSpan = new Span( qBegVspSp.Position, qSnapPointEND.Position - qBegVSP.Position );
            qSrv.Delete( plainPointSpan );
        }
      }
      InternalEndUndoGroup();
      m_bSomethingDone = true;
      m_bLastWasUndo = false;
    }

    private unsafe void InternalReplaceText( VI_TPos beg_pos, VI_TPos end_pos, char* text )
    {
      // Replaces the span between the positions with the text, choosing the snapshot as the other
      // edit helpers do; an empty span makes this an insertion.
      InternalBegUndoGroup();
      ITextBuffer qSrv;


      // Copy the null-terminated buffer into a string
      string strTarget;
      if( text != null ) strTarget = new string( text );
      else strTarget = "";

      if( IsInBatchedSession() )
      {
        VirtualSnapshotPoint vss = Conversions.VirtualSnapshotPointFromPos( m_qEditSession.Snapshot, beg_pos );
        VirtualSnapshotPoint plainPointEND = Conversions.VirtualSnapshotPointFromPos( m_qEditSession.Snapshot, end_pos );
        SnapshotPoint spEnd = plainPointEND.Position;
        SnapshotPoint spBeg = vss.Position;
        SnapshotPoint spBeg2 = vss.Position;
        Span opSpan = new Span( spBeg2.Position, spEnd.Position - spBeg.Position );
          m_qEditSession.Replace( opSpan, strTarget );
      }
      else
      {
        qSrv = GetEditBuffer();
        if( qSrv != null )
        {
          VirtualSnapshotPoint qPlainPoint = Conversions.VirtualSnapshotPointFromPos( qSrv.CurrentSnapshot, beg_pos );
          VirtualSnapshotPoint qPlainPoint2 = Conversions.VirtualSnapshotPointFromPos( qSrv.CurrentSnapshot, end_pos );
          SnapshotPoint qSnapPoint2 = qPlainPoint2.Position;
          SnapshotPoint qBegVSP = qPlainPoint.Position;
          SnapshotPoint qBegVspSp = qPlainPoint.Position;
          Span plainPointSpan = new Span( qBegVspSp.Position, qSnapPoint2.Position - qBegVSP.Position );
            qSrv.Replace( plainPointSpan, strTarget );
        }
      }
      InternalEndUndoGroup();
      m_bSomethingDone = true;
      m_bLastWasUndo = false;
    }

    private void Dispose( [MarshalAs(UnmanagedType.U1)] bool bDisposing )
    {
      // Resources are released only when called from the public Dispose; with bDisposing false
      // nothing happens.
      if( bDisposing )
      {
        ReleaseResources();
      }
    }

    public void Dispose()
    {
      Dispose( true );
      // Finalization is suppressed because everything has been released.
      GC.SuppressFinalize( this );
    }
  }
}
