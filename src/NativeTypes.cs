/*
 * Names the native blocks that Module1 reaches by pointer, so each signature shows which block a
 * pointer points to. Every field is still read at a byte offset written in Module1, not through
 * these structs. Where a size is set, it matches the stride or copy length Module1 uses for that
 * block: 28 bytes between strings, 36 between navigator slots and 16 for a copied variant. The
 * size-4 types are passed by value and their address is read back as a pointer, so their size must
 * stay that of a pointer.
 */
using System.Runtime.InteropServices;

// The native types that Module1 points into. Their layouts live in native memory and are read
// through offsets, so each is an opaque struct here; a size is given where the code fixes it.

internal struct A2Handle { }

internal struct Allocator { }

/// <summary>
/// Text shorter than 16 bytes sits inline from byte 0. Once the capacity at 20 reaches 16, the
/// first 4 bytes instead point to a heap buffer of capacity + 1 bytes. The size is at 16, and a
/// zero byte follows the text. Example: growing to size 20 sets capacity 20 | 15 = 31 and allocates
/// 32 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct AnsiString { }

internal struct ay { }

internal struct BstrHandle { }

internal struct BufferOwner { }

internal struct by
{
	internal struct K6Block { }
}

internal struct ChildHolder { }

internal struct ChildOwner { }

internal struct ClHandle { }

internal struct ClTarget { }

internal struct ComObjectState { }

internal struct ComSlot { }

internal struct ComWrapper { }

internal struct CookieHandle { }

internal struct CookieTarget { }

internal struct CounterHolder { }

internal struct CounterRef { }

internal struct CountHolder { }

internal struct Cursor { }

internal struct CvHandle { }

internal struct CvTarget { }

internal struct DuHandle { }

internal struct EmptyHandleA { }

internal struct EntryRef { }

internal struct EventArg { }

internal struct EventSink { }

internal struct EvHandle { }

internal struct FlagHolder { }

internal struct g5 { }

internal struct GcHandleRef { }

/// <summary>
/// QueryIntResult builds its interface identifier as four ints on the stack and passes their
/// address as this 16-byte type.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct Guid { }

internal struct Handle8 { }

internal struct HandleClearer { }

internal struct HandleHolder { }

internal struct HandleHolder2 { }

internal struct HandleQ1 { }

internal struct HandleQ1Ptr { }

internal struct HandleRx { }

internal struct HandleRxPtr { }

internal struct HandleSi { }

internal struct HandleSiPtr { }

internal struct HandleTable { }

internal struct IntCell { }

internal struct IntCellB { }

internal struct InterfaceA { }

internal struct InterfaceB { }

internal struct InterfaceC { }

internal struct InterfaceD { }

internal struct InterfaceE { }

internal struct InterfaceF { }

internal struct InterfaceG { }

internal struct InterfacePtrA { }

internal struct InterfacePtrB { }

internal struct InterfacePtrC { }

internal struct InterfacePtrD { }

internal struct InterfacePtrE { }

internal struct InterfacePtrF { }

internal struct InterfacePtrG { }

internal struct IntHandle { }

internal struct IntHandleB { }

internal struct IntResult { }

internal struct IntSlot { }

internal struct IntSource { }

internal struct IntZeroer { }

internal struct ItemHolder { }

/// <summary>
/// Holds the begin, end and capacity end of a run of 36-byte navigator slots at 0, 4 and 8, and the
/// allocator at 12.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct ItemVector { }

/// <summary>
/// ReleaseHandleVector reads this as the begin, end and capacity end of 4-byte handles. It frees
/// each handle, then the buffer, and zeroes all three words even when begin was already null.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct Iterator { }

internal struct K6Handle { }

internal struct KeyBlock { }

internal struct KeyComparer { }

internal struct KeyCounter { }

internal struct KeyHolder { }

internal struct KeyHost { }

internal struct KeyNode { }

/// <summary>
/// Holds a pointer to a StringBlock. CompareKeys sorts a null pointer before any block and treats
/// two handles to the same block as equal.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct KeyRef
{
	/// <summary>
	/// ConstructJoinedBlock stores the joined text pointer at 0, a zero at 4 and a one at 8.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct StringBlock { }
}

internal struct KeyRef2 { }

internal struct KeyRefOut { }

internal struct KeyTable { }

internal struct kw { }

internal struct LcHandle { }

internal struct LcTarget { }

internal struct LinkBuffer { }

internal struct LinkNode { }

internal struct ListNodeBuffer { }

internal struct M2Handle { }

internal struct MemoryPool
{
	internal struct a { }
}

internal struct MfHandle { }

internal struct N3Handle { }

internal struct N3Target { }

internal struct na { }

internal struct NameTable
{
	/// <summary>
	/// DestroyItems frees the handle at 28 before the string at 0, stepping 36 bytes per entry.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 36)]
	internal struct Entry { }
}

internal struct NativeArrayRef { }

internal struct NativeDocRef { }

internal struct NativeEntry { }

internal struct NativeHashRef { }

internal struct NativeKeyRef { }

internal struct NativeMarkRef { }

internal struct NativeRangeRef { }

/// <summary>
/// Holds the begin, end and capacity end of 28-byte strings. GrowStringVector raises the capacity
/// to the larger of size + count and capacity + capacity / 2. Example: capacity 4 and size 4 with 1
/// more gives 4 + 2 = 6.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct NativeSizedRef { }

internal struct NativeStringRef { }

internal struct NativeWindowRef { }

internal struct NavigatorBuffer { }

internal struct NavigatorFactory { }

internal struct NavigatorOwner { }

internal struct NavigatorRange { }

/// <summary>
/// Holds a string at 0, a gcroot handle at 28 and two flag bytes at 32 and 33.
/// ConstructNavigatorSlot copies each of these, giving the copy its own handle.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct NavigatorSlot { }

internal struct nc
{
	internal struct NcBlock { }
}

internal struct NcHandle { }

internal struct NodeEntry { }

internal struct Offset { }

internal struct OffsetHolder { }

internal struct OfHandle { }

internal struct OfTarget { }

internal struct OutFlag { }

internal struct OwHandle { }

internal struct OwnerBase { }

internal struct OwnerHandle { }

internal struct OwnerRef { }

internal struct OwTarget { }

internal struct PairBuffer { }

internal struct PairBuffer2 { }

internal struct PairCounter { }

internal struct PairHost { }

internal struct PairList { }

internal struct PairMap { }

internal struct PairMapNode { }

internal struct PairNode { }

internal struct PairNodeAllocator { }

internal struct PairNodeHost { }

internal struct PairNodeRef { }

internal struct PairRef { }

internal struct PairRefBase { }

internal struct PairTable { }

internal struct PHandle { }

internal struct PointerHolder { }

/// <summary>
/// Passed by value as a list node pointer; SetSpanSlotTagged reads its 4 bytes back as the node
/// address.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct Position { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct PrHandle { }

internal struct PTarget { }

internal struct PzHandle { }

internal struct PzTarget { }

internal struct ql { }

internal struct R5Handle { }

internal struct R6Handle { }

internal struct RangeHolder { }

internal struct RangeOwner { }

internal struct RbHandle { }

internal struct RbTarget { }

internal struct ReaderChild { }

internal struct ReaderState { }

internal struct RefCounter { }

internal struct RequiredHandle { }

internal struct RlHandle { }

internal struct rt
{
	internal struct a { }
}

internal struct RuHandle { }

internal struct SlotAllocator { }

internal struct SlotMap { }

internal struct SlotPair { }

internal struct SlotRef { }

internal struct SlotSetter { }

internal struct SlotTable { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct SpanArg { }

internal struct StringLess { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct TokenRef { }

internal struct TreeBuffer { }

internal struct TreeChild { }

internal struct TreeItem { }

internal struct TreeItemHandle { }

internal struct TreeItemIterator { }

internal struct TreeItemRef { }

internal struct TreeMap { }

internal struct TreeNodeBuffer { }

internal struct TreeNodeRef { }

internal struct TreeWrapper { }

internal struct ValueBox { }

internal struct ValueCursor { }

internal struct ValueTarget { }

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct Variant { }

/// <summary>
/// AssignValueBox clears a target through this type, then copies 16 bytes over it whole.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct VariantBase { }

internal struct WriterOwner { }

internal struct XmlNodeContext { }

internal enum NativeStatus
{
	Quiet,
	Verbose
}

/// <summary>
/// An iterator-category tag, handed on as the plain tag that the range insert takes.
/// </summary>
internal struct SpanTag
{
	/// <summary>
	/// Every tag converts to the same empty ByteSpan, so the tag hands no data to
	/// SetSpanSlotTagged.
	/// </summary>
	public static implicit operator ByteSpan(SpanTag tag)
	{
		return default(ByteSpan);
	}
}

internal struct ByteSpan { }
