/*
 * Reads and writes fields of editor-core structures at fixed byte offsets, with the addresses of
 * vector storage held as 32-bit ints. Growable vectors share one layout, with the data address at
 * offset 0 and the element count at offset 8, so their init, count, indexed-access and clear
 * helpers differ only in element size, and indexed access returns null for an index at or past the
 * count. The caret-ops block is the state that caret handling shares: LockCaretForInput sets its
 * byte at 26 and SetRedrawSuspended its byte at 93, and while either is set RefreshCaret returns
 * without pushing anything to the view. Other helpers reset insert, pre-input and line-access
 * state, map register characters to slot numbers and classify characters.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1 {
    /// <summary>
    /// Pushes the caret position, selection, caret shape and incremental-search range held in the
    /// caret-ops block to the view at offset 4, and calls UpdateCursorAndSel last so the view
    /// applies all of them together.
    /// </summary>
    internal static unsafe void RefreshCaret(VSHub.fv* caretOps) {
        byte* raw = (byte*)caretOps;
        // Byte 26 is set by LockCaretForInput and byte 93 by SetRedrawSuspended; while either is
        // nonzero nothing reaches the view.
        if (raw[26] != 0 || raw[93] != 0) {
            return;
        }
        VSHub.VI_TPos cursor = default(VSHub.VI_TPos);
        // Byte 92, also read by HasPhysicalCaretOverride, selects the physical position stored at
        // 84/88 as it is; otherwise the visual line and column at 28/32 are first converted to the
        // equivalent physical position.
        if (raw[92] != 0) {
            cursor.line = (uint)(*(int*)(raw + 84));
            cursor.col = (uint)(*(int*)(raw + 88));
        } else {
            VSHub.VI_TPos visual = default(VSHub.VI_TPos);
            visual.line = (uint)(*(int*)(raw + 28));
            visual.col = (uint)(*(int*)(raw + 32));
            cursor = bcb((bm*)(raw + 4)).CalcEquivalentPhysicalPosition(visual);
        }
        bm* view = (bm*)(raw + 4);
        bcb(view).SetCursorPos(cursor);
        // The selection end is read from 44/48 and its start from 36/40, with the range type as an
        // int at 52.
        VSHub.VI_TPos selectionEnd = default(VSHub.VI_TPos);
        selectionEnd.line = (uint)(*(int*)(raw + 44));
        selectionEnd.col = (uint)(*(int*)(raw + 48));
        VSHub.VI_TPos selectionStart = default(VSHub.VI_TPos);
        selectionStart.line = (uint)(*(int*)(raw + 36));
        selectionStart.col = (uint)(*(int*)(raw + 40));
        bcb(view).SetSelection(selectionStart, selectionEnd, (garvetia.TextRangeType)(*(int*)(raw + 52)));
        int caretType = *(int*)(raw + 80);
        // Zero at offset 80 leaves the view's caret shape unchanged; any other value is cast to a
        // shape.
        if (caretType != 0) {
            bcb(view).SetCaretType((garvetia.ViCaretShape)caretType);
        }
        // With the incremental-search byte at 56 set, the cursor is moved again to the search
        // start, overriding the position set above, and the caret shape is forced to Insert
        // whatever offset 80 held. ClearIncSearch clears this byte, so the next refresh takes the
        // RemoveIncSearch branch.
        if (raw[56] != 0) {
            VSHub.VI_TPos searchStart = default(VSHub.VI_TPos);
            searchStart.line = (uint)(*(int*)(raw + 60));
            searchStart.col = (uint)(*(int*)(raw + 64));
            bcb(view).SetCursorPos(searchStart);
            VSHub.VI_TPos searchEnd = default(VSHub.VI_TPos);
            searchEnd.line = (uint)(*(int*)(raw + 68));
            searchEnd.col = (uint)(*(int*)(raw + 72));
            bcb(view).SetIncSearch(searchStart, searchEnd);
            bcb(view).SetCaretType(garvetia.ViCaretShape.Insert);
        } else {
            bcb(view).RemoveIncSearch();
        }
        bcb(view).UpdateCursorAndSel();
    }

    /// <summary>
    /// Each flag reader tests a single byte of the move state; any nonzero value counts as true.
    /// </summary>
    internal static unsafe bool InputFlag44(garvetia.ViMoves* state) {
        return ((byte*)state)[44] != 0;
    }

    internal static unsafe bool InputFlag60(garvetia.ViMoves* state) {
        return ((byte*)state)[60] != 0;
    }

    /// <summary>
    /// Byte 0 of the insert state is the overstrike flag written by InitInsertState: zero gives
    /// Insert and anything else Overstrike, the same test IsOverstrike makes.
    /// </summary>
    internal static unsafe garvetia.ViCaretShape GetInsertCaretShape(garvetia.fx* insertState) {
        if (*(byte*)insertState == 0) {
            return garvetia.ViCaretShape.Insert;
        }
        return garvetia.ViCaretShape.Overstrike;
    }

    /// <summary>
    /// Setting the count at offset 8 to zero empties the queue while its storage address at offset
    /// 0 is kept.
    /// </summary>
    internal static unsafe void ClearKeyQueue(garvetia.ViCore.keyqueue_t* queue) {
        *(int*)((byte*)queue + 8) = 0;
    }

    internal static unsafe void ClearKeyVector(garvetia.fy* keys) {
        *(int*)((byte*)keys + 8) = 0;
    }

    /// <summary>
    /// Option values are ints in a table starting at offset 16, indexed by the option's enum value;
    /// option 3, for example, is read from offset 28.
    /// </summary>
    internal static unsafe int GetOptionValue(garvetia.dq* options, garvetia.ViOption opt) {
        return *(int*)((byte*)options + 16 + (int)opt * 4);
    }

    internal static unsafe bool RunCoreStep(garvetia.ViCore* core, ed* OpControl, VSHub.fv* CaretOps) {
        return bej(core, OpControl, CaretOps, true);
    }

    /// <summary>
    /// Zeroes the data address, the int at 4 and the count, giving an empty vector that refers to
    /// no storage.
    /// </summary>
    internal static unsafe garvetia.ViCore.queuekey_t* InitQueueKey(garvetia.ViCore.queuekey_t* key) {
        int* fields = (int*)key;
        fields[0] = 0;
        fields[1] = 0;
        fields[2] = 0;
        return key;
    }

    internal static unsafe void ReleasePhysStrip(garvetia.bn.phys_strip_t* strip) {
        aky((bm*)strip);
    }

    /// <summary>
    /// Resets the core for a new insert. The block at 2788 gets the fields ResetPreInput writes
    /// (ints at +8 and +12, byte at +16), here with pre-input 0, and the block at 2768 gets the
    /// fields InitInsertState writes, with the overstrike flag at +0 and pre-input 0 at +16.
    /// </summary>
    internal static unsafe void BeginInsert(garvetia.ViCore* core, bool overstrike) {
        byte* raw = (byte*)core;
        *(int*)(raw + 1068) = 1;
        *(int*)(raw + 2788 + 12) = 0;
        *(int*)(raw + 2788 + 8) = 0;
        raw[2788 + 16] = 0;
        *(bool*)(raw + 2768) = overstrike;
        raw[2768 + 1] = 0;
        raw[2768 + 2] = 0;
        *(int*)(raw + 2768 + 16) = 0;
        raw[2768 + 4] = 1;
        *(int*)(raw + 4608) = 0;
        raw[4612] = 0;
        raw[2772] = 1;
    }

    /// <summary>
    /// The byte at 4848 acts as a lock: while it is nonzero the int at 4844 keeps its value.
    /// </summary>
    internal static unsafe void ResetUnlessLocked(garvetia.ViCore* core) {
        byte* raw = (byte*)core;
        if (raw[4848] == 0) {
            *(int*)(raw + 4844) = 0;
        }
    }

    internal static unsafe bool IsOverstrike(garvetia.fx* insertState) {
        return *(byte*)insertState != 0;
    }

    /// <summary>
    /// Always returns true, whatever the strip holds.
    /// </summary>
    internal static unsafe bool PhysStripIsValid(garvetia.bn.bo* strip) {
        return true;
    }

    /// <summary>
    /// Stores the pre-input kind at offset 12, where GetPreInput reads it back, and clears the int
    /// at 8 and the byte at 16.
    /// </summary>
    internal static unsafe void ResetPreInput(garvetia.ga* session, garvetia.ViPreInput pre) {
        byte* raw = (byte*)session;
        *(int*)(raw + 12) = (int)pre;
        *(int*)(raw + 8) = 0;
        raw[16] = 0;
    }

    internal static unsafe void ClearInputItems(garvetia.gb* items) {
        *(int*)((byte*)items + 8) = 0;
    }

    /// <summary>
    /// Byte 0 holds the overstrike flag read by IsOverstrike and GetInsertCaretShape; byte 2 is the
    /// flag InsertFlag2 reads and is reset here, while byte 3 is left as it was; byte 4 is set, the
    /// same mark MarkInsertStateValid sets.
    /// </summary>
    internal static unsafe void InitInsertState(garvetia.fx* insertState, bool overstrike, garvetia.ViPreInput pre) {
        byte* raw = (byte*)insertState;
        *(bool*)raw = overstrike;
        raw[1] = 0;
        raw[2] = 0;
        *(int*)(raw + 16) = (int)pre;
        raw[4] = 1;
    }

    internal static unsafe void MarkInsertStateValid(garvetia.fx* insertState) {
        ((byte*)insertState)[4] = 1;
    }

    /// <summary>
    /// Zeroes the position's int, short and byte fields from offset 0 through the short at 36.
    /// </summary>
    internal static unsafe void ClearPosition(garvetia.gd* pos) {
        byte* raw = (byte*)pos;
        *(int*)raw = 0;
        *(int*)(raw + 4) = 0;
        *(int*)(raw + 8) = 0;
        *(short*)(raw + 12) = 0;
        *(int*)(raw + 16) = 0;
        *(short*)(raw + 20) = 0;
        raw[22] = 0;
        raw[23] = 0;
        *(int*)(raw + 24) = 0;
        *(int*)(raw + 28) = 0;
        *(int*)(raw + 32) = 0;
        *(short*)(raw + 36) = 0;
    }

    internal static unsafe void ClearCharVector(garvetia.ge* chars) {
        *(int*)((byte*)chars + 8) = 0;
    }

    /// <summary>
    /// Elements lie 16 bytes apart from the data address at offset 0, so index 3 is read at data +
    /// 48; an index at or past the count at offset 8 gives null.
    /// </summary>
    internal static unsafe GlobalFullPos* FullPosAt(garvetia.gf* positions, uint ix) {
        if (ix < (uint)(*(int*)((byte*)positions + 8))) {
            return (GlobalFullPos*)(*(int*)positions + (int)(ix * 16u));
        }
        return null;
    }

    internal static unsafe uint FullPosCount(garvetia.gf* positions) {
        return (uint)(*(int*)((byte*)positions + 8));
    }

    internal static unsafe garvetia.fz* InitKeyDotnetVector(garvetia.fz* keys) {
        int* fields = (int*)keys;
        fields[0] = 0;
        fields[1] = 0;
        fields[2] = 0;
        return keys;
    }

    /// <summary>
    /// The data address is cleared after being passed to cwt, so the vector no longer refers to
    /// that block.
    /// </summary>
    internal static unsafe void FreeKeyDotnetVector(garvetia.fz* keys) {
        cwt(*(int*)keys);
        *(int*)keys = 0;
    }

    internal static unsafe uint KeyDotnetCount(garvetia.fz* keys) {
        return (uint)(*(int*)((byte*)keys + 8));
    }

    internal static unsafe bool IsKeyQueueEmpty(garvetia.ViCore.keyqueue_t* queue) {
        return *(int*)((byte*)queue + 8) == 0;
    }

    /// <summary>
    /// The buffer holds 2-byte chars and a terminator is written only for sz below 512: sz 10
    /// writes zero at byte offset 20, while sz 512 or more writes nothing.
    /// </summary>
    internal static unsafe void TerminateAt(garvetia.dv* buffer, uint sz) {
        if (sz < 512u) {
            *(short*)((byte*)buffer + sz * 2u) = 0;
        }
    }

    /// <summary>
    /// Parse states are 28 bytes each, so index 2 starts 56 bytes past the data address; an index
    /// at or past the count gives null.
    /// </summary>
    internal static unsafe garvetia.gh* ParseStateAt(garvetia.gg* states, uint ix) {
        if (ix < (uint)(*(int*)((byte*)states + 8))) {
            return (garvetia.gh*)(*(int*)states + (int)(ix * 28u));
        }
        return null;
    }

    internal static unsafe uint ParseStateCount(garvetia.gg* states) {
        return (uint)(*(int*)((byte*)states + 8));
    }

    internal static unsafe uint KeyCount(garvetia.fy* keys) {
        return (uint)(*(int*)((byte*)keys + 8));
    }

    /// <summary>
    /// n is capped at the queue's count first, so asking to remove 10 keys from a queue of 4 passes
    /// 4 to bgu; the queue is handed over as a key vector with start index 0, the same cast
    /// KeyQueueAsVector makes.
    /// </summary>
    internal static unsafe void RemoveLeadingKeys(garvetia.ViCore.keyqueue_t* queue, uint n) {
        uint count = (uint)(*(int*)((byte*)queue + 8));
        if (n > count) {
            n = count;
        }
        bgu((garvetia.fy*)queue, 0u, n);
    }

    /// <summary>
    /// Reads the int at offset 4 of the core and passes it to alg.
    /// </summary>
    internal static unsafe garvetia.Clipboards* GetCountState(garvetia.ViCore* core) {
        return alg(*(int*)((byte*)core + 4));
    }

    internal static unsafe void SetInputFlag96(garvetia.ViMoves* state, bool value) {
        *(bool*)((byte*)state + 96) = value;
    }

    internal static unsafe bool InputFlag13(garvetia.ViMoves* state) {
        return ((byte*)state)[13] != 0;
    }

    internal static unsafe bool InputFlag93(garvetia.ViMoves* state) {
        return ((byte*)state)[93] != 0;
    }

    /// <summary>
    /// Builds a two-int position at offsets 100 and 104 inside the move state from the value at 40:
    /// with the int at 116 nonzero the value goes to 104 and 100 is zero, otherwise it goes to 100
    /// and 104 is zero. Value 7 gives (7, 0) or (0, 7). The returned pointer aims into the state,
    /// so the next call overwrites what an earlier caller received.
    /// </summary>
    internal static unsafe garvetia.gd* BuildInputPosition(garvetia.ViMoves* state) {
        byte* raw = (byte*)state;
        int* result = (int*)(raw + 100);
        if (*(int*)(raw + 116) != 0) {
            *(int*)(raw + 104) = *(int*)(raw + 40);
            *result = 0;
        } else {
            *(int*)(raw + 104) = 0;
            *result = *(int*)(raw + 40);
        }
        return (garvetia.gd*)result;
    }

    internal static unsafe bool InputFlag94(garvetia.ViMoves* state) {
        return ((byte*)state)[94] != 0;
    }

    /// <summary>
    /// True only when byte 95 is set and the action code at 24 equals aed; with byte 95 clear the
    /// code is not compared.
    /// </summary>
    internal static unsafe bool ActionIsFlaggedKind(garvetia.ViMoves* state) {
        byte* raw = (byte*)state;
        return raw[95] != 0 && *(int*)(raw + 24) == aed;
    }

    /// <summary>
    /// Compares the action code at 24 with two constants; the next helper does the same with a
    /// different pair.
    /// </summary>
    internal static unsafe bool ActionIsFirstKindPair(garvetia.ViMoves* state) {
        int action = *(int*)((byte*)state + 24);
        return action == aek || action == aey;
    }

    internal static unsafe bool ActionIsSecondKindPair(garvetia.ViMoves* state) {
        int action = *(int*)((byte*)state + 24);
        return action == aei || action == aez;
    }

    internal static unsafe bool ActionIsSingleKind(garvetia.ViMoves* state) {
        return *(int*)((byte*)state + 24) == aej;
    }

    internal static unsafe bool InsertFlag2(garvetia.fx* insertState) {
        return ((byte*)insertState)[2] != 0;
    }

    internal static unsafe void ClearInsertFlag2(garvetia.fx* insertState) {
        ((byte*)insertState)[2] = 0;
    }

    internal static unsafe bool InsertFlag3(garvetia.fx* insertState) {
        return ((byte*)insertState)[3] != 0;
    }

    internal static unsafe void ClearInsertFlag3(garvetia.fx* insertState) {
        ((byte*)insertState)[3] = 0;
    }

    internal static unsafe garvetia.ViPreInput GetPreInput(garvetia.ga* session) {
        return (garvetia.ViPreInput)(*(int*)((byte*)session + 12));
    }

    /// <summary>
    /// Key entries are 12 bytes apart; this and KeyDotnetAtConst compute the same address and both
    /// return null for an index at or past the count.
    /// </summary>
    internal static unsafe NGBridge.key_dotnet* KeyDotnetAt(garvetia.fz* keys, uint ix) {
        if (ix < (uint)(*(int*)((byte*)keys + 8))) {
            return (NGBridge.key_dotnet*)(*(int*)keys + (int)(ix * 12u));
        }
        return null;
    }

    internal static unsafe NGBridge.key_dotnet* KeyDotnetAtConst(garvetia.fz* keys, uint ix) {
        if (ix < (uint)(*(int*)((byte*)keys + 8))) {
            return (NGBridge.key_dotnet*)(*(int*)keys + (int)(ix * 12u));
        }
        return null;
    }

    /// <summary>
    /// The queue is reinterpreted in place as a key vector, which works because both keep the data
    /// address at 0 and the count at 8.
    /// </summary>
    internal static unsafe garvetia.fy* KeyQueueAsVector(garvetia.ViCore.keyqueue_t* queue) {
        return (garvetia.fy*)queue;
    }

    internal static unsafe garvetia.fy* InitKeyVector(garvetia.fy* keys) {
        int* fields = (int*)keys;
        fields[0] = 0;
        fields[1] = 0;
        fields[2] = 0;
        return keys;
    }

    internal static unsafe void FreeKeyVector(garvetia.fy* keys) {
        cwt(*(int*)keys);
        *(int*)keys = 0;
    }

    /// <summary>
    /// Queue keys are 16 bytes apart, so index 1 is at data + 16; an out-of-range index gives null.
    /// </summary>
    internal static unsafe garvetia.ViCore.queuekey_t* KeyAt(garvetia.fy* keys, uint ix) {
        if (ix < (uint)(*(int*)((byte*)keys + 8))) {
            return (garvetia.ViCore.queuekey_t*)(*(int*)keys + (int)(ix * 16u));
        }
        return null;
    }

    internal static unsafe garvetia.ViCore.queuekey_t* KeyAtConst(garvetia.fy* keys, uint ix) {
        if (ix < (uint)(*(int*)((byte*)keys + 8))) {
            return (garvetia.ViCore.queuekey_t*)(*(int*)keys + (int)(ix * 16u));
        }
        return null;
    }

    internal static unsafe void SetInteractive(VSHub.fv* caretOps, bool interactive) {
        *(bool*)((byte*)caretOps + 24) = interactive;
    }

    /// <summary>
    /// Clearing byte 56 makes the next RefreshCaret remove the incremental-search range instead of
    /// setting it.
    /// </summary>
    internal static unsafe void ClearIncSearch(VSHub.fv* caretOps) {
        ((byte*)caretOps)[56] = 0;
    }

    internal static unsafe bool OpControlQueryA(ed* opControl) {
        return false;
    }

    internal static unsafe garvetia.ViPerViewMemory* GetPerViewMemory(ed* opControl) {
        return bca(*(int*)((byte*)opControl + 4)).GetViPerViewMemory();
    }

    internal static unsafe bool SearchFlag1054(garvetia.search_t* search) {
        return ((byte*)search)[1054] != 0;
    }

    /// <summary>
    /// While byte 93 is set RefreshCaret returns at once, so caret and selection values written to
    /// the block reach the view only at a refresh after the byte is cleared.
    /// </summary>
    internal static unsafe void SetRedrawSuspended(VSHub.fv* caretOps, bool suspended) {
        *(bool*)((byte*)caretOps + 93) = suspended;
    }

    /// <summary>
    /// Passes the state and its byte at 12, as a bool, to bel.
    /// </summary>
    internal static unsafe void ForwardKey(garvetia.ViMoves* state, NGBridge.key_dotnet k) {
        bel(state, ((byte*)state)[12] != 0);
    }

    internal static unsafe garvetia.gk* InitOldChars(garvetia.gk* oldChars) {
        int* fields = (int*)oldChars;
        fields[0] = 0;
        fields[1] = 0;
        return oldChars;
    }

    internal static unsafe garvetia.gm* InitContextM(garvetia.gm* context) {
        byte* raw = (byte*)context;
        *(int*)(raw + 12) = 0;
        *(int*)(raw + 12 + 4) = 0;
        return context;
    }

    internal static unsafe garvetia.gn* InitContextN(garvetia.gn* context) {
        byte* raw = (byte*)context;
        *(int*)(raw + 12) = 0;
        *(int*)(raw + 12 + 4) = 0;
        return context;
    }

    /// <summary>
    /// The target gets a handle of its own to the same object, through CopyHandle.
    /// </summary>
    internal static unsafe VSHub.TenWTV* CopyTenWTV(VSHub.TenWTV* target, VSHub.TenWTV* source) {
        CopyHandle((bm*)target, (bm*)source);
        return target;
    }

    /// <summary>
    /// The end is pos + n, capped at the string length. For example pos 5, n 10 on a 12-char string
    /// gives 12. A very large n that wraps the sum is capped too.
    /// </summary>
    internal static unsafe uint ClampEnd(garvetia.ViString* str, uint pos, uint n) {
        // With pos 10 and n uint.MaxValue the sum wraps to 9, which is below pos, so the length is
        // returned.
        uint end = n + pos;
        uint length = (uint)(*(int*)((byte*)str + 4));
        if (end > length || end < pos) {
            return length;
        }
        return end;
    }

    /// <summary>
    /// Resolves the GCHandle whose address is stored at source, allocates a second handle to the
    /// same object and stores it at target. Each handle keeps the object alive and must be freed on
    /// its own; freeing one leaves the other valid.
    /// </summary>
    internal static unsafe bm* CopyHandle(bm* target, bm* source) {
        GCHandle original = GCHandle.FromIntPtr(new IntPtr(*(int*)source));
        IntPtr copy = GCHandle.ToIntPtr(GCHandle.Alloc(original.Target));
        *(int*)target = (int)copy;
        return target;
    }

    internal static unsafe uint GetLineCount(garvetia.y* state) {
        return bcb((bm*)state).GetNumLines();
    }

    /// <summary>
    /// Stores the index of the last visual line, the visual line count minus one; a view with no
    /// visual lines gives -1.
    /// </summary>
    internal static unsafe VSHub.TenCoreRTV.vlineid_t* GetLastVisualLine(garvetia.y* state, VSHub.TenCoreRTV.vlineid_t* lineId) {
        *(int*)lineId = (int)bcb((bm*)state).GetVisualNumLines() - 1;
        return lineId;
    }

    internal static unsafe bool VposNotEqual(garvetia.y.vpos_t* left, garvetia.y.vpos_t* o) {
        return !VposEqual(left, o);
    }

    /// <summary>
    /// Compares the first fields, and the second only when the first are equal: left (3, 5) against
    /// o (3, 2) is greater, while left (2, 9) against o (3, 0) is not.
    /// </summary>
    internal static unsafe bool PosGreaterThan(garvetia.y.pos_t* left, garvetia.y.pos_t* o) {
        uint otherFirst = *(uint*)o;
        uint leftFirst = *(uint*)left;
        if (otherFirst < leftFirst) {
            return true;
        }
        return otherFirst == leftFirst && ((uint*)o)[1] < ((uint*)left)[1];
    }

    /// <summary>
    /// bkt supplies the slot for the new char; when it returns null nothing is written, the count
    /// stays and OutOfMemory is returned.
    /// </summary>
    internal static unsafe garvetia.ret_t PushChar(garvetia.ge* chars, char* el) {
        char* slot = bkt(chars);
        if (slot != null) {
            *slot = *el;
            *(int*)((byte*)chars + 8) = *(int*)((byte*)chars + 8) + 1;
            return garvetia.ret_t.OK;
        }
        return garvetia.ret_t.OutOfMemory;
    }

    internal static unsafe char* CharAt(garvetia.ge* chars, uint ix) {
        if (ix < (uint)(*(int*)((byte*)chars + 8))) {
            return (char*)(*(int*)chars + (int)(ix * 2u));
        }
        return null;
    }

    internal static unsafe uint CharCount(garvetia.ge* chars) {
        return (uint)(*(int*)((byte*)chars + 8));
    }

    internal static unsafe garvetia.ga.Item* InputItemAt(garvetia.gb* items, uint ix) {
        if (ix < (uint)(*(int*)((byte*)items + 8))) {
            return (garvetia.ga.Item*)(*(int*)items + (int)(ix * 8u));
        }
        return null;
    }

    internal static unsafe uint InputItemCount(garvetia.gb* items) {
        return (uint)(*(int*)((byte*)items + 8));
    }

    /// <summary>
    /// Returns the tab size when the view inserts tabs, and 1 otherwise.
    /// </summary>
    internal static unsafe uint GetIndentUnit(VSHub.fv* caretOps) {
        bm* view = (bm*)((byte*)caretOps + 4);
        if (bcb(view).GetInsertTabs()) {
            return bcb(view).GetTabSize();
        }
        return 1u;
    }

    internal static unsafe void IgnoreCaretEvent(VSHub.fv* caretOps) {
    }

    /// <summary>
    /// Acts only while byte 25 is set: it moves that mark to byte 26, which makes RefreshCaret
    /// return early, and records the overstrike flag at 27. A second call does nothing, as byte 25
    /// is then clear.
    /// </summary>
    internal static unsafe void LockCaretForInput(VSHub.fv* caretOps, bool overstrike) {
        byte* raw = (byte*)caretOps;
        if (raw[25] == 0) {
            return;
        }
        raw[26] = 1;
        raw[25] = 0;
        *(bool*)(raw + 27) = overstrike;
        // When the int at 20 is nonzero, the visual caret at 28/32 is converted to a physical
        // position and passed with it to cpo, with hint None.
        int listener = *(int*)(raw + 20);
        if (listener != 0) {
            VSHub.VI_TPos visual = default(VSHub.VI_TPos);
            visual.line = (uint)(*(int*)(raw + 28));
            visual.col = (uint)(*(int*)(raw + 32));
            VSHub.VI_TPos physical = bcb((bm*)(raw + 4)).CalcEquivalentPhysicalPosition(visual);
            cpo(listener, VSHub.VSSense.hint_t.None, physical);
        }
    }

    internal static unsafe bool HasPhysicalCaretOverride(VSHub.fv* caretOps) {
        return ((byte*)caretOps)[92] != 0;
    }

    internal static unsafe bool OpControlQueryB(ed* opControl) {
        return false;
    }

    /// <summary>
    /// Marks the position by setting its second field to -1; the first field is left as it was.
    /// </summary>
    internal static unsafe void InvalidatePos(ed* opControl, garvetia.y.pos_t* ppos) {
        *(int*)((byte*)ppos + 4) = -1;
    }

    internal static unsafe bool ControllerFlag76(garvetia.gl* controller) {
        return ((byte*)controller)[76] != 0;
    }

    /// <summary>
    /// Stores the three pointers as 32-bit ints at offsets 0, 4 and 8.
    /// </summary>
    internal static unsafe garvetia.go* InitOpContext(garvetia.go* context, TenCoreControl* CoreControl, ed* OpControl, garvetia.gc* pMemory) {
        int* fields = (int*)context;
        fields[0] = (int)CoreControl;
        fields[1] = (int)OpControl;
        fields[2] = (int)pMemory;
        return context;
    }

    /// <summary>
    /// Stores the six pointers at offsets 0 through 20 and clears the flag bytes at 24 and 44 and
    /// the ints at 28 and 40.
    /// </summary>
    internal static unsafe garvetia.gp* InitActionContext(garvetia.gp* context, garvetia.ViCore* Core, TenCoreControl* CoreControl, ed* OpControl, garvetia.gc* pMemory, garvetia.ga* pInputSession, garvetia.ViCore.keyqueue_t* pkq) {
        byte* raw = (byte*)context;
        *(int*)raw = (int)Core;
        *(int*)(raw + 4) = (int)CoreControl;
        *(int*)(raw + 8) = (int)OpControl;
        *(int*)(raw + 12) = (int)pMemory;
        *(int*)(raw + 16) = (int)pInputSession;
        *(int*)(raw + 20) = (int)pkq;
        raw[24] = 0;
        *(int*)(raw + 28) = 0;
        *(int*)(raw + 40) = 0;
        raw[44] = 0;
        return context;
    }

    /// <summary>
    /// This and GetRangeType read the same int at offset 72.
    /// </summary>
    internal static unsafe garvetia.TextRangeType GetPendingRangeType(garvetia.gp* context) {
        return (garvetia.TextRangeType)(*(int*)((byte*)context + 72));
    }

    internal static unsafe bool ActionFlag24(garvetia.gp* context) {
        return ((byte*)context)[24] != 0;
    }

    internal static unsafe garvetia.ViMode GetActionMode(garvetia.gp* context) {
        return (garvetia.ViMode)(*(int*)((byte*)context + 28));
    }

    internal static unsafe bool ActionFlag32(garvetia.gp* context) {
        return ((byte*)context)[32] != 0;
    }

    internal static unsafe garvetia.ViPreInput GetActionPreInput(garvetia.gp* context) {
        return (garvetia.ViPreInput)(*(int*)((byte*)context + 36));
    }

    internal static unsafe uint ActionValue40(garvetia.gp* context) {
        return (uint)(*(int*)((byte*)context + 40));
    }

    internal static unsafe bool ActionFlag44(garvetia.gp* context) {
        return ((byte*)context)[44] != 0;
    }

    internal static unsafe garvetia.TextRangeType GetRangeType(garvetia.gp* context) {
        return (garvetia.TextRangeType)(*(int*)((byte*)context + 72));
    }

    internal static unsafe char* GetChars(garvetia.az* str) {
        return (char*)(*(int*)str);
    }

    internal static unsafe bool VposEqual(garvetia.y.vpos_t* left, garvetia.y.vpos_t* o) {
        return *(int*)left == *(int*)o && ((int*)left)[1] == ((int*)o)[1];
    }

    /// <summary>
    /// Converts the visual caret at 28/32 to the nearest physical position, rather than the
    /// equivalent one RefreshCaret uses, and stores it in the view as local mark 46.
    /// </summary>
    internal static unsafe void SetLastChangeMark(VSHub.fv* caretOps) {
        byte* raw = (byte*)caretOps;
        VSHub.VI_TPos visual = default(VSHub.VI_TPos);
        visual.line = (uint)(*(int*)(raw + 28));
        visual.col = (uint)(*(int*)(raw + 32));
        bm* view = (bm*)(raw + 4);
        VSHub.VI_TPos physical = bcb(view).CalcNearestPhysicalPosition(visual);
        bcb(view).SetLocalMark(46, physical);
    }

    /// <summary>
    /// Line sources, stores and readers share one layout: a pointer at 0, a flag byte at 4 and two
    /// ints at 12 and 16, each cleared by the init routines.
    /// </summary>
    internal static unsafe garvetia.gq* InitLineSource(garvetia.gq* source) {
        byte* raw = (byte*)source;
        *(int*)(raw + 12) = 0;
        *(int*)(raw + 12 + 4) = 0;
        *(int*)raw = 0;
        raw[4] = 0;
        return source;
    }

    internal static unsafe uint LineSourceStart(garvetia.gq* source) {
        return 0u;
    }

    /// <summary>
    /// Byte 4 is cleared only when byte 24 is set, and byte 24 is cleared in every case;
    /// EndLineAccess does the same.
    /// </summary>
    internal static unsafe void ReleaseLineAccess(garvetia.gq.lineaccess_t* access) {
        byte* raw = (byte*)access;
        if (raw[24] != 0) {
            raw[4] = 0;
        }
        raw[24] = 0;
    }

    /// <summary>
    /// Only the pointer at 0 is copied; the ints at 12 and 16 and the flag at 4 are reset in the
    /// target rather than taken from source.
    /// </summary>
    internal static unsafe garvetia.gs* CopyLineStore(garvetia.gs* target, garvetia.gs* source) {
        byte* raw = (byte*)target;
        *(int*)(raw + 12) = 0;
        *(int*)(raw + 12 + 4) = 0;
        *(int*)raw = *(int*)source;
        raw[4] = 0;
        return target;
    }

    internal static unsafe garvetia.gq* CopyLineSource(garvetia.gq* target, garvetia.gq* source) {
        byte* raw = (byte*)target;
        *(int*)(raw + 12) = 0;
        *(int*)(raw + 12 + 4) = 0;
        *(int*)raw = *(int*)source;
        raw[4] = 0;
        return target;
    }

    /// <summary>
    /// Maps a register character to a slot: '*' is 0, '0' to '9' are 1 to 10, 'a' to 'z' are 11 to
    /// 36, and 'A' to 'Z' reuse 11 to 36 with append set, so 'B' gives 12 just as 'b' does. A zero
    /// char and any other char fall back to a default chosen by byte 1336: zero gives slot 1, as
    /// '0' does, and nonzero gives 0, as '*' does.
    /// </summary>
    internal static unsafe uint GetRegisterIndex(garvetia.Clipboards* counts, sbyte c, bool* pbAppend) {
        byte* raw = (byte*)counts;
        // pbAppend may be null; when given, it ends up false unless an uppercase letter is passed.
        if (pbAppend != null) {
            *pbAppend = false;
        }
        if (c == 0) {
            c = raw[1336] == 0 ? (sbyte)'0' : (sbyte)'*';
        }
        if (c == '*') {
            return 0u;
        }
        if (c >= '0' && c <= '9') {
            return (uint)(c - 47);
        }
        if (c >= 'a' && c <= 'z') {
            return (uint)(c - 86);
        }
        if (c >= 'A' && c <= 'Z') {
            if (pbAppend != null) {
                *pbAppend = true;
            }
            return (uint)(c - 54);
        }
        return raw[1336] == 0 ? 1u : 0u;
    }

    internal static unsafe garvetia.gs* InitLineStore(garvetia.gs* store) {
        byte* raw = (byte*)store;
        *(int*)(raw + 12) = 0;
        *(int*)(raw + 12 + 4) = 0;
        *(int*)raw = 0;
        raw[4] = 0;
        return store;
    }

    internal static unsafe uint LineStoreStart(garvetia.gs* store) {
        return 0u;
    }

    internal static unsafe garvetia.gr* InitLineReader(garvetia.gr* reader, garvetia.gt* pls) {
        byte* raw = (byte*)reader;
        *(int*)(raw + 12) = 0;
        *(int*)(raw + 12 + 4) = 0;
        *(int*)raw = (int)pls;
        raw[4] = 0;
        return reader;
    }

    internal static unsafe garvetia.gr* CopyLineReader(garvetia.gr* reader, garvetia.gr* o) {
        byte* raw = (byte*)reader;
        *(int*)(raw + 12) = 0;
        *(int*)(raw + 12 + 4) = 0;
        *(int*)raw = *(int*)o;
        raw[4] = 0;
        return reader;
    }

    internal static unsafe void EndLineAccess(garvetia.gq.lineaccess_t* access) {
        byte* raw = (byte*)access;
        if (raw[24] != 0) {
            raw[4] = 0;
        }
        raw[24] = 0;
    }

    internal static unsafe void SeekLineStore(garvetia.gs* store, uint line) {
        ((byte*)store)[4] = 0;
    }

    internal static unsafe garvetia.gr* InitLineReader(garvetia.gr* reader) {
        byte* raw = (byte*)reader;
        *(int*)(raw + 12) = 0;
        *(int*)(raw + 12 + 4) = 0;
        *(int*)raw = 0;
        raw[4] = 0;
        return reader;
    }

    internal static unsafe void SeekLineReader(garvetia.gr* reader, uint line) {
        ((byte*)reader)[4] = 0;
    }

    /// <summary>
    /// Makes result a view into str without copying: its data address is pos chars (2 bytes each)
    /// past str's, and its length is adv. An adv of uint.MaxValue means the rest of the string, so
    /// length 12 and pos 5 gives 7.
    /// </summary>
    internal static unsafe garvetia.ViString* Slice(garvetia.ViString* str, garvetia.ViString* result, uint pos, uint adv) {
        if (adv == uint.MaxValue) {
            adv = (uint)(*(int*)((byte*)str + 4)) - pos;
        }
        *(int*)result = (int)pos * 2 + *(int*)str;
        *(int*)((byte*)result + 4) = (int)adv;
        return result;
    }

    /// <summary>
    /// The table's size is read from offset 16, not from offset 8 as in the vectors.
    /// </summary>
    internal static unsafe uint LineTableSize(garvetia.gt* table) {
        return (uint)(*(int*)((byte*)table + 16));
    }

    /// <summary>
    /// Lines are 8 bytes apart; an index at or past the count gives null.
    /// </summary>
    internal static unsafe garvetia.gt.line_t* LineAt(garvetia.gu* lines, uint ix) {
        if (ix < (uint)(*(int*)((byte*)lines + 8))) {
            return (garvetia.gt.line_t*)(*(int*)lines + (int)(ix * 8u));
        }
        return null;
    }

    internal static unsafe uint LineCount(garvetia.gu* lines) {
        return (uint)(*(int*)((byte*)lines + 8));
    }

    /// <summary>
    /// Whitespace and the NUL char count as Blank; '_', letters and digits count as Word; anything
    /// else is Punct.
    /// </summary>
    internal static unsafe garvetia.genchartype_t GetCharType(garvetia.wide_char_t* ch) {
        if (iswspace(*(ushort*)ch) != 0) {
            return garvetia.genchartype_t.Blank;
        }
        ushort value = *(ushort*)ch;
        if (value == 0) {
            return garvetia.genchartype_t.Blank;
        }
        if (value == '_' || iswalpha(value) != 0 || iswdigit(*(ushort*)ch) != 0) {
            return garvetia.genchartype_t.Word;
        }
        return garvetia.genchartype_t.Punct;
    }
}
