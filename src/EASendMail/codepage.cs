/*
 * Translates between numeric code page identifiers and charset name strings in both directions,
 * using two lookup tables filled once by the static constructor. Names come from pceythk.zvovwjul,
 * keyed by number. When a key is absent, each table falls back to one of a matched pair of
 * defaults, so neither lookup reports a miss to the caller.
 */
namespace EASendMail
{
    using System;

	//This class is for internal use only, don't call it in your application.
    sealed class CodePage
	{
		/// <summary>
		/// Any identifier not in charsetNames, such as 0 or a negative value, yields
		/// defaultCharsetName. Both 50220 and 50222 return the same name, and GetCodePage turns
		/// that name back into 50222, so 50220 does not round-trip.
		/// </summary>
		public static string GetCharsetName(int codePage)
		{
			return charsetNames.ContainsKey(codePage) ? charsetNames[codePage] : defaultCharsetName;
		}

		/// <summary>
		/// Matching ignores case under the invariant culture, so names that differ only in letter
		/// case give the same identifier. A null name throws ArgumentNullException from ContainsKey
		/// instead of reaching the default. Names 12645 and 12671 both give 949, while
		/// GetCharsetName(949) returns only the 12645 name.
		/// </summary>
		public static int GetCodePage(string charsetName)
		{
			return codePages.ContainsKey(charsetName) ? codePages[charsetName] : defaultCodePage;
		}

		static CodePage()
		{
			// Each key must be unique under the case-insensitive comparer. A duplicate makes the
			// initializer's Add throw, which fails type initialization and makes every later use
			// of the class throw.
			codePages = new System.Collections.Generic.Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase)
			{
				{ pceythk.zvovwjul(15915), 20106 },
				{ pceythk.zvovwjul(15881), 20108 },
				{ pceythk.zvovwjul(15900), 20107 },
				{ pceythk.zvovwjul(15979), 50932 },
				{ pceythk.zvovwjul(15975), 50949 },
				{ pceythk.zvovwjul(15988), 950 },
				{ pceythk.zvovwjul(15947), 50221 },
				{ pceythk.zvovwjul(15943), 51949 },
				{ pceythk.zvovwjul(15964), 936 },
				{ pceythk.zvovwjul(15957), 852 },
				{ pceythk.zvovwjul(12714), 866 },
				{ pceythk.zvovwjul(12707), 20105 },
				{ pceythk.zvovwjul(12711), 50222 },
				{ pceythk.zvovwjul(12723), 50225 },
				{ pceythk.zvovwjul(12687), 28591 },
				{ pceythk.zvovwjul(12696), 28592 },
				{ pceythk.zvovwjul(12693), 28593 },
				{ pceythk.zvovwjul(12782), 28594 },
				{ pceythk.zvovwjul(12795), 28595 },
				{ pceythk.zvovwjul(12788), 28596 },
				{ pceythk.zvovwjul(12737), 28597 },
				{ pceythk.zvovwjul(12762), 28598 },
				{ pceythk.zvovwjul(12546), 28599 },
				{ pceythk.zvovwjul(12575), 28605 },
				{ pceythk.zvovwjul(12651), 20866 },
				{ pceythk.zvovwjul(12645), 949 },
				{ pceythk.zvovwjul(12671), 949 },
				{ pceythk.zvovwjul(12620), 932 },
				{ pceythk.zvovwjul(12614), 1200 },
				{ pceythk.zvovwjul(12452), 1201 },
				{ pceythk.zvovwjul(12416), 65000 },
				{ pceythk.zvovwjul(12501), 65001 },
				{ pceythk.zvovwjul(12331), 1250 },
				{ pceythk.zvovwjul(12326), 1251 },
				{ pceythk.zvovwjul(12341), 1252 },
				{ pceythk.zvovwjul(12288), 1253 },
				{ pceythk.zvovwjul(12319), 1254 },
				{ pceythk.zvovwjul(12394), 1255 },
				{ pceythk.zvovwjul(12409), 1256 },
				{ pceythk.zvovwjul(12372), 1257 },
				{ pceythk.zvovwjul(13219), 1258 },
				{ pceythk.zvovwjul(13246), 874 },
				{ pceythk.zvovwjul(13194), 54936 },
				{ pceythk.zvovwjul(13186), 52936 },
				{ pceythk.zvovwjul(13215), 51932 }
			};


			// Mostly the inverse of codePages, but with 50220 as an extra identifier that shares
			// the 12711 name. Keys use plain integer equality.
			charsetNames = new System.Collections.Generic.Dictionary<int, string>(){
				{ 20106, pceythk.zvovwjul(15915) },
				{ 20108, pceythk.zvovwjul(15881) },
				{ 20107, pceythk.zvovwjul(15900) },
				{ 50932, pceythk.zvovwjul(15979) },
				{ 50949, pceythk.zvovwjul(15975) },
				{ 950, pceythk.zvovwjul(15988) },
				{ 50221, pceythk.zvovwjul(15947) },
				{ 51949, pceythk.zvovwjul(15943) },
				{ 936, pceythk.zvovwjul(15964) },
				{ 852, pceythk.zvovwjul(15957) },
				{ 866, pceythk.zvovwjul(12714) },
				{ 20105, pceythk.zvovwjul(12707) },
				{ 50222, pceythk.zvovwjul(12711) },
				{ 50220, pceythk.zvovwjul(12711) },
				{ 50225, pceythk.zvovwjul(12723) },
				{ 28591, pceythk.zvovwjul(12687) },
				{ 28592, pceythk.zvovwjul(12696) },
				{ 28593, pceythk.zvovwjul(12693) },
				{ 28594, pceythk.zvovwjul(12782) },
				{ 28595, pceythk.zvovwjul(12795) },
				{ 28596, pceythk.zvovwjul(12788) },
				{ 28597, pceythk.zvovwjul(12737) },
				{ 28598, pceythk.zvovwjul(12762) },
				{ 28599, pceythk.zvovwjul(12546) },
				{ 28605, pceythk.zvovwjul(12575) },
				{ 20866, pceythk.zvovwjul(12651) },
				{ 949, pceythk.zvovwjul(12645) },
				{ 932, pceythk.zvovwjul(12620) },
				{ 1200, pceythk.zvovwjul(12614) },
				{ 1201, pceythk.zvovwjul(12452) },
				{ 65000, pceythk.zvovwjul(12416) },
				{ 65001, pceythk.zvovwjul(12501) },
				{ 1250, pceythk.zvovwjul(12331) },
				{ 1251, pceythk.zvovwjul(12326) },
				{ 1252, pceythk.zvovwjul(12341) },
				{ 1253, pceythk.zvovwjul(12288) },
				{ 1254, pceythk.zvovwjul(12319) },
				{ 1255, pceythk.zvovwjul(12394) },
				{ 1256, pceythk.zvovwjul(12409) },
				{ 1257, pceythk.zvovwjul(12372) },
				{ 1258, pceythk.zvovwjul(13219) },
				{ 874, pceythk.zvovwjul(13246) },
				{ 54936, pceythk.zvovwjul(13194) },
				{ 52936, pceythk.zvovwjul(13186) },
				{ 51932, pceythk.zvovwjul(13215) }
			};

			// This default pairs with defaultCharsetName through the same entry: key 12501 maps to
			// 65001 in codePages, so a fallback from either method round-trips to the other's
			// default.
			defaultCodePage = 65001;

			defaultCharsetName = pceythk.zvovwjul(12501);
		}

        private static readonly System.Collections.Generic.Dictionary<string, int> codePages;
		private static readonly System.Collections.Generic.Dictionary<int, string> charsetNames;
		private static readonly int defaultCodePage;
		private static readonly string defaultCharsetName;
	}

}
