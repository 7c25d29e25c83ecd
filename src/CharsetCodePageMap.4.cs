/*
 * Translates between charset names and numeric code pages in both directions using two static
 * tables, and falls back to the UTF-8 pair when a lookup misses. GetCodePage reads
 * CharsetToCodePage and GetCharset reads CodePageToCharset. Both tables are built once and never
 * changed, so the class holds no other state. The tables are not exact inverses, so a round trip
 * can change the value.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Exposes only static members, so nothing here needs an instance.
/// </summary>
internal sealed class CharsetCodePageMap
{
	/// <summary>
	/// CharsetToCodePage and CodePageToCharset map Charset to CodePage for international characters and vice versa.
	/// </summary>
	private static readonly Dictionary<string, int> CharsetToCodePage = new Dictionary<string, int> (StringComparer.InvariantCultureIgnoreCase) {
	{jlihyhg.zraituxv(15163),	20106}, 
	{jlihyhg.zraituxv(15134),	20108}, 
	{jlihyhg.zraituxv(15104),	20107}, 
	{jlihyhg.zraituxv(15347),	50932}, 
	{jlihyhg.zraituxv(15343),	50949}, 
	{jlihyhg.zraituxv(15320),	950}, 
	{jlihyhg.zraituxv(15315), 50221},
	{jlihyhg.zraituxv(15301), 51949},
	{jlihyhg.zraituxv(15251), 936},
	{jlihyhg.zraituxv(15252), 852},
	{jlihyhg.zraituxv(9338), 866}, 
	{jlihyhg.zraituxv(9331), 20105}, 
	{jlihyhg.zraituxv(9335), 50222}, 
	{jlihyhg.zraituxv(9315), 50225}, 
	{jlihyhg.zraituxv(9295), 28591},
	{jlihyhg.zraituxv(9769), 28592},
	{jlihyhg.zraituxv(9954), 28593},
	{jlihyhg.zraituxv(9951), 28594},
	{jlihyhg.zraituxv(9940), 28595},
	{jlihyhg.zraituxv(9912), 28596},		
	{jlihyhg.zraituxv(9909), 28597},		
	{jlihyhg.zraituxv(9890), 28598},		
	{jlihyhg.zraituxv(10078), 28599},
	{jlihyhg.zraituxv(10059), 28605},
	{jlihyhg.zraituxv(10055), 20866},
	{jlihyhg.zraituxv(10040), 949},
	{jlihyhg.zraituxv(10038), 949},
	{jlihyhg.zraituxv(10166), 932},
	{jlihyhg.zraituxv(10156), 1200},
	{jlihyhg.zraituxv(10148), 1201},
	{jlihyhg.zraituxv(11752), 65000},
	{jlihyhg.zraituxv(11746), 65001},
	{jlihyhg.zraituxv(11714), 1250},
	{jlihyhg.zraituxv(11669), 1251},
	{jlihyhg.zraituxv(11889), 1252},
	{jlihyhg.zraituxv(11843), 1253},
	{jlihyhg.zraituxv(11828), 1254},
	{jlihyhg.zraituxv(4126), 1255},			
	{jlihyhg.zraituxv(4105), 1256},			
	{jlihyhg.zraituxv(4260), 1257},			
	{jlihyhg.zraituxv(7117), 1258},			
	{jlihyhg.zraituxv(7096), 874},			
	{jlihyhg.zraituxv(7085), 54936},		
	{jlihyhg.zraituxv(7040), 52936},		
	{jlihyhg.zraituxv(1337), 51932}};			

	/// <summary>
	/// Reverse table keyed by code page, using ordinary integer equality. It has an entry for 50220
	/// that the forward table lacks, sharing the name used for 50222. It also holds just one name
	/// for 949, although the forward table maps two names to 949. For example, GetCharset(50220)
	/// followed by GetCodePage on the result yields 50222.
	/// </summary>
	private static readonly Dictionary<int, string> CodePageToCharset = new Dictionary<int, string> {
	{20106,	jlihyhg.zraituxv(15163)},
	{20108,	jlihyhg.zraituxv(15134)},
	{20107,	jlihyhg.zraituxv(15104)},
	{50932,	jlihyhg.zraituxv(15347)},
	{50949,	jlihyhg.zraituxv(15343)},
	{950,	jlihyhg.zraituxv(15320)},
	{50221, jlihyhg.zraituxv(15315)},
	{51949, jlihyhg.zraituxv(15301)},
	{936,	jlihyhg.zraituxv(15251)},
	{852,	jlihyhg.zraituxv(15252)},
	{866,	jlihyhg.zraituxv(9338)},
	{20105,	jlihyhg.zraituxv(9331)},
	{50222,	jlihyhg.zraituxv(9335)},
	{50220,	jlihyhg.zraituxv(9335)},
	{50225,	jlihyhg.zraituxv(9315)},
	{28591, jlihyhg.zraituxv(9295)},
	{28592, jlihyhg.zraituxv(9769)},
	{28593, jlihyhg.zraituxv(9954)},
	{28594, jlihyhg.zraituxv(9951)},
	{28595, jlihyhg.zraituxv(9940)},
	{28596, jlihyhg.zraituxv(9912)},
	{28597, jlihyhg.zraituxv(9909)},
	{28598, jlihyhg.zraituxv(9890)},
	{28599, jlihyhg.zraituxv(10078)},
	{28605, jlihyhg.zraituxv(10059)},
	{20866, jlihyhg.zraituxv(10055)},
	{949,	jlihyhg.zraituxv(10040)},
	{932,	jlihyhg.zraituxv(10166)},
	{1200,	jlihyhg.zraituxv(10156)},
	{1201,	jlihyhg.zraituxv(10148)},
	{65000, jlihyhg.zraituxv(11752)},
	{65001, jlihyhg.zraituxv(11746)},
	{1250,	jlihyhg.zraituxv(11714)},
	{1251,	jlihyhg.zraituxv(11669)},
	{1252,	jlihyhg.zraituxv(11889)},
	{1253,	jlihyhg.zraituxv(11843)},
	{1254,	jlihyhg.zraituxv(11828)},
	{1255,	jlihyhg.zraituxv(4126)},
	{1256,	jlihyhg.zraituxv(4105)},
	{1257,	jlihyhg.zraituxv(4260)},
	{1258,	jlihyhg.zraituxv(7117)},
	{874,	jlihyhg.zraituxv(7096)},
	{54936, jlihyhg.zraituxv(7085)},
	{52936, jlihyhg.zraituxv(7040)},
	{51932, jlihyhg.zraituxv(1337)}
	};

	/// <summary>
	/// Fallback pair: the name from zraituxv(11746) is also the forward table's key for 65001, so
	/// both fallbacks describe the same encoding.
	/// </summary>
	private static readonly int DefaultCodePage = 65001;
	private static readonly string DefaultCharset = jlihyhg.zraituxv(11746); //utf-8

	/// <summary>
	/// Get Charset from code page number
	/// </summary>
	/// <param name="codePage"></param>
	/// <returns></returns>
	public static string GetCharset(int codePage)
	{
		// 65001 is UTF-8
		if (CodePageToCharset.ContainsKey(codePage) == false)
			return DefaultCharset;

		// Reached only for listed code pages; unlisted ones, including 0 or negative numbers, have
		// already returned the UTF-8 name above.
		return CodePageToCharset[codePage];
	}

	/// <summary>
	/// Get code page number from Charset string
	/// </summary>
	/// <param name="charset"></param>
	/// <returns></returns>
	public static int GetCodePage(string charset)
	{
		// Matching ignores case under the invariant culture, so "UTF-8" and "utf-8" match alike.
		// An unknown name returns 65001, while a null name makes the Dictionary throw
		// ArgumentNullException.
		if (CharsetToCodePage.ContainsKey(charset) == false)
			return DefaultCodePage;

		return CharsetToCodePage[charset];
	}
}
