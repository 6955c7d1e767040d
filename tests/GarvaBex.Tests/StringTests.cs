/*
 * Tests Module1's 28-byte AnsiString, the reference-counted string blocks reached through KeyRef
 * cells, and variant setup. S builds each string from C text and records its slot. Dispose frees
 * every string's contents with FreeString before freeing the slots and the C texts. Long has 28
 * characters and starts with "abcab", so every search gives the same result for the inline and
 * heap cases.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class StringTests : IDisposable
{
	const string Long = "abcab and a longer heap text";
	readonly List<IntPtr> memory = new List<IntPtr>();
	readonly List<IntPtr> strings = new List<IntPtr>();

	sbyte* C(string text)
	{
		IntPtr chars = Marshal.StringToHGlobalAnsi(text);
		memory.Add(chars);
		return (sbyte*)chars;
	}

	AnsiString* S(string text)
	{
		IntPtr value = Marshal.AllocHGlobal(28);
		strings.Add(value);
		return Module1.SetAnsiText((AnsiString*)value, C(text));
	}

	static sbyte* Chars(AnsiString* s) => *(uint*)((byte*)s + 20) >= 16 ? *(sbyte**)s : (sbyte*)s;

	static string T(AnsiString* s) => new string(Chars(s), 0, *(int*)((byte*)s + 16));

	/// <summary>
	/// A KeyRef cell holds the block address, and the block's reference count is at offset 8.
	/// </summary>
	static int Count(int handle) => *(int*)(handle + 8);

	public void Dispose()
	{
		strings.ForEach(s => Module1.FreeString((AnsiString*)s));
		strings.ForEach(Marshal.FreeHGlobal);
		memory.ForEach(Marshal.FreeHGlobal);
	}

	[Theory]
	[InlineData("abcab")]
	[InlineData(Long)]
	public void AnsiStringsKeepShortAndLongTexts(string text)
	{
		AnsiString* a = S(text), b = S(""), c = S("");
		Module1.CloneString(b, a);
		Assert.True(Module1.IsEqualString(a, b));
		Module1.MoveString(c, b);
		Assert.Equal(text, T(c));
		Assert.Equal("", T(b));
		// After the move b is empty, which sorts before any text.
		Assert.True(Module1.IsLessThan(null, b, a));
		Assert.False(Module1.IsLessThan(null, a, c));
		Assert.Equal(1u, Module1.Find(a, C("bc"), 0));
		// Searching back from npos starts at the end, and the last "ab" begins at 3.
		Assert.Equal(3u, Module1.ReverseFind(a, C("ab"), uint.MaxValue));
		Assert.Equal(2u, Module1.FindFirstOf(a, C("xc"), 0));
		Assert.Equal(4u, Module1.FindLastOf(a, C("qb"), uint.MaxValue));
		Assert.True(Module1.EqualsAnsi(a, C(text)));
		Assert.False(Module1.EqualsAnsi(a, C("abca")));
		Assert.Equal(0, Module1.CompareWith(a, 0, uint.MaxValue, c));
		// Replaces the two characters at 1, "bc", with three.
		Module1.ReplaceAnsi(c, 1, 2, C("XYZ"));
		Assert.Equal("aXYZ" + text.Substring(3), T(c));
		Module1.CloneStringSpan(b, a);
		Module1.CloneStringSpan(b, a);
		// CloneStringSpan appends a to b, so two calls on the empty b give the text twice.
		Assert.Equal(text + text, T(b));
		Module1.FreeString(c);
		Assert.Equal("", T(c));
	}

	[Fact]
	public void PositionsPastTheEndGiveNposOrRaise()
	{
		AnsiString* s = S("abcb"), empty = S("");
		uint npos = uint.MaxValue;
		// A search may start at the size itself, 4, where an empty needle matches, but not beyond
		// it.
		Assert.Equal(4u, Module1.Find(s, C(""), 4));
		Assert.Equal(npos, Module1.Find(s, C(""), 5));
		Assert.Equal(npos, Module1.Find(s, C("b"), 4));
		Assert.Equal(npos, Module1.Find(s, C("abcbb"), 0));
		Assert.Equal(4u, Module1.ReverseFind(s, C(""), npos));
		// A backward match must start at or before the given position, so the "b" at 3 is skipped.
		Assert.Equal(1u, Module1.ReverseFind(s, C("b"), 2));
		Assert.Equal(npos, Module1.ReverseFind(s, C("bc"), 0));
		Assert.Equal(npos, Module1.FindFirstOf(s, C("a"), 1));
		Assert.Equal(npos, Module1.FindFirstOf(s, C("a"), npos));
		Assert.Equal(0u, Module1.FindLastOf(s, C("a"), npos));
		Assert.Equal(1u, Module1.FindLastOf(s, C("b"), 2));
		Assert.Equal(npos, Module1.FindLastOf(empty, C("a"), npos));
		Assert.Equal(0, Module1.CompareWith(s, 2, npos, S("cb")));
		// With count 1 the compared part is "c", a prefix of "cb", so it sorts first.
		Assert.Equal(-1, Module1.CompareWith(s, 2, 1, S("cb")));
		Assert.Equal(1, Module1.CompareWith(s, 0, npos, S("abc")));
		Assert.Equal(-1, Module1.CompareWith(s, 1, npos, S("c")));
		// Offset 4, equal to the size, is accepted, but 5 throws.
		Assert.Throws<ArgumentOutOfRangeException>(() => Module1.CompareWith(s, 5, 0, empty));
		Assert.Throws<ArgumentOutOfRangeException>(() => Module1.ReplaceAnsi(s, 5, 0, C("x")));
		Module1.ReplaceAnsi(s, 4, npos, C("!"));
		// npos as the count takes everything to the end, so "abcb!" becomes "a".
		Module1.ReplaceAnsi(s, 1, npos, C(""));
		Assert.Equal("a", T(s));
	}

	[Fact]
	public void TextInsideItsOwnBufferStaysRight()
	{
		AnsiString* heap = S(Long), inline = S("0123456789");
		Module1.SetAnsiCopy(heap, Chars(heap) + 6);
		Assert.Equal(Long.Substring(6), T(heap));
		Module1.CopyIntoString(inline, inline);
		// Appending the inline string to itself gives 20 characters, more than fit inline, while
		// it reads from its old buffer.
		Module1.AssignSpan(inline, inline);
		Assert.Equal("01234567890123456789", T(inline));
		Module1.AssignSpan(heap, heap);
		Assert.Equal(Long.Substring(6) + Long.Substring(6), T(heap));
		AnsiString* s = S("0123456789");
		// Replacing "2" with the text from index 1, "123456789", gives the 18 characters
		// "011234567893456789".
		Module1.ReplaceAnsi(s, 2, 1, Chars(s) + 1);
		Assert.Equal("01123456789" + "3456789", T(s));
		// The source "789" sits at 15 to 17, after the 12 replaced characters, so the result is
		// "789" plus the remaining "456789".
		Module1.ReplaceAnsi(s, 0, 12, Chars(s) + 15);
		Assert.Equal("789456789", T(s));
		AnsiString* moved = S(Long);
		Module1.MoveString(S(""), moved);
		// A moved-from string is empty and can still be appended to.
		Module1.AssignSpan(moved, S(Long));
		Assert.Equal(Long, T(moved));
	}

	[Fact]
	public void SharedWideStringsJoinCompareAndCount()
	{
		int a = 0, b = 0, c = 0, d = 0, cell = 0;
		KeyRef* A = (KeyRef*)&a, B = (KeyRef*)&b, C2 = (KeyRef*)&c, D = (KeyRef*)&d;
		Module1.CreateAnsi(A, C("ab"));
		fixed (char* wide = "abc")
		{
			char* bstr = Module1.AllocBstr(wide);
			Module1.CreateWide(B, bstr, true);
			// B keeps reading "abc" below, after this BSTR is freed.
			Module1.FreeBstr((uint)bstr);
		}
		Assert.True(Module1.IsLess(null, A, B));
		Assert.Equal(-1, Module1.CompareBlocks((KeyRef.StringBlock*)a, (KeyRef.StringBlock*)b));
		Module1.AssignHandle(A, B);
		Assert.Equal("ababc", new string(Module1.GetAnsiPointer(A)));
		Module1.AssignAnsi(C2, C("ababc"));
		Assert.True(Module1.AreHandlesEqual(A, C2));
		Module1.CopyHandle(D, C2);
		Assert.Equal(2, Count(c));
		// D drops its share of c's block and joins b's.
		Module1.MoveHandle(D, B);
		Assert.Equal(1, Count(c));
		Assert.Equal(2, Count(b));
		Module1.InitCellArray(null, (KeyRef*)&cell, B);
		Assert.Equal(3, Count(b));
		Module1.ClearCellArrayItem(null, (KeyRef*)&cell);
		// ClearCellArrayItem dropped the cell's reference and CopyCounter added one, so the count
		// stays at 3.
		Module1.CopyCounter((CounterRef*)&cell, B);
		Assert.Equal(3, Count(b));
		Module1.ClearCounter((CounterRef*)&cell);
		Assert.Equal(0, cell);
		Assert.Equal(2, Count(b));
		foreach (KeyRef* handle in new[] { A, B, C2, D })
		{
			Module1.ReleaseStringHandle(handle);
		}
		Assert.Equal(0, a | b | c | d);
	}

	[Fact]
	public void HandlesJoinWithThemselvesAndNullSortsFirst()
	{
		int a = 0, empty = 0, other = 0;
		KeyRef* A = (KeyRef*)&a, E = (KeyRef*)&empty, O = (KeyRef*)&other;
		Module1.CreateAnsi(A, C("xy"));
		// Appending a handle to itself doubles it, and appending an empty handle changes nothing.
		Module1.AssignHandle(A, A);
		Module1.AssignHandle(A, E);
		Assert.Equal("xyxy", new string(Module1.GetAnsiPointer(A)));
		Assert.True(Module1.IsLess(null, E, A));
		Assert.False(Module1.IsLess(null, A, E));
		Assert.True(Module1.AreHandlesEqual(E, O));
		Module1.AssignHandle(O, A);
		Assert.True(Module1.AreHandlesEqual(O, A));
		int cells = 0;
		Module1.CopyHandle(E, A);
		Module1.InitCellArray(null, (KeyRef*)&cells, A);
		Assert.Equal(3, Count(a));
		Module1.ReleaseStringHandle(E);
		Module1.ClearCellArrayRange((KeyRef*)&cells, (KeyRef*)(&cells + 1), null, default);
		Assert.Equal(0, cells);
		Assert.Equal(1, Count(a));
		// Drops A's last reference through the block itself, and ReleaseBlock returns 0 for it.
		Assert.Equal(0u, Module1.ReleaseBlock((KeyRef.StringBlock*)a));
		Module1.ReleaseStringHandle(O);
	}

	[Fact]
	public void VariantsOfTypes3_10_11()
	{
		long* v = stackalloc long[2], w = stackalloc long[2];
		// Types 3 and 10 store the type in the first two bytes and the value at offset 8.
		Module1.InitVariant((Variant*)v, 7, 3);
		Assert.Equal(3, *(short*)v);
		Assert.Equal(7, *(int*)(v + 1));
		Module1.InitVariant((Variant*)v, 5, 10);
		Assert.Equal(10, *(short*)v);
		Assert.Equal(5, *(int*)(v + 1));
		Module1.InitVariant((Variant*)v, 5, 11);
		// Type 11 stores the nonzero value as -1 in two bytes at offset 8.
		Assert.Equal(-1, *(short*)(v + 1));
		Module1.CopyGkValue((ValueBox*)w, (ValueBox*)v);
		Module1.CopyGkValue((ValueBox*)w, (ValueBox*)w);
		Assert.Equal(v[0], w[0]);
		Assert.Equal(v[1], w[1]);
		Module1.SetUshortValue(null, (VariantBase*)w, 3);
		Assert.Equal(3, *(short*)w);
		Module1.ClearVariant((Variant*)v);
		Assert.Equal(0, *(short*)v);
		var error = Assert.Throws<COMException>(() => Module1.InitVariant((Variant*)v, 1, 8));
		Assert.Equal(-2147024809, error.ErrorCode);
	}
}
