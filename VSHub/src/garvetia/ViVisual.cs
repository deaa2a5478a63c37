/*
 * Runs vi visual mode on top of the shared core state in m_pCore->visual, where an anchor and the
 * cursor bound the selection and vmode holds its kind. StartVisual, ReselectVisual and the mode
 * keys set that state, and ShowVisual turns it into an IDE selection. While the selection is
 * active, ExecuteVisual sends motions and word objects on to move the cursor. Any other key orders
 * the two ends, leaves visual mode and applies an operator inside one undo group. Rectangular
 * selections go through BlockOperator. Put and PutRegister insert register text linewise,
 * characterwise or as a block, always between BegPaste and EndPaste.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VSHub;

namespace garvetia
{
    // Visual mode (characterwise, linewise, blockwise), and putting registers
    public sealed unsafe partial class ViInterpreter
    {
        private void StartVisual(TextRangeType type)
        {
            // vmode holds the range type plus one, so zero is free to mean no selection.
            // ReselectVisual fails on a lastVMode of zero, and VisualType subtracts the one again.
            m_pCore->visual.vmode = (int)type + 1;
            m_pCore->visual.anchor = Cursor;
        }

        // Leaves visual mode; the selection is kept for gv
        private void ExitVisual()
        {
            CommonFuncs.EnterNormalModeMoves(&m_pCore->visual, true);
        }

        private TextRangeType VisualType { get { return (TextRangeType)(m_pCore->visual.vmode - 1); } }

        // A selection taken from the IDE ends after its last character
        private VI_TPos VisualCursorFromSelEnd(VI_TPos posBeg, VI_TPos posEnd)
        {
            // Only a non-empty range whose end lies past column 0 is stepped back. For example,
            // (3,2)-(3,6) gives a cursor at (3,5), while an end at column 0 stays where it is.
            if (posBeg < posEnd && posEnd.col > 0)
                --posEnd.col;
            return posEnd;
        }

        // Hands the visual selection to BufAccess; characterwise and blockwise selections include
        // the character under the cursor
        private void ShowVisual()
        {
            VI_TPos posA = m_pCore->visual.anchor, posC = Cursor;
            TextRangeType type = VisualType;
            // Linewise positions pass unchanged. Otherwise whichever end lies further right is
            // moved one column right so its own character is covered; characterwise compares whole
            // positions and blockwise compares columns alone. For example, block anchor (1,8) and
            // cursor (4,3) give (1,9) and (4,3).
            if (type == TextRangeType.VI_TRANGE_LINE)
                m_qBA.SetSelection(posA, posC, type);
            else if (type == TextRangeType.VI_TRANGE_CHAR ? posA <= posC : posA.col <= posC.col)
                m_qBA.SetSelection(posA, Pos(posC.line, posC.col + 1), type);
            else
                m_qBA.SetSelection(Pos(posA.line, posA.col + 1), posC, type);
        }

        private bool ReselectVisual()
        {
            // Lines are clamped to the last line because the buffer may have shrunk since the
            // selection was stored; columns are passed through unchanged.
            ViPerViewMemory* pMem = m_qBA.GetViPerViewMemory();
            if (pMem->lastVMode == 0)
                return Fail();
            uint uLast = NumLines - 1;
            m_pCore->visual.vmode = pMem->lastVMode;
            m_pCore->visual.anchor = Pos(Math.Min(pMem->lastVAnchor.line, uLast), pMem->lastVAnchor.col);
            Cursor = Pos(Math.Min(pMem->lastVCursor.line, uLast), pMem->lastVCursor.col);
            return true;
        }

        private void ExecuteVisual(Cmd c)
        {
            VI_TPos posA = m_pCore->visual.anchor, posC = Cursor;
            if (c.motion)
            {
                // Two-key commands starting with i or a are word objects: a second key of W picks
                // the W form, a picks the a form, and the count is at least 1. The anchor jumps to
                // the word's start only while the selection is a single position, so an existing
                // selection is only extended at the cursor end.
                if (c.keys.Length == 2 && (c.keys[0] == 'i' || c.keys[0] == 'a'))
                {
                    VI_TPos posWordBeg, posWordEnd;
                    if (!WordObject(posC, Math.Max(1, c.count), c.keys[0] == 'a', c.keys[1] == 'W', out posWordBeg, out posWordEnd))
                    {
                        Fail();
                        return;
                    }
                    if (posA == posC)
                        m_pCore->visual.anchor = posWordBeg;
                    Cursor = posWordEnd;
                    return;
                }
                DoMotionCmd(c);
                return;
            }

            char ch = c.keys[0];
            switch (ch)
            {
                case 'o':
                case 'O':
                    // Swapping the ends keeps the same text selected and moves the cursor to the
                    // other end.
                    m_pCore->visual.anchor = posC;
                    Cursor = posA;
                    return;
                case 'v':
                case 'V':
                case CTRL_V:
                    {
                        TextRangeType type = (ch == 'v') ? TextRangeType.VI_TRANGE_CHAR : (ch == 'V' ? TextRangeType.VI_TRANGE_LINE : TextRangeType.VI_TRANGE_BLOCK);
                        // Pressing the key of the current kind leaves visual mode; a different key
                        // only changes vmode and keeps both ends.
                        if (type == VisualType)
                            ExitVisual();
                        else
                            m_pCore->visual.vmode = (int)type + 1;
                        return;
                    }
                case ':':
                    ExitVisual();
                    EnterCmdLine(':', c);
                    return;
                case 'g':
                    // Any g key other than gv falls through to the operator switch, where 'g'
                    // joins lines.
                    if (c.keys[1] == 'v')
                    {
                        ReselectVisual();
                        return;
                    }
                    break;
            }

            // Operators on the selection
            TextRangeType vt = VisualType;
            // Operators work on the ordered ends, whatever the direction of selection.
            VI_TPos posBeg = (posA <= posC) ? posA : posC, posEnd = (posA <= posC) ? posC : posA;
            uint uFirst = posBeg.line, uLast = posEnd.line;
            // && binds tighter than ||, so X, D, Y, C, S and R act on whole lines in characterwise
            // mode but stay blockwise in block mode.
            bool bLinewise = vt == TextRangeType.VI_TRANGE_LINE || "XDYCSR".IndexOf(ch) >= 0 && vt != TextRangeType.VI_TRANGE_BLOCK;
            // Exclusive end one past posEnd, capped at the line length but never pulled left of
            // posEnd.col. For example, on a line of length 5, column 4 gives 5 and column 5 gives
            // 5; on an empty line, column 0 gives 0.
            VI_TPos posCharEnd = Pos(posEnd.line, Math.Min(posEnd.col + 1, Math.Max(Len(posEnd.line), posEnd.col)));
            ExitVisual();
            Cursor = posBeg;
            // Only keys that can edit open an undo group and warn on read-only buffers, and only
            // they close with EndChange at the end.
            bool bChange = (ch != 'y' && ch != 'Y' && !(ch == 'z'));
            if (bChange)
            {
                m_qBA.BegUndoGroup();
                WarnIfReadOnly();
            }
            m_sbRecording = null;
            switch (ch)
            {
                case 'd': case 'x': case 'X': case 'D':
                case 'y': case 'Y':
                case 'c': case 's': case 'C': case 'S': case 'R':
                    {
                        // y and Y yank; c, s, C, S and R change; d, x, X and D delete.
                        char chOp = (ch == 'y' || ch == 'Y') ? 'y' : ((ch == 'c' || ch == 's' || ch == 'C' || ch == 'S' || ch == 'R') ? 'c' : 'd');
                        // In block mode, D and C take every line from the block's left edge to its
                        // end; the other block keys take the rectangle.
                        if (vt == TextRangeType.VI_TRANGE_BLOCK && !bLinewise)
                            BlockOperator(chOp, c.reg, posA, posC, ch == 'D' || ch == 'C');
                        else if (bLinewise)
                            ApplyOperator(chOp, c.reg, Pos(uFirst, 0), Pos(uLast, 0), true);
                        else
                            ApplyOperator(chOp, c.reg, posBeg, posCharEnd, false);
                        break;
                    }
                case '<':
                case '>':
                    // Shifts repeat count times, at least once, over whole lines.
                    for (int i = 0; i < Math.Max(1, c.count); ++i)
                        ApplyOperator(ch, '\0', Pos(uFirst, 0), Pos(uLast, 0), true);
                    break;
                case 'J':
                case 'g':
                    // At least two lines are joined even when the selection covers one line; only
                    // J passes true as the last argument.
                    Join(uFirst, (int)Math.Max(2, uLast - uFirst + 1), ch == 'J');
                    break;
                case '~':
                case 'r':
                    // ~ and r work line by line over the part of each line inside the selection;
                    // block lines that GetBlockLine rejects are skipped.
                    for (uint uLine = uFirst; uLine <= uLast; ++uLine)
                    {
                        uint uBeg, uNum;
                        if (vt == TextRangeType.VI_TRANGE_BLOCK)
                        {
                            if (!m_qBA.GetBlockLine(posA, posC, uLine, out uBeg, out uNum))
                                continue;
                        }
                        else
                        {
                            uBeg = (vt == TextRangeType.VI_TRANGE_CHAR && uLine == uFirst) ? posBeg.col : 0;
                            uint uEnd = (vt == TextRangeType.VI_TRANGE_CHAR && uLine == uLast) ? posCharEnd.col : Len(uLine);
                            // Subtracting the smaller value avoids uint wrap-around; for example,
                            // uBeg 7 and uEnd 3 give 0.
                            uNum = uEnd - Math.Min(uEnd, uBeg);
                        }
                        if (ch == '~')
                        {
                            if (uNum > 0)
                                ToggleCase(Pos(uLine, uBeg), uNum, false);
                        }
                        else
                        {
                            for (uint u = 0; u < uNum; ++u)
                                m_qBA.ReplaceWithChar(Pos(uLine, uBeg + u), c.keys[1]);
                        }
                    }
                    Cursor = posBeg;
                    break;
                case 'p':
                case 'P':
                    {
                        Register r;
                        // The register is read first, so an empty register fails before anything
                        // in the selection is deleted.
                        if (!GetRegister(c.reg, out r))
                        {
                            Fail();
                            break;
                        }
                        if (vt == TextRangeType.VI_TRANGE_BLOCK)
                            BlockOperator('d', '\0', posA, posC, false);
                        else if (vt == TextRangeType.VI_TRANGE_LINE)
                            ApplyOperator('d', '\0', Pos(uFirst, 0), Pos(uLast, 0), true);
                        else
                            ApplyOperator('d', '\0', posBeg, posCharEnd, false);
                        // After a linewise delete, the first deleted line may lie past the new
                        // end, so it is clamped.
                        Cursor = (vt == TextRangeType.VI_TRANGE_LINE) ? Pos(Math.Min(uFirst, NumLines - 1), 0) : posBeg;
                        bool bAfter = vt == TextRangeType.VI_TRANGE_LINE ? uFirst >= NumLines : (r.type == TextRangeType.VI_TRANGE_LINE);
                        PutRegister(r, 1, bAfter);
                        break;
                    }
                case 'z':
                    ApplyOperator('f', '\0', Pos(uFirst, 0), Pos(uLast, 0), true);
                    break;
                default:
                    Fail();
                    break;
            }
            if (bChange)
                EndChange();
        }

        // y, d or c over a block; with bToEol every line is taken from the block's left edge to its end
        private void BlockOperator(char chOp, char chReg, VI_TPos posA, VI_TPos posC, bool bToEol)
        {
            // Each line contributes a span of [line, start, count] and one '\n'-separated piece of
            // register text.
            uint uFirst = Math.Min(posA.line, posC.line), uLast = Math.Max(posA.line, posC.line);
            VI_TPos posTopLeft = Pos(uFirst, 0);
            StringBuilder sb = new StringBuilder();
            List<uint[]> lSpans = new List<uint[]>();
            for (uint uLine = uFirst; uLine <= uLast; ++uLine)
            {
                uint uBeg, uNum;
                m_qBA.GetBlockLine(posA, posC, uLine, out uBeg, out uNum);
                if (bToEol)
                    uNum = Len(uLine) - Math.Min(Len(uLine), uBeg);
                if (uLine == uFirst)
                    posTopLeft = Pos(uLine, uBeg);
                lSpans.Add(new uint[] { uLine, uBeg, uNum });
                if (uLine > uFirst)
                    sb.Append('\n');
                sb.Append(GetText(Pos(uLine, uBeg), Pos(uLine, uBeg + uNum)));
            }
            StoreRegister(chReg, sb.ToString(), TextRangeType.VI_TRANGE_BLOCK, chOp == 'y');
            // The visual column is taken before any deletion and is kept for the block insert with
            // the number of further lines.
            uint uVCol = m_qBA.CalcVisualGColumn(m_qBA.CalcVisualPosition(posTopLeft));
            if (chOp != 'y')
            {
                for (int i = lSpans.Count - 1; i >= 0; --i)
                {
                    // Zero-length spans are skipped; each span lies on its own line.
                    if (lSpans[i][2] > 0)
                        m_qBA.DeleteCharRange(Pos(lSpans[i][0], lSpans[i][1]), Pos(lSpans[i][0], lSpans[i][1] + lSpans[i][2]));
                }
            }
            Cursor = posTopLeft;
            if (chOp == 'c')
            {
                StartInsertAt(posTopLeft, 1);
                m_uBlockInsertLines = uLast - uFirst;
                m_uBlockInsertVCol = uVCol;
            }
        }

        // p and P
        private bool Put(char chReg, int nCount, bool bAfter)
        {
            Register r;
            if (!GetRegister(chReg, out r))
                return Fail(chReg == '\0' ? "E353: Nothing in register \"" : "E353: Nothing in register " + chReg);
            PutRegister(r, nCount, bAfter);
            return true;
        }

        private void PutRegister(Register r, int nCount, bool bAfter)
        {
            VI_TPos pos = Cursor;
            m_qBA.BegPaste(r.type);
            switch (r.type)
            {
                case TextRangeType.VI_TRANGE_LINE:
                    {
                        // One trailing newline is dropped and copies are joined by '\n'. For
                        // example, "a\nb\n" with count 2 becomes "a\nb\na\nb".
                        string strBody = r.text.EndsWith("\n") ? r.text.Substring(0, r.text.Length - 1) : r.text;
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < nCount; ++i)
                            sb.Append(i > 0 ? "\n" : "").Append(strBody);
                        uint uFirstNew;
                        if (!bAfter)
                        {
                            InsertText(Pos(pos.line, 0), sb.ToString() + "\n");
                            uFirstNew = pos.line;
                        }
                        else if (pos.line + 1 < NumLines)
                        {
                            InsertText(Pos(pos.line + 1, 0), sb.ToString() + "\n");
                            uFirstNew = pos.line + 1;
                        }
                        else
                        {
                            InsertText(Pos(pos.line, Len(pos.line)), "\n" + sb.ToString());
                            uFirstNew = pos.line + 1;
                        }
                        Cursor = m_qBA.GetPosSoftBOL(uFirstNew);
                        break;
                    }
                case TextRangeType.VI_TRANGE_CHAR:
                    {
                        // After the cursor moves one column right, capped at the line's length; on
                        // an empty line the column stays.
                        if (bAfter && Len(pos.line) > 0)
                            pos.col = Math.Min(pos.col + 1, Len(pos.line));
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < nCount; ++i)
                            sb.Append(r.text);
                        VI_TPos posEnd = InsertText(pos, sb.ToString());
                        // Single lines leave the cursor on the last character put; more lines at
                        // the start of the new text
                        Cursor = (posEnd.line == pos.line && posEnd.col > 0) ? Pos(posEnd.line, posEnd.col - 1) : pos;
                        break;
                    }
                default:
                    {
                        // Block pieces all start at the same visual column rather than the same
                        // character index, one column further right when putting after on a
                        // non-empty line.
                        uint uVCol = m_qBA.CalcVisualGColumn(m_qBA.CalcVisualPosition(pos));
                        if (bAfter && Len(pos.line) > 0)
                            ++uVCol;
                        string[] astrPieces = r.text.Split('\n');
                        for (int i = 0; i < astrPieces.Length; ++i)
                        {
                            uint uLine = pos.line + (uint)i;
                            // Missing lines are added at the buffer's end so every piece has a
                            // line.
                            if (uLine >= NumLines)
                                m_qBA.SplitLineAt(Pos(NumLines - 1, Len(NumLines - 1)));
                            m_qBA.PossiblyCompleteLineToVisualCol(uLine, uVCol);
                            VI_TPos posIns = ColumnOnLine(uLine, uVCol);
                            StringBuilder sb = new StringBuilder();
                            for (int k = 0; k < nCount; ++k)
                                sb.Append(astrPieces[i]);
                            InsertText(posIns, sb.ToString());
                            // The cursor ends where the first piece was inserted.
                            if (i == 0)
                                Cursor = posIns;
                        }
                        break;
                    }
            }
            m_qBA.EndPaste();
        }
    }
}
