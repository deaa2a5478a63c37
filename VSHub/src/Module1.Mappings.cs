/*
 * Provides small helpers that read and write editor structures through fixed byte offsets and
 * 4-byte pointers, so every offset here must match the real field layout of those structures.
 * Strings are pairs of a UTF-16 buffer pointer at offset 0 and a character count at offset 4,
 * iterators keep their position at offset 8, and arrays keep a buffer pointer at 0 and a count at
 * 8. Many gp helpers forward the int stored at offset 8 of the gp to other routines, or send
 * output and commands to the VSHub.Hub singleton. The hk command handlers pass fixed bitmasks to
 * cou or cov, choosing the mask from bang in the Default variants. The mapping code keeps an array
 * of 28-byte entries inside ViCore, clears context bits from matching entries and compacts the
 * array through MappingArrayRemoveAt and CopyMapping.
 */
using System.Runtime.InteropServices;
using garvetia;

internal unsafe partial class Module1
{
	internal unsafe static ViString* SliceBetween(ViString* self, ViString* result, ViString.iterator* it_beg, ViString.iterator* it_end)
	{
		uint length;
		uint offset;
		// Both iterators carry their character offset at byte 8, and the slice starts at the begin
		// iterator's offset.
		uint beginOffset = *(uint*)((byte*)it_beg + 8L);
		offset = beginOffset;
		length = *(uint*)((byte*)it_end + 8L) - beginOffset;
		// The unsigned difference wraps to uint.MaxValue when the end offset is one less than the
		// begin offset, and then the slice runs to the end of self. For example, begin 3 and end 2
		// on a 10-character string give length 7.
		if (length == uint.MaxValue)
			length = *(uint*)((byte*)self + 4L) - offset;
		*(uint*)result = offset * 2 + *(uint*)self;
		*(uint*)((byte*)result + 4L) = length;
		return result;
	}

	internal unsafe static VSHub.TenCoreRTV.vcol_t* VColMin(VSHub.TenCoreRTV.vcol_t* _Left, VSHub.TenCoreRTV.vcol_t* _Right)
	{
		VSHub.TenCoreRTV.vcol_t* smaller;
		// Ties keep _Left, because _Right is chosen only when it is strictly smaller.
		if (!(*(uint*)_Right < *(uint*)_Left))
			smaller = _Left;
		else
			smaller = _Right;
		return smaller;
	}

	internal unsafe static void SetBracketMarks(gp* ctl, ee* pNormalizedRange)
	{
		// The normalized range keeps its start position at byte 0 and its end position at byte 8.
		bzc(ctl, (sbyte)'[', *(y.pos_t*)pNormalizedRange);
		bzc(ctl, (sbyte)']', *(y.pos_t*)((byte*)pNormalizedRange + 8L));
	}

	internal unsafe static void cfj(gp* self, ViString rstr)
	{
		cju(*(int*)((byte*)self + 8L), rstr);
	}

	internal unsafe static uint* UIntMax(uint* _Left, uint* _Right)
	{
		uint* larger;
		// Ties return _Left.
		if (*(uint*)_Left >= *(uint*)_Right)
			larger = _Left;
		else
			larger = _Right;
		return larger;
	}

	/// <summary>
	/// Bool options are single bytes addressed directly by the option value, while SetIntOption
	/// addresses a separate int region starting at byte 16.
	/// </summary>
	internal unsafe static void SetBoolOption(dq* self, ViOption opt, [MarshalAs(UnmanagedType.U1)] bool val)
	{
		*(bool*)((byte*)self + (int)opt) = val;
	}

	internal unsafe static void cfq(bn.rangeiter_t* self)
	{
		aky((bm*)self);
	}

	internal unsafe static void FreeHhBuffer(hh* self)
	{
		// The pointer is nulled after the call to cwt so that a later free of the same object
		// passes null instead of the old buffer.
		cwt(*(void**)self);
		*(sbyte**)self = null;
	}

	internal unsafe static void cfs(hi* self)
	{
		y* buffer = (y*)((byte*)self + 8L);
		aky((bm*)buffer);
	}

	internal unsafe static char* BfChars(bf* self)
	{
		return (char*)self;
	}

	internal unsafe static uint BfLength(bf* self)
	{
		bf* end = self;
		// Counts UTF-16 units up to the first zero unit, so a string that starts with the
		// terminator has length 0.
		if (*(ushort*)self != 0)
			do
			{
				end = (bf*)((byte*)end + 2L);
			}
			while (*(ushort*)end != 0);
		// The byte distance is halved to give characters. For example, "abc" ends 6 bytes past the
		// start, which gives length 3.
		return (uint)(((byte*)end - (byte*)self) >> 1);
	}

	internal unsafe static uint AuLength(au* self)
	{
		return *(uint*)((byte*)self + 4L);
	}

	internal unsafe static uint ViStringDistance(ViString* self, uint right, uint left)
	{
		return right - left;
	}

	/// <summary>
	/// Drops the first u characters of self: the pointer advances 2*u bytes and the length shrinks
	/// by u, so u = 2 on a length of 5 leaves 3.
	/// </summary>
	internal unsafe static ViString* SuffixFrom(ViString* self, ViString* result, uint u)
	{
		*(uint*)result = u * 2 + *(uint*)self;
		*(uint*)((byte*)result + 4L) = *(uint*)((byte*)self + 4L) - u;
		return result;
	}

	internal unsafe static void LineAccessRelease(y.lineaccess_t* self)
	{
		ReleaseRtvLineAccess(self);
	}

	internal unsafe static uint LineAccessLine(y.lineaccess_t* self)
	{
		return *(uint*)((byte*)self + 4L);
	}

	internal unsafe static y.pos_t* LineAccessPos(y.lineaccess_t* self, y.pos_t* result, ViString.iterator* it)
	{
		// When the flag byte at 8 is set, the column comes from the iterator's offset. When it is
		// clear, the position points at column 0 of the same line.
		if (*(sbyte*)((byte*)self + 8L) != '\0')
		{
			*(uint*)result = *(uint*)((byte*)self + 4L);
			*(uint*)((byte*)result + 4L) = *(uint*)((byte*)it + 8L);
			return result;
		}
		*(uint*)result = *(uint*)((byte*)self + 4L);
		*(uint*)((byte*)result + 4L) = 0;
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool HasSearchFlag1054(search_t* self)
	{
		return *(sbyte*)((byte*)self + 1054L) != '\0';
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool cgf(go* self, sbyte ch, GlobalFullPos* p)
	{
		return cjt(*(int*)((byte*)self + 8L), ch, p);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool cgg(go* self, sbyte ch, y.pos_t* ppos)
	{
		return cbp(*(int*)((byte*)self + 4L), ch, ppos);
	}

	/// <summary>
	/// Always reports false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool cgh(gp* self)
	{
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool cgj(gp* self)
	{
		return chy(*(int*)((byte*)self + 8L));
	}

	internal unsafe static ga* cgm(gp* self)
	{
		return *(ga**)((byte*)self + 16L);
	}

	internal unsafe static void cgp(gp* self)
	{
		cia(*(int*)((byte*)self + 8L));
	}

	internal unsafe static void cgq(gp* self)
	{
		cib(*(int*)((byte*)self + 8L));
	}

	internal unsafe static void cgr(gp* self)
	{
		cic(*(int*)((byte*)self + 8L));
	}

	/// <summary>
	/// Always reports false, whatever range or character it is given.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool cgs(gp* self, ee* pRng, sbyte ch)
	{
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool cgt(gp* self, sbyte ch, y.pos_t where, [MarshalAs(UnmanagedType.U1)] bool after, uint count, ee* pPastedRange)
	{
		return false;
	}

	internal unsafe static ViCore* GpGetCore(gp* self)
	{
		return *(ViCore**)self;
	}

	internal unsafe static TenCoreControl* GpGetControl(gp* self)
	{
		return *(TenCoreControl**)((byte*)self + 4L);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool VisStripIterNotEquals(bn.vis_strip_t.iterator* self, bn.vis_strip_t.iterator* other)
	{
		// Negation of VisStripIterEquals: true when any of the three iterator fields differ.
		return (byte)(!VisStripIterEquals(self, other) ? 1 : 0) != 0;
	}

	internal unsafe static void CharStreamerReleaseLine(bn.char_streamer_t* self)
	{
		// The line access is embedded at byte 4 of the streamer, and the byte at 42 is set to 1
		// after it is released.
		ReleaseRtvLineAccess((y.lineaccess_t*)((byte*)self + 4L));
		*(sbyte*)((byte*)self + 42L) = 1;
	}

	/// <summary>
	/// Ignores the input character and always yields the single character stored in self.
	/// </summary>
	internal unsafe static wide_char_t* TransformToFixedChar(hf* self, wide_char_t* result, wide_char_t* ignored)
	{
		*(ushort*)result = *(ushort*)self;
		return result;
	}

	internal unsafe static wide_char_t* TransformToUpper(ej* self, wide_char_t* result, wide_char_t* ch)
	{
		*(ushort*)result = towupper(*(ushort*)ch);
		return result;
	}

	internal unsafe static wide_char_t* TransformToLower(ek* self, wide_char_t* result, wide_char_t* ch)
	{
		*(ushort*)result = towlower(*(ushort*)ch);
		return result;
	}

	/// <summary>
	/// Always false for any character.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool che(wide_char_t* ch)
	{
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool chf(wide_char_t* ch)
	{
		return false;
	}

	internal unsafe static wide_char_t* WideCharAssign(wide_char_t* self, wide_char_t* ch)
	{
		*(ushort*)self = *(ushort*)ch;
		return self;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool chh(wide_char_t* ch)
	{
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool chi(wide_char_t* ch)
	{
		return false;
	}

	internal unsafe static wide_char_t* WideCharSet(wide_char_t* self, wide_char_t* ch)
	{
		*(ushort*)self = *(ushort*)ch;
		return self;
	}

	/// <summary>
	/// The range type is stored as an int at byte 20.
	/// </summary>
	internal unsafe static TextRangeType RangeIterGetType(bn.rangeiter_t* self)
	{
		return (TextRangeType)(*(int*)((byte*)self + 20L));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool HhContains(hh* self, sbyte* psz)
	{
		uint index = 0U;
		uint count = *(uint*)((byte*)self + 8L);
		if (0U < count)
			do
			{
				int entry;
				if (index < count)
					entry = (int)index * 8 + (int)(*(uint*)self);
				else
					entry = 0;
				if (cil(entry, psz, 0U))
					return true;
				index = index + 1;
				// The count is re-read from the array after each call to cil rather than cached.
				count = *(uint*)((byte*)self + 8L);
			}
			while (index < count);
		return false;
	}

	internal unsafe static void StringArrayFree(hj* self)
	{
		cwt(*(void**)self);
		*(sbyte**)self = null;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool HasParseError(hi* self)
	{
		return *(sbyte*)((byte*)self + 20L) != '\0';
	}

	internal unsafe static hi.EParseError GetParseError(hi* self)
	{
		return (hi.EParseError)(*(int*)((byte*)self + 24L));
	}

	/// <summary>
	/// Stores the five pointers at bytes 0, 4, 8, 12 and 16, and HkGetCore and HkGetOptions later
	/// read them back from bytes 0 and 12.
	/// </summary>
	internal unsafe static hk* InitHkContext(hk* self, ViCore* Core, TenCoreControl* CoreControl, gc* pMemory, ViOptions* Options, gp* NotifTarget)
	{
		*(ViCore**)self = Core;
		*(TenCoreControl**)((byte*)self + 4L) = CoreControl;
		*(gc**)((byte*)self + 8L) = pMemory;
		*(ViOptions**)((byte*)self + 12L) = Options;
		*(gp**)((byte*)self + 16L) = NotifTarget;
		return self;
	}

	/// <summary>
	/// Always reports false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool cid(ed* self, ee* pRng, sbyte ch)
	{
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool cie(ed* self, sbyte ch, y.pos_t where, [MarshalAs(UnmanagedType.U1)] bool after, uint count, ee* pPastedRange)
	{
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool VisStripIterEquals(bn.vis_strip_t.iterator* self, bn.vis_strip_t.iterator* other)
	{
		// Equal only when all three 32-bit fields at bytes 0, 4 and 8 match.
		if (*(uint*)self == *(uint*)other
			&& *(uint*)((byte*)self + 4L) == *(uint*)((byte*)other + 4L)
			&& *(uint*)((byte*)self + 4L + 4L) == *(uint*)((byte*)other + 4L + 4L))
			return true;
		return false;
	}

	/// <summary>
	/// Leaves an empty array: a null buffer, a zero field at 4 and a count of 0.
	/// </summary>
	internal unsafe static hj* StringArrayInit(hj* self)
	{
		*(sbyte**)self = null;
		*(uint*)((byte*)self + 4L) = 0;
		*(uint*)((byte*)self + 8L) = 0;
		return self;
	}

	internal unsafe static ViString* StringArrayAt(hj* self, uint ix)
	{
		// Returns null for any index at or past the count at byte 8. Otherwise it returns the
		// 8-byte element at that index.
		if (ix < *(uint*)((byte*)self + 8L))
			return (ViString*)(*(byte**)self + ix * 8);
		return null;
	}

	internal unsafe static uint StringArrayCount(hj* self)
	{
		return *(uint*)((byte*)self + 8L);
	}

	internal static uint cjm()
	{
		return 24U;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool cjr(gp* self, au rstr)
	{
		return cls(*(int*)((byte*)self + 8L), rstr);
	}

	internal unsafe static void FreeFj(az.fj* self)
	{
		cwt(*(void**)self);
	}

	internal unsafe static uint cjz(au* self)
	{
		return 0U;
	}

	internal unsafe static uint AuSize(au* self)
	{
		return *(uint*)((byte*)self + 4L);
	}

	/// <summary>
	/// Returns the smaller of pos+n and the length at byte 4. For example, length 10, pos 7 and n 5
	/// give 12, which clamps to 10.
	/// </summary>
	internal unsafe static uint AuClampEnd(au* self, uint pos, uint n)
	{
		uint length;
		uint end = n + pos;
		length = *(uint*)((byte*)self + 4L);
		uint clamped;
		if (end > length)
			clamped = length;
		else
			clamped = end;
		return clamped;
	}

	/// <summary>
	/// Saturates at zero: pos 3 with n 5 returns 0, and pos 5 with n 3 returns 2.
	/// </summary>
	internal unsafe static uint SubtractOrZero(ViString* self, uint pos, uint n)
	{
		if (pos >= n)
			return pos - n;
		return 0;
	}

	internal unsafe static uint ViStringSize(ViString* self)
	{
		return *(uint*)((byte*)self + 4L);
	}

	internal unsafe static void YCleanUp(y* self)
	{
		bcb((bm*)self).CleanUp();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ckg(gp* self)
	{
		return ckm(*(int*)((byte*)self + 8L));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ckh(gp* self)
	{
		return bdo(*(int*)((byte*)self + 8L));
	}

	/// <summary>
	/// Setting the error marks the parse as failed via the flag at offset 20, which HasParseError reports.
	/// The error code itself is read back by GetParseError.
	/// </summary>
	internal unsafe static void SetParseError(hi* self, hi.EParseError e)
	{
		*(sbyte*)((byte*)self + 20L) = 1;
		*(int*)((byte*)self + 24L) = (int)e;
	}

	/// <summary>
	/// Copies only the first int of the bj into result.
	/// </summary>
	internal unsafe static az* ckl(bj* self, az* result)
	{
		*(int*)result = *(int*)self;
		return result;
	}

	internal unsafe static void cle(gp* ctl, ViString args, hi.range_t* prng, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		// Passes true as the last argument whatever bang holds.
		cld(ctl, args, prng, true);
	}

	internal unsafe static void clo(gp* ctl, ViString args, hi.range_t* prng, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		ccg(*(int*)((byte*)ctl + 8L));
	}

	internal unsafe static void clp(gp* ctl, ViString args, hi.range_t* prng, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cch(*(int*)((byte*)ctl + 8L));
	}

	internal unsafe static void ExecToggleBatches(gp* ctl, ViString args, hi.range_t* prng, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		// Ignores args, the range and bang, and only toggles the hub's batch state.
		VSHub.Hub.Get().ToggleBatchesActive();
	}

	internal unsafe static void FreeMarkBank(MarkBank* self)
	{
		cwt(*(void**)self);
		*(sbyte**)self = null;
	}

	internal unsafe static void FreeFk(az.fk* self)
	{
		cwt(*(void**)self);
	}

	internal unsafe static uint NextId(y* self, uint id)
	{
		return id + 1;
	}

	internal unsafe static void cmc(ViCore* self, uint ix)
	{
		cnk((gc*)((byte*)self + 2808L), ix);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool cmf(gp* self, sbyte ch, GlobalFullPos* ppos)
	{
		return cjt(*(int*)((byte*)self + 12L), ch, ppos);
	}

	internal unsafe static void GpCloseFile(gp* self)
	{
		// The command name is handed to the hub, with false as the second argument.
		string command = "File.Close";
		VSHub.Hub.Get().ExecuteDTECommand(command, false);
	}

	internal unsafe static uint cmm(bn.rangeiter_t* self)
	{
		return *(uint*)((byte*)self + 4L);
	}

	internal unsafe static uint cmn(bn.rangeiter_t* self)
	{
		return *(uint*)((byte*)self + 12L);
	}

	internal unsafe static hn* InitHn(hn* self)
	{
		*(ushort*)self = 0;
		return self;
	}

	internal unsafe static ViString* HnToViString(hn* self, ViString* result)
	{
		hn* end = self;
		// Finds the zero terminator in the same way as HnLength, and the resulting view points
		// into self's own buffer with its length in characters.
		if (*(ushort*)self != 0)
			do
			{
				end = (hn*)((byte*)end + 2L);
			}
			while (*(ushort*)end != 0);
		*(hn**)result = self;
		*(uint*)((byte*)result + 4L) = (uint)(((long)end - (long)self) >> 1);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ViStringIsEmpty(ViString* self)
	{
		int isEmpty;
		// A null buffer or a zero length both count as empty.
		if (*(hn**)self != null && *(uint*)((byte*)self + 4L) != 0)
			isEmpty = 0;
		else
			isEmpty = 1;
		return (byte)isEmpty != 0;
	}

	internal unsafe static char* HnChars(hn* self)
	{
		return (char*)self;
	}

	internal unsafe static uint HnLength(hn* self)
	{
		hn* end = self;
		if (*(ushort*)self != 0)
			do
			{
				end = (hn*)((byte*)end + 2L);
			}
			while (*(ushort*)end != 0);
		return (uint)(((long)end - (long)self) >> 1);
	}

	internal unsafe static void GpOutputString(gp* self, ViString rstr)
	{
		// Routes the text through the control pointer stored at byte 4 of the gp.
		ControlOutputString(*(TenCoreControl**)((byte*)self + 4L), rstr);
	}

	internal unsafe static void cnj(gc* self, sbyte ch)
	{
		// UpperOrDigitIndex returns uint.MaxValue for a character that has no slot. For any other
		// character, the byte at 1644 plus that index is cleared.
		uint index = UpperOrDigitIndex(ch);
		if (index != uint.MaxValue)
			*(sbyte*)((byte*)self + index + 1644L) = 0;
	}

	internal unsafe static void HkExecCountedDefault(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		// Mask 7 is the union of flags 1, 2 and 4, and mask 24 is the union of flags 8 and 16, so
		// bang swaps one group for the other.
		if (!bang)
			cou(ctl, args, 7U, true);
		else
			cou(ctl, args, 24U, true);
	}

	internal unsafe static void HkExecCountedFlag1(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cou(ctl, args, 1U, true);
	}

	internal unsafe static void HkExecCountedFlag2(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cou(ctl, args, 2U, true);
	}

	internal unsafe static void HkExecCountedFlag4(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cou(ctl, args, 4U, true);
	}

	internal unsafe static void HkExecCountedFlag8(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cou(ctl, args, 8U, true);
	}

	internal unsafe static void HkExecCountedFlag56(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		// 56 combines flags 8, 16 and 32.
		cou(ctl, args, 56U, true);
	}

	internal unsafe static void HkExecCountedFlag16(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cou(ctl, args, 16U, true);
	}

	/// <summary>
	/// Same masks as HkExecCountedDefault, but cou receives false.
	/// </summary>
	internal unsafe static void HkExecUncountedDefault(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		if (!bang)
			cou(ctl, args, 7U, false);
		else
			cou(ctl, args, 24U, false);
	}

	internal unsafe static void HkExecUncountedFlag1(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cou(ctl, args, 1U, false);
	}

	internal unsafe static void HkExecUncountedFlag2(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cou(ctl, args, 2U, false);
	}

	internal unsafe static void HkExecUncountedFlag4(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cou(ctl, args, 4U, false);
	}

	internal unsafe static void HkExecUncountedFlag8(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cou(ctl, args, 8U, false);
	}

	internal unsafe static void HkExecUncountedFlag56(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cou(ctl, args, 56U, false);
	}

	internal unsafe static void HkExecUncountedFlag16(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cou(ctl, args, 16U, false);
	}

	/// <summary>
	/// Same mask selection as HkExecCountedDefault, routed to cov instead.
	/// </summary>
	internal unsafe static void HkExecPlainDefault(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		if (!bang)
			cov(ctl, args, 7U);
		else
			cov(ctl, args, 24U);
	}

	internal unsafe static void HkExecPlainFlag1(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cov(ctl, args, 1U);
	}

	internal unsafe static void HkExecPlainFlag2(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cov(ctl, args, 2U);
	}

	internal unsafe static void HkExecPlainFlag4(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cov(ctl, args, 4U);
	}

	internal unsafe static void HkExecPlainFlag8(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cov(ctl, args, 8U);
	}

	internal unsafe static void HkExecPlainFlag56(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cov(ctl, args, 56U);
	}

	internal unsafe static void HkExecPlainFlag16(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cov(ctl, args, 16U);
	}

	/// <summary>
	/// Accepts the handler signature and does nothing.
	/// </summary>
	internal unsafe static void HkExecNothing(hk* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
	}

	internal unsafe static sbyte* BeChars(be* self)
	{
		return (sbyte*)self;
	}

	internal unsafe static ViOptions* HkGetOptions(hk* self)
	{
		return *(ViOptions**)((byte*)self + 12L);
	}

	internal unsafe static ViCore* HkGetCore(hk* self)
	{
		return *(ViCore**)self;
	}

	/// <summary>
	/// Ignores self and sends the text to the hub, with true as the second argument.
	/// </summary>
	internal unsafe static void ControlOutputString(TenCoreControl* self, ViString rstr)
	{
		ViString text = rstr;
		VSHub.Hub.Get().OutputString(text, true);
	}

	/// <summary>
	/// Each int option takes 4 bytes after a 16-byte prefix. For example, option value 3 writes
	/// bytes 28 to 31.
	/// </summary>
	internal unsafe static void SetIntOption(dq* self, ViOption opt, int val)
	{
		*(int*)((byte*)self + ((long)(int)opt) * 4L + 16L) = val;
	}

	internal unsafe static au.iterator* InitAuIterator(au.iterator* self)
	{
		*(uint*)self = 0;
		*(uint*)((byte*)self + 4L) = 0;
		*(uint*)((byte*)self + 8L) = 0;
		return self;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool RemoveMappingContexts(ViCore* self, fz* vk, uint contexts)
	{
		uint index;
		gh* entry;
		uint keyIndex;
		int entryOffset;
		NGBridge.key_dotnet* entryKey, key;
		int keyOffset;
		bool matches;
		bool found = false;
		index = 0U;
		if (0U < *(uint*)((byte*)self + 4544L))
		{
			uint remaining, entryContexts;
			uint keyCount, entryKeyCount;
			entryOffset = 0;
			do
			{
				// The bound is re-read from the array on every pass because MappingArrayRemoveAt shrinks it during
				// the loop.
				if (index < *(uint*)((byte*)self + 4544L))
					entry = (gh*)(*(byte**)((byte*)self + 4536L) + entryOffset);
				else
					entry = null;
				entryKeyCount = *(uint*)((byte*)entry + 12L);
				keyCount = *(uint*)((byte*)vk + 8L);
				// Key lists of different lengths never match, so the inner loop runs only when
				// both counts agree.
				matches = entryKeyCount == keyCount;
				keyIndex = 0;
				if (matches)
				{
					keyOffset = 0;
					do
					{
						// Reaching the end of the keys with every key equal leaves matches true.
						// The first unequal key ends the loop with matches false.
						if (keyIndex >= entryKeyCount)
							break;
						if (keyIndex < keyCount)
							key = (NGBridge.key_dotnet*)(*(byte**)vk + keyOffset);
						else
							key = null;
						if (keyIndex < *(uint*)((byte*)entry + 4L + 8L))
							entryKey = (NGBridge.key_dotnet*)(*(byte**)((byte*)entry + 4L) + keyOffset);
						else
							entryKey = null;
						// Each key is 12 bytes and is compared as three 32-bit fields.
						matches = *(uint*)((byte*)entryKey + 4L) == *(uint*)((byte*)key + 4L)
							&& *(uint*)((byte*)entryKey + 8L) == *(uint*)((byte*)key + 8L)
							&& *(uint*)entryKey == *(uint*)key;
						keyIndex = keyIndex + 1;
						keyOffset = keyOffset + 12;
					}
					while (matches);
					if (matches)
					{
						entryContexts = *(uint*)entry;
						bool hadContext;
						if ((entryContexts & contexts) == 0)
							hadContext = found;
						else
							hadContext = true;
						found = hadContext;
						// For example, mask 0b0110 with contexts 0b0010 leaves 0b0100 and keeps
						// the entry. Contexts 0b0110 leave 0 and delete it.
						remaining = ~contexts & entryContexts;
						*(uint*)entry = remaining;
						if (remaining == 0)
						{
							MappingArrayRemoveAt((gg*)((byte*)self + 4536L), index);
							// Stepping back one index and one entry means the increment below
							// lands on the same slot, which now holds the entry that followed the
							// deleted one.
							index = index - 1;
							entryOffset = entryOffset - 28;
						}
					}
				}
				index = index + 1;
				entryOffset = entryOffset + 28;
			}
			while (index < *(uint*)((byte*)self + 4544L));
		}
		return found;
	}

	internal unsafe static ret_t MappingArrayAdd(gg* self, gh* el)
	{
		// cpl yields the slot to fill, or null. On null nothing is copied and the count stays
		// unchanged.
		gh* slot = cpl(self);
		if (slot != null)
		{
			CopyMapping(slot, el);
			*(uint*)((byte*)self + 8L) = *(uint*)((byte*)self + 8L) + 1;
			return ret_t.ret_ok;
		}
		return ret_t.ret_no_memory;
	}

	/// <summary>
	/// Shifts every later entry down one slot by copying each one from its successor, then lowers
	/// the count. An index at or past the count changes nothing. For example, with count 4 and ix
	/// 1, it copies 2 to 1 and 3 to 2, and the count becomes 3. The old last slot keeps its
	/// contents but lies past the count.
	/// </summary>
	internal unsafe static void MappingArrayRemoveAt(gg* self, uint ix)
	{
		int offset;
		uint current;
		uint count = *(uint*)((byte*)self + 8L);
		if (ix < count)
		{
			current = ix;
			if (ix < count - 1)
			{
				offset = (int)ix * 28;
				do
				{
					gh* element = (gh*)(*(byte**)self + offset);
					CopyMapping(element, (gh*)((byte*)element + 28));
					current = current + 1;
					offset = offset + 28;
				}
				while (current < *(uint*)((byte*)self + 8L) - 1);
			}
			*(uint*)((byte*)self + 8L) = *(uint*)((byte*)self + 8L) - 1;
		}
	}

	/// <summary>
	/// Copies the 28-byte entry field by field: the mask, the key list through cpj, the bj at 16
	/// through asy, and the two bytes at 24 and 25.
	/// </summary>
	internal unsafe static gh* CopyMapping(gh* self, gh* source)
	{
		*(int*)self = *(int*)source;
		cpj((fz*)((byte*)self + 4L), (fz*)((byte*)source + 4L));
		asy((bj*)((byte*)self + 16L), (bj*)((byte*)source + 16L));
		*(sbyte*)((byte*)self + 24L) = *(sbyte*)((byte*)source + 24L);
		*(sbyte*)((byte*)self + 25L) = *(sbyte*)((byte*)source + 25L);
		return self;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsCharClauseLineSentenceMotion(VSHub.VSSense.hint_t hint)
	{
		// Returns true for the backward and forward hints of character, clause, line and sentence
		// motion, and false for any other hint.
		switch (hint)
		{
			case VSHub.VSSense.hint_t.hint_Motion_Character_Backward:
			case VSHub.VSSense.hint_t.hint_Motion_Character_Forward:
			case VSHub.VSSense.hint_t.hint_Motion_Clause_Backward:
			case VSHub.VSSense.hint_t.hint_Motion_Clause_Forward:
			case VSHub.VSSense.hint_t.hint_Motion_Line_Backward:
			case VSHub.VSSense.hint_t.hint_Motion_Line_Forward:
			case VSHub.VSSense.hint_t.hint_Motion_Sentence_Backward:
			case VSHub.VSSense.hint_t.hint_Motion_Sentence_Forward:
				return true;
		}
		return false;
	}

	internal unsafe static void SenseRegisterListener(VSHub.VSSense* self)
	{
		if (null != bca((bm*)self) && bcb((bm*)self).GetListener() != null)
		{
			// Registers self when the flag byte at 4 is clear or the listener points at a
			// different sense. It then sets the flag, so repeated calls with the same listener and
			// sense do nothing.
			if (*(sbyte*)((byte*)self + 4L) == '\0' || ((long)bcb((bm*)self).GetListener().GetVSSense() != (long)self))
			{
				bcb((bm*)self).GetListener().SetVSSense(self);
				*(sbyte*)((byte*)self + 4L) = 1;
			}
		}
	}
}
