/*
 * Translates between charset names and numeric code pages in both directions, using two static
 * tables that the static constructor fills once before any member is used. GetCodePage looks a
 * name up case-insensitively and GetName looks a number up. Neither throws on an unknown key: each
 * falls back to a default, 65001 or the name the tables pair with 65001. The two tables are kept
 * as near mirrors, so an entry added to one usually needs its partner in the other.
 */
using System;
using System.Collections.Generic;

namespace zexxurir
{
    /// <summary>
    ///  Maps known charset names to code pages and back.
    /// </summary>
    internal sealed class KnownCodePages
    {
        /// <summary>
        /// Name-to-number table with an invariant-culture, case-insensitive comparer, so names
        /// differing only in letter case hit the same entry and cannot both be added. Several names
        /// may share one code page, as two do for 949.
        /// </summary>
        private static readonly Dictionary<string, int> CodePageByName;

        /// <summary>
        /// Number-to-name table. It is not an exact inverse of CodePageByName: a code page shared
        /// by several names keeps only one of them here, and one name appears under two numbers.
        /// </summary>
        private static readonly Dictionary<int, string> NameByCodePage;

        /// <summary>
        /// Returned by GetCodePage for names not in the table.
        /// </summary>
        private static readonly int DefaultCodePage;

        /// <summary>
        /// Returned by GetName for numbers not in the table; it equals the name stored for 65001.
        /// </summary>
        private static readonly string DefaultName;

        /// <summary>
        /// Returns the stored name for codePage, or DefaultName when there is none; for example
        /// 1251 gives its own entry, while 0 or any negative number gives DefaultName.
        /// </summary>
        public static string GetName(int codePage)
        {
            // Testing first avoids the KeyNotFoundException the indexer throws for an absent key.
            if (KnownCodePages.NameByCodePage.ContainsKey(codePage))
            {
                return KnownCodePages.NameByCodePage[codePage];
            }
            // A result equal to DefaultName can come from 65001 or from any unknown number, so
            // callers cannot tell the two apart by the result.
            return KnownCodePages.DefaultName;
        }

        /// <summary>
        /// Returns the code page stored for name, compared ignoring case, or DefaultCodePage
        /// otherwise; for example, an upper-case and a lower-case spelling of a listed name give
        /// the same number. A null name makes ContainsKey throw ArgumentNullException, because
        /// Dictionary does not accept null keys.
        /// </summary>
        public static int GetCodePage(string name)
        {
            if (KnownCodePages.CodePageByName.ContainsKey(name))
            {
                return KnownCodePages.CodePageByName[name];
            }
            // Unknown names yield 65001, the same value a listed name for 65001 gives.
            return KnownCodePages.DefaultCodePage;
        }

        /// <summary>
        /// Instances carry no state, since every field is static.
        /// </summary>
        public KnownCodePages()
        {
        }

        /// <summary>
        /// Runs once, before the first use of the class, filling both tables and then the defaults.
        /// A duplicate key in either initializer makes Add throw ArgumentException, which surfaces
        /// as TypeInitializationException on that use and every later use of the class. Each new
        /// name must therefore be unique ignoring case, and each new code page unique in the number
        /// table.
        /// </summary>
        static KnownCodePages()
        {
            // Each pair goes through Add with the case-insensitive comparer; repeating a value, as
            // the two 949 entries do, is allowed, while repeating a key is not.
            KnownCodePages.CodePageByName = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase)
            {{
                exxurir.zgmntffc(3523),
                    20106
            },
            {
                exxurir.zgmntffc(3472),
                    20108
            },
            {
                exxurir.zgmntffc(3470),
                    20107
            },
            {
                exxurir.zgmntffc(3193),
                    50932
            },
            {
                exxurir.zgmntffc(3189),
                    50949
            },
            {
                exxurir.zgmntffc(3174),
                    950
            },
            {
                exxurir.zgmntffc(3161),
                    50221
            },
            {
                exxurir.zgmntffc(3157),
                    51949
            },
            {
                exxurir.zgmntffc(3150),
                    936
            },
            {
                exxurir.zgmntffc(3143),
                    852
            },
            {
                exxurir.zgmntffc(3128),
                    866
            },
            {
                exxurir.zgmntffc(3121),
                    20105
            },
            {
                exxurir.zgmntffc(3125),
                    50222
            },
            {
                exxurir.zgmntffc(3105),
                    50225
            },
            {
                exxurir.zgmntffc(3101),
                    28591
            },
            {
                exxurir.zgmntffc(3082),
                    28592
            },
            {
                exxurir.zgmntffc(3079),
                    28593
            },
            {
                exxurir.zgmntffc(3324),
                    28594
            },
            {
                exxurir.zgmntffc(3299),
                    28595
            },
            {
                exxurir.zgmntffc(3285),
                    28596
            },
            {
                exxurir.zgmntffc(3247),
                    28597
            },
            {
                exxurir.zgmntffc(3236),
                    28598
            },
            {
                exxurir.zgmntffc(3217),
                    28599
            },
            {
                exxurir.zgmntffc(3214),
                    28605
            },
            {
                exxurir.zgmntffc(3965),
                    20866
            },
            {
                exxurir.zgmntffc(3958),
                    949
            },
            {
                exxurir.zgmntffc(3948),
                    949
            },
            {
                exxurir.zgmntffc(3933),
                    932
            },
            {
                exxurir.zgmntffc(3915),
                    1200
            },
            {
                exxurir.zgmntffc(3907),
                    1201
            },
            {
                exxurir.zgmntffc(3903),
                    65000
            },
            {
                exxurir.zgmntffc(3889),
                    65001
            },
            {
                exxurir.zgmntffc(3883),
                    1250
            },
            {
                exxurir.zgmntffc(3878),
                    1251
            },
            {
                exxurir.zgmntffc(3860),
                    1252
            },
            {
                exxurir.zgmntffc(3750),
                    1253
            },
            {
                exxurir.zgmntffc(3722),
                    1254
            },
            {
                exxurir.zgmntffc(3717),
                    1255
            },
            {
                exxurir.zgmntffc(345),
                    1256
            },
            {
                exxurir.zgmntffc(340),
                    1257
            },
            {
                exxurir.zgmntffc(327),
                    1258
            },
            {
                exxurir.zgmntffc(306),
                    874
            },
            {
                exxurir.zgmntffc(302),
                    54936
            },
            {
                exxurir.zgmntffc(851),
                    52936
            },
            {
                exxurir.zgmntffc(1710),
                    51932
            }};
            // Keyed by number with the default integer comparer. It lists 50220, which the name
            // table lacks, under the name that the name table maps to 50222, so
            // GetCodePage(GetName(50220)) returns 50222. For 949 it keeps the first of the two
            // names bound to it there, so the second name still maps to 949 but is never returned
            // by GetName.
            KnownCodePages.NameByCodePage = new Dictionary<int, string>
            {{
                20106,
                    exxurir.zgmntffc(3523)
            },
            {
                20108,
                    exxurir.zgmntffc(3472)
            },
            {
                20107,
                    exxurir.zgmntffc(3470)
            },
            {
                50932,
                    exxurir.zgmntffc(3193)
            },
            {
                50949,
                    exxurir.zgmntffc(3189)
            },
            {
                950,
                    exxurir.zgmntffc(3174)
            },
            {
                50221,
                    exxurir.zgmntffc(3161)
            },
            {
                51949,
                    exxurir.zgmntffc(3157)
            },
            {
                936,
                    exxurir.zgmntffc(3150)
            },
            {
                852,
                    exxurir.zgmntffc(3143)
            },
            {
                866,
                    exxurir.zgmntffc(3128)
            },
            {
                20105,
                    exxurir.zgmntffc(3121)
            },
            {
                50222,
                    exxurir.zgmntffc(3125)
            },
            {
                50220,
                    exxurir.zgmntffc(3125)
            },
            {
                50225,
                    exxurir.zgmntffc(3105)
            },
            {
                28591,
                    exxurir.zgmntffc(3101)
            },
            {
                28592,
                    exxurir.zgmntffc(3082)
            },
            {
                28593,
                    exxurir.zgmntffc(3079)
            },
            {
                28594,
                    exxurir.zgmntffc(3324)
            },
            {
                28595,
                    exxurir.zgmntffc(3299)
            },
            {
                28596,
                    exxurir.zgmntffc(3285)
            },
            {
                28597,
                    exxurir.zgmntffc(3247)
            },
            {
                28598,
                    exxurir.zgmntffc(3236)
            },
            {
                28599,
                    exxurir.zgmntffc(3217)
            },
            {
                28605,
                    exxurir.zgmntffc(3214)
            },
            {
                20866,
                    exxurir.zgmntffc(3965)
            },
            {
                949,
                    exxurir.zgmntffc(3958)
            },
            {
                932,
                    exxurir.zgmntffc(3933)
            },
            {
                1200,
                    exxurir.zgmntffc(3915)
            },
            {
                1201,
                    exxurir.zgmntffc(3907)
            },
            {
                65000,
                    exxurir.zgmntffc(3903)
            },
            {
                65001,
                    exxurir.zgmntffc(3889)
            },
            {
                1250,
                    exxurir.zgmntffc(3883)
            },
            {
                1251,
                    exxurir.zgmntffc(3878)
            },
            {
                1252,
                    exxurir.zgmntffc(3860)
            },
            {
                1253,
                    exxurir.zgmntffc(3750)
            },
            {
                1254,
                    exxurir.zgmntffc(3722)
            },
            {
                1255,
                    exxurir.zgmntffc(3717)
            },
            {
                1256,
                    exxurir.zgmntffc(345)
            },
            {
                1257,
                    exxurir.zgmntffc(340)
            },
            {
                1258,
                    exxurir.zgmntffc(327)
            },
            {
                874,
                    exxurir.zgmntffc(306)
            },
            {
                54936,
                    exxurir.zgmntffc(302)
            },
            {
                52936,
                    exxurir.zgmntffc(851)
            },
            {
                51932,
                    exxurir.zgmntffc(1710)
            }};
            // Assigned after both tables; GetName(65001) and GetName of any unknown number return
            // this same string.
            KnownCodePages.DefaultName = exxurir.zgmntffc(3889);
            // Matches the number DefaultName is stored under, so the two defaults round-trip
            // through GetName and GetCodePage.
            KnownCodePages.DefaultCodePage = 65001;
        }
    }
}
