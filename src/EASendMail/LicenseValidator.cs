/*
 * Validates license codes in two independent ways. Validate first looks up a code's SHA-1 hash in
 * dateKeys and, if it is found, requires the current UTC time to fall in a window derived from
 * that entry's month offset. Otherwise the code must equal one fixed string, and then either the
 * assembly file's last-write time or, when no path is available, the local calendar season decides
 * whether it passes. Every rejection in Validate is an exception. IsValidLicenseCode is a separate
 * static check of a 54-character code: the letter at index 3 picks a kind string and serial rules,
 * the serial is range-checked, and the tail must match an MD5 digest built from the head and the
 * kind, with false as its only failure result.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace EASendMail
{
    /// <summary>
    /// internal class LicenseValidator
    /// </summary>
    class LicenseValidator
    {
        /// <summary>
        /// Maps the string form of a code's SHA-1 hash, as produced by ComputeHash, to a month
        /// offset from 0 to 119 that CheckDatedKey turns into a validity window. The keys are added
        /// by a collection initializer, so a duplicate key would make the static initializer throw.
        /// </summary>
        static Dictionary<string, int> dateKeys = new Dictionary<string, int>()
        {
            { StringTable.Get(13777), 0 },
            { StringTable.Get(13648), 1 },
            { StringTable.Get(13319), 2 },
            { StringTable.Get(13377), 3 },
            { StringTable.Get(14126), 4 },
            { StringTable.Get(14105), 5 },
            { StringTable.Get(14192), 6 },
            { StringTable.Get(13995), 7 },
            { StringTable.Get(13954), 8 },
            { StringTable.Get(14077), 9 },
            { StringTable.Get(14038), 10 },
            { StringTable.Get(13825), 11 },
            { StringTable.Get(13949), 12 },
            { StringTable.Get(13908), 13 },
            { StringTable.Get(2447), 14 },
            { StringTable.Get(2559), 15 },
            { StringTable.Get(2518), 16 },
            { StringTable.Get(2305), 17 },
            { StringTable.Get(2424), 18 },
            { StringTable.Get(2387), 19 },
            { StringTable.Get(2186), 20 },
            { StringTable.Get(2277), 21 },
            { StringTable.Get(2268), 22 },
            { StringTable.Get(2103), 23 },
            { StringTable.Get(2158), 24 },
            { StringTable.Get(3069), 25 },
            { StringTable.Get(3028), 26 },
            { StringTable.Get(2831), 27 },
            { StringTable.Get(2918), 28 },
            { StringTable.Get(2897), 29 },
            { StringTable.Get(2696), 30 },
            { StringTable.Get(2661), 31 },
            { StringTable.Get(2652), 32 },
            { StringTable.Get(3511), 33 },
            { StringTable.Get(3566), 34 },
            { StringTable.Get(3545), 35 },
            { StringTable.Get(3376), 36 },
            { StringTable.Get(3435), 37 },
            { StringTable.Get(200), 38 },
            { StringTable.Get(63), 39 },
            { StringTable.Get(797), 40 },
            { StringTable.Get(884), 41 },
            { StringTable.Get(687), 42 },
            { StringTable.Get(646), 43 },
            { StringTable.Get(753), 44 },
            { StringTable.Get(552), 45 },
            { StringTable.Get(536), 46 },
            { StringTable.Get(627), 47 },
            { StringTable.Get(1450), 48 },
            { StringTable.Get(1434), 49 },
            { StringTable.Get(1482), 50 },
            { StringTable.Get(1377), 51 },
            { StringTable.Get(1368), 52 },
            { StringTable.Get(1203), 53 },
            { StringTable.Get(1251), 54 },
            { StringTable.Get(1242), 55 },
            { StringTable.Get(1077), 56 },
            { StringTable.Get(1132), 57 },
            { StringTable.Get(6862), 58 },
            { StringTable.Get(4125), 59 },
            { StringTable.Get(5102), 60 },
            { StringTable.Get(5550), 61 },
            { StringTable.Get(5386), 62 },
            { StringTable.Get(5477), 63 },
            { StringTable.Get(5468), 64 },
            { StringTable.Get(6034), 65 },
            { StringTable.Get(6099), 66 },
            { StringTable.Get(5898), 67 },
            { StringTable.Get(6001), 68 },
            { StringTable.Get(5800), 69 },
            { StringTable.Get(5763), 70 },
            { StringTable.Get(5875), 71 },
            { StringTable.Get(5674), 72 },
            { StringTable.Get(5637), 73 },
            { StringTable.Get(5756), 74 },
            { StringTable.Get(5719), 75 },
            { StringTable.Get(27034), 76 },
            { StringTable.Get(27125), 77 },
            { StringTable.Get(26924), 78 },
            { StringTable.Get(26887), 79 },
            { StringTable.Get(26957), 80 },
            { StringTable.Get(26812), 81 },
            { StringTable.Get(26826), 82 },
            { StringTable.Get(26636), 83 },
            { StringTable.Get(26736), 84 },
            { StringTable.Get(27558), 85 },
            { StringTable.Get(27538), 86 },
            { StringTable.Get(27598), 87 },
            { StringTable.Get(27404), 88 },
            { StringTable.Get(27518), 89 },
            { StringTable.Get(27244), 90 },
            { StringTable.Get(27217), 91 },
            { StringTable.Get(28040), 92 },
            { StringTable.Get(28131), 93 },
            { StringTable.Get(28031), 94 },
            { StringTable.Get(28348), 95 },
            { StringTable.Get(28366), 96 },
            { StringTable.Get(25000), 97 },
            { StringTable.Get(25076), 98 },
            { StringTable.Get(24879), 99 },
            { StringTable.Get(24838), 100 },
            { StringTable.Get(24945), 101 },
            { StringTable.Get(24744), 102 },
            { StringTable.Get(24707), 103 },
            { StringTable.Get(24826), 104 },
            { StringTable.Get(24789), 105 },
            { StringTable.Get(24588), 106 },
            { StringTable.Get(24690), 107 },
            { StringTable.Get(25477), 108 },
            { StringTable.Get(25596), 109 },
            { StringTable.Get(25100), 110 },
            { StringTable.Get(25191), 111 },
            { StringTable.Get(25182), 112 },
            { StringTable.Get(25993), 113 },
            { StringTable.Get(26076), 114 },
            { StringTable.Get(25967), 115 },
            { StringTable.Get(25842), 116 },
            { StringTable.Get(25663), 117 },
            { StringTable.Get(25719), 118 },
            { StringTable.Get(26533), 119 }
        };

        private string ComputeHash(string text)
        {
            // The text form that CoderUtility produces must match how the dateKeys entries were
            // written, or no dated code can ever be found.
            byte[] data = Encoding.UTF8.GetBytes(text);
            byte[] b =  SHA1.Create().ComputeHash(data, 0, data.Length);
            return CoderUtility.ToString(b, 0, b.Length, true);
        }

        private bool CheckDatedKey(string code)
        {
            int c = 0;
            string hash = ComputeHash(code);
            // An unknown hash returns false rather than throwing, so Validate can fall through to
            // the fixed-code comparison.
            if (!dateKeys.ContainsKey(hash))
            {
                return false;
            }

            c = dateKeys[hash];
            // Window example: for offset c = 5 the start is the 15th of the month four months
            // after this base, and the end is 23:59:59 on the 21st of the month six months after
            // it. For c = 0 the start falls in the month before the base.
            DateTime b = new DateTime(2025, 3, 1, 0, 0, 0);
            DateTime m = b.AddMonths(c - 1);
            DateTime n = b.AddMonths(c + 1);
            DateTime o = new DateTime(m.Year, m.Month, 15, 0, 0, 0);
            // A recognized code used outside its window throws instead of returning false, so
            // Validate never reaches the fixed-code fallback for it.
            if (DateTime.UtcNow < o)
            {
                throw new Exception(DecodeBase64("Q2xvY2sgaXMgbm90IGNvcnJlY3Qu"));
            }

            DateTime p = new DateTime(n.Year, n.Month, 21, 23, 59, 59);
            if (DateTime.UtcNow > p)
            {
                throw new Exception(DecodeBase64("Q2xvY2sgaXMgbm90IGNvcnJlY3Qu"));
            }
            return true;

        }

        /// <summary>
        /// Order matters: the dated table is tried first, and only a code absent from it reaches
        /// the fixed-string comparison. Only that fixed string leads on to the assembly-age check;
        /// any other code throws.
        /// </summary>
        public void Validate(string code)
        {
            if (CheckDatedKey(code))
            {
                return;
            }

            // The comparison ignores case and uses the current culture.
            if (string.Compare(code, DecodeBase64("RUFTZW5kTWFpbAo="), true) != 0)
            {
                throw new Exception(DecodeBase64("Q2xvY2sgaXMgbm90IGNvcnJlY3Qu"));
            }

            // An empty path is what makes CheckAssemblyAge fall back to the seasonal rule.
            // Location is empty for an assembly loaded from memory, and swallowed exceptions also
            // leave b empty.
            string b = "";
            try
            {
                b = GetAssemblyLocation();
            }
            catch
            {
            }

            CheckAssemblyAge(b);                
        }

        /// <summary>
        /// Uses local time. It returns true after the late-December cutoff, or strictly between the
        /// two mid-year bounds. Example: any moment in June returns true and any moment in October
        /// returns false.
        /// </summary>
        private bool IsInSeason()
        {
            DateTime now = DateTime.Now;
            int year = now.Year;

            if (now > new DateTime(year, 12, 20))
            {
                return true;
            }

            return now > new DateTime(year, 3, 1) && now < new DateTime(year, 9, 1);
        }

        /// <summary>
        /// The assembly file's last-write time may be at most three days ahead of local now and at
        /// most 31 whole days behind it. Example: a file written 31.9 days ago truncates to 31 and
        /// passes, while one written 32.0 days ago throws.
        /// </summary>
        private void CheckAssemblyAge(string path)
        {
            // With no path, the season alone decides: in season throws, and any other time passes.
            if (path.Length == 0)
            {
                if (IsInSeason())
                {
                    throw new Exception(DecodeBase64("Q2xvY2sgaXMgbm90IGNvcnJlY3Qu"));
                }

                return;
            }

            DateTime now = DateTime.Now;
            DateTime b = new FileInfo(path).LastWriteTime;
            if ( b > now.AddDays(3) )
            {
                throw new Exception(DecodeBase64("Q2xvY2sgaXMgbm90IGNvcnJlY3Qu"));
            }

            if ((int)(now.Subtract(b).TotalDays) > 31)
            {
                throw new Exception(DecodeBase64("Q2xvY2sgaXMgbm90IGNvcnJlY3Qu"));
            }
        }

        /// <summary>
        /// Keeps the same empty-path rule and three-day future bound, but grades the result by
        /// whole days of age and the current local hour instead of using one cutoff.
        /// </summary>
        private void CheckAssemblyAgeByHour(string path)
        {
            if (path.Length == 0)
            {
                if (IsInSeason())
                {
                    throw new Exception(DecodeBase64("Q2xvY2sgaXMgbm90IGNvcnJlY3Qu"));
                }

                return;
            }
            DateTime now = DateTime.Now;
            DateTime b = new FileInfo(path).LastWriteTime;
            if (b > now.AddDays(3))
            {
                throw new Exception(DecodeBase64("Q2xvY2sgaXMgbm90IGNvcnJlY3Qu"));
            }

            TimeSpan diff = now.Subtract(b);
            int days = (int)diff.TotalDays;
            int hour = now.Hour;
            DayOfWeek dayOfWeek = now.DayOfWeek;
            // Example: a file 100 days old passes except from 11:00 to 11:59, and one 250 days old
            // throws at any hour.
            if (days > 240)
            {
                throw new Exception(DecodeBase64("Q2xvY2sgaXMgbm90IGNvcnJlY3Qu"));
            }

            if (days > 120)
            {
                if (hour == 10 || hour == 11)
                {
                    throw new Exception(DecodeBase64("Q2xvY2sgaXMgbm90IGNvcnJlY3Qu"));
                }
            }

            // The checks are cumulative: at 130 days, hour 11 is caught by both branches and hour
            // 10 only by the one above.
            if (days > 60)
            {
                if (hour == 11)
                {
                    throw new Exception(DecodeBase64("Q2xvY2sgaXMgbm90IGNvcnJlY3Qu"));
                }
            }
        }

        /// <summary>
        /// The trimmed code must be exactly 54 characters. A letter at index 3 other than the three
        /// handled leaves the kind empty. VerifyCode then rejects the code once the serial check
        /// has passed.
        /// </summary>
        public static bool IsValidLicenseCode(string code)
        {
            if (code == null || code.Trim().Length != 54)
            {
                return false;
            }

            string s = code.Trim();
            string sKind = "";
            int[] numArray = { };

            char f = s[3];
            if (f == 'E')
            {
                // Each entry is either an exact serial, for values up to 0xFFFF, or a packed
                // inclusive range. The serial must satisfy every entry, not just one; see
                // MatchesRange.
                numArray = new int[] { 66113, 37946276, 61212608, 130156484, 130484175 };
                sKind = DecodeBase64("cHJvZHVjdA==");                    
            }
            else if (f == 'F')
            {
                numArray = new int[] { 65542, 166, 214 };
                sKind = DecodeBase64(StringTable.Get(16381));
            }
            else if (f == 'H')
            {
                // An empty array makes CheckSerialNumber accept any serial from 1 to 3000.
                numArray = new int[0];
                sKind = DecodeBase64("dHJpYWw=");                    
            }
            return VerifyCode(s, sKind, numArray);
        }
                        
        private string GetAssemblyLocation()
        {
            return Assembly.GetAssembly(GetType()).Location;
        }

        /// <summary>
        /// Throws FormatException on invalid Base64 input; the bytes are read as UTF-8.
        /// </summary>
        private static string DecodeBase64(string text)
        {
            byte[] b = Convert.FromBase64String(text);
            return Encoding.UTF8.GetString(b, 0, b.Length);
        }

        /// <summary>
        /// The first 21 characters form the signed part and contain the five-digit serial at index
        /// 15. The remaining 33 characters must equal the formatted MD5 digest of the signed part
        /// interleaved with the kind. The comparison ignores case and applies only after the
        /// submitted part is normalized.
        /// </summary>
        private static bool VerifyCode(string code, string kind, int[] serialRanges)
        {
            if (!CheckSerialNumber(code.Substring(15, 5), serialRanges))
            {
                return false;
            }
            if (kind.Length == 0)
            {
                return false;
            }
            string a = code.Substring(0, 21);
            string b = code.Substring(21);
            byte[] hash = Md5(Interleave(a, kind));
            string d = ToDigestString(hash);
            b = NormalizeChars(b.ToCharArray());
            return string.Compare(b, d, true) == 0;                
        }

        private static byte[] Md5(byte[] data)
        {
            return MD5Core.GetHash(data);
        }

        /// <summary>
        /// Formats each byte with a format string from the table. It inserts a separator from the
        /// table after the eighth byte, so the digest text is split into two halves.
        /// </summary>
        private static string ToDigestString(byte[] data)
        {
            StringBuilder a = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                a.Append(b.ToString(StringTable.Get(13761)));
                if (i == 7)
                {
                    a.Append(StringTable.Get(13789));
                }
            }
            return a.ToString();
        }

        /// <summary>
        /// Changes the passed array in place. T, U and V all become '0', so a submitted code may
        /// use any of them where the digest text has a zero.
        /// </summary>
        private static string NormalizeChars(char[] chars)
        {
            for (int i = 0; i < chars.Length; i++)
            {
                char ch = chars[i];
                switch (ch)
                {
                    case 'T':
                        chars[i] = '0';
                        break;

                    case 'U':
                        chars[i] = '0';
                        break;

                    case 'V':
                        chars[i] = '0';
                        break;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Alternates one character of text with one character of kind, cycling through kind.
        /// Example: text "abc" with kind "xy" gives "axbycx". An empty kind would make kind[0]
        /// throw, which is why VerifyCode rejects an empty kind first.
        /// </summary>
        private static byte[] Interleave(string text, string kind)
        {
            StringBuilder a = new StringBuilder();
            int j = 0;
            for (int i = 0; i < text.Length; i++)
            {
                a.Append(text[i]);
                if (j >= kind.Length)
                {
                    j = 0;
                }
                a.Append(kind[j]);
                j++;
            }
            return Encoding.UTF8.GetBytes(a.ToString());
        }

        private static bool CheckSerialNumber(string serial, int[] ranges)
        {
            int a;
            // Only ASCII digits pass this loop, so int.Parse cannot fail on the five-character
            // serial and the value stays within 0 to 99999.
            for (int j = 0; j < serial.Length; j++)
            {
                if (serial[j] < '0' || serial[j] > '9')
                {
                    return false;
                }
            }
            a = int.Parse(serial);
            if (a <= 0)
            {
                return false;
            }
            if (a > 3000)
            {
                return false;
            }
            // Every entry must match, and an empty ranges array accepts any serial that has passed
            // the 1 to 3000 bounds.
            for (int i = 0; i < ranges.Length; i++)
            {
                if (!MatchesRange(a, ranges[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A range value up to 0xFFFF must equal the serial exactly. A larger value packs the
        /// inclusive lower bound in its high 16 bits and the upper bound in its low 16. Example:
        /// (10 &lt;&lt; 16) | 20 = 655380 admits serials 10 through 20.
        /// </summary>
        private static bool MatchesRange(int value, int range)
        {
            if (range <= 0xffff)
            {
                return value == range;
            }
            int a = range & 0xffff;
            int b = (range >> 16) & 0xffff;

            return value >= b && value <= a;
        }        
    }
}
