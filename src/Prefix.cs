using System;

internal static class Prefix
{
	internal static void GetLineInfo(System.Xml.XPath.XPathNavigator navigator, ref int line, ref int position)
	{
		throw new NotImplementedException();
	}

	internal static string GetNamespaceDeclarations()
	{
		throw new NotImplementedException();
	}
}
