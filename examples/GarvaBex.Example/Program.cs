using System;
using System.Xml;
using System.Xml.XPath;
using GarvaBex;

/// <summary>
/// Loads the ATML file named first into the shared document and prints, for each child of its
/// document element, the exported XML, or where nothing is exported the node's line and position.
/// A second argument is loaded as a fragment, and the name of the node it stands on is printed.
/// </summary>
internal static class Program
{
	private static unsafe int Main(string[] arguments)
	{
		try
		{
			ParameterNames.GetDocument().Load(arguments[0]);
			XPathNavigator root = new XPathDocument(arguments[0]).CreateNavigator();
			root.MoveToChild(XPathNodeType.Element);
			foreach (XPathNavigator node in root.SelectChildren(XPathNodeType.Element))
			{
				string xml = Module1.GetNodeXml(null, node);
				if (xml == "")
				{
					ATMLException location = new ATMLException("not exported", node);
					Console.WriteLine(node.Name + " is not exported: line " + location.LineNumber + ", position " + location.LinePosition);
				}
				else
				{
					Console.WriteLine(xml);
				}
			}
			if (arguments.Length > 1)
			{
				Console.WriteLine("fragment: " + Module1.CreateNavigatorFromXml(null, arguments[1]).Name);
			}
			return 0;
		}
		catch (XmlException error)
		{
			Console.Error.WriteLine("XmlException: " + error.Message);
			return 1;
		}
	}
}
