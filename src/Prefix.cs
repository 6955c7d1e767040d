using System.Collections.Generic;
using System.Security;
using System.Xml;
using System.Xml.XPath;

internal static class Prefix
{
	internal static void GetLineInfo(XPathNavigator navigator, ref int line, ref int position)
	{
		// Not every navigator implements IXmlLineInfo (Mono's XmlDocument navigator does not).
		IXmlLineInfo lineInfo = navigator as IXmlLineInfo;
		if (lineInfo != null && lineInfo.HasLineInfo())
		{
			line = lineInfo.LineNumber;
			position = lineInfo.LinePosition;
		}
	}

	/// <summary>
	/// The shared document's root namespaces as xmlns attributes, separated by spaces.
	/// </summary>
	internal static string GetNamespaceDeclarations()
	{
		List<string> declarations = new List<string>();
		foreach (KeyValuePair<string, string> pair in ParameterNames.GetRootNamespaces())
		{
			string name = pair.Key.Length == 0 ? "xmlns" : "xmlns:" + pair.Key;
			declarations.Add(name + "=\"" + SecurityElement.Escape(pair.Value) + "\"");
		}
		return string.Join(" ", declarations);
	}
}
