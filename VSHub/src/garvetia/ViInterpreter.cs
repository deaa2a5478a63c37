/*
 * Holds the single vi interpreter that every view shares. Each entry point first calls Begin to
 * bind the core state struct and the buffer accessor for that call. It then sends the key to the
 * handler for the current mode and ends with Finish, which clamps the cursor and pushes the
 * cursor, selection, caret shape and status text to the view. Registers are kept in a dictionary,
 * and '*' (and the default register when syncwrite is set) goes through the system clipboard. The
 * helpers here read and edit the buffer only through m_qBA.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.VisualStudio.Shell.Interop;
using VSHub;

namespace garvetia
{
    // The vi core. Interprets the keys of the intercepted views through their BufAccess, keeps the
    // registers, the last change (for '.') and the last search. Its global state is the ViCore struct
    // that the Hub allocates; the per-view state is the BufAccess's ViPerViewMemory and ViOptions.
    public sealed unsafe partial class ViInterpreter
    {
        /// <summary>
        /// Control keys as characters; CTRL_LBRACKET has the same code as Escape.
        /// </summary>
        public const char CTRL_B = (char)2, CTRL_D = (char)4, CTRL_E = (char)5, CTRL_F = (char)6,
            CTRL_R = (char)18, CTRL_U = (char)21, CTRL_V = (char)22, CTRL_W = (char)23, CTRL_Y = (char)25,
            CTRL_LBRACKET = (char)27;

        /// <summary>
        /// The one interpreter; Reset swaps in a new one, which drops all registers and history.
        /// </summary>
        private static ViInterpreter s_qInterp = new ViInterpreter();

        public static ViInterpreter Get() { return s_qInterp; }

        // A fresh core state: no registers, no last change or search
        public static void Reset() { s_qInterp = new ViInterpreter(); }

        /// <summary>
        /// text separates lines with '\n'; type says whether the text is characters, lines or a
        /// block.
        /// </summary>
        private struct Register
        {
            public string text;                 // lines end with '\n' in linewise registers
            public TextRangeType type;
        }

        /// <summary>
        /// Rebound by Begin at the start of every entry point; all other code reaches the core and
        /// the buffer through these two fields.
        /// </summary>
        private ViCore* m_pCore;
        private BufAccess m_qBA;

        private readonly Dictionary<char, Register> m_dRegisters = new Dictionary<char, Register>();
        private readonly StringBuilder m_sbPending = new StringBuilder();   // keys of the command being typed
        /// <summary>
        /// Cleared by Begin and set by Error; when set, UpdateStatusBar shows it in place of the
        /// mode string.
        /// </summary>
        private string m_strMessage;

        // The last change, for '.'
        private string m_strLastChange;
        private int m_nLastChangeCount;
        private char m_chLastChangeReg;
        /// <summary>
        /// When not null, this receives the keys of the change being recorded; InsertKey appends to
        /// it.
        /// </summary>
        private StringBuilder m_sbRecording;
        private bool m_bReplaying;

        // Insert mode
        private bool m_bInsertGroupOpen;
        private int m_nInsertRepeat;
        private bool m_bInsertOpensLines;
        private bool m_bInsertCtrlR;
        private readonly StringBuilder m_sbInserted = new StringBuilder();

        private ViInterpreter()
        {
            // The last search lives in COM task memory and starts as a zeroed struct, so code can
            // reach it through a raw pointer.
            m_pLastSearch = (search_t*)System.Runtime.InteropServices.Marshal.AllocCoTaskMem(sizeof(search_t));
            *m_pLastSearch = new search_t();
        }

        //
        // Entry points
        //

        public void ProcessKey(ViCore* pCore, BufAccess qBA, char chKey)
        {
            Begin(pCore, qBA);
            // The view left insert mode without passing through EndInsert, so the undo group and
            // the recording are closed here.
            if (m_bInsertGroupOpen && (ViMode)pCore->mode != ViMode.VI_MODE_INSERT)
            {
                // Normal mode was entered from outside the core: the insert ends here
                qBA.EndUndoGroup();
                m_bInsertGroupOpen = false;
                FinishRecording();
            }
            if (qBA.CheckExternalChanges(true))
                OnExternalChange();
            // Commands are read as if Caps Lock were off
            if (pCore->ignorecapslock && (ViMode)pCore->mode == ViMode.VI_MODE_NORMAL && char.IsLetter(chKey)
                && System.Windows.Forms.Control.IsKeyLocked(System.Windows.Forms.Keys.CapsLock))
                chKey = char.IsUpper(chKey) ? char.ToLower(chKey) : char.ToUpper(chKey);
            HandleKey(chKey);
            Finish();
        }

        public void EnterVisualMode(ViCore* pCore, BufAccess qBA)
        {
            Begin(pCore, qBA);
            // An open insert is ended first, so its undo group and recording are closed before
            // visual mode starts.
            if ((ViMode)pCore->mode == ViMode.VI_MODE_INSERT)
                EndInsert();
            pCore->mode = (int)ViMode.VI_MODE_NORMAL;
            StartVisual(TextRangeType.VI_TRANGE_CHAR);
            Finish();
        }

        public string GetModeString(ViCore* pCore)
        {
            switch ((ViMode)pCore->mode)
            {
                case ViMode.VI_MODE_INSERT:
                    return pCore->overstrike ? "-- REPLACE --" : "-- INSERT --";
                case ViMode.VI_MODE_MAP:
                    return "";
            }
            switch (pCore->visual.vmode)
            {
                case 1: return "-- VISUAL --";
                case 2: return "-- VISUAL LINE --";
                case 3: return "-- VISUAL BLOCK --";
            }
            return "";
        }

        private void Begin(ViCore* pCore, BufAccess qBA)
        {
            m_pCore = pCore;
            m_qBA = qBA;
            m_strMessage = null;
        }

        // The user moved the cursor or selected with the mouse: drop what was being typed
        private void OnExternalChange()
        {
            // Both the pending keys and the pending operator are dropped, so a half-typed command
            // cannot act on the moved cursor.
            m_sbPending.Length = 0;
            m_pCore->pendingop = '\0';
            if ((ViMode)m_pCore->mode != ViMode.VI_MODE_NORMAL)
                return;
            if (m_qBA.HaveSel() && CommonFuncs.GetPreference(Preference.AutoVisualModeFromVSSel))
            {
                // A selection made in the view becomes visual mode when the preference is on,
                // anchored at the selection's start.
                m_pCore->visual.vmode = (int)m_qBA.GetSelType() + 1;
                m_pCore->visual.anchor = m_qBA.GetSelBeg();
                m_qBA.SetCursorPos(VisualCursorFromSelEnd(m_qBA.GetSelBeg(), m_qBA.GetSelEnd()));
            }
            else
                m_pCore->visual.vmode = 0;
        }

        private void HandleKey(char chKey)
        {
            switch ((ViMode)m_pCore->mode)
            {
                case ViMode.VI_MODE_INSERT: InsertKey(chKey); break;
                case ViMode.VI_MODE_MAP: CmdLineKey(chKey); break;
                default: NormalKey(chKey); break;
            }
        }

        private void Feed(string strKeys)
        {
            // Each key is sent by the mode in effect at that moment, so a string can switch modes
            // partway through.
            foreach (char ch in strKeys)
                HandleKey(ch);
        }

        // Pushes the cursor, selection, caret and status to the view
        private void Finish()
        {
            VI_TPos pos = Cursor;
            if ((ViMode)m_pCore->mode == ViMode.VI_MODE_NORMAL)
            {
                uint uLen = Len(pos.line);
                // In normal mode without a selection, the cursor may not sit at or past the end of
                // the line: column 5 on a line of length 3 becomes 2, and on an empty line it
                // becomes 0.
                if (m_pCore->visual.vmode == 0 && pos.col >= uLen)
                    pos.col = (uLen > 0) ? uLen - 1 : 0;
                if (pos.line >= NumLines)
                    pos.line = NumLines - 1;
                Cursor = pos;
            }
            if (m_pCore->visual.vmode != 0 && (ViMode)m_pCore->mode == ViMode.VI_MODE_NORMAL)
                ShowVisual();
            else
                m_qBA.ResetSel();
            m_qBA.UpdateCursorAndSel();
            m_qBA.SetCaretType(CommonFuncs.GetCaretShapeForMode(m_pCore));
            UpdateStatusBar();
            m_qBA.CleanUp();
        }

        private void UpdateStatusBar()
        {
            IVsStatusbar qBar = Hub.Get().GetEditorServices().GetVsStatusBar();
            if (qBar == null)
                return;
            string strText;
            if ((ViMode)m_pCore->mode == ViMode.VI_MODE_MAP)
                strText = CommonFuncs.ShowCmdLine ? m_chCmdLineType + m_sbCmdLine.ToString() : "";
            else if (m_strMessage != null)
                strText = m_strMessage;
            else
            {
                strText = CommonFuncs.ShowModeString ? GetModeString(m_pCore) : "";
                // Pending keys follow the mode string after a space, as in "-- VISUAL -- 2d".
                if (CommonFuncs.ShowCmdLine && m_sbPending.Length > 0)
                    strText += (strText.Length > 0 ? " " : "") + Printable(m_sbPending.ToString());
            }
            qBar.SetText(strText);
        }

        private static string Printable(string strKeys)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in strKeys)
            {
                if (ch < ' ')
                    sb.Append('^').Append((char)(ch + '@'));
                else if (ch < '\uF700')
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        // A failed command: the message (if any) goes to the status bar, and a beep when wanted
        private void Error(string strMessage)
        {
            // A null message keeps any message set earlier in the same call.
            if (strMessage != null)
                m_strMessage = strMessage;
            m_sbPending.Length = 0;
            m_pCore->pendingop = '\0';
            if (m_pCore->errorbells)
                System.Media.SystemSounds.Beep.Play();
        }

        //
        // Buffer helpers
        //

        private VI_TPos Cursor
        {
            get { return m_qBA.GetCursorPos(); }
            set { m_qBA.SetCursorPos(value); }
        }

        private uint NumLines { get { return m_qBA.GetNumLines(); } }

        private uint Len(uint uLine) { return m_qBA.GetLineLength(uLine); }

        private char CharAt(VI_TPos pos) { return m_qBA.GetChar(pos.line, pos.col); }

        private static VI_TPos Pos(uint uLine, uint uCol) { return new VI_TPos() { line = uLine, col = uCol }; }

        private string LineText(uint uLine)
        {
            uint uLen = Len(uLine);
            StringBuilder sb = new StringBuilder((int)uLen);
            for (uint u = 0; u < uLen; ++u)
                sb.Append(m_qBA.GetChar(uLine, u));
            return sb.ToString();
        }

        // The text from posBeg up to (not including) posEnd, lines joined by '\n'
        private string GetText(VI_TPos posBeg, VI_TPos posEnd)
        {
            StringBuilder sb = new StringBuilder();
            for (uint uLine = posBeg.line; uLine <= posEnd.line; ++uLine)
            {
                string strLine = LineText(uLine);
                int iBeg = (uLine == posBeg.line) ? (int)Math.Min(posBeg.col, (uint)strLine.Length) : 0;
                int iEnd = (uLine == posEnd.line) ? (int)Math.Min(posEnd.col, (uint)strLine.Length) : strLine.Length;
                if (iEnd > iBeg)
                    sb.Append(strLine, iBeg, iEnd - iBeg);
                if (uLine != posEnd.line)
                    sb.Append('\n');
            }
            return sb.ToString();
        }

        // Inserts text whose lines are separated by '\n'; returns the position after it
        private VI_TPos InsertText(VI_TPos pos, string strText)
        {
            // "ab\ncd" puts "ab" at pos, splits the line after it, and puts "cd" at column 0 of
            // the line that SplitLineAt returns. A trailing '\n' only splits, and an empty string
            // returns pos unchanged.
            string[] astrParts = strText.Split('\n');
            for (int i = 0; i < astrParts.Length; ++i)
            {
                if (i > 0)
                    pos = Pos(m_qBA.SplitLineAt(pos), 0);
                if (astrParts[i].Length > 0)
                {
                    fixed (char* p = astrParts[i])
                    {
                        m_qBA.InsertString(pos, p);
                    }
                    pos.col += (uint)astrParts[i].Length;
                }
            }
            return pos;
        }

        // Deletes whole lines; the cursor goes to the first non-blank of the line that follows
        private void DeleteLines(uint uFirst, uint uLast)
        {
            uint uLastLine = NumLines - 1;
            // If lines remain below the range, the deletion runs from the first line's start to
            // the next line's start. If the range reaches the last line, it starts at the end of
            // the line above so no empty line is left behind. If the range is the whole buffer,
            // its text is emptied.
            if (uLast < uLastLine)
                m_qBA.DeleteCharRange(Pos(uFirst, 0), Pos(uLast + 1, 0));
            else if (uFirst > 0)
                m_qBA.DeleteCharRange(Pos(uFirst - 1, Len(uFirst - 1)), Pos(uLast, Len(uLast)));
            else
                m_qBA.DeleteCharRange(Pos(0, 0), Pos(uLast, Len(uLast)));
            uint uLine = Math.Min(uFirst, NumLines - 1);
            Cursor = m_qBA.GetPosSoftBOL(uLine);
        }

        private bool IsBlank(char ch) { return ch == ' ' || ch == '\t'; }

        private bool IsBlankLine(uint uLine)
        {
            uint uLen = Len(uLine);
            for (uint u = 0; u < uLen; ++u)
                if (!IsBlank(m_qBA.GetChar(uLine, u)))
                    return false;
            return true;
        }

        // The wanted column of vertical motions, kept per view
        private void SetCurswant()
        {
            VI_TPos pos = Cursor;
            // Stored as a visual column, so tabs count by their width when vertical motions use
            // it.
            m_qBA.GetViPerViewMemory()->curswant = m_qBA.CalcVisualGColumn(m_qBA.CalcVisualPosition(pos));
        }

        //
        // Registers
        //

        private static bool IsRegisterName(char ch)
        {
            return (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || ch == '"' || ch == '*' || ch == '0' || ch == '_';
        }

        private bool UsesClipboard(char chReg)
        {
            // '*' always goes through the clipboard; the default register ('\0') does so only when
            // syncwrite is set.
            return chReg == '*' || (chReg == '\0' && Hub.Get().GetClipboards()->syncwrite);
        }

        private void StoreRegister(char chReg, string strText, TextRangeType type, bool bYank)
        {
            // '_' throws the text away and changes no register.
            if (chReg == '_')
                return;
            Register r = new Register() { text = strText, type = type };
            // An uppercase name appends to its lowercase register. If either part is linewise, the
            // result is linewise and each part ends with '\n', so "a" then "b\n" gives "a\nb\n".
            if (chReg >= 'A' && chReg <= 'Z')
            {
                Register rOld;
                chReg = char.ToLower(chReg);
                if (m_dRegisters.TryGetValue(chReg, out rOld))
                {
                    if (rOld.type == TextRangeType.VI_TRANGE_LINE || type == TextRangeType.VI_TRANGE_LINE)
                    {
                        r.type = TextRangeType.VI_TRANGE_LINE;
                        r.text = (rOld.text.EndsWith("\n") ? rOld.text : rOld.text + "\n") + (strText.EndsWith("\n") ? strText : strText + "\n");
                    }
                    else
                        r.text = rOld.text + strText;
                }
            }
            if (UsesClipboard(chReg))
            {
                DotNetSysClipboard* pClip = Hub.Get().GetSysClipboard();
                DotNetSysClipboard.SetText(r.text.Replace("\n", "\r\n"));
                // The hash and type are saved so that a later read of the same text gets its
                // original type back.
                pClip->uLastHash = DotNetSysClipboard.Hash(r.text);
                pClip->iLastType = (int)r.type;
            }
            if (chReg >= 'a' && chReg <= 'z')
                m_dRegisters[chReg] = r;
            // Only a yank into the default register also fills '0'; '"' is updated on every store.
            if (bYank && chReg == '\0')
                m_dRegisters['0'] = r;
            m_dRegisters['"'] = r;
        }

        private bool GetRegister(char chReg, out Register r)
        {
            if (UsesClipboard(chReg))
            {
                DotNetSysClipboard* pClip = Hub.Get().GetSysClipboard();
                r.text = DotNetSysClipboard.GetText().Replace("\r\n", "\n");
                uint uHash = DotNetSysClipboard.Hash(r.text);
                // If the clipboard text has the saved hash, the saved type is used; otherwise text
                // ending in '\n' is taken as linewise. An empty clipboard counts as a failed read.
                r.type = (uHash == pClip->uLastHash) ? (TextRangeType)pClip->iLastType
                    : (r.text.EndsWith("\n") ? TextRangeType.VI_TRANGE_LINE : TextRangeType.VI_TRANGE_CHAR);
                return r.text.Length > 0;
            }
            if (chReg == '\0')
                chReg = '"';
            // The default register reads '"', and names are lowercased, so 'A' reads what 'a'
            // holds.
            return m_dRegisters.TryGetValue(char.ToLower(chReg), out r);
        }
    }
}
