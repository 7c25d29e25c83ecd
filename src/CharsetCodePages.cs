/*
 * Translates between charset names and integer code pages using two lookup tables built once in
 * the static constructor. GetCodePage looks up a name and ignores case, while GetCharset looks up
 * a number. Either method falls back to a fixed default pair when the key is absent. The two
 * tables are nearly mirror images but not exact inverses, so a round trip can change the value.
 * All state is static and only read after construction, so callers need no set-up call.
 */
using System;
using System.Collections.Generic;

internal sealed class CharsetCodePages
{
    /// <summary>
    /// Keys compare case-insensitively, and more than one name may map to the same code page.
    /// </summary>
    private static readonly Dictionary<string, int> nameToCodePage;
    /// <summary>
    /// Reverse table, where more than one code page may map to the same name.
    /// </summary>
    private static readonly Dictionary<int, string> codePageToName;
    private static readonly int defaultCodePage;
    private static readonly string defaultCharset;

    /// <summary>
    /// Any code page not in the table gets the default name. For example, 12345 yields the name
    /// built from zxaaqwex(22697), the same call that supplies the name for 65001.
    /// </summary>
    public static string GetCharset(int codePage)
    {
        return codePageToName.ContainsKey(codePage) ? codePageToName[codePage] : defaultCharset;
    }

    /// <summary>
    /// Matching ignores case under the invariant culture. A null charset makes ContainsKey throw
    /// ArgumentNullException instead of returning the default.
    /// </summary>
    public static int GetCodePage(string charset)
    {
        return nameToCodePage.ContainsKey(charset) ? nameToCodePage[charset] : defaultCodePage;
    }

    /// <summary>
    /// Runs once, before the class is first used. Collection initializers call Add, so a duplicate
    /// key throws and leaves the type unusable. For the forward table, two names that differ only
    /// in case count as duplicates.
    /// </summary>
    static CharsetCodePages()
    {
        nameToCodePage = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase)
        {
            {dblabat.zxaaqwex(25193), 20106},
            {dblabat.zxaaqwex(25551), 20108},
            {dblabat.zxaaqwex(25346), 20107},
            {dblabat.zxaaqwex(26846), 50932},
            {dblabat.zxaaqwex(26680), 50949},
            {dblabat.zxaaqwex(26642), 950},
            {dblabat.zxaaqwex(26647), 50221},
            {dblabat.zxaaqwex(26723), 51949},
            {dblabat.zxaaqwex(22065), 936},
            {dblabat.zxaaqwex(22135), 852},
            {dblabat.zxaaqwex(20656), 866},
            {dblabat.zxaaqwex(24290), 20105},
            {dblabat.zxaaqwex(24280), 50222},
            {dblabat.zxaaqwex(24077), 50225},
            {dblabat.zxaaqwex(24491), 28591},
            {dblabat.zxaaqwex(24545), 28592},
            {dblabat.zxaaqwex(24568), 28593},
            {dblabat.zxaaqwex(24521), 28594},
            {dblabat.zxaaqwex(24541), 28595},
            {dblabat.zxaaqwex(24360), 28596},
            {dblabat.zxaaqwex(24371), 28597},
            {dblabat.zxaaqwex(24382), 28598},
            {dblabat.zxaaqwex(24329), 28599},
            {dblabat.zxaaqwex(24340), 28605},
            {dblabat.zxaaqwex(24419), 20866},
            {dblabat.zxaaqwex(24426), 949},
            {dblabat.zxaaqwex(24436), 949},
            {dblabat.zxaaqwex(24387), 932},
            {dblabat.zxaaqwex(24399), 1200},
            {dblabat.zxaaqwex(24407), 1201},
            {dblabat.zxaaqwex(22691), 65000},
            {dblabat.zxaaqwex(22697), 65001},
            {dblabat.zxaaqwex(22710), 1250},
            {dblabat.zxaaqwex(22752), 1251},
            {dblabat.zxaaqwex(22765), 1252},
            {dblabat.zxaaqwex(22778), 1253},
            {dblabat.zxaaqwex(22580), 1254},
            {dblabat.zxaaqwex(22529), 1255},
            {dblabat.zxaaqwex(22542), 1256},
            {dblabat.zxaaqwex(22558), 1257},
            {dblabat.zxaaqwex(22635), 1258},
            {dblabat.zxaaqwex(22648), 874},
            {dblabat.zxaaqwex(22596), 54936},
            {dblabat.zxaaqwex(22604), 52936},
            {dblabat.zxaaqwex(22955), 51932},
        };

        // This table is listed by hand rather than built by inverting the forward table. 949 keeps
        // only the name from 24426, although 24436 also maps to 949. Both 50220 and 50222 map to
        // the name from 24280, whose forward entry is 50222. So GetCodePage(GetCharset(50220))
        // gives 50222.
        codePageToName = new Dictionary<int, string>
        {
            {20106, dblabat.zxaaqwex(25193)},
            {20108, dblabat.zxaaqwex(25551)},
            {20107, dblabat.zxaaqwex(25346)},
            {50932, dblabat.zxaaqwex(26846)},
            {50949, dblabat.zxaaqwex(26680)},
            {950, dblabat.zxaaqwex(26642)},
            {50221, dblabat.zxaaqwex(26647)},
            {51949, dblabat.zxaaqwex(26723)},
            {936, dblabat.zxaaqwex(22065)},
            {852, dblabat.zxaaqwex(22135)},
            {866, dblabat.zxaaqwex(20656)},
            {20105, dblabat.zxaaqwex(24290)},
            {50222, dblabat.zxaaqwex(24280)},
            {50220, dblabat.zxaaqwex(24280)},
            {50225, dblabat.zxaaqwex(24077)},
            {28591, dblabat.zxaaqwex(24491)},
            {28592, dblabat.zxaaqwex(24545)},
            {28593, dblabat.zxaaqwex(24568)},
            {28594, dblabat.zxaaqwex(24521)},
            {28595, dblabat.zxaaqwex(24541)},
            {28596, dblabat.zxaaqwex(24360)},
            {28597, dblabat.zxaaqwex(24371)},
            {28598, dblabat.zxaaqwex(24382)},
            {28599, dblabat.zxaaqwex(24329)},
            {28605, dblabat.zxaaqwex(24340)},
            {20866, dblabat.zxaaqwex(24419)},
            {949, dblabat.zxaaqwex(24426)},
            {932, dblabat.zxaaqwex(24387)},
            {1200, dblabat.zxaaqwex(24399)},
            {1201, dblabat.zxaaqwex(24407)},
            {65000, dblabat.zxaaqwex(22691)},
            {65001, dblabat.zxaaqwex(22697)},
            {1250, dblabat.zxaaqwex(22710)},
            {1251, dblabat.zxaaqwex(22752)},
            {1252, dblabat.zxaaqwex(22765)},
            {1253, dblabat.zxaaqwex(22778)},
            {1254, dblabat.zxaaqwex(22580)},
            {1255, dblabat.zxaaqwex(22529)},
            {1256, dblabat.zxaaqwex(22542)},
            {1257, dblabat.zxaaqwex(22558)},
            {1258, dblabat.zxaaqwex(22635)},
            {874, dblabat.zxaaqwex(22648)},
            {54936, dblabat.zxaaqwex(22596)},
            {52936, dblabat.zxaaqwex(22604)},
            {51932, dblabat.zxaaqwex(22955)},
        };

        // The default name comes from the same call as the name paired with 65001, so the two
        // fallbacks point at each other.
        defaultCharset = dblabat.zxaaqwex(22697);
        defaultCodePage = 65001;
    }
}
