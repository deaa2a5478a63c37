/*
 * Low-level helpers for a pattern compiler and matcher that read and write native structures
 * through fixed byte offsets, with pointers and counts held in 32-bit words. They fall into a few
 * groups: string views (pointer plus length), iterators over those views, and growable arrays of
 * bytes, 2-byte values, 8-byte positions, 16-byte submatches and 72-byte states. Most arrays share
 * one layout: the data pointer in word 0 and the element count in word 8. Compiler and tokenizer
 * flags, counters and error state sit at fixed offsets, and ResetCompilerState prepares them.
 * Character tests, bracket pairing and small enum mappings serve the tokenizer and the motion
 * code.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using garvetia;
using VSHub;

internal partial class Module1
{
   /// <summary>
   /// Stores the byte pointer in word 0 and the count of bytes before the terminating zero in word
   /// 4; for "abc" the scan stops at the NUL after three steps, so the length is 3, and a null
   /// pointer gives length 0 without being read.
   /// </summary>
   internal static unsafe au* InitStringFromBytes(au* defined_str, sbyte* new_str)
   {
      *(int*)defined_str = (int)new_str;
      sbyte* pch;
      uint _sz;
      if (new_str != null)
      {
         pch = new_str;
         // An empty string skips the loop, so pch stays at new_str and the length is 0.
         if (*new_str != 0)
         {
            do
               pch = pch + 1;
            while (*pch != 0);
         }
         _sz = (uint)(int)(pch - new_str);
      }
      else
         _sz = 0U;
      *(int*)((byte*)defined_str + 4) = (int)_sz;
      return defined_str;
   }

   /// <summary>
   /// Same as InitStringFromBytes, but the length is counted in 2-byte characters of the stored pointer; a zero
   /// pointer gives length 0.
   /// </summary>
   internal static unsafe ViString* GetWideBufferView(bj* defined_str, ViString* new_str)
   {
      char* psz, ptr;
      // The pointer is read from word 0 of defined_str, and the finished view is written into
      // new_str, so the two arguments work the opposite way to InitStringFromBytes.
      uint cch = *(uint*)defined_str;
      uint _sz;
      if (cch != 0U)
      {
         ptr = (char*)cch;
         psz = ptr;
         if (*ptr != 0)
            do
               psz = psz + 1;
            while (*psz != 0);
         // Pointer subtraction on char* counts 2-byte units, not bytes.
         _sz = (uint)(int)(psz - ptr);
      }
      else
         _sz = 0U;
      *(uint*)new_str = cch;
      *(int*)((byte*)new_str + 4) = (int)_sz;
      return new_str;
   }


   /// <summary>
   /// Returns the length in word 4 that InitStringFromBytes stored.
   /// </summary>
   internal static unsafe uint AnsiStrLength(au* self)
   {
      return (uint)(*(int*)((byte*)self + 4));
   }

   /// <summary>
   /// Moves the offset at byte 8 forward by one, with no check against the length.
   /// </summary>
   internal static unsafe au.iterator* AnsiIterIncrement(au.iterator* self)
   {
      *(int*)((byte*)self + 8) = *(int*)((byte*)self + 8) + 1;
      return self;
   }

   /// <summary>
   /// Iterators are compared on the base word and the offset at byte 8; this returns true when they
   /// differ, and AnsiIterEquals is its exact negation.
   /// </summary>
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool AnsiIterNotEquals(au.iterator* self, au.iterator* other)
   {
      bool result;
      if (*(int*)self == *(int*)other && *(int*)((byte*)self + 8) == *(int*)((byte*)other + 8))
         result = true;
      else
         result = false;
      return !result;
   }
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool AnsiIterEquals(au.iterator* self, au.iterator* other)
   {
      bool result;
      if (*(int*)self == *(int*)other && *(int*)((byte*)self + 8) == *(int*)((byte*)other + 8))
         result = true;
      else
         result = false;
      return result;
   }
   /// <summary>
   /// Only the iterator is read; self is ignored, and the result is the iterator's offset at byte
   /// 8.
   /// </summary>
   internal static unsafe uint ViStringIterIndex(ViString* self, ViString.iterator* it)
   {
      return (uint)(*(int*)((byte*)it + 8));
   }
   /// <summary>
   /// The enum value of opt is used directly as a byte offset into self, so an option with value 3
   /// reads byte 3; any non-zero byte counts as set.
   /// </summary>
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool IsOptionSet(dq* self, ViOption opt)
   {
      return (sbyte)*((byte*)self + (int)opt) != 0;
   }
   internal static unsafe void ResolveIgnoreCase(dr* self,
      [MarshalAs(UnmanagedType.U1)] bool option_ignore_case,
      [MarshalAs(UnmanagedType.U1)] bool option_smart_case)
   {
      // Resolves whether case is ignored and stores the result in byte 20, by precedence: a set
      // byte 16 forces ignore, then a set byte 17 forces exact case, then the options apply. With
      // smart case, a set byte 18 turns ignoring off.
      if ((sbyte)*((byte*)self + 16) != 0)
         *((byte*)self + 20) = 1;
      else if ((sbyte)*((byte*)self + 17) != 0)
         *((byte*)self + 20) = 0;
      else if (option_ignore_case)
      {
         // Example: with both options on and byte 18 set, byte 20 becomes 0; with byte 18 clear it
         // becomes 1.
         if (option_smart_case)
         {
            if ((sbyte)*((byte*)self + 18) != 0)
               *((byte*)self + 20) = 0;
            else
               *((byte*)self + 20) = 1;
         }
         else
            *((byte*)self + 20) = 1;
      }
      else
         *((byte*)self + 20) = 0;
   }

   /// <summary>
   /// Returns the pointer to the smaller of the two values; on a tie, such as 4 and 4, _Left is
   /// returned.
   /// </summary>
   internal static unsafe uint* are(uint* _Left, uint* _Right)
   {
      return *_Right >= *_Left ? _Left : _Right;
   }

   /// <summary>
   /// The compiled buffer is a byte array embedded at byte 76 of the compiler; its data pointer is
   /// passed to cwt and then zeroed, while its count at byte 8 is left as it was.
   /// </summary>
   internal static unsafe void FreeCompiledBuffer(dr.compiler_t* self)
   {
      dt* pBuffer = (dt*)((byte*)self + 76);
      cwt((void*)(*(int*)pBuffer));
      *(int*)pBuffer = 0;
   }
   /// <summary>
   /// Positions are two words compared whole; true when either word differs.
   /// </summary>
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool PosNotEquals(y.pos_t* self, y.pos_t* o)
   {
      bool result;
      if (*(int*)self == *(int*)o && *(int*)((byte*)self + 4) == *(int*)((byte*)o + 4))
         result = true;
      else
         result = false;
      return !result;
   }
   /// <summary>
   /// These compiler flag readers use the same offsets as the TokenizerFlag readers, and ars
   /// reinterprets a compiler pointer as a tokenizer, so both sets read the same bytes when given
   /// the same address.
   /// </summary>
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool CompilerFlag52(dr.compiler_t* self)
   {
      return (sbyte)*((byte*)self + 52) != 0;
   }
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool CompilerFlag53(dr.compiler_t* self)
   {
      return (sbyte)*((byte*)self + 53) != 0;
   }
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool CompilerFlag54(dr.compiler_t* self)
   {
      return (sbyte)*((byte*)self + 54) != 0;
   }
   /// <summary>
   /// True only when byte 96, set by ResetCompilerState, is on and byte 55 is off.
   /// </summary>
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool arq(dr.compiler_t* self)
   {
      bool result;
      // arq is false after SetCompilerError only if byte 55 is set; byte 56, the error flag, is
      // not checked here.
      if ((sbyte)*((byte*)self + 96) != 0 && (sbyte)*((byte*)self + 55) == 0)
         result = true;
      else
         result = false;
      return result;
   }
   internal static unsafe uint CompilerValue16(dr.compiler_t* self)
   {
      return (uint)(*(int*)((byte*)self + 16));
   }
   /// <summary>
   /// Reinterprets the compiler as its tokenizer and passes it on to asa.
   /// </summary>
   internal static unsafe uint ars(dr.compiler_t* self)
   {
      return asa((dr.compiler_t.TTokenizer*)self);
   }

   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool TokenizerFlag52(dr.compiler_t.TTokenizer* self)
   {
      return (sbyte)*((byte*)self + 52) != 0;
   }
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool TokenizerFlag53(dr.compiler_t.TTokenizer* self)
   {
      return (sbyte)*((byte*)self + 53) != 0;
   }
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool TokenizerFlag54(dr.compiler_t.TTokenizer* self)
   {
      return (sbyte)*((byte*)self + 54) != 0;
   }
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool TokenizerFlag55(dr.compiler_t.TTokenizer* self)
   {
      return (sbyte)*((byte*)self + 55) != 0;
   }
   internal static unsafe uint TokenizerValue16(dr.compiler_t.TTokenizer* self)
   {
      return (uint)(*(int*)((byte*)self + 16));
   }

   /// <summary>
   /// Passes both objects to bab and returns self so calls can be chained.
   /// </summary>
   internal static unsafe y* asd(y* self, y* other)
   {
      bab((TenCoreRTV*)self, (TenCoreRTV*)other);
      return self;
   }

   /// <summary>
   /// Writes no fields; the token is returned as given.
   /// </summary>
   internal static unsafe dr.compiler_t.TToken* ConstructToken(dr.compiler_t.TToken* self)
   {
      return self;
   }

   /// <summary>
   /// Byte 8 marks held access; when set, bak is called with the value in word 4, and the flag is
   /// then cleared, so a second call does nothing.
   /// </summary>
   internal static unsafe void ReleaseRtvLineAccess(y.lineaccess_t* self)
   {
      if ((sbyte)*((byte*)self + 8) != 0)
         bak(
            (TenCoreRTV*)self,
            (uint)(*(int*)((byte*)self + 4)));
      *((byte*)self + 8) = 0;
   }

   /// <summary>
   /// Clears the error flag at byte 56 that SetCompilerError sets, zeroes the counters at 60, 64,
   /// 68, 72 and 84, and sets byte 96, which arq tests. The error code at byte 88 is not cleared.
   /// </summary>
   internal static unsafe void ResetCompilerState(dr.compiler_t* self)
   {
      *((byte*)self + 56) = 0;
      *(int*)((byte*)self + 84) = 0;
      *(int*)((byte*)self + 60) = 0;
      *(int*)((byte*)self + 68) = 0;
      *(int*)((byte*)self + 64) = 0;
      *(int*)((byte*)self + 72) = 0;
      *((byte*)self + 96) = 1;
   }

   /// <summary>
   /// Forwards both buffers to asy and returns its result.
   /// </summary>
   internal static unsafe bj* AssignWideBuffer(bj* defined_str, bj* new_str)
   {
      return asy(defined_str, new_str);
   }

   /// <summary>
   /// asv supplies the slot for the next byte; the count in word 8 rises only when a slot is
   /// returned, so on ERROR_MEMORY the array is unchanged.
   /// </summary>
   internal static unsafe ret_t ByteArrayAdd(dt* self, byte* cb)
   {
      byte* preferred_last = asv(self);
      if (preferred_last != null)
      {
         *preferred_last = *cb;
         *(int*)((byte*)self + 8) = *(int*)((byte*)self + 8) + 1;
         return ret_t.RESULT_OK;
      }
      return ret_t.ERROR_MEMORY;
   }

   /// <summary>
   /// Only the count is zeroed; the data pointer and its storage are kept for reuse.
   /// </summary>
   internal static unsafe void ByteArrayClear(dt* self)
   {
      *(int*)((byte*)self + 8) = 0;
   }
   /// <summary>
   /// Forwards self, id and n to bah and returns its result.
   /// </summary>
   internal static unsafe uint asq(y* self, uint id, uint n)
   {
      return bah(
         (TenCoreRTV*)self,
         id,
         n);
   }
   /// <summary>
   /// Compares word 0 first and word 4 only on a tie, so the result is true when self is at or
   /// after o; for self (3,5) and o (3,2) the first words match and 2 is not greater than 5, giving
   /// true.
   /// </summary>
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool PosGreaterOrEqual(y.pos_t* self, y.pos_t* o)
   {
      bool result;
      uint _right;
      uint _left = (uint)(*(int*)o);
      _right = (uint)(*(int*)self);
      if ((_left >= _right && (_left != _right ||
         (uint)(*(int*)((byte*)o + 4)) >
         (uint)(*(int*)((byte*)self + 4)))))
         result = false;
      else
         result = true;
      return result;
   }
   /// <summary>
   /// Sets the error flag at byte 56 and stores the error kind at byte 88; ResetCompilerState
   /// clears only the flag.
   /// </summary>
   internal static unsafe void SetCompilerError(dr.compiler_t* self, dr.error_type_t e)
   {
      *((byte*)self + 56) = 1;
      *(int*)((byte*)self + 88) = (int)e;
   }
   /// <summary>
   /// Keeps the compiled byte array pointer in word 0 and the ignore-case choice in byte 4.
   /// </summary>
   internal static unsafe dr.ds* InitRegexMatcher(
      dr.ds* self,
      dt* pvCompiledRegEx,
      [MarshalAs(UnmanagedType.U1)] bool ignore_case)
   {
      *(int*)self = (int)pvCompiledRegEx;
      *(bool*)((byte*)self + 4) = ignore_case;
      return self;
   }
   /// <summary>
   /// Moves the offset back by one with no lower bound; from 0 it becomes -1, which
   /// ViStringIterIndex then returns as 0xFFFFFFFF.
   /// </summary>
   internal static unsafe ViString.iterator* ViStringIterDecrement(ViString.iterator* self)
   {
      *(int*)((byte*)self + 8) = *(int*)((byte*)self + 8) + -1;
      return self;
   }
   internal static unsafe uint ByteArrayCount(dt* self)
   {
      return (uint)(*(int*)((byte*)self + 8));
   }
   internal static unsafe void UShortArrayFree(dy* self)
   {
      // Passes the data pointer to cwt and zeroes it; the count at word 8 is not reset.
      cwt((void*)(*(int*)self));
      *(int*)self = 0;
   }

   /// <summary>
   /// Keeps the text source in word 0, which avt later reads, and starts word 4 at 0.
   /// </summary>
   internal static unsafe dr.ds.input_t* InitMatchInput(dr.ds.input_t* self, y* rtv)
   {
      *(int*)self = (int)rtv;
      *(int*)((byte*)self + 4) = 0;
      return self;
   }

   /// <summary>
   /// Zeroes the data pointer, word 4 and the count, so a new array holds no elements.
   /// </summary>
   internal static unsafe dz* StateArrayInit(dz* self)
   {
      *(int*)self = 0;
      *(int*)((byte*)self + 4) = 0;
      *(int*)((byte*)self + 8) = 0;
      return self;
   }

   /// <summary>
   /// A null data pointer skips the call to aup; the pointer is zeroed either way, while the count
   /// is left as it was.
   /// </summary>
   internal static unsafe void StateArrayFree(dz* self)
   {
      dr.ds.TState* has = (dr.ds.TState*)(*(int*)self);
      if (has != null)
         aup(has, 3U);
      *(int*)self = 0;
   }

   /// <summary>
   /// Like ByteArrayAdd, but the 72-byte state is copied into the slot from ava with atc.
   /// </summary>
   internal static unsafe ret_t StateArrayAdd(dz* self, dr.ds.TState* stacked_value)
   {
      dr.ds.TState* preferred_last = ava(self);
      if (preferred_last != null)
      {
         atc(preferred_last, stacked_value);
         *(int*)((byte*)self + 8) = *(int*)((byte*)self + 8) + 1;
         return ret_t.RESULT_OK;
      }
      return ret_t.ERROR_MEMORY;
   }
   /// <summary>
   /// States are 72 bytes apart, so index 2 lies 144 bytes past the data pointer; an index at or
   /// past the count gives null.
   /// </summary>
   internal static unsafe dr.ds.TState* StateArrayAt(dz* self, uint ix)
   {
      dr.ds.TState* retval;
      if (ix < (uint)(*(int*)((byte*)self + 8)))
         retval = (dr.ds.TState*)((int)(ix * 72U) + *(int*)self);
      else
         retval = null;
      return retval;
   }
   internal static unsafe uint StateArrayCount(dz* self)
   {
      return (uint)(*(int*)((byte*)self + 8));
   }

   /// <summary>
   /// Removes one state by copying each later state down one slot with atc, then lowering the
   /// count. Example with count 4 and ix 1: state 2 is copied to slot 1 and state 3 to slot 2, the
   /// loop stops at 3, and the count becomes 3. Removing the last element only lowers the count,
   /// and an index at or past the count does nothing.
   /// </summary>
   internal static unsafe void StateArrayRemoveAt(dz* self, uint ix)
   {
      int ptr;
      uint _x;
      uint tmp = (uint)(*(int*)((byte*)self + 8));
      if (ix < tmp)
      {
         _x = ix;
         if (ix < tmp - 1U)
         {
            ptr = (int)ix * 72;
            do
            {
               int entry = *(int*)self + ptr;
               atc((dr.ds.TState*)entry, (dr.ds.TState*)(entry + 72));
               _x = _x + 1;
               ptr = ptr + 72;
            } while (_x < (uint)(*(int*)((byte*)self + 8) - 1));

         }
         *(int*)((byte*)self + 8) = *(int*)((byte*)self + 8) + -1;
      }
   }
   /// <summary>
   /// The state's position in the compiled expression is kept in word 4.
   /// </summary>
   internal static unsafe uint StateGetPos(dr.ds.TState* self)
   {
      return (uint)(*(int*)((byte*)self + 4));
   }

   internal static unsafe void StateSetPos(dr.ds.TState* self, uint pos)
   {
      *(int*)((byte*)self + 4) = (int)pos;
   }

   /// <summary>
   /// The submatch array is embedded in the state at byte 36, so the pointer stays valid only while
   /// the state stays in place.
   /// </summary>
   internal static unsafe dx* StateSubmatches(dr.ds.TState* self)
   {
      return (dx*)((byte*)self + 36);
   }

   /// <summary>
   /// Points node at the compiled byte at the state's position; a position past the end gives a
   /// null byte pointer, which NodeAssign reads through.
   /// </summary>
   internal static unsafe dr.ds.TNode* StateGetNode(
      dr.ds.TState* self,
      dr.ds.TNode* node,
      dt* pvCompiledExpr)
   {
      byte* cb;
      // The bound is the compiled array's count at byte 8, so position 0 in a 10-byte expression
      // points at its first byte.
      uint ix = (uint)(*(int*)((byte*)self + 4));
      if (ix < (uint)(*(int*)((byte*)pvCompiledExpr + 8)))
         cb = (byte*)(*(int*)pvCompiledExpr + (int)ix);
      else
         cb = null;
      NodeAssign(node, cb);
      return node;
   }

   internal static unsafe void PosArrayFree(ea* self)
   {
      cwt((void*)(*(int*)self));
      *(int*)self = 0;
   }


   /// <summary>
   /// Returns the byte length that NodeAssign stored in word 4.
   /// </summary>
   internal static unsafe uint NodeSize(dr.ds.TNode* self)
   {
      return (uint)(*(int*)((byte*)self + 4));
   }
   /// <summary>
   /// Bounds-checked byte access: an index at or past the count gives null instead of a pointer.
   /// </summary>
   internal static unsafe byte* ByteArrayAt(dt* self, uint ix)
   {
      byte* retval;
      if (ix < (uint)(*(int*)((byte*)self + 8)))
         retval = (byte*)(*(int*)self + (int)ix);
      else
         retval = null;
      return retval;
   }
   internal static unsafe dy* UShortArrayInit(dy* self)
   {
      *(int*)self = 0;
      *(int*)((byte*)self + 4) = 0;
      *(int*)((byte*)self + 8) = 0;
      return self;
   }

   /// <summary>
   /// Elements are 2 bytes apart; index 3 lies 6 bytes past the data pointer.
   /// </summary>
   internal static unsafe ushort* UShortArrayAt(dy* self, uint ix)
   {
      ushort* retval;
      if (ix < (uint)(*(int*)((byte*)self + 8)))
         retval = (ushort*)((int)(ix * 2U) + *(int*)self);
      else
         retval = null;
      return retval;
   }
   internal static unsafe uint UShortArrayCount(dy* self)
   {
      return (uint)(*(int*)((byte*)self + 8));
   }
   /// <summary>
   /// Submatches are 16 bytes apart; an index past the count gives null.
   /// </summary>
   internal static unsafe du.submatch_t* SubmatchArrayAt(dx* self, uint ix)
   {
      du.submatch_t* retval;
      if (ix < (uint)(*(int*)((byte*)self + 8)))
         retval = (du.submatch_t*)((int)(ix * 16U) + *(int*)self);
      else
         retval = null;
      return retval;
   }
   internal static unsafe uint SubmatchArrayCount(dx* self)
   {
      return (uint)(*(int*)((byte*)self + 8));
   }

   internal static unsafe ea* PosArrayInit(ea* self)
   {
      *(int*)self = 0;
      *(int*)((byte*)self + 4) = 0;
      *(int*)((byte*)self + 8) = 0;
      return self;
   }
   /// <summary>
   /// Positions are 8 bytes apart, matching the two-word pos_t that PosNotEquals compares.
   /// </summary>
   internal static unsafe y.pos_t* PosArrayAt(ea* self, uint ix)
   {
      y.pos_t* retval;
      if (ix < (uint)(*(int*)((byte*)self + 8)))
         retval = (y.pos_t*)((int)(ix * 8U) + *(int*)self);
      else
         retval = null;
      return retval;
   }
   internal static unsafe uint PosArrayCount(ea* self)
   {
      return (uint)(*(int*)((byte*)self + 8));
   }

   /// <summary>
   /// Copies both words, the byte pointer and the node size, from another node.
   /// </summary>
   [SpecialName]
   internal static unsafe dr.ds.TNode* NodeAssign(dr.ds.TNode* self, dr.ds.TNode* other)
   {
      *(int*)self = *(int*)other;
      *(int*)((byte*)self + 4) = *(int*)((byte*)other + 4);
      return self;
   }
   /// <summary>
   /// Stores the pointer and fills word 4 with a byte count chosen from the first byte, and for
   /// first byte 3 from the second byte too. Any value not listed gives 0.
   /// </summary>
   internal static unsafe dr.ds.TNode* NodeAssign(dr.ds.TNode* self, byte* pab)
   {
      *(int*)self = (int)pab;
      uint nbytes;
      switch (*pab)
      {

      case 1:
      case 2:
      case 0:
         nbytes = 3U;
         break;
      case 3:
         // A first byte of 3 takes its count from the second byte.
         switch (*(byte*)((byte*)pab + 1))
         {

         case 10:
            nbytes = 4U;
            break;

         case 13:
            nbytes = 3U;
            break;

         case 0:
            nbytes = 4U;
            break;

         case 1:
         case 2:
         case 3:
         case 4:
         case 5:
         case 11:
         case 12:
            nbytes = 2U;
            break;

         case 6:
         case 7:
         case 8:
         case 9:
            // These cases read a 16-bit little-endian count from bytes 2 and 3; bytes 3, 7, 0x10,
            // 0x00 give 0x0010, which is 16.
            nbytes = (uint)(*(byte*)((byte*)pab + 3)) << 8 |
                     *(byte*)((byte*)pab + 2);
            break;

         default:
            nbytes = 0U;
            break;
         }
         break;
      case 4:
      case 14:
      case 15:
         nbytes = 1U;
         break;
      case 5:
         nbytes = 0U;
         break;
      case 6:
      case 7:
      case 8:
      case 9:
      case 11:
         nbytes = 2U;
         break;
      case 10:
         nbytes = 3U;
         break;
      case 12:
      case 13:
         nbytes = 4U;
         break;
      default:
         nbytes = 0U;
         break;
      }
      *(int*)((byte*)self + 4) = (int)nbytes;
      return self;
   }

   /// <summary>
   /// Same bounds check and 16-byte stride as SubmatchArrayAt.
   /// </summary>
   internal static unsafe du.submatch_t* cyy(dx* self, uint ix)
   {
      du.submatch_t* retval;
      if (ix < (uint)(*(int*)((byte*)self + 8)))
         retval = (du.submatch_t*)((int)(ix * 16U) + *(int*)self);
      else
         retval = null;
      return retval;
   }
   /// <summary>
   /// Returns the old value and stores it plus one; a counter at 5 returns 5 and becomes 6.
   /// ResetCompilerState sets it back to 0.
   /// </summary>
   internal static unsafe uint PostIncCounter68(dr.compiler_t* self)
   {
      uint tmp = (uint)(*(int*)((byte*)self + 68));
      uint retval = tmp;
      *(int*)((byte*)self + 68) = (int)tmp + 1;
      return retval;
   }


   internal static unsafe void SetTokenizerFlag52(
      dr.compiler_t.TTokenizer* self,
      [MarshalAs(UnmanagedType.U1)] bool b)
   {
      *(bool*)((byte*)self + 52) = b;
   }


   internal static unsafe void SetTokenizerFlag53(
      dr.compiler_t.TTokenizer* self,
      [MarshalAs(UnmanagedType.U1)] bool b)
   {
      *(bool*)((byte*)self + 53) = b;
   }
   internal static unsafe void SetTokenizerSyntax(dr.compiler_t.TTokenizer* self, dr.syntax_t syn)
   {
      *(int*)((byte*)self + 24) = (int)syn;
   }

   /// <summary>
   /// Returns the negation of avo for the same input and position.
   /// </summary>
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool avr(dr.ds.input_t* self, y.pos_t pos)
   {
      return !avo(self, pos);
   }
   /// <summary>
   /// Hands the text source kept in word 0 by InitMatchInput to avx and returns the character
   /// pointer so it can be used inline.
   /// </summary>
   internal static unsafe wide_char_t* avt(dr.ds.input_t* self, wide_char_t* pch, y.pos_t pos)
   {
      avx((y*)(*(int*)self), pch, pos);
      return pch;
   }
   /// <summary>
   /// Ignores its argument and always returns 0.
   /// </summary>
   internal static unsafe uint avu(ViString* self)
   {
      return 0U;
   }
   internal static unsafe uint ViStringLength(ViString* self)
   {
      return (uint)(*(int*)((byte*)self + 4));
   }
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool IsWordChar(wide_char_t* wch)
   {
      // Values above 127 become 0 here, so for them only iswalpha decides; for ASCII, digits and
      // '_' count as well, so '5' gives true and '-' gives false.
      ushort wc = *(ushort*)wch;
      sbyte ascii;
      if (wc <= 127)
         ascii = (sbyte)wc;
      else
         ascii = (sbyte)0;
      byte ch = (byte)ascii;
      return (iswalpha(wc) == 0) &&
             ((ch < 48 || ch > 57) && ch != 95 &&
              ((ch < 128 || ch > 167) && (ch < 224 || ch > 235))) ? false : true;
   }
   /// <summary>
   /// Post-increment of the counter at offset 64, in the same way as PostIncCounter68.
   /// </summary>
   internal static unsafe uint PostIncCounter64(dr.compiler_t* self)
   {
      uint tmp = (uint)(*(int*)((byte*)self + 64));
      uint retval = tmp;
      *(int*)((byte*)self + 64) = (int)tmp + 1;
      return retval;
   }
   /// <summary>
   /// Appends the 2-byte character as two bytes: first the low byte of the value, then the byte at
   /// the second address, so 'A' (0x0041) adds 0x41 then 0x00. Each append is skipped alone when
   /// asv returns null, and the result is 2 regardless.
   /// </summary>
   internal static unsafe uint AppendWideCharBytes(wide_char_t* pch, dt* pdest)
   {
      byte* m_pBegin;
      byte b1;

      byte retval = (byte)(*(ushort*)pch);
      m_pBegin = asv(pdest);
      if (m_pBegin != null)
      {
         *m_pBegin = retval;
         *(int*)((byte*)pdest + 8) = *(int*)((byte*)pdest + 8) + 1;
      }
      b1 = *(byte*)((byte*)pch + 1);
      m_pBegin = asv(pdest);
      if (m_pBegin != null)
      {
         *m_pBegin = b1;
         *(int*)((byte*)pdest + 8) = *(int*)((byte*)pdest + 8) + 1;
      }
      return 2U;
   }
   /// <summary>
   /// The iterator holds the base pointer in word 0, the length in word 4 and the offset in word 8.
   /// The view starts offset characters in, at 2 bytes each, and keeps the rest: base B, length 10
   /// and offset 3 give B+6 with length 7.
   /// </summary>
   internal static unsafe ViString* ViStringIterToView(ViString.iterator* it, ViString* r)
   {
      int ofs = *(int*)((byte*)it + 8);
      *(int*)r = ofs * 2 + *(int*)it;
      *(int*)((byte*)r + 4) = *(int*)((byte*)it + 4) - ofs;
      return r;
   }
   /// <summary>
   /// Only the single-character count in word 0 and the range count in word 4 are checked; classes
   /// added through CharSetAddClass do not count.
   /// </summary>
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool CharSetIsNotEmpty(eb* self)
   {
      bool result;
      if ((*(int*)self == 0) && (*(int*)((byte*)self + 4) == 0))
         result = false;
      else
         result = true;
      return result;
   }

   /// <summary>
   /// Raises the single-character count, then stores the character's 2 bytes in the byte array at
   /// offset 8; the count rises even if storing fails.
   /// </summary>
   internal static unsafe void CharSetAddChar(eb* self, wide_char_t* pch)
   {
      *(int*)self = *(int*)self + 1;
      eb* pMem = (eb*)((byte*)self + 8);
      AppendWideCharBytes(pch, (dt*)pMem);
   }

   /// <summary>
   /// Each range adds one to the count at offset 4 and four bytes, start then end, to the byte
   /// array at offset 20.
   /// </summary>
   internal static unsafe void CharSetAddRange(eb* self, wide_char_t* pchBeg, wide_char_t* pchEnd)
   {
      *(int*)((byte*)self + 4) = *(int*)((byte*)self + 4) + 1;
      eb* pMem = (eb*)((byte*)self + 20);
      dt* pdest = (dt*)pMem;
      AppendWideCharBytes(pchBeg, pdest);
      AppendWideCharBytes(pchEnd, pdest);
   }

   internal static unsafe void CharSetAddClass(eb* self, ECharClass cc)
   {
      awv(self, cc);
   }

   /// <summary>
   /// Letters and '@' through '_' map to control codes, so 'C' and 'c' both give 3 and '@' gives 0;
   /// all other characters are returned unchanged.
   /// </summary>
   internal static sbyte ControlCodeFromChar(sbyte ch)
   {
      if ((ch >= '@') && (ch <= '_')) return (sbyte)(ch - 64);
      if ((ch >= 'a') && (ch <= 'z')) return (sbyte)(ch - 96);
      return ch;
   }
   internal static unsafe native_char_t* ConstructNativeChar(native_char_t* s)
   {
      return s;
   }
   internal static unsafe native_char_t* CopyNativeChar(native_char_t* pch, native_char_t* ach)
   {
      *pch = *ach;
      return pch;
   }
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool IsWideSpace(wide_char_t* ch)
   {
      bool result;
      if (iswspace(*(ushort*)ch) == 0)
         result = false;
      else
         result = true;
      return result;
   }
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool IsWideAlnum(wide_char_t* ch)
   {
      return (iswalpha(*(ushort*)ch) == 0 && iswdigit(*(ushort*)ch) == 0) ? false : true;
   }
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool IsWideLower(wide_char_t* ch)
   {
      bool result;
      if (iswlower(*(ushort*)ch) == 0)
         result = false;
      else
         result = true;
      return result;
   }
   internal static unsafe uint WideCharToBuffer(wide_char_t* ch, char* psz,
                                        uint sizeof_psz)
   {
      // Writes one character only when a non-null buffer with room is given, but reports 1 in
      // every case.
      if (psz != null && sizeof_psz != 0)
         *psz = *(char*)ch;
      return 1U;
   }
   internal static unsafe uint WideCharSize(wide_char_t* ch)
   {
      return 1U;
   }
   internal static unsafe wide_char_t* SetWideChar(wide_char_t* pch_s, wide_char_t* ch)
   {
      *pch_s = *ch;
      return pch_s;
   }

   /// <summary>
   /// Whitespace and NUL give SKIP_IRRELEVANT, '_' and alphanumerics give WORD_CHAR, and everything
   /// else gives SPEC_CHAR.
   /// </summary>
   internal static genchartype_t CharTypeFromChar(
      [MarshalAs(UnmanagedType.U2)] char ch)
   {
      genchartype_t term;

      if (iswspace(ch) == 0 && ch != '\0')
      {
         if ((ch != '_') && (iswalnum(ch) == 0)) term = genchartype_t.SPEC_CHAR;
         else term = genchartype_t.WORD_CHAR;
      }
      else term = genchartype_t.SKIP_IRRELEVANT;
      return term;
   }

   /// <summary>
   /// Zeroes both words, giving a view with a null pointer and length 0.
   /// </summary>
   internal static unsafe ViString.v* any(ViString.v* self)
   {
      *(int*)self = 0;
      *(int*)((byte*)self + 4) = 0;
      return self;
   }
   /// <summary>
   /// Byte 12 guards the setup: the first call sets it, calls bbz with 0 and returns true, and
   /// later calls return false without doing anything.
   /// </summary>
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe
   bool MarkBankInitOnce(MarkBank* self)
   {
      bool retval;
      if ((sbyte)*((byte*)self + 12) == 0)
      {
         *((byte*)self + 12) = (byte)((sbyte)1);
         bbz((bl*)self, 0U);
         retval = true;
      }
      else retval = false;
      return retval;
   }
   internal static unsafe uint MarkBankCount(MarkBank* self)
   {
      return (uint)(*(int*)((byte*)self + 8));
   }

   // uppercase letter and digit classification
   internal static uint UpperOrDigitIndex(sbyte ch)
   {
      // Letters map to 0 through 25 and digits follow them: '0' (48) minus 22 is 26 and '9' gives
      // 35. Anything else returns ~0U, the value IsUpperOrDigit tests for.
      if ((ch >= 'A') && (ch <= 'Z')) return (uint)(ch - 'A');
      if ((ch >= '0') && (ch <= '9')) return (uint)(ch - 22);
      return ~0U;
   }
   [return: MarshalAs(UnmanagedType.U1)]
   internal static bool IsUpperOrDigit(sbyte ch) { return ~0U != UpperOrDigitIndex(ch); }

   // opening/closing brace classification
   [return: MarshalAs(UnmanagedType.U1)]
   internal static bool IsBraceChar(sbyte ch) { switch (ch) { case (sbyte)'(': case (sbyte)')': case (sbyte)'[': case (sbyte)']': case (sbyte)'{': case (sbyte)'}': return true; default: return false; } }

   /// <summary>
   /// Gives the partner bracket and whether the search runs backwards, which is true for closing
   /// brackets. Unlike IsBraceChar, '&lt;' and '&gt;' are also accepted here; any other character returns
   /// false and leaves *ach untouched.
   /// </summary>
   [return: MarshalAs(UnmanagedType.U1)]
   internal static unsafe bool GetMatchingBracket(sbyte ch, sbyte* ach, bool* pbBackwardsIn)
   {
      *pbBackwardsIn = false;
      // The backwards flag was cleared before the switch, so it is false for opening brackets and
      // for rejected characters.
      switch (ch)
      {

      case (sbyte)'(':
         *ach = (sbyte)')';
         break;
      case (sbyte)')':
         *ach = (sbyte)'(';
         *pbBackwardsIn = true;
         break;
      case (sbyte)'<':
         *ach = (sbyte)'>';
         break;
      case (sbyte)'>':
         *ach = (sbyte)'<';
         *pbBackwardsIn = true;
         break;
      case (sbyte)'[':
         *ach = (sbyte)']';
         break;
      case (sbyte)']':
         *ach = (sbyte)'[';
         *pbBackwardsIn = true;
         break;
      case (sbyte)'{':
         *ach = (sbyte)'}';
         break;
      case (sbyte)'}':
         *ach = (sbyte)'{';
         *pbBackwardsIn = true;
         break;
      default:
         return false;
      }
      return true;
   }
   /// <summary>
   /// Every motion type other than characterwise or linewise maps to BOX.
   /// </summary>
   internal static TextRangeType RangeTypeFromMotion(ViMotionType mot)
   {
      TextRangeType ty;
      if (mot == ViMotionType.VIMOTION_CHARACTERWISE)
         ty = TextRangeType.CHARACTER;
      else if (mot == ViMotionType.VIMOTION_LINEWISE)
         ty = TextRangeType.LINE;
      else
         ty = TextRangeType.BOX;
      return ty;
   }
}
