/*
 * These xUnit tests drive Module1's XML helpers and its native-layout structs. Most tests build a
 * struct by hand: they allocate a zeroed unmanaged block, write fields at fixed byte offsets, call
 * Module1, and read the same offsets back. The XML tests call LoadShared first, because Module1
 * resolves fragment prefixes against the shared document's namespaces. Zeroed blocks are freed
 * with FreeHGlobal at the end of each test.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using System.Xml.XPath;
using GarvaBex;
using Xunit;

// The shared XmlDocument and ToolConfig are process-wide, so every test that touches them is here.
public unsafe class XmlTests
{
	/// <summary>
	/// open supplies real descriptors for the handle tests.
	/// </summary>
	[DllImport("libc")]
	static extern int open(string path, int flags);

	/// <summary>
	/// The tests treat a -1 result from fcntl with command 1 as proof that a descriptor was closed.
	/// </summary>
	[DllImport("libc")]
	static extern int fcntl(int descriptor, int command);

	/// <summary>
	/// This has the QueryInterface shape (self, interface id, out pointer) and is used to build a
	/// one-slot fake vtable for SetIntResult.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	delegate int Query(void* self, Guid* iid, void** result);

	/// <summary>
	/// This uses a fresh document, so it never touches the shared one and carries no line
	/// information.
	/// </summary>
	static XPathNavigator Navigate(string xml)
	{
		XmlDocument document = new XmlDocument();
		document.LoadXml(xml);
		return document.DocumentElement.CreateNavigator();
	}

	/// <summary>
	/// This resets the shared document so that prefix p maps to urn:p and unprefixed names map to
	/// urn:d, whatever an earlier test left behind.
	/// </summary>
	static void LoadShared()
	{
		ParameterNames.GetDocument().LoadXml("<p:root xmlns:p=\"urn:p\" xmlns=\"urn:d\"/>");
	}

	/// <summary>
	/// AllocHGlobal does not clear memory, so each byte is zeroed and Module1 sees empty fields;
	/// the caller frees the block.
	/// </summary>
	static byte* Zeroed(int size)
	{
		byte* block = (byte*)Marshal.AllocHGlobal(size);
		for (int i = 0; i < size; i++) block[i] = 0;
		return block;
	}

	/// <summary>
	/// The string is copied before the buffer is freed, and a null pointer stays null.
	/// </summary>
	static string Take(char* text)
	{
		string value = text == null ? null : new string(text);
		Module1.FreeBstr((uint)text);
		return value;
	}

	[Fact]
	public void ExceptionKeepsLineInfoThroughSerialization()
	{
		XPathNavigator navigator = new XPathDocument(XmlReader.Create(new StringReader("<a>\n  <b/></a>"))).CreateNavigator();
		navigator.MoveToFirstChild();
		navigator.MoveToFirstChild();
		ATMLException error = new ATMLException("m", new Exception(), navigator);
		BinaryFormatter formatter = new BinaryFormatter();
		MemoryStream stream = new MemoryStream();
		formatter.Serialize(stream, error);
		stream.Position = 0;
		ATMLException copy = (ATMLException)formatter.Deserialize(stream);
		// The deserialized copy must report the same position as the original.
		Assert.Equal(new[] { 2, 4, 2, 4 }, new[] { error.LineNumber, error.LinePosition, copy.LineNumber, copy.LinePosition });
		// With no navigator, or one without line info, the position reads -1.
		Assert.Equal(-1, new ATMLException("m", (XPathNavigator)null).LineNumber);
		Assert.Equal(-1, new ATMLException(Navigate("<a/>")).LinePosition);
	}

	[Fact]
	public void FragmentLoadsUnderSharedNamespaces()
	{
		LoadShared();
		// The fragment has two top-level elements; the navigator starts on the first.
		XPathNavigator navigator = Module1.CreateNavigatorFromXml(null, "<p:x/><y/>");
		Assert.Equal("x", navigator.LocalName);
		Assert.Equal("urn:p", navigator.NamespaceURI);
		Assert.True(navigator.MoveToNext());
		Assert.Equal("urn:d", navigator.NamespaceURI);
		// An unclosed element surfaces as an XmlException.
		Assert.Throws<XmlException>(() => Module1.CreateNavigatorFromXml(null, "<x>"));
	}

	[Fact]
	public void NodeXmlByName()
	{
		LoadShared();
		// For t the node comes back as markup with normalized quotes; for q the result is empty.
		Assert.Equal("<t a=\"1\" />", Module1.GetNodeXml(null, Navigate("<t a='1'/>")));
		Assert.Equal("", Module1.GetNodeXml(null, Navigate("<q/>")));
		// Each prefixed k child is wrapped in its own at element, with bo as ID and bk as name,
		// and the unprefixed k is dropped. The leading split piece is empty, so two wrappers give
		// three parts.
		string text = Module1.GetNodeXml(null, Module1.CreateNavigatorFromXml(null, "<p:at bo='7' bk='n'><p:k>1</p:k><k/><p:k>2</p:k></p:at>"));
		string[] parts = text.Split(new[] { "<at ID=\"7\" name=\"n\">\n" }, StringSplitOptions.None);
		Assert.Equal(3, parts.Length);
		Assert.Matches("^<p:k[^>]*>1</p:k>\n</at>\n$", parts[1]);
		Assert.Matches("^<p:k[^>]*>2</p:k>\n</at>\n$", parts[2]);
		// Attribute values are escaped again in the output.
		text = Module1.GetNodeXml(null, Module1.CreateNavigatorFromXml(null, "<p:at bo='&quot;' bk='a&amp;&lt;b'><p:k/></p:at>"));
		Assert.StartsWith("<at ID=\"&quot;\" name=\"a&amp;&lt;b\">\n", text);
	}

	[Fact]
	public void ProcessNodeSetsAttributeFlags()
	{
		byte* context = Zeroed(72);
		// The first int of the 72-byte context holds the handle to the navigator, and bytes 68 and
		// 69 are the flags ProcessNode writes.
		GCHandle handle = GCHandle.Alloc(Navigate("<f dn=''/>"));
		*(int*)context = (int)GCHandle.ToIntPtr(handle);
		Module1.ProcessNode((XmlNodeContext*)context);
		Assert.True(Module1.GetFlag68((XmlNodeContext*)context));
		Assert.False(Module1.GetFlag69((XmlNodeContext*)context));
		handle.Target = Navigate("<g dn='1' do='1'/>");
		// Byte 69 is preset, so the zero check below proves ProcessNode clears flags as well as
		// setting them.
		context[69] = 1;
		Module1.ProcessNode((XmlNodeContext*)context);
		Assert.Equal(0, context[68] | context[69]);
		handle.Free();
		Marshal.FreeHGlobal((IntPtr)context);
	}

	[Fact]
	public void ValuesLoadOnceFromSettings()
	{
		// The first GetValue1 call caches its result at offset 8. Clearing that cache makes the
		// second call return null, which shows the value is not loaded a second time.
		NameTable* table = (NameTable*)Zeroed(384);
		char* text = null;
		Assert.Equal(0, Module1.GetValue1(table, &text));
		Assert.Equal("one", Take(text));
		Module1.FreeBstr(*(uint*)((byte*)table + 8));
		*(int*)((byte*)table + 8) = 0;
		text = null;
		Assert.Equal(0, Module1.GetValue1(table, &text));
		Assert.True(text == null);
		fixed (char* set = "set")
			Module1.SetValue2(table, set);
		Assert.Equal(0, Module1.GetValue2(table, &text));
		Assert.Equal("set", Take(text));
		text = null;
		Assert.Equal(0, Module1.GetValue3(table, &text));
		Assert.True(text == null);
		// The flag at byte 319 is set by SetValue3 even when the value is null.
		Assert.False(Module1.GetFlag319(table));
		Module1.SetValue3(table, null);
		Assert.True(Module1.GetFlag319(table));
		text = (char*)1;
		// GetValue4 returns a failure code here; the value left at offset 12 is then freed.
		Assert.Equal(-2147467261, Module1.GetValue4(table, &text));
		Module1.FreeBstr(*(uint*)((byte*)table + 12));
		Marshal.FreeHGlobal((IntPtr)table);
	}

	[Fact]
	public void ScanningState()
	{
		sbyte* c = stackalloc sbyte[1];
		// Space, tab and carriage return count as whitespace, while backspace, 14 and 'a' do not.
		foreach (int b in new[] { 32, 9, 13 }) { *c = (sbyte)b; Assert.True(Module1.IsWhiteSpace(null, c)); }
		foreach (int b in new[] { 8, 14, 97 }) { *c = (sbyte)b; Assert.False(Module1.IsWhiteSpace(null, c)); }
		foreach (char b in "azAZ09_") { *c = (sbyte)b; Assert.True(Module1.IsIdentifierChar(null, c)); }
		// These bytes sit just outside the letter and digit ranges; -61 is a byte above 127 seen
		// as signed.
		foreach (int b in new[] { 45, 64, 91, 96, 123, -61 }) { *c = (sbyte)b; Assert.False(Module1.IsIdentifierChar(null, c)); }
		int* table = (int*)Zeroed(384);
		// Positions at 324..348 (index 81..87); the one at 328 reaches the anchor only after the shift.
		int[] positions = { 10, 8, 10, 12, 10, 0, 10 };
		for (int i = 0; i < 7; i++) table[81 + i] = positions[i];
		int anchor = 10, shift = 2, extra = 1;
		Module1.ShiftPositions((NameTable*)table, &anchor, &shift, &extra);
		for (int i = 0; i < 7; i++) Assert.Equal(positions[i] + 2, table[81 + i]);
		// The test expects every position to gain the shift, and these eight ints to follow them
		// in this pattern.
		Assert.Equal(new[] { 1, 0, 1, 1, 0, 1, 0, 1 }, new[] { table[88], table[89], table[90], table[91], table[92], table[93], table[94], table[95] });
		Marshal.FreeHGlobal((IntPtr)table);
	}

	[Fact]
	public void ToolSettingsAndExitCallback()
	{
		Assert.Equal(3, Module1.GetNativeInt());
		Assert.Equal(new[] { true, false, true, false, true, true, true },
			new[] { Module1.NativeBoolTrue(), Module1.NativeBoolLoad(), Module1.NativeBoolInit(), Module1.NativeBoolCheck(), Module1.NativeBoolFlag(), Module1.NativeBoolReady(), Module1.NativeBoolDone() });
		Assert.Equal(NativeStatus.Verbose, Module1.NativeEnumStatus());
		Module1.ca();
		// After ca, ToolConfig reports itself uninitialized while Done and Ready stay true.
		Assert.False(ToolConfig.IsInitialized());
		Assert.True(Module1.NativeBoolDone());
		Assert.True(Module1.NativeBoolReady());
	}

	[Fact]
	public void HandlesCloseOnce()
	{
		int* holder = stackalloc int[] { open("/dev/null", 0), 5 };
		int first = holder[0];
		// The first release returns 1 and zeroes both ints; a second release finds nothing and
		// returns 0.
		Assert.Equal(1, Module1.ReleaseHolderWithResult((HandleHolder*)holder));
		Assert.Equal(0, holder[0] | holder[1]);
		Assert.Equal(0, Module1.ReleaseHolderWithResult((HandleHolder*)holder));
		Assert.Equal(-1, fcntl(first, 1));
		// The descriptor sits at offset 8, and CloseChild only closes it once byte 144 is set.
		byte* state = Zeroed(168);
		int second = open("/dev/null", 0);
		*(int*)(state + 8) = second;
		Module1.CloseChild((ReaderState*)state);
		Assert.Equal(second, *(int*)(state + 8));
		state[144] = 1;
		Module1.CloseChild((ReaderState*)state);
		Assert.Equal(0, *(int*)(state + 8));
		Assert.Equal(-1, fcntl(second, 1));
		Marshal.FreeHGlobal((IntPtr)state);
	}

	[Fact]
	public void SetIntResultQueriesUnknown()
	{
		int* result = stackalloc int[] { 5 };
		// With a null source the call throws, and it zeroes the result first.
		COMException error = Assert.Throws<COMException>(() => Module1.SetIntResult((IntResult*)result, null));
		Assert.Equal(-2147467262, error.ErrorCode);
		Assert.Equal(0, *result);
		// The fake query returns 0 only when IsUnknownGuid returns 1, and hands back self.
		Query query = (self, iid, output) => { *output = self; return Module1.IsUnknownGuid(iid) - 1; };
		int* vtable = stackalloc int[] { (int)Marshal.GetFunctionPointerForDelegate(query) };
		// Like a COM object, the source's first int points to its vtable.
		int* source = stackalloc int[] { (int)vtable };
		Assert.True(Module1.SetIntResult((IntResult*)result, (IntSource*)source) == (IntResult*)result);
		Assert.Equal((int)source, *result);
		// This keeps the delegate alive while native code may still call its function pointer.
		GC.KeepAlive(query);
	}
}
