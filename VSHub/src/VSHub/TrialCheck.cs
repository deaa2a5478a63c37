/*
 * Keeps a trial start date in two places, a file under the local application data folder and a
 * value under the current user's registry, and at start decides whether the trial has run out.
 * InitializeTrialCheck first writes today's date to both places when neither holds a readable
 * stamp. Then, for an unregistered copy, cqp reads the stamp back (cqn takes the earlier of the
 * two), adds 30 and 25 days, and sets the expiry flags on CommonFuncs. A date is packed into 14
 * bits as year offset, month and day, so comparing the numbers compares the dates. cqc and cqd
 * turn the packed value into 14 hex digits and back, and FormatDateGuid and ParseDateGuid wrap
 * those digits in GUID-shaped text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using NGBridge;
using VSHub;
using garvetia;

namespace garvetia
{
	// Room for an encoded date: 14 characters and a terminator
	internal unsafe struct iw
	{
		public fixed sbyte text[16];
	}

	/// <summary>
	/// Decoding buffer that ParseDateGuid fills; it has the same layout as iw.
	/// </summary>
	internal unsafe struct g
	{
		public fixed sbyte text[16];
	}
}

// The trial period check: the first run's date is kept in two places, and each start compares
// today with it
internal partial class Module1
{
	private const uint s_TrialFileKeyStart = 0x4E2D;
	private const uint s_TrialRegistryKeyStart = 0x7B3A91C4;
	/// <summary>
	/// The rotation and digit offset handed to cqc for each place, so the file and the registry
	/// hold different text for the same date.
	/// </summary>
	private const int c_nFileEncoding = 1;
	private const int c_nRegistryEncoding = 3;

	internal static uint BitMask(uint nbits)
	{
		// Shifting a uint by 32 in C# shifts by 0, which would give 0 instead of all ones.
		if (nbits == 32)
		{
			return uint.MaxValue;
		}
		return (1u << (int)nbits) - 1;
	}

	/// <summary>
	/// Rotates within the low nbits bits: each step shifts left, drops bit nbits and brings the old
	/// top bit down to bit 0; for example, nbits 4, chain 1001 and rols 1 give 0011.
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

	/// <summary>
	/// Out-of-range parts are clamped: a day below 0 becomes 1 and one above 31 becomes 31, with
	/// months clamped to 12 and years kept within 2000 to 2031. The largest packed value,
	/// 31&lt;&lt;9 | 12&lt;&lt;5 | 31 = 16287, therefore fits in the 14 bits that cqc writes.
	/// </summary>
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
		uint val = (uint)(((year - 2000) << 9) | (month << 5) | day);
		// The xor is undone by DecodeDate; after it, the 14 digits go to bytes 0 to 13 and the
		// terminator to byte 14.
		cqc((sbyte*)pResult, val ^ 0x3AAA, 14, enc);
		((sbyte*)pResult)[14] = 0;
	}

	internal unsafe static uint DecodeDate(g* date, int enc)
	{
		int num = cqd((sbyte*)date, 14, enc);
		if (num != 0)
		{
			// A 0 from cqd means rejected text and stays 0, so callers read it as no stamp.
			num ^= 0x3AAA;
		}
		return (uint)num;
	}

	/// <summary>
	/// Writes 38 characters and a terminator, so pszDest needs room for 39. Positions 0, 9, 14, 19,
	/// 24, 27 and 37 hold fixed characters. The 14 digits fill positions 1-8, 10-13 and 15-16 in
	/// order, and the later groups repeat some of them in another order.
	/// </summary>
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

	/// <summary>
	/// Only the first copy of each digit (positions 1-8, 10-13 and 15-16) is read back, so the
	/// repeated groups are never compared; pszDest needs 15 bytes.
	/// </summary>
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
	/// Months 1, 3, 5, 7, 8, 10 and 12 give 31 days and month 2 gives 29. Every other value,
	/// including one outside 1 to 12, gives 30.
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
	/// For example, day 20 of month 1 becomes 50, which is more than 31, so the result is day 19 of
	/// month 2. Day 31 of month 1 becomes 61, then day 30 of month 2, and since that is over 29 it
	/// becomes day 1 of month 3. A result earlier than the fixed floor date at the end is replaced
	/// by that floor.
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
		if (num5 < 2010 || (num5 == 2010 && (*mo < 7 || (*mo == 7 && *day < 23))))
		{
			*yr = 2010;
			*mo = 7;
			*day = 23;
		}
	}

	/// <summary>
	/// Works like AddThirtyDays with 25 days, and it has its own floor two days earlier.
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
		// An empty folder path is returned as it is.
		if (folderPath != "")
		{
			folderPath += "\\Identities\\{17582A9E-740A-47F2-8256-D09F1378E7FA}\\";
			folderPath += string.Format("{0:X}_NT{1:X}H{2:X}.{3:X}T", (int)s_TrialFileKeyStart, 3244, 14, 218);
		}
		return folderPath;
	}

	internal static string GetTrialRegistryKey()
	{
		// Built only from constants, so every start reads and writes the same key.
		return "Software\\Classes\\CLSID\\{" + string.Format("{0:X8}-{1:X4}-{2:X4}-{3:X4}-{4:X4}{5:X4}", s_TrialRegistryKeyStart, 45199, 18175, 37573, 51729, 438326239) + "}\\InprocServr32";
	}

	/// <summary>
	/// Returns the packed date, or 0 when neither place holds a stamp that decodes.
	/// </summary>
	internal static uint ReadTrialStamp()
	{
		string filePathName = GetTrialFilePath();
		string subKey = GetTrialRegistryKey();
		return cqn(filePathName, subKey);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool vep_CheckRun()
	{
		// A registered copy skips the trial comparison altogether.
		if (!vep_CheckRegistered())
		{
			return cqp();
		}
		return true;
	}

	internal static void InitializeTrialCheck()
	{
		try
		{
			// Writing comes first so that cqp finds a stamp on the first run; if the write fails
			// silently, cqp throws and the message below is shown.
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
			MessageBox.Show("ViEmu incorrectly installed, please contact support.", "ViEmu", MessageBoxButton.OK);
		}
	}

	// Encodes val into nChars hex digits: each digit carries one bit (8-F for ones, 0-7 for zeros)
	// of val rotated left by enc
	internal unsafe static void cqc(sbyte* pDest, uint val, int nChars, int enc)
	{
		// The value is masked to nChars bits before rotating, so only the low 14 bits of a date
		// count.
		uint uBits = (uint)RotateLeft(val & BitMask((uint)nChars), (uint)nChars, (uint)enc);
		for (int i = 0; i < nChars; ++i)
		{
			bool bOne = ((uBits >> (nChars - 1 - i)) & 1u) != 0;
			// The low three bits of each digit follow the position, and the high bit carries the
			// data. With enc 1, position 0 is '1' or '9' and position 1 is '4' or 'C'.
			pDest[i] = (sbyte)"0123456789ABCDEF"[(bOne ? 8 : 0) + ((i * 3 + enc) & 7)];
		}
	}

	// The value cqc encoded, or 0 when the text is not such an encoding
	internal unsafe static int cqd(sbyte* pSrc, int nChars, int enc)
	{
		uint uBits = 0;
		for (int i = 0; i < nChars; ++i)
		{
			int iDigit = "0123456789ABCDEF".IndexOf((char)pSrc[i]);
			// Any character outside that pattern makes the whole text count as not encoded.
			if (iDigit < 0 || (iDigit & 7) != ((i * 3 + enc) & 7))
				return 0;
			uBits = (uBits << 1) | (iDigit >= 8 ? 1u : 0u);
		}
		// A left rotation by nChars minus enc undoes cqc's rotation by enc within 14 bits; enc 3,
		// for example, rotates by 11.
		return RotateLeft(uBits, (uint)nChars, (uint)((nChars - enc % nChars) % nChars));
	}

	// Today's date in the packed form EncodeDate stores
	internal static uint PackDate(int day, int month, int year)
	{
		// Same packing as EncodeDate without clamping or xor, for comparison with decoded stamps.
		return (uint)(((year - 2000) << 9) | (month << 5) | day);
	}

	// The date as the GUID-like text kept in the two places
	internal unsafe static string FormatStamp(int day, int month, int year, int enc)
	{
		iw encoded;
		EncodeDate(&encoded, day, month, year, enc);
		// 40 characters hold the 38 that FormatDateGuid writes plus its terminator.
		char* pszGuid = stackalloc char[40];
		FormatDateGuid(pszGuid, encoded.text);
		return new string(pszGuid);
	}

	internal unsafe static uint ParseStamp(string strGuid, int enc)
	{
		// Any text that is not exactly 38 characters is refused before ParseDateGuid reads fixed
		// offsets into it.
		if (strGuid == null || strGuid.Length != 38)
			return 0;
		g date;
		fixed (char* p = strGuid)
		{
			ParseDateGuid(date.text, p);
		}
		return DecodeDate(&date, enc);
	}

	// Records a trial start date in the file and in the registry
	internal static void WriteTrialStamp(int day, int month, int year)
	{
		string strPath = GetTrialFilePath();
		Directory.CreateDirectory(Path.GetDirectoryName(strPath));
		File.WriteAllText(strPath, FormatStamp(day, month, year, c_nFileEncoding));
		RegistryKey qKey = Registry.CurrentUser.CreateSubKey(GetTrialRegistryKey());
		qKey.SetValue("", FormatStamp(day, month, year, c_nRegistryEncoding));
		qKey.Close();
	}

	internal static void vep_WriteTrialPeriodControlItemsIfFirstTime()
	{
		// A stamp is written only when neither place decodes, so a valid one in either place is
		// kept.
		if (ReadTrialStamp() == 0)
		{
			DateTime today = DateTime.Today;
			WriteTrialStamp(today.Day, today.Month, today.Year);
		}
	}

	// The stamp from the file and the registry; the earlier one when they differ, 0 when neither
	// holds one
	internal static uint cqn(string filePathName, string subKey)
	{
		uint uFile = File.Exists(filePathName) ? ParseStamp(File.ReadAllText(filePathName), c_nFileEncoding) : 0;
		RegistryKey qKey = Registry.CurrentUser.OpenSubKey(subKey);
		uint uRegistry = (qKey != null) ? ParseStamp(qKey.GetValue("") as string, c_nRegistryEncoding) : 0;
		if (qKey != null)
			qKey.Close();
		// When only one place holds a stamp, Math.Max returns it; for example, 0 and 12399 give
		// 12399.
		if (uFile == 0 || uRegistry == 0)
			return Math.Max(uFile, uRegistry);
		return Math.Min(uFile, uRegistry);
	}

	internal static bool vep_CheckRegistered()
	{
		return LicenseTools.LK_valid_license;
	}

	// Compares today with the trial's start: about to expire from the 25th day, expired after the
	// 30th. Returns whether the trial still runs.
	internal unsafe static bool cqp()
	{
		uint uStamp = ReadTrialStamp();
		// The exception reaches InitializeTrialCheck, which shows the installation message.
		if (uStamp == 0)
			throw new InvalidOperationException("No trial stamp");
		// Unpacks the bits PackDate uses: stamp 12399 gives day 15, month 3 and year offset 24.
		int day = (int)(uStamp & 31), mo = (int)((uStamp >> 5) & 15), yr = (int)(uStamp >> 9) + 2000;
		int dayWarn = day, moWarn = mo, yrWarn = yr;
		AddThirtyDays(&day, &mo, &yr);
		AddTwentyFiveDays(&dayWarn, &moWarn, &yrWarn);
		DateTime today = DateTime.Today;
		uint uToday = PackDate(today.Day, today.Month, today.Year);
		// Only a day strictly after the 30-day mark counts as expired, and in that case
		// TrialAboutToExpire is left unchanged.
		if (uToday > PackDate(day, mo, yr))
		{
			CommonFuncs.TrialExpired = true;
			return false;
		}
		CommonFuncs.TrialAboutToExpire = uToday >= PackDate(dayWarn, moWarn, yrWarn);
		return true;
	}
}
