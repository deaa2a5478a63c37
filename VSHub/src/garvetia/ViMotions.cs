/*
 * Implements the vi motions, the word text objects and the operators that act on them.
 * ExecOperator sorts an operator command into a doubled operator, a search, an iw/aw object, the
 * special cw case or a plain motion. For a plain motion, Motion moves a copy of the cursor and
 * reports whether the span is exclusive, inclusive or linewise; ApplyMotionOperator turns that
 * into a range, and ApplyOperator fills the register and edits the buffer through m_qBA. The word
 * motions all share the character classes of Cls and the one-step walkers Inc and Dec. Vertical
 * motions read the per-view curswant, f/t/T/F save their key and character for ; and , and jumping
 * motions first store the jump mark.
 */
using System;
using VSHub;

namespace garvetia
{
    // Motions, text objects and the operators that act on them
    public sealed unsafe partial class ViInterpreter
    {
        /// <summary>
        /// Exclusive leaves out the character at the end position, Inclusive takes it in because
        /// ApplyMotionOperator adds one column, and Linewise takes whole lines whatever the columns
        /// are.
        /// </summary>
        private enum MotionKind { Exclusive, Inclusive, Linewise }

        // A motion run from the normal command loop moves the cursor
        private bool DoMotionCmd(Cmd c)
        {
            VI_TPos pos = Cursor;
            MotionKind kind;
            bool bKeepCurswant;
            // bOp is false here, so l stops on the last character and w does not stop at a line
            // end. c.Total stays 0 when no count was typed, which lets G and gg tell "no count"
            // apart from a count of 1.
            bool bOk = Motion(c.keys, c.Total, false, ref pos, out kind, out bKeepCurswant);
            if (!bOk)
                return Fail(m_strMessage);
            Cursor = pos;
            // Vertical motions and $ keep curswant so the wanted column survives short lines;
            // every other motion resets it to the new column.
            if (!bKeepCurswant)
                SetCurswant();
            return true;
        }

        private bool ExecOperator(Cmd c)
        {
            VI_TPos posStart = Cursor;
            if (c.doubled)
            {
                uint uLast = posStart.line + (uint)c.Count1 - 1;
                if (uLast >= NumLines)
                    return Fail();
                // Only the line numbers matter for a linewise range, so column 0 is enough for the
                // end.
                return ApplyOperator(c.op, c.reg, posStart, Pos(uLast, 0), true);
            }
            if (c.keys == "/" || c.keys == "?")
            {
                // The command is handed to the command line; Execute treats the operator as
                // waiting for that search.
                EnterCmdLine(c.keys[0], c);
                return true;
            }
            if (c.keys.Length == 2 && (c.keys[0] == 'i' || c.keys[0] == 'a'))
            {
                VI_TPos posBeg, posEnd;
                if (!WordObject(posStart, c.Count1, c.keys[0] == 'a', c.keys[1] == 'W', out posBeg, out posEnd))
                    return Fail();
                // WordObject gives the last character of the object, so one column is added to
                // make the end exclusive.
                bool bOk = ApplyOperator(c.op, c.reg, posBeg, Pos(posEnd.line, posEnd.col + 1), false);
                if (c.op == 'y' && m_pCore->quickyiw)
                    Cursor = posStart;
                return bOk;
            }

            // "cw" on a word changes up to its end only
            string strMotion = c.keys;
            // This applies only when the cursor is on a non-blank of a non-empty line; on a blank,
            // cw falls through to the ordinary w motion.
            if (c.op == 'c' && (strMotion == "w" || strMotion == "W") && !IsBlank(CharAt(posStart)) && Len(posStart.line) > 0)
            {
                VI_TPos posE = posStart;
                // bStop makes a count of 1 stay on the current character when the next one is of
                // another class; on "a b" with the cursor on 'a', cw changes only "a".
                EndWord(ref posE, c.Count1, strMotion == "W", true, false);
                return ApplyOperator('c', c.reg, posStart, Pos(posE.line, posE.col + 1), false);
            }

            VI_TPos pos = posStart;
            MotionKind kind;
            bool bKeep;
            // A motion that reports failure is still used if it moved, so for example a w that
            // runs into the end of the buffer still gives a range.
            if (!Motion(strMotion, c.Total, true, ref pos, out kind, out bKeep) && pos == posStart)
                return Fail(m_strMessage);
            return ApplyMotionOperator(c.op, c.reg, posStart, pos, kind);
        }

        // Applies an operator over the text a motion moved across
        private bool ApplyMotionOperator(char chOp, char chReg, VI_TPos posA, VI_TPos posB, MotionKind kind)
        {
            // Backward motions end before they start, so the two ends are put in order first.
            VI_TPos posBeg = (posA <= posB) ? posA : posB;
            VI_TPos posEnd = (posA <= posB) ? posB : posA;
            if (kind == MotionKind.Linewise)
                return ApplyOperator(chOp, chReg, posBeg, posEnd, true);
            if (kind == MotionKind.Inclusive)
                posEnd.col = Math.Min(posEnd.col + 1, Math.Max(Len(posEnd.line), posEnd.col));
            else if (posEnd.col == 0 && posEnd.line > posBeg.line)
            {
                // An exclusive motion that ends in column 0 stops at the end of the line above, or
                // takes whole lines when it starts in the indentation
                --posEnd.line;
                // The start is in the indentation when every character before its column is blank;
                // a start at column 0 counts too.
                bool bInIndent = true;
                for (uint u = 0; u < posBeg.col; ++u)
                    bInIndent &= IsBlank(m_qBA.GetChar(posBeg.line, u));
                if (bInIndent)
                    return ApplyOperator(chOp, chReg, posBeg, posEnd, true);
                // Len is one past the last character, so the exclusive end takes the rest of the
                // line above but not its line break.
                posEnd.col = Len(posEnd.line);
            }
            return ApplyOperator(chOp, chReg, posBeg, posEnd, false);
        }

        // Runs an operator over the characters posBeg up to posEnd (exclusive), or over the lines of
        // posBeg to posEnd when bLinewise
        private bool ApplyOperator(char chOp, char chReg, VI_TPos posBeg, VI_TPos posEnd, bool bLinewise)
        {
            // Some callers pass the ends in either order, so they are swapped into order here.
            if (posEnd < posBeg)
            {
                VI_TPos t = posBeg;
                posBeg = posEnd;
                posEnd = t;
            }
            uint uFirst = posBeg.line, uLast = posEnd.line;
            // Linewise text always gets a trailing line break so the register holds complete
            // lines; character text stops before posEnd.
            string strText = bLinewise ? GetText(Pos(uFirst, 0), Pos(uLast, Len(uLast))) + "\n" : GetText(posBeg, posEnd);
            TextRangeType type = bLinewise ? TextRangeType.VI_TRANGE_LINE : TextRangeType.VI_TRANGE_CHAR;
            switch (chOp)
            {
                case 'y':
                    StoreRegister(chReg, strText, type, true);
                    Cursor = bLinewise ? Pos(uFirst, (Cursor.line == uFirst) ? Cursor.col : posBeg.col) : posBeg;
                    return true;
                case 'd':
                    StoreRegister(chReg, strText, type, false);
                    if (bLinewise)
                        DeleteLines(uFirst, uLast);
                    else
                    {
                        m_qBA.DeleteCharRange(posBeg, posEnd);
                        Cursor = posBeg;
                    }
                    return true;
                case 'c':
                    StoreRegister(chReg, strText, type, false);
                    if (bLinewise)
                    {
                        // The first line keeps its indentation
                        VI_TPos posIndent = m_qBA.GetPosSoftBOL(uFirst);
                        // Deleting from the first non-blank of the first line to the end of the
                        // last line leaves one line that holds only the indentation; the cursor
                        // goes to its end so typing starts after the indent.
                        m_qBA.DeleteCharRange(posIndent, Pos(uLast, Len(uLast)));
                        Cursor = Pos(uFirst, Len(uFirst));
                    }
                    else
                    {
                        m_qBA.DeleteCharRange(posBeg, posEnd);
                        Cursor = posBeg;
                    }
                    // The change goes on in insert mode, which is why Execute keeps the undo group
                    // open for it.
                    StartInsertAt(Cursor, 1);
                    return true;
                case '<':
                case '>':
                    // A character range that ends at column 0 of a later line does not shift that
                    // later line.
                    if (!bLinewise && posEnd.col == 0 && uLast > uFirst)
                        --uLast;
                    if (chOp == '>')
                        m_qBA.Indent(uFirst, uLast);
                    else
                        m_qBA.Unindent(uFirst, uLast);
                    Cursor = m_qBA.GetPosSoftBOL(uFirst);
                    return true;
                case 'f':
                    {
                        // A fold always covers whole lines, even when the motion was
                        // character-wise.
                        VI_TRange rng = UtilRecurse.rcs_CreateRange(Pos(uFirst, 0), Pos(uLast, Len(uLast)), TextRangeType.VI_TRANGE_LINE);
                        Cursor = m_qBA.CreateFold(&rng);
                        return true;
                    }
            }
            // Any other operator character fails.
            return Fail();
        }

        // Runs a motion from pos; nCount 0 means no count was typed
        private bool Motion(string m, int nCount, bool bOp, ref VI_TPos pos, out MotionKind kind, out bool bKeepCurswant)
        {
            // n is the count used for repeating, at least 1, while nCount stays raw for motions
            // where "no count" means something else, such as G.
            int n = Math.Max(1, nCount);
            kind = MotionKind.Exclusive;
            bKeepCurswant = false;
            uint uLen = Len(pos.line);
            uint uLastLine = NumLines - 1;
            // The per-view memory holds curswant and the last f/F/t/T key and character shared
            // with ; and ,.
            ViPerViewMemory* pMem = m_qBA.GetViPerViewMemory();
            switch (m[0])
            {
                case 'h':
                case '\uF701':
                    // h fails only at column 0; a larger count stops at the line start, so 5h from
                    // column 2 lands on column 0.
                    if (pos.col == 0)
                        return false;
                    pos.col -= Math.Min(pos.col, (uint)n);
                    return true;
                case '\b':
                    // Backspace wraps to the previous line's position before its end; it fails
                    // only when the very first step cannot move.
                    for (int i = 0; i < n; ++i)
                    {
                        if (pos.col > 0)
                            --pos.col;
                        else if (pos.line > 0)
                            pos = m_qBA.GetPosBeforeEOL(pos.line - 1);
                        else if (i == 0)
                            return false;
                    }
                    return true;
                case 'l':
                case '\uF702':
                case ' ':
                    {
                        // In normal mode l stops on the last character, but as an operator motion
                        // it may reach one past it so dl takes the last character: on "abc" at
                        // column 2, l fails, while dl ends at column 3.
                        uint uMax = bOp ? uLen : (uLen > 0 ? uLen - 1 : 0);
                        if (m[0] == ' ')
                        {
                            for (int i = 0; i < n; ++i)
                            {
                                // Space wraps to the start of the next line when the line runs
                                // out; as an operator motion it may first reach the line end.
                                if (pos.col + 1 < Len(pos.line) || (bOp && pos.col < Len(pos.line)))
                                    ++pos.col;
                                else if (pos.line < uLastLine)
                                    pos = Pos(pos.line + 1, 0);
                                else if (i == 0)
                                    return false;
                            }
                            return true;
                        }
                        if (pos.col >= uMax)
                            return false;
                        // Stops at uMax; the motion fails only when the cursor was already there.
                        pos.col = Math.Min(pos.col + (uint)n, uMax);
                        return true;
                    }
                case '0':
                case '\uF705':
                    pos.col = 0;
                    return true;
                case '^':
                    pos = m_qBA.GetPosSoftBOL(pos.line);
                    return true;
                case '$':
                case '\uF706':
                    if (pos.line + (uint)n - 1 > uLastLine)
                        return false;
                    pos.line += (uint)n - 1;
                    uLen = Len(pos.line);
                    pos.col = (uLen > 0) ? uLen - 1 : 0;
                    kind = MotionKind.Inclusive;
                    // curswant set to the maximum means "end of line", so later j and k land at
                    // line ends through ColumnOnLine.
                    pMem->curswant = uint.MaxValue;
                    bKeepCurswant = true;
                    return true;
                case '|':
                    pos.col = Math.Min((uint)n - 1, uLen > 0 ? uLen - 1 : 0);
                    return true;
                case 'j':
                case 'k':
                case '\uF703':
                case '\uF704':
                    {
                        bool bDown = (m[0] == 'j' || m[0] == '\uF704');
                        // j fails on the last line and k on the first; otherwise a count too large
                        // is clamped.
                        if (bDown ? pos.line >= uLastLine : pos.line == 0)
                            return false;
                        kind = MotionKind.Linewise;
                        bKeepCurswant = true;
                        // Windows-style word wrap: up and down go by screen lines
                        if (!bOp && CommonFuncs.GetPreference(Preference.WindowsWordWrap))
                        {
                            kind = MotionKind.Exclusive;
                            return MotionG(bDown ? 'j' : 'k', nCount, ref pos, ref kind, ref bKeepCurswant);
                        }
                        uint uTarget = bDown ? Math.Min(pos.line + (uint)n, uLastLine) : pos.line - Math.Min(pos.line, (uint)n);
                        pos = ColumnOnLine(uTarget, pMem->curswant);
                        return true;
                    }
                case '+':
                case '\r':
                case '-':
                case '_':
                    {
                        uint uTarget;
                        // - fails when fewer than n lines are above; + and Enter go n lines down
                        // and _ goes n-1, so _ alone stays on the current line; both fail past the
                        // last line.
                        if (m[0] == '-')
                        {
                            if (pos.line < (uint)n)
                                return false;
                            uTarget = pos.line - (uint)n;
                        }
                        else
                        {
                            uTarget = pos.line + (uint)((m[0] == '_') ? n - 1 : n);
                            if (uTarget > uLastLine)
                                return false;
                        }
                        kind = MotionKind.Linewise;
                        pos = m_qBA.GetPosSoftBOL(uTarget);
                        return true;
                    }
                case 'G':
                    SetJumpMark();
                    kind = MotionKind.Linewise;
                    pos = m_qBA.GetPosSoftBOL(nCount > 0 ? Math.Min((uint)nCount - 1, uLastLine) : uLastLine);
                    return true;
                case 'H':
                case 'M':
                case 'L':
                    {
                        SetJumpMark();
                        kind = MotionKind.Linewise;
                        uint uTop = m_qBA.GetScreenLineBOL(ViScreenLine.VI_SL_TOP).line;
                        uint uBottom = m_qBA.GetScreenLineBOL(ViScreenLine.VI_SL_BOTTOM).line;
                        uint uLine;
                        if (m[0] == 'H')
                            uLine = Math.Min(uTop + (uint)n - 1, uBottom);
                        else if (m[0] == 'L')
                            uLine = Math.Max(uBottom - Math.Min(uBottom, (uint)n - 1), uTop);
                        else
                            uLine = m_qBA.GetScreenLineBOL(ViScreenLine.VI_SL_MIDDLE).line;
                        pos = m_qBA.GetPosSoftBOL(uLine);
                        return true;
                    }
                case 'w':
                case 'W':
                    {
                        VI_TPos posStart = pos;
                        bool bOk = FwdWord(ref pos, n, m[0] == 'W', bOp);
                        // The cursor does not stay on the end of a line it moved to
                        if (posStart < pos && pos.col > 0 && pos.col >= Len(pos.line))
                        {
                            --pos.col;
                            kind = MotionKind.Inclusive;
                        }
                        // For an operator the motion counts as done even when w ran into the end
                        // of the buffer, so dw on the last word still deletes.
                        return bOk || bOp;
                    }
                case 'b':
                case 'B':
                    return BckWord(ref pos, n, m[0] == 'B', false);
                case 'e':
                case 'E':
                    kind = MotionKind.Inclusive;
                    return EndWord(ref pos, n, m[0] == 'E', false, false);
                case 'g':
                    return MotionG(m[1], nCount, ref pos, ref kind, ref bKeepCurswant);
                case '%':
                    SetJumpMark();
                    kind = MotionKind.Inclusive;
                    return MatchPair(ref pos);
                case 'f': case 'F': case 't': case 'T':
                    // The key and character are saved for ; and , before the search, whether or
                    // not it succeeds.
                    pMem->ftCmd = m[0];
                    pMem->ftChar = m[1];
                    // Forward f and t are inclusive, backward F and T exclusive.
                    kind = (m[0] == 'f' || m[0] == 't') ? MotionKind.Inclusive : MotionKind.Exclusive;
                    return FindChar(ref pos, m[0], m[1], n, false);
                case ';':
                case ',':
                    {
                        if (pMem->ftCmd == '\0')
                            return false;
                        char chCmd = pMem->ftCmd;
                        if (m[0] == ',')
                            chCmd = char.IsUpper(chCmd) ? char.ToLower(chCmd) : char.ToUpper(chCmd);
                        kind = (chCmd == 'f' || chCmd == 't') ? MotionKind.Inclusive : MotionKind.Exclusive;
                        return FindChar(ref pos, chCmd, pMem->ftChar, n, true);
                    }
                case 'n':
                case 'N':
                    return SearchNext(ref pos, m[0] == 'N', n);
                case '*':
                case '#':
                    return SearchWord(ref pos, m[0] == '#', n);
                case '\'':
                case '`':
                    {
                        VI_TPos posMark;
                        // The backtick mark name is stored as the quote mark, so `` and '' both
                        // reach the mark SetJumpMark sets.
                        char chMark = (m[1] == '`') ? '\'' : m[1];
                        if (!m_qBA.GetLocalMark((sbyte)chMark, &posMark))
                            return Fail("E20: Mark not set");
                        // The jump mark is set after the mark was read, so '' and `` go back and
                        // forth between two places.
                        SetJumpMark();
                        // The mark's line is clamped to the current buffer, and a backtick jump
                        // also clamps its column to the line length.
                        posMark.line = Math.Min(posMark.line, uLastLine);
                        if (m[0] == '\'')
                        {
                            kind = MotionKind.Linewise;
                            pos = m_qBA.GetPosSoftBOL(posMark.line);
                        }
                        else
                            pos = Pos(posMark.line, Math.Min(posMark.col, Len(posMark.line)));
                        return true;
                    }
            }
            // Any other key is not a motion and fails.
            return false;
        }

        private bool MotionG(char ch, int nCount, ref VI_TPos pos, ref MotionKind kind, ref bool bKeepCurswant)
        {
            int n = Math.Max(1, nCount);
            switch (ch)
            {
                case 'g':
                    SetJumpMark();
                    kind = MotionKind.Linewise;
                    // gg takes a one-based line number like G but goes to the first line when no
                    // count was typed.
                    pos = m_qBA.GetPosSoftBOL(nCount > 0 ? Math.Min((uint)nCount - 1, NumLines - 1) : 0);
                    return true;
                case '_':
                    {
                        // g_ looks at the line n-1 below and fails when that line does not exist.
                        uint uLine = pos.line + (uint)n - 1;
                        if (uLine >= NumLines)
                            return false;
                        uint uLen = Len(uLine);
                        // Trailing blanks are skipped back to the last non-blank; a line of only
                        // blanks gives column 0.
                        while (uLen > 0 && IsBlank(m_qBA.GetChar(uLine, uLen - 1)))
                            --uLen;
                        pos = Pos(uLine, uLen > 0 ? uLen - 1 : 0);
                        kind = MotionKind.Inclusive;
                        return true;
                    }
                case '0':
                    // g0, g^ and g$ work on the rendered screen line: the position is turned into
                    // visual coordinates, moved to that screen line's start or end, and turned
                    // back into the nearest buffer position.
                    pos = m_qBA.CalcNearestPhysicalPosition(m_qBA.GetPosRenderHBOL(m_qBA.CalcVisualPosition(pos)));
                    return true;
                case '^':
                    pos = m_qBA.CalcNearestPhysicalPosition(m_qBA.GetPosRenderSBOL(m_qBA.CalcVisualPosition(pos)));
                    return true;
                case '$':
                    kind = MotionKind.Inclusive;
                    pos = m_qBA.CalcNearestPhysicalPosition(m_qBA.GetPosRenderEOL(m_qBA.CalcVisualPosition(pos)));
                    return true;
                case 'j':
                case 'k':
                    {
                        bKeepCurswant = true;
                        ViPerViewMemory* pMem = m_qBA.GetViPerViewMemory();
                        VI_TPos posVisual = m_qBA.CalcVisualPosition(pos);
                        // The bounds are checked in visual lines, so j fails on the last screen
                        // line rather than the last buffer line.
                        if (ch == 'j' ? posVisual.line + 1 >= m_qBA.GetVisualNumLines() : posVisual.line == 0)
                            return false;
                        // curswant is passed along so moving by screen lines keeps the wanted
                        // column.
                        posVisual = (ch == 'j') ? m_qBA.GetPosRenderDown(posVisual, (uint)n, true, pMem->curswant)
                                                : m_qBA.GetPosRenderUp(posVisual, (uint)n, true, pMem->curswant);
                        pos = m_qBA.CalcNearestPhysicalPosition(posVisual);
                        return true;
                    }
                case 'e':
                case 'E':
                    kind = MotionKind.Inclusive;
                    // ge and gE move back to the end of the previous word and are inclusive.
                    return BckEndWord(ref pos, n, ch == 'E');
            }
            return false;
        }

        // The position on uLine nearest to the wanted visual column
        private VI_TPos ColumnOnLine(uint uLine, uint uCurswant)
        {
            uint uLen = Len(uLine);
            // The maximum value stands for "end of line", set by $.
            if (uCurswant == uint.MaxValue)
                return Pos(uLine, uLen > 0 ? uLen - 1 : 0);
            VI_TPos pos = (uLine > 0) ? m_qBA.GetPosCursorDown(uLine - 1, uCurswant) : m_qBA.GetPosCursorUp(0, uCurswant);
            pos.line = uLine;
            return pos;
        }

        private void SetJumpMark()
        {
            // The jump mark is stored as the local mark named by the quote character, the one that
            // ' and ` motions read back.
            m_qBA.SetLocalMark((sbyte)'\'', Cursor);
        }

        //
        // Words. Classes: 0 blank or end of line, 1 punctuation, 2 keyword characters; for WORDs
        // every non-blank is class 1.
        //

        private int Cls(VI_TPos pos, bool bBig)
        {
            // For example "foo.bar" gives the classes 2 2 2 1 2 2 2 for words and all 1 for WORDs;
            // a '\0' is treated like a blank.
            char ch = CharAt(pos);
            if (ch == ' ' || ch == '\t' || ch == '\0')
                return 0;
            if (bBig)
                return 1;
            return (char.IsLetterOrDigit(ch) || ch == '_') ? 2 : 1;
        }

        // One character forward: 0 moved within the line, 2 moved onto the end of the line, 1 moved
        // to the next line, -1 at the end of the buffer
        private int Inc(ref VI_TPos pos)
        {
            // The position just past the last character is a stop of its own: on "ab", column 1
            // steps to column 2 and returns 2, and only the next step moves to the next line and
            // returns 1.
            uint uLen = Len(pos.line);
            if (pos.col < uLen)
            {
                ++pos.col;
                return (pos.col < uLen) ? 0 : 2;
            }
            if (pos.line + 1 < NumLines)
            {
                pos = Pos(pos.line + 1, 0);
                return 1;
            }
            return -1;
        }

        // One character back: 0 within the line, 1 to the end of the previous line, -1 at the start
        private int Dec(ref VI_TPos pos)
        {
            if (pos.col > 0)
            {
                // The column is first clamped to the line length, so a position past the end steps
                // back onto the last character; on an empty line it stays at 0.
                pos.col = Math.Min(pos.col, Len(pos.line)) - 1;
                if (Len(pos.line) == 0)
                    pos.col = 0;
                return 0;
            }
            if (pos.line > 0)
            {
                // Stepping back off column 0 lands on the line-end position of the line above, the
                // same stop Inc makes going forward.
                pos = Pos(pos.line - 1, Len(pos.line - 1));
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Walks past the run of characters of one class; returns true only when the walk hit the
        /// start or end of the buffer.
        /// </summary>
        private bool SkipChars(ref VI_TPos pos, int nClass, bool bBig, bool bForward)
        {
            while (Cls(pos, bBig) == nClass)
            {
                if ((bForward ? Inc(ref pos) : Dec(ref pos)) == -1)
                    return true;
            }
            return false;
        }

        private bool IsEmptyLineStart(VI_TPos pos)
        {
            // An empty line counts as a word of its own, so the word motions stop on it.
            return pos.col == 0 && Len(pos.line) == 0;
        }

        // w: with bStopAtEol (operators) the last word of a line ends at the end of that line
        private bool FwdWord(ref VI_TPos pos, int nCount, bool bBig, bool bStopAtEol)
        {
            while (nCount-- > 0)
            {
                int nClass = Cls(pos, bBig);
                // On the last line, reaching the line end or finding no next line means there is
                // no next word, and w reports failure.
                bool bLastLine = pos.line + 1 == NumLines;
                int i = Inc(ref pos);
                if (i == -1 || (i >= 1 && bLastLine))
                    return false;
                // On the last count of an operator, reaching or crossing a line end ends the
                // motion there so dw does not take the line break.
                if (i >= 1 && bStopAtEol && nCount == 0)
                    return true;
                // For example on "foo bar" from column 0: the word class 2 is skipped to the blank
                // at 3, the blanks are skipped to 'b' at 4, and the motion ends there.
                if (nClass != 0)
                {
                    while (Cls(pos, bBig) == nClass)
                    {
                        i = Inc(ref pos);
                        if (i == -1 || (i >= 1 && bStopAtEol && nCount == 0))
                            return true;
                    }
                }
                while (Cls(pos, bBig) == 0)
                {
                    if (IsEmptyLineStart(pos))
                        break;
                    i = Inc(ref pos);
                    if (i == -1 || (i >= 1 && bStopAtEol && nCount == 0))
                        return true;
                }
            }
            return true;
        }

        private bool BckWord(ref VI_TPos pos, int nCount, bool bBig, bool bStop)
        {
            while (nCount-- > 0)
            {
                // The word class is read before stepping back; the loop then skips blanks,
                // stopping on an empty line, walks back past the previous word to the character
                // before it, and steps forward onto that word's start.
                int nClass = Cls(pos, bBig);
                if (Dec(ref pos) == -1)
                    return false;
                bool bFinished = false;
                // With bStop, which holds only for the first count, a step back into a non-blank
                // of another class is taken as the word start without skipping further.
                if (!bStop || nClass == Cls(pos, bBig) || nClass == 0)
                {
                    while (Cls(pos, bBig) == 0)
                    {
                        if (IsEmptyLineStart(pos))
                        {
                            bFinished = true;
                            break;
                        }
                        if (Dec(ref pos) == -1)
                            return true;
                    }
                    if (!bFinished && SkipChars(ref pos, Cls(pos, bBig), bBig, false))
                        return true;
                }
                if (!bFinished)
                    Inc(ref pos);
                bStop = false;
            }
            return true;
        }

        private bool EndWord(ref VI_TPos pos, int nCount, bool bBig, bool bStop, bool bEmpty)
        {
            while (nCount-- > 0)
            {
                // Steps forward, skips the rest of the current word, or the blanks and the next
                // word, and then steps back one onto the last character: on "foo bar", e from
                // column 0 ends on column 2, and from column 2 on column 6.
                int nClass = Cls(pos, bBig);
                if (Inc(ref pos) == -1)
                    return false;
                bool bFinished = false;
                // With bStop on the first count, a non-blank followed by another class stays where
                // it is, which makes cw on a one-character word change only that character.
                if (Cls(pos, bBig) == nClass && nClass != 0)
                {
                    if (SkipChars(ref pos, nClass, bBig, true))
                        return false;
                }
                else if (!bStop || nClass == 0)
                {
                    while (Cls(pos, bBig) == 0)
                    {
                        // With bEmpty, used by the text objects, an empty line ends the word walk
                        // and the position stays on it.
                        if (IsEmptyLineStart(pos) && bEmpty)
                        {
                            bFinished = true;
                            break;
                        }
                        // Reaching the end of the buffer makes the motion fail even though the
                        // position moved.
                        if (Inc(ref pos) == -1)
                            return false;
                    }
                    if (!bFinished && SkipChars(ref pos, Cls(pos, bBig), bBig, true))
                        return false;
                }
                if (!bFinished)
                    Dec(ref pos);
                bStop = false;
            }
            return true;
        }

        private bool BckEndWord(ref VI_TPos pos, int nCount, bool bBig)
        {
            while (nCount-- > 0)
            {
                // Walks back past the rest of the current word and then past blanks, so it stops
                // on the last character of the previous word: on "foo bar" from column 5 the
                // motion ends on column 2.
                int nClass = Cls(pos, bBig);
                if (Dec(ref pos) == -1)
                    return false;
                if (nClass != 0)
                {
                    while (Cls(pos, bBig) == nClass)
                        if (Dec(ref pos) == -1)
                            return true;
                }
                while (Cls(pos, bBig) == 0)
                {
                    // An empty line is a stop of its own, as in the forward motions.
                    if (IsEmptyLineStart(pos))
                        break;
                    if (Dec(ref pos) == -1)
                        return true;
                }
            }
            return true;
        }

        // iw / aw (bAround): the word (or run of blanks) under pos, with the blanks after it for aw.
        // posEnd is the last character.
        private bool WordObject(VI_TPos pos, int nCount, bool bAround, bool bBig, out VI_TPos posBeg, out VI_TPos posEnd)
        {
            // Back to the start of the run under the cursor
            int nClass = Cls(pos, bBig);
            // The walk back to the run's start stays within the line.
            while (pos.col > 0)
            {
                VI_TPos posPrev = Pos(pos.line, pos.col - 1);
                if (Cls(posPrev, bBig) != nClass)
                    break;
                pos = posPrev;
            }
            posBeg = pos;
            bool bIncludeWhite = false;
            // iw on a word, or aw on blanks, ends with EndWord: for aw on blanks that takes the
            // blanks and the word after them. iw on blanks, or aw on a word, goes to the start of
            // the next run and back one, so aw on a word takes its trailing blanks.
            if ((Cls(pos, bBig) == 0) == bAround)
            {
                if (!EndWord(ref pos, 1, bBig, true, true))
                {
                    posEnd = pos;
                    return false;
                }
            }
            else
            {
                FwdWord(ref pos, 1, bBig, true);
                // FwdWord may stop at column 0 of the next line, where stepping back means moving
                // to the previous line.
                if (pos.col == 0)
                    Dec(ref pos);
                else
                    --pos.col;
                bIncludeWhite = bAround;
            }
            // Each further count adds the next run, a word or a stretch of blanks, chosen by the
            // same rule as the first.
            for (int i = 1; i < nCount; ++i)
            {
                if (Inc(ref pos) == -1)
                {
                    posEnd = pos;
                    return false;
                }
                if (bAround != (Cls(pos, bBig) == 0))
                {
                    FwdWord(ref pos, 1, bBig, true);
                    if (pos.col > 0)
                        --pos.col;
                }
                else if (!EndWord(ref pos, 1, bBig, true, true))
                {
                    posEnd = pos;
                    return false;
                }
            }
            // Without blanks after the word, aw takes the blanks before it
            if (bIncludeWhite && Cls(pos, bBig) != 0 && posBeg.col > 0)
            {
                VI_TPos posBlank = Pos(posBeg.line, posBeg.col - 1);
                if (Cls(posBlank, bBig) == 0)
                {
                    while (posBlank.col > 0 && Cls(Pos(posBlank.line, posBlank.col - 1), bBig) == 0)
                        --posBlank.col;
                    if (posBlank.col > 0)
                        posBeg = posBlank;
                }
            }
            // The end is clamped onto the last character of its line, since FwdWord may stop on
            // the line-end position.
            if (pos.col >= Len(pos.line) && pos.col > 0)
                pos.col = Len(pos.line) - 1;
            posEnd = pos;
            return true;
        }

        // f F t T within the line. A repeated t or T skips a match right next to the cursor.
        private bool FindChar(ref VI_TPos pos, char chCmd, char ch, int nCount, bool bRepeat)
        {
            // The search stays within the cursor's line; a count finds the nth match.
            string strLine = LineText(pos.line);
            bool bForward = (chCmd == 'f' || chCmd == 't');
            bool bTill = (chCmd == 't' || chCmd == 'T');
            int iAt = (int)pos.col;
            // A repeated t or T starts one further on, so it does not find again the match right
            // next to the cursor: on "a,b,c", t, from column 0 stays at 0, and ; then searches
            // from column 2 and ends on column 2.
            if (bTill && bRepeat)
                iAt += bForward ? 1 : -1;
            for (int i = 0; i < nCount; ++i)
            {
                // The index checks keep IndexOf and LastIndexOf inside the string; running past
                // either end means no match.
                if (bForward)
                    iAt = (iAt + 1 < strLine.Length) ? strLine.IndexOf(ch, iAt + 1) : -1;
                else
                    iAt = (iAt - 1 >= 0) ? strLine.LastIndexOf(ch, iAt - 1) : -1;
                if (iAt < 0)
                    return false;
            }
            // t ends one column before the match and T one column after it; f and F end on it.
            pos.col = (uint)(bTill ? (bForward ? iAt - 1 : iAt + 1) : iAt);
            return true;
        }

        // %: the bracket matching the first one at or after pos on its line
        private bool MatchPair(ref VI_TPos pos)
        {
            // The pair string keeps each opening bracket at an even index with its closing one
            // right after it.
            const string c_strPairs = "(){}[]";
            string strLine = LineText(pos.line);
            int iAt = (int)pos.col;
            // The search starts at the first bracket at or after the cursor on the same line.
            while (iAt < strLine.Length && c_strPairs.IndexOf(strLine[iAt]) < 0)
                ++iAt;
            if (iAt >= strLine.Length)
                return false;
            int iKind = c_strPairs.IndexOf(strLine[iAt]);
            // Clearing or setting the low bit gives the two brackets of the kind: ']' at index 5
            // gives '[' at 4 and ']' at 5, and an odd index means searching backward.
            char chOpen = c_strPairs[iKind & ~1], chClose = c_strPairs[iKind | 1];
            bool bForward = (iKind & 1) == 0;
            VI_TPos p = Pos(pos.line, (uint)iAt);
            int nDepth = 0;
            // The first bracket makes the depth 1 and each same-kind bracket met along the way
            // moves it up or down; the match is where it gets back to 0. The walk crosses lines
            // with Inc and Dec and fails at either end of the buffer.
            while (true)
            {
                char ch = CharAt(p);
                if (ch == chOpen)
                    nDepth += bForward ? 1 : -1;
                else if (ch == chClose)
                    nDepth += bForward ? -1 : 1;
                if (nDepth == 0)
                {
                    pos = p;
                    return true;
                }
                if ((bForward ? Inc(ref p) : Dec(ref p)) == -1)
                    return false;
            }
        }
    }
}
