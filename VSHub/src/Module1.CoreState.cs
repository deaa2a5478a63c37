/*
 * Static helpers for a vi-style editing core. KeyMatches compares a WPF key event with a stored
 * key binding, and a small UTF-8 decoder feeds Utf8ToWide, which fills a UTF-16 buffer. Most
 * remaining methods read, write, initialize or free native structures at fixed byte offsets with
 * 32-bit pointer casts. The Init and Free pairs for a type must agree on its layout; for example,
 * gt holds a gu at offset 8, and the js context stores the core at offset 0 and options at offset
 * 12. The Exec handlers share one signature and forward fixed flag values to cuc or cud.
 */
#pragma warning disable 1591

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using CLI_Helper;
using VSHub;
using d;
using garvetia;

internal partial class Module1
{
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool KeyMatches(KeyEventArgs args, KeyProcessHelper.InternalKey ik)
	{
		// Either left or right Shift, Ctrl or Alt counts as held, so a binding never tells the two
		// sides apart.
		KeyboardDevice keyboardDevice = args.KeyboardDevice;
		var bShift = keyboardDevice.IsKeyDown(Key.LeftShift) || keyboardDevice.IsKeyDown(Key.RightShift);
		var bCtrl = keyboardDevice.IsKeyDown(Key.LeftCtrl) || keyboardDevice.IsKeyDown(Key.RightCtrl);
		var bAlt = keyboardDevice.IsKeyDown(Key.LeftAlt) || keyboardDevice.IsKeyDown(Key.RightAlt);
		var bCaps = keyboardDevice.IsKeyToggled(Key.Capital);
		// Caps Lock flips Shift for letters only when ahz is false or the hub is in Insert mode.
		// For example, in Insert mode with Caps on, a plain A press is treated as Shift+A.
		if (!ahz || Hub.Get().GetViMode() == ViMode.Insert)
		{
			if (bCaps && args.Key >= Key.A && args.Key <= Key.Z)
				bShift = !bShift;
		}
		// All four parts (key, Shift, Ctrl and Alt) must match exactly, so an extra held modifier
		// makes the match fail.
		return ik.k == args.Key && ik.bShift == bShift && ik.bCtrl == bCtrl && ik.bAlt == bAlt;
	}

	/// <summary>
	/// The length is read from the lead byte alone; trailing bytes are not checked. Example: 0x41
	/// gives 1, 0xC3 gives 2, 0xE2 gives 3, 0xF0 gives 4.
	/// </summary>
	internal unsafe static uint GetUtf8SequenceLength(byte* pb)
	{
		byte b = *pb;
		if (b < 128)
		{
			return 1u;
		}
		if (b < 224)
		{
			return 2u;
		}
		if (b < 240)
		{
			return 3u;
		}
		if (b < 248)
		{
			return 4u;
		}
		if (b >= 252)
		{
			return 6u;
		}
		return 5u;
	}

	/// <summary>
	/// Builds the code point by taking the payload bits of the lead byte, then appending six bits
	/// from each following byte. Byte ranges match GetUtf8SequenceLength, so both agree on how many
	/// bytes are read.
	/// </summary>
	internal unsafe static uint DecodeUtf8Char(byte* padwPacked)
	{
		uint num = *padwPacked;
		if (num < 128)
		{
			return num;
		}
		if (num < 224)
		{
			// Example: C3 A9 gives (0x03 << 6) | 0x29 = 0xE9.
			return ((uint)(num & 0x1F) << 6) | (uint)(padwPacked[1] & 0x3F);
		}
		if (num < 240)
		{
			return ((((uint)(num & 0xF) << 6) | (uint)(padwPacked[1] & 0x3F)) << 6) | (uint)(padwPacked[2] & 0x3F);
		}
		if (num < 248)
		{
			return ((((((uint)(num & 7) << 6) | (uint)(padwPacked[1] & 0x3F)) << 6) | (uint)(padwPacked[2] & 0x3F)) << 6) | (uint)(padwPacked[3] & 0x3F);
		}
		if (num < 252)
		{
			return ((((((((uint)(num & 3) << 6) | (uint)(padwPacked[1] & 0x3F)) << 6) | (uint)(padwPacked[2] & 0x3F)) << 6) | (uint)(padwPacked[3] & 0x3F)) << 6) | (uint)(padwPacked[4] & 0x3F);
		}
		return ((((((((num << 6) | (uint)(padwPacked[1] & 0x3F)) << 6) | (uint)(padwPacked[2] & 0x3F)) << 6) | (uint)(padwPacked[3] & 0x3F)) << 6) | (uint)(padwPacked[4] & 0x3F)) << 6 | (uint)(padwPacked[5] & 0x3F);
	}

	/// <summary>
	/// Decodes a zero-terminated UTF-8 string into at most lenDest UTF-16 units. A zero is written
	/// after the text only when room remains.
	/// </summary>
	internal unsafe static void Utf8ToWide(char* pDest, uint lenDest, byte* pSrc)
	{
		if (pSrc != null)
		{
			do
			{
				byte b = *pSrc;
				// A zero byte ends the input, and control falls through to the terminator step
				// below.
				if (b == 0)
				{
					break;
				}
				if (lenDest == 0)
				{
					// When the buffer is already full, this returns before the terminator step.
					return;
				}
				// This duplicates GetUtf8SequenceLength and is used to advance pSrc past the whole
				// sequence.
				uint num;
				if (b < 128)
				{
					num = 1u;
				}
				else if (b < 224)
				{
					num = 2u;
				}
				else if (b < 240)
				{
					num = 3u;
				}
				else if (b < 248)
				{
					num = 4u;
				}
				else if (b >= 252)
				{
					num = 6u;
				}
				else
				{
					num = 5u;
				}
				// Code points above 0xFFFF are split into a surrogate pair when there is room for both.
				uint num2 = DecodeUtf8Char(pSrc);
				// Example: 0x1F600 becomes high unit 0xD800 + (0xF600 >> 10) = 0xD83D, then low
				// unit 0xDC00 + 0x200 = 0xDE00.
				if (num2 > 0xFFFF && lenDest > 1)
				{
					*(short*)pDest = (short)(0xD800 + ((num2 - 0x10000) >> 10));
					lenDest--;
					pDest++;
					num2 = 0xDC00 + (num2 & 0x3FF);
				}
				*(short*)pDest = (short)num2;
				lenDest--;
				pDest++;
				pSrc += num;
			}
			while (pSrc != null);
		}
		if (lenDest != 0)
		{
			*(short*)pDest = 0;
		}
	}


	/// <summary>
	/// The first int of the buffer holds the pointer returned by cwq(size). CharBufferGet,
	/// CharBufferFree and CharBufferDetach all read that slot.
	/// </summary>
	internal unsafe static msclr.interop.details.iz* CharBufferInit(msclr.interop.details.iz* buffer, uint size)
	{
		*(int*)buffer = (int)cwq(size);
		return buffer;
	}

	internal unsafe static void CharBufferFree(msclr.interop.details.iz* buffer)
	{
		cwt((void*)(*(int*)buffer));
	}

	internal unsafe static sbyte* CharBufferGet(msclr.interop.details.iz* buffer)
	{
		return (sbyte*)(*(int*)buffer);
	}

	/// <summary>
	/// Hands the pointer to the caller and zeroes the slot, so a later CharBufferFree no longer
	/// passes that pointer to cwt.
	/// </summary>
	internal unsafe static sbyte* CharBufferDetach(msclr.interop.details.iz* buffer)
	{
		int result = *(int*)buffer;
		*(int*)buffer = 0;
		return (sbyte*)result;
	}

	internal unsafe static void OnOptionChanged(NullNotifTarget* notifTarget, ViOption option)
	{
	}

	/// <summary>
	/// Runs crc on the core and deletes the core only when bit 0 of flags is set. The same pointer
	/// is returned either way.
	/// </summary>
	internal unsafe static void* DestroyCore(ViCore* core, uint flags)
	{
		crc(core);
		if ((flags & 1u) != 0)
		{
			delete(core);
		}
		return core;
	}

	internal unsafe static void FreeGtItems(gt* list)
	{
		// The gu embedded at offset 8 of gt matches the layout set up by InitGt.
		gu* ptr = (gu*)((int)list + 8);
		// The slot is zeroed after cwt, so a second call passes zero rather than the freed
		// pointer. The other Free methods follow the same pattern.
		cwt((void*)(*(int*)ptr));
		*(int*)ptr = 0;
	}

	internal unsafe static void SetCoreFlag(ViCore* core, [MarshalAs(UnmanagedType.U1)] bool value)
	{
		*(sbyte*)((int)core + 4824) = (sbyte)(value ? 1 : 0);
	}

	/// <summary>
	/// The int at offset 1068 holds the mode; IsCoreInDefaultMode and ResetCoreMode use the same
	/// slot, and 0 is treated as the default mode.
	/// </summary>
	internal unsafe static ViMode GetCoreMode(ViCore* core)
	{
		return (ViMode)(*(int*)((int)core + 1068));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsCoreInDefaultMode(ViCore* core)
	{
		return *(int*)((int)core + 1068) == 0;
	}

	internal unsafe static void ResetCoreMode(ViCore* core)
	{
		*(int*)((int)core + 1068) = 0;
		// Resetting the mode also calls bel on the ViMoves structure at offset 1076 with false.
		bel((ViMoves*)((int)core + 1076), false);
	}

	internal unsafe static void SetControllerFlag(Clipboards* controller, [MarshalAs(UnmanagedType.U1)] bool value)
	{
		*(sbyte*)((int)controller + 1336) = (sbyte)(value ? 1 : 0);
	}

	internal unsafe static void FreeGuBuffer(gu* list)
	{
		cwt((void*)(*(int*)list));
		*(int*)list = 0;
	}

	internal unsafe static char* GetDvChars(dv* text)
	{
		return (char*)text;
	}

	internal unsafe static jr* ClearJrString(jr* text)
	{
		*(short*)text = 0;
		return text;
	}

	internal unsafe static gd* InitGd(gd* item)
	{
		*(short*)((int)item + 36) = 0;
		return item;
	}

	internal unsafe static void FreeGaBuffer(ga* list)
	{
		cwt((void*)(*(int*)list));
		*(int*)list = 0;
	}

	internal unsafe static ViCore.keyqueue_t* InitKeyQueue(ViCore.keyqueue_t* queue)
	{
		*(int*)queue = 0;
		*(int*)((int)queue + 4) = 0;
		*(int*)((int)queue + 8) = 0;
		return queue;
	}

	internal unsafe static void FreeKeyQueue(ViCore.keyqueue_t* queue)
	{
		cwt((void*)(*(int*)queue));
		*(int*)queue = 0;
	}

	internal unsafe static cg.persistent_search_t* InitPersistentSearch(cg.persistent_search_t* search)
	{
		*(short*)search = 0;
		return search;
	}

	internal unsafe static void FreeGwBuffer(gw* list)
	{
		cwt((void*)(*(int*)list));
		*(int*)list = 0;
	}

	/// <summary>
	/// Clears bytes 0 to 2 and the int at offset 16, and sets byte 4 to 1, so a fresh fx has that
	/// flag on.
	/// </summary>
	internal unsafe static fx* InitFx(fx* item)
	{
		*(sbyte*)item = 0;
		*(sbyte*)((int)item + 1) = 0;
		*(sbyte*)((int)item + 2) = 0;
		*(int*)((int)item + 16) = 0;
		*(sbyte*)((int)item + 4) = 1;
		return item;
	}

	internal unsafe static void FreeGbBuffer(gb* list)
	{
		cwt((void*)(*(int*)list));
		*(int*)list = 0;
	}

	internal unsafe static gg* InitGg(gg* holder)
	{
		*(int*)holder = 0;
		*(int*)((int)holder + 4) = 0;
		*(int*)((int)holder + 8) = 0;
		return holder;
	}

	/// <summary>
	/// cpm with 3 is called only when the slot holds a non-null pointer; the slot is cleared in
	/// both cases.
	/// </summary>
	internal unsafe static void FreeGg(gg* holder)
	{
		gh* ptr = (gh*)(*(int*)holder);
		if (ptr != null)
		{
			cpm(ptr, 3u);
		}
		*(int*)holder = 0;
	}

	internal unsafe static gf* InitGf(gf* holder)
	{
		*(int*)holder = 0;
		*(int*)((int)holder + 4) = 0;
		*(int*)((int)holder + 8) = 0;
		return holder;
	}

	/// <summary>
	/// Same pattern as FreeGg, but it calls bfi on the GlobalFullPos pointer.
	/// </summary>
	internal unsafe static void FreeGf(gf* holder)
	{
		GlobalFullPos* ptr = (GlobalFullPos*)(*(int*)holder);
		if (ptr != null)
		{
			bfi(ptr, 3u);
		}
		*(int*)holder = 0;
	}

	/// <summary>
	/// Zeroes the two leading ints and the three ints of the gu at offset 8. FreeGtItems frees that
	/// gu's first slot.
	/// </summary>
	internal unsafe static gt* InitGt(gt* list)
	{
		*(int*)list = 0;
		*(int*)((int)list + 4) = 0;
		gu* ptr = (gu*)((int)list + 8);
		*(int*)ptr = 0;
		*(int*)((int)ptr + 4) = 0;
		*(int*)((int)ptr + 8) = 0;
		return list;
	}

	internal unsafe static gb* InitGb(gb* list)
	{
		*(int*)list = 0;
		*(int*)((int)list + 4) = 0;
		*(int*)((int)list + 8) = 0;
		return list;
	}

	/// <summary>
	/// Clears the five flag bytes at offsets 1024 to 1028, sets byte 1029 to 47, and empties the
	/// text by zeroing its first character.
	/// </summary>
	internal unsafe static void ResetPersistentSearch(cg.persistent_search_t* search)
	{
		*(sbyte*)((int)search + 1024) = 0;
		*(sbyte*)((int)search + 1025) = 0;
		*(sbyte*)((int)search + 1026) = 0;
		*(sbyte*)((int)search + 1027) = 0;
		*(sbyte*)((int)search + 1028) = 0;
		*(sbyte*)((int)search + 1029) = 47;
		*(short*)search = 0;
	}

	internal unsafe static gu* InitGu(gu* list)
	{
		*(int*)list = 0;
		*(int*)((int)list + 4) = 0;
		*(int*)((int)list + 8) = 0;
		return list;
	}

	/// <summary>
	/// The view shares the source's character pointer rather than copying it, so it is valid only
	/// while that storage lives.
	/// </summary>
	internal unsafe static ViString* InitStringView(ViString* view, az* source)
	{
		int num3 = *(int*)source;
		*(int*)view = num3;
		char* ptr2;
		char* ptr = (ptr2 = (char*)num3);
		char* ptr3 = ptr;
		if (*(short*)ptr2 != 0)
		{
			do
			{
				ptr3++;
			}
			while (*(short*)ptr3 != 0);
		}
		*(int*)((int)view + 4) = (int)(ptr3 - ptr);
		return view;
	}

	internal unsafe static gw* InitGw(gw* list)
	{
		*(int*)list = 0;
		*(int*)((int)list + 4) = 0;
		*(int*)((int)list + 8) = 0;
		return list;
	}

	/// <summary>
	/// Stores five pointers in order at offsets 0, 4, 8, 12 and 16. GetCore reads offset 0 and
	/// GetOptions reads offset 12.
	/// </summary>
	internal unsafe static js* InitCommandContext(js* context, ViCore* Core, TenCoreControl* CoreControl, gc* pMemory, dq* Options, NullNotifTarget* NotifTarget)
	{
		*(int*)context = (int)Core;
		*(int*)((int)context + 4) = (int)CoreControl;
		*(int*)((int)context + 8) = (int)pMemory;
		*(int*)((int)context + 12) = (int)Options;
		*(int*)((int)context + 16) = (int)NotifTarget;
		return context;
	}

	/// <summary>
	/// The jr target is handled as a dv, and the target is returned for chaining. AppendJr follows
	/// the same pattern with csv.
	/// </summary>
	internal unsafe static jr* AssignJr(jr* target, ViString* other)
	{
		arg((dv*)target, other);
		return target;
	}

	internal unsafe static jr* AppendJr(jr* target, ViString* other)
	{
		csv((dv*)target, other);
		return target;
	}

	/// <summary>
	/// 24 is also the flag value the Default handlers pass when bang is set.
	/// </summary>
	internal static uint GetDefaultFlags()
	{
		return 24u;
	}

	/// <summary>
	/// Without bang this passes 7 (1|2|4), and with bang it passes 24 (8|16). The fixed-flag
	/// variants below ignore bang.
	/// </summary>
	internal unsafe static void ExecCountedDefault(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		if (!bang)
		{
			cuc(ctl, args, 7u, has_count: true);
		}
		else
		{
			cuc(ctl, args, 24u, has_count: true);
		}
	}

	internal unsafe static void ExecCountedFlag1(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 1u, has_count: true);
	}

	internal unsafe static void ExecCountedFlag2(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 2u, has_count: true);
	}

	internal unsafe static void ExecCountedFlag4(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 4u, has_count: true);
	}

	internal unsafe static void ExecCountedFlag8(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 8u, has_count: true);
	}

	internal unsafe static void ExecCountedFlag56(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 56u, has_count: true);
	}

	internal unsafe static void ExecCountedFlag16(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 16u, has_count: true);
	}

	/// <summary>
	/// Same choice between 7 and 24 as ExecCountedDefault, but has_count is false.
	/// </summary>
	internal unsafe static void ExecUncountedDefault(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		if (!bang)
		{
			cuc(ctl, args, 7u, has_count: false);
		}
		else
		{
			cuc(ctl, args, 24u, has_count: false);
		}
	}

	internal unsafe static void ExecUncountedFlag1(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 1u, has_count: false);
	}

	internal unsafe static void ExecUncountedFlag2(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 2u, has_count: false);
	}

	internal unsafe static void ExecUncountedFlag4(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 4u, has_count: false);
	}

	internal unsafe static void ExecUncountedFlag8(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 8u, has_count: false);
	}

	/// <summary>
	/// 56 combines bits 8, 16 and 32.
	/// </summary>
	internal unsafe static void ExecUncountedFlag56(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 56u, has_count: false);
	}

	internal unsafe static void ExecUncountedFlag16(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 16u, has_count: false);
	}

	/// <summary>
	/// This family calls cud, which takes no has_count argument, using the same 7 or 24 choice as
	/// the other Default handlers.
	/// </summary>
	internal unsafe static void ExecPlainDefault(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		if (!bang)
		{
			cud(ctl, args, 7u);
		}
		else
		{
			cud(ctl, args, 24u);
		}
	}

	internal unsafe static void ExecPlainFlag1(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cud(ctl, args, 1u);
	}

	internal unsafe static void ExecPlainFlag2(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cud(ctl, args, 2u);
	}

	internal unsafe static void ExecPlainFlag4(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cud(ctl, args, 4u);
	}

	internal unsafe static void ExecPlainFlag8(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cud(ctl, args, 8u);
	}

	internal unsafe static void ExecPlainFlag56(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cud(ctl, args, 56u);
	}

	internal unsafe static void ExecPlainFlag16(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cud(ctl, args, 16u);
	}

	/// <summary>
	/// Matches the handler signature and takes no action.
	/// </summary>
	internal unsafe static void ExecNothing(js* ctl, ViString args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
	}

	internal unsafe static dq* GetOptions(js* context)
	{
		return (dq*)(*(int*)((int)context + 12));
	}

	internal unsafe static ViCore* GetCore(js* context)
	{
		return (ViCore*)(*(int*)context);
	}
}
