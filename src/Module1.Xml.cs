using System;

internal partial class Module1
{
	internal static unsafe void HandleAttribute(XmlNodeContext* context, string name)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void HandleDefault(XmlNodeContext* context)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void LoadValue1(NameTable* table)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void LoadValue2(NameTable* table)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void LoadValue3(NameTable* table)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void LoadValue4(NameTable* table)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void LoadValue5(NameTable* table)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void LoadValue6(NameTable* table)
	{
		throw new NotImplementedException();
	}

	internal static unsafe bool IsChildOpen(ReaderChild* child)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void CloseReaderChild(ReaderChild* child)
	{
		throw new NotImplementedException();
	}

	internal static unsafe int QueryIntResult(IntResult* result, IntSource* source)
	{
		throw new NotImplementedException();
	}

	internal static void ca()
	{
		throw new NotImplementedException();
	}
}
