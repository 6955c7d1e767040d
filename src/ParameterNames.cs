using System.Collections.Generic;
using System.Xml;

internal static class ParameterNames
{
	private static XmlDocument document;

	/// <summary>
	/// The one document shared by the program; callers load the ATML document into it.
	/// </summary>
	internal static XmlDocument GetDocument()
	{
		if (document == null)
		{
			document = new XmlDocument();
		}
		return document;
	}

	internal static string d()
	{
		return GetDocument().DocumentElement.Prefix;
	}

	internal static XmlNamespaceManager e()
	{
		XmlNamespaceManager manager = new XmlNamespaceManager(GetDocument().NameTable);
		foreach (KeyValuePair<string, string> pair in GetRootNamespaces())
		{
			manager.AddNamespace(pair.Key, pair.Value);
		}
		return manager;
	}

	/// <summary>
	/// The namespaces in scope on the document element, by prefix ("" for the default one).
	/// </summary>
	internal static IDictionary<string, string> GetRootNamespaces()
	{
		return GetDocument().DocumentElement.CreateNavigator().GetNamespacesInScope(XmlNamespaceScope.ExcludeXml);
	}
}
