/*
 * EnterCmdLine saves the line type, the start cursor and the waiting Cmd, then switches the core
 * to VI_MODE_MAP. CmdLineKey edits the text and redoes the incremental search after each change.
 * On Enter it runs ExecuteExLine or SearchCommand from the saved start. FindPattern and FindOnce
 * scan line by line with a Regex from ViNative.ToRegex, and wrap only when the buffer kind's
 * wrapscan allows it. The last search is kept both as a string and as a native search_t, which
 * SetLastSearch updates together.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.TextManager.Interop;
using VSHub;

namespace garvetia
{
    // The command line: ex commands after ':', searches after '/' and '?', and the search motions
    public sealed unsafe partial class ViInterpreter
    {
        /// <summary>
        /// Holds ':', '/' or '?', the key that opened the line; anything other than ':' is treated
        /// as a search.
        /// </summary>
        private char m_chCmdLineType;
        private readonly StringBuilder m_sbCmdLine = new StringBuilder();
        private VI_TPos m_posCmdLineStart;
        /// <summary>
        /// The command that was waiting when the line opened. Its op and counts turn a search into
        /// an operator's motion.
        /// </summary>
        private Cmd m_cmdLinePending;

        private search_t* m_pLastSearch;
        private string m_strLastSearch;
        /// <summary>
        /// m_strLastSearch being null means no search has been done yet, which SearchNext and an
        /// empty pattern both report as E35.
        /// </summary>
        private bool m_bLastSearchBackward;

        private void EnterCmdLine(char chType, Cmd c)
        {
            m_chCmdLineType = chType;
            m_sbCmdLine.Length = 0;
            // Saved so that Esc, Backspace on an empty line and Enter can put the cursor back, and
            // so that searches start from here.
            m_posCmdLineStart = Cursor;
            m_cmdLinePending = c;
            m_pCore->mode = (int)ViMode.VI_MODE_MAP;
        }

        private void LeaveCmdLine()
        {
            m_pCore->mode = (int)ViMode.VI_MODE_NORMAL;
            // Any incremental highlight is removed whenever the line closes, whichever way it
            // closes.
            m_qBA.RemoveIncSearch();
        }

        private void CmdLineKey(char chKey)
        {
            switch (chKey)
            {
                case Interceptor.KEY_ESC:
                case CTRL_LBRACKET:
                    LeaveCmdLine();
                    Cursor = m_posCmdLineStart;
                    return;
                case '\r':
                    {
                        string strLine = m_sbCmdLine.ToString();
                        LeaveCmdLine();
                        // The cursor goes back to the start before the line runs, so a search
                        // counts from where it was opened, not from the incremental match.
                        Cursor = m_posCmdLineStart;
                        if (m_chCmdLineType == ':')
                        {
                            string strError = ExecuteExLine(m_pCore, m_qBA, strLine);
                            if (strError != null)
                                Fail(strError);
                        }
                        else
                            SearchCommand(strLine);
                        return;
                    }
                case '\b':
                    // Backspace on an empty line cancels, just like Esc.
                    if (m_sbCmdLine.Length == 0)
                    {
                        LeaveCmdLine();
                        Cursor = m_posCmdLineStart;
                        return;
                    }
                    m_sbCmdLine.Length--;
                    break;
                default:
                    // Control characters and the special keys from KEY_ESC up are ignored and do
                    // not rerun the incremental search.
                    if (chKey < ' ' || chKey >= '\uF700')
                        return;
                    m_sbCmdLine.Append(chKey);
                    break;
            }
            // Reached only after the text has changed, by typing or by Backspace.
            IncSearch();
        }

        // While a search is typed, its first match is highlighted and the cursor goes there
        private void IncSearch()
        {
            // Ex lines never search, and searches only preview when the incsearch option is on.
            if (m_chCmdLineType == ':' || !m_pCore->incsearch)
                return;
            VI_TPos posMatch;
            uint uLength;
            bool bWrapped;
            // The preview finds the first match from the start position in the line's direction.
            // An empty or unmatched pattern clears the highlight and returns the cursor.
            if (m_sbCmdLine.Length > 0 && FindPattern(m_sbCmdLine.ToString(), m_chCmdLineType == '?', m_posCmdLineStart, 1, out posMatch, out uLength, out bWrapped))
            {
                // The highlight covers uLength characters on the match line, so a 3-character
                // match at (4,10) ends at (4,13).
                m_qBA.SetIncSearch(posMatch, Pos(posMatch.line, posMatch.col + uLength));
                Cursor = posMatch;
            }
            else
            {
                m_qBA.RemoveIncSearch();
                Cursor = m_posCmdLineStart;
            }
        }

        private void SetLastSearch(string strPattern, bool bBackward)
        {
            m_strLastSearch = strPattern;
            m_bLastSearchBackward = bBackward;
            // The managed string and the native search_t are both updated, so n, N and the
            // highlight use the same pattern.
            ViNative.SetPattern(m_pLastSearch, strPattern);
            m_pLastSearch->backward = bBackward ? 1 : 0;
        }

        // '/' or '?' typed and ended with Enter: a motion, or the motion of a waiting operator
        private void SearchCommand(string strPattern)
        {
            // An empty '/' or '?' repeats the last pattern, but in the direction just typed.
            if (strPattern.Length == 0)
            {
                if (m_strLastSearch == null)
                {
                    Fail("E35: No previous regular expression");
                    return;
                }
                strPattern = m_strLastSearch;
            }
            SetLastSearch(strPattern, m_chCmdLineType == '?');
            Cmd c = m_cmdLinePending;
            VI_TPos pos = m_posCmdLineStart;
            // Counts of 0 mean 1. With count 3 and opcount 2, the 6th match is the target.
            if (!SearchNext(ref pos, false, Math.Max(1, c.count) * Math.Max(1, c.opcount)))
            {
                Fail(m_strMessage);
                return;
            }
            if (c.op == '\0')
            {
                Cursor = pos;
                SetCurswant();
                return;
            }
            // Operators other than y and f are wrapped in one undo group, which EndChange closes.
            bool bChange = c.op != 'y' && c.op != 'f';
            if (bChange)
                m_qBA.BegUndoGroup();
            // Passed as exclusive, spanning from the start position to the match.
            ApplyMotionOperator(c.op, c.reg, m_posCmdLineStart, pos, MotionKind.Exclusive);
            if (bChange)
                EndChange();
        }

        // n and N (bReverse)
        private bool SearchNext(ref VI_TPos pos, bool bReverse, int nCount)
        {
            if (m_strLastSearch == null)
            {
                m_strMessage = "E35: No previous regular expression";
                return false;
            }
            // N flips the stored direction: after '?' (backward) N searches forward, and after '/'
            // it searches backward.
            bool bBackward = m_bLastSearchBackward ^ bReverse;
            VI_TPos posMatch;
            uint uLength;
            bool bWrapped;
            if (!FindPattern(m_strLastSearch, bBackward, pos, nCount, out posMatch, out uLength, out bWrapped))
            {
                m_strMessage = "E486: Pattern not found: " + m_strLastSearch;
                return false;
            }
            if (bWrapped)
                m_strMessage = bBackward ? "search hit TOP, continuing at BOTTOM" : "search hit BOTTOM, continuing at TOP";
            // The jump mark is set at the old position before pos moves, and only when the search
            // succeeds.
            SetJumpMark();
            pos = posMatch;
            m_qBA.HighlightSearch(m_pLastSearch, m_pCore->ignorecase, m_pCore->smartcase);
            return true;
        }

        // * and #: the keyword under or after the cursor, as a whole word
        private bool SearchWord(ref VI_TPos pos, bool bBackward, int nCount)
        {
            string strLine = LineText(pos.line);
            int iBeg = (int)pos.col;
            // Moves right to the first keyword character at or after the cursor; if none is left
            // on the line, the result is E348.
            while (iBeg < strLine.Length && !IsKeyword(strLine[iBeg]))
                ++iBeg;
            if (iBeg >= strLine.Length)
            {
                m_strMessage = "E348: No string under cursor";
                return false;
            }
            while (iBeg > 0 && IsKeyword(strLine[iBeg - 1]))
                --iBeg;
            int iEnd = iBeg;
            while (iEnd < strLine.Length && IsKeyword(strLine[iEnd]))
                ++iEnd;
            // For example, with the cursor on col 1 of "a  foo_1 x": iBeg moves to 3 and stays
            // there when stepping back, iEnd stops at 8, and the pattern becomes \<foo_1\>.
            SetLastSearch("\\<" + strLine.Substring(iBeg, iEnd - iBeg) + "\\>", bBackward);
            // pos starts at the word's first column, so the word under the cursor is never itself
            // the first match, in either direction.
            pos.col = (uint)iBeg;
            return SearchNext(ref pos, false, nCount);
        }

        private static bool IsKeyword(char ch)
        {
            return char.IsLetterOrDigit(ch) || ch == '_';
        }

        private bool WrapScan()
        {
            // Text buffers and other buffers have separate wrapscan settings.
            return m_qBA.GetViOptions()->textbuffer ? m_pCore->wrapscan_text : m_pCore->wrapscan_other;
        }

        // The nCount-th match of the pattern after (or before) posFrom
        private bool FindPattern(string strPattern, bool bBackward, VI_TPos posFrom, int nCount, out VI_TPos posMatch, out uint uLength, out bool bWrapped)
        {
            posMatch = posFrom;
            uLength = 0;
            bWrapped = false;
            Regex qRegex = ViNative.ToRegex(strPattern, m_pCore->ignorecase, m_pCore->smartcase);
            // A pattern that ToRegex rejects gives no match.
            if (qRegex == null)
                return false;
            // Each round starts from the previous match, so nCount 3 gives the third match in the
            // search direction.
            for (int i = 0; i < nCount; ++i)
            {
                if (!FindOnce(qRegex, bBackward, ref posMatch, out uLength, ref bWrapped))
                    return false;
            }
            return true;
        }

        private bool FindOnce(Regex qRegex, bool bBackward, ref VI_TPos pos, out uint uLength, ref bool bWrapped)
        {
            uint uLines = NumLines;
            uLength = 0;
            // d runs from 0 to uLines inclusive, so the start line is visited twice. At d 0 only
            // the part past the cursor is searched; at d uLines, after a full wrap, the rest is
            // searched.
            for (uint d = 0; d <= uLines; ++d)
            {
                uint uLine;
                if (bBackward)
                    uLine = (pos.line >= d) ? pos.line - d : pos.line + uLines - d;
                else
                    uLine = (pos.line + d < uLines) ? pos.line + d : pos.line + d - uLines;
                if (bBackward ? d > pos.line : pos.line + d >= uLines)
                {
                    if (!WrapScan())
                        return false;
                    bWrapped = true;
                }
                Match qFound = null;
                foreach (Match m in qRegex.Matches(LineText(uLine)))
                {
                    uint uCol = (uint)m.Index;
                    bool bBefore = uCol < pos.col, bAfter = uCol > pos.col;
                    // On the start line, only matches strictly after the cursor (forward) or
                    // strictly before it (backward) count. On the revisit, only the other side
                    // counts. Other lines accept any match.
                    bool bOk = (d == 0) ? (bBackward ? bBefore : bAfter) : (d == uLines ? (bBackward ? !bBefore : !bAfter) : true);
                    if (!bOk)
                        continue;
                    qFound = m;
                    // Forward takes the first acceptable match on the line; backward keeps going
                    // and ends with the last one.
                    if (!bBackward)
                        break;
                }
                if (qFound != null)
                {
                    pos = Pos(uLine, (uint)qFound.Index);
                    uLength = (uint)qFound.Length;
                    return true;
                }
            }
            return false;
        }

        //
        // Ex commands
        //

        public string ExecuteExLine(ViCore* pCore, BufAccess qBA, string strLine)
        {
            m_pCore = pCore;
            m_qBA = qBA;
            string s = strLine.Trim();
            // Any number of leading colons is dropped. An empty line, or one starting with '"', is
            // a comment and does nothing.
            while (s.StartsWith(":"))
                s = s.Substring(1).TrimStart();
            if (s.Length == 0 || s[0] == '"')
                return null;

            int i = 0;
            while (i < s.Length && char.IsDigit(s[i]))
                ++i;
            // A line of digits only is a line number. It is clamped to 1..NumLines and made
            // zero-based, so :0 goes to the first line and :500 in a 40-line buffer goes to line
            // index 39.
            if (i > 0 && i == s.Length)
            {
                if (qBA == null)
                    return "E32: No file name";
                SetJumpMark();
                Cursor = qBA.GetPosSoftBOL(Math.Min(Math.Max(1u, uint.Parse(s)), NumLines) - 1);
                SetCurswant();
                return null;
            }
            // The name is the run of letters after any digits. A '!' after it is accepted and then
            // ignored.
            while (i < s.Length && char.IsLetter(s[i]))
                ++i;
            string strName = s.Substring(0, i);
            if (i < s.Length && s[i] == '!')
                ++i;
            string strArgs = s.Substring(i).Trim();
            // Unknown names, and names that start with digits, fall through to E492.
            switch (strName)
            {
                case "w":
                case "write":
                    Hub.Get().ExecuteDTECommand("File.SaveSelectedItems", false);
                    return null;
                case "q":
                case "quit":
                case "clo":
                case "close":
                    Hub.Get().ExecuteDTECommand("File.Close", false);
                    return null;
                case "wq":
                case "x":
                case "xit":
                case "exi":
                case "exit":
                    // Saving must come before closing
                    Hub.Get().ExecuteDTECommand("File.SaveSelectedItems", false);
                    Hub.Get().ExecuteDTECommand("File.Close", false);
                    return null;
                case "e":
                case "edit":
                    // Any argument is appended to the Edit.OpenFile command text.
                    Hub.Get().ExecuteDTECommand(strArgs.Length > 0 ? "Edit.OpenFile " + strArgs : "Edit.OpenFile", false);
                    return null;
                case "se":
                case "set":
                    return SetOptions(strArgs);
            }
            return "E492: Not an editor command: " + s;
        }

        // The core option of this name, or null
        private byte* OptionPtr(string strName)
        {
            // Returns a pointer into the core so that :set can read and write the option in place.
            // hlsearch is a byte field, and the others are cast to byte*.
            switch (strName)
            {
                case "hlsearch": case "hls": return &m_pCore->hlsearch;
                case "incsearch": case "is": return (byte*)&m_pCore->incsearch;
                case "ignorecase": case "ic": return (byte*)&m_pCore->ignorecase;
                case "smartcase": case "scs": return (byte*)&m_pCore->smartcase;
                case "list": return (byte*)&m_pCore->list;
                case "cindent": case "cin": return (byte*)&m_pCore->cindent;
                case "errorbells": case "eb": return (byte*)&m_pCore->errorbells;
                case "quickyiw": return (byte*)&m_pCore->quickyiw;
                case "escnormal": return (byte*)&m_pCore->escnormal;
                case "wrapscan": case "ws":
                    // wrapscan picks the copy for the current buffer kind, and with no buffer the
                    // text copy is used.
                    if (m_qBA != null && !m_qBA.GetViOptions()->textbuffer)
                        return (byte*)&m_pCore->wrapscan_other;
                    return (byte*)&m_pCore->wrapscan_text;
            }
            return null;
        }

        // :set {option}, no{option}, inv{option}, {option}!, {option}?
        private string SetOptions(string strArgs)
        {
            foreach (string strToken in strArgs.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string strName = strToken;
                bool bQuery = strName.EndsWith("?"), bToggle = strName.EndsWith("!");
                if (bQuery || bToggle)
                    strName = strName.Substring(0, strName.Length - 1);
                byte value = 1;
                // The no and inv prefixes are tried only when the whole token is not an option:
                // nohls sets hls to 0, and invic toggles ic.
                if (OptionPtr(strName) == null && strName.StartsWith("no"))
                {
                    strName = strName.Substring(2);
                    value = 0;
                }
                else if (OptionPtr(strName) == null && strName.StartsWith("inv"))
                {
                    strName = strName.Substring(3);
                    bToggle = true;
                }
                byte* pOption = OptionPtr(strName);
                if (pOption == null)
                    return "E518: Unknown option: " + strToken;
                if (bQuery)
                {
                    // A query only sets the message, such as "  hls" when on and "nohls" when off;
                    // the option itself is not changed.
                    m_strMessage = (*pOption != 0 ? "  " : "no") + strName;
                    continue;
                }
                *pOption = bToggle ? (byte)(*pOption != 0 ? 0 : 1) : value;
                if (strName == "wrapscan" || strName == "ws")
                {
                    // With no buffer, the text copy was set above and is mirrored to the other
                    // copy, so both agree.
                    if (m_qBA == null)
                        m_pCore->wrapscan_other = m_pCore->wrapscan_text;
                }
                else if (pOption == &m_pCore->hlsearch && m_qBA != null)
                    m_qBA.GainedAttention();
                else if (pOption == (byte*)&m_pCore->list)
                    SetVisibleWhitespace(m_pCore->list);
            }
            return null;
        }

        // :set list shows the editor's whitespace
        private void SetVisibleWhitespace(bool bVisible)
        {
            IVsTextManager qTextManager = Hub.Get().GetEditorServices().GetTextManager();
            VIEWPREFERENCES[] aViewPrefs = { new VIEWPREFERENCES() };
            // Preference-change handling in the Hub is switched off around the write and back on
            // after it, even when the read fails.
            Hub.Get().DisableUserPreferencesChangedHandling();
            // 0 is S_OK. Only then is the whitespace flag changed and written back, with the other
            // preferences kept as they were read.
            if (qTextManager.GetUserPreferences(aViewPrefs, null, null, null) == 0)
            {
                aViewPrefs[0].fVisibleWhitespace = bVisible ? 1u : 0u;
                qTextManager.SetUserPreferences(aViewPrefs, null, null, null);
            }
            Hub.Get().EnableUserPreferencesChangedHandling();
        }
    }
}
