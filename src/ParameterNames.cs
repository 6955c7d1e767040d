using System;

internal static class ParameterNames
{
	internal static System.Xml.XmlDocument GetDocument()
	{
		throw new NotImplementedException();
	}

	internal static string d()
	{
		throw new NotImplementedException();
	}

	internal static System.Xml.XmlNamespaceManager e()
	{
		throw new NotImplementedException();
	}
}
