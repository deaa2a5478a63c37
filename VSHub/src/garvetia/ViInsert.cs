/*
 * Runs vi insert and replace mode. StartInsert chooses where the insert begins for each command,
 * then StartInsertAt moves the cursor there, switches the core into insert mode and clears the
 * per-insert state. InsertKey then handles one key at a time and keeps the typed keys in
 * m_sbInserted. EndInsert replays those keys for a count and copies them to the other lines of a
 * block. It then returns to normal mode, steps the cursor back one column, closes the undo group
 * and ends recording. StartInsertAt clears m_bInsertOpensLines, so callers must set it after that
 * call.
 */
using System;
using VSHub;

namespace garvetia
{
    // Insert and replace mode
    public sealed unsafe partial class ViInterpreter
    {
        // Lines below the first that a blockwise change copies its inserted text to
        private uint m_uBlockInsertLines;
        /// <summary>
        /// Visual column where EndInsert puts the copies on the block's other lines; a line that
        /// ends before this column gets no copy.
        /// </summary>
        private uint m_uBlockInsertVCol;

        // i a I A o O R
        private void StartInsert(char chCmd, int nCount)
        {
            // 'i' and 'R' match no case below, so they start at the cursor itself.
            VI_TPos pos = Cursor;
            uint uLen = Len(pos.line);
            switch (chCmd)
            {
                case 'a':
                    // Clamped to the line length, so 'a' on an empty line starts at column 0.
                    pos.col = Math.Min(pos.col + 1, uLen);
                    break;
                case 'I':
                    pos = m_qBA.GetPosSoftBOL(pos.line);
                    break;
                case 'A':
                    pos.col = uLen;
                    break;
                case 'o':
                    // 'o' splits at the end of the line with autoindent, so the cursor is already
                    // on the new line, and CIndentAfter adds one step if the old line opened a
                    // brace.
                    m_qBA.SplitAndAutoindent(Pos(pos.line, uLen));
                    pos = CIndentAfter(pos.line, Cursor);
                    break;
                case 'O':
                    {
                        // The indent is measured as a visual column before the split. Splitting at
                        // column 0 pushes the current line down to pos.line + 1 and leaves an
                        // empty line above it. The cursor goes to the old indent, past the end of
                        // that empty line, and Materialize fills it in later; if the pushed-down
                        // line is blank the cursor goes to column 0 instead.
                        uint uIndent = m_qBA.CalcVisualGColumn(m_qBA.CalcVisualPosition(m_qBA.GetPosSoftBOL(pos.line)));
                        m_qBA.SplitLineAt(Pos(pos.line, 0));
                        pos = Pos(pos.line, IsBlankLine(pos.line + 1) ? 0 : uIndent);
                        break;
                    }
            }
            StartInsertAt(pos, nCount);
            // Set after StartInsertAt, which clears it; EndInsert uses it to start each repeated
            // copy on a new line.
            m_bInsertOpensLines = (chCmd == 'o' || chCmd == 'O');
            if (chCmd == 'R')
            {
                // Replace mode is switched on both in the core and in the view.
                m_pCore->overstrike = true;
                m_qBA.x_SetOverStrike(true);
            }
        }

        private void StartInsertAt(VI_TPos pos, int nCount)
        {
            Cursor = pos;
            CommonFuncs.EnterInsertMode(m_pCore, false);
            m_nInsertRepeat = nCount;
            m_bInsertOpensLines = false;
            m_bInsertCtrlR = false;
            m_uBlockInsertLines = 0;
            m_sbInserted.Length = 0;
        }

        // With cindent, the line after one that opens a brace is indented one more step
        private VI_TPos CIndentAfter(uint uLine, VI_TPos pos)
        {
            // Trailing blanks are trimmed first, so "if (x) {  " still counts as opening a brace;
            // the indent size is added to the column.
            if (m_pCore->cindent && LineText(uLine).TrimEnd().EndsWith("{"))
                pos.col += m_qBA.GetIndentSize();
            return pos;
        }

        // Virtual space before pos becomes real blanks; returns where pos now is
        private VI_TPos Materialize(VI_TPos pos)
        {
            uint uLen = Len(pos.line);
            // A position inside the line, or at its end, needs nothing done to it.
            if (pos.col <= uLen)
                return pos;
            // The line is padded out to the visual column of pos; the returned position is the new
            // end of the line.
            m_qBA.PossiblyCompleteLineToVisualCol(pos.line, m_qBA.CalcVisualGColumn(m_qBA.CalcVisualPosition(pos)));
            return Pos(pos.line, Len(pos.line));
        }

        private void InsertKey(char chKey)
        {
            // Only this key goes to the IDE; CTRL_LBRACKET is handled further down and ends the
            // insert.
            if (chKey == Interceptor.KEY_ESC && !m_pCore->escnormal)
            {
                // Escape stays with the IDE; Ctrl-[ still ends the insert
                m_qBA.x_Escape();
                return;
            }
            if (!m_bInsertGroupOpen)
            {
                // Insert mode was entered from outside the core
                m_qBA.BegUndoGroup();
                m_bInsertGroupOpen = true;
                m_nInsertRepeat = 1;
                m_bInsertOpensLines = false;
                m_sbInserted.Length = 0;
            }
            // Replayed keys are not recorded, so a '.' replay does not add its own keys to the
            // change it is replaying.
            if (m_sbRecording != null && !m_bReplaying)
                m_sbRecording.Append(chKey);
            // Every key except the two that end the insert is kept, including arrows and
            // backspaces, because EndInsert replays them as keys.
            if (chKey != Interceptor.KEY_ESC && chKey != CTRL_LBRACKET)
                m_sbInserted.Append(chKey);

            VI_TPos pos = Cursor;
            uint uLen = Len(pos.line);
            // The key after Ctrl-R names a register, and '"' means the default register. A failed
            // lookup sounds the error, otherwise the text goes in at the materialized cursor.
            if (m_bInsertCtrlR)
            {
                m_bInsertCtrlR = false;
                Register r;
                if (!GetRegister(chKey == '"' ? '\0' : chKey, out r))
                    Error(null);
                else
                    Cursor = InsertText(Materialize(pos), r.text);
                return;
            }
            switch (chKey)
            {
                case Interceptor.KEY_ESC:
                case CTRL_LBRACKET:
                    EndInsert();
                    return;
                case '\r':
                    m_qBA.SplitAndAutoindent(Materialize(pos));
                    Cursor = CIndentAfter(pos.line, Cursor);
                    return;
                // Past the end of the line, backspace only moves left. In replace mode it only
                // moves left and deletes nothing. At column 0 it joins the line to the one above,
                // except in replace mode. At the start of the first line it fails.
                case '\b':
                    if (pos.col > uLen)
                        Cursor = Pos(pos.line, pos.col - 1);
                    else if (pos.col > 0)
                    {
                        if (!m_pCore->overstrike)
                            m_qBA.DeleteChar(Pos(pos.line, pos.col - 1));
                        Cursor = Pos(pos.line, pos.col - 1);
                    }
                    else if (pos.line > 0 && !m_pCore->overstrike)
                    {
                        uint uPrevLen = Len(pos.line - 1);
                        m_qBA.JoinLines(pos.line - 1, false);
                        Cursor = Pos(pos.line - 1, uPrevLen);
                    }
                    else
                        Error(null);
                    return;
                case Interceptor.KEY_DELETE:
                    // At the end of a line, Delete pulls up the next line; at the end of the last
                    // line it does nothing.
                    if (pos.col < uLen)
                        m_qBA.DeleteChar(pos);
                    else if (pos.line + 1 < NumLines)
                    {
                        m_qBA.JoinLines(pos.line, false);
                        Cursor = pos;
                    }
                    return;
                case '\t':
                    {
                        bool bLeading = true;
                        // bLeading stays true only if every character before the cursor is a
                        // blank; at column 0 it is true.
                        for (uint u = 0; u < Math.Min(pos.col, uLen); ++u)
                            bLeading &= IsBlank(m_qBA.GetChar(pos.line, u));
                        if (bLeading && !m_qBA.GetInsertTabs())
                        {
                            // In the indentation a tab indents by one step
                            pos = Materialize(pos);
                            string strIndent = new string(m_qBA.GetIndentStr());
                            Cursor = InsertText(pos, strIndent);
                        }
                        else
                        {
                            VI_TPos posLast = m_qBA.InsertChar(pos, '\t');
                            // InsertChar returns where the character landed, so the cursor goes
                            // one column after it.
                            Cursor = Pos(posLast.line, posLast.col + 1);
                        }
                        return;
                    }
                case CTRL_R:
                    m_bInsertCtrlR = true;
                    return;
                case Interceptor.KEY_LEFT:
                    if (pos.col > 0)
                        Cursor = Pos(pos.line, Math.Min(pos.col, uLen + 1) - 1);
                    return;
                case Interceptor.KEY_RIGHT:
                    if (pos.col < uLen)
                        Cursor = Pos(pos.line, pos.col + 1);
                    return;
                case Interceptor.KEY_UP:
                case Interceptor.KEY_DOWN:
                    {
                        bool bDown = (chKey == Interceptor.KEY_DOWN);
                        if (bDown ? pos.line + 1 < NumLines : pos.line > 0)
                        {
                            uint uLine = bDown ? pos.line + 1 : pos.line - 1;
                            // Up and down keep the current column, clamped to the length of the
                            // target line.
                            Cursor = Pos(uLine, Math.Min(pos.col, Len(uLine)));
                        }
                        return;
                    }
                case Interceptor.KEY_HOME:
                    Cursor = Pos(pos.line, 0);
                    return;
                case Interceptor.KEY_END:
                    Cursor = Pos(pos.line, uLen);
                    return;
            }
            if (chKey < ' ' || chKey >= '\uF700')
            {
                Error(null);
                return;
            }
            // Replace mode overwrites only inside the line; at or past its end the key is
            // inserted.
            if (m_pCore->overstrike && pos.col < uLen)
            {
                m_qBA.ReplaceWithChar(pos, chKey);
                Cursor = Pos(pos.line, pos.col + 1);
            }
            else
            {
                VI_TPos posLast = m_qBA.InsertChar(pos, chKey);
                Cursor = Pos(posLast.line, posLast.col + 1);
            }
            // The test runs on the line just typed into, after the brace is in place.
            if (chKey == '}' && m_pCore->cindent && LineText(pos.line).Trim() == "}")
            {
                // A closing brace alone on its line goes back one indentation step
                uint uRemoved = m_qBA.Unindent(pos.line);
                VI_TPos posNew = Cursor;
                // Math.Min keeps the unsigned column from going below 0 when more was removed than
                // lay before the cursor.
                posNew.col -= Math.Min(posNew.col, uRemoved);
                Cursor = posNew;
            }
        }

        private void EndInsert()
        {
            // With a count of 3, the typed keys are fed twice more. The count and block values are
            // copied to locals and reset first, so the insert finishes as a plain one-time insert.
            if (m_nInsertRepeat > 1 || m_uBlockInsertLines > 0)
            {
                string strKeys = m_sbInserted.ToString();
                int nRepeat = m_nInsertRepeat;
                uint uBlockLines = m_uBlockInsertLines;
                VI_TPos posTop = Cursor;
                m_nInsertRepeat = 1;
                m_uBlockInsertLines = 0;
                bool bWasReplaying = m_bReplaying;
                // While replaying, keys are not recorded and FinishRecording is skipped; the
                // earlier flag is restored afterwards.
                m_bReplaying = true;
                for (int i = 1; i < nRepeat; ++i)
                    Feed((m_bInsertOpensLines ? "\r" : "") + strKeys);
                // A blockwise change puts the same text on the block's other lines
                if (uBlockLines > 0 && strKeys.IndexOf('\r') < 0)
                {
                    for (uint u = 1; u <= uBlockLines && posTop.line + u < NumLines; ++u)
                    {
                        uint uLine = posTop.line + u;
                        VI_TPos posIns = ColumnOnLine(uLine, m_uBlockInsertVCol);
                        // Lines whose end lies left of the block column are skipped.
                        if (m_qBA.CalcVisualGColumn(m_qBA.CalcVisualPosition(Pos(uLine, Len(uLine)))) < m_uBlockInsertVCol)
                            continue;
                        InsertText(posIns, strKeys);
                    }
                    Cursor = posTop;
                }
                m_bReplaying = bWasReplaying;
            }
            // The replace flag is read before it is cleared, so the view's overstrike is only
            // turned off when it was on.
            bool bWasReplace = m_pCore->overstrike;
            m_pCore->mode = (int)ViMode.VI_MODE_NORMAL;
            m_pCore->overstrike = false;
            if (bWasReplace)
                m_qBA.x_SetOverStrike(false);
            VI_TPos pos = Cursor;
            // Leaving insert mode steps the cursor back one column, but never before column 0.
            if (pos.col > 0)
                --pos.col;
            Cursor = pos;
            if (m_bInsertGroupOpen)
            {
                // Closing the group here makes the whole insert, repeats included, undo as one
                // step.
                m_qBA.EndUndoGroup();
                m_bInsertGroupOpen = false;
            }
            if (!m_bReplaying)
                FinishRecording();
        }
    }
}
