using System;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class NativeRuntimeTests
{
	[Fact]
	public void PointerSizeIs32Bits()
	{
		Assert.Equal(4, IntPtr.Size);
	}
}
