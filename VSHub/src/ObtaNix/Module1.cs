/*
 * Static helpers that read and write fixed-layout structures through raw pointers, each reaching
 * its fields by casting to 32-bit words or bytes at set offsets rather than through named members.
 * The array types (MarkBank, byte, submatch) keep their element pointer at the start and their
 * count in word 2; each is zeroed by its Init helper, grown by MarkBankArrayAdd, and released by a
 * Free or Delete helper that passes the stored pointer to cwt and then clears it. String views
 * hold a pointer in word 0 and a length in word 1. Positions are compared in order, word 0 first
 * and then word 1. Character-class and special-character helpers turn single pattern characters
 * into enum values and test characters against them.
 */
#pragma warning disable CS0649 // Field 'Module1.@null' is never assigned to, and will always have its default value null

using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.ComponentModel.Design;

using System.Diagnostics;

using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.ExtensionManager;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using EnvDTE;
using ViEmu.Dialogs;


namespace ObtaNix
{
    using TenHandle = GCHandle;
    using count_t = UInt32;
    using size_t = UInt32;
    using ssize_t = Int32;

    using pos_t = garvetia.y.pos_t;
    using ret_t = garvetia.ret_t;
    using VI_BufPtr = VSHub.BufAccess;
    using VI_TPos = VSHub.VI_TPos;
    using VI_TRange = VSHub.VI_TRange;



    unsafe partial class Module1
    {
        /// <summary>
        /// Compares the first two 32-bit words in order: word 0 decides unless both are equal, and
        /// word 1 then breaks the tie. Equal positions give true, e.g. (2,7) against (2,7).
        /// </summary>
        internal static unsafe bool TextPosGreaterOrEqual(garvetia.gentextpos_t* self, garvetia.gentextpos_t* other)
        {
            uint* lhs = (uint*)self;
            uint* rhs = (uint*)other;
            // This is the strict less-than test, the same one PosLessThan uses, so the result is
            // its negation.
            bool less = lhs[0] < rhs[0] || (lhs[0] == rhs[0] && lhs[1] < rhs[1]);
            return !less;
        }

        /// <summary>
        /// Maps a character to a dense index from 0 to 31: 'a' to 'z' give 0 to 25, and the six
        /// symbols after them give 26 to 31. Any other character gives 0xFFFFFFFF, which is outside
        /// that range.
        /// </summary>
        internal static unsafe uint LowerOrSymbolIndex(sbyte ch)
        {
            // Adding 0x9f is the same as subtracting 97 modulo 256, so the byte is 0 to 25 only
            // for 'a' to 'z'. For 'c' (99), 99 + 159 = 258, which wraps to 2. For '@' (64) the sum
            // is 223, which fails the test.
            if (((byte)(byte)(ch + 0x9f)) <= 25) // 'a' -- 'z'
                return (uint)(ch - 97);
            if (ch == (sbyte)'^') // '^'
                return 26;
            if (ch == (sbyte)'[') // '['
                return 27;
            if (ch == (sbyte)']') // ']'
                return 28;
            if (ch == (sbyte)'.') // '.'
                return 29;
            if (ch == (sbyte)'<') // '<'
                return 30;
            if (ch == (sbyte)'>') // '>'
                return 31;

            return unchecked((uint)-1);
        }

        /// <summary>
        /// Reinterprets the same address with no conversion, so the code relies on a GlobalFullPos
        /// beginning with the layout of a GlobalBufRef.
        /// </summary>
        internal static unsafe GlobalBufRef* FullPosAsBufRef(GlobalFullPos* self)
        {
            return (GlobalBufRef*)self;
        }

        /// <summary>
        /// Releases the element storage in the same way as MarkBankArrayFree. Bit 0 of flags also
        /// deletes the array object itself. The returned pointer is the address that was passed in,
        /// even when that object has just been deleted.
        /// </summary>
        internal static unsafe void* MarkBankArrayDelete(garvetia.cv* self, uint flags)
        {
            cwt(*(void**)self);
            *(void**)self = null;
            if ((flags & 1u) != 0u)
                delete((void*)self);
            return (void*)self;
        }

        /// <summary>
        /// Produces an empty view by setting both the pointer word and the length word to zero.
        /// ViStringIsValid accepts this view.
        /// </summary>
        internal static unsafe garvetia.ViString* ViStringInit(garvetia.ViString* self)
        {
            ((int*)self)[0] = 0;
            ((int*)self)[1] = 0;
            return self;
        }

        /// <summary>
        /// Builds a view over a null-terminated wide string without copying it, so the characters
        /// must outlive the view. A null pch gives length 0, and "abc" gives 3.
        /// </summary>
        internal static unsafe garvetia.ViString* ViStringInit(garvetia.ViString* self, char* pch)
        {
            *(char**)self = pch;
            uint length = 0;
            if (pch != null)
            {
                char* end = pch;
                // The loop stops at the first NUL, which is not counted. The pointer difference is
                // in characters, not bytes.
                while (*end != '\0')
                    end++;
                length = (uint)(end - pch);
            }
            ((uint*)self)[1] = length;
            return self;
        }

        /// <summary>
        /// Takes count as given, without scanning or checking it, so the string may hold embedded
        /// NULs or have no terminator.
        /// </summary>
        internal static unsafe garvetia.ViString* ViStringInit(garvetia.ViString* self, char* pch, uint count)
        {
            *(char**)self = pch;
            ((uint*)self)[1] = count;
            return self;
        }

        internal static unsafe uint ViStringLength(garvetia.ViString* self)
        {
            return ((uint*)self)[1];
        }

        /// <summary>
        /// No bounds check is made here; ViStringIsValidPos tests whether a position is within the view.
        /// </summary>
        internal static unsafe char* ViStringCharAt(garvetia.ViString* self, uint pos)
        {
            return *(char**)self + pos;
        }

        /// <summary>
        /// Returns the element's address only when ix is below the count in word 2, and null
        /// otherwise. A null result therefore means the index was out of range.
        /// </summary>
        internal static unsafe garvetia.gentextpos_t* TextPosArrayAt(garvetia.bl* self, uint ix)
        {
            if (ix < ((uint*)self)[2])
                return *(garvetia.gentextpos_t**)self + ix;
            return null;
        }

        internal static unsafe uint TextPosArrayCount(garvetia.bl* self)
        {
            return ((uint*)self)[2];
        }

        /// <summary>
        /// Zeroes the words that hold the element pointer and, at word 2, the count. This must come
        /// before any call to MarkBankArrayAdd, MarkBankArrayAt or MarkBankArrayFree.
        /// </summary>
        internal static unsafe garvetia.cv* MarkBankArrayInit(garvetia.cv* self)
        {
            ((int*)self)[0] = 0;
            ((int*)self)[1] = 0;
            ((int*)self)[2] = 0;
            return self;
        }

        /// <summary>
        /// After cwt the pointer is cleared, so a second call passes null to cwt instead of the old
        /// address. The count is left as it was.
        /// </summary>
        internal static unsafe void MarkBankArrayFree(garvetia.cv* self)
        {
            cwt(*(void**)self);
            *(void**)self = null;
        }

        /// <summary>
        /// Gets a slot address from amu, copies the element pointer into it and raises the count by
        /// one. When amu returns null, NoMemory is returned and both the array and its count are
        /// left unchanged.
        /// </summary>
        internal static unsafe ret_t MarkBankArrayAdd(garvetia.cv* self, garvetia.MarkBank** el)
        {
            garvetia.MarkBank** slot = amu(self);
            if (slot != null)
            {
                *slot = *el;
                ((uint*)self)[2]++;
                return ret_t.Ok;
            }
            return ret_t.NoMemory;
        }

        /// <summary>
        /// Same bounds rule as TextPosArrayAt: null for any ix at or above the count. Otherwise it
        /// returns the slot's address, not the MarkBank pointer stored in it.
        /// </summary>
        internal static unsafe garvetia.MarkBank** MarkBankArrayAt(garvetia.cv* self, uint ix)
        {
            if (ix < ((uint*)self)[2])
                return *(garvetia.MarkBank***)self + ix;
            return null;
        }

        internal static unsafe uint MarkBankArrayCount(garvetia.cv* self)
        {
            return ((uint*)self)[2];
        }

        /// <summary>
        /// Advances only word 2. Words 0 and 1 keep their values, and word 0 is the one the
        /// equality tests compare.
        /// </summary>
        internal static unsafe garvetia.ViString.iterator* ViStringIterIncrement(garvetia.ViString.iterator* self)
        {
            ((int*)self)[2]++;
            return self;
        }

        /// <summary>
        /// Iterators are equal when words 0 and 2 match. Word 1 plays no part in the comparison.
        /// </summary>
        internal static unsafe bool ViStringIterEquals(garvetia.ViString.iterator* self, garvetia.ViString.iterator* other)
        {
            return ((int*)self)[0] == ((int*)other)[0] && ((int*)self)[2] == ((int*)other)[2];
        }

        /// <summary>
        /// Passes self, viewed as a bj, together with the source view to ani, then returns self so
        /// that calls can be chained.
        /// </summary>
        internal static unsafe garvetia.heap_wstring* amy(garvetia.heap_wstring* self, garvetia.ViString* other)
        {
            ani((garvetia.bj*)self, other);
            return self;
        }

        /// <summary>
        /// Passes the stored pointer to cwt but, unlike the array Free helpers, does not clear the
        /// field afterwards.
        /// </summary>
        internal static unsafe void FreeGlobalFullPos(GlobalFullPos* self)
        {
            cwt(*(void**)self);
        }

        /// <summary>
        /// Sets all three words to zero. Two iterators initialised this way compare equal.
        /// </summary>
        internal static unsafe garvetia.ViString.iterator* ViStringIterInit(garvetia.ViString.iterator* self)
        {
            ((int*)self)[0] = 0;
            ((int*)self)[1] = 0;
            ((int*)self)[2] = 0;
            return self;
        }

        internal static unsafe bool ViStringIterNotEquals(garvetia.ViString.iterator* self, garvetia.ViString.iterator* other)
        {
            bool equal = ((int*)self)[0] == ((int*)other)[0] && ((int*)self)[2] == ((int*)other)[2];
            // This is the exact negation of ViStringIterEquals, so the two must stay in step if the compared
            // fields change.
            return !equal;
        }

        /// <summary>
        /// Opens the preferences subkey under HKEY_CURRENT_USER, writable when bReadOnly is false.
        /// The result is null when the key is missing and bCreate is false. Callers own the
        /// returned key and must dispose of it.
        /// </summary>
        internal static RegistryKey OpenPreferencesKey(bool bReadOnly, bool bCreate)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Dranoto\\ViEmuVS\\Preferences", !bReadOnly);
            if (key == null && bCreate)
                key = Registry.CurrentUser.CreateSubKey("Software\\Dranoto\\ViEmuVS\\Preferences");
            return key;
        }

        /// <summary>
        /// Keeps bits 0 to 7; for 0x1234 the result is 0x34.
        /// </summary>
        internal static byte LowByte(uint u)
        {
            return (byte)u;
        }

        /// <summary>
        /// Keeps bits 8 to 15; for 0x1234 the result is 0x12.
        /// </summary>
        internal static byte SecondByte(uint u)
        {
            return (byte)(u >> 8);
        }

        internal static unsafe garvetia.native_char_t* ConstructNativeChar(garvetia.native_char_t* self, sbyte ch)
        {
            *(sbyte*)self = ch;
            return self;
        }

        internal static unsafe garvetia.wide_char_t* ConstructWideChar(garvetia.wide_char_t* self, char ch)
        {
            *(char*)self = ch;
            return self;
        }

        internal static unsafe char WideCharValue(garvetia.wide_char_t* self)
        {
            return *(char*)self;
        }

        internal static unsafe bool IsWideAlpha(garvetia.wide_char_t* self)
        {
            return iswalpha(*(ushort*)self) != 0;
        }

        internal static unsafe bool IsWideDigit(garvetia.wide_char_t* self)
        {
            return iswdigit(*(ushort*)self) != 0;
        }

        /// <summary>
        /// Reads self before writing result, so both arguments may point to the same character.
        /// </summary>
        internal static unsafe garvetia.wide_char_t* ToLowerWideChar(garvetia.wide_char_t* self, garvetia.wide_char_t* result)
        {
            *(ushort*)result = towlower(*(ushort*)self);
            return result;
        }

        internal static unsafe bool IsWideUpper(garvetia.wide_char_t* self)
        {
            return iswupper(*(ushort*)self) != 0;
        }

        /// <summary>
        /// Reads two bytes as little-endian: 0x41 followed by 0x00 gives 'A'. It returns 2, the
        /// number of bytes used.
        /// </summary>
        internal static unsafe uint WideCharFromBytes(garvetia.wide_char_t* self, byte* pab)
        {
            *(short*)self = (short)(pab[1] << 8 | pab[0]);
            return 2u;
        }

        /// <summary>
        /// Only values up to 127 can match. A negative ch never matches, because the unsigned value
        /// cannot be equal to it.
        /// </summary>
        internal static unsafe bool WideCharEqualsNarrow(garvetia.wide_char_t* self, sbyte ch)
        {
            ushort value = *(ushort*)self;
            return value <= 127 && value == ch;
        }

        /// <summary>
        /// Values above 127 return 0, so a result of 0 stands for both NUL and a character that is
        /// not ASCII.
        /// </summary>
        internal static unsafe sbyte WideCharToNarrow(garvetia.wide_char_t* self)
        {
            ushort value = *(ushort*)self;
            if (value <= 127)
                return (sbyte)value;
            return 0;
        }

        /// <summary>
        /// A negative ch is sign-extended, so -1 is stored as 0xFFFF and WideCharToNarrow returns 0
        /// for it.
        /// </summary>
        internal static unsafe void SetWideCharFromNarrow(garvetia.wide_char_t* self, sbyte ch)
        {
            *(ushort*)self = (ushort)ch;
        }

        /// <summary>
        /// p must be non-null and NUL-terminated. The count is in bytes and does not include the
        /// terminator.
        /// </summary>
        internal static unsafe uint NarrowStringLength(sbyte* p)
        {
            sbyte* end = p;
            while (*end != 0)
                end++;
            return (uint)(end - p);
        }

        /// <summary>
        /// Returns 1 only when pPos1 comes strictly after pPos2, checking line first and then
        /// column. (3,5) against (3,2) gives 1. Equal positions give 0.
        /// </summary>
        internal static int TPosGreater(VI_TPos pPos1, VI_TPos pPos2)
        {
            if (pPos2.line < pPos1.line || (pPos2.line == pPos1.line && pPos2.col < pPos1.col))
                return 1;
            return 0;
        }

        /// <summary>
        /// Copies the three values as they are. Nothing checks that posBeg comes before posEnd.
        /// </summary>
        internal static VI_TRange MakeTextRange(VI_TPos posBeg, VI_TPos posEnd, garvetia.TextRangeType rngt)
        {
            VI_TRange range = default(VI_TRange);
            range.posBeg = posBeg;
            range.posEnd = posEnd;
            range.rngt = rngt;
            return range;
        }

        /// <summary>
        /// Maps one class letter to its enum value. Upper-case letters select the "no digit" form
        /// of a class. Unknown letters return None. No letter maps to AlNum, Control, Graph or
        /// Punct.
        /// </summary>
        internal static garvetia.ECharClass CharClassFromChar(sbyte c)
        {
            switch (c)
            {
                case (sbyte)'F': return garvetia.ECharClass.FileNameNoDigit;
                case (sbyte)'I': return garvetia.ECharClass.IdentNoDigit;
                case (sbyte)'K': return garvetia.ECharClass.KeywordNoDigit;
                case (sbyte)'P': return garvetia.ECharClass.PrintNoDigit;
                case (sbyte)'a': return garvetia.ECharClass.Alpha;
                case (sbyte)'d': return garvetia.ECharClass.Digit;
                case (sbyte)'f': return garvetia.ECharClass.FileName;
                case (sbyte)'h': return garvetia.ECharClass.WordHead;
                case (sbyte)'i': return garvetia.ECharClass.Ident;
                case (sbyte)'k': return garvetia.ECharClass.Keyword;
                case (sbyte)'l': return garvetia.ECharClass.Lower;
                case (sbyte)'o': return garvetia.ECharClass.OctDigit;
                case (sbyte)'p': return garvetia.ECharClass.Print;
                case (sbyte)'s': return garvetia.ECharClass.Space;
                case (sbyte)'u': return garvetia.ECharClass.Upper;
                case (sbyte)'w': return garvetia.ECharClass.Word;
                case (sbyte)'x': return garvetia.ECharClass.HexDigit;
            }
            return garvetia.ECharClass.None;
        }

        internal static bool CharInRange(byte c, byte first, byte last)
        {
            return c >= first && c <= last;
        }

        /// <summary>
        /// Tests one character against a class. Most ranges are checked directly on the unsigned
        /// byte value, while the Ident, Keyword, FileName, AlNum and Punct classes call the C
        /// runtime classifiers. None, and any value not listed, returns false.
        /// </summary>
        internal static bool CharClassMatches(garvetia.ECharClass cc, sbyte ch)
        {
            byte uch = (byte)ch;
            bool isDigit = uch >= '0' && uch <= '9';
            bool isLower = uch >= 'a' && uch <= 'z';
            bool isUpper = uch >= 'A' && uch <= 'Z';
            bool isPrint = uch >= 32 && uch <= 126;

            switch (cc)
            {
                // Keyword and Ident accept the same characters, and so do KeywordNoDigit and
                // IdentNoDigit.
                case garvetia.ECharClass.Ident:
                    return isalnum(ch) != 0 || ch == '_';
                case garvetia.ECharClass.IdentNoDigit:
                    return isalpha(ch) != 0 || ch == '_';
                case garvetia.ECharClass.Keyword:
                    return isalnum(ch) != 0 || ch == '_';
                case garvetia.ECharClass.KeywordNoDigit:
                    return isalpha(ch) != 0 || ch == '_';
                case garvetia.ECharClass.FileName:
                    return isalnum(ch) != 0 || ch == '_' || ch == '.' || ch == '/' || ch == '\\';
                case garvetia.ECharClass.FileNameNoDigit:
                    return isalpha(ch) != 0 || ch == '_' || ch == '.' || ch == '/' || ch == '\\';
                // Printable means 32 to 126 inclusive, so tab and DEL are excluded.
                case garvetia.ECharClass.Print:
                    return isPrint;
                case garvetia.ECharClass.PrintNoDigit:
                    return isPrint && !isDigit;
                case garvetia.ECharClass.Space:
                    // Only space and tab count as space; the line break is handled by the atom's
                    // own flag in CharClassAtomMatches.
                    return ch == ' ' || ch == '\t';
                case garvetia.ECharClass.Digit:
                    return isDigit;
                case garvetia.ECharClass.HexDigit:
                    return isDigit || (uch >= 'A' && uch <= 'F') || (uch >= 'a' && uch <= 'f');
                case garvetia.ECharClass.OctDigit:
                    return uch >= '0' && uch <= '7';
                // Word and the classes below it use fixed ASCII ranges instead of the runtime
                // classifiers. Bytes of 128 and above therefore never match them.
                case garvetia.ECharClass.Word:
                    return isDigit || isLower || isUpper || ch == '_';
                case garvetia.ECharClass.WordHead:
                    return isLower || isUpper || ch == '_';
                case garvetia.ECharClass.Alpha:
                    return isLower || isUpper;
                case garvetia.ECharClass.Lower:
                    return isLower;
                case garvetia.ECharClass.Upper:
                    return isUpper;
                case garvetia.ECharClass.AlNum:
                    return isalnum(ch) != 0;
                // Covers 0 to 31. DEL (127) is not included.
                case garvetia.ECharClass.Control:
                    return uch <= 31;
                // Same as Print but without the space character.
                case garvetia.ECharClass.Graph:
                    return uch >= 33 && uch <= 126;
                case garvetia.ECharClass.Punct:
                    return ispunct(ch) != 0;
            }
            return false;
        }

        /// <summary>
        /// Reads the atom's bytes directly: the class enum at offset 0, an invert flag at byte 4,
        /// and a newline flag at byte 5. When the newline flag is set, '\n' matches before the
        /// class or the invert flag is considered.
        /// </summary>
        internal static unsafe bool CharClassAtomMatches(garvetia.TCharClassAtom* self, sbyte ch)
        {
            byte* atom = (byte*)self;
            if (atom[5] != 0 && ch == '\n')
                return true;
            bool match = CharClassMatches(*(garvetia.ECharClass*)atom, ch);
            // The invert byte is XORed with the match result. With it set to 1, a letter matches a
            // Digit atom and a digit does not.
            return (atom[4] ^ (match ? 1 : 0)) != 0;
        }

        /// <summary>
        /// Maps a pattern metacharacter to its enum value. Any other character, including ']', '}'
        /// and ')' apart from the one listed, returns None.
        /// </summary>
        internal static garvetia.ESpecialChar SpecialCharFromChar(sbyte ch)
        {
            switch (ch)
            {
                case (sbyte)'.': return garvetia.ESpecialChar.Dot;
                case (sbyte)'^': return garvetia.ESpecialChar.Caret;
                case (sbyte)'$': return garvetia.ESpecialChar.Dollar;
                case (sbyte)'*': return garvetia.ESpecialChar.Star;
                case (sbyte)'[': return garvetia.ESpecialChar.LeftBracket;
                case (sbyte)'|': return garvetia.ESpecialChar.Bar;
                case (sbyte)'&': return garvetia.ESpecialChar.Ampersand;
                case (sbyte)'(': return garvetia.ESpecialChar.LeftParen;
                case (sbyte)')': return garvetia.ESpecialChar.RightParen;
                case (sbyte)'+': return garvetia.ESpecialChar.Plus;
                case (sbyte)'{': return garvetia.ESpecialChar.LeftBrace;
                case (sbyte)'~': return garvetia.ESpecialChar.Tilde;
                case (sbyte)'<': return garvetia.ESpecialChar.Less;
                case (sbyte)'>': return garvetia.ESpecialChar.Greater;
                case (sbyte)'=': return garvetia.ESpecialChar.Equal;
                case (sbyte)'?': return garvetia.ESpecialChar.Question;
            }
            return garvetia.ESpecialChar.None;
        }

        /// <summary>
        /// Returns self without writing to it, so the contents stay as they were.
        /// </summary>
        internal static unsafe VSHub.TenCoreRTV.gvcol_t* GVColInit(VSHub.TenCoreRTV.gvcol_t* self)
        {
            return self;
        }

        /// <summary>
        /// The byte buffer starts at byte offset 4 of the search object. It is released and cleared
        /// as in ByteArrayFree, and bit 0 of flags also deletes the object itself.
        /// </summary>
        internal static unsafe void* SearchDelete(garvetia.search_t* self, uint flags)
        {
            garvetia.dt* buffer = (garvetia.dt*)((byte*)self + 4);
            cwt(*(void**)buffer);
            *(void**)buffer = null;
            if ((flags & 1u) != 0u)
                delete((void*)self);
            return (void*)self;
        }

        /// <summary>
        /// Same release as SearchDelete, but the object itself is never deleted.
        /// </summary>
        internal static unsafe void SearchDestroy(garvetia.search_t* self)
        {
            garvetia.dt* buffer = (garvetia.dt*)((byte*)self + 4);
            cwt(*(void**)buffer);
            *(void**)buffer = null;
        }

        /// <summary>
        /// Releases the byte buffer at offset 4 of a dr and clears its pointer, in the same way as
        /// SearchDestroy.
        /// </summary>
        internal static unsafe void aos(garvetia.dr* self)
        {
            garvetia.dt* buffer = (garvetia.dt*)((byte*)self + 4);
            cwt(*(void**)buffer);
            *(void**)buffer = null;
        }

        /// <summary>
        /// Copies a dr field by field: byte 0, the buffer at offset 4 through aoy, and bytes 16 to
        /// 20. Bytes that are not listed are not written.
        /// </summary>
        internal static unsafe garvetia.dr* aou(garvetia.dr* self, garvetia.dr* other)
        {
            byte* dst = (byte*)self;
            byte* src = (byte*)other;
            dst[0] = src[0];
            aoy((garvetia.dt*)(dst + 4), (garvetia.dt*)(src + 4));
            dst[16] = src[16];
            dst[17] = src[17];
            dst[18] = src[18];
            dst[19] = src[19];
            dst[20] = src[20];
            return self;
        }

        /// <summary>
        /// Zeroes the first two words and returns self.
        /// </summary>
        internal static unsafe garvetia.au* AnsiStrInit(garvetia.au* self)
        {
            ((int*)self)[0] = 0;
            ((int*)self)[1] = 0;
            return self;
        }

        internal static unsafe char* GetWideBufferChars(garvetia.bj* self)
        {
            return *(char**)self;
        }

        /// <summary>
        /// Clears the pointer after cwt, so calling this twice passes null the second time.
        /// </summary>
        internal static unsafe void ByteArrayFree(garvetia.dt* self)
        {
            cwt(*(void**)self);
            *(void**)self = null;
        }

        [SecuritySafeCritical]
        [DebuggerStepThrough]
        internal static unsafe bm* AllocGCHandle(bm* self)
        {
            // Allocates an empty handle so that SetBufAccess can set its target later; the handle's pointer
            // form is what the object stores.
            IntPtr handle = TenHandle.ToIntPtr(TenHandle.Alloc(null));
            *(void**)self = handle.ToPointer();
            return self;
        }

        [SecurityCritical]
        [DebuggerStepThrough]
        internal static unsafe bm* SetBufAccess(bm* self, VI_BufPtr t)
        {
            // The handle must have been created by AllocGCHandle; this only changes the target and never
            // allocates or frees.
            TenHandle handle = TenHandle.FromIntPtr(new IntPtr(*(void**)self));
            // Setting Target on a handle of the default kind keeps the BufAccess reachable by the
            // garbage collector for as long as the handle exists.
            handle.Target = t;
            return self;
        }

        /// <summary>
        /// Forwards id and n to bag with self viewed as TenCoreRTV, and returns bag's result
        /// unchanged.
        /// </summary>
        internal static unsafe uint apc(garvetia.y* self, uint id, uint n)
        {
            return bag((VSHub.TenCoreRTV*)self, id, n);
        }

        /// <summary>
        /// self is not used. Column 0 is the start of the line.
        /// </summary>
        internal static unsafe pos_t* PosFromLine(garvetia.y* self, pos_t* result, uint line)
        {
            ((uint*)result)[0] = line;
            ((uint*)result)[1] = 0;
            return result;
        }

        /// <summary>
        /// self is not used. Both values are stored as given, with no range check.
        /// </summary>
        internal static unsafe pos_t* PosFromLineCol(garvetia.y* self, pos_t* result, uint line, uint col)
        {
            ((uint*)result)[0] = line;
            ((uint*)result)[1] = col;
            return result;
        }

        /// <summary>
        /// Both words must match; comparing (4,0) with (4,1) gives false.
        /// </summary>
        internal static unsafe bool PosEquals(pos_t* self, pos_t* other)
        {
            return ((uint*)self)[0] == ((uint*)other)[0] && ((uint*)self)[1] == ((uint*)other)[1];
        }

        /// <summary>
        /// Orders positions by word 0 and then word 1: (3,9) is less than (4,0).
        /// </summary>
        internal static unsafe bool PosLessThan(pos_t* self, pos_t* other)
        {
            uint* lhs = (uint*)self;
            uint* rhs = (uint*)other;
            return lhs[0] < rhs[0] || (lhs[0] == rhs[0] && lhs[1] < rhs[1]);
        }

        /// <summary>
        /// Same comparison as PosLessThan except that an equal column counts, so (4,0) against
        /// (4,0) gives true.
        /// </summary>
        internal static unsafe bool PosLessOrEqual(pos_t* self, pos_t* other)
        {
            uint* lhs = (uint*)self;
            uint* rhs = (uint*)other;
            return lhs[0] < rhs[0] || (lhs[0] == rhs[0] && lhs[1] <= rhs[1]);
        }

        /// <summary>
        /// Returns an interior pointer at byte offset 4628 of the core, which is valid only as long
        /// as the core object exists.
        /// </summary>
        internal static unsafe garvetia.dq* CoreGetOptions(garvetia.ViCore* self)
        {
            return (garvetia.dq*)((byte*)self + 4628);
        }

        /// <summary>
        /// The characters are stored inline, starting at the object's own address, and end at the
        /// first NUL.
        /// </summary>
        internal static unsafe uint InlineWideStrLength(garvetia.dv* self)
        {
            char* start = (char*)self;
            char* end = start;
            while (*end != '\0')
                end++;
            return (uint)(end - start);
        }

        /// <summary>
        /// Sets only the first 32-bit word. The rest of the object is left as it was.
        /// </summary>
        internal static unsafe garvetia.ViPerViewMemory* PerViewMemoryInit(garvetia.ViPerViewMemory* self)
        {
            *(int*)self = 0;
            return self;
        }

        /// <summary>
        /// The submatch array lives at byte offset 16 inside a du. Its three words are zeroed in
        /// the same way as SubmatchArrayInit.
        /// </summary>
        internal static unsafe garvetia.du* InitSubmatches(garvetia.du* self)
        {
            int* items = (int*)((byte*)self + 16);
            items[0] = 0;
            items[1] = 0;
            items[2] = 0;
            return self;
        }

        /// <summary>
        /// Must come after InitSubmatches. The pointer is cleared, so calling it again passes null
        /// to cwt.
        /// </summary>
        internal static unsafe void FreeSubmatches(garvetia.du* self)
        {
            garvetia.dx* items = (garvetia.dx*)((byte*)self + 16);
            cwt(*(void**)items);
            *(void**)items = null;
        }

        /// <summary>
        /// Returns self without writing to it.
        /// </summary>
        internal static unsafe garvetia.dw* apt(garvetia.dw* self)
        {
            return self;
        }

        /// <summary>
        /// False only when the length is nonzero and the pointer is null. An empty view is valid
        /// with any pointer.
        /// </summary>
        internal static unsafe bool ViStringIsValid(garvetia.ViString* self)
        {
            return !(((uint*)self)[1] != 0 && *(void**)self == null);
        }

        /// <summary>
        /// The position may equal the length, one past the last character: a view of length 3
        /// accepts 0 to 3.
        /// </summary>
        internal static unsafe bool ViStringIsValidPos(garvetia.ViString* self, uint pos)
        {
            return pos <= ((uint*)self)[1];
        }

        /// <summary>
        /// Forwards to bae with self viewed as TenCoreRTV.
        /// </summary>
        internal static unsafe uint apx(garvetia.y* self)
        {
            return bae((VSHub.TenCoreRTV*)self);
        }

        /// <summary>
        /// Forwards to baf with self viewed as TenCoreRTV.
        /// </summary>
        internal static unsafe uint apy(garvetia.y* self)
        {
            return baf((VSHub.TenCoreRTV*)self);
        }

        /// <summary>
        /// Gets the column for the given line from ban and pairs the two into a position.
        /// </summary>
        internal static unsafe pos_t* apz(garvetia.y* self, pos_t* result, uint line)
        {
            uint col = ban((VSHub.TenCoreRTV*)self, line);
            ((uint*)result)[0] = line;
            ((uint*)result)[1] = col;
            return result;
        }

        /// <summary>
        /// Writing a single NUL makes the inline string empty, so InlineWideStrLength then returns
        /// 0.
        /// </summary>
        internal static unsafe garvetia.dv* InlineWideStrInit(garvetia.dv* self)
        {
            *(short*)self = 0;
            return self;
        }

        /// <summary>
        /// The view points into the object itself without copying. It stays correct only while the
        /// object is alive and its characters are not changed.
        /// </summary>
        internal static unsafe garvetia.ViString* InlineWideStrView(garvetia.dv* self, garvetia.ViString* view)
        {
            char* start = (char*)self;
            char* end = start;
            while (*end != '\0')
                end++;
            *(char**)view = start;
            ((uint*)view)[1] = (uint)(end - start);
            return view;
        }

        /// <summary>
        /// Zeroes the words that hold the element pointer and the count.
        /// </summary>
        internal static unsafe garvetia.dx* SubmatchArrayInit(garvetia.dx* self)
        {
            ((int*)self)[0] = 0;
            ((int*)self)[1] = 0;
            ((int*)self)[2] = 0;
            return self;
        }

        /// <summary>
        /// Clears the pointer after cwt, in the same way as the other Free helpers.
        /// </summary>
        internal static unsafe void SubmatchArrayFree(garvetia.dx* self)
        {
            cwt(*(void**)self);
            *(void**)self = null;
        }

        /// <summary>
        /// Zeroes all three words. This must come before ByteArrayFree, so that cwt is not given an
        /// uninitialised pointer.
        /// </summary>
        internal static unsafe garvetia.dt* ByteArrayInit(garvetia.dt* self)
        {
            ((int*)self)[0] = 0;
            ((int*)self)[1] = 0;
            ((int*)self)[2] = 0;
            return self;
        }

        /// <summary>
        /// Returns the object's own address, since the characters are stored inline.
        /// </summary>
        internal static unsafe char* InlineWideStrChars(garvetia.dv* self)
        {
            return (char*)self;
        }

        /// <summary>
        /// Passes the stored pointer to cwt and leaves the field unchanged.
        /// </summary>
        internal static unsafe void aqj(garvetia.ViString.dk* self)
        {
            cwt(*(void**)self);
        }
    }
}
