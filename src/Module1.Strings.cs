using System;

internal partial class Module1
{
	internal static unsafe AnsiString* AssignRange(AnsiString* target, AnsiString* source, uint position, uint count)
	{
		throw new NotImplementedException();
	}

	internal static unsafe AnsiString* AppendRange(AnsiString* target, AnsiString* source, uint position, uint count)
	{
		throw new NotImplementedException();
	}

	internal static unsafe AnsiString* AssignCounted(AnsiString* target, sbyte* chars, uint count)
	{
		throw new NotImplementedException();
	}

	internal static unsafe int CompareRange(AnsiString* text, uint position, uint count, sbyte* chars, uint length)
	{
		throw new NotImplementedException();
	}

	internal static unsafe uint FindCounted(AnsiString* text, sbyte* chars, uint position, uint count)
	{
		throw new NotImplementedException();
	}

	internal static unsafe uint ReverseFindCounted(AnsiString* text, sbyte* chars, uint position, uint count)
	{
		throw new NotImplementedException();
	}

	internal static unsafe uint FindFirstOfCounted(AnsiString* text, sbyte* chars, uint position, uint count)
	{
		throw new NotImplementedException();
	}

	internal static unsafe uint FindLastOfCounted(AnsiString* text, sbyte* chars, uint position, uint count)
	{
		throw new NotImplementedException();
	}

	internal static unsafe AnsiString* ReplaceCounted(AnsiString* text, uint position, uint count, sbyte* chars, uint length)
	{
		throw new NotImplementedException();
	}

	internal static unsafe int CompareKeys(KeyRef* left, KeyRef* right)
	{
		throw new NotImplementedException();
	}

	internal static unsafe KeyRef.StringBlock* ConstructJoinedBlock(KeyRef.StringBlock* block, KeyRef* left, KeyRef* right)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void AssignValueBox(ValueBox* target, ValueBox* source)
	{
		throw new NotImplementedException();
	}
}
