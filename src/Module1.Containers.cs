using System;

internal partial class Module1
{
	internal static unsafe void GrowStringVector(NativeSizedRef* vector, uint count)
	{
		throw new NotImplementedException();
	}

	internal static unsafe AnsiString* UninitializedCopyStrings(AnsiString* first, AnsiString* last, AnsiString* destination, SlotAllocator* allocator, int unused, Allocator tag)
	{
		throw new NotImplementedException();
	}

	internal static unsafe AnsiString* UninitializedCopyTokens(TokenRef first, TokenRef last, AnsiString* destination, SlotAllocator* allocator, Allocator tag)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void OrphanEntries(NativeEntry* entry)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void GrowItemVector(ItemVector* items, uint count)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void DestroyItems(NameTable.Entry* first, NameTable.Entry* last, NativeArrayRef* allocator, Allocator tag)
	{
		throw new NotImplementedException();
	}

	internal static unsafe NavigatorSlot* ConstructNavigatorSlot(NavigatorSlot* target, NavigatorSlot* source)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void SwapNavigatorSlots(NavigatorSlot* left, NavigatorSlot* right)
	{
		throw new NotImplementedException();
	}

	internal static unsafe NavigatorSlot* UninitializedCopySlots(NavigatorSlot* first, NavigatorSlot* last, NavigatorSlot* destination, NativeArrayRef* allocator, Allocator tag)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ReleaseHandleVector(Iterator* vector)
	{
		throw new NotImplementedException();
	}

	internal static unsafe ValueTarget* CopyNavigatorHandles(PrHandle first, PrHandle last, ValueTarget* destination, R5Handle* allocator, Allocator tag)
	{
		throw new NotImplementedException();
	}

	internal static unsafe ValueTarget* CopyNavigatorHandles(ValueTarget* first, ValueTarget* last, ValueTarget* destination, R5Handle* allocator, int unused, Allocator tag)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void SetSpanSlotTagged(FlagHolder* list, Position where, Position first, Position last, ByteSpan tag)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void SetSpanSlotTagged(SlotSetter* setter, SpanArg first, SpanArg last, SpanArg value, ByteSpan tag)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void DestroyPairList(PairList* list)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ConstructPairNodeRef(PairNodeRef* target, PairNodeRef* source)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ReleaseStringListMap(ComSlot* map)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void NextNcNode(NcHandle* iterator)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ReleaseSlotTable(SlotTable* table)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void DestroySlot(SlotRef* slot)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ConstructSlotPair(SlotPair* target, KeyRef* key, SlotSetter* list)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ReleaseSlotMap(SlotMap* map)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void DestroyTreeMap(TreeMap* map)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void DestroyTreeItemRef(TreeItemRef* item)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ConstructTreeItemRef(TreeItemRef* target, TreeItemRef* source)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ClearPairTable(PairTable* table)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void DestroyPairRefBase(PairRefBase* pair)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ReleaseBufferOwner(BufferOwner* owner)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ConstructBufferOwner(BufferOwner* target, AnsiString* first, AnsiString* second)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ReleaseOwnerBase(OwnerBase* owner)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ConstructNavigatorBuffer(NavigatorBuffer* target, AnsiString* key, ValueTarget* value)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ClearIntHandle(IntHandle* handle)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ClearIntHandleB(IntHandleB* handle)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ClearKeyHost(KeyHost* host)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ClearPairNodeHost(PairNodeHost* host)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void ClearTreeItemHandle(TreeItemHandle* handle)
	{
		throw new NotImplementedException();
	}
}
