using System;

internal partial class Module1
{
	/// <summary>
	/// Makes room for size bytes and a terminator, keeping the first kept bytes of the text, and
	/// returns the text buffer. A larger buffer goes on the heap with capacity size | 15 (capacity
	/// + 1 bytes) and the old heap buffer is freed; a string on the heap never goes back inline.
	/// </summary>
	internal static unsafe sbyte* GrowString(AnsiString* text, uint size, uint kept)
	{
		uint capacity = *(uint*)((byte*)text + 20);
		sbyte* chars = 16u <= capacity ? *(sbyte**)text : (sbyte*)text;
		if (size <= (16u <= capacity ? capacity : 15u))
		{
			return chars;
		}
		capacity = size | 15u;
		sbyte* buffer = (sbyte*)AllocateMemory(capacity + 1u);
		CopyMemory(buffer, chars, kept);
		if (chars != (sbyte*)text)
		{
			FreeMemory(chars);
		}
		*(int*)text = (int)buffer;
		*(uint*)((byte*)text + 20) = capacity;
		return buffer;
	}

	/// <summary>
	/// When source is target itself the text moves within its own buffer, so MoveBytes copies it.
	/// </summary>
	internal static unsafe AnsiString* AssignRange(AnsiString* target, AnsiString* source, uint position, uint count)
	{
		uint sourceSize = *(uint*)((byte*)source + 16);
		if (sourceSize < position)
		{
			throw new ArgumentOutOfRangeException(nameof(position));
		}
		if (sourceSize - position < count)
		{
			count = sourceSize - position;
		}
		sbyte* buffer = GrowString(target, count, 0u);
		sbyte* chars = 16u <= *(uint*)((byte*)source + 20) ? *(sbyte**)source : (sbyte*)source;
		MoveBytes(buffer, chars + position, count);
		*(uint*)((byte*)target + 16) = count;
		buffer[count] = 0;
		return target;
	}

	/// <summary>
	/// The source text is read after the target has grown, so appending a string to itself reads
	/// its new buffer.
	/// </summary>
	internal static unsafe AnsiString* AppendRange(AnsiString* target, AnsiString* source, uint position, uint count)
	{
		uint sourceSize = *(uint*)((byte*)source + 16);
		if (sourceSize < position)
		{
			throw new ArgumentOutOfRangeException(nameof(position));
		}
		if (sourceSize - position < count)
		{
			count = sourceSize - position;
		}
		uint size = *(uint*)((byte*)target + 16);
		sbyte* buffer = GrowString(target, size + count, size);
		sbyte* chars = 16u <= *(uint*)((byte*)source + 20) ? *(sbyte**)source : (sbyte*)source;
		CopyMemory(buffer + size, chars + position, count);
		*(uint*)((byte*)target + 16) = size + count;
		buffer[size + count] = 0;
		return target;
	}

	internal static unsafe AnsiString* AssignCounted(AnsiString* target, sbyte* chars, uint count)
	{
		if (IsInsideBuffer(target, chars))
		{
			sbyte* start = 16u <= *(uint*)((byte*)target + 20) ? *(sbyte**)target : (sbyte*)target;
			return AssignRange(target, target, (uint)(chars - start), count);
		}
		sbyte* buffer = GrowString(target, count, 0u);
		CopyMemory(buffer, chars, count);
		*(uint*)((byte*)target + 16) = count;
		buffer[count] = 0;
		return target;
	}

	/// <summary>
	/// The range is cut at the end of the text; on equal bytes the shorter side sorts first.
	/// </summary>
	internal static unsafe int CompareRange(AnsiString* text, uint position, uint count, sbyte* chars, uint length)
	{
		uint size = *(uint*)((byte*)text + 16);
		if (size < position)
		{
			throw new ArgumentOutOfRangeException(nameof(position));
		}
		if (size - position < count)
		{
			count = size - position;
		}
		sbyte* start = 16u <= *(uint*)((byte*)text + 20) ? *(sbyte**)text : (sbyte*)text;
		int result = CompareBytes(start + position, chars, count < length ? count : length);
		if (result != 0)
		{
			return result;
		}
		return count < length ? -1 : (count == length ? 0 : 1);
	}

	/// <summary>
	/// An empty pattern is found at any position up to the length.
	/// </summary>
	internal static unsafe uint FindCounted(AnsiString* text, sbyte* chars, uint position, uint count)
	{
		uint size = *(uint*)((byte*)text + 16);
		sbyte* start = 16u <= *(uint*)((byte*)text + 20) ? *(sbyte**)text : (sbyte*)text;
		for (uint index = position; index <= size && count <= size - index; index++)
		{
			if (CompareBytes(start + index, chars, count) == 0)
			{
				return index;
			}
		}
		return uint.MaxValue;
	}

	/// <summary>
	/// Searches backwards from the position, or from the last place the pattern fits; an empty
	/// pattern is found at the position or at the length, whichever is smaller.
	/// </summary>
	internal static unsafe uint ReverseFindCounted(AnsiString* text, sbyte* chars, uint position, uint count)
	{
		uint size = *(uint*)((byte*)text + 16);
		sbyte* start = 16u <= *(uint*)((byte*)text + 20) ? *(sbyte**)text : (sbyte*)text;
		if (count <= size)
		{
			for (uint index = (position < size - count ? position : size - count) + 1u; index != 0u; index--)
			{
				if (CompareBytes(start + index - 1, chars, count) == 0)
				{
					return index - 1u;
				}
			}
		}
		return uint.MaxValue;
	}

	internal static unsafe uint FindFirstOfCounted(AnsiString* text, sbyte* chars, uint position, uint count)
	{
		uint size = *(uint*)((byte*)text + 16);
		sbyte* start = 16u <= *(uint*)((byte*)text + 20) ? *(sbyte**)text : (sbyte*)text;
		for (uint index = position; index < size; index++)
		{
			for (uint match = 0u; match < count; match++)
			{
				if (start[index] == chars[match])
				{
					return index;
				}
			}
		}
		return uint.MaxValue;
	}

	internal static unsafe uint FindLastOfCounted(AnsiString* text, sbyte* chars, uint position, uint count)
	{
		uint size = *(uint*)((byte*)text + 16);
		sbyte* start = 16u <= *(uint*)((byte*)text + 20) ? *(sbyte**)text : (sbyte*)text;
		for (uint index = position < size ? position + 1u : size; index != 0u; index--)
		{
			for (uint match = 0u; match < count; match++)
			{
				if (start[index - 1u] == chars[match])
				{
					return index - 1u;
				}
			}
		}
		return uint.MaxValue;
	}

	/// <summary>
	/// Replacement text inside the string's own buffer is read from a copy, since moving the tail or
	/// growing the buffer would overwrite or free it.
	/// </summary>
	internal static unsafe AnsiString* ReplaceCounted(AnsiString* text, uint position, uint count, sbyte* chars, uint length)
	{
		uint size = *(uint*)((byte*)text + 16);
		if (size < position)
		{
			throw new ArgumentOutOfRangeException(nameof(position));
		}
		if (IsInsideBuffer(text, chars))
		{
			sbyte* copy = (sbyte*)AllocateMemory(length);
			CopyMemory(copy, chars, length);
			ReplaceCounted(text, position, count, copy, length);
			FreeMemory(copy);
			return text;
		}
		if (size - position < count)
		{
			count = size - position;
		}
		uint newSize = size - count + length;
		sbyte* buffer = GrowString(text, newSize, size);
		MoveBytes(buffer + position + length, buffer + position + count, size - position - count);
		CopyMemory(buffer + position, chars, length);
		*(uint*)((byte*)text + 16) = newSize;
		buffer[newSize] = 0;
		return text;
	}

	/// <summary>
	/// The same block gives 0 and a null block sorts first; otherwise the texts decide.
	/// </summary>
	internal static unsafe int CompareKeys(KeyRef* left, KeyRef* right)
	{
		KeyRef.StringBlock* leftBlock = *(KeyRef.StringBlock**)left;
		KeyRef.StringBlock* rightBlock = *(KeyRef.StringBlock**)right;
		if (leftBlock == rightBlock)
		{
			return 0;
		}
		if (leftBlock == null)
		{
			return -1;
		}
		if (rightBlock == null)
		{
			return 1;
		}
		return CompareBlocks(leftBlock, rightBlock);
	}

	/// <summary>
	/// Builds a block whose new text is left's followed by right's; a null handle or text adds
	/// nothing. Both texts are read before anything is written, so left and right may be the same
	/// handle.
	/// </summary>
	internal static unsafe KeyRef.StringBlock* ConstructJoinedBlock(KeyRef.StringBlock* block, KeyRef* left, KeyRef* right)
	{
		char* leftText = *(int*)left == 0 ? null : *(char**)(*(int*)left);
		char* rightText = *(int*)right == 0 ? null : *(char**)(*(int*)right);
		uint leftLength = GetBstrByteLength(leftText);
		uint rightLength = GetBstrByteLength(rightText);
		char* joined = AllocBstrBytes(null, leftLength + rightLength);
		CopyMemory(joined, leftText, leftLength);
		CopyMemory((byte*)joined + leftLength, rightText, rightLength);
		*(int*)block = (int)joined;
		*(int*)((byte*)block + 4) = 0;
		*(int*)((byte*)block + 8) = 1;
		return block;
	}

	/// <summary>
	/// As VariantCopy: a copy onto itself changes nothing; otherwise the target is cleared and takes
	/// the 16 bytes of the source.
	/// </summary>
	internal static unsafe void AssignValueBox(ValueBox* target, ValueBox* source)
	{
		if (target != source)
		{
			ClearVariantBase((VariantBase*)target);
			CopyMemory(target, source, 16u);
		}
	}
}
