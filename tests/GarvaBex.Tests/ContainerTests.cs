/*
 * Exercises Module1's native containers on memory laid out by hand: 28-byte strings, vectors of
 * strings, navigator entries and GC handles, a linked list, and balanced trees read as maps. The
 * helpers build these layouts in zero-filled blocks from AllocateMemory and store pointers as
 * 4-byte ints. Each test then calls Module1 routines and reads the bytes back. AssertEmpty checks
 * that a release routine left the owner's pointer words at zero.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.XPath;
using Xunit;

public unsafe class ContainerTests
{
	static byte* Block(int size)
	{
		byte* block = (byte*)Module1.AllocateMemory((uint)size);
		for (int i = 0; i < size; i++)
		{
			block[i] = 0;
		}
		return block;
	}

	// A native string in a 28-byte slot: inline below 16 characters, else on the heap.
	static AnsiString* Put(byte* slot, string text)
	{
		int length = text.Length;
		// Example: "short" (5 characters) sits inline with capacity 15. The 26-character Long gets
		// a 27-byte heap block, whose address goes in the first four bytes, with size and capacity
		// both 26.
		byte* chars = length < 16 ? slot : Block(length + 1);
		for (int i = 0; i < length; i++)
		{
			chars[i] = (byte)text[i];
		}
		chars[length] = 0;
		if (length >= 16)
		{
			*(int*)slot = (int)chars;
		}
		*(int*)(slot + 16) = length;
		*(int*)(slot + 20) = length < 16 ? 15 : length;
		return (AnsiString*)slot;
	}

	static string Text(void* text)
	{
		byte* slot = (byte*)text;
		// Reads the size at offset 16 and the capacity at offset 20, and takes the characters from
		// the slot itself or from the pointer in its first word.
		return new string((sbyte*)(*(uint*)(slot + 20) < 16 ? slot : *(byte**)slot), 0, *(int*)(slot + 16));
	}

	static XPathNavigator Nav() => new XPathDocument(new StringReader("<a/>")).CreateNavigator();

	/// <summary>
	/// Each call allocates a new GCHandle, so one navigator can have several distinct handle
	/// values.
	/// </summary>
	static int Handle(object target) => (int)GCHandle.ToIntPtr(GCHandle.Alloc(target));

	static object Target(void* handle) => Module1.GetGcTarget((GcHandleRef*)handle);

	/// <summary>
	/// A 36-byte navigator entry holds the string in bytes 0 to 27, a GC handle at 28, and two
	/// marker bytes at 32 and 33, so entries can be told apart after they move.
	/// </summary>
	static void Entry(byte* slot, string text, XPathNavigator navigator, int flag)
	{
		Put(slot, text);
		*(int*)(slot + 28) = Handle(navigator);
		slot[32] = (byte)flag;
		slot[33] = (byte)(flag + 1);
	}

	/// <summary>
	/// A vector's first three words are begin, end and end of storage, and capacity counts the
	/// 28-byte elements between the first and the third.
	/// </summary>
	static int Capacity(void* vector) => (*((int*)vector + 2) - *(int*)vector) / 28;

	static void AssertEmpty(void* owner, int count)
	{
		for (int i = 0; i < count; i++)
		{
			Assert.Equal(0, ((int*)owner)[i]);
		}
	}

	// A list: head sentinel at 0, size at 4; nodes: next 0, prev 4, string 8.
	static byte* List(params string[] texts)
	{
		// The sentinel's next and prev pointing at itself is the empty list. Each text is linked
		// in just before the sentinel, so the list keeps the given order.
		byte* list = Block(12), head = Block(36);
		*(int*)list = (int)head;
		*(int*)head = *(int*)(head + 4) = (int)head;
		foreach (string text in texts)
		{
			byte* node = Block(36), last = *(byte**)(head + 4);
			Put(node + 8, text);
			*(int*)node = (int)head;
			*(int*)(node + 4) = (int)last;
			*(int*)last = *(int*)(head + 4) = (int)node;
			*(int*)(list + 4) += 1;
		}
		return list;
	}

	static string Texts(byte* list)
	{
		Position end;
		// The loop treats what CopyFlHandle writes as the sentinel: it starts at the sentinel's
		// next node and stops when it comes back to it.
		Module1.CopyFlHandle((FlagHolder*)list, &end);
		string texts = "";
		for (int node = **(int**)&end; node != *(int*)&end; node = *(int*)node)
		{
			texts += Text(Module1.GetFzString((Position*)&node)) + ",";
		}
		return texts;
	}

	// A map (head at 4, size at 8) over a balanced tree of the nodes, in order.
	static byte* Map(int nodeSize, int nil, byte*[] nodes)
	{
		// The byte at offset nil marks the head. Nodes keep left at 0, parent at 4 and right at 8.
		// The head keeps the root as its parent, the first node as its left and the last node as
		// its right.
		byte* head = Block(nodeSize), map = Block(12);
		head[nil] = 1;
		for (int i = 0; i < nodes.Length; i++)
		{
			nodes[i] = Block(nodeSize);
		}
		*(int*)(head + 4) = (int)Link(nodes, 0, nodes.Length, head, head);
		*(int*)head = (int)nodes[0];
		*(int*)(head + 8) = (int)nodes[nodes.Length - 1];
		*(int*)(map + 4) = (int)head;
		*(int*)(map + 8) = nodes.Length;
		return map;
	}

	static byte* Link(byte*[] nodes, int low, int high, byte* parent, byte* head)
	{
		if (low == high)
		{
			return head;
		}
		// With five nodes, node 2 is the root, with children node 1 (left child node 0) and node 4
		// (left child node 3). Empty ranges link to the head, so an in-order walk visits nodes 0
		// to 4.
		int middle = (low + high) / 2;
		byte* node = nodes[middle];
		*(int*)(node + 4) = (int)parent;
		*(int*)node = (int)Link(nodes, low, middle, node, head);
		*(int*)(node + 8) = (int)Link(nodes, middle + 1, high, node, head);
		return node;
	}

	const string Long = "a text longer than fifteen";

	[Fact]
	public void StringVectorPushesCopiesAndReleases()
	{
		var vector = (NativeSizedRef*)Block(16);
		byte* values = Block(56), copies = Block(56);
		Module1.PushBackMoved(vector, Put(values, "short"));
		Module1.PushBackCopy(vector, Put(values + 28, Long));
		Assert.Equal("", Text(values));
		Assert.Equal(Long, Text(values + 28));
		Assert.Equal("short", Text(Module1.GetStringAt(vector, 0)));
		Assert.Equal(Long, Text(Module1.GetStringAt(vector, 1)));
		AnsiString* first = Module1.GetStringAt(vector, 1), last = Module1.GetStringAt(vector, 2);
		// Copies the elements from index 0 up to index 2, the end position, into raw slots, and
		// returns the slot after the last copy, 56 bytes on.
		AnsiString* end = Module1.CopyStringRange(vector, Module1.GetStringAt(vector, 0), last, (AnsiString*)copies);
		Assert.True((byte*)end == copies + 56);
		Assert.Equal("short" + Long, Text(copies) + Text(copies + 28));
		Module1.DestroyRange(vector, (AnsiString*)copies, end);
		// The destroyed second slot is back to the empty inline state: capacity 15 at offset 48,
		// which is 28 plus 20.
		Assert.Equal(15, *(int*)(copies + 48));
		// The TokenRef overload makes the same copy, here of only the element at index 1.
		end = Module1.CopyTokenRange(vector, *(TokenRef*)&first, *(TokenRef*)&last, (AnsiString*)copies);
		Assert.True((byte*)end == copies + 28);
		Assert.Equal(Long, Text(copies));
		Module1.FreeString((AnsiString*)copies);
		Module1.FreeString((AnsiString*)(values + 28));
		Module1.ReleaseStringVector(vector);
		AssertEmpty(vector, 3);
		Module1.FreeMemory(values);
		Module1.FreeMemory(copies);
		Module1.FreeMemory(vector);
	}

	[Fact]
	public void PushingOwnElementWhileGrowingKeepsItsText()
	{
		var vector = (NativeSizedRef*)Block(16);
		byte* value = Block(28);
		string[] texts = { "zero", Long, "two" };
		for (int i = 0; i < 3; i++)
		{
			Module1.PushBackMoved(vector, Put(value, texts[i]));
			// Capacity goes 1, 2, 3 here, then 4 and 6 below.
			Assert.Equal(i + 1, Capacity(vector));
		}
		// Full: the element is found again in the new buffer before it is moved.
		Module1.PushBackMoved(vector, Module1.GetStringAt(vector, 1));
		Assert.Equal(4, Capacity(vector));
		Assert.Equal(Long, Text(Module1.GetStringAt(vector, 3)));
		// Element 1 was moved out to index 3, so its own slot now reads empty.
		Assert.Equal("zero,,two", Text(Module1.GetStringAt(vector, 0)) + "," + Text(Module1.GetStringAt(vector, 1)) + "," + Text(Module1.GetStringAt(vector, 2)));
		// Growth is by half the capacity once that is more than one more.
		Module1.PushBackMoved(vector, Put(value, "four"));
		Assert.Equal(6, Capacity(vector));
		Assert.Equal(Long, Text(Module1.GetStringAt(vector, 3)));
		Assert.Equal("four", Text(Module1.GetStringAt(vector, 4)));
		Module1.ReleaseStringVector(vector);
		Module1.FreeMemory(value);
		Module1.FreeMemory(vector);
	}

	[Fact]
	public void NavigatorEntriesKeepTheirNavigators()
	{
		var items = Module1.InitItemVector((ItemVector*)Block(16));
		XPathNavigator[] navigators = { Nav(), Nav() };
		byte* sources = Block(72);
		for (int i = 0; i < 2; i++)
		{
			// These texts have 19 characters, so each entry keeps its string on the heap.
			Entry(sources + i * 36, "entry on the heap " + i, navigators[i], i);
			Module1.PushBackItem(items, (NameTable.Entry*)(sources + i * 36));
		}
		// Full at two: the entry is found again in the new buffer before it is copied.
		Module1.PushBackItem(items, Module1.GetItemAt(items, 0));
		for (int i = 0; i < 3; i++)
		{
			byte* item = (byte*)Module1.GetItemAt(items, (uint)i);
			Assert.Equal("entry on the heap " + i % 2, Text(item));
			Assert.Same(navigators[i % 2], Target(item + 28));
			// Each pushed item owns a new GC handle to the same navigator, and its marker bytes
			// were copied as well.
			Assert.NotEqual(*(int*)(sources + i % 2 * 36 + 28), *(int*)(item + 28));
			Assert.Equal(i % 2, item[32]);
			Assert.Equal(i % 2 + 1, item[33]);
		}
		byte* first = (byte*)Module1.GetItemAt(items, 0);
		int handle = *(int*)(first + 28);
		Assert.NotEqual(handle, *(int*)((byte*)Module1.GetItemAt(items, 2) + 28));
		// Besides moving the text, the move keeps the target's own handle value and repoints it at
		// the source's navigator.
		Module1.MoveNavigatorSlot((NavigatorSlot*)first, (NavigatorSlot*)Module1.GetItemAt(items, 1));
		Assert.Equal(handle, *(int*)(first + 28));
		Assert.Same(navigators[1], Target(first + 28));
		Assert.Equal("entry on the heap 1", Text(first));
		Module1.SetGcTarget((GcHandleRef*)(first + 28), navigators[0]);
		Assert.Same(navigators[0], Target(first + 28));
		Module1.ReleaseItemVector(items);
		AssertEmpty(items, 3);
		// The sources still own their heap strings and handles after being copied, so they are
		// destroyed on their own.
		Module1.DestroyItemRange(items, (NameTable.Entry*)sources, (NameTable.Entry*)(sources + 72));
		Module1.FreeMemory(sources);
		Module1.FreeMemory(items);
	}

	[Fact]
	public void RotationOfSixByTwoBringsTheMiddleToTheFront()
	{
		byte* slots = Block(216);
		var navigators = new XPathNavigator[6];
		for (int i = 0; i < 6; i++)
		{
			Entry(slots + i * 36, i == 3 ? Long : "slot " + i, navigators[i] = Nav(), i);
		}
		int distance = 0;
		// The middle pointer is the third slot, 72 bytes in. Rotating brings it to the front,
		// giving slots 2, 3, 4, 5, 0, 1.
		Module1.RotateNavigatorSlots((NavigatorSlot*)slots, (NavigatorSlot*)(slots + 72), (NavigatorSlot*)(slots + 216), &distance, null);
		int[] order = { 2, 3, 4, 5, 0, 1 };
		for (int i = 0; i < 6; i++)
		{
			byte* slot = slots + i * 36;
			Assert.Equal(order[i] == 3 ? Long : "slot " + order[i], Text(slot));
			Assert.Same(navigators[order[i]], Target(slot + 28));
			// Marker byte 33 confirms that each entry moved whole, including slot 3 with its heap
			// text.
			Assert.Equal(order[i] + 1, slot[33]);
		}
		Module1.DestroyItemRange(null, (NameTable.Entry*)slots, (NameTable.Entry*)(slots + 216));
		Module1.FreeMemory(slots);
	}

	[Fact]
	public void HandleCopiesReachTheSameNavigatorsThroughNewHandles()
	{
		XPathNavigator[] navigators = { Nav(), Nav() };
		int* sources = (int*)Block(8), last = sources + 2, copies = (int*)Block(16);
		sources[0] = Handle(navigators[0]);
		sources[1] = Handle(navigators[1]);
		var vector = (Iterator*)Block(16);
		// Each overload copies two handles and returns the slot past the last copy.
		Assert.True(Module1.CopyHandleRange(vector, (ValueTarget*)sources, (ValueTarget*)last, (ValueTarget*)copies) == (ValueTarget*)(copies + 2));
		Assert.True(Module1.CopyHandleRange(vector, *(PrHandle*)&sources, *(PrHandle*)&last, (ValueTarget*)(copies + 2)) == (ValueTarget*)(copies + 4));
		for (int i = 0; i < 4; i++)
		{
			Assert.NotEqual(sources[i % 2], copies[i]);
			Assert.Same(navigators[i % 2], Target(copies + i));
		}
		// Copying one source twice gives two distinct handle values.
		Assert.NotEqual(copies[0], copies[2]);
		*(int*)vector = (int)copies;
		((int*)vector)[1] = ((int*)vector)[2] = (int)(copies + 4);
		// The copies buffer becomes the vector's storage, with end and capacity at four handles,
		// so it is not freed separately.
		Module1.DisposeHandleVector(vector);
		AssertEmpty(vector, 3);
		Module1.FreeGcHandle((GcHandleRef*)sources);
		Module1.FreeGcHandle((GcHandleRef*)(sources + 1));
		Module1.FreeMemory(sources);
		Module1.FreeMemory(vector);
	}

	[Fact]
	public void RangeIsInsertedBeforeAPositionInOrder()
	{
		byte* target = List("a", "d"), source = List("x", "b", Long, "y"), copy = Block(12);
		int head = *(int*)target, sourceHead = *(int*)source;
		// where is the node after "a", which is "d". x is the source's first node, b its second,
		// and y its last, read through the sentinel's prev.
		int where = *(int*)*(int*)head, x = *(int*)sourceHead, b = *(int*)x, y = *(int*)(sourceHead + 4);
		// Copies of the source nodes from b up to but not including y, that is b and Long, go in
		// before d. The source is unchanged.
		Module1.InvokeFl((FlagHolder*)target, *(Position*)&where, *(Position*)&b, *(Position*)&y);
		// The range from x up to b holds only x, and inserting it before the sentinel appends it.
		Module1.SetSpanSlot((SlotSetter*)target, *(SpanArg*)&head, *(SpanArg*)&x, *(SpanArg*)&b);
		Assert.Equal("a,b," + Long + ",d,x,", Texts(target));
		Assert.Equal(5, *(int*)(target + 4));
		Assert.Equal("x,b," + Long + ",y,", Texts(source));
		// Builds a separate list, with its own sentinel, that holds copies of the same five texts.
		Module1.InitPairNodeRef(null, (PairNodeRef*)copy, (PairNodeRef*)target);
		Assert.NotEqual(head, *(int*)copy);
		Assert.Equal(Texts(target), Texts(copy));
		Assert.Equal(5, *(int*)(copy + 4));
		foreach (byte* list in new[] { target, source, copy })
		{
			Module1.FreePairNodeRef((PairNodeRef*)list);
			AssertEmpty(list, 2);
			Module1.FreeMemory(list);
		}
	}

	[Fact]
	public void MapsWalkInOrderAndReleaseEveryNode()
	{
		var nodes = new byte*[5];
		byte* map = Map(58, 57, nodes), value = Block(28);
		for (int i = 0; i < 5; i++)
		{
			Put(nodes[i] + 12, i == 2 ? Long : "key " + i);
		}
		// Node 3's value at offset 40 is a string vector holding one heap string, which the
		// release must dispose too.
		Module1.PushBackMoved((NativeSizedRef*)(nodes[3] + 40), Put(value, Long));
		string walk = "";
		// The walk starts at the head's left link, which is the first node.
		int node = **(int**)(map + 4);
		for (; node != *(int*)(map + 4); Module1.AdvanceStringListIterator((Handle8*)&node))
		{
			walk += Text(Module1.NodeKey((nc.NcBlock*)node)) + ",";
		}
		Assert.Equal("key 0,key 1," + Long + ",key 3,key 4,", walk);
		// Advancing from the head leaves it at the head.
		Module1.AdvanceStringListIterator((Handle8*)&node);
		Assert.Equal(*(int*)(map + 4), node);
		Module1.DisposeStringListMap((ComWrapper*)map);
		AssertEmpty(map + 4, 2);
		Module1.FreeMemory(map);

		// Here each node holds two heap strings, at 12 and 40.
		map = Map(70, 69, nodes);
		for (int i = 0; i < 5; i++)
		{
			Put(nodes[i] + 12, "first " + i);
			Put(nodes[i] + 40, Long);
		}
		Module1.ReleaseWriter((WriterOwner*)map);
		AssertEmpty(map + 4, 2);
		Module1.FreeMemory(map);

		map = Map(98, 97, nodes);
		for (int i = 0; i < 5; i++)
		{
			Put(nodes[i] + 12, "first " + i);
			Put(nodes[i] + 40, Long);
			Put(nodes[i] + 68, Long);
		}
		Module1.FreeTreeNodeRef((TreeNodeRef*)map);
		AssertEmpty(map + 4, 2);
		Module1.FreeMemory(map);

		map = Map(46, 45, nodes);
		for (int i = 0; i < 5; i++)
		{
			Put(nodes[i] + 12, Long);
			*(int*)(nodes[i] + 40) = Handle(Nav());
		}
		// ClearPairHost empties the tree but keeps the head: its three links point back at itself
		// and the size is 0, so the test frees the head itself.
		Module1.ClearPairHost((PairHost*)map);
		int head = *(int*)(map + 4);
		Assert.Equal(new[] { head, head, head, 0 }, new[] { *(int*)head, *(int*)(head + 4), *(int*)(head + 8), *(int*)(map + 8) });
		Module1.FreeMemory((void*)head);
		Module1.FreeMemory(map);
		Module1.FreeMemory(value);
	}

	[Fact]
	public void ReleaseDropsEachNodesSharedKeyOnce()
	{
		byte* text = Block(2), list = List(), pair = Block(12);
		text[0] = (byte)'k';
		KeyRef key;
		Module1.CreateAnsi(&key, (sbyte*)text);
		// key's first word is the shared block, whose reference count is at offset 8. The pair
		// holds that block at 0, and at 4 a copy of the empty list's sentinel and size.
		int block = *(int*)&key;
		*(int*)pair = block;
		*(long*)(pair + 4) = *(long*)list;
		var nodes = new byte*[4];
		byte* map = Map(30, 29, nodes);
		foreach (byte* node in nodes)
		{
			// Initialising a node's value from the pair copies the list under a new sentinel and
			// adds one reference to the key block.
			Module1.InitNodeSlot(null, Module1.NodeValue((NodeEntry*)node), (SlotRef*)pair);
			Assert.NotEqual(*(int*)list, *(int*)(node + 16));
		}
		// The count is key's own reference plus one for each of the four nodes.
		Assert.Equal(5, *(int*)(block + 8));
		Module1.ReleaseOwner((OwnerRef*)map);
		// Releasing the map drops one reference per node, leaving only key's.
		Assert.Equal(1, *(int*)(block + 8));
		AssertEmpty(map + 4, 2);
		Module1.ReleaseStringHandle(&key);
		Module1.FreePairNodeRef((PairNodeRef*)list);
		Module1.FreeMemory(list);
		Module1.FreeMemory(pair);
		Module1.FreeMemory(map);
		Module1.FreeMemory(text);
	}
}
