using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Xml.XPath;

internal partial class Module1
{
	/// <summary>
	/// Sets the flag of the attribute (byte 68 for dn, 69 for do) to whether the current node
	/// carries it, even with an empty value.
	/// </summary>
	internal static unsafe void HandleAttribute(XmlNodeContext* context, string name)
	{
		XPathNavigator navigator = (XPathNavigator)GCHandle.FromIntPtr(new IntPtr(*(int*)context)).Target;
		int offset = name == XmlNames.dn ? 68 : 69;
		*((byte*)context + offset) = (byte)(navigator.Clone().MoveToAttribute(name, "") ? 1 : 0);
	}

	internal static unsafe void HandleDefault(XmlNodeContext* context)
	{
		*((byte*)context + 68) = 0;
		*((byte*)context + 69) = 0;
	}

	internal static unsafe void LoadValue1(NameTable* table)
	{
		LoadSetting(table, 8, "Value1");
	}

	internal static unsafe void LoadValue2(NameTable* table)
	{
		LoadSetting(table, 12, "Value2");
	}

	internal static unsafe void LoadValue3(NameTable* table)
	{
		LoadSetting(table, 16, "Value3");
	}

	internal static unsafe void LoadValue4(NameTable* table)
	{
		LoadSetting(table, 20, "Value4");
	}

	internal static unsafe void LoadValue5(NameTable* table)
	{
		LoadSetting(table, 24, "Value5");
	}

	internal static unsafe void LoadValue6(NameTable* table)
	{
		LoadSetting(table, 28, "Value6");
	}

	/// <summary>
	/// Stores a BSTR copy of the application setting at the offset; an absent setting leaves the
	/// field as it is.
	/// </summary>
	private static unsafe void LoadSetting(NameTable* table, int offset, string key)
	{
		string value = ConfigurationManager.AppSettings[key];
		if (value != null)
		{
			fixed (char* text = value)
			{
				*(char**)((byte*)table + offset) = AllocBstr(text);
			}
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsChildOpen(ReaderChild* child)
	{
		return *(int*)child != 0;
	}

	internal static unsafe void CloseReaderChild(ReaderChild* child)
	{
		CloseNativeHandle(*(uint*)child);
		*(int*)child = 0;
	}

	/// <summary>
	/// Calls the source's QueryInterface (slot 0 of its vtable) for IID_IUnknown.
	/// </summary>
	internal static unsafe int QueryIntResult(IntResult* result, IntSource* source)
	{
		if (source == null)
		{
			return -2147467262;
		}
		// IID_IUnknown, 00000000-0000-0000-C000-000000000046, as IsUnknownGuid reads it.
		int* iid = stackalloc int[] { 0, 0, 192, 1174405120 };
		void** vtable = *(void***)source;
		return ((delegate* unmanaged[Stdcall]<void*, Guid*, void**, int>)vtable[0])(source, (Guid*)iid, (void**)result);
	}

	internal static void ca()
	{
		ToolConfig.ReleaseInstance();
	}
}
