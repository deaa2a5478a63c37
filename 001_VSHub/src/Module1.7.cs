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
		KeyboardDevice keyboardDevice = args.KeyboardDevice;
		var bShift = keyboardDevice.IsKeyDown(Key.LeftShift) || keyboardDevice.IsKeyDown(Key.RightShift);
		var bCtrl = keyboardDevice.IsKeyDown(Key.LeftCtrl) || keyboardDevice.IsKeyDown(Key.RightCtrl);
		var bAlt = keyboardDevice.IsKeyDown(Key.LeftAlt) || keyboardDevice.IsKeyDown(Key.RightAlt);
		var bCaps = keyboardDevice.IsKeyToggled(Key.Capital);
		// Caps Lock is folded into Shift only when ahz is false or the hub reports Insert mode.
		// Otherwise Caps Lock is ignored, so the binding sees the physical Shift state.
		if (!ahz || Hub.Get().GetViMode() == ViMode.Insert)
		{
			// Only letter keys A through Z are affected, because Caps Lock does not change digits
			// or punctuation. Example: with Caps Lock on, pressing Shift+A matches a binding for
			// unshifted A.
			if (bCaps && args.Key >= Key.A && args.Key <= Key.Z)
				bShift = !bShift;
		}
		// All four parts must be equal, so a binding without Ctrl does not match a press that has
		// Ctrl held down.
		return ik.k == args.Key && ik.bShift == bShift && ik.bCtrl == bCtrl && ik.bAlt == bAlt;
	}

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

	internal unsafe static uint DecodeUtf8Char(byte* padwPacked)
	{
		uint num = *padwPacked;
		if (num < 128)
		{
			return num;
		}
		if (num < 224)
		{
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
		// Lead bytes of 0xFC and above fall through here. The lead byte is shifted without
		// masking, so its high bits remain in the result above bit 30 or are lost past bit 31.
		return ((((((((num << 6) | (uint)(padwPacked[1] & 0x3F)) << 6) | (uint)(padwPacked[2] & 0x3F)) << 6) | (uint)(padwPacked[3] & 0x3F)) << 6) | (uint)(padwPacked[4] & 0x3F)) << 6 | (uint)(padwPacked[5] & 0x3F);
	}

	internal unsafe static void Utf8ToWide(char* pDest, uint lenDest, byte* pSrc)
	{
		if (pSrc != null)
		{
			do
			{
				byte b = *pSrc;
				if (b == 0)
				{
					break;
				}
				// When the output is full, the method returns at once without adding a terminator,
				// so the result is then not NUL-terminated.
				if (lenDest == 0)
				{
					return;
				}
				uint num;
				// This repeats GetUtf8SequenceLength inline. Both must give the same lengths, or
				// the source pointer goes out of step with the decoded characters.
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
				// The value is truncated to 16 bits. Code points above 0xFFFF are not split into
				// surrogate pairs.
				uint num2 = DecodeUtf8Char(pSrc);
				*(short*)pDest = (short)num2;
				lenDest--;
				pDest++;
				pSrc += num;
			}
			while (pSrc != null);
		}
		// The terminator is written only when there is room left for it.
		if (lenDest != 0)
		{
			*(short*)pDest = 0;
		}
	}

	/// <summary>
	/// The 32-bit case is handled separately because shifting a uint by 32 in C# uses a count of 0,
	/// which would give 0 instead of all ones.
	/// </summary>
	internal static uint BitMask(uint nbits)
	{
		if (nbits == 32)
		{
			return uint.MaxValue;
		}
		return (1u << (int)nbits) - 1;
	}

	/// <summary>
	/// This rotates the low nbits bits of chain left by one position, rols times. The top bit wraps
	/// around to bit 0 and the bits above nbits are cleared. Example: chain 0b1001, nbits 4, rols 1
	/// gives 0b0011.
	/// </summary>
	internal static int RotateLeft(uint chain, uint nbits, uint rols)
	{
		if (rols != 0)
		{
			uint num = nbits - 1;
			do
			{
				rols--;
				uint num2 = chain << 1;
				uint num4;
				if (nbits == 32)
				{
					num4 = uint.MaxValue;
				}
				else
				{
					uint num3 = 1u << (int)nbits;
					num4 = num3 - 1;
				}
				chain = ((chain >> (int)num) & 1u) | (num4 & num2);
			}
			while (rols != 0);
		}
		return (int)chain;
	}

	internal unsafe static void EncodeDate(iw* pResult, int day, int month, int year, int enc)
	{
		if (enc < 0)
		{
			enc = 0;
		}
		else
		{
			int num;
			if (enc >= 5)
			{
				num = 4;
			}
			else
			{
				num = enc;
			}
			enc = num;
		}
		if (day < 0)
		{
			day = 1;
		}
		else
		{
			int num2;
			if (day <= 31)
			{
				num2 = day;
			}
			else
			{
				num2 = 31;
			}
			day = num2;
		}
		if (month < 0)
		{
			month = 1;
		}
		else
		{
			int num3;
			if (month <= 12)
			{
				num3 = month;
			}
			else
			{
				num3 = 12;
			}
			month = num3;
		}
		if (year < 2000)
		{
			year = 2000;
		}
		else
		{
			int num4;
			if (year <= 2031)
			{
				num4 = year;
			}
			else
			{
				num4 = 2031;
			}
			year = num4;
		}
		// The date is packed as bits 9 and up for year-2000, bits 5-8 for the month and bits 0-4
		// for the day. Example: 15 March 2012 gives (12<<9)|(3<<5)|15 = 6255.
		uint val = (uint)(((year - 2000) << 9) | (month << 5) | day);
		// The buffer must hold at least 15 bytes: 14 encoded characters and a terminator.
		cqc((sbyte*)pResult, val ^ 0x3AAA, 14, enc);
		((sbyte*)pResult)[14] = 0;
	}

	internal unsafe static uint DecodeDate(g* date, int enc)
	{
		// A result of 0 is passed back as is, without the XOR that EncodeDate applied.
		int num = cqd((sbyte*)date, 14, enc);
		if (num != 0)
		{
			num ^= 0x3AAA;
		}
		return (uint)num;
	}

	internal unsafe static void FormatDateGuid(char* pszDest, sbyte* pszDate)
	{
		*(short*)pszDest = 123;
		*(ushort*)(pszDest + 1) = (ushort)(*pszDate);
		*(ushort*)(pszDest + 2) = (ushort)pszDate[1];
		*(ushort*)(pszDest + 3) = (ushort)pszDate[2];
		*(ushort*)(pszDest + 4) = (ushort)pszDate[3];
		*(ushort*)(pszDest + 5) = (ushort)pszDate[4];
		*(ushort*)(pszDest + 6) = (ushort)pszDate[5];
		*(ushort*)(pszDest + 7) = (ushort)pszDate[6];
		*(ushort*)(pszDest + 8) = (ushort)pszDate[7];
		*(short*)(pszDest + 9) = 45;
		*(ushort*)(pszDest + 10) = (ushort)pszDate[8];
		*(ushort*)(pszDest + 11) = (ushort)pszDate[9];
		*(ushort*)(pszDest + 12) = (ushort)pszDate[10];
		*(ushort*)(pszDest + 13) = (ushort)pszDate[11];
		*(short*)(pszDest + 14) = 45;
		*(ushort*)(pszDest + 15) = (ushort)pszDate[12];
		*(ushort*)(pszDest + 16) = (ushort)pszDate[13];
		*(ushort*)(pszDest + 17) = (ushort)pszDate[11];
		*(ushort*)(pszDest + 18) = (ushort)pszDate[10];
		*(short*)(pszDest + 19) = 45;
		*(ushort*)(pszDest + 20) = (ushort)pszDate[7];
		*(ushort*)(pszDest + 21) = (ushort)pszDate[3];
		*(ushort*)(pszDest + 22) = (ushort)pszDate[2];
		*(ushort*)(pszDest + 23) = (ushort)pszDate[9];
		*(short*)(pszDest + 24) = 45;
		*(ushort*)(pszDest + 25) = (ushort)pszDate[8];
		*(ushort*)(pszDest + 26) = (ushort)pszDate[0];
		*(short*)(pszDest + 27) = 70;
		*(ushort*)(pszDest + 28) = (ushort)pszDate[4];
		*(ushort*)(pszDest + 29) = (ushort)pszDate[1];
		*(ushort*)(pszDest + 30) = (ushort)pszDate[12];
		*(ushort*)(pszDest + 31) = (ushort)pszDate[9];
		*(ushort*)(pszDest + 32) = (ushort)pszDate[10];
		*(ushort*)(pszDest + 33) = (ushort)pszDate[5];
		*(ushort*)(pszDest + 34) = (ushort)pszDate[6];
		*(ushort*)(pszDest + 35) = (ushort)pszDate[11];
		*(ushort*)(pszDest + 36) = (ushort)pszDate[13];
		*(short*)(pszDest + 37) = 125;
		*(short*)(pszDest + 38) = 0;
	}

	internal unsafe static void ParseDateGuid(sbyte* pszDest, char* pszFileGuid)
	{
		*pszDest = (sbyte)(*(ushort*)(pszFileGuid + 1));
		pszDest[1] = (sbyte)(*(ushort*)(pszFileGuid + 2));
		pszDest[2] = (sbyte)(*(ushort*)(pszFileGuid + 3));
		pszDest[3] = (sbyte)(*(ushort*)(pszFileGuid + 4));
		pszDest[4] = (sbyte)(*(ushort*)(pszFileGuid + 5));
		pszDest[5] = (sbyte)(*(ushort*)(pszFileGuid + 6));
		pszDest[6] = (sbyte)(*(ushort*)(pszFileGuid + 7));
		pszDest[7] = (sbyte)(*(ushort*)(pszFileGuid + 8));
		pszDest[8] = (sbyte)(*(ushort*)(pszFileGuid + 10));
		pszDest[9] = (sbyte)(*(ushort*)(pszFileGuid + 11));
		pszDest[10] = (sbyte)(*(ushort*)(pszFileGuid + 12));
		pszDest[11] = (sbyte)(*(ushort*)(pszFileGuid + 13));
		pszDest[12] = (sbyte)(*(ushort*)(pszFileGuid + 15));
		pszDest[13] = (sbyte)(*(ushort*)(pszFileGuid + 16));
		pszDest[14] = 0;
	}

	/// <summary>
	/// Any value outside 1..12 falls to the default of 30. February is always given 29 days, leap
	/// year or not.
	/// </summary>
	internal static int DaysInMonth(int mo)
	{
		int daysInMonth = 30;
		switch (mo - 1)
		{
			case 0:
				daysInMonth = 31;
				break;
			case 1:
				daysInMonth = 29;
				break;
			case 2:
			case 4:
			case 6:
			case 7:
			case 9:
			case 11:
				daysInMonth = 31;
				break;
		}
		return daysInMonth;
	}

	/// <summary>
	/// The date can roll over at most two months. The second rollover wraps when the month is 12 or
	/// more, unlike the first, which wraps above 12. So a second rollover past November leaves
	/// month 0.
	/// </summary>
	internal unsafe static void AddThirtyDays(int* day, int* mo, int* yr)
	{
		*day += 30;
		int num = *day;
		var daysInMonth = DaysInMonth(*mo);
		if (num > daysInMonth)
		{
			*day = num - daysInMonth;
			*mo += 1;
			int num2 = *mo;
			if (num2 > 12)
			{
				*mo = num2 - 12;
				*yr += 1;
			}
			var daysInNewMonth = DaysInMonth(*mo);
			int num3 = *day;
			if (num3 > daysInNewMonth)
			{
				*day = num3 - daysInNewMonth;
				*mo += 1;
				int num4 = *mo;
				if (num4 >= 12)
				{
					*mo = num4 - 12;
					*yr += 1;
				}
			}
		}
		int num5 = *yr;
		// Any result earlier than 23 July 2010 is raised to that date, so the earliest value
		// returned is fixed.
		if (num5 < 2010 || (num5 == 2010 && (*mo < 7 || (*mo == 7 && *day < 23))))
		{
			*yr = 2010;
			*mo = 7;
			*day = 23;
		}
	}

	/// <summary>
	/// This uses the same rollover rules as AddThirtyDays, including the &gt;= 12 wrap, but with a
	/// lower bound of 21 July 2010.
	/// </summary>
	internal unsafe static void AddTwentyFiveDays(int* day, int* mo, int* yr)
	{
		*day = *day + 25;
		int num = *day;
		var daysInMonth = DaysInMonth(*mo);
		if (num > daysInMonth)
		{
			*day = num - daysInMonth;
			*mo = *mo + 1;
			int num2 = *mo;
			if (num2 > 12)
			{
				*mo = num2 - 12;
				*yr = *yr + 1;
			}
			var daysInNewMonth = DaysInMonth(*mo);
			int num3 = *day;
			if (num3 > daysInNewMonth)
			{
				*day = num3 - daysInNewMonth;
				*mo = *mo + 1;
				int num4 = *mo;
				if (num4 >= 12)
				{
					*mo = num4 - 12;
					*yr = *yr + 1;
				}
			}
		}
		int num5 = *yr;
		if (num5 < 2010 || (num5 == 2010 && (*mo < 7 || (*mo == 7 && *day < 21))))
		{
			*yr = 2010;
			*mo = 7;
			*day = 21;
		}
	}

	internal static string GetTrialFilePath()
	{
		string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		// When the folder cannot be resolved, the empty string is returned unchanged. Callers must
		// handle an empty path.
		if (folderPath != "")
		{
			folderPath += "\\Identities\\{17582A9E-740A-47F2-8256-D09F1378E7FA}\\";
			folderPath += string.Format("{0:X}_NT{1:X}H{2:X}.{3:X}T", (int)s_TrialFileKeyStart, 3244, 14, 218);
		}
		return folderPath;
	}

	internal static string GetTrialRegistryKey()
	{
		return "Software\\Classes\\CLSID\\{" + string.Format("{0:X8}-{1:X4}-{2:X4}-{3:X4}-{4:X4}{5:X4}", s_TrialRegistryKeyStart, 45199, 18175, 37573, 51729, 438326239) + "}\\InprocServr32";
	}

	internal static uint ReadTrialStamp()
	{
		string filePathName = GetTrialFilePath();
		string subKey = GetTrialRegistryKey();
		// Both locations are passed to cqn together. The file path and the registry subkey come
		// from the two getters above.
		return cqn(filePathName, subKey);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool vep_CheckRun()
	{
		// The trial check through cqp runs only when vep_CheckRegistered returns false.
		if (!vep_CheckRegistered())
		{
			return cqp();
		}
		return true;
	}

	internal static void InitializeTrialCheck()
	{
		// A failure while writing the first-run items is ignored on purpose, so that the run check
		// below still happens.
		try
		{
			vep_WriteTrialPeriodControlItemsIfFirstTime();
		}
		catch (Exception)
		{
		}

		try
		{
			vep_CheckRun();
		}
		catch (Exception)
		{
			// Any exception from the run check is shown to the user. The result of vep_CheckRun
			// itself is not used here.
			MessageBox.Show("ViEmu incorrectly installed, please contact support.", "ViEmu", MessageBoxButton.OK);
		}
	}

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

	internal unsafe static sbyte* CharBufferDetach(msclr.interop.details.iz* buffer)
	{
		// After detaching, the buffer's field is zero, so a later CharBufferFree passes 0 to cwt
		// and ownership moves to the caller.
		int result = *(int*)buffer;
		*(int*)buffer = 0;
		return (sbyte*)result;
	}

	internal unsafe static void OnOptionChanged(NullNotifTarget* notifTarget, ViOption option)
	{
	}

	internal unsafe static void* DestroyCore(cl* core, uint flags)
	{
		crc(core);
		// Bit 0 of flags decides whether the core's storage is also released. Without it, only crc
		// runs.
		if ((flags & 1u) != 0)
		{
			delete(core);
		}
		return core;
	}

	internal unsafe static void FreeGtItems(gt* list)
	{
		// The gu part starts 8 bytes into a gt. This matches the layout set up by InitGt.
		gu* ptr = (gu*)((int)list + 8);
		cwt((void*)(*(int*)ptr));
		*(int*)ptr = 0;
	}

	internal unsafe static void SetCoreFlag(cl* core, [MarshalAs(UnmanagedType.U1)] bool value)
	{
		*(sbyte*)((int)core + 4824) = (sbyte)(value ? 1 : 0);
	}

	internal unsafe static ViMode GetCoreMode(cl* core)
	{
		return (ViMode)(*(int*)((int)core + 1068));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsCoreInDefaultMode(cl* core)
	{
		return *(int*)((int)core + 1068) == 0;
	}

	internal unsafe static void ResetCoreMode(cl* core)
	{
		*(int*)((int)core + 1068) = 0;
		// The mode field and the related state at offset 1076 are reset together.
		bel((fw*)((int)core + 1076), false);
	}

	internal unsafe static void SetControllerFlag(cm* controller, [MarshalAs(UnmanagedType.U1)] bool value)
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

	internal unsafe static cl.keyqueue_t* InitKeyQueue(cl.keyqueue_t* queue)
	{
		*(int*)queue = 0;
		*(int*)((int)queue + 4) = 0;
		*(int*)((int)queue + 8) = 0;
		return queue;
	}

	internal unsafe static void FreeKeyQueue(cl.keyqueue_t* queue)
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

	internal unsafe static void FreeGg(gg* holder)
	{
		gh* ptr = (gh*)(*(int*)holder);
		if (ptr != null)
		{
			// The holder is cleared even when it was already empty, so calling this twice does not
			// release it twice.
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

	internal unsafe static void FreeGf(gf* holder)
	{
		GlobalFullPos* ptr = (GlobalFullPos*)(*(int*)holder);
		if (ptr != null)
		{
			bfi(ptr, 3u);
		}
		*(int*)holder = 0;
	}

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
	/// Bytes 1024 to 1029 are reset and the leading character is cleared. Byte 1029 is set to the
	/// '/' character.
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

	internal unsafe static m* InitStringView(m* view, az* source)
	{
		int num3 = *(int*)source;
		*(int*)view = num3;
		char* ptr2;
		char* ptr = (ptr2 = (char*)num3);
		char* ptr3 = ptr;
		// The length is counted in UTF-16 units up to the terminator. An empty source gives length
		// 0. The source pointer must not be null.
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
	/// The field offsets here (0, 4, 8, 12, 16) must match GetCore and GetOptions below.
	/// </summary>
	internal unsafe static js* InitCommandContext(js* context, cl* Core, TenCoreControl* CoreControl, gc* pMemory, dq* Options, NullNotifTarget* NotifTarget)
	{
		*(int*)context = (int)Core;
		*(int*)((int)context + 4) = (int)CoreControl;
		*(int*)((int)context + 8) = (int)pMemory;
		*(int*)((int)context + 12) = (int)Options;
		*(int*)((int)context + 16) = (int)NotifTarget;
		return context;
	}

	internal unsafe static jr* AssignJr(jr* target, m* other)
	{
		arg((dv*)target, other);
		return target;
	}

	internal unsafe static jr* AppendJr(jr* target, m* other)
	{
		csv((dv*)target, other);
		return target;
	}

	internal static uint GetDefaultFlags()
	{
		return 24u;
	}

	internal unsafe static void ExecCountedDefault(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		// Without bang, the flag set 7 is used (1|2|4). With bang, 24 is used (8|16). The other
		// handlers pass one fixed set and ignore bang.
		if (!bang)
		{
			cuc(ctl, args, 7u, has_count: true);
		}
		else
		{
			cuc(ctl, args, 24u, has_count: true);
		}
	}

	internal unsafe static void ExecCountedFlag1(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 1u, has_count: true);
	}

	internal unsafe static void ExecCountedFlag2(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 2u, has_count: true);
	}

	internal unsafe static void ExecCountedFlag4(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 4u, has_count: true);
	}

	internal unsafe static void ExecCountedFlag8(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 8u, has_count: true);
	}

	internal unsafe static void ExecCountedFlag56(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 56u, has_count: true);
	}

	internal unsafe static void ExecCountedFlag16(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 16u, has_count: true);
	}

	internal unsafe static void ExecUncountedDefault(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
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

	internal unsafe static void ExecUncountedFlag1(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 1u, has_count: false);
	}

	internal unsafe static void ExecUncountedFlag2(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 2u, has_count: false);
	}

	internal unsafe static void ExecUncountedFlag4(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 4u, has_count: false);
	}

	internal unsafe static void ExecUncountedFlag8(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 8u, has_count: false);
	}

	internal unsafe static void ExecUncountedFlag56(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 56u, has_count: false);
	}

	internal unsafe static void ExecUncountedFlag16(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cuc(ctl, args, 16u, has_count: false);
	}

	internal unsafe static void ExecPlainDefault(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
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

	internal unsafe static void ExecPlainFlag1(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cud(ctl, args, 1u);
	}

	internal unsafe static void ExecPlainFlag2(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cud(ctl, args, 2u);
	}

	internal unsafe static void ExecPlainFlag4(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cud(ctl, args, 4u);
	}

	internal unsafe static void ExecPlainFlag8(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cud(ctl, args, 8u);
	}

	internal unsafe static void ExecPlainFlag56(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cud(ctl, args, 56u);
	}

	internal unsafe static void ExecPlainFlag16(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
		cud(ctl, args, 16u);
	}

	internal unsafe static void ExecNothing(js* ctl, m args, [MarshalAs(UnmanagedType.U1)] bool bang)
	{
	}

	internal unsafe static dq* GetOptions(js* context)
	{
		return (dq*)(*(int*)((int)context + 12));
	}

	internal unsafe static cl* GetCore(js* context)
	{
		return (cl*)(*(int*)context);
	}
}
