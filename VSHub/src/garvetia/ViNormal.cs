/*
 * Handles keys in normal and visual mode, building each command from the keys typed so far.
 * NormalKey adds every key to m_sbPending and parses the whole string again; Parse reports whether
 * it is complete, needs more keys or is invalid, and a complete Cmd goes to Execute or
 * ExecuteVisual. Execute wraps every change in an undo group and records its keys for '.', which
 * RepeatLastChange replays through Feed while m_bReplaying is set. ExecSimple runs commands that
 * are not operators, and most editing ones become ApplyOperator calls over a worked-out range.
 */
using System;
using VSHub;

namespace garvetia
{
    // Normal and visual mode: parsing a command from the typed keys and running it
    public sealed unsafe partial class ViInterpreter
    {
        /// <summary>
        /// NotSimple tells Parse that the keys are not a simple command and should be parsed as a
        /// motion next.
        /// </summary>
        private enum ParseResult { Ok, More, Bad, NotSimple }

        private struct Cmd
        {
            public char reg;
            public int count;           // 0: none typed
            public char op;             // d c y < > f(old), or '\0'
            public int opcount;
            public bool doubled;        // dd, cc, yy, <<, >>
            public string keys;         // the motion or command keys
            public string all;          // every key after the register and count
            public bool motion;         // a plain motion

            /// <summary>
            /// The two counts multiply: 2d3w gives 6, and a missing count counts as 1.
            /// </summary>
            public int Count1 { get { return Math.Max(1, count) * Math.Max(1, opcount); } }
            /// <summary>
            /// Total keeps 0 when neither count was typed, which motions such as G need.
            /// </summary>
            public int Total { get { return (count == 0 && opcount == 0) ? 0 : Count1; } }
        }

        /// <summary>
        /// Motions that are complete after a single key, used by ParseMotion.
        /// </summary>
        private const string c_strMotions1 = "hjklwbeWBE0^$GHML%;,nN*#|_+- \b\r" +
            "\uF701\uF702\uF703\uF704\uF705\uF706";
        /// <summary>
        /// Normal-mode commands that are complete after a single key, control characters included.
        /// </summary>
        private const string c_strSimple1 = "xXDCYsSpPJ~uiaIAoORvV.:\uF707\uF708\uF709" +
            "\u0012\u0016\u0005\u0019\u0006\u0002\u0004\u0015";
        /// <summary>
        /// The single-key commands accepted in visual mode, where d, c and y act on the selection
        /// and are not operators.
        /// </summary>
        private const string c_strVisualSimple1 = "dxXDyYcsCSR<>J~pPoOvV:\u0016";

        private void NormalKey(char chKey)
        {
            bool bVisual = m_pCore->visual.vmode != 0;
            // Escape first drops any pending keys; only with nothing pending does it leave visual
            // mode.
            if (chKey == Interceptor.KEY_ESC || chKey == CTRL_LBRACKET)
            {
                if (m_sbPending.Length > 0)
                {
                    m_sbPending.Length = 0;
                    m_pCore->pendingop = '\0';
                }
                else if (bVisual)
                    ExitVisual();
                return;
            }
            m_sbPending.Append(chKey);
            Cmd c;
            // The whole pending string is parsed again on every key, so no parser state is kept
            // between keys.
            ParseResult r = Parse(m_sbPending.ToString(), bVisual, out c);
            if (r == ParseResult.More)
            {
                // While more keys are needed, pendingop shows the waiting operator, or '\0' when
                // there is none.
                m_pCore->pendingop = c.op;
                return;
            }
            // The pending keys are cleared before the command runs, so a command that feeds keys
            // itself, such as '.', starts with nothing pending.
            m_sbPending.Length = 0;
            m_pCore->pendingop = '\0';
            if (r == ParseResult.Bad)
            {
                Error(null);
                return;
            }
            if (bVisual)
                ExecuteVisual(c);
            else
                Execute(c);
        }

        private static int ParseCount(string s, int i, out int nCount)
        {
            nCount = 0;
            // A leading 0 is not a count, since 0 is the motion to column 0; after another digit
            // it is: "10j" gives 10, while "0" leaves the count at 0 and the index where it was.
            while (i < s.Length && s[i] >= '0' && s[i] <= '9' && (s[i] != '0' || nCount > 0))
            {
                nCount = nCount * 10 + (s[i] - '0');
                ++i;
            }
            return i;
        }

        private ParseResult Parse(string s, bool bVisual, out Cmd c)
        {
            c = new Cmd();
            int i = 0;
            // A leading quote names a register and needs one more key; an invalid name makes the
            // whole command invalid.
            if (s[0] == '"')
            {
                if (s.Length < 2)
                    return ParseResult.More;
                c.reg = s[1];
                if (!IsRegisterName(c.reg))
                    return ParseResult.Bad;
                i = 2;
            }
            i = ParseCount(s, i, out c.count);
            if (i >= s.Length)
                return ParseResult.More;
            c.all = s.Substring(i);
            if (!bVisual)
            {
                // Operators exist only in normal mode; zf is stored as the operator 'f'.
                if ("dcy<>".IndexOf(s[i]) >= 0)
                    c.op = s[i++];
                else if (s[i] == 'z' && i + 1 < s.Length && s[i + 1] == 'f')
                {
                    c.op = 'f';
                    i += 2;
                }
                if (c.op != '\0')
                {
                    // A second count may follow the operator, as in d3w.
                    i = ParseCount(s, i, out c.opcount);
                    if (i >= s.Length)
                        return ParseResult.More;
                    c.keys = s.Substring(i);
                    // The operator key typed again, as in dd or >>, makes a linewise command that
                    // must end there.
                    if (c.keys[0] == c.op)
                    {
                        c.doubled = true;
                        return c.keys.Length == 1 ? ParseResult.Ok : ParseResult.Bad;
                    }
                    // An operator's motion may also be an iw or aw text object.
                    return ParseMotion(c.keys, true);
                }
            }
            c.keys = s.Substring(i);
            // Simple commands are tried first; whatever they do not claim is parsed as a motion.
            ParseResult r = ParseSimple(c.keys, bVisual);
            if (r != ParseResult.NotSimple)
                return r;
            c.motion = true;
            return ParseMotion(c.keys, bVisual);
        }

        private static ParseResult Complete(string s, int nLength)
        {
            // Fewer keys than needed asks for more, the exact number is complete and any extra
            // keys make the command invalid.
            return (s.Length < nLength) ? ParseResult.More : (s.Length == nLength ? ParseResult.Ok : ParseResult.Bad);
        }

        private static ParseResult ParseSimple(string s, bool bVisual)
        {
            char ch = s[0];
            if ((bVisual ? c_strVisualSimple1 : c_strSimple1).IndexOf(ch) >= 0)
                return Complete(s, 1);
            switch (ch)
            {
                case 'r':
                case 'm':
                    // r and m take one character after them; in visual mode m is not handled as a
                    // simple command.
                    return (bVisual && ch == 'm') ? ParseResult.NotSimple : Complete(s, 2);
                case 'g':
                    if (s.Length < 2)
                        return ParseResult.More;
                    // Only gv and gJ are simple commands; every other g key is left to the motion
                    // parser.
                    return ("vJ".IndexOf(s[1]) >= 0) ? Complete(s, 2) : ParseResult.NotSimple;
                case 'z':
                    if (s.Length < 2)
                        return ParseResult.More;
                    // An unknown z key is invalid at once instead of being tried as a motion.
                    return ((bVisual ? "f" : "ocaAMRdtzb\r.-").IndexOf(s[1]) >= 0) ? Complete(s, 2) : ParseResult.Bad;
                case CTRL_W:
                    return bVisual ? ParseResult.NotSimple : Complete(s, 2);
                case 'Z':
                    return bVisual ? ParseResult.NotSimple : Complete(s, 2);
                case '/':
                case '?':
                    return Complete(s, 1);
            }
            return ParseResult.NotSimple;
        }

        private static ParseResult ParseMotion(string s, bool bObject)
        {
            char ch = s[0];
            if (c_strMotions1.IndexOf(ch) >= 0 || ch == '/' || ch == '?')
                return Complete(s, 1);
            switch (ch)
            {
                case 'f': case 'F': case 't': case 'T': case '\'': case '`':
                    return Complete(s, 2);
                case 'g':
                    if (s.Length < 2)
                        return ParseResult.More;
                    // These are the only g motions; any other second key is invalid.
                    return ("g0^$jkeE_".IndexOf(s[1]) >= 0) ? Complete(s, 2) : ParseResult.Bad;
                case 'i':
                case 'a':
                    // iw and aw are accepted only after an operator or in visual mode.
                    if (!bObject)
                        return ParseResult.Bad;
                    if (s.Length < 2)
                        return ParseResult.More;
                    return ("wW".IndexOf(s[1]) >= 0) ? Complete(s, 2) : ParseResult.Bad;
            }
            return ParseResult.Bad;
        }

        private static bool IsChange(Cmd c)
        {
            // Decides both undo grouping and recording for '.': motions are never changes, and
            // neither are the yank and fold operators.
            if (c.motion)
                return false;
            if (c.op != '\0')
                return c.op != 'y' && c.op != 'f';
            string s = c.keys;
            // The private-use key that ExecSimple treats like x counts as a change too, as do r
            // and gJ.
            return "xXDCsSpPJ~iaIAoOR".IndexOf(s[0]) >= 0 || s[0] == '\uF709' || s[0] == 'r' || s == "gJ";
        }

        private void Execute(Cmd c)
        {
            bool bChange = IsChange(c);
            if (bChange && !m_bReplaying)
            {
                // Only the keys after the register and count are recorded; the count and register
                // are kept apart so a count given to '.' can replace the recorded one.
                m_sbRecording = new System.Text.StringBuilder(c.all);
                m_nLastChangeCount = c.count;
                m_chLastChangeReg = c.reg;
            }
            if (bChange)
            {
                // The whole change, including any insert that follows, is undone as one step.
                m_qBA.BegUndoGroup();
                WarnIfReadOnly();
            }

            bool bOk = (c.op != '\0') ? ExecOperator(c) : (c.motion ? DoMotionCmd(c) : ExecSimple(c));

            if (bChange)
            {
                if ((ViMode)m_pCore->mode == ViMode.VI_MODE_MAP)
                {
                    // The operator waits for its search; that change is not repeated with '.'
                    m_qBA.EndUndoGroup();
                    m_sbRecording = null;
                }
                else if ((ViMode)m_pCore->mode == ViMode.VI_MODE_INSERT && bOk)
                    m_bInsertGroupOpen = true;
                else
                {
                    m_qBA.EndUndoGroup();
                    // Only a change that worked becomes the last change, and a replay never
                    // replaces the recording it came from.
                    if (bOk && !m_bReplaying)
                        FinishRecording();
                }
            }
        }

        // A change ends here unless it went on into insert mode, which ends its undo group
        private void EndChange()
        {
            if ((ViMode)m_pCore->mode == ViMode.VI_MODE_INSERT)
                m_bInsertGroupOpen = true;
            else
                m_qBA.EndUndoGroup();
        }

        /// <summary>
        /// The recording becomes the last change only if one is in progress; either way it is
        /// dropped.
        /// </summary>
        private void FinishRecording()
        {
            if (m_sbRecording != null)
                m_strLastChange = m_sbRecording.ToString();
            m_sbRecording = null;
        }

        private void WarnIfReadOnly()
        {
            // The warning is only a message; the change still goes ahead, and a preference turns
            // it off.
            if (m_qBA.IsReadOnly() && !CommonFuncs.GetPreference(Preference.PreventReadOnlyWarning))
                m_strMessage = "W10: Warning: Changing a readonly file";
        }

        // Runs a command that is not an operator; false when it failed
        private bool ExecSimple(Cmd c)
        {
            string s = c.keys;
            int n = Math.Max(1, c.count);
            VI_TPos pos = Cursor;
            uint uLen = Len(pos.line);
            switch (s[0])
            {
                case 'x':
                case '\uF709':
                    if (uLen == 0)
                        return Fail();
                    // x deletes up to n characters and stops at the line end: 5x at column 8 of a
                    // ten-character line deletes 2.
                    return ApplyOperator('d', c.reg, pos, Pos(pos.line, Math.Min(uLen, pos.col + (uint)n)), false);
                case 'X':
                    if (pos.col == 0)
                        return Fail();
                    // X deletes up to n characters before the cursor and stops at column 0.
                    return ApplyOperator('d', c.reg, Pos(pos.line, pos.col - Math.Min(pos.col, (uint)n)), pos, false);
                case 'D':
                case 'C':
                    {
                        // D and C run to the end of the line n-1 below, clamped to the last line.
                        uint uLast = Math.Min(pos.line + (uint)n - 1, NumLines - 1);
                        return ApplyOperator(s[0] == 'D' ? 'd' : 'c', c.reg, pos, Pos(uLast, Len(uLast)), false);
                    }
                case 's':
                    // s on an empty line changes an empty range, which only enters insert mode.
                    if (uLen == 0)
                        return ApplyOperator('c', c.reg, pos, pos, false);
                    return ApplyOperator('c', c.reg, pos, Pos(pos.line, Math.Min(uLen, pos.col + (uint)n)), false);
                case 'S':
                case 'Y':
                    {
                        uint uLast = pos.line + (uint)n - 1;
                        if (uLast >= NumLines)
                            return Fail();
                        // S and Y are linewise over n lines and, unlike D, fail when there are not
                        // enough lines.
                        return ApplyOperator(s[0] == 'S' ? 'c' : 'y', c.reg, pos, Pos(uLast, 0), true);
                    }
                case 'p':
                case 'P':
                    return Put(c.reg, n, s[0] == 'p');
                case 'J':
                    // J joins at least two lines; the count gives the number of lines, not the
                    // number of joins.
                    return Join(pos.line, Math.Max(2, n), true);
                case 'g':
                    if (s[1] == 'J')
                        return Join(pos.line, Math.Max(2, n), false);
                    // The only other g simple command is gv.
                    return ReselectVisual();
                case 'r':
                    return ReplaceChars(s[1], n);
                case '~':
                    // The count is clamped to the characters left on the line, so with none left
                    // ToggleCase gets 0 and fails.
                    return ToggleCase(pos, Math.Min((uint)n, uLen - Math.Min(uLen, pos.col)), true);
                case 'u':
                    for (int i = 0; i < n; ++i)
                        if (!m_qBA.Undo())
                            return Fail("Already at oldest change");
                    return true;
                case CTRL_R:
                    for (int i = 0; i < n; ++i)
                        m_qBA.Redo();
                    return true;
                case '.':
                    return RepeatLastChange(c.count);
                case 'i': case 'a': case 'I': case 'A': case 'o': case 'O': case 'R':
                    StartInsert(s[0], n);
                    return true;
                case 'v':
                    StartVisual(TextRangeType.VI_TRANGE_CHAR);
                    return true;
                case 'V':
                    StartVisual(TextRangeType.VI_TRANGE_LINE);
                    return true;
                case CTRL_V:
                    StartVisual(TextRangeType.VI_TRANGE_BLOCK);
                    return true;
                case ':':
                case '/':
                case '?':
                    EnterCmdLine(s[0], c);
                    return true;
                case 'm':
                    if (!char.IsLetter(s[1]) && s[1] != '\'' && s[1] != '`')
                        return Fail();
                    // m` stores the jump mark, the same mark that '' and `` jump to.
                    m_qBA.SetLocalMark((sbyte)(s[1] == '`' ? '\'' : s[1]), pos);
                    return true;
                case 'z':
                    return ExecZ(s[1], c.count);
                case CTRL_W:
                    return ExecWindow(s[1]);
                case 'Z':
                    if (s[1] == 'Z')
                        return ExecuteExLine(m_pCore, m_qBA, "wq") == null;
                    if (s[1] == 'Q')
                        return ExecuteExLine(m_pCore, m_qBA, "q!") == null;
                    return Fail();
                default:
                    // The remaining simple keys are the scrolling commands.
                    return Scroll(s[0], c.count);
            }
        }

        private bool Fail()
        {
            Error(null);
            return false;
        }

        private bool Fail(string strMessage)
        {
            Error(strMessage);
            return false;
        }

        private bool RepeatLastChange(int nCount)
        {
            // During a replay '.' refuses, so a replay cannot start another one.
            if (m_strLastChange == null || m_bReplaying)
                return Fail();
            // The keys are rebuilt with the register, then a count, with a count given to '.'
            // taking the place of the recorded one, then the recorded keys: after 3dw, typing 2.
            // feeds "2dw".
            string strKeys = (m_chLastChangeReg != '\0' ? "\"" + m_chLastChangeReg : "")
                + (nCount > 0 ? nCount.ToString() : (m_nLastChangeCount > 0 ? m_nLastChangeCount.ToString() : ""))
                + m_strLastChange;
            m_bReplaying = true;
            try
            {
                // The keys go through normal key handling again, so the change is parsed and run
                // exactly as when it was typed.
                Feed(strKeys);
            }
            finally
            {
                // The flag is cleared even when Feed throws.
                m_bReplaying = false;
            }
            return true;
        }

        private bool ReplaceChars(char ch, int n)
        {
            VI_TPos pos = Cursor;
            // Control characters are refused, as is a count that would run past the line: 3rx at
            // column 8 of a ten-character line fails.
            if (ch < ' ' || pos.col + (uint)n > Len(pos.line))
                return Fail();
            for (int i = 0; i < n; ++i)
                m_qBA.ReplaceWithChar(Pos(pos.line, pos.col + (uint)i), ch);
            // The cursor ends on the last character replaced.
            Cursor = Pos(pos.line, pos.col + (uint)n - 1);
            return true;
        }

        // Switches the case of n characters from pos; with bAdvance the cursor moves past them
        private bool ToggleCase(VI_TPos pos, uint n, bool bAdvance)
        {
            if (n == 0)
                return Fail();
            for (uint u = 0; u < n; ++u)
            {
                char ch = m_qBA.GetChar(pos.line, pos.col + u);
                // Characters without case come out the same and are not written back.
                char chNew = char.IsUpper(ch) ? char.ToLower(ch) : char.ToUpper(ch);
                if (chNew != ch)
                    m_qBA.ReplaceWithChar(Pos(pos.line, pos.col + u), chNew);
            }
            Cursor = bAdvance ? Pos(pos.line, pos.col + n) : pos;
            return true;
        }

        // Joins n lines starting at uLine
        private bool Join(uint uLine, int n, bool bSpaces)
        {
            if (uLine + 1 >= NumLines)
                return Fail();
            // Each join pulls the next line up onto uLine, so the same line is joined n-1 times,
            // clamped to the lines below it: 5J on the second-to-last line joins once.
            int nJoins = (int)Math.Min((uint)n - 1, NumLines - 1 - uLine);
            for (int i = 0; i < nJoins; ++i)
                m_qBA.JoinLines(uLine, bSpaces);
            return true;
        }

        private bool ExecZ(char ch, int nCount)
        {
            VI_TPos pos = Cursor;
            switch (ch)
            {
                case 'o': Cursor = m_qBA.OpenFold(pos); break;
                case 'c': Cursor = m_qBA.CloseFold(pos); break;
                case 'a': Cursor = m_qBA.ToggleFold(pos); break;
                case 'A': Cursor = m_qBA.ToggleFoldRecursive(pos); break;
                case 'M': Cursor = m_qBA.CloseAllFolds(); break;
                case 'R': Cursor = m_qBA.OpenAllFolds(); break;
                case 'd': Cursor = m_qBA.RemoveFold(pos); break;
                default:
                    // A count picks a one-based line, clamped to the buffer.
                    if (nCount > 0)
                        pos = Pos(Math.Min((uint)nCount, NumLines) - 1, pos.col);
                    if (ch == '\r' || ch == '.' || ch == '-')
                        pos = m_qBA.GetPosSoftBOL(pos.line);
                    Cursor = pos;
                    // zt and z followed by Enter put the line at the top, zb and z- at the bottom,
                    // and the other keys in the middle; Enter, '.' and '-' also move the cursor to
                    // the first non-blank.
                    m_qBA.SetToScreenLine(pos, (ch == 't' || ch == '\r') ? ViScreenLine.VI_SL_TOP
                        : ((ch == 'b' || ch == '-') ? ViScreenLine.VI_SL_BOTTOM : ViScreenLine.VI_SL_MIDDLE));
                    break;
            }
            return true;
        }

        private bool ExecWindow(char ch)
        {
            switch (ch)
            {
                case 's': case 'S': case (char)19: m_qBA.WindowSplit(); break;
                case 'w': case 'W': case CTRL_W: m_qBA.WindowNext(); break;
                case 'k': case '\uF703': case (char)11: m_qBA.WindowUp(); break;
                case 'j': case '\uF704': case (char)10: m_qBA.WindowDown(); break;
                case 'c': case 'q': m_qBA.WindowClose(); break;
                // Any other window key fails.
                default: return Fail();
            }
            return true;
        }

        // Scrolling keeps the cursor on the screen
        private bool Scroll(char ch, int nCount)
        {
            int n = Math.Max(1, nCount);
            VI_TPos pos = Cursor;
            switch (ch)
            {
                case CTRL_E:
                    m_qBA.ScrollDown((uint)n);
                    break;
                case CTRL_Y:
                    m_qBA.ScrollUp((uint)n);
                    break;
                case CTRL_F:
                case '\uF708':
                    for (int i = 0; i < n; ++i)
                        m_qBA.ScrollPageDown();
                    break;
                case CTRL_B:
                case '\uF707':
                    for (int i = 0; i < n; ++i)
                        m_qBA.ScrollPageUp();
                    break;
                case CTRL_D:
                case CTRL_U:
                    {
                        // CTRL_D and CTRL_U scroll by the count or else half the screen, at least
                        // one line, and move the cursor the same number of lines to the first
                        // non-blank.
                        uint uLines = (nCount > 0) ? (uint)nCount : Math.Max(1, m_qBA.GetNumScreenLines() / 2);
                        if (ch == CTRL_D)
                        {
                            // Scrolling down fails on the last line and scrolling up on the first,
                            // before anything moves.
                            if (pos.line + 1 >= NumLines)
                                return Fail();
                            m_qBA.ScrollDown(uLines);
                            pos.line = Math.Min(pos.line + uLines, NumLines - 1);
                        }
                        else
                        {
                            if (pos.line == 0)
                                return Fail();
                            m_qBA.ScrollUp(uLines);
                            pos.line -= Math.Min(pos.line, uLines);
                        }
                        Cursor = m_qBA.GetPosSoftBOL(pos.line);
                        return true;
                    }
                default:
                    return Fail();
            }
            // After the other scrolls the cursor is moved onto the visible screen, keeping close
            // to curswant.
            Cursor = m_qBA.GetClosestOnScreen(pos, m_qBA.GetViPerViewMemory()->curswant);
            return true;
        }
    }
}
