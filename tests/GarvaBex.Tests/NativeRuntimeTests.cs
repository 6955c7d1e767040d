/*
 * Checks Module1's runtime helpers on hand-made memory: a BSTR holder, a pool that chains its
 * blocks, byte and GUID comparison, overflow-checked addition, and the guards that turn a null
 * held pointer or a failing result code into an exception. Pointer-sized fields are read and
 * written as 4-byte ints.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class NativeRuntimeTests
{
	[Fact]
	public void BstrHolderReturnsACopyAndKeepsItsTextOnSelfAssignment()
	{
		BstrHandle* handle = (BstrHandle*)Marshal.AllocHGlobal(4);
		*(int*)handle = 0;
		Assert.True(Module1.GetStringPointer(handle) == null);
		fixed (char* text = "probe")
		{
			Module1.AssignBstr(handle, text);
		}
		char* held = *(char**)handle;
		Module1.AssignBstr(handle, held);
		// Assigning the holder its own text keeps the same BSTR.
		Assert.True(held == *(char**)handle);
		char* copy = Module1.GetStringPointer(handle);
		Assert.True(copy != held);
		Assert.Equal("probe", new string(copy));
		// Five UTF-16 characters make 10 bytes.
		Assert.Equal(10u, Module1.GetBstrByteLength(copy));
		Module1.FreeBstr((uint)copy);
		Module1.AssignBstr(handle, null);
		Assert.Equal(0, *(int*)handle);
		Module1.ReleaseBstr(handle);
		Marshal.FreeHGlobal((IntPtr)handle);
	}

	[Fact]
	public void MemoryPoolLinksBlocksAndRefusesAnOversizeRequest()
	{
		MemoryPool* pool = (MemoryPool*)Marshal.AllocHGlobal(4);
		*(int*)pool = 0;
		byte* first = (byte*)Module1.AllocateBlock(pool, 100u);
		byte* second = (byte*)Module1.AllocateBlock(pool, 1u);
		// Each block has an 8-byte header before the returned memory, and the header's first word
		// links to the previous block. The pool points at the newest header, so the chain is
		// second, then first, then 0.
		Assert.True(*(byte**)pool == second - 8);
		Assert.True(*(byte**)(second - 8) == first - 8);
		Assert.Equal(0, *(int*)(first - 8));
		first[99] = 1;
		// Adding the 8-byte header to this size overflows 32 bits. This fails with the code
		// AddUintChecked returns below, and the pool is left unchanged.
		var error = Assert.Throws<COMException>(() => Module1.AllocateBlock(pool, uint.MaxValue - 7u));
		Assert.Equal(-2147024362, error.ErrorCode);
		Assert.True(*(byte**)pool == second - 8);
		Module1.FreeMemory(second - 8);
		Module1.FreeMemory(first - 8);
		Marshal.FreeHGlobal((IntPtr)pool);
	}

	[Fact]
	public void BytesAndGuidsCompareAndCopy()
	{
		byte* left = stackalloc byte[4] { 1, 2, 0x80, 4 };
		byte* right = stackalloc byte[4] { 1, 2, 0x7f, 9 };
		// 0x80 ranks above 0x7f, so bytes compare as unsigned, with a result of -1, 0 or 1.
		Assert.Equal(1, Module1.CompareBytes((sbyte*)left, (sbyte*)right, 4u));
		Assert.Equal(-1, Module1.CompareBytes((sbyte*)right, (sbyte*)left, 4));
		Assert.Equal(0, Module1.CompareBytes((sbyte*)left, (sbyte*)right, 2u));
		Assert.Equal(0, Module1.CompareBytes(null, null, 0u));
		Assert.True(Module1.CopyBytes((sbyte*)right, (sbyte*)left, 3u) == (sbyte*)right);
		Assert.Equal(0, Module1.CompareBytes((sbyte*)left, (sbyte*)right, 3u));
		// Only the three requested bytes are copied, so byte 3 keeps its 9.
		Assert.Equal(9, right[3]);

		System.Guid unknown = new System.Guid("00000000-0000-0000-C000-000000000046");
		System.Guid other = new System.Guid("00000000-0000-0000-C000-000000000047");
		Guid* native = (Guid*)&unknown;
		Assert.Equal(1, Module1.IsUnknownGuid(native));
		// A GUID that differs only in its last byte is rejected.
		Assert.Equal(0, Module1.IsUnknownGuid((Guid*)&other));
		Assert.Equal(0, Module1.GuidsEqual(native, (Guid*)&other));
		Assert.Equal(unknown, Module1.ReadGuid(native));
		System.Guid copy = Module1.ReadGuid(native);
		Assert.Equal(1, Module1.GuidsEqual(native, (Guid*)&copy));
	}

	[Fact]
	public void AddUintCheckedReportsOverflowWithoutWriting()
	{
		uint sum = 7u;
		Assert.Equal(0, Module1.AddUintChecked(&sum, uint.MaxValue - 1u, 1u));
		Assert.Equal(uint.MaxValue, sum);
		// On overflow the error code comes back and the sum keeps its last value.
		Assert.Equal(-2147024362, Module1.AddUintChecked(&sum, uint.MaxValue, 1u));
		Assert.Equal(uint.MaxValue, sum);
	}

	[Fact]
	public void NullPointersRaiseEPointerAndOutOfMemoryRaisesOutOfMemoryException()
	{
		int* empty = stackalloc int[1] { 0 };
		Assert.Equal(-2147467261, Assert.Throws<COMException>(() => Module1.GetRequiredGg((RequiredHandle*)empty)).ErrorCode);
		Assert.Equal(-2147467261, Assert.Throws<COMException>(() => Module1.ReadNonNullJ7((InterfacePtrA*)empty)).ErrorCode);
		Assert.Equal(-2147467261, Assert.Throws<COMException>(() => Module1.GetRequiredQ1((HandleQ1Ptr*)empty)).ErrorCode);
		int target = 12;
		Assert.True(Module1.GetRequiredCookie((CookieHandle*)&target) == (CookieTarget*)12);
		// This code becomes an OutOfMemoryException, while other failures are raised as a
		// COMException carrying their code.
		Assert.Throws<OutOfMemoryException>(() => Module1.ThrowIfFailed(-2147024882));
		Assert.Equal(-2147024809, Assert.Throws<COMException>(() => Module1.ThrowIfFailed(-2147024809)).ErrorCode);

		int* cookie = stackalloc int[1] { 5 };
		Assert.Throws<COMException>(() => Module1.SetIntIfZero((CookieHandle*)cookie, 3));
		// The cell held 5, so the call throws, and afterwards the cell reads 0.
		Assert.Equal(0, *cookie);
		uint flag = 0u;
		// Given a target, TrySetTrue writes 1 and returns 0. With null it returns the code the
		// null guards raise.
		Assert.Equal(0, Module1.TrySetTrue(null, &flag));
		Assert.Equal(1u, flag);
		Assert.Equal(-2147467261, Module1.TrySetTrue(null, null));
	}
}
