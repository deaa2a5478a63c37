using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using VSHub;

namespace garvetia
{
    public enum TextRangeType { VI_TRANGE_CHAR = 0, VI_TRANGE_LINE = 1, VI_TRANGE_BLOCK = 2 }

    public enum ViCaretShape { CARET_LINE = 0, CARET_BLOCK = 1, CARET_UNDERLINE = 2, CARET_HALFBLOCK = 3 }

    // The core's mode field (ViCore+1068). VI_MODE_MAP is the command line, where keys build an ex or
    // search command instead of editing.
    public enum ViMode { VI_MODE_NORMAL = 0, VI_MODE_INSERT = 1, VI_MODE_MAP = 2 }

    public enum ViScreenLine { VI_SL_TOP = 0, VI_SL_MIDDLE = 1, VI_SL_BOTTOM = 2 }

    /// <summary>
    /// The vi core's global state. Allocated once by the Hub; the managed layer reads and writes it at
    /// fixed byte offsets, so every field keeps its offset.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 4848)]
    public struct ViCore
    {
        [FieldOffset(0)] public int count;                  // count typed before a command
        [FieldOffset(4)] public int opcount;                // count typed before the operator
        [FieldOffset(8)] public char pendingop;             // operator waiting for its motion
        [FieldOffset(10)] public char register;             // register named with "
        [FieldOffset(1068)] public int mode;                // ViMode
        [FieldOffset(1072)] public bool overstrike;         // insert mode replaces (R)
        [FieldOffset(1076)] public ViMoves visual;               // visual mode state
        [FieldOffset(4629)] public bool wrapscan_text;      // wrapscan for text buffers
        [FieldOffset(4630)] public bool wrapscan_other;     // wrapscan for other buffers
        [FieldOffset(4631)] public bool incsearch;
        [FieldOffset(4632)] public byte hlsearch;
        [FieldOffset(4633)] public bool cindent;            // C/C++ auto-indent
        [FieldOffset(4634)] public bool ignorecase;
        [FieldOffset(4635)] public bool smartcase;
        [FieldOffset(4636)] public bool quickyiw;
        [FieldOffset(4637)] public bool errorbells;
        [FieldOffset(4638)] public bool ignorecapslock;
        [FieldOffset(4639)] public bool list;               // visible whitespace
        [FieldOffset(4824)] public bool escnormal;          // Escape in input mode goes to normal mode
    }

    /// <summary>
    /// The registers' shared state. Register contents live in the managed core; this holds the flags.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 1340)]
    public struct Clipboards
    {
        [FieldOffset(1336)] public bool syncwrite;          // the default register is the clipboard
    }

    /// <summary>
    /// Visual mode state: the kind of selection (0 none) and its anchor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ViMoves
    {
        public int vmode;                                   // 0 none, else TextRangeType + 1
        public VI_TPos anchor;
    }

    /// <summary>
    /// Per-view memory of the core: the wanted column of vertical motions, the last f/t search and
    /// the last visual selection (for gv).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ViPerViewMemory
    {
        public uint curswant;                               // uint.MaxValue: end of line
        public char ftChar;
        public char ftCmd;                                  // 'f', 'F', 't' or 'T'
        public int lastVMode;
        public VI_TPos lastVAnchor;
        public VI_TPos lastVCursor;
    }

    /// <summary>
    /// Per-view options of the core.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ViOptions
    {
        public bool textbuffer;                             // plain text buffer: wrapscan_text applies
    }

    /// <summary>
    /// Marks that follow the buffer's edits: the Listener moves every registered bank's positions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct MarkBank
    {
        public const int c_nMaxMarks = 4;
        public int nMarks;
        public fixed uint aLines[c_nMaxMarks];
        public fixed uint aCols[c_nMaxMarks];
    }

    // A string handed out by the core
    public struct ViString
    {
        public string str;

        public static implicit operator string(ViString s) { return s.str; }
    }

    /// <summary>
    /// A search: its pattern, direction and whether it is highlighted.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 1056)]
    public unsafe struct search_t
    {
        public const int c_nMaxPattern = 510;
        [FieldOffset(0)] public int len;
        [FieldOffset(4)] public fixed char pattern[c_nMaxPattern];
        [FieldOffset(1024)] public int backward;
        [FieldOffset(1049)] public byte is_on;
    }

    public static class ViNative
    {
        public static unsafe void CopySearch(search_t* pDest, search_t* pSrc)
        {
            *pDest = *pSrc;
        }

        public static unsafe bool SearchEquals(search_t* pA, search_t* pB)
        {
            return GetPattern(pA) == GetPattern(pB) && pA->backward == pB->backward;
        }

        public static unsafe string GetPattern(search_t* pSearch)
        {
            return new string(pSearch->pattern, 0, pSearch->len);
        }

        public static unsafe void SetPattern(search_t* pSearch, string strPattern)
        {
            int n = Math.Min(strPattern.Length, search_t.c_nMaxPattern);
            for (int i = 0; i < n; ++i)
                pSearch->pattern[i] = strPattern[i];
            pSearch->len = n;
        }

        // Translates a vi pattern into a .NET regular expression. ignorecase applies unless
        // smartcase is on and the pattern has an upper case letter; \c and \C override both.
        public static Regex ToRegex(string strPattern, bool ignorecase, bool smartcase)
        {
            if (strPattern.Length == 0)
                return null;
            StringBuilder sb = new StringBuilder();
            bool bIgnore = ignorecase && !(smartcase && strPattern.ToLowerInvariant() != strPattern);
            for (int i = 0; i < strPattern.Length; ++i)
            {
                char ch = strPattern[i];
                if (ch == '\\' && i + 1 < strPattern.Length)
                {
                    char chNext = strPattern[++i];
                    switch (chNext)
                    {
                        case '<': sb.Append("\\b(?=\\w)"); break;
                        case '>': sb.Append("\\b(?<=\\w)"); break;
                        case '(': case ')': case '|': case '{': case '}': case '+': case '?': sb.Append(chNext); break;
                        case '=': sb.Append('?'); break;
                        case 'c': bIgnore = true; break;
                        case 'C': bIgnore = false; break;
                        case 's': case 'S': case 'd': case 'D': case 'w': case 'W': case 'n': case 't': sb.Append('\\').Append(chNext); break;
                        case 'a': sb.Append("[A-Za-z]"); break;
                        default: sb.Append(Regex.Escape(chNext.ToString())); break;
                    }
                }
                else if (ch == '[')
                {
                    int iEnd = strPattern.IndexOf(']', i + 2);
                    if (iEnd < 0) { sb.Append("\\["); continue; }
                    sb.Append(strPattern, i, iEnd - i + 1);
                    i = iEnd;
                }
                else if ("(){}|+?".IndexOf(ch) >= 0)
                    sb.Append('\\').Append(ch);
                else
                    sb.Append(ch);
            }
            try
            {
                return new Regex(sb.ToString(), bIgnore ? RegexOptions.IgnoreCase : RegexOptions.None);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
