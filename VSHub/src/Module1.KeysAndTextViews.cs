/*
 * Gives managed helpers for native-layout structs, working through raw pointers at fixed byte
 * offsets, with pointers stored and read as 32-bit ints. Several structs begin with an int that
 * holds a GCHandle value; GetBufAccess and GetBufAccessRef resolve it to a BufAccess, and the Rtv
 * and Wtv helpers forward line, indent and visual-position calls to that object. The key helpers
 * share one record layout: the code at offset 0, the kind at offset 4 (0 none, 1 character, 2
 * virtual) and modifier bits at offset 8 (Shift 1, Control 2, Alt 4). The remaining helpers read
 * or write fixed fields of the string, list, core and view structs.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using NGBridge;
using VSHub;
using static garvetia.y;
using ViString = garvetia.ViString;
using vlineid_t = VSHub.TenCoreRTV.vlineid_t;
using vcol_t = VSHub.TenCoreRTV.vcol_t;
using gvcol_t = VSHub.TenCoreRTV.gvcol_t;

internal partial class Module1
{
	/// <summary>
	/// Maps one ASCII punctuation byte to its ESpecialChar value; any byte not listed, such as '#',
	/// a letter or a digit, falls through to kE_NONE.
	/// </summary>
	internal static garvetia.ESpecialChar SpecialCharFromChar(sbyte ch)
	{
		switch (ch)
		{
			case ((sbyte)'$'):  return garvetia.ESpecialChar.kE_DOLLAR;
			case ((sbyte)'&'):  return garvetia.ESpecialChar.kE_AMP;
			case ((sbyte)'('):  return garvetia.ESpecialChar.kE_LPAREN;
			case ((sbyte)')'):  return garvetia.ESpecialChar.kE_RPAREN;
			case ((sbyte)'*'):  return garvetia.ESpecialChar.kE_STAR;
			case ((sbyte)'+'):  return garvetia.ESpecialChar.kE_PLUS;
			case ((sbyte)'.'):  return garvetia.ESpecialChar.kE_DOT;
			case ((sbyte)'<'):  return garvetia.ESpecialChar.kE_LT;
			case ((sbyte)'='):  return garvetia.ESpecialChar.kE_EQUAL;
			case ((sbyte)'>'):  return garvetia.ESpecialChar.kE_GT;
			case ((sbyte)'?'):  return garvetia.ESpecialChar.kE_QUESTION;
			case ((sbyte)'['):  return garvetia.ESpecialChar.kE_LBRACKET;
			case ((sbyte)'^'):  return garvetia.ESpecialChar.kE_CARET;
			case ((sbyte)'{'):  return garvetia.ESpecialChar.kE_LBRACE;
			case ((sbyte)'|'):  return garvetia.ESpecialChar.kE_PIPE;
			case ((sbyte)'~'):  return garvetia.ESpecialChar.kE_TILDE;
			default:  break;
		}
		return garvetia.ESpecialChar.kE_NONE;
	}
	internal static unsafe bool RtvEquals(TenCoreRTV* self, TenCoreRTV* other)
	{
		// Compares references, not contents: two structs are equal only when their handles resolve
		// to the same BufAccess instance, or both resolve to null.
		return ((object)GetBufAccess(((bm*)self))) == ((object)GetBufAccess(((bm*)other)));
	}
	internal static unsafe bool VLineIdEquals(vlineid_t* self, vlineid_t* other)
	{
		return *((int*)self) == *((int*)other);
	}
	internal static unsafe bool VLineIdNotEquals(vlineid_t* self, vlineid_t* other)
	{
		return !(*((int*)self) == *((int*)other));
	}
	internal static unsafe bool VLineIdLess(vlineid_t* self, vlineid_t* other)
	{
		// The stored int is compared as unsigned, so a stored -1 ranks above every other line id
		// rather than below 0.
		return ((uint)(*((int*)self))) < ((uint)(*((int*)other)));
	}
	internal static unsafe bool VLineIdLessOrEqual(vlineid_t* self, vlineid_t* other)
	{
		uint right;
		uint left;
		left = ((uint)(*((int*)self)));
		right = ((uint)(*((int*)other)));
		return left < right || left == right;
	}
	internal static unsafe vcol_t* VColInit(vcol_t* self)
	{
		// Leaves the stored value untouched, so the column keeps whatever the memory already held.
		return self;
	}
	internal static unsafe vcol_t* VColInit(vcol_t* self, uint value)
	{
		*((int*)self) = ((int)(value));
		return self;
	}
	internal static unsafe bool VColEquals(vcol_t* self, vcol_t* other)
	{
		return *((int*)self) == *((int*)other);
	}
	internal static unsafe bool VColLess(vcol_t* self, vcol_t* other)
	{
		return ((uint)(*((int*)self))) < ((uint)(*((int*)other)));
	}
	internal static unsafe bool VColGreaterOrEqual(vcol_t* self, vcol_t* other)
	{
		return !(((uint)(*((int*)self))) < ((uint)(*((int*)other))));
	}
	internal static unsafe bool VColGreater(vcol_t* self, vcol_t* other)
	{
		// Swaps the operands of the unsigned less-than, so self > other holds exactly when other <
		// self.
		return ((uint)(*((int*)other))) < ((uint)(*((int*)self)));
	}
	internal static unsafe gvcol_t* GVColInit(gvcol_t* self, uint value)
	{
		*((int*)self) = ((int)(value));
		return self;
	}
	internal static unsafe uint GVColValue(gvcol_t* self)
	{
		return ((uint)(*((int*)self)));
	}
	internal static unsafe BufAccess RtvGetBufAccess(TenCoreRTV* self)
	{
		return GetBufAccess(((bm*)self));
	}
	/// <summary>
	/// Zeroes all three ints of the key record, giving kind 0, which neither KeyIsChar nor
	/// KeyIsVirtual accepts.
	/// </summary>
	internal static unsafe key_dotnet* KeyInit(key_dotnet* self)
	{
		*((int*)self) = 0;
		*((int*)(((byte*)self) + 4)) = 0;
		*((int*)(((byte*)self) + 8)) = 0;
		return self;
	}
	internal static unsafe key_dotnet* KeyInit(key_dotnet* self, garvetia.wide_char_t* ch)
	{
		*((int*)(((byte*)self) + 8)) = 0;
		*((int*)(((byte*)self) + 4)) = 1;
		*((int*)self) = *((ushort*)ch);
		return self;
	}
	internal static unsafe key_dotnet* KeyInit(key_dotnet* self, key_dotnet.ekey_t k)
	{
		*((int*)(((byte*)self) + 8)) = 0;
		*((int*)(((byte*)self) + 4)) = 2;
		*((int*)self) = ((int)(k));
		return self;
	}
	internal static unsafe void KeyClear(key_dotnet* self)
	{
		*((int*)self) = 0;
		*((int*)(((byte*)self) + 4)) = 0;
		*((int*)(((byte*)self) + 8)) = 0;
	}
	internal static unsafe bool KeyIsChar(key_dotnet* self)
	{
		return *((int*)(((byte*)self) + 4)) == 1;
	}
	internal static unsafe bool KeyIsVirtual(key_dotnet* self)
	{
		return *((int*)(((byte*)self) + 4)) == 2;
	}
	/// <summary>
	/// Checks only the kind and the code, so a character key with modifiers still matches, unlike
	/// the virtual-key overload below.
	/// </summary>
	internal static unsafe bool KeyIsChar(key_dotnet* self, garvetia.wide_char_t* ch)
	{
		return *((int*)(((byte*)self) + 4)) == 1 && *((int*)self) == *((ushort*)ch);
	}
	/// <summary>
	/// Also requires the modifier int to be 0, so Ctrl plus the same virtual code does not match.
	/// </summary>
	internal static unsafe bool KeyIsVirtual(key_dotnet* self, uint vk)
	{
		return *((int*)(((byte*)self) + 4)) == 2 && *((int*)self) == ((int)(vk)) && *((int*)(((byte*)self) + 8)) == 0;
	}
	internal static unsafe garvetia.wide_char_t* KeyGetChar(key_dotnet* self, garvetia.wide_char_t* result)
	{
		*((short*)result) = ((short)(*((int*)self)));
		return result;
	}
	internal static unsafe uint KeyGetCode(key_dotnet* self)
	{
		return ((uint)(*((int*)self)));
	}
	internal static unsafe bool KeyHasNoModifiers(key_dotnet* self)
	{
		return *((int*)(((byte*)self) + 8)) == 0;
	}
	internal static unsafe bool KeyHasOnlyControl(key_dotnet* self)
	{
		// Tests for a modifier value of exactly 2, so Ctrl+Shift (3) fails here while
		// KeyHasControl still passes.
		return *((int*)(((byte*)self) + 8)) == 2;
	}
	internal static unsafe bool KeyHasControl(key_dotnet* self)
	{
		return ((((uint)(*((int*)(((byte*)self) + 8)))) >> 1) & 1) != 0;
	}
	internal static unsafe bool KeyHasAlt(key_dotnet* self)
	{
		return ((((uint)(*((int*)(((byte*)self) + 8)))) >> 2) & 1) != 0;
	}
	internal static unsafe bool KeyHasShift(key_dotnet* self)
	{
		return ((*((int*)(((byte*)self) + 8))) & 1) != 0;
	}
	/// <summary>
	/// Changes only the kind and the code and leaves the modifier bits as they were.
	/// </summary>
	internal static unsafe void KeySetChar(key_dotnet* self, garvetia.wide_char_t* ch)
	{
		*((int*)(((byte*)self) + 4)) = 1;
		*((int*)self) = *((ushort*)ch);
	}
	internal static unsafe void KeySetVirtual(key_dotnet* self, uint kc)
	{
		*((int*)(((byte*)self) + 4)) = 2;
		*((int*)self) = ((int)(kc));
	}
	internal static unsafe void KeySetControl(key_dotnet* self, bool b)
	{
		{
			if (b)
			{
				*((int*)(((byte*)self) + 8)) = ((*((int*)(((byte*)self) + 8))) | 2);
				return;
			}
			*((int*)(((byte*)self) + 8)) = ((*((int*)(((byte*)self) + 8))) & -3);
		}
	}
	internal static unsafe void KeySetAlt(key_dotnet* self, bool b)
	{
		{
			if (b)
			{
				*((int*)(((byte*)self) + 8)) = ((*((int*)(((byte*)self) + 8))) | 4);
				return;
			}
			*((int*)(((byte*)self) + 8)) = ((*((int*)(((byte*)self) + 8))) & -5);
		}
	}
	internal static unsafe void KeySetShift(key_dotnet* self, bool b)
	{
		{
			if (b)
			{
				*((int*)(((byte*)self) + 8)) = ((*((int*)(((byte*)self) + 8))) | 1);
				return;
			}
			*((int*)(((byte*)self) + 8)) = ((*((int*)(((byte*)self) + 8))) & -2);
		}
	}
	internal static unsafe bool KeyEquals(key_dotnet* self, key_dotnet* other)
	{
		// Two keys are equal only when kind, modifier bits and code all match; a character 'a' and
		// a virtual key with the same numeric code differ by kind.
		return *((int*)(((byte*)self) + 4)) == *((int*)(((byte*)other) + 4))
			&& *((int*)(((byte*)self) + 8)) == *((int*)(((byte*)other) + 8))
			&& *((int*)self) == *((int*)other);
	}
	internal static unsafe bool BufRefNotEquals(GlobalBufRef* self, GlobalBufRef* other)
	{
		return !ame(self, other);
	}
	/// <summary>
	/// True only when the pointer at offset 0 is non-null and the wide string there is non-empty;
	/// the scan stops at the first 16-bit zero and halves the byte distance to get the character
	/// count.
	/// </summary>
	internal static unsafe bool BufRefIsValid(GlobalBufRef* self)
	{
		char* end;
		char* start;
		uint num;
		num = ((uint)(*((int*)self)));
		if (num != 0)
		{
			start = ((char*)(num));
			end = start;
			if (*((short*)start) != 0)
			{
				do
				{
					end = ((char*)(((byte*)end) + 2));
				}
				while (*((short*)end) != 0);
			}
			if ((((long)(((byte*)end) - ((byte*)start))) >> 1) > 0)
			{
				return true;
			}
		}
		return false;
	}
	internal static unsafe garvetia.az* BufRefGetName(GlobalBufRef* self, garvetia.az* result)
	{
		*((int*)result) = *((int*)self);
		return result;
	}
	internal static unsafe bool FullPosIsValid(GlobalFullPos* self)
	{
		return BufRefIsValid(((GlobalBufRef*)self));
	}
	internal static unsafe bool FullPosSameBuffer(GlobalFullPos* self, GlobalFullPos* other)
	{
		return ame(((GlobalBufRef*)self), ((GlobalBufRef*)other));
	}
	internal static unsafe void WtvJoinLines(TenWTV* self, uint line)
	{
		GetBufAccessRef(((bm*)self)).JoinLines(line, false);
	}
	internal static unsafe void WtvIndent(TenWTV* self, uint from, uint to)
	{
		uint last;
		// A `to` of 0xFFFFFFFF stands for a single line, so Indent(4, 0xFFFFFFFF) becomes
		// Indent(4, 4).
		last = (to != unchecked((uint)(-1))) ? to : from;
		to = last;
		GetBufAccessRef(((bm*)self)).Indent(from, to);
	}
	internal static unsafe void WtvUnindent(TenWTV* self, uint from, uint to)
	{
		uint last;
		last = (to != unchecked((uint)(-1))) ? to : from;
		to = last;
		GetBufAccessRef(((bm*)self)).Unindent(from, to);
	}
	internal static unsafe bool WtvIsLineHidden(TenWTV* self, uint line)
	{
		// Returns false for every line without consulting the buffer.
		return false;
	}
	internal static unsafe BufAccess WtvGetBufAccess(TenWTV* self)
	{
		return GetBufAccess(((bm*)self));
	}
	internal static unsafe vpos_t* WtvCalcVisualPosition(TenWTV* self, vpos_t* result, VI_TPos pos)
	{
		// Writes the visual line at offset 0 and the visual column at offset 4 of the result.
		VI_TPos tPos = GetBufAccessRef(((bm*)self)).CalcVisualPosition(pos);
		*((int*)result) = ((int)(tPos.line));
		*((int*)(((byte*)result) + 4)) = ((int)(tPos.col));
		return result;
	}
	internal static unsafe vpos_t* VPosInit(vpos_t* self)
	{
		return self;
	}
	internal static unsafe void ControlBeep(TenCoreControl* self)
	{
		// Plays nothing unless aid is set; when aic is also set, the console beep is used instead
		// of the system sound.
		if (aid)
		{
			if (aic)
			{
				Console.Beep();
				return;
			}
			System.Media.SystemSounds.Beep.Play();
		}
	}
	internal static unsafe TenCoreRTV* RtvAssign(TenCoreRTV* self, TenCoreRTV* other)
	{
		// Keeps the existing handle and only retargets it to the other side's BufAccess, so both
		// structs then reach the same object while each keeps its own handle.
		BufAccess qBA = GetBufAccess(((bm*)other));
		IntPtr intPtr = new IntPtr(*((int*)self));
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = qBA;
		return self;
	}
	internal static unsafe void RtvCleanUp(TenCoreRTV* self)
	{
		GetBufAccessRef(((bm*)self)).CleanUp();
	}
	internal static unsafe uint RtvGetNumLines(TenCoreRTV* self)
	{
		return GetBufAccessRef(((bm*)self)).GetNumLines();
	}
	internal static unsafe uint RtvFirstLine(TenCoreRTV* self)
	{
		return 0;
	}
	internal static unsafe uint RtvLastLine(TenCoreRTV* self)
	{
		// Line ids are 0-based, so a buffer of 10 lines has a last id of 9.
		return GetBufAccessRef(((bm*)self)).GetNumLines() - 1;
	}
	internal static unsafe uint RtvLineForward(TenCoreRTV* self, uint id, uint n)
	{
		uint num;
		uint num2 = GetBufAccessRef(((bm*)self)).GetNumLines() - 1;
		// Clamps to the last line: with 10 lines, id 7 and n 5 give 12, which clamps to 9.
		num = n + id;
		uint result;
		if (num > num2)
		{
			result = num2;
		}
		else
		{
			result = num;
		}
		return result;
	}
	internal static unsafe uint RtvLineBack(TenCoreRTV* self, uint id, uint n)
	{
		if (id > n)
		{
			return id - n;
		}
		return 0;
	}
	internal static unsafe uint RtvLineDistance(TenCoreRTV* self, uint last, uint first)
	{
		// Plain unsigned subtraction with no ordering check on the arguments.
		return last - first;
	}
	internal static unsafe ViString* RtvLockLine(TenCoreRTV* self, ViString* result, uint line)
	{
		// The result gets the line pointer at offset 0 and its length in UTF-16 units at offset 4,
		// found by scanning to the terminating zero.
		char* pLine = GetBufAccessRef(((bm*)self)).LockLine(line);
		uint num;
		*((int*)result) = ((int)(pLine));
		if (pLine != null)
		{
			char* end;
			end = pLine;
			if (*((short*)pLine) != 0)
			{
				do
				{
					end = ((char*)(((byte*)end) + 2));
				}
				while (*((short*)end) != 0);
			}
			num = ((uint)((((long)(((byte*)end) - ((byte*)pLine))) >> 1)));
		}
		else
		{
			// A null line pointer is reported as length 0, with the null pointer kept in the
			// result.
			num = 0;
		}
		*((int*)(((byte*)result) + 4)) = ((int)(num));
		return result;
	}
	internal static unsafe void RtvUnlockLine(TenCoreRTV* self, uint line)
	{
		GetBufAccessRef(((bm*)self)).UnlockLine(line);
	}
	internal static unsafe uint RtvNextLine(TenCoreRTV* self, uint id)
	{
		// Unlike RtvLineForward, this does not clamp against the line count.
		return id + 1;
	}
	internal static unsafe uint RtvLineFromNumber(TenCoreRTV* self, uint line)
	{
		// Converts a 1-based line number to a 0-based id, clamping first: 0 gives id 0, and 12 in
		// a 10-line buffer gives id 9.
		if (line < 1)
		{
			line = 1;
		}
		else
		{
			if (line > GetBufAccessRef(((bm*)self)).GetNumLines())
			{
				line = GetBufAccessRef(((bm*)self)).GetNumLines();
			}
		}
		return line - 1;
	}
	internal static unsafe uint RtvGetLineLength(TenCoreRTV* self, uint line)
	{
		return GetBufAccessRef(((bm*)self)).GetLineLength(line);
	}
	internal static unsafe vlineid_t* RtvFirstVLine(TenCoreRTV* self, vlineid_t* result)
	{
		*((int*)result) = 0;
		return result;
	}
	internal static unsafe vlineid_t* RtvLastVLine(TenCoreRTV* self, vlineid_t* result)
	{
		*((int*)result) = ((int)(GetBufAccessRef(((bm*)self)).GetVisualNumLines() - 1));
		return result;
	}
	internal static unsafe vcol_t* RtvFirstVCol(TenCoreRTV* self, vcol_t* result, vlineid_t line)
	{
		*((int*)result) = 0;
		return result;
	}
	internal static unsafe vlineid_t* RtvVLineFromPos(TenCoreRTV* self, vlineid_t* result, uint line, uint col)
	{
		VI_TPos pos;
		pos = default(VI_TPos);
		pos.line = line;
		pos.col = col;
		*((int*)result) = ((int)(GetBufAccessRef(((bm*)self)).CalcVisualPosition(pos).line));
		return result;
	}
	internal static unsafe void RtvVPosFromPos(TenCoreRTV* self, vlineid_t* pvline, vcol_t* pvcol, uint line, uint col)
	{
		VI_TPos pos;
		pos = default(VI_TPos);
		pos.line = line;
		pos.col = col;
		VI_TPos tPos = GetBufAccessRef(((bm*)self)).CalcVisualPosition(pos);
		*((int*)pvline) = ((int)(tPos.line));
		*((int*)pvcol) = ((int)(tPos.col));
	}
	internal static unsafe void SenseDestroy(VSSense* self)
	{
		aky(((bm*)self));
	}
	internal static unsafe void SenseSetBuffer(VSSense* self, BufAccess qBA)
	{
		apa(((bm*)self), qBA);
		*((sbyte*)(((byte*)self) + 4)) = 0;
	}
	internal static unsafe void SenseReset(VSSense* self)
	{
		*((int*)(((byte*)self) + 8)) = 0;
		*((sbyte*)(((byte*)self) + 20)) = 0;
	}
	/// <summary>
	/// The memory is freed only when bit 1 of flags is set; in both cases the original pointer is
	/// returned.
	/// </summary>
	internal static unsafe void* SenseDelete(VSSense* self, uint flags)
	{
		aky(((bm*)self));
		if ((flags & 1) != 0)
		{
			delete(((void*)self));
		}
		return ((void*)self);
	}
	internal static unsafe void WtvDestroy(TenWTV* self)
	{
		aky(((bm*)self));
	}
	internal static unsafe void FvDestroy(fv* self)
	{
		// The handle word of this struct sits at offset 4, not at offset 0 as in the other Destroy
		// helpers.
		aky(((bm*)(((byte*)self) + 4)));
	}
	internal static unsafe void EdDestroy(ed* self)
	{
		aky(((bm*)self));
	}
	internal static unsafe bool KeyFromCommand(key_dotnet* pk, uint cmd_id)
	{
		int* flags;
		uint num;
		ushort code;
		ushort code2;
		ushort code3;
		// Uses the first registered command whose Value equals cmd_id; if none matches, the key is
		// left untouched and false is returned.
		foreach (ViEmuKeystrokeCommand command in VSHub.Interceptor.GetKeystrokeCommands())
		{
			if (command.Value != cmd_id)
			{
				continue;
			}
			// Each modifier bit is set or cleared to mirror the command, and other bits at offset
			// 8 are kept.
			flags = ((int*)(((byte*)pk) + 8));
			if (command.m_hasControl)
			{
				*flags = ((*flags) | 2);
			}
			else
			{
				*flags = ((*flags) & -3);
			}
			if (command.m_hasShift)
			{
				*flags = ((*flags) | 1);
			}
			else
			{
				*flags = ((*flags) & -2);
			}
			if (command.m_hasAlt)
			{
				*flags = ((*flags) | 4);
			}
			else
			{
				*flags = ((*flags) & -5);
			}
			num = ((uint)(*flags));
			// With Control and no Alt, uCode is stored as is. Otherwise codes 1 to 26 are shifted
			// by 96 into 97 to 122 (uCode 3 gives 99), and any other code is shifted by 64. In
			// each case the kind becomes 1, a character key.
			if (((num >> 1) & 1) != 0 && ((num >> 2) & 1) == 0)
			{
				code3 = ((ushort)(command.uCode));
				*((int*)(((byte*)pk) + 4)) = 1;
				*((int*)pk) = code3;
			}
			else if (command.uCode >= 1 && command.uCode <= 26)
			{
				code2 = ((ushort)((command.uCode + 96u)));
				*((int*)(((byte*)pk) + 4)) = 1;
				*((int*)pk) = code2;
			}
			else
			{
				code = ((ushort)((command.uCode + 64u)));
				*((int*)(((byte*)pk) + 4)) = 1;
				*((int*)pk) = code;
			}
			return true;
		}
		return false;
	}
	internal static unsafe garvetia.au* AnsiStrInit(garvetia.au* self, sbyte* pch, uint count)
	{
		*((int*)self) = ((int)(pch));
		*((int*)(((byte*)self) + 4)) = ((int)(count));
		return self;
	}
	internal static unsafe garvetia.az* WideStrInit(garvetia.az* self, char* pch)
	{
		*((int*)self) = ((int)(pch));
		return self;
	}
	/// <summary>
	/// Counts UTF-16 units up to the terminating zero, so "ab" gives 2 and an empty string gives 0.
	/// </summary>
	internal static unsafe uint WideStrLength(garvetia.az* self)
	{
		char* start = ((char*)(*((int*)self)));
		char* end;
		end = start;
		if (*((short*)start) != 0)
		{
			do
			{
				end = ((char*)(((byte*)end) + 2));
			}
			while (*((short*)end) != 0);
		}
		return ((uint)((((long)(((byte*)end) - ((byte*)start))) >> 1)));
	}
	internal static unsafe char* WideStrCharAt(garvetia.az* self, uint pos)
	{
		// The character address is the base plus pos × 2 bytes.
		return ((char*)(((byte*)(*((int*)self))) + ((int)(pos << 1))));
	}
	internal static unsafe garvetia.bk* UIntArrayInit(garvetia.bk* self)
	{
		*((int*)self) = 0;
		*((int*)(((byte*)self) + 4)) = 0;
		*((int*)(((byte*)self) + 8)) = 0;
		return self;
	}
	internal static unsafe void UIntArrayFree(garvetia.bk* self)
	{
		// Releases the block through cwt and nulls the pointer; the ints at offsets 4 and 8 are
		// left as they were.
		cwt(((void*)(*((int*)self))));
		*((int*)self) = 0;
	}
	internal static unsafe garvetia.ret_t UIntArrayAdd(garvetia.bk* self, uint* el)
	{
		// bcq provides the slot for the new element. A null slot gives RET_NOMEM with the count
		// unchanged; otherwise the value is copied and the count at offset 8 goes up by one.
		uint* slot = bcq(self);
		if (slot != null)
		{
			*((int*)slot) = *((int*)el);
			*((int*)(((byte*)self) + 8)) = (((*((int*)(((byte*)self) + 8)))) + 1);
			return garvetia.ret_t.RET_OK;
		}
		return garvetia.ret_t.RET_NOMEM;
	}
	internal static unsafe uint* UIntArrayAt(garvetia.bk* self, uint ix)
	{
		uint* result;
		// Indexes at or past the count give null; otherwise the address is base + ix × 4, so ix 3
		// gives base + 12.
		if (ix >= ((uint)(*((int*)(((byte*)self) + 8)))))
		{
			result = null;
			return result;
		}
		result = ((uint*)(((byte*)(*((int*)self))) + ((int)(ix << 2))));
		return result;
	}
	internal static unsafe uint UIntArrayCount(garvetia.bk* self)
	{
		return ((uint)(*((int*)(((byte*)self) + 8))));
	}
	internal static unsafe garvetia.bl* ArrayInit(garvetia.bl* self)
	{
		*((int*)self) = 0;
		*((int*)(((byte*)self) + 4)) = 0;
		*((int*)(((byte*)self) + 8)) = 0;
		return self;
	}
	internal static unsafe void ArrayFree(garvetia.bl* self)
	{
		cwt(((void*)(*((int*)self))));
		*((int*)self) = 0;
	}
	internal static unsafe bm* BufRefAssign(bm* self, bm* other)
	{
		BufAccess qBA = GetBufAccess(((bm*)other));
		IntPtr intPtr = new IntPtr(*((int*)self));
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = qBA;
		return self;
	}
	[SecuritySafeCritical]
	internal static unsafe BufAccess GetBufAccess(bm* self)
	{
		// The first int of the struct is the GCHandle value; its Target is cast to BufAccess, and
		// that cast throws if the target is some other type.
		IntPtr intPtr = new IntPtr(*((int*)self));
		GCHandle gCHandle = (GCHandle)intPtr;
		return ((BufAccess)(gCHandle.Target));
	}
	[SecuritySafeCritical]
	internal static unsafe BufAccess GetBufAccessRef(bm* self)
	{
		IntPtr intPtr = new IntPtr(*((int*)self));
		GCHandle gCHandle = (GCHandle)intPtr;
		return ((BufAccess)(gCHandle.Target));
	}
	internal static unsafe bool CoreIsInsertMode(garvetia.ViCore* self)
	{
		return *((int*)(((byte*)self) + 1068)) == 1;
	}
	internal static unsafe bool CoreIsInsertLike(garvetia.ViCore* self)
	{
		// True when the int at offset 1068 equals 1 or the byte at offset 1136 is non-zero;
		// CoreIsInsertMode checks only the first condition.
		return !(*((int*)(((byte*)self) + 1068)) != 1 && *(((byte*)self) + 1136) == 0);
	}
	internal static unsafe garvetia.ViCaretShape CoreGetCaretShape(garvetia.ViCore* self)
	{
		int mode;
		mode = *((int*)(((byte*)self) + 1068));
		// The int at offset 1068 picks the branch. Value 1 gives HALF when the byte at offset 2768
		// is set, otherwise LINE. Value 2 gives LINE when the byte at offset 1120 is set,
		// otherwise BLOCK only when the int at offset 1072 is 1. Any other value gives LINE when
		// the byte at offset 1120 is set, otherwise BLOCK.
		switch (mode)
		{
			case 1:
				return (*(((byte*)self) + 2768) == 0) ? garvetia.ViCaretShape.kVCS_LINE : garvetia.ViCaretShape.kVCS_HALF;
			case 2:
				if (*(((byte*)self) + 1120) != 0)
				{
					return garvetia.ViCaretShape.kVCS_LINE;
				}
				return (*((int*)(((byte*)self) + 1072)) == 1) ? garvetia.ViCaretShape.kVCS_BLOCK : garvetia.ViCaretShape.kVCS_LINE;
		}
		return (*(((byte*)self) + 1120) == 0) ? garvetia.ViCaretShape.kVCS_BLOCK : garvetia.ViCaretShape.kVCS_LINE;
	}
	internal static unsafe void CoreResetCount(garvetia.ViCore* self)
	{
		*((int*)(((byte*)self) + 4844)) = 0;
	}
	internal static unsafe bool FvIsEnabled(fv* self)
	{
		// The enabled and visible flags are single bytes at offsets 26 and 27; any non-zero value
		// counts as true.
		return *(((byte*)self) + 26) != 0;
	}
	internal static unsafe bool FvIsVisible(fv* self)
	{
		return *(((byte*)self) + 27) != 0;
	}
	internal static unsafe void FvSetCaretShape(fv* self, garvetia.ViCaretShape shape)
	{
		*((int*)(((byte*)self) + 80)) = ((int)(shape));
	}
}
