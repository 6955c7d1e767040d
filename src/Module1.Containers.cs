using System.Runtime.InteropServices;

internal partial class Module1
{
	/// <summary>
	/// Makes room for count more strings. The new capacity is the larger of size + count and one
	/// and a half times the old capacity. Each string is moved into an empty inline slot of the new
	/// buffer, which leaves the old slots owning nothing, so only the old buffer is freed.
	/// </summary>
	internal static unsafe void GrowStringVector(NativeSizedRef* vector, uint count)
	{
		byte* begin = *(byte**)vector;
		uint size = (uint)((*(byte**)((byte*)vector + 4) - begin) / 28);
		uint capacity = (uint)((*(byte**)((byte*)vector + 8) - begin) / 28);
		if (capacity - size < count)
		{
			uint newCapacity = capacity + capacity / 2u;
			if (newCapacity < size + count)
			{
				newCapacity = size + count;
			}
			byte* buffer = (byte*)AllocateMemory(newCapacity * 28u);
			for (uint index = 0u; index < size; index++)
			{
				AnsiString* target = (AnsiString*)(buffer + index * 28u);
				ResetString(target);
				MoveString(target, (AnsiString*)(begin + index * 28u));
			}
			FreeMemory(begin);
			*(int*)vector = (int)buffer;
			*(int*)((byte*)vector + 4) = (int)(buffer + size * 28u);
			*(int*)((byte*)vector + 8) = (int)(buffer + newCapacity * 28u);
		}
	}

	internal static unsafe AnsiString* UninitializedCopyStrings(AnsiString* first, AnsiString* last, AnsiString* destination, SlotAllocator* allocator, int unused, Allocator tag)
	{
		for (AnsiString* source = first; source != last; source = (AnsiString*)((byte*)source + 28))
		{
			InitSpanRange(allocator, destination, source);
			destination = (AnsiString*)((byte*)destination + 28);
		}
		return destination;
	}

	internal static unsafe AnsiString* UninitializedCopyTokens(TokenRef first, TokenRef last, AnsiString* destination, SlotAllocator* allocator, Allocator tag)
	{
		return UninitializedCopyStrings(*(AnsiString**)&first, *(AnsiString**)&last, destination, allocator, 0, tag);
	}

	internal static unsafe void OrphanEntries(NativeEntry* entry)
	{
		// Debug builds orphan the vector's live iterators here; this 16-byte layout keeps no
		// iterator list, so there is nothing to do.
	}

	/// <summary>
	/// Grows as GrowStringVector does, but as MSVC's vector does for a type it cannot move: each
	/// entry is copied (a new handle to the same navigator), then the old entries are destroyed.
	/// </summary>
	internal static unsafe void GrowItemVector(ItemVector* items, uint count)
	{
		NavigatorSlot* begin = *(NavigatorSlot**)items;
		NavigatorSlot* end = *(NavigatorSlot**)((byte*)items + 4);
		uint size = (uint)(((byte*)end - (byte*)begin) / 36);
		uint capacity = (uint)((*(byte**)((byte*)items + 8) - (byte*)begin) / 36);
		if (capacity - size < count)
		{
			uint newCapacity = capacity + capacity / 2u;
			if (newCapacity < size + count)
			{
				newCapacity = size + count;
			}
			NativeArrayRef* allocator = (NativeArrayRef*)((byte*)items + 12);
			Allocator tag = default(Allocator);
			byte* buffer = (byte*)AllocateMemory(newCapacity * 36u);
			UninitializedCopySlots(begin, end, (NavigatorSlot*)buffer, allocator, tag);
			DestroyItems((NameTable.Entry*)begin, (NameTable.Entry*)end, allocator, tag);
			FreeMemory(begin);
			*(int*)items = (int)buffer;
			*(int*)((byte*)items + 4) = (int)(buffer + size * 36u);
			*(int*)((byte*)items + 8) = (int)(buffer + newCapacity * 36u);
		}
	}

	internal static unsafe void DestroyItems(NameTable.Entry* first, NameTable.Entry* last, NativeArrayRef* allocator, Allocator tag)
	{
		for (; first != last; first = (NameTable.Entry*)((byte*)first + 36))
		{
			FreeGcHandle((GcHandleRef*)((byte*)first + 28));
			FreeString((AnsiString*)first);
		}
	}

	internal static unsafe NavigatorSlot* ConstructNavigatorSlot(NavigatorSlot* target, NavigatorSlot* source)
	{
		CloneString((AnsiString*)target, (AnsiString*)source);
		CopyGcRoot((GcHandleRef*)((byte*)target + 28), (GcHandleRef*)((byte*)source + 28));
		*((byte*)target + 32) = *((byte*)source + 32);
		*((byte*)target + 33) = *((byte*)source + 33);
		return target;
	}

	/// <summary>
	/// A slot owns its heap text and its handle through the values it holds, not its address, so
	/// exchanging the 36 bytes exchanges the entries.
	/// </summary>
	internal static unsafe void SwapNavigatorSlots(NavigatorSlot* left, NavigatorSlot* right)
	{
		byte* saved = stackalloc byte[36];
		CopyMemory(saved, left, 36u);
		CopyMemory(left, right, 36u);
		CopyMemory(right, saved, 36u);
	}

	internal static unsafe NavigatorSlot* UninitializedCopySlots(NavigatorSlot* first, NavigatorSlot* last, NavigatorSlot* destination, NativeArrayRef* allocator, Allocator tag)
	{
		for (NavigatorSlot* source = first; source != last; source = (NavigatorSlot*)((byte*)source + 36))
		{
			InitNavigatorSlots(allocator, destination, source);
			destination = (NavigatorSlot*)((byte*)destination + 36);
		}
		return destination;
	}

	/// <summary>
	/// The copy of a gcroot: a new handle to the navigator that the source's handle holds.
	/// </summary>
	internal static unsafe void CopyGcRoot(GcHandleRef* target, GcHandleRef* source)
	{
		GCHandle handle = GCHandle.Alloc(GetGcTarget(source));
		*(int*)target = (int)GCHandle.ToIntPtr(handle);
	}

	internal static unsafe void ReleaseHandleVector(Iterator* vector)
	{
		if (*(int*)vector != 0)
		{
			OrphanEntries((NativeEntry*)vector);
			byte* end = *(byte**)((byte*)vector + 4);
			for (byte* current = *(byte**)vector; current != end; current += 4)
			{
				FreeGcHandle((GcHandleRef*)current);
			}
			FreeMemory(*(void**)vector);
		}
		*(int*)vector = 0;
		*(int*)((byte*)vector + 4) = 0;
		*(int*)((byte*)vector + 8) = 0;
	}

	internal static unsafe ValueTarget* CopyNavigatorHandles(PrHandle first, PrHandle last, ValueTarget* destination, R5Handle* allocator, Allocator tag)
	{
		return CopyNavigatorHandles(*(ValueTarget**)&first, *(ValueTarget**)&last, destination, allocator, 0, tag);
	}

	internal static unsafe ValueTarget* CopyNavigatorHandles(ValueTarget* first, ValueTarget* last, ValueTarget* destination, R5Handle* allocator, int unused, Allocator tag)
	{
		for (ValueTarget* source = first; source != last; source = (ValueTarget*)((byte*)source + 4))
		{
			CopyGcRoot((GcHandleRef*)destination, (GcHandleRef*)source);
			destination = (ValueTarget*)((byte*)destination + 4);
		}
		return destination;
	}

	/// <summary>
	/// List nodes hold next at 0, prev at 4 and the string at 8; the list holds its head sentinel
	/// at 0 and its size at 4. Each copy of [first, last) is linked in just before where, so the
	/// copies keep their order.
	/// </summary>
	internal static unsafe void SetSpanSlotTagged(FlagHolder* list, Position where, Position first, Position last, ByteSpan tag)
	{
		byte* next = *(byte**)&where;
		byte* end = *(byte**)&last;
		for (byte* source = *(byte**)&first; source != end; source = *(byte**)source)
		{
			byte* node = (byte*)AllocateMemory(36u);
			CloneString((AnsiString*)(node + 8), (AnsiString*)(source + 8));
			byte* previous = *(byte**)(next + 4);
			*(int*)node = (int)next;
			*(int*)(node + 4) = (int)previous;
			*(int*)previous = (int)node;
			*(int*)(next + 4) = (int)node;
			*(int*)((byte*)list + 4) += 1;
		}
	}

	internal static unsafe void SetSpanSlotTagged(SlotSetter* setter, SpanArg first, SpanArg last, SpanArg value, ByteSpan tag)
	{
		SetSpanSlotTagged((FlagHolder*)setter, *(Position*)&first, *(Position*)&last, *(Position*)&value, tag);
	}

	internal static unsafe void DestroyPairList(PairList* list)
	{
		byte* head = *(byte**)list;
		byte* node = *(byte**)head;
		while (node != head)
		{
			byte* next = *(byte**)node;
			FreeString((AnsiString*)(node + 8));
			FreeMemory(node);
			node = next;
		}
		FreeMemory(head);
		*(int*)list = 0;
		*(int*)((byte*)list + 4) = 0;
	}

	internal static unsafe void ConstructPairNodeRef(PairNodeRef* target, PairNodeRef* source)
	{
		byte* head = (byte*)AllocateMemory(36u);
		*(int*)head = (int)head;
		*(int*)(head + 4) = (int)head;
		*(int*)target = (int)head;
		*(int*)((byte*)target + 4) = 0;
		// The source's elements run from its head's next node up to its head.
		byte* sourceHead = *(byte**)source;
		ByteSpan tag = default(ByteSpan);
		SetSpanSlotTagged((FlagHolder*)target, *(Position*)&head, *(Position*)sourceHead, *(Position*)&sourceHead, tag);
	}

	/// <summary>
	/// Maps hold the head node at 4 and the size at 8. The head is freed last, and both fields are
	/// zeroed.
	/// </summary>
	internal static unsafe void ReleaseStringListMap(ComSlot* map)
	{
		DestroyStringListSubtree(map, *StringListRoot(map));
		FreeMemory(*(void**)((byte*)map + 4));
		*(int*)((byte*)map + 4) = 0;
		*(int*)((byte*)map + 8) = 0;
	}

	/// <summary>
	/// The walk of DestroyListSubtree over map&lt;string, vector&lt;string&gt;&gt; nodes: key at 12,
	/// vector at 40, nil flag at 57.
	/// </summary>
	internal static unsafe void DestroyStringListSubtree(ComSlot* map, nc.NcBlock* node)
	{
		nc.NcBlock* current = node;
		if (*NodeIsNil(node) == 0)
		{
			do
			{
				DestroyStringListSubtree(map, *NodeRight(current));
				current = *NodeLeft(current);
				ReleaseStringVector((NativeSizedRef*)((byte*)node + 40));
				FreeString(NodeKey(node));
				FreeMemory(node);
				node = current;
			}
			while (*NodeIsNil(current) == 0);
		}
	}

	/// <summary>
	/// The in-order successor: the leftmost node of the right subtree, or else the first ancestor
	/// reached from its left. The last node steps to the head; the head itself does not move.
	/// </summary>
	internal static unsafe void NextStringListNode(NcHandle* iterator)
	{
		nc.NcBlock* node = ReadStringListNodePtr(iterator);
		if (*NodeIsNil(node) != 0)
		{
			return;
		}
		nc.NcBlock* next = *NodeRight(node);
		if (*NodeIsNil(next) == 0)
		{
			while (*NodeIsNil(*NodeLeft(next)) == 0)
			{
				next = *NodeLeft(next);
			}
		}
		else
		{
			next = *NodeParent(node);
			while (*NodeIsNil(next) == 0 && node == *NodeRight(next))
			{
				node = next;
				next = *NodeParent(node);
			}
		}
		*(int*)iterator = (int)next;
	}

	internal static unsafe void ReleaseSlotTable(SlotTable* table)
	{
		DestroySlotSubtree(table, *GetHeadFirstLink(table));
		FreeMemory(*(void**)((byte*)table + 4));
		*(int*)((byte*)table + 4) = 0;
		*(int*)((byte*)table + 8) = 0;
	}

	internal static unsafe void DestroySlotSubtree(SlotTable* table, NodeEntry* node)
	{
		NodeEntry* current = node;
		if (*NodeIsNil(node) == 0)
		{
			do
			{
				DestroySlotSubtree(table, *NodeRight(current));
				current = *NodeLeft(current);
				DestroySlot(NodeValue(node));
				FreeMemory(node);
				node = current;
			}
			while (*NodeIsNil(current) == 0);
		}
	}

	/// <summary>
	/// The value is a shared key handle at 0 and a list of strings at 4.
	/// </summary>
	internal static unsafe void DestroySlot(SlotRef* slot)
	{
		DestroyPairList((PairList*)((byte*)slot + 4));
		ReleaseStringHandle((KeyRef*)slot);
	}

	internal static unsafe void ConstructSlotPair(SlotPair* target, KeyRef* key, SlotSetter* list)
	{
		CopyHandle((KeyRef*)target, key);
		ConstructPairNodeRef((PairNodeRef*)((byte*)target + 4), (PairNodeRef*)list);
	}

	internal static unsafe void ReleaseSlotMap(SlotMap* map)
	{
		DestroyListSubtree(map, *ListHeadRoot(map));
		FreeMemory(*(void**)((byte*)map + 4));
		*(int*)((byte*)map + 4) = 0;
		*(int*)((byte*)map + 8) = 0;
	}

	internal static unsafe void DestroyTreeMap(TreeMap* map)
	{
		DestroyTreeItemSubtree(map, *TreeItemRoot(map));
		FreeMemory(*(void**)((byte*)map + 4));
		*(int*)((byte*)map + 4) = 0;
		*(int*)((byte*)map + 8) = 0;
	}

	internal static unsafe void DestroyTreeItemSubtree(TreeMap* map, TreeItem* node)
	{
		TreeItem* current = node;
		if (*NodeIsNil(node) == 0)
		{
			do
			{
				DestroyTreeItemSubtree(map, *NodeRight(current));
				current = *NodeLeft(current);
				DestroyTreeItemRef(NodeValue(node));
				FreeMemory(node);
				node = current;
			}
			while (*NodeIsNil(current) == 0);
		}
	}

	/// <summary>
	/// Three strings, at 0, 28 and 56.
	/// </summary>
	internal static unsafe void DestroyTreeItemRef(TreeItemRef* item)
	{
		FreeString((AnsiString*)((byte*)item + 56));
		FreeString((AnsiString*)((byte*)item + 28));
		FreeString((AnsiString*)item);
	}

	internal static unsafe void ConstructTreeItemRef(TreeItemRef* target, TreeItemRef* source)
	{
		CloneString((AnsiString*)target, (AnsiString*)source);
		CloneString((AnsiString*)((byte*)target + 28), (AnsiString*)((byte*)source + 28));
		CloneString((AnsiString*)((byte*)target + 56), (AnsiString*)((byte*)source + 56));
	}

	/// <summary>
	/// Frees every node and leaves the table empty: the head's parent, left and right point back at
	/// the head.
	/// </summary>
	internal static unsafe void ClearPairTable(PairTable* table)
	{
		DestroyPairSubtree(table, *PairRootPtr(table));
		int head = *(int*)((byte*)table + 4);
		*(int*)head = head;
		*(int*)(head + 4) = head;
		*(int*)(head + 8) = head;
		*(int*)((byte*)table + 8) = 0;
	}

	/// <summary>
	/// A string at 0 and a gcroot handle at 28.
	/// </summary>
	internal static unsafe void DestroyPairRefBase(PairRefBase* pair)
	{
		FreeGcHandle((GcHandleRef*)((byte*)pair + 28));
		FreeString((AnsiString*)pair);
	}

	/// <summary>
	/// Two strings, at 0 and 28.
	/// </summary>
	internal static unsafe void ReleaseBufferOwner(BufferOwner* owner)
	{
		FreeString((AnsiString*)((byte*)owner + 28));
		FreeString((AnsiString*)owner);
	}

	internal static unsafe void ConstructBufferOwner(BufferOwner* target, AnsiString* first, AnsiString* second)
	{
		CloneString((AnsiString*)target, first);
		CloneString((AnsiString*)((byte*)target + 28), second);
	}

	internal static unsafe void ReleaseOwnerBase(OwnerBase* owner)
	{
		DestroyPairRefBase((PairRefBase*)owner);
	}

	/// <summary>
	/// The value points at the source's handle; the pair gets its own handle to that navigator.
	/// </summary>
	internal static unsafe void ConstructNavigatorBuffer(NavigatorBuffer* target, AnsiString* key, ValueTarget* value)
	{
		CloneString((AnsiString*)target, key);
		CopyGcRoot((GcHandleRef*)((byte*)target + 28), (GcHandleRef*)value);
	}

	internal static unsafe void ClearIntHandle(IntHandle* handle)
	{
		*(int*)handle = 0;
	}

	internal static unsafe void ClearIntHandleB(IntHandleB* handle)
	{
		*(int*)handle = 0;
	}

	internal static unsafe void ClearKeyHost(KeyHost* host)
	{
		*(int*)host = 0;
	}

	internal static unsafe void ClearPairNodeHost(PairNodeHost* host)
	{
		*(int*)host = 0;
	}

	internal static unsafe void ClearTreeItemHandle(TreeItemHandle* handle)
	{
		*(int*)handle = 0;
	}
}
