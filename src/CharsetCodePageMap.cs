/*
 * Translates between charset names and numeric code pages through two static lookup tables, one
 * per direction. Each lookup falls back to a UTF-8 default instead of failing when the key is
 * missing. The tables are kept by hand and are not exact inverses, so a name-to-page-to-name round
 * trip can return a different name.
 */
using System;
using System.Collections.Generic;

internal sealed class CharsetCodePageMap
{
	/// <summary>
	/// Looks the code page up in codePageToCharset and returns the stored spelling, or
	/// defaultCharset when it is absent. For example, 50220 gives "CSISO2022KR", and an unlisted
	/// page such as 12345 gives "UTF-8".
	/// </summary>
	public static string GetCharsetName(int _CharSet)
	{
		if (!CharsetCodePageMap.codePageToCharset.ContainsKey(_CharSet))
		{
			return CharsetCodePageMap.defaultCharset;
		}
		return CharsetCodePageMap.codePageToCharset[_CharSet];
	}

	/// <summary>
	/// Matches names case-insensitively through the table's comparer, so "shift_jis" gives 932 and
	/// an unlisted name gives 65001. A null name throws ArgumentNullException from ContainsKey
	/// rather than falling back.
	/// </summary>
	public static int GetCodePage(string _CharSet)
	{
		if (!CharsetCodePageMap.charsetToCodePage.ContainsKey(_CharSet))
		{
			return CharsetCodePageMap.defaultCodePage;
		}
		return CharsetCodePageMap.charsetToCodePage[_CharSet];
	}

	/// <summary>
	/// Names that differ only by case count as the same key, so adding such a pair would throw
	/// during type initialization. "KSC5601" and "MacKorean" both map to 949.
	/// </summary>
	private static readonly Dictionary<string, int> charsetToCodePage = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase)
	{
		{
			"BIG5",
			20106
		},
		{
			"EUCJP",
			20108
		},
		{
			"EUCKR",
			20107
		},
		{
			"EUCTW",
			50932
		},
		{
			"GB2312",
			50949
		},
		{
			"GB18030",
			950
		},
		{
			"ISO-2022-JP",
			50221
		},
		{
			"ISO-2022-KR",
			51949
		},
		{
			"GBK",
			936
		},
		{
			"IBM852",
			852
		},
		{
			"IBM866",
			866
		},
		{
			"KOI8-R",
			20105
		},
		{
			"CSISO2022KR",
			50222
		},
		{
			"CSISO2022JP",
			50225
		},
		{
			"ISO-8859-1",
			28591
		},
		{
			"ISO-8859-2",
			28592
		},
		{
			"ISO-8859-3",
			28593
		},
		{
			"ISO-8859-4",
			28594
		},
		{
			"ISO-8859-5",
			28595
		},
		{
			"ISO-8859-6",
			28596
		},
		{
			"ISO-8859-7",
			28597
		},
		{
			"ISO-8859-8",
			28598
		},
		{
			"ISO-8859-9",
			28599
		},
		{
			"ISO-8859-15",
			28605
		},
		{
			"JOHAB",
			20866
		},
		{
			"KSC5601",
			949
		},
		{
			"MacKorean",
			949
		},
		{
			"Shift_JIS",
			932
		},
		{
			"UTF-16",
			1200
		},
		{
			"UTF-16BE",
			1201
		},
		{
			"UTF-7",
			65000
		},
		{
			"UTF-8",
			65001
		},
		{
			"WINDOWS-1250",
			1250
		},
		{
			"WINDOWS-1251",
			1251
		},
		{
			"WINDOWS-1252",
			1252
		},
		{
			"WINDOWS-1253",
			1253
		},
		{
			"WINDOWS-1254",
			1254
		},
		{
			"WINDOWS-1255",
			1255
		},
		{
			"WINDOWS-1256",
			1256
		},
		{
			"WINDOWS-1257",
			1257
		},
		{
			"WINDOWS-1258",
			1258
		},
		{
			"TIS-620",
			874
		},
		{
			"X-EUC-JP",
			54936
		},
		{
			"x-euc-tw",
			52936
		},
		{
			"x-mac-cyrillic",
			51932
		}
	};

	/// <summary>
	/// Uses the default int comparer, so each page holds exactly one name. Both 50220 and 50222
	/// give "CSISO2022KR". Page 949 gives only "KSC5601", so "MacKorean" comes back as "KSC5601".
	/// Names keep their stored case, such as "x-euc-tw".
	/// </summary>
	private static readonly Dictionary<int, string> codePageToCharset = new Dictionary<int, string>
	{
		{
			20106,
			"BIG5"
		},
		{
			20108,
			"EUCJP"
		},
		{
			20107,
			"EUCKR"
		},
		{
			50932,
			"EUCTW"
		},
		{
			50949,
			"GB2312"
		},
		{
			950,
			"GB18030"
		},
		{
			50221,
			"ISO-2022-JP"
		},
		{
			51949,
			"ISO-2022-KR"
		},
		{
			936,
			"GBK"
		},
		{
			852,
			"IBM852"
		},
		{
			866,
			"IBM866"
		},
		{
			20105,
			"KOI8-R"
		},
		{
			50222,
			"CSISO2022KR"
		},
		{
			50220,
			"CSISO2022KR"
		},
		{
			50225,
			"CSISO2022JP"
		},
		{
			28591,
			"ISO-8859-1"
		},
		{
			28592,
			"ISO-8859-2"
		},
		{
			28593,
			"ISO-8859-3"
		},
		{
			28594,
			"ISO-8859-4"
		},
		{
			28595,
			"ISO-8859-5"
		},
		{
			28596,
			"ISO-8859-6"
		},
		{
			28597,
			"ISO-8859-7"
		},
		{
			28598,
			"ISO-8859-8"
		},
		{
			28599,
			"ISO-8859-9"
		},
		{
			28605,
			"ISO-8859-15"
		},
		{
			20866,
			"JOHAB"
		},
		{
			949,
			"KSC5601"
		},
		{
			932,
			"Shift_JIS"
		},
		{
			1200,
			"UTF-16"
		},
		{
			1201,
			"UTF-16BE"
		},
		{
			65000,
			"UTF-7"
		},
		{
			65001,
			"UTF-8"
		},
		{
			1250,
			"WINDOWS-1250"
		},
		{
			1251,
			"WINDOWS-1251"
		},
		{
			1252,
			"WINDOWS-1252"
		},
		{
			1253,
			"WINDOWS-1253"
		},
		{
			1254,
			"WINDOWS-1254"
		},
		{
			1255,
			"WINDOWS-1255"
		},
		{
			1256,
			"WINDOWS-1256"
		},
		{
			1257,
			"WINDOWS-1257"
		},
		{
			1258,
			"WINDOWS-1258"
		},
		{
			874,
			"TIS-620"
		},
		{
			54936,
			"X-EUC-JP"
		},
		{
			52936,
			"x-euc-tw"
		},
		{
			51932,
			"x-mac-cyrillic"
		}
	};

	/// <summary>
	/// Paired with defaultCharset so that a miss in either direction yields UTF-8, and both tables
	/// map UTF-8 and 65001 to each other.
	/// </summary>
	private static readonly int defaultCodePage = 65001;

	private static readonly string defaultCharset = "UTF-8";
}
