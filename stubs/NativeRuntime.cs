// Stand-in for the Windows DLL entry points that the native half of the assembly called. It
// replaces, from the C runtime: malloc, free, operator new and delete, memcpy, memmove, atexit and
// the _com_issue_error of comsupp; from oleaut32: SysAllocString, SysAllocStringByteLen, SysStringLen,
// SysStringByteLen, SysFreeString, VariantClear and comsupp's ConvertStringToBSTR and
// ConvertBSTRToString; from kernel32: InterlockedIncrement, InterlockedDecrement and CloseHandle.
// Memory comes from Marshal.AllocHGlobal; a BSTR is a 4-byte byte-length prefix followed by UTF-16
// text and a 2-byte terminator, and points at the text; CloseHandle is libc's close().
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal partial class Module1
{
	internal static unsafe void* AllocateMemory(uint size)
	{
		return (void*)Marshal.AllocHGlobal(new IntPtr((long)size));
	}

	internal static unsafe void FreeMemory(void* memory)
	{
		if (memory != null)
		{
			Marshal.FreeHGlobal((IntPtr)memory);
		}
	}

	internal static unsafe void* CopyMemory(void* target, void* source, uint count)
	{
		Buffer.MemoryCopy(source, target, count, count);
		return target;
	}

	/// <summary>
	/// Copies count bytes between ranges that may overlap, as memmove: backwards when the target
	/// lies after the source. CopyMemory is memcpy, and under Mono it overwrites such a source.
	/// </summary>
	internal static unsafe void MoveBytes(sbyte* target, sbyte* source, uint count)
	{
		if (target < source)
		{
			for (uint index = 0u; index < count; index++)
			{
				target[index] = source[index];
			}
		}
		else
		{
			for (uint index = count; index != 0u; index--)
			{
				target[index - 1u] = source[index - 1u];
			}
		}
	}

	internal static unsafe int IncrementRefCount(int* count)
	{
		return Interlocked.Increment(ref *count);
	}

	internal static unsafe int DecrementRefCount(int* count)
	{
		return Interlocked.Decrement(ref *count);
	}

	/// <summary>
	/// Copies byteLength bytes of source, or leaves them uninitialised when source is null, and
	/// terminates the text with a 2-byte zero.
	/// </summary>
	internal static unsafe char* AllocBstrBytes(sbyte* source, uint byteLength)
	{
		byte* block = (byte*)AllocateMemory(byteLength + 6u);
		*(uint*)block = byteLength;
		char* text = (char*)(block + 4);
		if (source != null)
		{
			CopyMemory(text, source, byteLength);
		}
		*(block + 4 + byteLength) = 0;
		*(block + 5 + byteLength) = 0;
		return text;
	}

	internal static unsafe char* AllocBstr(char* source)
	{
		char* end = source;
		while (*end != '\0')
		{
			end++;
		}
		return AllocBstrBytes((sbyte*)source, (uint)((byte*)end - (byte*)source));
	}

	internal static unsafe uint GetBstrByteLength(char* text)
	{
		return text == null ? 0u : *(uint*)((byte*)text - 4);
	}

	internal static unsafe uint GetBstrLength(char* text)
	{
		return GetBstrByteLength(text) / 2u;
	}

	internal static unsafe void FreeBstr(uint text)
	{
		if (text != 0u)
		{
			FreeMemory((void*)(text - 4u));
		}
	}

	internal static unsafe char* AnsiToBstr(sbyte* text)
	{
		if (text == null)
		{
			return null;
		}
		fixed (char* wide = new string(text))
		{
			return AllocBstr(wide);
		}
	}

	/// <summary>
	/// The narrow copy is allocated with AllocateMemory, so FreeMemory releases it.
	/// </summary>
	internal static unsafe sbyte* BstrToAnsi(char* text)
	{
		if (text == null)
		{
			return null;
		}
		byte[] bytes = Encoding.Default.GetBytes(new string(text, 0, (int)GetBstrLength(text)));
		sbyte* narrow = (sbyte*)AllocateMemory((uint)bytes.Length + 1u);
		Marshal.Copy(bytes, 0, (IntPtr)narrow, bytes.Length);
		narrow[bytes.Length] = 0;
		return narrow;
	}

	internal static unsafe void ClearVariantBase(VariantBase* value)
	{
		*(ushort*)value = 0;
	}

	internal static void ThrowComError(int result)
	{
		throw new COMException(null, result);
	}

	[DllImport("libc", EntryPoint = "close", SetLastError = true)]
	private static extern int CloseFileDescriptor(int descriptor);

	/// <summary>
	/// Nonzero on success, as CloseHandle.
	/// </summary>
	internal static int CloseNativeHandle(uint handle)
	{
		return CloseFileDescriptor((int)handle) == 0 ? 1 : 0;
	}

	/// <summary>
	/// Runs the callback when the process exits, as atexit.
	/// </summary>
	internal static unsafe int RegisterExitCallback(delegate*<void> callback)
	{
		IntPtr address = (IntPtr)callback;
		AppDomain.CurrentDomain.ProcessExit += (sender, arguments) => ((delegate*<void>)address)();
		return 0;
	}
}
