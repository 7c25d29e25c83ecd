using System.IO;

// Joins for the hidden-string tables and resource decryptors that the code calls under names no
// file declares. Each one hands on to a declared class of the same shape; nothing is decoded here.
// The string resource is not in the repository, so every lookup fails at run time.

/// <summary>hdrvv build's string table; hands on to StringTable (StringTable.2.cs).</summary>
internal static class hdrvvqk
{
	public static string zowyhdpz(int key) => StringTable.Get(key);
}

internal static class zhdrvvqk
{
	public static string zowyhdpz(int key) => StringTable.Get(key);
}

/// <summary>xwdie build's string table; hands on to StringTable (StringTable.2.cs).</summary>
internal static class xwdievd
{
	public static string zyxyxwot(int key) => StringTable.Get(key);
}

internal static class zxwdievd
{
	public static string zyxyxwot(int key) => StringTable.Get(key);
}

/// <summary>bbyqm build's string table; hands on to StringTable (StringTable.2.cs).</summary>
internal static class bbyqmos
{
	public static string zjpcvcwr(int key) => StringTable.Get(key);
}

/// <summary>dbwwh build's string table; hands on to StringTable (StringTable.2.cs).</summary>
internal static class dbwwhdx
{
	public static string zwpxxbil(int key) => StringTable.Get(key);
}

internal static class zdbwwhdx
{
	public static string zwpxxbil(int key) => StringTable.Get(key);
}

/// <summary>dbla build's string table; hands on to StringTable (StringTable.2.cs).</summary>
internal static class dblabat
{
	public static string zxaaqwex(int key) => StringTable.Get(key);
}

/// <summary>wcymd build's string table; hands on to StringTable (StringTable.2.cs).</summary>
internal static class wcymdtx
{
	public static string zgnkpfjh(int key) => StringTable.Get(key);
}

internal static class zwcymdtx
{
	public static string zgnkpfjh(int key) => StringTable.Get(key);
}

/// <summary>pceyt build's string table: StringTable.2.cs is this class, cleaned.</summary>
internal static class pceythk
{
	public static string zvovwjul(int key) => StringTable.Get(key);
}

internal static class zpceythk
{
	public static string zvovwjul(int key) => StringTable.Get(key);
}

/// <summary>kfkke build's string table: EmbeddedStrings (EmbeddedStrings.cs) is this class, cleaned.</summary>
internal static class kfkkeru
{
	public static string zkqothuf(int key) => EmbeddedStrings.Get(key);
}

internal static class zkfkkeru
{
	public static string zkqothuf(int key) => EmbeddedStrings.Get(key);
}

/// <summary>Plain-named tables of single files; hand on to StringTable (StringTable.2.cs).</summary>
internal static class ResourceText
{
	public static string Get(int key) => StringTable.Get(key);
}

internal static class Strings
{
	public static string Decode(int key) => StringTable.Get(key);
}

internal static class ResourceStrings
{
	public static string Get(int key) => StringTable.Get(key);
}

internal static class ConstStr
{
	public static string GetResString(int key) => StringTable.Get(key);
}

internal static class _StringTable
{
	public static string Get(int key) => StringTable.Get(key);
}

internal static class EncodedStrings
{
	public static string Get(int key) => StringTable.Get(key);
}

/// <summary>Resource decryptors of the declared tables; all hand on to ResourceDecryptor.</summary>
internal static class exxuriz
{
	public static Stream zgmntfgr(Stream stream) => ResourceDecryptor.Decrypt(stream);
}

internal static class kquxust
{
	public static Stream zteftmxe(Stream stream) => ResourceDecryptor.Decrypt(stream);
}

internal static class jlihyho
{
	public static Stream zraituzk(Stream stream) => ResourceDecryptor.Decrypt(stream);
}

internal static class zpceyths
{
	public static Stream zvovwjwa(Stream stream) => ResourceDecryptor.Decrypt(stream);
}

internal static class kfkkesc
{
	public static Stream zkqothvv(Stream stream) => ResourceDecryptor.Decrypt(stream);
}

namespace EASendMail
{
	/// <summary>exxur build's table as named from namespace EASendMail; hands on to exxurir (StringTable.cs).</summary>
	internal static class exxurir
	{
		public static string zgmntffc(int key) => global::exxurir.zgmntffc(key);
	}

	internal static class zexxurir
	{
		public static string zgmntffc(int key) => global::exxurir.zgmntffc(key);
	}
}
