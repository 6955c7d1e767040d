/*
 * Pointer-level helpers for native containers laid out in unmanaged memory: tree nodes with left,
 * parent and right links at +0, +4 and +8 and a payload from +12, 28-byte text spans, 36-byte
 * navigator slots that pair a span with a GCHandle to an XPathNavigator, and reference-counted
 * string blocks. Tree teardown recurses into right children, loops down left links, and frees each
 * node after its payload is released. In-place builders construct inside a try/finally that calls
 * NoOp when construction throws. Interface readers throw a COM error on a zero pointer, a group of
 * wrappers forward flags from ToolConfig, and CreateNavigatorFromXml parses an XML fragment into a
 * navigator placed on its first node.
 */
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.XPath;

internal partial class Module1
{
	/// <summary>
	/// Only the slot pointer is passed to FreeMemory; buffer and count are not read.
	/// </summary>
	internal static unsafe void FreeNodeBuffer(NativeArrayRef* buffer, NavigatorSlot* slot, uint count)
	{
		FreeMemory(slot);
	}

	/// <summary>
	/// The cell is cleared through its handle view, and the same pointer is returned so the call
	/// can be chained.
	/// </summary>
	internal static unsafe IntCell* ZeroIntCell(IntCell* cell)
	{
		ClearIntHandle((IntHandle*)cell);
		return cell;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IntCellEquals(IntCell* left, IntCell* right)
	{
		// Two cells are equal when their first 32-bit words match, meaning they hold the same
		// stored address.
		return *(int*)left == *(int*)right;
	}

	internal static unsafe NodeEntry* ReadIntHandle(IntHandle* handle)
	{
		// The handle's first word is used as a 32-bit address; every offset in this file likewise
		// assumes 4-byte pointers.
		return (NodeEntry*)(*(int*)handle);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IntCellBEquals(IntCellB* left, IntCellB* right)
	{
		return *(int*)left == *(int*)right;
	}

	internal static unsafe EntryRef* ReadIntHandleB(IntHandleB* handle)
	{
		return (EntryRef*)(*(int*)handle);
	}

	/// <summary>
	/// A NodeEntry keeps its nil flag at +29, right after the color byte at +28, so its payload
	/// from +12 spans 16 bytes.
	/// </summary>
	internal static unsafe sbyte* NodeIsNil(NodeEntry* node)
	{
		return (sbyte*)((byte*)node + 29);
	}

	/// <summary>
	/// The left link is the node's first word, so the node pointer itself is reinterpreted.
	/// </summary>
	internal static unsafe NodeEntry** NodeLeft(NodeEntry* node)
	{
		return (NodeEntry**)node;
	}

	internal static unsafe NodeEntry** NodeParent(NodeEntry* node)
	{
		return (NodeEntry**)((byte*)node + 4);
	}

	internal static unsafe NodeEntry** NodeRight(NodeEntry* node)
	{
		return (NodeEntry**)((byte*)node + 8);
	}

	/// <summary>
	/// The payload starts right after the three 4-byte links.
	/// </summary>
	internal static unsafe SlotRef* NodeValue(NodeEntry* node)
	{
		return (SlotRef*)((byte*)node + 12);
	}

	internal static unsafe void FreeTreeNode(TreeNodeBuffer* buffer, NodeEntry* node, uint count)
	{
		FreeMemory(node);
	}

	internal static unsafe ItemHolder* NodeValue(EntryRef* node)
	{
		return (ItemHolder*)((byte*)node + 12);
	}

	internal static unsafe void FreeListNode(ListNodeBuffer* buffer, EntryRef* node, uint count)
	{
		FreeMemory(node);
	}

	internal static unsafe sbyte* NodeColor(NodeEntry* node)
	{
		return (sbyte*)((byte*)node + 28);
	}

	/// <summary>
	/// Reads the node address stored at +4 of the map, then returns the address of that node's +4
	/// word, its parent-link position, which acts as the root pointer.
	/// </summary>
	internal static unsafe EntryRef** ListHeadRoot(SlotMap* map)
	{
		return (EntryRef**)(*(int*)((byte*)map + 4) + 4);
	}

	/// <summary>
	/// An EntryRef payload runs from +12 to +68, so its color and nil bytes sit at +68 and +69.
	/// </summary>
	internal static unsafe sbyte* NodeColor(EntryRef* node)
	{
		return (sbyte*)((byte*)node + 68);
	}

	internal static unsafe sbyte* NodeIsNil(EntryRef* node)
	{
		return (sbyte*)((byte*)node + 69);
	}

	internal static unsafe EntryRef** NodeLeft(EntryRef* node)
	{
		return (EntryRef**)node;
	}

	internal static unsafe EntryRef** NodeParent(EntryRef* node)
	{
		return (EntryRef**)((byte*)node + 4);
	}

	internal static unsafe EntryRef** NodeRight(EntryRef* node)
	{
		return (EntryRef**)((byte*)node + 8);
	}

	/// <summary>
	/// Frees a whole subtree. Recursion handles each right child while the loop walks down the left
	/// spine, so recursion depth grows only with right links. A nil node on entry frees nothing.
	/// The left link is read into current before the node is freed, because the node's memory is
	/// gone after FreeMemory.
	/// </summary>
	internal static unsafe void DestroyListSubtree(SlotMap* map, EntryRef* node)
	{
		EntryRef* current = node;
		if (*NodeIsNil(node) == 0)
		{
			do
			{
				DestroyListSubtree(map, *NodeRight(current));
				current = *NodeLeft(current);
				// The payload is released first, while the node memory that holds it is still
				// allocated.
				ReleaseBufferOwner((BufferOwner*)NodeValue(node));
				FreeMemory(node);
				node = current;
			}
			while (*NodeIsNil(current) == 0);
		}
	}

	internal static unsafe IntCellB* ZeroIntCellB(IntCellB* cell)
	{
		ClearIntHandleB((IntHandleB*)cell);
		return cell;
	}

	/// <summary>
	/// Copies the 28-byte spans in [first, last) one by one into destination and returns the
	/// address just past the last one written; an empty range returns destination unchanged.
	/// </summary>
	internal static unsafe AnsiString* CopySpanRange(AnsiString* first, AnsiString* last, AnsiString* destination)
	{
		AnsiString* target = destination;
		for (AnsiString* source = first; source != last; source = (AnsiString*)((byte*)source + 28))
		{
			// Offset 0 with count uint.MaxValue makes AssignRange copy the whole source text.
			AssignRange(target, source, 0u, uint.MaxValue);
			target = (AnsiString*)((byte*)target + 28);
		}
		return target;
	}

	internal static unsafe AnsiString* CopySpanWithOwner(NativeSizedRef* owner, AnsiString* first, AnsiString* last, AnsiString* destination)
	{
		Allocator allocator = default(Allocator);
		// The owner keeps its allocator at +12.
		return UninitializedCopyStrings(first, last, destination, (SlotAllocator*)((byte*)owner + 12), 0, allocator);
	}

	internal static unsafe void InitSpanRange(SlotAllocator* allocator, AnsiString* target, AnsiString* source)
	{
		// Builds a span in place. The three stores put target into the empty inline state
		// (capacity 15, size 0, terminator byte) before AssignRange copies into it. A null target
		// is skipped but still counts as constructed.
		bool constructed = false;
		try
		{
			if (target != null)
			{
				*(int*)((byte*)target + 20) = 15;
				*(int*)((byte*)target + 16) = 0;
				*(sbyte*)target = 0;
				AssignRange(target, source, 0u, uint.MaxValue);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				// Runs only when construction threw; the exception keeps propagating after the
				// finally.
				NoOp(target, target);
			}
		}
	}

	internal static unsafe NavigatorSlot* CopyNavigatorSlots(NavigatorSlot* first, NavigatorSlot* last, NavigatorSlot* destination)
	{
		Allocator allocator = default(Allocator);
		return MoveNavigatorSlotsBackward(first, last, destination, allocator);
	}

	internal static unsafe NavigatorSlot* CopyNavigatorSlotsFromHolder(ItemVector* vector, NavigatorSlot* first, NavigatorSlot* last, NavigatorSlot* destination)
	{
		Allocator allocator = default(Allocator);
		// The vector keeps the slot buffer's allocator at +12.
		return UninitializedCopySlots(first, last, destination, (NativeArrayRef*)((byte*)vector + 12), allocator);
	}

	internal static unsafe void InitNavigatorSlots(NativeArrayRef* buffer, NavigatorSlot* slot, NavigatorSlot* source)
	{
		bool constructed = false;
		try
		{
			if (slot != null)
			{
				ConstructNavigatorSlot(slot, source);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				NoOp(slot, slot);
			}
		}
	}

	internal static unsafe void SetSpanSlot(SlotSetter* setter, SpanArg first, SpanArg last, SpanArg value)
	{
		// The tag passed on is a default SpanTag converted to ByteSpan.
		SpanTag sourceTag = default(SpanTag);
		ByteSpan tag = sourceTag;
		SetSpanSlotTagged(setter, first, last, value, tag);
	}

	internal static unsafe SlotRef* SlotRefSelf(SlotRef* slot)
	{
		return slot;
	}

	internal static unsafe void ReleaseNodeSlot(NativeHashRef* owner, SlotRef* slot)
	{
		DestroySlot(slot);
	}

	internal static unsafe KeyRef* SlotAsCell(SlotRef* slot)
	{
		return (KeyRef*)slot;
	}

	internal static unsafe AnsiString* BlockAsSpan(ItemHolder* holder)
	{
		return (AnsiString*)holder;
	}

	internal static unsafe NavigatorSlot* CopyNavigatorSlotsWithOffset(ItemVector* vector, NavigatorSlot* first, NavigatorSlot* last, NavigatorSlot* destination)
	{
		Allocator allocator = default(Allocator);
		return UninitializedCopySlots(first, last, destination, (NativeArrayRef*)((byte*)vector + 12), allocator);
	}

	/// <summary>
	/// Copies a reference to a string block. Both cells then share the block, so its count at +8
	/// rises by one; a zero cell is copied without touching any count.
	/// </summary>
	internal static unsafe void InitCellArray(NativeStringRef* owner, KeyRef* target, KeyRef* source)
	{
		bool constructed = false;
		try
		{
			if (target != null)
			{
				int block = *(int*)source;
				*(int*)target = block;
				if (block != 0)
				{
					IncrementRefCount((int*)(block + 8));
				}
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				NoOp(target, target);
			}
		}
	}

	internal static unsafe ItemHolder* BlockRefSelf(ItemHolder* holder)
	{
		return holder;
	}

	internal static unsafe void FreeBlock(NativeWindowRef* owner, ItemHolder* holder)
	{
		ReleaseBufferOwner((BufferOwner*)holder);
	}

	internal static unsafe IntCell* ResetIntCell(IntCell* cell)
	{
		ClearIntHandle((IntHandle*)cell);
		return cell;
	}

	internal static unsafe IntCellB* ResetIntCellB(IntCellB* cell)
	{
		ClearIntHandleB((IntHandleB*)cell);
		return cell;
	}

	/// <summary>
	/// Walks the source front to back in 36-byte steps, moving each slot onto the matching
	/// destination slot, and returns the address just past the last slot written.
	/// </summary>
	internal static unsafe NavigatorSlot* MoveNavigatorSlotsBackward(NavigatorSlot* first, NavigatorSlot* last, NavigatorSlot* destination, Allocator allocator)
	{
		for (NavigatorSlot* source = first; source != last; source = (NavigatorSlot*)((byte*)source + 36))
		{
			MoveNavigatorSlot(destination, source);
			destination = (NavigatorSlot*)((byte*)destination + 36);
		}
		return destination;
	}

	/// <summary>
	/// Performs the same front-to-back walk as MoveNavigatorSlotsBackward.
	/// </summary>
	internal static unsafe NavigatorSlot* MoveNavigatorSlotsForward(NavigatorSlot* first, NavigatorSlot* last, NavigatorSlot* destination, Allocator allocator)
	{
		for (NavigatorSlot* source = first; source != last; source = (NavigatorSlot*)((byte*)source + 36))
		{
			MoveNavigatorSlot(destination, source);
			destination = (NavigatorSlot*)((byte*)destination + 36);
		}
		return destination;
	}

	/// <summary>
	/// Copies one slot into an existing one. The span at +0 is assigned. The navigator held by
	/// source's GCHandle at +28 is stored into target's own handle, so each slot keeps its handle
	/// and both refer to the same navigator. The bytes at +32 and +33 are then copied. Target's +28
	/// word must already hold a live handle.
	/// </summary>
	internal static unsafe NavigatorSlot* MoveNavigatorSlot(NavigatorSlot* target, NavigatorSlot* source)
	{
		AssignRange((AnsiString*)target, (AnsiString*)source, 0u, uint.MaxValue);
		GCHandle sourceHandle = (GCHandle)new System.IntPtr(*(int*)((byte*)source + 28));
		XPathNavigator navigator = (XPathNavigator)sourceHandle.Target;
		GCHandle targetHandle = (GCHandle)new System.IntPtr(*(int*)((byte*)target + 28));
		targetHandle.Target = navigator;
		*((byte*)target + 32) = *((byte*)source + 32);
		*((byte*)target + 33) = *((byte*)source + 33);
		return target;
	}

	internal static unsafe void InitNodeSlot(NativeHashRef* owner, SlotRef* target, SlotRef* source)
	{
		bool constructed = false;
		try
		{
			if (target != null)
			{
				// The second part of the pair starts at +4 of source.
				ConstructSlotPair((SlotPair*)target, (KeyRef*)source, (SlotSetter*)((byte*)source + 4));
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				NoOp(target, target);
			}
		}
	}

	internal static unsafe void InitBlock(NativeWindowRef* owner, ItemHolder* target, ItemHolder* source)
	{
		bool constructed = false;
		try
		{
			if (target != null)
			{
				// Source holds two spans back to back, at +0 and +28.
				ConstructBufferOwner((BufferOwner*)target, (AnsiString*)source, (AnsiString*)((byte*)source + 28));
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				NoOp(target, target);
			}
		}
	}

	internal static unsafe void InitNavigatorSlotsChecked(NativeArrayRef* buffer, NavigatorSlot* slot, NavigatorSlot* source)
	{
		bool constructed = false;
		try
		{
			if (slot != null)
			{
				ConstructNavigatorSlot(slot, source);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				NoOp(slot, slot);
			}
		}
	}

	/// <summary>
	/// Rotates [first, last) so the slot at middle comes first, using whole-slot swaps along
	/// cycles. shift and total count 36-byte slots, and the first loop leaves their gcd in divisor,
	/// one cycle per residue. Example: total 6, shift 2, gcd 2. The cycle from index 2 swaps 2↔4,
	/// then 4↔0; the cycle from index 1 swaps 1↔3, then 3↔5, giving a2 a3 a4 a5 a0 a1. When shift
	/// is 0 or equals total, divisor ends equal to total and nothing moves.
	/// </summary>
	internal static unsafe void RotateNavigatorSlots(NavigatorSlot* first, NavigatorSlot* middle, NavigatorSlot* last, int* distance, NavigatorSlot* unused)
	{
		int shift = (int)(((byte*)middle - (byte*)first) / 36);
		int total = (int)(((byte*)last - (byte*)first) / 36);
		int divisor = total;
		int remainder = shift;
		if (shift != 0)
		{
			int next;
			do
			{
				next = divisor % remainder;
				divisor = remainder;
				remainder = next;
			}
			while (next != 0);
		}
		if (divisor < total && 0 < divisor)
		{
			int shiftBytes = shift * 36;
			NavigatorSlot* start = (NavigatorSlot*)((byte*)first + divisor * 36);
			do
			{
				NavigatorSlot* hole = start;
				NavigatorSlot* next;
				// A step of shift slots that lands exactly on last wraps to first.
				if ((byte*)start + shiftBytes == (byte*)last)
				{
					next = first;
				}
				else
				{
					next = (NavigatorSlot*)((byte*)start + shiftBytes);
				}
				do
				{
					SwapNavigatorSlots(hole, next);
					hole = next;
					// tail counts the slots from next to last. When next plus shift would reach or
					// pass last, the step wraps to index shift minus tail, counted from first.
					int tail = (int)(((byte*)last - (byte*)next) / 36);
					if (shift < tail)
					{
						next = (NavigatorSlot*)((byte*)next + shiftBytes);
					}
					else
					{
						next = (NavigatorSlot*)((byte*)first + (shift - tail) * 36);
					}
				}
				while (next != start);
				// Cycle starts run from index gcd down to 1, which covers every residue class
				// including the one holding index 0.
				divisor--;
				start = (NavigatorSlot*)((byte*)start - 36);
			}
			while (divisor > 0);
		}
	}

	/// <summary>
	/// Returns the stored interface pointer and throws a COM error with a fixed failure HRESULT
	/// when it is zero; the other ReadNonNull helpers behave the same way.
	/// </summary>
	internal static unsafe InterfaceA* ReadNonNullJ7(InterfacePtrA* holder)
	{
		uint pointer = (uint)(*(int*)holder);
		if (pointer == 0u)
		{
			ThrowComError(-2147467261);
		}
		return (InterfaceA*)pointer;
	}

	internal static unsafe InterfaceB* ReadNonNullPc(InterfacePtrB* holder)
	{
		uint pointer = (uint)(*(int*)holder);
		if (pointer == 0u)
		{
			ThrowComError(-2147467261);
		}
		return (InterfaceB*)pointer;
	}

	internal static unsafe InterfaceC* ReadNonNullH5(InterfacePtrC* holder)
	{
		uint pointer = (uint)(*(int*)holder);
		if (pointer == 0u)
		{
			ThrowComError(-2147467261);
		}
		return (InterfaceC*)pointer;
	}

	internal static unsafe IntResult* SetIntResult(IntResult* result, IntSource* source)
	{
		*(int*)result = 0;
		// The result is zeroed before QueryIntResult fills it, and a negative HRESULT is turned
		// into an exception by ThrowIfFailed.
		int hr = QueryIntResult(result, source);
		if (hr < 0)
		{
			ThrowIfFailed(hr);
		}
		return result;
	}

	internal static unsafe IntZeroer* ZeroIntValue(IntZeroer* value)
	{
		*(int*)value = 0;
		return value;
	}

	internal static unsafe void FreeTreeNodeRef(TreeNodeRef* node)
	{
		DestroyTreeMap((TreeMap*)node);
	}

	internal static unsafe void FreePairNodeRef(PairNodeRef* node)
	{
		DestroyPairList((PairList*)node);
	}

	internal static unsafe OfTarget* ReadJrPtr(OfHandle* handle)
	{
		return (OfTarget*)(*(int*)handle);
	}

	/// <summary>
	/// Copies the word at +4 of the map, the same node address that TreeItemRoot starts from.
	/// </summary>
	internal static unsafe IntSlot* CopyIntValue(TreeMap* map, IntSlot* target)
	{
		*(int*)target = *(int*)((byte*)map + 4);
		return target;
	}

	internal static unsafe void FreeGiChild(ChildHolder* holder)
	{
		FreeMemory((void*)(*(int*)((byte*)holder + 4)));
	}

	internal static unsafe AnsiString* NodeKey(TreeItem* node)
	{
		return (AnsiString*)((byte*)node + 12);
	}

	internal static unsafe TreeItemIterator* ZeroTreeItemIterator(TreeItemIterator* iterator)
	{
		ClearTreeItemHandle((TreeItemHandle*)iterator);
		return iterator;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool TreeItemIteratorEquals(TreeItemIterator* left, TreeItemIterator* right)
	{
		return *(int*)left == *(int*)right;
	}

	internal static unsafe TreeItem* ReadTreeItemPtr(TreeItemHandle* handle)
	{
		return (TreeItem*)(*(int*)handle);
	}

	internal static unsafe TreeItem** NodeLeft(TreeItem* node)
	{
		return (TreeItem**)node;
	}

	internal static unsafe TreeItemRef* NodeValue(TreeItem* node)
	{
		return (TreeItemRef*)((byte*)node + 12);
	}

	internal static unsafe void FreeTreeItem(TreeBuffer* buffer, TreeItem* node, uint count)
	{
		FreeMemory(node);
	}

	internal static unsafe TreeItem** TreeItemRoot(TreeMap* map)
	{
		// Returns the parent-link word of the node whose address sits at +4 of the map, as
		// ListHeadRoot does for its map.
		return (TreeItem**)(*(int*)((byte*)map + 4) + 4);
	}

	internal static unsafe sbyte* NodeColor(TreeItem* node)
	{
		// A TreeItem payload spans +12 to +96, so its color and nil bytes come at +96 and +97.
		return (sbyte*)((byte*)node + 96);
	}

	internal static unsafe sbyte* NodeIsNil(TreeItem* node)
	{
		return (sbyte*)((byte*)node + 97);
	}

	internal static unsafe TreeItem** NodeParent(TreeItem* node)
	{
		return (TreeItem**)((byte*)node + 4);
	}

	internal static unsafe TreeItem** NodeRight(TreeItem* node)
	{
		return (TreeItem**)((byte*)node + 8);
	}

	internal static unsafe AnsiString* TreeItemRefAsSpan(TreeItemRef* item)
	{
		return (AnsiString*)item;
	}

	internal static unsafe TreeItemRef* TreeItemRefSelf(TreeItemRef* item)
	{
		return item;
	}

	internal static unsafe void FreeTreeItemRef(NativeMarkRef* owner, TreeItemRef* item)
	{
		DestroyTreeItemRef(item);
	}

	internal static unsafe TreeItemIterator* ResetTreeItemIterator(TreeItemIterator* iterator)
	{
		ClearTreeItemHandle((TreeItemHandle*)iterator);
		return iterator;
	}

	internal static unsafe void InitTreeItemRef(NativeMarkRef* owner, TreeItemRef* target, TreeItemRef* source)
	{
		bool constructed = false;
		try
		{
			if (target != null)
			{
				ConstructTreeItemRef(target, source);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				NoOp(target, target);
			}
		}
	}

	internal static unsafe void ClearPairHost(PairHost* host)
	{
		ClearPairTable((PairTable*)host);
	}

	internal static unsafe CookieHandle* SetIntIfZero(CookieHandle* cookie, int value)
	{
		*(int*)cookie = 0;
		if (value != 0)
		{
			ThrowComError(-2147467261);
		}
		return cookie;
	}

	internal static unsafe void ClearHandleTable(HandleTable* table)
	{
		// When a buffer exists, OrphanEntries runs first, while the cells are still valid. Every
		// cell between the pointers at +0 and +4 is then released with the allocator at +12, and
		// the buffer is freed. All three words at +0, +4 and +8 are zeroed in every case.
		if (*(int*)table != 0)
		{
			OrphanEntries((NativeEntry*)table);
			Allocator allocator = default(Allocator);
			ClearCellArrayRange((KeyRef*)(*(int*)table), (KeyRef*)(*(int*)((byte*)table + 4)), (NativeStringRef*)((byte*)table + 12), allocator);
			FreeMemory((void*)(*(int*)table));
		}
		*(int*)table = 0;
		*(int*)((byte*)table + 4) = 0;
		*(int*)((byte*)table + 8) = 0;
	}

	internal static unsafe void FreeNavigatorOwner(NavigatorOwner* owner)
	{
		ReleaseOwnerBase((OwnerBase*)owner);
	}

	internal static unsafe void FreeHandleHolder(HandleHolder2* holder)
	{
		FreeMemory((void*)(*(int*)((byte*)holder + 4)));
	}

	internal static unsafe void ClearHandleNode(HandleClearer* node)
	{
		FreeMemory((void*)(*(int*)node));
	}

	internal static unsafe KeyRef2* CopyKeyRef(PairTable* table, KeyRef2* target)
	{
		*(int*)target = *(int*)((byte*)table + 4);
		return target;
	}

	internal static unsafe void FreePairBuffer(PairBuffer2* buffer, PairNode* node, uint count)
	{
		FreeMemory(node);
	}

	internal static unsafe void FreePairMapNode(PairMap* map, PairMapNode* node, uint count)
	{
		FreeMemory(node);
	}

	internal static unsafe void FreeCellArrayItem(NativeStringRef* owner, KeyRef* item, uint count)
	{
		FreeMemory(item);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool PairCounterEquals(PairCounter* left, PairCounter* right)
	{
		return *(int*)left == *(int*)right;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool PairCounterNotEquals(PairCounter* left, PairCounter* right)
	{
		return *(int*)left != *(int*)right;
	}

	/// <summary>
	/// Uses the same teardown shape as DestroyListSubtree for PairNode, whose nil flag is at +45;
	/// each payload goes through DestroyPairRefBase before its node is freed.
	/// </summary>
	internal static unsafe void DestroyPairSubtree(PairTable* table, PairNode* node)
	{
		PairNode* current = node;
		if (*NodeIsNil(node) == 0)
		{
			do
			{
				DestroyPairSubtree(table, *NodeRight(current));
				current = *NodeLeft(current);
				DestroyPairRefBase((PairRefBase*)NodeValue(node));
				FreeMemory(node);
				node = current;
			}
			while (*NodeIsNil(current) == 0);
		}
	}

	internal static unsafe PairNode** PairRootPtr(PairTable* table)
	{
		// Finds the root pointer the same way as ListHeadRoot: the +4 word of the node addressed
		// by +4 of the table.
		return (PairNode**)(*(int*)((byte*)table + 4) + 4);
	}

	internal static unsafe sbyte* NodeColor(PairNode* node)
	{
		return (sbyte*)((byte*)node + 44);
	}

	internal static unsafe sbyte* NodeIsNil(PairNode* node)
	{
		return (sbyte*)((byte*)node + 45);
	}

	internal static unsafe PairNode** NodeLeft(PairNode* node)
	{
		return (PairNode**)node;
	}

	internal static unsafe PairNode** NodeParent(PairNode* node)
	{
		return (PairNode**)((byte*)node + 4);
	}

	internal static unsafe PairNode** NodeRight(PairNode* node)
	{
		return (PairNode**)((byte*)node + 8);
	}

	internal static unsafe PairRef* NodeValue(PairNode* node)
	{
		return (PairRef*)((byte*)node + 12);
	}

	internal static unsafe PairCounter* ZeroPairCounter(PairCounter* counter)
	{
		ClearPairNodeHost((PairNodeHost*)counter);
		return counter;
	}

	internal static unsafe PairNode* ReadPairNodePtr(PairNodeHost* host)
	{
		return (PairNode*)(*(int*)host);
	}

	internal static unsafe PairRef* PairRefSelf(PairRef* pair)
	{
		return pair;
	}

	internal static unsafe void FreePairRef(NativeRangeRef* owner, PairRef* pair)
	{
		DestroyPairRefBase((PairRefBase*)pair);
	}

	/// <summary>
	/// Drops one reference from each non-zero cell in [first, last). When a block's count at +8
	/// falls to zero, the BSTR at +0 goes to FreeBstr, the buffer at +4 to FreeMemory, and then the
	/// block itself is freed. Every non-zero cell is zeroed whether or not its block was freed;
	/// zero cells are skipped.
	/// </summary>
	internal static unsafe void ClearCellArrayRange(KeyRef* first, KeyRef* last, NativeStringRef* owner, Allocator allocator)
	{
		for (; first != last; first = (KeyRef*)((byte*)first + 4))
		{
			uint blockAddress = (uint)(*(int*)first);
			if (blockAddress != 0u)
			{
				KeyRef.StringBlock* block = (KeyRef.StringBlock*)blockAddress;
				if (DecrementRefCount((int*)((byte*)block + 8)) == 0 && block != null)
				{
					uint wideText = (uint)(*(int*)block);
					if (wideText != 0u)
					{
						FreeBstr(wideText);
					}
					uint ansiText = (uint)(*(int*)((byte*)block + 4));
					if (ansiText != 0u)
					{
						FreeMemory((void*)ansiText);
					}
					FreeMemory(block);
				}
				*(int*)first = 0;
			}
		}
	}

	internal static unsafe void FreePairRefDirect(PairRef* pair)
	{
		DestroyPairRefBase((PairRefBase*)pair);
	}

	internal static unsafe void InitNavigatorBlock(NativeDocRef* owner, NavigatorRange* target, NavigatorOwner* source)
	{
		bool constructed = false;
		try
		{
			if (target != null)
			{
				ConstructNavigatorBuffer((NavigatorBuffer*)target, (AnsiString*)source, (ValueTarget*)((byte*)source + 28));
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				NoOp(target, target);
			}
		}
	}

	internal static unsafe void ClearCellArrayItem(NativeStringRef* owner, KeyRef* item)
	{
		// After ReleaseBlock the cell is zeroed, so a second call finds zero and does nothing.
		uint blockAddress = (uint)(*(int*)item);
		if (blockAddress != 0u)
		{
			ReleaseBlock((KeyRef.StringBlock*)blockAddress);
			*(int*)item = 0;
		}
	}

	internal static unsafe void ClearCounter(CounterRef* counter)
	{
		uint blockAddress = (uint)(*(int*)counter);
		if (blockAddress != 0u)
		{
			ReleaseBlock((KeyRef.StringBlock*)blockAddress);
			*(int*)counter = 0;
		}
	}

	/// <summary>
	/// Shares source's block the way InitCellArray does, but with no null check or exception guard.
	/// </summary>
	internal static unsafe CounterRef* CopyCounter(CounterRef* counter, KeyRef* source)
	{
		int block = *(int*)source;
		*(int*)counter = block;
		if (block != 0)
		{
			IncrementRefCount((int*)(block + 8));
		}
		return counter;
	}

	internal static unsafe void FreeCounterHolder(CounterHolder* holder)
	{
		FreeMemory((void*)(*(int*)holder));
	}

	internal static unsafe void FreeTreeChild(TreeWrapper* wrapper, TreeChild* child, uint count)
	{
		FreeMemory(child);
	}

	internal static unsafe void CopyCounterChecked(NativeKeyRef* owner, CounterRef* target, CounterRef* source)
	{
		bool constructed = false;
		try
		{
			if (target != null)
			{
				int block = *(int*)source;
				*(int*)target = block;
				if (block != 0)
				{
					IncrementRefCount((int*)(block + 8));
				}
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				NoOp(target, target);
			}
		}
	}

	/// <summary>
	/// The count is reinterpreted as unsigned, so a negative count becomes a very large length.
	/// </summary>
	internal static unsafe int CompareBytes(sbyte* left, sbyte* right, int count)
	{
		return CompareBytes(left, right, (uint)count);
	}

	/// <summary>
	/// Builds a managed Guid from 16 native bytes laid out as one 32-bit field, two 16-bit fields
	/// and eight single bytes, read in the machine's byte order.
	/// </summary>
	internal static unsafe System.Guid ReadGuid(Guid* source)
	{
		byte* bytes = (byte*)source;
		return new System.Guid((uint)(*(int*)source), *(ushort*)(bytes + 4), *(ushort*)(bytes + 6), bytes[8], bytes[9], bytes[10], bytes[11], bytes[12], bytes[13], bytes[14], bytes[15]);
	}

	/// <summary>
	/// Each wrapper here calls ToolConfig.GetInstance first and discards its result; NativeBoolDone
	/// is the only one that skips that call.
	/// </summary>
	internal static int GetNativeInt()
	{
		ToolConfig.GetInstance();
		return ToolConfig.GetRetryCount();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NativeBoolTrue()
	{
		ToolConfig.GetInstance();
		return ToolConfig.IsLoggingEnabled();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NativeBoolLoad()
	{
		ToolConfig.GetInstance();
		return ToolConfig.IsDebugBuild();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NativeBoolInit()
	{
		ToolConfig.GetInstance();
		return ToolConfig.IsVerboseMode();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NativeBoolCheck()
	{
		ToolConfig.GetInstance();
		return ToolConfig.IsStopRequested();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NativeBoolFlag()
	{
		ToolConfig.GetInstance();
		return ToolConfig.IsSkipValidation();
	}

	/// <summary>
	/// Maps the verbose flag to a status: false gives Quiet and true gives Verbose.
	/// </summary>
	internal static NativeStatus NativeEnumStatus()
	{
		ToolConfig.GetInstance();
		if (!ToolConfig.IsVerboseMode())
		{
			return NativeStatus.Quiet;
		}
		return NativeStatus.Verbose;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NativeBoolReady()
	{
		ToolConfig.GetInstance();
		return ToolConfig.IsInitialized();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NativeBoolDone()
	{
		return ToolConfig.IsTestRun();
	}

	internal static unsafe N3Target* ReadI4Ptr(N3Handle* handle)
	{
		return (N3Target*)(*(int*)handle);
	}

	internal static unsafe InterfaceD* ReadNonNullQq(InterfacePtrD* holder)
	{
		uint pointer = (uint)(*(int*)holder);
		if (pointer == 0u)
		{
			ThrowComError(-2147467261);
		}
		return (InterfaceD*)pointer;
	}

	internal static unsafe InterfaceE* ReadNonNullMu(InterfacePtrE* holder)
	{
		uint pointer = (uint)(*(int*)holder);
		if (pointer == 0u)
		{
			ThrowComError(-2147467261);
		}
		return (InterfaceE*)pointer;
	}

	/// <summary>
	/// These stubs ignore their pointer and either return 0 or do nothing.
	/// </summary>
	internal static unsafe int EmptyIntResult(EmptyHandleA* handle)
	{
		return 0;
	}

	internal static unsafe void EmptyHandleAction(EmptyHandleA* handle)
	{
	}

	internal static unsafe int EmptyIntResultB(NavigatorFactory* factory)
	{
		return 0;
	}

	internal static unsafe void EmptyHandleActionB(NavigatorFactory* factory)
	{
	}

	/// <summary>
	/// Parses a fragment that may have several top-level nodes or namespace prefixes by wrapping it
	/// in one root element that carries the namespace declarations. For "&lt;a/&gt;&lt;b/&gt;", the
	/// navigator moves to the root element and then to its first child, ending on &lt;a/&gt;. If
	/// the root has no children, the navigator stays on the root element.
	/// </summary>
	internal static unsafe XPathNavigator CreateNavigatorFromXml(NavigatorFactory* factory, string xml)
	{
		string namespaces = Prefix.GetNamespaceDeclarations();
		string rootName = XmlNames.RootElement;
		// The document shares the name table of ParameterNames.GetDocument(), so its names are
		// atomized in the same table as that document.
		XmlDocument document = new XmlDocument(ParameterNames.GetDocument().NameTable);
		// With a null resolver, no external resource such as a DTD is fetched while loading.
		document.XmlResolver = null;
		string close = ">";
		xml = "<" + rootName + " " + namespaces + close + xml + " </" + rootName + close;
		document.LoadXml(xml);
		XPathNavigator navigator = document.CreateNavigator();
		if (navigator.HasChildren)
		{
			navigator.MoveToFirstChild();
			if (navigator.HasChildren)
			{
				navigator.MoveToFirstChild();
			}
		}
		return navigator;
	}

	internal static unsafe void SetUshortValue(NavigatorFactory* factory, VariantBase* value, ushort type)
	{
		// The variant is cleared before the new type tag is written into its first 16 bits.
		ClearVariantBase(value);
		*(ushort*)value = type;
	}

	internal static unsafe ValueBox* CopyGkValue(ValueBox* target, ValueBox* source)
	{
		AssignValueBox(target, source);
		return target;
	}

	internal static unsafe void FreeJzChild(ChildOwner* owner)
	{
		FreeMemory((void*)(*(int*)owner));
	}

	internal static unsafe void FreeLinkNode(LinkBuffer* buffer, LinkNode* node, uint count)
	{
		FreeMemory(node);
	}

	/// <summary>
	/// The length of text is counted up to its first zero byte, so empty text gives 0. The whole
	/// span, whose size is read from +16, is compared, and the result is true when CompareRange
	/// returns non-zero.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool SpanEndsWithString(AnsiString* span, sbyte* text)
	{
		sbyte* end = text;
		if (*text != 0)
		{
			do
			{
				end++;
			}
			while (*end != 0);
		}
		int length = (int)(end - text);
		return CompareRange(span, 0u, (uint)(*(int*)((byte*)span + 16)), text, (uint)length) != 0;
	}

	internal static unsafe void InitPairNodeRef(PairNodeAllocator* allocator, PairNodeRef* target, PairNodeRef* source)
	{
		bool constructed = false;
		try
		{
			if (target != null)
			{
				ConstructPairNodeRef(target, source);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				NoOp(target, target);
			}
		}
	}

	/// <summary>
	/// Accepts the event and does nothing with it.
	/// </summary>
	internal static unsafe void HandleEventArg(EventSink* sink, EventArg argument)
	{
	}

	internal static unsafe InterfaceF* ReadNonNullC5(InterfacePtrF* holder)
	{
		uint pointer = (uint)(*(int*)holder);
		if (pointer == 0u)
		{
			ThrowComError(-2147467261);
		}
		return (InterfaceF*)pointer;
	}

	internal static unsafe InterfaceG* ReadNonNullKr(InterfacePtrG* holder)
	{
		uint pointer = (uint)(*(int*)holder);
		if (pointer == 0u)
		{
			ThrowComError(-2147467261);
		}
		return (InterfaceG*)pointer;
	}

	internal static unsafe FlagHolder* OffsetHolderPtr(OffsetHolder* holder)
	{
		return (FlagHolder*)((byte*)holder + 8);
	}

	internal static unsafe KeyRefOut* CopyKeyPtr(KeyTable* table, KeyRefOut* target)
	{
		*(int*)target = *(int*)((byte*)table + 4);
		return target;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool KeyCounterEquals(KeyCounter* left, KeyCounter* right)
	{
		return *(int*)left == *(int*)right;
	}

	/// <summary>
	/// A 28-byte span keeps its size at +16 and its capacity at +20. A capacity of 16 or more means
	/// the first word is a heap pointer, which is freed here. The span is then left as empty inline
	/// text: capacity 15, size 0, terminator at +0.
	/// </summary>
	internal static unsafe void ResetKeyBlock(KeyBlock* block)
	{
		int* capacity = (int*)((byte*)block + 20);
		if (16u <= (uint)(*capacity))
		{
			FreeMemory((void*)(*(int*)block));
		}
		*capacity = 15;
		*(int*)((byte*)block + 16) = 0;
		*(sbyte*)block = 0;
	}

	/// <summary>
	/// Uses the same teardown shape as DestroyListSubtree but with raw offsets: nil flag at +45,
	/// right link at +8, left link at +0, and a key span at +12 reset through ResetKeyBlock before
	/// each node is freed.
	/// </summary>
	internal static unsafe void DestroyKeySubtree(KeyTable* table, KeyNode* node)
	{
		KeyNode* current = node;
		if (*((sbyte*)node + 45) == 0)
		{
			do
			{
				DestroyKeySubtree(table, (KeyNode*)(*(int*)((byte*)current + 8)));
				current = (KeyNode*)(*(int*)current);
				ResetKeyBlock((KeyBlock*)((byte*)node + 12));
				FreeMemory(node);
				node = current;
			}
			while (*((sbyte*)current + 45) == 0);
		}
	}

	internal static unsafe KeyNode** KeyRootPtr(KeyTable* table)
	{
		// The root pointer is the +4 word of the node whose address sits at +4 of the table.
		return (KeyNode**)(*(int*)((byte*)table + 4) + 4);
	}

	internal static unsafe void FreeKeyHolder(KeyHolder* holder)
	{
		FreeMemory((void*)(*(int*)((byte*)holder + 4)));
	}

	internal static unsafe AnsiString* NodeKey(KeyNode* node)
	{
		return (AnsiString*)((byte*)node + 12);
	}

	internal static unsafe KeyCounter* ZeroKeyCounter(KeyCounter* counter)
	{
		ClearKeyHost((KeyHost*)counter);
		return counter;
	}
}
