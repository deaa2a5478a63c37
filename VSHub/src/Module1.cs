/*
 * Static helpers that work on native records made of 32-bit fields, with a second field at byte
 * offset 4. These records hold wide-character buffers, single narrow and wide characters, GCHandle
 * slots and line/column text positions. Init methods zero both fields. Copy and assign methods
 * hand the work to akc, ald or aol and return the target so calls can be chained. Free methods
 * pass the pointer in the first field to the C runtime's free. Buffer lengths come from scanning
 * for a null character, and text positions compare by line first, then by column.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
	/// <summary>
	/// The Free* methods below pass this the pointer read from a record's first field, and C free
	/// ignores a null pointer.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void FreeNative(void* p0);

	[DllImport("msvcp120.dll", EntryPoint = "?__ExceptionPtrCopy@@YAXPAXPBX@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __ExceptionPtrCopy(void* p0, void* p1);

	[DllImport("msvcrt.dll", EntryPoint = "towupper", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ushort towupper(ushort p0);

	/// <summary>
	/// The copy is done by the C++ runtime's exported exception_ptr copy routine, and target is
	/// returned so calls can be chained.
	/// </summary>
	internal static unsafe std.exception_ptr* AssignExceptionPtr(std.exception_ptr* target, std.exception_ptr* source)
	{
		__ExceptionPtrCopy(target, source);
		return target;
	}

	/// <summary>
	/// Both fields are zeroed before akc runs, so akc always starts from an empty target rather
	/// than uninitialized memory.
	/// </summary>
	internal static unsafe std._Iterator_base12* CopyIteratorBase(std._Iterator_base12* target, std._Iterator_base12* source)
	{
		*(int*)target = 0;
		*(int*)((byte*)target + 4) = 0;
		akc(target, source);
		return target;
	}

	internal static unsafe void DestroyIteratorBase(std._Iterator_base12* target)
	{
	}

	internal static unsafe std.at* AssignAt(std.at* target, std.at* source)
	{
		return target;
	}

	internal static unsafe garvetia.native_char_t* AssignNativeChar(garvetia.native_char_t* target, garvetia.native_char_t* other)
	{
		*(sbyte*)target = *(sbyte*)other;
		return target;
	}

	internal static unsafe garvetia.wide_char_t* AssignWideChar(garvetia.wide_char_t* target, garvetia.wide_char_t* other)
	{
		*(ushort*)target = *(ushort*)other;
		return target;
	}

	/// <summary>
	/// Counts characters up to the first null. For example, "ab\0" gives 2. psz must be non-null
	/// and terminated, or the scan runs past the buffer.
	/// </summary>
	internal static unsafe uint WideStringLength(char* psz)
	{
		char* end = psz;
		while (*end != '\0')
		{
			end++;
		}
		return (uint)(end - psz);
	}

	internal static unsafe garvetia.heap_wstring* InitHeapWString(garvetia.heap_wstring* target)
	{
		*(int*)target = 0;
		*(int*)((byte*)target + 4) = 0;
		return target;
	}

	internal static unsafe garvetia.heap_wstring* CopyHeapWString(garvetia.heap_wstring* target, garvetia.heap_wstring* other)
	{
		ald((garvetia.bj*)target, other);
		return target;
	}

	internal static unsafe GlobalBufRef* InitGlobalBufRef(GlobalBufRef* target)
	{
		*(int*)target = 0;
		*(int*)((byte*)target + 4) = 0;
		return target;
	}

	internal static unsafe GlobalBufRef* CopyGlobalBufRef(GlobalBufRef* target, GlobalBufRef* other)
	{
		ald((garvetia.bj*)target, (garvetia.heap_wstring*)other);
		return target;
	}

	internal static unsafe void FreeHeapWString(garvetia.heap_wstring* target)
	{
		// Only the first field is passed to free, and the second field is not touched.
		FreeNative(*(void**)target);
	}

	internal static unsafe void FreeGlobalBufRef(GlobalBufRef* target)
	{
		FreeNative(*(void**)target);
	}

	internal static unsafe void ReleaseTenCoreRTV(VSHub.TenCoreRTV* target)
	{
		// The record's first 32-bit word is treated as a GCHandle slot and released through
		// FreeGCHandle.
		FreeGCHandle((bm*)target);
	}

	internal static unsafe void ReleaseHandleWrapper(garvetia.y* target)
	{
		FreeGCHandle((bm*)target);
	}

	internal static unsafe garvetia.y* AssignHandleWrapper(garvetia.y* target, garvetia.y* source)
	{
		// Both wrappers are reinterpreted as TenCoreRTV so the handle copy can reuse aol.
		aol((VSHub.TenCoreRTV*)target, (VSHub.TenCoreRTV*)source);
		return target;
	}

	internal static unsafe garvetia.bj* InitWideBuffer(garvetia.bj* target)
	{
		*(int*)target = 0;
		*(int*)((byte*)target + 4) = 0;
		return target;
	}

	internal static unsafe void FreeWideBuffer(garvetia.bj* target)
	{
		FreeNative(*(void**)target);
	}

	internal static unsafe char* GetWideBufferChars(garvetia.bj* target)
	{
		return *(char**)target;
	}

	internal static unsafe uint GetWideBufferLength(garvetia.bj* target)
	{
		char* chars = *(char**)target;
		// A null buffer reports length 0 instead of being dereferenced by WideStringLength.
		if (chars == null)
		{
			return 0u;
		}
		return WideStringLength(chars);
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void FreeGCHandle(bm* target)
	{
		// The slot stores the handle as a 32-bit integer, which is rebuilt into an IntPtr and then
		// a GCHandle. Zeroing the word after Free leaves the slot marked empty.
		GCHandle handle = (GCHandle)new IntPtr(*(int*)target);
		handle.Free();
		*(int*)target = 0;
	}

	internal static unsafe garvetia.heap_wstring* AssignHeapWString(garvetia.heap_wstring* target, garvetia.heap_wstring* other)
	{
		ald((garvetia.bj*)target, other);
		return target;
	}

	internal static unsafe void ReleaseStripIterator(garvetia.bn.phys_strip_t.iterator* target)
	{
		FreeGCHandle((bm*)target);
	}

	internal static VSHub.VI_TPos MakeTextPos(int line, int col)
	{
		VSHub.VI_TPos pos = default(VSHub.VI_TPos);
		// Negative inputs wrap when cast. For example, line -1 becomes 4294967295.
		pos.line = (uint)line;
		pos.col = (uint)col;
		return pos;
	}

	internal static unsafe garvetia.Clipboards* GetClipboards(TenCoreControl* control)
	{
		return VSHub.Hub.Get().GetClipboards();
	}

	internal static uint MaxBitIndex()
	{
		// 31 is the highest bit index of a 32-bit value.
		return 31u;
	}

	internal static uint SubtractClamped(uint from, uint @remove)
	{
		// Prevents unsigned wraparound. From 5, removing 7 returns 0 instead of 4294967294, while
		// from 7, removing 5 returns 2.
		if (@remove >= from)
		{
			return 0u;
		}
		return from - @remove;
	}

	internal static unsafe garvetia.wide_char_t* ConstructWideChar(garvetia.wide_char_t* target)
	{
		return target;
	}

	internal static unsafe garvetia.wide_char_t* ConstructWideChar(garvetia.wide_char_t* target, char ch)
	{
		*(char*)target = ch;
		return target;
	}

	internal static unsafe garvetia.wide_char_t* CopyWideChar(garvetia.wide_char_t* target, garvetia.wide_char_t* other)
	{
		*(ushort*)target = *(ushort*)other;
		return target;
	}

	internal static unsafe bool WideCharEquals(garvetia.wide_char_t* left, garvetia.wide_char_t* other)
	{
		return *(ushort*)left == *(ushort*)other;
	}

	internal static unsafe bool WideCharNotEquals(garvetia.wide_char_t* left, garvetia.wide_char_t* other)
	{
		return *(ushort*)left != *(ushort*)other;
	}

	internal static unsafe garvetia.wide_char_t* ToUpperWideChar(garvetia.wide_char_t* source, garvetia.wide_char_t* result)
	{
		*(ushort*)result = towupper(*(ushort*)source);
		return result;
	}

	internal static unsafe uint StringLength(char* p)
	{
		char* end = p;
		while (*end != '\0')
		{
			end++;
		}
		return (uint)(end - p);
	}

	internal static unsafe garvetia.ViString* GetStringView(garvetia.heap_wstring* source, garvetia.ViString* result)
	{
		// The view borrows the source's buffer, so it stays valid only while that buffer lives.
		// The pointer goes at offset 0 and the length at offset 4, and a null buffer gives length
		// 0.
		char* chars = *(char**)source;
		uint length = chars != null ? WideStringLength(chars) : 0u;
		*(char**)result = chars;
		*(uint*)((byte*)result + 4) = length;
		return result;
	}

	internal static unsafe bool TextPosEquals(garvetia.gentextpos_t* left, garvetia.gentextpos_t* other)
	{
		// Two positions are equal only when both the line field and the column field match.
		return *(int*)left == *(int*)other && *(int*)((byte*)left + 4) == *(int*)((byte*)other + 4);
	}

	internal static unsafe bool TextPosLess(garvetia.gentextpos_t* left, garvetia.gentextpos_t* other)
	{
		uint leftLine = *(uint*)left;
		uint otherLine = *(uint*)other;
		// The line decides first. (2,9) is less than (3,0), and columns break ties only on the
		// same line, so (3,1) is less than (3,4).
		if (leftLine < otherLine)
		{
			return true;
		}
		return leftLine == otherLine && *(uint*)((byte*)left + 4) < *(uint*)((byte*)other + 4);
	}

	internal static unsafe bool TextPosGreater(garvetia.gentextpos_t* left, garvetia.gentextpos_t* other)
	{
		// Greater is derived as neither less nor equal, so it always agrees with TextPosLess and
		// TextPosEquals.
		return !TextPosLess(left, other) && !TextPosEquals(left, other);
	}

	internal static unsafe bool TextPosLessOrEqual(garvetia.gentextpos_t* left, garvetia.gentextpos_t* other)
	{
		return !TextPosGreater(left, other);
	}
}
