/*
 * Translates between character-set names and integer code page numbers in both directions, using
 * two static lookup tables built once when the class is first used. GetCodePage reads the
 * name-keyed table, which ignores letter case, and GetCharset reads the number-keyed table.
 * Neither method throws for an unknown but valid input; each falls back to code page 65001 or to
 * the name the tables pair with 65001. The tables are separate and are not exact inverses: one
 * code page has two names, and one name answers two code pages, so a round trip can change the
 * value.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Every member is static, so callers use it through the class name and share one copy of both
/// tables.
/// </summary>
internal sealed class CharsetCodePageMap
{
    /// <summary>
    /// Keys are compared with the invariant culture and case ignored, so a name in any letter case
    /// finds the same entry. Two different names both map to 949, so values need not be unique
    /// here. Names must be unique, because the collection initializer calls Add, which throws on a
    /// duplicate key and would make the type fail to initialize.
    /// </summary>
    private static Dictionary<string, int> charsetToCodePage = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase) {
        {kfkkeru.zkqothuf(36098),20106},
        {kfkkeru.zkqothuf(36130),20108},
        {kfkkeru.zkqothuf(36140),20107},
        {kfkkeru.zkqothuf(36155),50932},
        {kfkkeru.zkqothuf(36167),50949},
        {kfkkeru.zkqothuf(36180),950},
        {kfkkeru.zkqothuf(36187),50221},
        {kfkkeru.zkqothuf(36199),51949},
        {kfkkeru.zkqothuf(36204),936},
        {kfkkeru.zkqothuf(36213),852},
        {kfkkeru.zkqothuf(36218),866},
        {kfkkeru.zkqothuf(35529),20105},
        {kfkkeru.zkqothuf(35341),50222},
        {kfkkeru.zkqothuf(35659),50225},
        {kfkkeru.zkqothuf(35699),28591},
        {kfkkeru.zkqothuf(35710),28592},
        {kfkkeru.zkqothuf(46219),28593},
        {kfkkeru.zkqothuf(46228),28594},
        {kfkkeru.zkqothuf(46241),28595},
        {kfkkeru.zkqothuf(46280),28596},
        {kfkkeru.zkqothuf(46991),28597},
        {kfkkeru.zkqothuf(47000),28598},
        {kfkkeru.zkqothuf(47017),28599},
        {kfkkeru.zkqothuf(47041),28605},
        {kfkkeru.zkqothuf(47079),20866},
        {kfkkeru.zkqothuf(46876),949},
        {kfkkeru.zkqothuf(45217),949},
        {kfkkeru.zkqothuf(45256),932},
        {kfkkeru.zkqothuf(48493),1200},
        {kfkkeru.zkqothuf(48501),1201},
        {kfkkeru.zkqothuf(48769),65000},
        {kfkkeru.zkqothuf(48809),65001},
        {kfkkeru.zkqothuf(42354),1250},
        {kfkkeru.zkqothuf(42543),1251},
        {kfkkeru.zkqothuf(41885),1252},
        {kfkkeru.zkqothuf(41960),1253},
        {kfkkeru.zkqothuf(41801),1254},
        {kfkkeru.zkqothuf(44170),1255},
        {kfkkeru.zkqothuf(44185),1256},
        {kfkkeru.zkqothuf(44196),1257},
        {kfkkeru.zkqothuf(44239),1258},
        {kfkkeru.zkqothuf(43878),874},
        {kfkkeru.zkqothuf(43890),54936 },
        {kfkkeru.zkqothuf(43898),52936 },
        {kfkkeru.zkqothuf(54407),51932}
    };

    /// <summary>
    /// Kept by hand beside the forward table, so an entry added to one is not added to the other.
    /// Both 50220 and 50222 point at the name from entry 35341, while the forward table sends that
    /// name only to 50222. 949 appears once, with the name from entry 46876, so the name from entry
    /// 45217 is never returned.
    /// </summary>
    private static Dictionary<int, string> codePageToCharset = new Dictionary<int, string> { {20106 , kfkkeru.zkqothuf(36098)},
                                                                                    {20108 , kfkkeru.zkqothuf(36130)},
                                                                                    {20107 , kfkkeru.zkqothuf(36140)},
                                                                                    {50932 , kfkkeru.zkqothuf(36155)},
                                                                                    {50949 , kfkkeru.zkqothuf(36167)},
                                                                                    {950, kfkkeru.zkqothuf(36180)},
                                                                                    {50221 , kfkkeru.zkqothuf(36187)},
                                                                                    {51949 , kfkkeru.zkqothuf(36199)},
                                                                                    {936, kfkkeru.zkqothuf(36204)},
                                                                                    {852, kfkkeru.zkqothuf(36213)},
                                                                                    {866, kfkkeru.zkqothuf(36218)},
                                                                                    {20105 , kfkkeru.zkqothuf(35529)},
                                                                                    {50222 , kfkkeru.zkqothuf(35341)},
                                                                                    {50220 , kfkkeru.zkqothuf(35341)},
                                                                                    {50225 , kfkkeru.zkqothuf(35659)},
                                                                                    {28591, kfkkeru.zkqothuf(35699)},
                                                                                    {28592, kfkkeru.zkqothuf(35710)},
                                                                                    {28593, kfkkeru.zkqothuf(46219)},
                                                                                    {28594, kfkkeru.zkqothuf(46228)},
                                                                                    {28595, kfkkeru.zkqothuf(46241)},
                                                                                    {28596, kfkkeru.zkqothuf(46280)},
                                                                                    {28597, kfkkeru.zkqothuf(46991)},
                                                                                    {28598, kfkkeru.zkqothuf(47000)},
                                                                                    {28599, kfkkeru.zkqothuf(47017)},
                                                                                    {28605, kfkkeru.zkqothuf(47041)},
                                                                                    {20866 , kfkkeru.zkqothuf(47079)},
                                                                                    {949, kfkkeru.zkqothuf(46876)},
                                                                                    {932, kfkkeru.zkqothuf(45256)},
                                                                                    {1200, kfkkeru.zkqothuf(48493)},
                                                                                    {1201, kfkkeru.zkqothuf(48501)},
                                                                                    {65000, kfkkeru.zkqothuf(48769)},
                                                                                    {65001, kfkkeru.zkqothuf(48809)},
                                                                                    {1250, kfkkeru.zkqothuf(42354)},
                                                                                    {1251, kfkkeru.zkqothuf(42543)},
                                                                                    {1252, kfkkeru.zkqothuf(41885)},
                                                                                    {1253, kfkkeru.zkqothuf(41960)},
                                                                                    {1254, kfkkeru.zkqothuf(41801)},
                                                                                    {1255, kfkkeru.zkqothuf(44170)},
                                                                                    {1256, kfkkeru.zkqothuf(44185)},
                                                                                    {1257, kfkkeru.zkqothuf(44196)},
                                                                                    {1258, kfkkeru.zkqothuf(44239)},
                                                                                    {874, kfkkeru.zkqothuf(43878)},
                                                                                    {54936 , kfkkeru.zkqothuf(43890)},
                                                                                    {52936 , kfkkeru.zkqothuf(43898)},
                                                                                    {51932 , kfkkeru.zkqothuf(54407)} };


    /// <summary>
    /// Returned by GetCodePage for any name missing from the forward table; 65001 is itself one of
    /// that table's values.
    /// </summary>
    private static int defaultCodePage = 65001;

    /// <summary>
    /// Built from the same entry as the name paired with 65001 in both tables, so the two fallbacks
    /// match and GetCodePage(defaultCharset) returns defaultCodePage.
    /// </summary>
    private static string defaultCharset = kfkkeru.zkqothuf(48809);

    /// <summary>
    /// Map character set to code page.
    /// </summary>
    /// <param name="charset">Character set name.</param>
    /// <returns>Return code page number.</returns>

    public static int GetCodePage(string charset)
    {
        // A null name makes ContainsKey throw ArgumentNullException rather than reach the default.
        // Any other unlisted name falls through to the default.
        if (!charsetToCodePage.ContainsKey(charset))
        {
            // Unknown names are not reported as errors, so a caller cannot tell a real 65001 match
            // from a miss.
            return defaultCodePage;
        }
        else
        {
            // Example: GetCharset(50220) returns the name from entry 35341, and passing that name
            // back here returns 50222, not 50220.
            return charsetToCodePage[charset];
        }
    }

    /// <summary>
    /// Map code page to character set.
    /// </summary>
    /// <param name="codepage">The windows code page number.</param>
    /// <returns>Return character set name.</returns>
    public static string GetCharset(int codepage)
    {
        // Any int is accepted, including zero and negative values; only the listed code pages find
        // an entry.
        if (!codePageToCharset.ContainsKey(codepage))
        {
            // For example, GetCharset(0) returns the name paired with 65001, the same result as
            // GetCharset(65001).
            return defaultCharset;
        }
        else
        {
            // For 949 this always yields the name from entry 46876, even if the caller first got
            // 949 from the name in entry 45217.
            return codePageToCharset[codepage];
        }
    }
}
