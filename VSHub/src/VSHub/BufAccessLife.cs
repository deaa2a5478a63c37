using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;

using garvetia;

namespace VSHub
{
  // BufAccess construction and release, and the operations the rest of the class leans on
  public sealed partial class BufAccess
  {
    private static readonly IntPtr s_pszCRLF = Marshal.StringToHGlobalUni( "\r\n" );
    private static readonly IntPtr s_pszCR = Marshal.StringToHGlobalUni( "\r" );
    private static readonly IntPtr s_pszLF = Marshal.StringToHGlobalUni( "\n" );

    public unsafe BufAccess( Interceptor qInterceptor, IVsTextView qViewAdapter, IWpfTextView qView )
    {
      m_qInterceptor = qInterceptor;
      m_qViewAdapter = qViewAdapter;
      m_qView = qView;
      m_X_LineData = new LINEDATA[ 1 ];
      m_uLockedLine = uint.MaxValue;
      m_first_change = true;

      m_pHLSearch = (search_t*)Marshal.AllocCoTaskMem( sizeof( search_t ) );
      *m_pHLSearch = new search_t();
      m_pViPerViewMemory = (ViPerViewMemory*)Marshal.AllocCoTaskMem( sizeof( ViPerViewMemory ) );
      *m_pViPerViewMemory = new ViPerViewMemory();
      m_pLocalViOptions = (ViOptions*)Marshal.AllocCoTaskMem( sizeof( ViOptions ) );
      *m_pLocalViOptions = new ViOptions();

      string strPath = null;
      if( m_qView != null )
      {
        m_pLocalViOptions->textbuffer = !m_qView.TextBuffer.ContentType.IsOfType( "code" );
        if( Hub.Get().GetEditorServices().GetFilePath( m_qView, ref strPath ) && !String.IsNullOrEmpty( strPath ) )
          m_pszFileName = (char*)Marshal.StringToCoTaskMemUni( strPath );
      }

      // Defaults until the editor's language preferences are read
      m_uTabSize = 8;
      m_uIndentSize = 8;
      BuildIndentString();
      ReadUserPreferences();

      if( m_qView != null ) m_Caret = new ViCaret( m_qView );
      GrabState();
    }

    public Interceptor GetInterceptor() { return m_qInterceptor; }

    // The physical columns of line uLine inside the block with corners posA and posB
    public unsafe bool GetBlockLine( VI_TPos posA, VI_TPos posB, uint uLine, out uint uPhysBeg, out uint uNumChars )
    {
      TRngIter qIter = new TRngIter( this, posA, posB, TextRangeType.VI_TRANGE_BLOCK );
      uint uBeg, uNum;
      bool bInside = qIter.GetLineHam( uLine, &uBeg, &uNum );
      uPhysBeg = uBeg;
      uNumChars = uNum;
      return bInside;
    }

    // The line terminator used by line uLine, or by the line above it when uLine has none
    private unsafe char* GetLineTerminator( uint uLine )
    {
      for( int nLine = (int)uLine; nLine >= 0; --nLine )
      {
        if( XA_Beg( (uint)nLine ) )
        {
          switch( (EOLTYPE)m_X_LineData[ 0 ].iEolType )
          {
            case EOLTYPE.eolCRLF: return (char*)s_pszCRLF;
            case EOLTYPE.eolCR: return (char*)s_pszCR;
            case EOLTYPE.eolLF: return (char*)s_pszLF;
          }
        }
      }
      return (char*)s_pszCRLF;
    }

    // Inserts at most uLen characters of psz (uint.MaxValue: up to its terminator)
    public unsafe void InsertString( VI_TPos pos, char* psz, uint uLen )
    {
      m_qListener.SetLocalMark( (sbyte)'.', pos );
      XA_End();
      string strText = ( uLen == uint.MaxValue ) ? new string( psz ) : new string( psz, 0, (int)uLen );
      fixed( char* p = strText )
      {
        InternalInsertText( pos, p );
      }
    }

    // Joins line uLine with the next one. With bInsertSpace the next line's leading blanks become a
    // single space (none before ')' or after a blank, or when the next line is empty).
    public unsafe void JoinLines( uint uLine, [MarshalAs(UnmanagedType.U1)] bool bInsertSpace )
    {
      if( uLine + 1 >= GetNumLines() ) return;

      uint uLen = X_GetLineLength( uLine );
      uint uNextLen = X_GetLineLength( uLine + 1 );
      uint uSkip = 0;
      string strJoin = "";
      if( bInsertSpace )
      {
        while( uSkip < uNextLen && ( GetChar( uLine + 1, uSkip ) == ' ' || GetChar( uLine + 1, uSkip ) == '\t' ) ) ++uSkip;
        char chLast = ( uLen > 0 ) ? GetChar( uLine, uLen - 1 ) : '\0';
        if( uSkip < uNextLen && uLen > 0 && chLast != ' ' && chLast != '\t' && GetChar( uLine + 1, uSkip ) != ')' )
          strJoin = " ";
      }
      m_qListener.SetLocalMark( (sbyte)'.', new VI_TPos() { line = uLine, col = uLen } );
      XA_End();
      fixed( char* p = strJoin )
      {
        InternalReplaceText( new VI_TPos() { line = uLine, col = uLen }, new VI_TPos() { line = uLine + 1, col = uSkip }, p );
      }
      m_posCursor = new VI_TPos() { line = uLine, col = ( strJoin.Length > 0 || uLen == 0 ) ? uLen : uLen - 1 };
    }

    // Undoes the last change: back to the marker that ends the change before it. Returns false
    // when there is nothing to undo.
    [return: MarshalAs(UnmanagedType.U1)]
    public bool Undo()
    {
      bool bDone = false;
      m_doing_undo_redo++;
      if( RequireUndoManager() )
      {
        List<IOleUndoUnit> lUnits = new List<IOleUndoUnit>();
        IEnumOleUndoUnits qEnum;
        m_srpUndoManager.EnumUndoable( out qEnum );
        if( qEnum != null )
        {
          IOleUndoUnit[] aUnit = new IOleUndoUnit[ 1 ];
          uint uFetched;
          while( ErrorHandler.Succeeded( qEnum.Next( 1, aUnit, out uFetched ) ) && uFetched == 1 ) lUnits.Add( aUnit[ 0 ] );
        }

        // Units come oldest first: skip the markers on top, then the change down to its marker
        int i = lUnits.Count - 1;
        while( i >= 0 && IsUndoMarker( lUnits[ i ] ) ) --i;
        if( i >= 0 )
        {
          while( i >= 0 && !IsUndoMarker( lUnits[ i ] ) ) --i;
          bool bWasOnHUB = IsInBatchedSession();
          if( bWasOnHUB ) EndBatchedSession( true );
          ManualUndoTo( lUnits[ i + 1 ] );
          if( bWasOnHUB ) StartBatchedSession();
          bDone = true;
        }
        GrabCursorPos();
      }
      m_doing_undo_redo--;
      return bDone;
    }

    private static bool IsUndoMarker( IOleUndoUnit qUnit )
    {
      Guid g;
      int nID;
      qUnit.GetUnitType( out g, out nID );
      return g == NGUndo_Guids.CLSID_NGUndoMarkerUnit_Ten;
    }

    // Searches the lines between from and to again and replaces their hlsearch highlights
    private unsafe void LowLevelRescanHLS( VI_TPos from, VI_TPos to )
    {
      RemoveHLSearchRange( UtilRecurse.rcs_CreateRange( from, to, TextRangeType.VI_TRANGE_CHAR ) );
      Regex qRegex = ViNative.ToRegex( ViNative.GetPattern( m_pHLSearch ), m_HLSearch_ignorecase, m_HLSearch_smartcase );
      if( qRegex == null ) return;

      foreach( ViEmuHLSearchTagger qTagger in m_lstHLSearchMarkers ) qTagger.BeginUpdate();
      uint uLast = Math.Min( to.line, GetNumLines() - 1 );
      for( uint uLine = from.line; uLine <= uLast; ++uLine )
      {
        string strLine = m_qView.TextSnapshot.GetLineFromLineNumber( (int)uLine ).GetText();
        foreach( Match m in qRegex.Matches( strLine ) )
        {
          if( m.Length > 0 ) AddHLSearchRange( uLine, (uint)m.Index, uLine, (uint)( m.Index + m.Length ) );
        }
      }
      foreach( ViEmuHLSearchTagger qTagger in m_lstHLSearchMarkers ) qTagger.EndUpdate();
    }

    // Brings the hlsearch highlight in line with the core's hlsearch option
    private unsafe void ReevalHLSearch()
    {
      if( !m_has_HLSearch ) return;
      if( Hub.Get().GetViCore()->hlsearch != 0 )
      {
        m_lIHLSRegions.Clear();
        InternalHighlightSearch( new VI_TPos(), GetPosEOL( GetNumLines() - 1 ) );
        m_highlighting = true;
        m_ihls_active = true;
        IHLS_Refresh();
      }
      else
      {
        IHLS_Deactivate();
        m_highlighting = false;
      }
    }

    private unsafe void ReleaseResources()
    {
      FullCleanUp();
      if( m_Caret != null ) m_Caret.SetCaretEnabled( false );
      Marshal.FreeCoTaskMem( (IntPtr)m_pHLSearch );
      Marshal.FreeCoTaskMem( (IntPtr)m_pViPerViewMemory );
      Marshal.FreeCoTaskMem( (IntPtr)m_pLocalViOptions );
      Marshal.FreeCoTaskMem( (IntPtr)m_pszIndentString );
      Marshal.FreeCoTaskMem( (IntPtr)m_pszLine );
      Marshal.FreeCoTaskMem( (IntPtr)m_pszFileName );
      m_pHLSearch = null;
      m_pViPerViewMemory = null;
      m_pLocalViOptions = null;
      m_pszIndentString = null;
      m_pszLine = null;
      m_pszFileName = null;
    }
  }
}
