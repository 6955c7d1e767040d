/*
 * Defines an exception that records the line and column in an XML source where an error was found,
 * read through Prefix.GetLineInfo from an XPath navigator when one is given, and keeps both values
 * across serialization. Without a navigator, both stay at -1.
 */
using System;
using System.Xml.XPath;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace GarvaBex {
[Serializable]
public class ATMLException : Exception {
	
	private int lineNumber;
	
	private int linePosition;

	protected ATMLException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext) {
		// These key names must match the ones written in GetObjectData, or reading them back
		// throws.
		this.lineNumber = serializationInfo.GetInt32("mLineNo");
		this.linePosition = serializationInfo.GetInt32("mLinePos");
	}

	public ATMLException(string message, Exception innerException, XPathNavigator navigator) : base(message, innerException) {
		// -1 means the position is unknown. It is set before the lookup, so a null navigator still
		// leaves a defined value.
		this.linePosition = -1;
		this.lineNumber = -1;
		if (navigator != null) {
			Prefix.GetLineInfo(navigator, ref this.lineNumber, ref this.linePosition);
		}
	}

	/// <summary>
	/// No message is passed on, so the base Exception supplies its default message.
	/// </summary>
	public ATMLException(XPathNavigator navigator) {
		this.linePosition = -1;
		this.lineNumber = -1;
		if (navigator != null) {
			Prefix.GetLineInfo(navigator, ref this.lineNumber, ref this.linePosition);
		}
	}
 
	public ATMLException(string message, XPathNavigator navigator) : base(message) {
		this.linePosition = -1;
		this.lineNumber = -1;
		if (navigator != null) {
			Prefix.GetLineInfo(navigator, ref this.lineNumber, ref this.linePosition);
		}
	}

	public int LineNumber {
		get {
			return this.lineNumber;
		}
	}

	public int LinePosition {
		get {
			return this.linePosition;
		}
	}

	[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.SerializationFormatter)]
	public override void GetObjectData(SerializationInfo info, StreamingContext context) {
		// Pairs with the serialization constructor, which reads these same two keys.
		info.AddValue("mLineNo", this.lineNumber);
		info.AddValue("mLinePos", this.linePosition);
		base.GetObjectData(info, context);
	}
}

} // namespace
