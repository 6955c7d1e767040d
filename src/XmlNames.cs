// The program's string table. Its texts are hidden from a reader of the code and are not given
// here: each field holds its own name as a stand-in, so a document that uses these names works.
internal static class XmlNames
{
	internal static readonly string f = "f";
	internal static readonly string dn = "dn";
	internal static readonly string @do = "do";
	internal static readonly string r = "r";
	internal static readonly string z = "z";
	internal static readonly string at = "at";
	internal static readonly string k = "k";
	internal static readonly string bk = "bk";
	internal static readonly string bo = "bo";
	internal static readonly string t = "t";
	internal static readonly string u = "u";
	internal static readonly string v = "v";
	internal static readonly string w = "w";
	internal static readonly string x = "x";
	internal static readonly string RootElement = "RootElement";
}
