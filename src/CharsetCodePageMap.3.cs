/// <summary>
/// Translates between charset names and numeric code pages, in both directions, using two static
/// dictionaries that the static constructor fills once. GetCodePage looks up names without regard
/// to letter case, and GetCharsetName looks up integers. When a key is absent, both return a fixed
/// fallback pair instead of failing: code page 65001 and the name mapped to it. The two tables are
/// kept as mirrors but are not exact inverses. Two names share code page 949, and two code pages
/// (50220 and 50222) share one name, so a round trip can end on a different key than it started
/// with.
/// </summary>
internal sealed class CharsetCodePageMap
{
    /// <summary>
    /// Name-to-code-page table. It is built with a case-insensitive invariant-culture comparer, so
    /// names that differ only in letter case resolve to the same entry.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, int> codePagesByName;
    /// <summary>
    /// Code-page-to-name table. It holds one name per code page, so where the forward table has
    /// several names for one number, only one of them appears here.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, string> namesByCodePage;
    /// <summary>
    /// Fallback that GetCodePage returns for unknown names. It is set to 65001, which also has an
    /// entry in both tables.
    /// </summary>
    private static readonly int defaultCodePage;
    /// <summary>
    /// Fallback that GetCharsetName returns for unknown code pages. It is the same name the forward
    /// table maps to 65001, so the two defaults agree with each other.
    /// </summary>
    private static readonly string defaultCharsetName;

    public static string GetCharsetName(int codePage)
    {
        // The ternary turns a failed ContainsKey into 0 and then picks the default; a hit reads
        // the entry with a second lookup. For example, 50220 is present and returns the same name
        // as 50222, while a number with no entry, such as 437, returns defaultCharsetName.
        return (!namesByCodePage.ContainsKey(codePage) ? 0 : 1) == 0 ? defaultCharsetName : namesByCodePage[codePage];
    }

    /// <summary>
    /// Resolves a name to its code page, or to defaultCodePage when the name is not listed.
    /// Matching ignores case, so any casing of a listed name gives the same number.
    /// </summary>
    public static int GetCodePage(string charsetName)
    {
        // Uses the same two-step lookup as GetCharsetName. A null name is not mapped to the
        // default, because Dictionary.ContainsKey throws ArgumentNullException before the ternary
        // can choose.
        return (!codePagesByName.ContainsKey(charsetName) ? 0 : 1) == 0 ? defaultCodePage : codePagesByName[charsetName];
    }

    /// <summary>
    /// Runs once, before the first use of either method, and fills both tables. If it throws, every
    /// later call to the class fails with TypeInitializationException.
    /// </summary>
    static CharsetCodePageMap()
    {
        // The collection initializer calls Add for each pair. Two names that compare equal under
        // the case-insensitive comparer would therefore throw during type initialization. Two
        // different names here both map to 949, but only one of them has a reverse entry.
        codePagesByName = new System.Collections.Generic.Dictionary<string, int>((System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.InvariantCultureIgnoreCase)
        {
            {
                xwdievd.zyxyxwot(25184),
                20106
            },
            {
                xwdievd.zyxyxwot(23232),
                20108
            },
            {
                xwdievd.zyxyxwot(23204),
                20107
            },
            {
                xwdievd.zyxyxwot(23183),
                50932
            },
            {
                xwdievd.zyxyxwot(23124),
                50949
            },
            {
                xwdievd.zyxyxwot(23068),
                950
            },
            {
                xwdievd.zyxyxwot(23450),
                50221
            },
            {
                xwdievd.zyxyxwot(23446),
                51949
            },
            {
                xwdievd.zyxyxwot(23439),
                936
            },
            {
                xwdievd.zyxyxwot(23430),
                852
            },
            {
                xwdievd.zyxyxwot(23421),
                866
            },
            {
                xwdievd.zyxyxwot(23412),
                20105
            },
            {
                xwdievd.zyxyxwot(24093),
                50222
            },
            {
                xwdievd.zyxyxwot(24321),
                50225
            },
            {
                xwdievd.zyxyxwot(23805),
                28591
            },
            {
                xwdievd.zyxyxwot(23784),
                28592
            },
            {
                xwdievd.zyxyxwot(23740),
                28593
            },
            {
                xwdievd.zyxyxwot(23680),
                28594
            },
            {
                xwdievd.zyxyxwot(23859),
                28595
            },
            {
                xwdievd.zyxyxwot(22255),
                28596
            },
            {
                xwdievd.zyxyxwot(22187),
                28597
            },
            {
                xwdievd.zyxyxwot(22182),
                28598
            },
            {
                xwdievd.zyxyxwot(22161),
                28599
            },
            {
                xwdievd.zyxyxwot(22105),
                28605
            },
            {
                xwdievd.zyxyxwot(22296),
                20866
            },
            {
                xwdievd.zyxyxwot(21712),
                949
            },
            {
                xwdievd.zyxyxwot(18531),
                949
            },
            {
                xwdievd.zyxyxwot(18514),
                932
            },
            {
                xwdievd.zyxyxwot(18916),
                1200
            },
            {
                xwdievd.zyxyxwot(18908),
                1201
            },
            {
                xwdievd.zyxyxwot(18888),
                65000
            },
            {
                xwdievd.zyxyxwot(17082),
                65001
            },
            {
                xwdievd.zyxyxwot(17026),
                1250
            },
            {
                xwdievd.zyxyxwot(17014),
                1251
            },
            {
                xwdievd.zyxyxwot(16995),
                1252
            },
            {
                xwdievd.zyxyxwot(16976),
                1253
            },
            {
                xwdievd.zyxyxwot(16973),
                1254
            },
            {
                xwdievd.zyxyxwot(16945),
                1255
            },
            {
                xwdievd.zyxyxwot(16942),
                1256
            },
            {
                xwdievd.zyxyxwot(16923),
                1257
            },
            {
                xwdievd.zyxyxwot(16904),
                1258
            },
            {
                xwdievd.zyxyxwot(16901),
                874
            },
            {
                xwdievd.zyxyxwot(17393),
                54936
            },
            {
                xwdievd.zyxyxwot(17385),
                52936
            },
            {
                xwdievd.zyxyxwot(17371),
                51932
            }
        };
        // This must stay a code page that namesByCodePage maps back to defaultCharsetName, so that
        // the fallback pair remains consistent in both directions.
        defaultCodePage = 65001;
        // Uses the same string key as the 65001 entry in the forward table, so
        // GetCodePage(defaultCharsetName) returns defaultCodePage and
        // GetCharsetName(defaultCodePage) returns this name.
        defaultCharsetName = xwdievd.zyxyxwot(17082);
        // Keys are plain ints compared by value. Entries 50220 and 50222 carry the same name, and
        // the forward table maps that name to 50222 only, so GetCodePage(GetCharsetName(50220))
        // returns 50222 rather than 50220. A new code page added here needs a matching forward
        // entry, or GetCodePage on its name will fall back to 65001.
        namesByCodePage = new System.Collections.Generic.Dictionary<int, string>()
        {
            {
                20106,
                xwdievd.zyxyxwot(25184)
            },
            {
                20108,
                xwdievd.zyxyxwot(23232)
            },
            {
                20107,
                xwdievd.zyxyxwot(23204)
            },
            {
                50932,
                xwdievd.zyxyxwot(23183)
            },
            {
                50949,
                xwdievd.zyxyxwot(23124)
            },
            {
                950,
                xwdievd.zyxyxwot(23068)
            },
            {
                50221,
                xwdievd.zyxyxwot(23450)
            },
            {
                51949,
                xwdievd.zyxyxwot(23446)
            },
            {
                936,
                xwdievd.zyxyxwot(23439)
            },
            {
                852,
                xwdievd.zyxyxwot(23430)
            },
            {
                866,
                xwdievd.zyxyxwot(23421)
            },
            {
                20105,
                xwdievd.zyxyxwot(23412)
            },
            {
                50222,
                xwdievd.zyxyxwot(24093)
            },
            {
                50220,
                xwdievd.zyxyxwot(24093)
            },
            {
                50225,
                xwdievd.zyxyxwot(24321)
            },
            {
                28591,
                xwdievd.zyxyxwot(23805)
            },
            {
                28592,
                xwdievd.zyxyxwot(23784)
            },
            {
                28593,
                xwdievd.zyxyxwot(23740)
            },
            {
                28594,
                xwdievd.zyxyxwot(23680)
            },
            {
                28595,
                xwdievd.zyxyxwot(23859)
            },
            {
                28596,
                xwdievd.zyxyxwot(22255)
            },
            {
                28597,
                xwdievd.zyxyxwot(22187)
            },
            {
                28598,
                xwdievd.zyxyxwot(22182)
            },
            {
                28599,
                xwdievd.zyxyxwot(22161)
            },
            {
                28605,
                xwdievd.zyxyxwot(22105)
            },
            {
                20866,
                xwdievd.zyxyxwot(22296)
            },
            {
                949,
                xwdievd.zyxyxwot(21712)
            },
            {
                932,
                xwdievd.zyxyxwot(18514)
            },
            {
                1200,
                xwdievd.zyxyxwot(18916)
            },
            {
                1201,
                xwdievd.zyxyxwot(18908)
            },
            {
                65000,
                xwdievd.zyxyxwot(18888)
            },
            {
                65001,
                xwdievd.zyxyxwot(17082)
            },
            {
                1250,
                xwdievd.zyxyxwot(17026)
            },
            {
                1251,
                xwdievd.zyxyxwot(17014)
            },
            {
                1252,
                xwdievd.zyxyxwot(16995)
            },
            {
                1253,
                xwdievd.zyxyxwot(16976)
            },
            {
                1254,
                xwdievd.zyxyxwot(16973)
            },
            {
                1255,
                xwdievd.zyxyxwot(16945)
            },
            {
                1256,
                xwdievd.zyxyxwot(16942)
            },
            {
                1257,
                xwdievd.zyxyxwot(16923)
            },
            {
                1258,
                xwdievd.zyxyxwot(16904)
            },
            {
                874,
                xwdievd.zyxyxwot(16901)
            },
            {
                54936,
                xwdievd.zyxyxwot(17393)
            },
            {
                52936,
                xwdievd.zyxyxwot(17385)
            },
            {
                51932,
                xwdievd.zyxyxwot(17371)
            }
        };
    }
}
