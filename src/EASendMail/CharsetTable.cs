/*
 * Translates between charset names and numeric code pages in both directions, using two
 * dictionaries built once in the static constructor from ResourceText strings. GetCodePage looks
 * up a name regardless of letter case, and GetName looks up a code page. Either one falls back to
 * code page 65001 and its paired name when the key is absent. The two tables are written out
 * separately and are not exact inverses, so a round trip can change the value.
 */
using System;
using System.Collections.Generic;

namespace EASendMail
{
    /// <summary>
    /// All state is static and is set once by the static constructor before either lookup method
    /// runs.
    /// </summary>
    internal sealed class CharsetTable
    {
        /// <summary>
        /// Keys compare using the invariant culture and ignore case, so any mix of letter case
        /// matches. Both the 19356 and 19330 names map to 949.
        /// </summary>
        private static readonly Dictionary<string, int> s_nameToCodePage;
        /// <summary>
        /// Holds one name per code page. For 949 it keeps only the 19356 name, and 50220 shares the
        /// name used for 50222.
        /// </summary>
        private static readonly Dictionary<int, string> s_codePageToName;
        /// <summary>
        /// This fallback and s_defaultName below match the 65001 entry in both tables.
        /// </summary>
        private static readonly int s_defaultCodePage;
        private static readonly string s_defaultName;

        public static string GetName(int codePage)
        {
            // Unknown code pages, such as 0 or negative values, return s_defaultName instead of
            // throwing. For example, GetName(50220) returns the 50222 name, and passing that name
            // to GetCodePage yields 50222, not 50220.
            if (!s_codePageToName.ContainsKey(codePage))
            {
                return s_defaultName;
            }
            return s_codePageToName[codePage];
        }

        public static int GetCodePage(string name)
        {
            // A null name makes ContainsKey throw ArgumentNullException. Any other unmatched name
            // returns 65001.
            if (!s_nameToCodePage.ContainsKey(name))
            {
                return s_defaultCodePage;
            }
            return s_nameToCodePage[name];
        }

        static CharsetTable()
        {
            // Collection initializers call Add. If two of these resource strings compare equal
            // ignoring case, or a code page repeats in the next table, Add throws, the type fails
            // to initialize, and every later use of the class throws TypeInitializationException.
            s_nameToCodePage = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase)
            {
                { ResourceText.Get(23268), 20106 },
                { ResourceText.Get(23274), 20108 },
                { ResourceText.Get(23257), 20107 },
                { ResourceText.Get(23242), 50932 },
                { ResourceText.Get(23102), 50949 },
                { ResourceText.Get(23087), 950 },
                { ResourceText.Get(23082), 50221 },
                { ResourceText.Get(23070), 51949 },
                { ResourceText.Get(23047), 936 },
                { ResourceText.Get(23040), 852 },
                { ResourceText.Get(23049), 866 },
                { ResourceText.Get(23154), 20105 },
                { ResourceText.Get(23166), 50222 },
                { ResourceText.Get(23138), 50225 },
                { ResourceText.Get(16711), 28591 },
                { ResourceText.Get(17335), 28592 },
                { ResourceText.Get(17340), 28593 },
                { ResourceText.Get(17313), 28594 },
                { ResourceText.Get(17302), 28595 },
                { ResourceText.Get(17307), 28596 },
                { ResourceText.Get(17280), 28597 },
                { ResourceText.Get(17397), 28598 },
                { ResourceText.Get(17204), 28599 },
                { ResourceText.Get(17209), 28605 },
                { ResourceText.Get(17027), 20866 },
                { ResourceText.Get(19356), 949 },
                { ResourceText.Get(19330), 949 },
                { ResourceText.Get(19443), 932 },
                { ResourceText.Get(19449), 1200 },
                { ResourceText.Get(19425), 1201 },
                { ResourceText.Get(19413), 65000 },
                { ResourceText.Get(19423), 65001 },
                { ResourceText.Get(19417), 1250 },
                { ResourceText.Get(19404), 1251 },
                { ResourceText.Get(19263), 1252 },
                { ResourceText.Get(19234), 1253 },
                { ResourceText.Get(19221), 1254 },
                { ResourceText.Get(19224), 1255 },
                { ResourceText.Get(19211), 1256 },
                { ResourceText.Get(19273), 1257 },
                { ResourceText.Get(19132), 1258 },
                { ResourceText.Get(30264), 874 },
                { ResourceText.Get(30232), 54936 },
                { ResourceText.Get(29135), 52936 },
                { ResourceText.Get(28964), 51932 }
            };

            // This table is built by hand rather than derived from the first one, so an entry
            // added to either table must also be added to the other to keep lookups symmetric.
            s_codePageToName = new Dictionary<int, string>
            {
                { 20106, ResourceText.Get(23268) },
                { 20108, ResourceText.Get(23274) },
                { 20107, ResourceText.Get(23257) },
                { 50932, ResourceText.Get(23242) },
                { 50949, ResourceText.Get(23102) },
                { 950, ResourceText.Get(23087) },
                { 50221, ResourceText.Get(23082) },
                { 51949, ResourceText.Get(23070) },
                { 936, ResourceText.Get(23047) },
                { 852, ResourceText.Get(23040) },
                { 866, ResourceText.Get(23049) },
                { 20105, ResourceText.Get(23154) },
                { 50222, ResourceText.Get(23166) },
                { 50220, ResourceText.Get(23166) },
                { 50225, ResourceText.Get(23138) },
                { 28591, ResourceText.Get(16711) },
                { 28592, ResourceText.Get(17335) },
                { 28593, ResourceText.Get(17340) },
                { 28594, ResourceText.Get(17313) },
                { 28595, ResourceText.Get(17302) },
                { 28596, ResourceText.Get(17307) },
                { 28597, ResourceText.Get(17280) },
                { 28598, ResourceText.Get(17397) },
                { 28599, ResourceText.Get(17204) },
                { 28605, ResourceText.Get(17209) },
                { 20866, ResourceText.Get(17027) },
                { 949, ResourceText.Get(19356) },
                { 932, ResourceText.Get(19443) },
                { 1200, ResourceText.Get(19449) },
                { 1201, ResourceText.Get(19425) },
                { 65000, ResourceText.Get(19413) },
                { 65001, ResourceText.Get(19423) },
                { 1250, ResourceText.Get(19417) },
                { 1251, ResourceText.Get(19404) },
                { 1252, ResourceText.Get(19263) },
                { 1253, ResourceText.Get(19234) },
                { 1254, ResourceText.Get(19221) },
                { 1255, ResourceText.Get(19224) },
                { 1256, ResourceText.Get(19211) },
                { 1257, ResourceText.Get(19273) },
                { 1258, ResourceText.Get(19132) },
                { 874, ResourceText.Get(30264) },
                { 54936, ResourceText.Get(30232) },
                { 52936, ResourceText.Get(29135) },
                { 51932, ResourceText.Get(28964) }
            };

            // The default name uses the same resource key that both tables pair with 65001, so the
            // fallback pair agrees with the tables.
            s_defaultCodePage = 65001;
            s_defaultName = ResourceText.Get(19423);
        }
    }
}
