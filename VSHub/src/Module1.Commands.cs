/*
 * Small unsafe helpers for a Vi-style command engine. They read and write native-layout structs
 * through raw pointers at fixed byte offsets, acting as constructors, accessors, key-table lookups
 * and command handlers. Most wrappers read a pointer stored inside the struct and forward to an
 * ed_, TenCoreRTV_ or hc_ routine, and those that fill positions return the caller's output buffer
 * b. The key tables hold three 256-entry int arrays at byte offsets 0, 1024 and 2048, which the
 * Set methods fill and the Find methods read. Command handlers on hc take the pending count at
 * offset 8 and reset it, and report status through byte 24 and int 28 of the gp stored at offset
 * 4. File actions run fixed command names through VSHub.Hub.Get().ExecuteDTECommand.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using garvetia;
using NGBridge;
using System.Media;

unsafe partial class Module1
{
	/// <summary>
	/// Clears only the first 16-bit field and returns the same pointer, so it can be used inside an
	/// expression; every other byte keeps whatever the caller's storage held.
	/// </summary>
	internal static garvetia.ViMoves.HistoryEntry* HistoryEntry_HistoryEntry(garvetia.ViMoves.HistoryEntry* _this)
	{
		*(short*)_this = 0;
		return _this;
	}

	/// <summary>
	/// Leaves the item's bytes untouched and returns it; the two-argument overload further down is
	/// the one that copies content.
	/// </summary>
	internal static garvetia.ga.Item* garvetia_ga_item_t_item_t(garvetia.ga.Item* _this)
	{
		return _this;
	}

	/// <summary>
	/// Clears the ints at offsets 0 and 4 before handing both pointers to BufPos_BufPos, so any
	/// writes BufPos_BufPos makes land after the zeroing.
	/// </summary>
	internal static garvetia.bj* SelectedState_SelectedState(garvetia.bj* _this, garvetia.bj* other)
	{
		*(int*)_this = 0;
		*(int*)((byte*)_this + 4) = 0;
		BufPos_BufPos(_this, other);
		return _this;
	}

	/// <summary>
	/// Depends only on the two ids: last 10 and first 4 give 6. When first exceeds last, the
	/// unsigned subtraction wraps modulo 2^32.
	/// </summary>
	internal static uint VirtualPos_GetCount(garvetia.y* _this, uint last, uint first)
	{
		return last - first;
	}

	/// <summary>
	/// Id 0 is the only value treated as empty.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool VirtualPos_IsEmpty(garvetia.y* _this, uint id)
	{
		return id == 0U;
	}

	/// <summary>
	/// Seeds the position as (line, 0). TenCoreRTV_GetVirtualPos then adjusts line and column in
	/// place through the two uint pointers, with the y pointer reinterpreted as a TenCoreRTV.
	/// </summary>
	internal static garvetia.y.pos_t* VirtualPos_GetPos(garvetia.y* _this, garvetia.y.pos_t* b, uint line)
	{
		*(int*)b = (int)line;
		garvetia.y.pos_t* col = (garvetia.y.pos_t*)((byte*)b + 4);
		*(int*)col = 0;
		TenCoreRTV_GetVirtualPos((VSHub.TenCoreRTV*)_this, (uint*)b, (uint*)col);
		return b;
	}

	/// <summary>
	/// Resets only the element count at offset 8 and keeps the buffer pointer at offset 0. After
	/// this call g_str_Get returns null for every index, and no memory is released.
	/// </summary>
	internal static void g_str__Clear(garvetia.gu* _this)
	{
		*(int*)((byte*)_this + 8) = 0;
	}

	/// <summary>
	/// Bounds-checked: the index must be below the count at offset 8, or null comes back. The
	/// address is the buffer pointer at offset 0 plus ix*2, so ix 3 gives buffer+6.
	/// </summary>
	internal static char* g_str_Get(garvetia.ge* _this, uint ix)
	{
		return ix < (uint)*(int*)((byte*)_this + 8) ? (char*)((int)(ix * 2) + *(int*)_this) : null;
	}

	/// <summary>
	/// Same layout as g_str, but entries are 512 bytes wide: ix 2 gives buffer+1024, provided 2 is
	/// below the count at offset 8.
	/// </summary>
	internal static garvetia.ViMoves.HistoryEntry* g_HistoryStack_operator_subscript(garvetia.gw* _this, uint ix)
	{
		return ix < (uint)*(int*)((byte*)_this + 8) ? (garvetia.ViMoves.HistoryEntry*)((int)(ix * 512) + *(int*)_this) : null;
	}

	internal static uint g_HistoryStack_GetCount(garvetia.gw* _this)
	{
		return (uint)*(int*)((byte*)_this + 8);
	}

	/// <summary>
	/// Zeroing the first 16-bit unit makes an empty zero-terminated string, so g_key_GetNumKeys and
	/// g_key_GetLength return 0 afterwards.
	/// </summary>
	internal static garvetia.gx* g_vicmd_g_vicmd(garvetia.gx* _this)
	{
		*(short*)_this = 0;
		return _this;
	}

	/// <summary>
	/// Copies the motion's 4-byte value into the first table at ch*4. As a byte, ch is always
	/// 0..255, so every call writes, somewhere in offsets 0..1020.
	/// </summary>
	internal static void KeyMotions_Set(garvetia.gy* _this, byte ch, garvetia.ViMotion* item)
	{
		if (ch <= 256)
			*(int*)((byte*)_this + ch * 4) = *(int*)item;
	}

	/// <summary>
	/// Targets the second table, which starts at byte 1024; k 9 writes at 1024+36=1060. A k of 256
	/// or more is ignored without any signal.
	/// </summary>
	internal static void KeyMotions_SetCtrl(garvetia.gy* _this, uint k, garvetia.ViMotion* item)
	{
		if (k < 256U)
			*(int*)((byte*)_this + 1024 + (int)(k * 4)) = *(int*)item;
	}

	/// <summary>
	/// Targets the third table, which starts at byte 2048, with the same 0..255 range rule as
	/// SetCtrl.
	/// </summary>
	internal static void KeyMotions_SetVk(garvetia.gy* _this, uint k, garvetia.ViMotion* item)
	{
		if (k < 256U)
			*(int*)((byte*)_this + 2048 + (int)(k * 4)) = *(int*)item;
	}

	/// <summary>
	/// Same three-table layout as the motion tables, holding command values; these offsets must
	/// match the ones KeyCommands_Find reads.
	/// </summary>
	internal static void KeyCommands_Set(garvetia.gz* _this, byte ch, garvetia.ViCommand* item)
	{
		if (ch <= 256)
			*(int*)((byte*)_this + ch * 4) = *(int*)item;
	}

	internal static void KeyCommands_SetCtrl(garvetia.gz* _this, uint k, garvetia.ViCommand* item)
	{
		if (k < 256U)
			*(int*)((byte*)_this + 1024 + (int)(k * 4)) = *(int*)item;
	}

	internal static void KeyCommands_SetVk(garvetia.gz* _this, uint k, garvetia.ViCommand* item)
	{
		if (k < 256U)
			*(int*)((byte*)_this + 2048 + (int)(k * 4)) = *(int*)item;
	}

	/// <summary>
	/// registers_append supplies a slot or null. The six-byte item is copied into the slot, and
	/// only then is the count at offset 8 increased. A null slot returns FAIL_MEMORY and leaves the
	/// count unchanged.
	/// </summary>
	internal static garvetia.ret_t registers_append_n(garvetia.gb* _this, garvetia.ga.Item* el)
	{
		garvetia.ga.Item* i;
		i = registers_append(_this);
		if (i != null)
		{
			*(int*)i = *(int*)el;
			*(ushort*)((byte*)i + 4) = *(ushort*)((byte*)el + 4);
			(*(int*)((byte*)_this + 8))++;
			return garvetia.ret_t.RET_OK;
		}
		return garvetia.ret_t.FAIL_MEMORY;
	}

	/// <summary>
	/// This struct keeps its history-stack pointer at offset 8, whereas gp_GetHistoryStack reads
	/// offset 12 of a gp, so the two getters are not interchangeable.
	/// </summary>
	internal static garvetia.gc* MotionControl_GetHistoryStack(garvetia.go* _this)
	{
		return (garvetia.gc*)*(int*)((byte*)_this + 8);
	}

	/// <summary>
	/// Writes only offset 12. The value at offset 4, which garvetia_hb_GetCurIndex later takes and
	/// resets, is left with whatever was there before.
	/// </summary>
	internal static garvetia.hb* MoveControl_MoveControl(garvetia.hb* _this, garvetia.go* _MotionControl)
	{
		*(int*)((byte*)_this + 12) = (int)_MotionControl;
		return _this;
	}

	/// <summary>
	/// Stores the control pointer at offset 4 and clears the count, the flags at 16 and 17 and the
	/// field at 12. garvetia_hc_command_do_continue_visual_mode tests that field at 12 for zero.
	/// </summary>
	internal static garvetia.hc* MoveHist_MoveHist(garvetia.hc* _this, garvetia.gp* _ctl)
	{
		*(int*)((byte*)_this + 4) = (int)_ctl;
		*(int*)_this = 0;
		*(int*)((byte*)_this + 8) = 0;
		*(sbyte*)((byte*)_this + 16) = 0;
		*(sbyte*)((byte*)_this + 17) = 0;
		*(int*)((byte*)_this + 12) = 0;
		return _this;
	}

	/// <summary>
	/// Copies the 4-byte field and the 16-bit field at offset 4, six bytes in all. This is the same
	/// copy registers_append_n performs into a new slot.
	/// </summary>
	internal static garvetia.ga.Item* garvetia_ga_item_t_item_t(garvetia.ga.Item* _this, garvetia.ga.Item* A_0)
	{
		*(int*)_this = *(int*)A_0;
		*(ushort*)((byte*)_this + 4) = *(ushort*)((byte*)A_0 + 4);
		return _this;
	}

	/// <summary>
	/// The index is truncated to one signed byte, so 300 is stored as 44; the phs pointer goes at
	/// offset 4.
	/// </summary>
	internal static garvetia.Clipboards.clip_t* clip_t_clip_t(garvetia.Clipboards.clip_t* _this, uint ix, garvetia.bj* phs)
	{
		*(sbyte*)_this = (sbyte)ix;
		*(int*)((byte*)_this + 4) = (int)phs;
		return _this;
	}

	/// <summary>
	/// Casts the visual strip to the base strip type and runs that type's destroy routine.
	/// </summary>
	internal static void garvetia_bn_vis_strip_t_on_destroy(garvetia.bn.vis_strip_t* _this)
	{
		IBufferStrip_on_destroy((bm*)_this);
	}

	/// <summary>
	/// Returns the struct's own storage rather than a copy, so the pointer is only valid while the
	/// struct is.
	/// </summary>
	internal static char* g_key_ToString(garvetia.gx* _this)
	{
		return (char*)_this;
	}

	/// <summary>
	/// Counts 16-bit units up to the first zero. Units d, w, 0 give 2: p stops on the terminator 4
	/// bytes past the start, and shifting right by one turns bytes into units.
	/// </summary>
	internal static uint g_key_GetNumKeys(garvetia.gx* _this)
	{
		garvetia.gx* p;
		p = _this;
		if (*(short*)_this != 0)
		{
			do
				p = (garvetia.gx*)((byte*)p + 2);
			while (*(short*)p != 0);
		}
		return (uint)(((byte*)p - (byte*)_this) >> 1);
	}

	/// <summary>
	/// Runs the same scan as g_key_GetNumKeys, so the two always return equal values. When the
	/// first unit is zero the loop is skipped and the result is 0.
	/// </summary>
	internal static uint g_key_GetLength(garvetia.gx* _this)
	{
		garvetia.gx* p;
		p = _this;
		if (*(short*)_this != 0)
		{
			do
				p = (garvetia.gx*)((byte*)p + 2);
			while (*(short*)p != 0);
		}
		return (uint)(((byte*)p - (byte*)_this) >> 1);
	}

	/// <summary>
	/// Reads the key record as three ints: code at 0, type at 4 and shift flags at 8. Type 1
	/// indexes the first table. Type 2 indexes the 1024 table when the flags are exactly 0 and the
	/// 2048 table when they are exactly 2. Every other combination, and any code of 256 or more,
	/// yields error.
	/// </summary>
	internal static garvetia.ViMotion KeyMotions_Find(garvetia.gy* _this, NGBridge.key_dotnet* k)
	{
		uint shift;
		int type;
		shift = (uint)*(int*)((byte*)k + 8);
		// Bit 2 (value 4) rejects the key before its type is examined: flags 6 fail even though
		// the 2 bit is also set.
		if (((shift >> 2) & 1) != 0)
			return garvetia.ViMotion.error;
		type = *(int*)((byte*)k + 4);
		if (type == 1)
		{
			// Only the low 16 bits of the code survive the cast, so a code of 65546 reads entry 10
			// at offset 40.
			ushort ch = (ushort)*(int*)k;
			if (ch < 256)
				return (garvetia.ViMotion)(*(int*)((byte*)_this + ch * 4));
			return garvetia.ViMotion.error;
		}
		// The flags must equal 0 exactly; flags 1 fall through all three branches to error.
		if ((type == 2) && (shift == 0))
		{
			uint code = (uint)*(int*)k;
			if (code < 256)
				return (garvetia.ViMotion)(*(int*)((byte*)_this + 1024 + (int)(code * 4)));
			return garvetia.ViMotion.error;
		}
		if ((type == 2) && (shift == 2))
		{
			uint code = (uint)*(int*)k;
			if (code < 256)
				return (garvetia.ViMotion)(*(int*)((byte*)_this + 2048 + (int)(code * 4)));
			return garvetia.ViMotion.error;
		}
		return garvetia.ViMotion.error;
	}

	/// <summary>
	/// Mirror of KeyMotions_Find over the command tables. The offsets and flag tests here must stay
	/// in step with the three KeyCommands_Set methods.
	/// </summary>
	internal static garvetia.ViCommand KeyCommands_Find(garvetia.gz* _this, NGBridge.key_dotnet* k)
	{
		uint shift;
		int type;
		shift = (uint)*(int*)((byte*)k + 8);
		if (((shift >> 2) & 1) != 0)
			return garvetia.ViCommand.error;
		type = *(int*)((byte*)k + 4);
		if (type == 1)
		{
			ushort ch = (ushort)*(int*)k;
			if (ch < 256)
				return (garvetia.ViCommand)(*(int*)((byte*)_this + ch * 4));
			return garvetia.ViCommand.error;
		}
		if ((type == 2) && (shift == 0))
		{
			uint code = (uint)*(int*)k;
			if (code < 256)
				return (garvetia.ViCommand)(*(int*)((byte*)_this + 1024 + (int)(code * 4)));
			return garvetia.ViCommand.error;
		}
		if ((type == 2) && (shift == 2))
		{
			uint code = (uint)*(int*)k;
			if (code < 256)
				return (garvetia.ViCommand)(*(int*)((byte*)_this + 2048 + (int)(code * 4)));
			return garvetia.ViCommand.error;
		}
		return garvetia.ViCommand.error;
	}

	/// <summary>
	/// Defined purely as the negation of garvetia_bn_PhysicalStrip_eq.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool garvetia_bn_phys_strip_t_operator_ne(garvetia.bn.phys_strip_t.iterator* a, garvetia.bn.phys_strip_t.iterator* o)
	{
		return !garvetia_bn_PhysicalStrip_eq(a, o);
	}

	/// <summary>
	/// Returns true whatever state the object is in.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool garvetia_bn_eh_is_terminal(garvetia.bn.eh* _this)
	{
		return true;
	}

	/// <summary>
	/// Two iterators are equal only when bm_GetBufAccess yields the very same object (reference
	/// comparison through the object casts) and the ints at offsets 4 and 8 also match. The same
	/// buffer with different offsets counts as unequal.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool garvetia_bn_PhysicalStrip_eq(garvetia.bn.phys_strip_t.iterator* _this, garvetia.bn.phys_strip_t.iterator* o)
	{
		if ((object)bm_GetBufAccess((bm*)_this) == (object)bm_GetBufAccess((bm*)o))
		{
			if ((*(int*)((byte*)_this + 4) == *(int*)((byte*)o + 4)) && (*(int*)((byte*)_this + 8) == *(int*)((byte*)o + 8)))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Compares only the buffer-access objects by reference and ignores any position fields, so two
	/// values on the same buffer are always equal.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool garvetia_y_operator_eq(garvetia.y* a, garvetia.y* o)
	{
		return (object)bm_GetBufAccess((bm*)a) == (object)bm_GetBufAccess((bm*)o);
	}

	/// <summary>
	/// When byte 96 is set, two flags are derived from r at offset 8. Byte 44 becomes 1 when r is 2
	/// or more, and byte 93 becomes 1 when r is 0: r 0 gives 0 and 1, r 1 gives 0 and 0, r 5 gives
	/// 1 and 0. When byte 96 is clear, both flags are forced to 0 whatever r holds.
	/// </summary>
	internal static void garvetia_ViMoves_UpdateFrameMode(garvetia.ViMoves* _this)
	{
		if (*((byte*)_this + 96) != 0)
		{
			uint r;
			int temp_2;
			r = (uint)*(int*)((byte*)_this + 8);
			if (r < 2)
			{
				temp_2 = 0;
			}
			else
				temp_2 = 1;
			*(sbyte*)((byte*)_this + 44) = (sbyte)temp_2;
			{
				int temp_3;
				if (r == 0)
				{
					temp_3 = 1;
				}
				else
					temp_3 = 0;
				*(sbyte*)((byte*)_this + 93) = (sbyte)temp_3;
			}
		}
		else
		{
			*(sbyte*)((byte*)_this + 44) = 0;
			*(sbyte*)((byte*)_this + 93) = 0;
		}
	}

	/// <summary>
	/// Passes false here and true in the _copy_ twin below; apart from that flag, both calls to
	/// gl_cmdwrap_command_do_for_all_register are identical.
	/// </summary>
	internal static void garvetia_gl_command_do_for_all_register(garvetia.gl* pRes, garvetia.hb* pTrack)
	{
		gl_cmdwrap_command_do_for_all_register(pRes, pTrack, false);
	}

	internal static void garvetia_gl_command_do_copy_for_all_register(garvetia.gl* pRes, garvetia.hb* pTrack)
	{
		gl_cmdwrap_command_do_for_all_register(pRes, pTrack, true);
	}

	/// <summary>
	/// Same pairing for the register-use routine: false here, true in
	/// garvetia_gl_command_do_copy_use_register.
	/// </summary>
	internal static void garvetia_gl_command_do_use_register(garvetia.gl* pRes, garvetia.hb* pTrack)
	{
		gl_cmdwrap_command_do_use_register(pRes, pTrack, false);
	}

	internal static void garvetia_gl_command_do_copy_use_register(garvetia.gl* pRes, garvetia.hb* pTrack)
	{
		gl_cmdwrap_command_do_use_register(pRes, pTrack, true);
	}

	/// <summary>
	/// Each numbered handler and its _sel partner pass the same two character codes, with false as
	/// the final argument in all eight. Only the code pair changes from one number to the next, and
	/// _sel picks the selection variant of the wrapper.
	/// </summary>
	internal static void garvetia_gl_command_do_move_parentheses_1(garvetia.gl* pRes, garvetia.hb* pTrack)
	{
		gl_cmdwrap_command_do_move_parentheses(pRes, pTrack, 40, 41, false);
	}

	internal static void garvetia_gl_command_do_move_parentheses_1_sel(garvetia.gl* pRes, garvetia.hb* pTrack)
	{
		gl_cmdwrap_command_do_move_parentheses_sel(pRes, pTrack, 40, 41, false);
	}

	internal static void garvetia_gl_command_do_move_parentheses_2(garvetia.gl* pRes, garvetia.hb* pTrack)
	{
		gl_cmdwrap_command_do_move_parentheses(pRes, pTrack, 123, 125, false);
	}

	internal static void garvetia_gl_command_do_move_parentheses_2_sel(garvetia.gl* pRes, garvetia.hb* pTrack)
	{
		gl_cmdwrap_command_do_move_parentheses_sel(pRes, pTrack, 123, 125, false);
	}

	internal static void garvetia_gl_command_do_move_parentheses_3(garvetia.gl* pRes, garvetia.hb* pTrack)
	{
		gl_cmdwrap_command_do_move_parentheses(pRes, pTrack, 60, 62, false);
	}

	internal static void garvetia_gl_command_do_move_parentheses_3_sel(garvetia.gl* pRes, garvetia.hb* pTrack)
	{
		gl_cmdwrap_command_do_move_parentheses_sel(pRes, pTrack, 60, 62, false);
	}

	internal static void garvetia_gl_command_do_move_parentheses_4(garvetia.gl* pRes, garvetia.hb* pTrack)
	{
		gl_cmdwrap_command_do_move_parentheses(pRes, pTrack, 91, 93, false);
	}

	internal static void garvetia_gl_command_do_move_parentheses_4_sel(garvetia.gl* pRes, garvetia.hb* pTrack)
	{
		gl_cmdwrap_command_do_move_parentheses_sel(pRes, pTrack, 91, 93, false);
	}

	/// <summary>
	/// The begin_*_mode handlers differ only in the ViPreInput value they pass, always with false
	/// as the last argument.
	/// </summary>
	internal static void garvetia_hc_command_do_begin_visual_mode(garvetia.hc* pTrack)
	{
		hc_command_do_begin_inputmode_base(pTrack, garvetia.ViPreInput.VisualInput, false);
	}

	/// <summary>
	/// Empty body: dispatching this command changes no state.
	/// </summary>
	internal static void garvetia_hc_command_do_end_select_mode(garvetia.hc* pTrack)
	{
	}

	internal static void garvetia_hc_command_do_begin_block_visual_mode(garvetia.hc* pTrack)
	{
		hc_command_do_begin_inputmode_base(pTrack, garvetia.ViPreInput.VBlockInput, false);
	}

	internal static void garvetia_hc_command_do_begin_select_block_mode(garvetia.hc* pTrack)
	{
		hc_command_do_begin_inputmode_base(pTrack, garvetia.ViPreInput.SelBlockInput, false);
	}

	/// <summary>
	/// When offset 12 is zero, it runs hc_command_do_begin_defaultinputmode first and then begins
	/// visual input, in that order. Otherwise it resumes the current input mode without any reset.
	/// </summary>
	internal static void garvetia_hc_command_do_continue_visual_mode(garvetia.hc* pTrack)
	{
		if (*(int*)((byte*)pTrack + 12) == 0)
		{
			hc_command_do_begin_defaultinputmode(pTrack);
			hc_command_do_begin_inputmode_base(pTrack, garvetia.ViPreInput.VisualInput, false);
		}
		else
			hc_command_do_continue_inputmode_base(pTrack);
	}

	/// <summary>
	/// Marks the gp reached through offset 4 as failed: byte 24 is set to 1 and int 28 is cleared,
	/// the same pair gp_SetFailed writes.
	/// </summary>
	internal static void garvetia_hc_command_do_invalid(garvetia.hc* pTrack)
	{
		garvetia.gp* pRes;
		pRes = (garvetia.gp*)*(int*)((byte*)pTrack + 4);
		*(sbyte*)((byte*)pRes + 24) = 1;
		*(int*)((byte*)pRes + 28) = 0;
	}

	/// <summary>
	/// Empty body, like garvetia_hc_command_do_end_select_mode.
	/// </summary>
	internal static void garvetia_hc_command_do_raise_ctrl_r(garvetia.hc* pTrack)
	{
	}

	/// <summary>
	/// Takes the count at offset 8 and resets it to 0 before the insert call, the same consume step
	/// garvetia_hc_GetCurIndex performs. A count of 0 is passed on unchanged.
	/// </summary>
	internal static void garvetia_hc_command_do_insert_m_register(garvetia.hc* pTrack)
	{
		uint num;
		num = (uint)*(int*)((byte*)pTrack + 8);
		*(int*)((byte*)pTrack + 8) = 0;
		g_view_Cmd_Insert_Reg_Str((garvetia.gp*)*(int*)((byte*)pTrack + 4), num);
	}

	/// <summary>
	/// Same take-and-reset of the count, ending in the multi-line text insert.
	/// </summary>
	internal static void garvetia_hc_command_do_insert_mlt_register(garvetia.hc* pTrack)
	{
		uint num;
		num = (uint)*(int*)((byte*)pTrack + 8);
		*(int*)((byte*)pTrack + 8) = 0;
		g_view_Cmd_Insert_Reg_MLText((garvetia.gp*)*(int*)((byte*)pTrack + 4), num);
	}

	/// <summary>
	/// Same take-and-reset of the count, ending in the clipboard text insert.
	/// </summary>
	internal static void garvetia_hc_command_do_insert_clp_register(garvetia.hc* pTrack)
	{
		uint num;
		num = (uint)*(int*)((byte*)pTrack + 8);
		*(int*)((byte*)pTrack + 8) = 0;
		g_view_Cmd_Insert_Reg_ClipText((garvetia.gp*)*(int*)((byte*)pTrack + 4), num);
	}

	/// <summary>
	/// All three shared handlers have identical bodies and call hc_command_do_shared with nothing
	/// else differing.
	/// </summary>
	internal static void garvetia_hc_command_do_shared_1(garvetia.hc* pTrack)
	{
		hc_command_do_shared(pTrack);
	}

	internal static void garvetia_hc_command_do_shared_2(garvetia.hc* pTrack)
	{
		hc_command_do_shared(pTrack);
	}

	internal static void garvetia_hc_command_do_shared_3(garvetia.hc* pTrack)
	{
		hc_command_do_shared(pTrack);
	}

	/// <summary>
	/// Drops any pending count, then runs File.SaveSelectedItems through the hub. Afterwards it
	/// clears byte 24 and int 28 of the gp at offset 4, the reverse of
	/// garvetia_hc_command_do_invalid. The return value of ExecuteDTECommand is not examined.
	/// </summary>
	internal static void garvetia_hc_command_do_buf_save(garvetia.hc* pTrack)
	{
		*(int*)((byte*)pTrack + 8) = 0;
		garvetia.gp* pRes;
		string cmd;
		cmd = "File.SaveSelectedItems";
		VSHub.Hub.Get().ExecuteDTECommand(cmd, false);
		pRes = (garvetia.gp*)*(int*)((byte*)pTrack + 4);
		*(sbyte*)((byte*)pRes + 24) = 0;
		*(int*)((byte*)pRes + 28) = 0;
	}

	/// <summary>
	/// Passes a fixed 1 and does not read or reset the pending count at offset 8.
	/// </summary>
	internal static void garvetia_hc_command_do_statement_cmp(garvetia.hc* pTrack)
	{
		go_control_statement_cmp((garvetia.gp*)*(int*)((byte*)pTrack + 4), 1U);
	}

	internal static void garvetia_hc_command_do_statement_cmp_back(garvetia.hc* pTrack)
	{
		go_control_statement_cmp_back((garvetia.gp*)*(int*)((byte*)pTrack + 4), 1U);
	}

	/// <summary>
	/// Passes false here and true in the indent twin below to the same clipboard routine.
	/// </summary>
	internal static void garvetia_hc_command_do_clipboard_sync(garvetia.hc* pTrack)
	{
		hc_command_do_clipboard_to_mode_base(pTrack, false);
	}

	internal static void garvetia_hc_command_do_indent_to_clipboard(garvetia.hc* pTrack)
	{
		hc_command_do_clipboard_to_mode_base(pTrack, true);
	}

	/// <summary>
	/// Copies a single 16-bit unit from A_0.
	/// </summary>
	internal static garvetia.hf* garvetia_hf_psm_from_wchar_t(garvetia.hf* _this, garvetia.hf* A_0)
	{
		*(ushort*)_this = *(ushort*)A_0;
		return _this;
	}

	/// <summary>
	/// This overload returns a plain uint from TenCoreRTV_GetPos, unlike the pos_t overload above.
	/// </summary>
	internal static uint VirtualPos_GetPos(garvetia.y* _this, uint line)
	{
		return TenCoreRTV_GetPos((VSHub.TenCoreRTV*)_this, line);
	}

	/// <summary>
	/// True only for the id of the last line, computed as the line count minus one: with 10 lines,
	/// id 9 is end of file.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool VirtualPos_IsEof(garvetia.y* _this, uint id)
	{
		return id == bm_GetLines((bm*)_this).GetNumLines() - 1U;
	}

	/// <summary>
	/// Zeroes all three ints, so g_str_Get returns null for every index until elements are added.
	/// </summary>
	internal static garvetia.ge* g_str_g_str(garvetia.ge* _this)
	{
		*(int*)_this = 0;
		*(int*)((byte*)_this + 4) = 0;
		*(int*)((byte*)_this + 8) = 0;
		return _this;
	}

	/// <summary>
	/// Frees the buffer at offset 0 through g_str__Free and stores 0 there, so a repeated destroy
	/// passes 0. The count at offset 8 is left unchanged.
	/// </summary>
	internal static void garvetia_SL_destroy(garvetia.ge* obj)
	{
		g_str__Free(*(int*)obj);
		*(int*)obj = 0;
	}

	/// <summary>
	/// The two ints at 1752 and 1748 are compared as unsigned, and the stack counts as empty only
	/// when the first is smaller: 2 and 3 give true, 3 and 3 give false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool garvetia_g_HistoryStack_IsEmpty(garvetia.gc* _this)
	{
		return (uint)*(int*)((byte*)_this + 1752) < (uint)*(int*)((byte*)_this + 1748);
	}

	/// <summary>
	/// Sets only byte 76; nothing here clears it again.
	/// </summary>
	internal static void garvetia_gl_SetFinished(garvetia.gl* _this)
	{
		*(sbyte*)((byte*)_this + 76) = 1;
	}

	/// <summary>
	/// Every MotionControl wrapper from here through ValidatePos takes the editor pointer from
	/// offset 4 of go and returns b after the ed_ call fills it.
	/// </summary>
	internal static garvetia.y.vpos_t* MotionControl_ScreenLineToPos(garvetia.go* _this, garvetia.y.vpos_t* b, garvetia.ViScreenLine scrline)
	{
		ed_ScreenLineToPos((ed*)*(int*)((byte*)_this + 4), b, scrline);
		return b;
	}

	internal static uint MotionControl_GetScreenLineCount(garvetia.go* _this)
	{
		return ed_GetScreenLineCount((ed*)*(int*)((byte*)_this + 4));
	}

	internal static void MotionControl_BeginMotion(garvetia.go* _this)
	{
		ed_BeginMotion((ed*)*(int*)((byte*)_this + 4));
	}

	internal static void MotionControl_EndMotion(garvetia.go* _this)
	{
		ed_EndMotion((ed*)*(int*)((byte*)_this + 4));
	}

	internal static garvetia.y.vpos_t* MotionControl_PosAtVisualCol(garvetia.go* _this, garvetia.y.vpos_t* b, garvetia.y.vpos_t vpos, uint desired_visual_col)
	{
		ed_PosAtVisualCol((ed*)*(int*)((byte*)_this + 4), b, vpos, desired_visual_col);
		return b;
	}

	internal static garvetia.y.vpos_t* MotionControl_AdjustPosA(garvetia.go* _this, garvetia.y.vpos_t* b, garvetia.y.vpos_t vpos)
	{
		ed_AdjustPosA((ed*)*(int*)((byte*)_this + 4), b, vpos);
		return b;
	}

	internal static garvetia.y.vpos_t* MotionControl_AdjustPosB(garvetia.go* _this, garvetia.y.vpos_t* b, garvetia.y.vpos_t vpos)
	{
		ed_AdjustPosB((ed*)*(int*)((byte*)_this + 4), b, vpos);
		return b;
	}

	internal static garvetia.y.vpos_t* MotionControl_AdjustPosC(garvetia.go* _this, garvetia.y.vpos_t* b, garvetia.y.vpos_t vpos)
	{
		ed_AdjustPosC((ed*)*(int*)((byte*)_this + 4), b, vpos);
		return b;
	}

	internal static garvetia.ViOptions* MotionControl_GetIndent(garvetia.go* _this)
	{
		return ed_GetIndent((ed*)*(int*)((byte*)_this + 4));
	}

	/// <summary>
	/// The U1 marshalling attributes carry each bool as a single byte.
	/// </summary>
	internal static garvetia.y.vpos_t* MotionControl_ValidatePos(garvetia.go* _this, garvetia.y.vpos_t* b, garvetia.y.vpos_t new_pos, garvetia.y.vpos_t org_pos, [MarshalAs(UnmanagedType.U1)] bool allow_eol, [MarshalAs(UnmanagedType.U1)] bool allow_beyond_eol)
	{
		ed_ValidatePos((ed*)*(int*)((byte*)_this + 4), b, new_pos, org_pos, allow_eol, allow_beyond_eol);
		return b;
	}

	/// <summary>
	/// Depends only on the two static flags, never on the gp argument. When beepEnabled is false
	/// there is no sound; otherwise useConsoleBeep chooses between Console.Beep and the system beep
	/// sound.
	/// </summary>
	internal static void gp_Beep(garvetia.gp* _this)
	{
		if (beepEnabled)
		{
			if (useConsoleBeep)
				System.Console.Beep();
			else
				System.Media.SystemSounds.Beep.Play();
		}
	}

	internal static void gp_SetFailed(garvetia.gp* _this)
	{
		*(sbyte*)((byte*)_this + 24) = 1;
		*(int*)((byte*)_this + 28) = 0;
	}

	/// <summary>
	/// Goes through the core pointer at offset 0 and makes the same three writes as
	/// ViCore_SetRegCharByKey: the flag at 4613, the char at 4614, then fz_Set with 0 on the struct
	/// at 4616. ViCore_HasRegChar reads only the flag.
	/// </summary>
	internal static void gp_SetRegChar(garvetia.gp* _this, sbyte ch)
	{
		garvetia.ViCore* regs;
		regs = (garvetia.ViCore*)*(int*)_this;
		*(sbyte*)((byte*)regs + 4613) = 1;
		*(sbyte*)((byte*)regs + 4614) = ch;
		fz_Set((garvetia.fz*)((byte*)regs + 4616), 0U);
	}

	internal static void gp_Flush(garvetia.gp* _this)
	{
		ViCore_Flush((garvetia.ViCore*)*(int*)_this);
	}

	/// <summary>
	/// gp keeps its history-stack pointer at offset 12, and offset 8 holds the editor pointer used
	/// by the wrappers below.
	/// </summary>
	internal static garvetia.gc* gp_GetHistoryStack(garvetia.gp* _this)
	{
		return (garvetia.gc*)*(int*)((byte*)_this + 12);
	}

	/// <summary>
	/// From here on, the gp wrappers take the editor pointer from offset 8 of gp, unlike
	/// MotionControl, which uses offset 4 of go.
	/// </summary>
	internal static void gp_ScrollToScreenLine(garvetia.gp* _this, garvetia.y.vpos_t vpos, garvetia.ViScreenLine scrline)
	{
		ed_ScrollToScreenLine((ed*)*(int*)((byte*)_this + 8), vpos, scrline);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool gp_GetMark(garvetia.gp* _this, sbyte ch, garvetia.y.pos_t* ppos)
	{
		return ed_GetMark((ed*)*(int*)((byte*)_this + 8), ch, ppos);
	}

	/// <summary>
	/// Hands the raw int at offset 4 to GetClipboard.
	/// </summary>
	internal static garvetia.Clipboards* gp_GetClipboard(garvetia.gp* _this)
	{
		return GetClipboard(*(int*)((byte*)_this + 4));
	}

	internal static void gp_CommandA(garvetia.gp* _this)
	{
		ed_CommandA((ed*)*(int*)((byte*)_this + 8));
	}

	internal static void gp_CommandB(garvetia.gp* _this)
	{
		ed_CommandB((ed*)*(int*)((byte*)_this + 8));
	}

	internal static void gp_CommandC(garvetia.gp* _this)
	{
		ed_CommandC((ed*)*(int*)((byte*)_this + 8));
	}

	internal static void gp_CommandD(garvetia.gp* _this)
	{
		ed_CommandD((ed*)*(int*)((byte*)_this + 8));
	}

	/// <summary>
	/// Forwards the raw int at offset 20 together with a fixed true.
	/// </summary>
	internal static void gp_ProcessKey(garvetia.gp* _this, garvetia.fz* vk)
	{
		ProcessKey(*(int*)((byte*)_this + 20), vk, true);
	}

	internal static void gp_CommandE(garvetia.gp* _this)
	{
		ed_CommandE((ed*)*(int*)((byte*)_this + 8));
	}

	internal static void gp_CommandF(garvetia.gp* _this)
	{
		ed_CommandF((ed*)*(int*)((byte*)_this + 8));
	}

	internal static garvetia.y.vpos_t* gp_GetRangePos(garvetia.gp* _this, garvetia.y.vpos_t* b, garvetia.ee* pRng)
	{
		ed_GetRangePos((ed*)*(int*)((byte*)_this + 8), b, pRng);
		return b;
	}

	internal static garvetia.y.vpos_t* gp_TransformPosA(garvetia.gp* _this, garvetia.y.vpos_t* b, garvetia.y.vpos_t pos)
	{
		ed_TransformPosA((ed*)*(int*)((byte*)_this + 8), b, pos);
		return b;
	}

	internal static garvetia.y.vpos_t* gp_TransformPosB(garvetia.gp* _this, garvetia.y.vpos_t* b, garvetia.y.vpos_t pos)
	{
		ed_TransformPosB((ed*)*(int*)((byte*)_this + 8), b, pos);
		return b;
	}

	internal static garvetia.y.vpos_t* gp_GetPosA(garvetia.gp* _this, garvetia.y.vpos_t* b)
	{
		ed_GetPosA((ed*)*(int*)((byte*)_this + 8), b);
		return b;
	}

	internal static garvetia.y.vpos_t* gp_GetPosB(garvetia.gp* _this, garvetia.y.vpos_t* b)
	{
		ed_GetPosB((ed*)*(int*)((byte*)_this + 8), b);
		return b;
	}

	/// <summary>
	/// The pos argument is not used; the call always runs Edit.OpenFile.
	/// </summary>
	internal static void gp_OpenFile(garvetia.gp* _this, garvetia.y.vpos_t pos)
	{
		string cmd;
		cmd = "Edit.OpenFile";
		VSHub.Hub.Get().ExecuteDTECommand(cmd, false);
	}

	internal static void gp_RangeCommandA(garvetia.gp* _this, garvetia.ee* pRng)
	{
		ed_RangeCommandA((ed*)*(int*)((byte*)_this + 8), pRng);
	}

	internal static void gp_RangeCommandB(garvetia.gp* _this, garvetia.ee* pRng)
	{
		ed_RangeCommandB((ed*)*(int*)((byte*)_this + 8), pRng);
	}

	/// <summary>
	/// Delegates to garvetia_ed_fw_autosave_before_close, which saves and then closes.
	/// </summary>
	internal static void gp_AutosaveBeforeClose(garvetia.gp* _this)
	{
		garvetia_ed_fw_autosave_before_close((ed*)*(int*)((byte*)_this + 8));
	}

	internal static void gp_CommandG(garvetia.gp* _this)
	{
		ed_CommandG((ed*)*(int*)((byte*)_this + 8));
	}

	/// <summary>
	/// Returns true whatever the state.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool gp_CanExecute(garvetia.gp* _this)
	{
		return true;
	}

	internal static garvetia.ViOptions* gp_GetIndent(garvetia.gp* _this)
	{
		return ed_GetIndent((ed*)*(int*)((byte*)_this + 8));
	}

	/// <summary>
	/// Valid exactly when the first int is nonzero.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool gq_IsValid(garvetia.gq* _this)
	{
		int valid;
		if (*(int*)_this == 0)
		{
			valid = 0;
		}
		else
			valid = 1;
		return valid != 0;
	}

	/// <summary>
	/// Returns the value at offset 4 and leaves 0 behind, so two calls in a row on a stored 5
	/// return 5 and then 0.
	/// </summary>
	internal static uint garvetia_hb_GetCurIndex(garvetia.hb* _this)
	{
		uint org;
		org = (uint)*(int*)((byte*)_this + 4);
		*(int*)((byte*)_this + 4) = 0;
		return org;
	}

	/// <summary>
	/// Same consume-and-reset as garvetia_hb_GetCurIndex, on the count at offset 8.
	/// </summary>
	internal static uint garvetia_hc_GetCurIndex(garvetia.hc* _this)
	{
		uint org;
		org = (uint)*(int*)((byte*)_this + 8);
		*(int*)((byte*)_this + 8) = 0;
		return org;
	}

	/// <summary>
	/// Same copy as get_pos, except the line from offset 36 is reduced by one: 7 yields 6, and a
	/// stored 0 becomes -1.
	/// </summary>
	internal static garvetia.y.pos_t* garvetia_bn_edge_streamer_t_get_virtual_pos(garvetia.bn.edge_streamer_t* _this, garvetia.y.pos_t* b)
	{
		*(int*)b = *(int*)((byte*)_this + 32);
		*(int*)((byte*)b + 4) = *(int*)((byte*)_this + 36) - 1;
		return b;
	}

	internal static garvetia.y.pos_t* garvetia_bn_edge_streamer_t_get_pos(garvetia.bn.edge_streamer_t* _this, garvetia.y.pos_t* b)
	{
		*(int*)b = *(int*)((byte*)_this + 32);
		*(int*)((byte*)b + 4) = *(int*)((byte*)_this + 36);
		return b;
	}

	internal static garvetia.wide_char_t* garvetia_bn_edge_streamer_t_get_edge_ch(garvetia.bn.edge_streamer_t* _this, garvetia.wide_char_t* b)
	{
		ushort tmp;
		uint line;
		int inside;
		line = (uint)*(int*)((byte*)_this + 36);
		if (line > (uint)*(int*)((byte*)_this + 28))
			inside = 0;
		else
			inside = 1;
		if ((inside != 0) && (line != 0))
			tmp = 1;
		else
			tmp = 0;
		*(ushort*)b = tmp;
		return b;
	}

	internal static uint garvetia_bn_edge_streamer_t_get_col(garvetia.bn.edge_streamer_t* _this)
	{
		return (uint)*(int*)((byte*)_this + 32);
	}

	/// <summary>
	/// Both streamer types keep this flag in byte 41.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool garvetia_bn_edge_streamer_t_nodes_left(garvetia.bn.edge_streamer_t* _this)
	{
		return *((byte*)_this + 41) != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool garvetia_bn_char_streamer_t_nodes_left(garvetia.bn.char_streamer_t* _this)
	{
		return *((byte*)_this + 41) != 0;
	}

	internal static garvetia.hf* garvetia_hf_psm_from_wchar_t(garvetia.hf* _this, garvetia.wide_char_t* ch)
	{
		*(ushort*)_this = *(ushort*)ch;
		return _this;
	}

	/// <summary>
	/// Clearing the first unit leaves an empty string, so garvetia_hg_GetLength returns 0.
	/// </summary>
	internal static garvetia.hg* garvetia_hg_hg(garvetia.hg* _this)
	{
		*(short*)_this = 0;
		return _this;
	}

	/// <summary>
	/// Builds a view, not a copy: b receives the start pointer and the count of 16-bit units before
	/// the first zero. Three units followed by a zero give 3.
	/// </summary>
	internal static garvetia.ViString* garvetia_hg_psm_from_char16_type(garvetia.hg* _this, garvetia.ViString* b)
	{
		garvetia.hg* i;
		i = _this;
		if (*(short*)_this != 0)
		{
			do
				i = (garvetia.hg*)((byte*)i + 2);
			while (*(short*)i != 0);
		}
		*(int*)b = (int)_this;
		*(int*)((byte*)b + 4) = (int)(((byte*)i - (byte*)_this) >> 1);
		return b;
	}

	/// <summary>
	/// Upper case maps to lower and lower to upper; anything in neither class is copied unchanged.
	/// The result goes to b, and ch is left alone.
	/// </summary>
	internal static garvetia.wide_char_t* garvetia_em_char_invert(garvetia.em* _this, garvetia.wide_char_t* b, garvetia.wide_char_t* ch)
	{
		if (iswupper(*(ushort*)ch) != 0)
		{
			*(ushort*)b = towlower(*(ushort*)ch);
			return b;
		}
		if (iswlower(*(ushort*)ch) != 0)
		{
			*(ushort*)b = towupper(*(ushort*)ch);
			return b;
		}
		*(ushort*)b = *(ushort*)ch;
		return b;
	}

	/// <summary>
	/// True when pos is below the length held at offset 4.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool garvetia_ViString_operator_lt(garvetia.ViString* m_this, uint pos)
	{
		return pos < (uint)*(int*)((byte*)m_this + 4);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ViCore_HasRegChar(garvetia.ViCore* _this)
	{
		return *((byte*)_this + 4613) != 0;
	}

	/// <summary>
	/// Makes the same three writes as gp_SetRegChar, but directly on the core.
	/// </summary>
	internal static void ViCore_SetRegCharByKey(garvetia.ViCore* _this, sbyte ch)
	{
		*(sbyte*)((byte*)_this + 4613) = 1;
		*(sbyte*)((byte*)_this + 4614) = ch;
		fz_Set((garvetia.fz*)((byte*)_this + 4616), 0U);
	}

	/// <summary>
	/// Returns true whatever the state.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool garvetia_ed_play_should_i_do(ed* _this)
	{
		return true;
	}

	/// <summary>
	/// The pos argument is not used; the call runs Edit.OpenFile, as gp_OpenFile does.
	/// </summary>
	internal static void garvetia_ed_clb_save(ed* _this, garvetia.y.vpos_t pos)
	{
		string cmd;
		cmd = "Edit.OpenFile";
		VSHub.Hub.Get().ExecuteDTECommand(cmd, false);
	}

	/// <summary>
	/// Issues two commands in order, save and then close, so the items are saved while they are
	/// still open.
	/// </summary>
	internal static void garvetia_ed_fw_autosave_before_close(ed* _this)
	{
		string cmd;
		string cmd2;
		cmd = "File.SaveSelectedItems";
		VSHub.Hub.Get().ExecuteDTECommand(cmd, false);
		cmd2 = "File.Close";
		VSHub.Hub.Get().ExecuteDTECommand(cmd2, false);
	}

	/// <summary>
	/// Compares single UTF-16 units after invariant lowercasing, so the result does not depend on
	/// the current culture.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool garvetia_ed_eqic(ed* _this, garvetia.wide_char_t* ch_target, garvetia.wide_char_t* ch_check)
	{
		return char.ToLowerInvariant((char)*(ushort*)ch_target) == char.ToLowerInvariant((char)*(ushort*)ch_check);
	}

	/// <summary>
	/// Initialises this object first, then treats its int at offset 0 as a GCHandle and points that
	/// handle's target at the other object's buffer access. Both therefore refer to one access
	/// object. lineaccess_t_init must place a valid handle there before FromIntPtr runs, and the
	/// int at offset 4 is copied as is.
	/// </summary>
	internal static garvetia.y.lineaccess_t* garvetia_y_lineaccess_t_lineaccess_t(garvetia.y.lineaccess_t* _this, garvetia.y.lineaccess_t* other)
	{
		lineaccess_t_init(_this);
		VSHub.BufAccess access;
		access = bm_GetBufAccess((bm*)other);
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)_this));
		handle.Target = access;
		*(int*)((byte*)_this + 4) = *(int*)((byte*)other + 4);
		return _this;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool garvetia_gs_IsValid(garvetia.gs* _this)
	{
		int valid;
		if (*(int*)_this == 0)
		{
			valid = 0;
		}
		else
			valid = 1;
		return valid != 0;
	}

	internal static garvetia.wide_char_t* garvetia_bn_edge_streamer_t_get_ch(garvetia.bn.edge_streamer_t* _this, garvetia.wide_char_t* b)
	{
		ushort tmp;
		uint line;
		uint side;
		int inside;
		line = (uint)*(int*)((byte*)_this + 36);
		side = (uint)*(int*)((byte*)_this + 28);
		if (line > side)
			inside = 0;
		else
			inside = 1;
		if ((inside != 0) && (line != side))
			tmp = 1;
		else
			tmp = 0;
		*(ushort*)b = tmp;
		return b;
	}

	/// <summary>
	/// Returns the struct's own storage rather than a copy.
	/// </summary>
	internal static char* garvetia_hg_ToString(garvetia.hg* _this)
	{
		return (char*)_this;
	}

	/// <summary>
	/// Same zero-terminated unit count as g_key_GetLength.
	/// </summary>
	internal static uint garvetia_hg_GetLength(garvetia.hg* _this)
	{
		garvetia.hg* p;
		p = _this;
		if (*(short*)_this != 0)
		{
			do
				p = (garvetia.hg*)((byte*)p + 2);
			while (*(short*)p != 0);
		}
		return (uint)(((byte*)p - (byte*)_this) >> 1);
	}

	/// <summary>
	/// Saves without closing, whereas garvetia_ed_fw_autosave_before_close also closes.
	/// </summary>
	internal static void garvetia_ed_fw_save(ed* _this)
	{
		string cmd;
		cmd = "File.SaveSelectedItems";
		VSHub.Hub.Get().ExecuteDTECommand(cmd, false);
	}

	internal static void garvetia_ed_fw_close(ed* _this)
	{
		string cmd;
		cmd = "File.Close";
		VSHub.Hub.Get().ExecuteDTECommand(cmd, false);
	}

	/// <summary>
	/// Valid exactly when the first int is nonzero, the same test as gq_IsValid and
	/// garvetia_gs_IsValid.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool gr_IsValid(garvetia.gr* _this)
	{
		int valid;
		if (*(int*)_this == 0)
		{
			valid = 0;
		}
		else
			valid = 1;
		return valid != 0;
	}
}
