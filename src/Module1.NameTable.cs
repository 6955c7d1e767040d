using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;
using System.Xml.XPath;

internal partial class Module1
{
	/// <summary>
	/// Appends a string to a vector of 28-byte strings by moving the value into the new last slot.
	/// The vector keeps begin at offset 0, end at offset 4, the end of its storage at offset 8 and
	/// an allocator at offset 12, and pointers here are four bytes wide.
	/// </summary>
	internal static unsafe void PushBackMoved(NativeSizedRef* vector, AnsiString* value)
	{
		AnsiString* end = *(AnsiString**)((byte*)vector + 4);
		AnsiString* begin = *(AnsiString**)vector;
		AnsiString* source;
		// When value lies inside the vector itself, its index is taken before any growth because
		// the begin pointer is read again after GrowStringVector. For example, a value 56 bytes
		// past begin is index 2 and is found again at the new begin plus 56.
		if (value < end && begin <= value)
		{
			int index = (int)(((byte*)value - (byte*)begin) / 28);
			// Growth by one is requested only when end has reached the storage end, so a vector
			// with spare room keeps its buffer.
			if (end == *(AnsiString**)((byte*)vector + 8))
			{
				GrowStringVector(vector, 1u);
			}
			source = (AnsiString*)(*(byte**)vector + index * 28);
		}
		else
		{
			if (end == *(AnsiString**)((byte*)vector + 8))
			{
				GrowStringVector(vector, 1u);
			}
			source = value;
		}
		// The new slot is the current end, read again here because growth may have changed it.
		AnsiString* target = *(AnsiString**)((byte*)vector + 4);
		// The end pointer is advanced by one 28-byte element only after the try block completes,
		// so a throwing MoveString leaves the vector's size unchanged.
		bool constructed = false;
		try
		{
			// The slot is first set up as an empty inline string (capacity 15, length 0, first
			// byte 0), so MoveString writes into a valid empty string.
			if (target != null)
			{
				*(int*)((byte*)target + 20) = 15;
				*(int*)((byte*)target + 16) = 0;
				*(sbyte*)target = 0;
				MoveString(target, source);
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
		*(int*)((byte*)vector + 4) += 28;
	}

	/// <summary>
	/// Forwards to ReleaseStringVector.
	/// </summary>
	internal static unsafe void DisposeStringVector(NativeSizedRef* vector)
	{
		ReleaseStringVector(vector);
	}

	/// <summary>
	/// Destroys every string, frees the block and leaves all three pointers zero. A second call
	/// finds begin zero and only rewrites the zeros.
	/// </summary>
	internal static unsafe void ReleaseStringVector(NativeSizedRef* vector)
	{
		if (*(int*)vector != 0)
		{
			OrphanEntries((NativeEntry*)vector);
			AnsiString* end = *(AnsiString**)((byte*)vector + 4);
			AnsiString* current = *(AnsiString**)vector;
			while (current != end)
			{
				// A capacity of 16 or more means the text lives in a separate heap buffer whose
				// pointer sits in the first four bytes. Smaller capacities keep the text inline,
				// so there is nothing to free.
				if (16u <= *(uint*)((byte*)current + 20))
				{
					FreeMemory(*(void**)current);
				}
				*(int*)((byte*)current + 20) = 15;
				*(int*)((byte*)current + 16) = 0;
				*(sbyte*)current = 0;
				// Strings are 28 bytes apart: the 16-byte inline buffer or pointer, then length at
				// offset 16 and capacity at offset 20.
				current = (AnsiString*)((byte*)current + 28);
			}
			FreeMemory(*(void**)vector);
		}
		*(int*)vector = 0;
		*(int*)((byte*)vector + 4) = 0;
		*(int*)((byte*)vector + 8) = 0;
	}

	/// <summary>
	/// Frees the block directly; the allocator and count arguments are not read.
	/// </summary>
	internal static unsafe void DeallocateStrings(SlotAllocator* allocator, AnsiString* strings, uint count)
	{
		FreeMemory(strings);
	}

	/// <summary>
	/// Destroys the half-open range [first, last) in place as ReleaseStringVector does, freeing
	/// heap buffers and resetting each string to empty. It leaves the vector's pointers and storage
	/// alone.
	/// </summary>
	internal static unsafe void DestroyRange(NativeSizedRef* vector, AnsiString* first, AnsiString* last)
	{
		AnsiString* current = first;
		while (current != last)
		{
			if (16u <= *(uint*)((byte*)current + 20))
			{
				FreeMemory(*(void**)current);
			}
			*(int*)((byte*)current + 20) = 15;
			*(int*)((byte*)current + 16) = 0;
			*(sbyte*)current = 0;
			current = (AnsiString*)((byte*)current + 28);
		}
	}

	/// <summary>
	/// Both copy helpers pass the vector's allocator at offset 12, plus a default Allocator, to the
	/// uninitialized-copy routine and return its result.
	/// </summary>
	internal static unsafe AnsiString* CopyTokenRange(NativeSizedRef* vector, TokenRef first, TokenRef last, AnsiString* destination)
	{
		Allocator allocator = default(Allocator);
		return UninitializedCopyTokens(first, last, destination, (SlotAllocator*)((byte*)vector + 12), allocator);
	}

	internal static unsafe AnsiString* CopyStringRange(NativeSizedRef* vector, AnsiString* first, AnsiString* last, AnsiString* destination)
	{
		Allocator allocator = default(Allocator);
		return UninitializedCopyStrings(first, last, destination, (SlotAllocator*)((byte*)vector + 12), 0, allocator);
	}

	/// <summary>
	/// Destroys one string and resets it to the empty inline state; the allocator argument is not
	/// read.
	/// </summary>
	internal static unsafe void DestroyString(SlotAllocator* allocator, AnsiString* text)
	{
		if (16u <= *(uint*)((byte*)text + 20))
		{
			FreeMemory(*(void**)text);
		}
		*(int*)((byte*)text + 20) = 15;
		*(int*)((byte*)text + 16) = 0;
		*(sbyte*)text = 0;
	}

	/// <summary>
	/// Compares only the first four bytes of each token reference.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool TokensDiffer(TokenRef* left, TokenRef* right)
	{
		return *(int*)left != *(int*)right;
	}

	/// <summary>
	/// Reads byte 68 of the context as a boolean; GetFlag69 reads byte 69 the same way.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GetFlag68(XmlNodeContext* context)
	{
		return *((byte*)context + 68) != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GetFlag69(XmlNodeContext* context)
	{
		return *((byte*)context + 69) != 0;
	}

	/// <summary>
	/// The context's first four bytes hold a GCHandle as an integer, and its target is used as an
	/// XPathNavigator.
	/// </summary>
	internal static unsafe void ProcessNode(XmlNodeContext* context)
	{
		IntPtr intPtr = new IntPtr(*(int*)context);
		GCHandle gchandle = GCHandle.FromIntPtr(intPtr);
		// On a match, both attributes are handled, dn first and then do, and HandleDefault is
		// skipped. Every other local name goes only to HandleDefault.
		if (((XPathNavigator)gchandle.Target).LocalName == XmlNames.f)
		{
			HandleAttribute(context, XmlNames.dn);
			HandleAttribute(context, XmlNames.@do);
			return;
		}
		HandleDefault(context);
	}

	/// <summary>
	/// Both Apply methods ignore text and pass a fixed attribute name to HandleAttribute.
	/// </summary>
	internal static unsafe void ApplyFirstAttribute(XmlNodeContext* context, AnsiString* text)
	{
		HandleAttribute(context, XmlNames.dn);
	}

	internal static unsafe void ApplySecondAttribute(XmlNodeContext* context, AnsiString* text)
	{
		HandleAttribute(context, XmlNames.@do);
	}

	/// <summary>
	/// Reads the length field at offset 16 of the 28-byte string.
	/// </summary>
	internal static unsafe uint GetLength(AnsiString* text)
	{
		return *(uint*)((byte*)text + 16);
	}

	/// <summary>
	/// Closes a non-zero handle in the first field and zeroes it. The second field is cleared in
	/// every case, so releasing an empty holder only resets that field.
	/// </summary>
	internal static unsafe void ReleaseHolder(HandleHolder* holder)
	{
		uint handle = *(uint*)holder;
		if (handle != 0u)
		{
			CloseNativeHandle(handle);
			*(int*)holder = 0;
		}
		*(int*)((byte*)holder + 4) = 0;
	}

	/// <summary>
	/// Works like ReleaseHolder but returns CloseNativeHandle's result, or 0 when the handle was
	/// already zero.
	/// </summary>
	internal static unsafe int ReleaseHolderWithResult(HandleHolder* holder)
	{
		int result = 0;
		uint handle = *(uint*)holder;
		if (handle != 0u)
		{
			result = CloseNativeHandle(handle);
			*(int*)holder = 0;
		}
		*(int*)((byte*)holder + 4) = 0;
		return result;
	}

	/// <summary>
	/// Each terminator-scanning wrapper counts the bytes of chars before its zero byte and passes
	/// that count to the counted routine. For "ab" the count is 2, and an empty string gives 0.
	/// </summary>
	internal static unsafe uint FindFirstOf(AnsiString* text, sbyte* chars, uint position)
	{
		sbyte* end = chars;
		while (*end != 0)
		{
			end++;
		}
		return FindFirstOfCounted(text, chars, position, (uint)(end - chars));
	}

	internal static unsafe uint ReverseFind(AnsiString* text, sbyte* chars, uint position)
	{
		sbyte* end = chars;
		while (*end != 0)
		{
			end++;
		}
		return ReverseFindCounted(text, chars, position, (uint)(end - chars));
	}

	/// <summary>
	/// Compares the whole text, from 0 for its stored length, against chars and returns true only
	/// on a zero result. AnsiEquals below does the same with the arguments swapped.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool EqualsAnsi(AnsiString* text, sbyte* chars)
	{
		sbyte* end = chars;
		while (*end != 0)
		{
			end++;
		}
		return CompareRange(text, 0u, *(uint*)((byte*)text + 16), chars, (uint)(end - chars)) == 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool AnsiEquals(sbyte* chars, AnsiString* text)
	{
		sbyte* end = chars;
		while (*end != 0)
		{
			end++;
		}
		return CompareRange(text, 0u, *(uint*)((byte*)text + 16), chars, (uint)(end - chars)) == 0;
	}

	/// <summary>
	/// Each of the three GetRequired methods reads the stored pointer and returns it unchanged when
	/// it is not null.
	/// </summary>
	internal static unsafe HandleQ1* GetRequiredQ1(HandleQ1Ptr* pointer)
	{
		HandleQ1* handle = *(HandleQ1**)pointer;
		// A null handle raises -2147467261 through ThrowComError rather than returning null silently.
		if (handle == null)
		{
			ThrowComError(-2147467261);
		}
		return handle;
	}

	internal static unsafe HandleRx* GetRequiredRx(HandleRxPtr* pointer)
	{
		HandleRx* handle = *(HandleRx**)pointer;
		if (handle == null)
		{
			ThrowComError(-2147467261);
		}
		return handle;
	}

	internal static unsafe HandleSi* GetRequiredSi(HandleSiPtr* pointer)
	{
		HandleSi* handle = *(HandleSi**)pointer;
		if (handle == null)
		{
			ThrowComError(-2147467261);
		}
		return handle;
	}

	/// <summary>
	/// Replaces the owned string in handle with a fresh copy of text. Passing the pointer it
	/// already holds does nothing, so the text is never freed before being copied.
	/// </summary>
	internal static unsafe BstrHandle* AssignBstr(BstrHandle* handle, char* text)
	{
		uint current = *(uint*)handle;
		if (text != (char*)current)
		{
			// The old string is freed before the copy is made; with a null text the slot is then
			// just set to zero.
			FreeBstr(current);
			if (text != null)
			{
				char* copy = AllocBstr(text);
				*(char**)handle = copy;
				if (copy != null)
				{
					return handle;
				}
				// If the copy comes back null the error is raised; should ThrowIfFailed return,
				// control falls through and the slot is zeroed.
				ThrowIfFailed(-2147024882);
			}
			*(int*)handle = 0;
		}
		return handle;
	}

	internal static unsafe void ReleaseOwner(OwnerRef* owner)
	{
		ReleaseSlotTable((SlotTable*)owner);
	}

	/// <summary>
	/// Always returns 0 with no side effect, and NotifyReader below has an empty body.
	/// </summary>
	internal static unsafe int GetReaderStatus(ReaderState* state)
	{
		return 0;
	}

	internal static unsafe void NotifyReader(ReaderState* state)
	{
	}

	/// <summary>
	/// Byte 144 gates the close. The child lives inline at offset 8 and is closed only when
	/// IsChildOpen reports it open.
	/// </summary>
	internal static unsafe void CloseChild(ReaderState* state)
	{
		if (*((byte*)state + 144) != 0)
		{
			ReaderChild* child = (ReaderChild*)((byte*)state + 8);
			if (IsChildOpen(child))
			{
				CloseReaderChild(child);
			}
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GetFlag165(ReaderState* state)
	{
		return *((byte*)state + 165) != 0;
	}

	/// <summary>
	/// Sets byte 167 when value is true and otherwise keeps the byte as it was, so once set it
	/// stays 1. A stored 0 with false stays 0, 0 with true becomes 1, and 1 with false stays 1.
	/// </summary>
	internal static unsafe void SetFlag167(ReaderState* state, [MarshalAs(UnmanagedType.U1)] bool value)
	{
		sbyte b;
		if (*((byte*)state + 167) == 0 && !value)
		{
			b = 0;
		}
		else
		{
			b = 1;
		}
		*((sbyte*)state + 167) = b;
	}

	internal static unsafe void ReleaseWriter(WriterOwner* writer)
	{
		ReleaseSlotMap((SlotMap*)writer);
	}

	/// <summary>
	/// Like the reader pair, GetNameTableStatus always returns 0 and NotifyNameTable does nothing.
	/// </summary>
	internal static unsafe int GetNameTableStatus(NameTable* table)
	{
		return 0;
	}

	internal static unsafe void NotifyNameTable(NameTable* table)
	{
	}

	/// <summary>
	/// GetValue1 through GetValue6 share one pattern. Value N sits at offset 4 + 4N (8 to 28) with
	/// a loaded flag at byte 31 + N (32 to 37), so its Load routine runs only while that flag is
	/// zero.
	/// </summary>
	internal static unsafe int GetValue1(NameTable* table, char** value)
	{
		// The lazy load happens before the output check, so a caller rejected by that check still
		// triggers the load.
		if (*((byte*)table + 32) == 0)
		{
			LoadValue1(table);
			*((byte*)table + 32) = 1;
		}
		// The output slot must arrive null. A slot already holding a pointer gets the error code
		// and is left untouched.
		if (*value != null)
		{
			return -2147467261;
		}
		BstrHandle* handle = (BstrHandle*)((byte*)table + 8);
		char* text = GetStringPointer(handle);
		*value = text;
		// A zero handle returns null with status 0, while a null pointer from a non-zero handle
		// returns the error code after *value has already been set to null.
		if (text == null && *(int*)handle != 0)
		{
			return -2147024882;
		}
		return 0;
	}

	internal static unsafe int GetValue2(NameTable* table, char** value)
	{
		if (*((byte*)table + 33) == 0)
		{
			LoadValue2(table);
			*((byte*)table + 33) = 1;
		}
		if (*value != null)
		{
			return -2147467261;
		}
		BstrHandle* handle = (BstrHandle*)((byte*)table + 12);
		char* text = GetStringPointer(handle);
		*value = text;
		if (text == null && *(int*)handle != 0)
		{
			return -2147024882;
		}
		return 0;
	}

	/// <summary>
	/// Marks value 2 as loaded so a later GetValue2 does not run LoadValue2 over it, and sets byte
	/// 318. SetValue4 to SetValue6 use bytes 320 to 322 the same way.
	/// </summary>
	internal static unsafe int SetValue2(NameTable* table, char* value)
	{
		*((byte*)table + 33) = 1;
		*((byte*)table + 318) = 1;
		// Follows the same replacement steps as AssignBstr on the slot at offset 12. The same
		// pointer is a no-op; otherwise the old string is freed and the new one copied, and a null
		// value leaves the slot zero.
		uint current = *(uint*)((byte*)table + 12);
		if (value != (char*)current)
		{
			FreeBstr(current);
			if (value != null)
			{
				char* copy = AllocBstr(value);
				*(char**)((byte*)table + 12) = copy;
				if (copy != null)
				{
					return 0;
				}
				ThrowIfFailed(-2147024882);
			}
			*(int*)((byte*)table + 12) = 0;
		}
		return 0;
	}

	internal static unsafe int GetValue3(NameTable* table, char** value)
	{
		if (*((byte*)table + 34) == 0)
		{
			LoadValue3(table);
			*((byte*)table + 34) = 1;
		}
		if (*value != null)
		{
			return -2147467261;
		}
		BstrHandle* handle = (BstrHandle*)((byte*)table + 16);
		char* text = GetStringPointer(handle);
		*value = text;
		if (text == null && *(int*)handle != 0)
		{
			return -2147024882;
		}
		return 0;
	}

	/// <summary>
	/// Same pattern as SetValue2: byte 34 marks the value loaded, and byte 319 is also set.
	/// </summary>
	internal static unsafe int SetValue3(NameTable* table, char* value)
	{
		*((byte*)table + 34) = 1;
		*((byte*)table + 319) = 1;
		uint current = *(uint*)((byte*)table + 16);
		if (value != (char*)current)
		{
			FreeBstr(current);
			if (value != null)
			{
				char* copy = AllocBstr(value);
				*(char**)((byte*)table + 16) = copy;
				if (copy != null)
				{
					return 0;
				}
				ThrowIfFailed(-2147024882);
			}
			*(int*)((byte*)table + 16) = 0;
		}
		return 0;
	}

	internal static unsafe int GetValue4(NameTable* table, char** value)
	{
		if (*((byte*)table + 35) == 0)
		{
			LoadValue4(table);
			*((byte*)table + 35) = 1;
		}
		if (*value != null)
		{
			return -2147467261;
		}
		BstrHandle* handle = (BstrHandle*)((byte*)table + 20);
		char* text = GetStringPointer(handle);
		*value = text;
		if (text == null && *(int*)handle != 0)
		{
			return -2147024882;
		}
		return 0;
	}

	internal static unsafe int SetValue4(NameTable* table, char* value)
	{
		*((byte*)table + 35) = 1;
		*((byte*)table + 320) = 1;
		uint current = *(uint*)((byte*)table + 20);
		if (value != (char*)current)
		{
			FreeBstr(current);
			if (value != null)
			{
				char* copy = AllocBstr(value);
				*(char**)((byte*)table + 20) = copy;
				if (copy != null)
				{
					return 0;
				}
				ThrowIfFailed(-2147024882);
			}
			*(int*)((byte*)table + 20) = 0;
		}
		return 0;
	}

	internal static unsafe int GetValue5(NameTable* table, char** value)
	{
		if (*((byte*)table + 36) == 0)
		{
			LoadValue5(table);
			*((byte*)table + 36) = 1;
		}
		if (*value != null)
		{
			return -2147467261;
		}
		BstrHandle* handle = (BstrHandle*)((byte*)table + 24);
		char* text = GetStringPointer(handle);
		*value = text;
		if (text == null && *(int*)handle != 0)
		{
			return -2147024882;
		}
		return 0;
	}

	internal static unsafe int SetValue5(NameTable* table, char* value)
	{
		*((byte*)table + 36) = 1;
		*((byte*)table + 321) = 1;
		uint current = *(uint*)((byte*)table + 24);
		if (value != (char*)current)
		{
			FreeBstr(current);
			if (value != null)
			{
				char* copy = AllocBstr(value);
				*(char**)((byte*)table + 24) = copy;
				if (copy != null)
				{
					return 0;
				}
				ThrowIfFailed(-2147024882);
			}
			*(int*)((byte*)table + 24) = 0;
		}
		return 0;
	}

	internal static unsafe int GetValue6(NameTable* table, char** value)
	{
		if (*((byte*)table + 37) == 0)
		{
			LoadValue6(table);
			*((byte*)table + 37) = 1;
		}
		if (*value != null)
		{
			return -2147467261;
		}
		BstrHandle* handle = (BstrHandle*)((byte*)table + 28);
		char* text = GetStringPointer(handle);
		*value = text;
		if (text == null && *(int*)handle != 0)
		{
			return -2147024882;
		}
		return 0;
	}

	internal static unsafe int SetValue6(NameTable* table, char* value)
	{
		*((byte*)table + 37) = 1;
		*((byte*)table + 322) = 1;
		uint current = *(uint*)((byte*)table + 28);
		if (value != (char*)current)
		{
			FreeBstr(current);
			if (value != null)
			{
				char* copy = AllocBstr(value);
				*(char**)((byte*)table + 28) = copy;
				if (copy != null)
				{
					return 0;
				}
				ThrowIfFailed(-2147024882);
			}
			*(int*)((byte*)table + 28) = 0;
		}
		return 0;
	}

	/// <summary>
	/// True for a space and for bytes 9 to 13 (tab through carriage return); the table argument is
	/// not read.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsWhiteSpace(NameTable* table, sbyte* character)
	{
		sbyte value = *character;
		return value == 32 || (value >= 9 && value <= 13);
	}

	/// <summary>
	/// Returns the node's own markup for names r and z and for names accepted by IsListedName. For
	/// name at, it builds one wrapper per matching child, and any other name gives an empty string.
	/// </summary>
	internal static unsafe string GetNodeXml(NameTable* table, XPathNavigator node)
	{
		string text = "";
		string localName = node.LocalName;
		if (XmlNames.r == localName || XmlNames.z == localName || IsListedName(table, localName))
		{
			text = node.OuterXml;
		}
		else if (XmlNames.at == localName)
		{
			// The query selects children named XmlNames.k under the prefix ParameterNames.d
			// returns, resolved through the object ParameterNames.e returns. It runs on a clone,
			// so node's own position is not moved.
			string prefix = ParameterNames.d();
			string path = "./" + prefix + ":" + XmlNames.k;
			XPathNodeIterator xpathNodeIterator = (XPathNodeIterator)node.Clone().Evaluate(path, (IXmlNamespaceResolver)ParameterNames.e());
			string name;
			string id;
			while (xpathNodeIterator.MoveNext())
			{
				// The ID and name values come from node, not from the match, so each wrapper
				// repeats the same escaped values. SecurityElement.Escape turns markup characters
				// such as < and & into entities.
				name = SecurityElement.Escape(node.GetAttribute(XmlNames.bk, ""));
				id = SecurityElement.Escape(node.GetAttribute(XmlNames.bo, ""));
				// Each match appends a block like <tag ID="7" name="a">, newline, the match's
				// OuterXml, newline, </tag>, newline, where tag is node's local name.
				text = string.Concat(new string[]
				{
					text,
					"<" + node.LocalName,
					" ID=\"",
					id,
					"\" name=\"",
					name,
					"\">\n"
				});
				text = text + xpathNodeIterator.Current.OuterXml + "\n";
				text = text + "</" + node.LocalName + ">\n";
			}
		}
		return text;
	}

	/// <summary>
	/// True only for the five names t, u, v, w and x; the table is not read.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsListedName(NameTable* table, string name)
	{
		return name == XmlNames.t || name == XmlNames.u || name == XmlNames.v || name == XmlNames.w || name == XmlNames.x;
	}

	/// <summary>
	/// Accepts ASCII a to z, A to Z, 0 to 9 and underscore. Any other byte, including negative
	/// ones, returns false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsIdentifierChar(NameTable* table, sbyte* character)
	{
		sbyte value = *character;
		return (value >= 97 && value <= 122) || (value >= 65 && value <= 90) || (value >= 48 && value <= 57) || value == 95;
	}

	/// <summary>
	/// Byte 319 is the flag SetValue3 sets.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GetFlag319(NameTable* table)
	{
		return *((byte*)table + 319) != 0;
	}

	/// <summary>
	/// Seven stored positions (offsets 324 to 348) each have a paired counter (offsets 352 to 380).
	/// Every position equal to anchor has its counter raised by extra, and then every position is
	/// moved by shift.
	/// </summary>
	internal static unsafe void ShiftPositions(NameTable* table, int* anchor, int* shift, int* extra)
	{
		byte* bytes = (byte*)table;
		// Each position is read before any is updated, so the anchor test uses old values. With
		// anchor 10, extra 3 and shift 5, a position of 10 raises its counter by 3 and becomes 15,
		// while a position of 20 just becomes 25.
		int position1 = *(int*)(bytes + 324);
		if (position1 == *anchor)
		{
			*(int*)(bytes + 352) = *(int*)(bytes + 352) + *extra;
		}
		int position2 = *(int*)(bytes + 328);
		if (position2 == *anchor)
		{
			*(int*)(bytes + 356) = *(int*)(bytes + 356) + *extra;
		}
		// The third position is the only one paired with two counters, at 360 and 364.
		int position3 = *(int*)(bytes + 332);
		if (position3 == *anchor)
		{
			*(int*)(bytes + 360) = *(int*)(bytes + 360) + *extra;
			*(int*)(bytes + 364) = *(int*)(bytes + 364) + *extra;
		}
		int position4 = *(int*)(bytes + 336);
		if (position4 == *anchor)
		{
			*(int*)(bytes + 368) = *(int*)(bytes + 368) + *extra;
		}
		int position5 = *(int*)(bytes + 344);
		if (position5 == *anchor)
		{
			*(int*)(bytes + 376) = *(int*)(bytes + 376) + *extra;
		}
		int position6 = *(int*)(bytes + 348);
		if (position6 == *anchor)
		{
			*(int*)(bytes + 380) = *(int*)(bytes + 380) + *extra;
		}
		// The position at 340 is checked last but pairs with the counter at 372, matching offset
		// order rather than check order.
		int position7 = *(int*)(bytes + 340);
		if (position7 == *anchor)
		{
			*(int*)(bytes + 372) = *(int*)(bytes + 372) + *extra;
		}
		*(int*)(bytes + 324) = *shift + position1;
		*(int*)(bytes + 328) = *shift + position2;
		*(int*)(bytes + 332) = *shift + position3;
		*(int*)(bytes + 336) = *shift + position4;
		*(int*)(bytes + 344) = *shift + position5;
		*(int*)(bytes + 348) = *shift + position6;
		*(int*)(bytes + 340) = *shift + position7;
	}

	/// <summary>
	/// ReplaceAnsi, FindLastOf and Find measure chars up to its zero byte the same way and delegate
	/// to their counted forms.
	/// </summary>
	internal static unsafe AnsiString* ReplaceAnsi(AnsiString* text, uint position, uint count, sbyte* chars)
	{
		sbyte* end = chars;
		while (*end != 0)
		{
			end++;
		}
		return ReplaceCounted(text, position, count, chars, (uint)(end - chars));
	}

	internal static unsafe uint FindLastOf(AnsiString* text, sbyte* chars, uint position)
	{
		sbyte* end = chars;
		while (*end != 0)
		{
			end++;
		}
		return FindLastOfCounted(text, chars, position, (uint)(end - chars));
	}

	internal static unsafe uint Find(AnsiString* text, sbyte* chars, uint position)
	{
		sbyte* end = chars;
		while (*end != 0)
		{
			end++;
		}
		return FindCounted(text, chars, position, (uint)(end - chars));
	}

	/// <summary>
	/// Compares part of text, from position for count bytes, against all of other.
	/// </summary>
	internal static unsafe int CompareWith(AnsiString* text, uint position, uint count, AnsiString* other)
	{
		// The minimum with uint.MaxValue leaves otherLength unchanged, so the full stored length
		// of other is used.
		uint length = uint.MaxValue;
		uint otherLength = *(uint*)((byte*)other + 16);
		if (otherLength < uint.MaxValue)
		{
			length = otherLength;
		}
		sbyte* chars;
		// The text of other is behind the pointer in its first four bytes when capacity is 16 or
		// more, and in its inline buffer otherwise.
		if (16u <= *(uint*)((byte*)other + 20))
		{
			chars = *(sbyte**)other;
		}
		else
		{
			chars = (sbyte*)other;
		}
		return CompareRange(text, position, count, chars, length);
	}

	/// <summary>
	/// ReadCount and ReadPointer copy the four-byte field at offset 4 into the caller's holder and
	/// return that holder.
	/// </summary>
	internal static unsafe CountHolder* ReadCount(SlotTable* table, CountHolder* holder)
	{
		*(int*)holder = *(int*)((byte*)table + 4);
		return holder;
	}

	/// <summary>
	/// The element lies at begin plus 28 times index, so index 2 is 56 bytes in.
	/// </summary>
	internal static unsafe AnsiString* GetStringAt(NativeSizedRef* vector, uint index)
	{
		return (AnsiString*)(*(byte**)vector + (int)(index * 28u));
	}

	/// <summary>
	/// Uses the same growth and aliasing steps as PushBackMoved, but fills the new slot through
	/// AssignRange with start 0 and count uint.MaxValue.
	/// </summary>
	internal static unsafe void PushBackCopy(NativeSizedRef* vector, AnsiString* value)
	{
		AnsiString* end = *(AnsiString**)((byte*)vector + 4);
		AnsiString* begin = *(AnsiString**)vector;
		AnsiString* source;
		if (value < end && begin <= value)
		{
			int index = (int)(((byte*)value - (byte*)begin) / 28);
			if (end == *(AnsiString**)((byte*)vector + 8))
			{
				GrowStringVector(vector, 1u);
			}
			source = (AnsiString*)(*(byte**)vector + index * 28);
		}
		else
		{
			if (end == *(AnsiString**)((byte*)vector + 8))
			{
				GrowStringVector(vector, 1u);
			}
			source = value;
		}
		AnsiString* target = *(AnsiString**)((byte*)vector + 4);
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
				NoOp(target, target);
			}
		}
		*(int*)((byte*)vector + 4) += 28;
	}

	internal static unsafe PointerHolder* ReadPointer(SlotMap* map, PointerHolder* holder)
	{
		*(int*)holder = *(int*)((byte*)map + 4);
		return holder;
	}

	/// <summary>
	/// Sets begin, end and storage end to zero, the state ReleaseItemVector treats as holding
	/// nothing.
	/// </summary>
	internal static unsafe ItemVector* InitItemVector(ItemVector* items)
	{
		*(int*)items = 0;
		*(int*)((byte*)items + 4) = 0;
		*(int*)((byte*)items + 8) = 0;
		return items;
	}

	/// <summary>
	/// Destroys the items with the allocator at offset 12, frees the block and zeroes the three
	/// pointers. A zero begin skips straight to the zeroing.
	/// </summary>
	internal static unsafe void ReleaseItemVector(ItemVector* items)
	{
		if (*(int*)items != 0)
		{
			OrphanEntries((NativeEntry*)items);
			Allocator allocator = default(Allocator);
			DestroyItems(*(NameTable.Entry**)items, *(NameTable.Entry**)((byte*)items + 4), (NativeArrayRef*)((byte*)items + 12), allocator);
			FreeMemory(*(void**)items);
		}
		*(int*)items = 0;
		*(int*)((byte*)items + 4) = 0;
		*(int*)((byte*)items + 8) = 0;
	}

	/// <summary>
	/// Items are 36 bytes apart, so index 3 lies 108 bytes past begin.
	/// </summary>
	internal static unsafe NameTable.Entry* GetItemAt(ItemVector* items, uint index)
	{
		return (NameTable.Entry*)(*(byte**)items + (int)(index * 36u));
	}

	/// <summary>
	/// Uses the same append steps as PushBackMoved, sized for 36-byte entries. The new slot is
	/// built by ConstructNavigatorSlot from the source entry.
	/// </summary>
	internal static unsafe void PushBackItem(ItemVector* items, NameTable.Entry* value)
	{
		NameTable.Entry* end = *(NameTable.Entry**)((byte*)items + 4);
		NameTable.Entry* begin = *(NameTable.Entry**)items;
		NameTable.Entry* source;
		if (value < end && begin <= value)
		{
			// The index is taken before GrowItemVector because begin is read again after it.
			int index = (int)(((byte*)value - (byte*)begin) / 36);
			if (end == *(NameTable.Entry**)((byte*)items + 8))
			{
				GrowItemVector(items, 1u);
			}
			source = (NameTable.Entry*)(*(byte**)items + index * 36);
		}
		else
		{
			if (end == *(NameTable.Entry**)((byte*)items + 8))
			{
				GrowItemVector(items, 1u);
			}
			source = value;
		}
		NameTable.Entry* target = *(NameTable.Entry**)((byte*)items + 4);
		bool constructed = false;
		try
		{
			if (target != null)
			{
				ConstructNavigatorSlot((NavigatorSlot*)target, (NavigatorSlot*)source);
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
		*(int*)((byte*)items + 4) += 36;
	}

	/// <summary>
	/// Frees the block without destroying individual elements, then zeroes the three pointers.
	/// </summary>
	internal static unsafe void ReleasePairBuffer(PairBuffer* buffer)
	{
		if (*(int*)buffer != 0)
		{
			OrphanEntries((NativeEntry*)buffer);
			FreeMemory(*(void**)buffer);
		}
		*(int*)buffer = 0;
		*(int*)((byte*)buffer + 4) = 0;
		*(int*)((byte*)buffer + 8) = 0;
	}

	internal static unsafe void ReleaseItem(ItemHolder* item)
	{
		ReleaseBufferOwner((BufferOwner*)item);
	}

	/// <summary>
	/// Offset 4 of the table holds the head node pointer. These two methods return addresses of the
	/// head's fields at offsets 8 and 4, so callers can rewrite them in place.
	/// </summary>
	internal static unsafe NodeEntry** GetHeadSecondLink(SlotTable* table)
	{
		return (NodeEntry**)(*(byte**)((byte*)table + 4) + 8);
	}

	internal static unsafe NodeEntry** GetHeadFirstLink(SlotTable* table)
	{
		return (NodeEntry**)(*(byte**)((byte*)table + 4) + 4);
	}

	/// <summary>
	/// Both range releases free the pointer held at offset 4 and leave that field as it is.
	/// </summary>
	internal static unsafe void ReleaseRange(RangeOwner* owner)
	{
		FreeMemory(*(void**)((byte*)owner + 4));
	}

	/// <summary>
	/// The key here and the text in GetEntryText both start 12 bytes into an entry.
	/// </summary>
	internal static unsafe KeyRef* GetEntryKey(NodeEntry* entry)
	{
		return (KeyRef*)((byte*)entry + 12);
	}

	/// <summary>
	/// True only when CompareKeys returns a negative value, so equal keys are not less; the
	/// comparer is not read.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsLess(KeyComparer* comparer, KeyRef* left, KeyRef* right)
	{
		return CompareKeys(left, right) < 0;
	}

	internal static unsafe void ReleaseRangeHolder(RangeHolder* holder)
	{
		FreeMemory(*(void**)((byte*)holder + 4));
	}

	internal static unsafe AnsiString* GetEntryText(EntryRef* entry)
	{
		return (AnsiString*)((byte*)entry + 12);
	}

	/// <summary>
	/// Destroys [first, last) with the vector's allocator at offset 12, without freeing storage or
	/// moving the end pointer.
	/// </summary>
	internal static unsafe void DestroyItemRange(ItemVector* items, NameTable.Entry* first, NameTable.Entry* last)
	{
		Allocator allocator = default(Allocator);
		DestroyItems(first, last, (NativeArrayRef*)((byte*)items + 12), allocator);
	}
}
