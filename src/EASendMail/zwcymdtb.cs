/*
 * Validates license keys in two ways. The instance entry point first looks up a SHA-1 digest of
 * the key in a table of time-limited keys, each valid for a window of about two months. Otherwise
 * it requires one fixed key and then checks how old the loaded assembly file is. The static entry
 * point checks a 54-character key format instead. It takes a five-digit serial and rejects revoked
 * serials. It then compares the key's trailing signature with a hash of its first 21 characters
 * interleaved with a per-type string. All failures are reported as exceptions or a false result,
 * and the messages are stored as encoded text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;

using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;
namespace EASendMail
{
    class zwcymdtb
    {
        /// <summary>
        /// Maps the digest string of each time-limited key to a month offset from 0 to 119. The
        /// offset is added to a fixed base month in IsTimeLimitedKey. Because the collection
        /// initializer calls Add, a repeated digest would throw while the type initializes.
        /// </summary>
        private static Dictionary<string, int> monthIndexByKeyHash = new Dictionary<string, int>()
        {
            { wcymdtx.zgnkpfjh(34358), 0 },
            { wcymdtx.zgnkpfjh(33261), 1 },
            { wcymdtx.zgnkpfjh(33156), 2 },
            { wcymdtx.zgnkpfjh(33211), 3 },
            { wcymdtx.zgnkpfjh(33106), 4 },
            { wcymdtx.zgnkpfjh(33033), 5 },
            { wcymdtx.zgnkpfjh(33056), 6 },
            { wcymdtx.zgnkpfjh(32983), 7 },
            { wcymdtx.zgnkpfjh(32897), 8 },
            { wcymdtx.zgnkpfjh(32859), 9 },
            { wcymdtx.zgnkpfjh(32882), 10 },
            { wcymdtx.zgnkpfjh(35919), 11 },
            { wcymdtx.zgnkpfjh(35942), 12 },
            { wcymdtx.zgnkpfjh(35869), 13 },
            { wcymdtx.zgnkpfjh(35892), 14 },
            { wcymdtx.zgnkpfjh(36843), 15 },
            { wcymdtx.zgnkpfjh(36738), 16 },
            { wcymdtx.zgnkpfjh(36793), 17 },
            { wcymdtx.zgnkpfjh(36717), 18 },
            { wcymdtx.zgnkpfjh(36612), 19 },
            { wcymdtx.zgnkpfjh(36667), 20 },
            { wcymdtx.zgnkpfjh(36562), 21 },
            { wcymdtx.zgnkpfjh(36489), 22 },
            { wcymdtx.zgnkpfjh(36424), 23 },
            { wcymdtx.zgnkpfjh(36479), 24 },
            { wcymdtx.zgnkpfjh(36374), 25 },
            { wcymdtx.zgnkpfjh(35277), 26 },
            { wcymdtx.zgnkpfjh(35300), 27 },
            { wcymdtx.zgnkpfjh(35227), 28 },
            { wcymdtx.zgnkpfjh(35250), 29 },
            { wcymdtx.zgnkpfjh(35177), 30 },
            { wcymdtx.zgnkpfjh(35072), 31 },
            { wcymdtx.zgnkpfjh(35127), 32 },
            { wcymdtx.zgnkpfjh(35047), 33 },
            { wcymdtx.zgnkpfjh(34974), 34 },
            { wcymdtx.zgnkpfjh(34997), 35 },
            { wcymdtx.zgnkpfjh(34919), 36 },
            { wcymdtx.zgnkpfjh(34841), 37 },
            { wcymdtx.zgnkpfjh(34864), 38 },
            { wcymdtx.zgnkpfjh(35815), 39 },
            { wcymdtx.zgnkpfjh(35742), 40 },
            { wcymdtx.zgnkpfjh(35765), 41 },
            { wcymdtx.zgnkpfjh(35692), 42 },
            { wcymdtx.zgnkpfjh(35587), 43 },
            { wcymdtx.zgnkpfjh(35640), 44 },
            { wcymdtx.zgnkpfjh(35567), 45 },
            { wcymdtx.zgnkpfjh(47010), 46 },
            { wcymdtx.zgnkpfjh(46937), 47 },
            { wcymdtx.zgnkpfjh(46877), 48 },
            { wcymdtx.zgnkpfjh(46820), 49 },
            { wcymdtx.zgnkpfjh(46717), 50 },
            { wcymdtx.zgnkpfjh(45170), 51 },
            { wcymdtx.zgnkpfjh(45117), 52 },
            { wcymdtx.zgnkpfjh(46034), 53 },
            { wcymdtx.zgnkpfjh(45956), 54 },
            { wcymdtx.zgnkpfjh(45897), 55 },
            { wcymdtx.zgnkpfjh(45942), 56 },
            { wcymdtx.zgnkpfjh(48215), 57 },
            { wcymdtx.zgnkpfjh(48156), 58 },
            { wcymdtx.zgnkpfjh(48179), 59 },
            { wcymdtx.zgnkpfjh(49130), 60 },
            { wcymdtx.zgnkpfjh(49025), 61 },
            { wcymdtx.zgnkpfjh(49073), 62 },
            { wcymdtx.zgnkpfjh(49000), 63 },
            { wcymdtx.zgnkpfjh(48921), 64 },
            { wcymdtx.zgnkpfjh(48860), 65 },
            { wcymdtx.zgnkpfjh(48883), 66 },
            { wcymdtx.zgnkpfjh(48743), 67 },
            { wcymdtx.zgnkpfjh(47563), 68 },
            { wcymdtx.zgnkpfjh(47586), 69 },
            { wcymdtx.zgnkpfjh(47513), 70 },
            { wcymdtx.zgnkpfjh(47536), 71 },
            { wcymdtx.zgnkpfjh(47463), 72 },
            { wcymdtx.zgnkpfjh(47390), 73 },
            { wcymdtx.zgnkpfjh(47299), 74 },
            { wcymdtx.zgnkpfjh(47265), 75 },
            { wcymdtx.zgnkpfjh(47204), 76 },
            { wcymdtx.zgnkpfjh(47144), 77 },
            { wcymdtx.zgnkpfjh(48107), 78 },
            { wcymdtx.zgnkpfjh(48038), 79 },
            { wcymdtx.zgnkpfjh(47902), 80 },
            { wcymdtx.zgnkpfjh(47813), 81 },
            { wcymdtx.zgnkpfjh(47858), 82 },
            { wcymdtx.zgnkpfjh(47785), 83 },
            { wcymdtx.zgnkpfjh(47680), 84 },
            { wcymdtx.zgnkpfjh(47735), 85 },
            { wcymdtx.zgnkpfjh(47662), 86 },
            { wcymdtx.zgnkpfjh(42437), 87 },
            { wcymdtx.zgnkpfjh(42492), 88 },
            { wcymdtx.zgnkpfjh(42387), 89 },
            { wcymdtx.zgnkpfjh(42323), 90 },
            { wcymdtx.zgnkpfjh(42250), 91 },
            { wcymdtx.zgnkpfjh(42273), 92 },
            { wcymdtx.zgnkpfjh(42197), 93 },
            { wcymdtx.zgnkpfjh(42124), 94 },
            { wcymdtx.zgnkpfjh(42821), 95 },
            { wcymdtx.zgnkpfjh(42782), 96 },
            { wcymdtx.zgnkpfjh(42805), 97 },
            { wcymdtx.zgnkpfjh(42732), 98 },
            { wcymdtx.zgnkpfjh(42627), 99 },
            { wcymdtx.zgnkpfjh(42682), 100 },
            { wcymdtx.zgnkpfjh(42622), 101 },
            { wcymdtx.zgnkpfjh(42534), 102 },
            { wcymdtx.zgnkpfjh(41427), 103 },
            { wcymdtx.zgnkpfjh(41354), 104 },
            { wcymdtx.zgnkpfjh(41377), 105 },
            { wcymdtx.zgnkpfjh(41304), 106 },
            { wcymdtx.zgnkpfjh(41223), 107 },
            { wcymdtx.zgnkpfjh(41164), 108 },
            { wcymdtx.zgnkpfjh(41187), 109 },
            { wcymdtx.zgnkpfjh(41114), 110 },
            { wcymdtx.zgnkpfjh(41137), 111 },
            { wcymdtx.zgnkpfjh(41064), 112 },
            { wcymdtx.zgnkpfjh(41751), 113 },
            { wcymdtx.zgnkpfjh(41692), 114 },
            { wcymdtx.zgnkpfjh(44147), 115 },
            { wcymdtx.zgnkpfjh(44068), 116 },
            { wcymdtx.zgnkpfjh(45019), 117 },
            { wcymdtx.zgnkpfjh(44935), 118 },
            { wcymdtx.zgnkpfjh(43093), 119 }
        };

        /// <summary>
        /// Hashes the key's UTF-8 bytes with SHA-1 and turns the digest into a string through
        /// zwcymdsw.zwfmuyjh, so it can be compared with the keys of monthIndexByKeyHash. The
        /// comparison is exact, so a key that differs in case or spacing produces a different
        /// digest.
        /// </summary>
        private string ComputeKeyHash(string key)
        {
            byte[] sb = System.Text.Encoding.UTF8.GetBytes(key);
            byte[] buf = SHA1.Create().ComputeHash(sb, 0, sb.Length);
            return zwcymdsw.zwfmuyjh(buf, 0, buf.Length, true);
        }

        /// <summary>
        /// Returns false when the key is not in the table, so the caller can fall back to the fixed
        /// key. If the key is listed but the current UTC time is outside its window, it throws
        /// instead of returning false.
        /// </summary>
        private bool IsTimeLimitedKey(string key)
        {
            string keyHash = ComputeKeyHash(key);
            if (!monthIndexByKeyHash.ContainsKey(keyHash))
            {
                return false;
            }

            int monthIndex = monthIndexByKeyHash[keyHash];

            DateTime baseDate = new DateTime(2025, 3, 1, 0, 0, 0);

            // Worked example: offset 0 gives a start month one month before the base and an end
            // month one month after it. The window then runs from the 15th of the start month to
            // 23:59:59 on the 21st of the end month. Each higher offset shifts both ends by one
            // month, so neighbouring windows overlap.
            DateTime startMonth = baseDate.AddMonths(monthIndex - 1);
            DateTime endMonth = baseDate.AddMonths(monthIndex + 1);

            DateTime validFrom = new DateTime(startMonth.Year, startMonth.Month, 15, 0, 0, 0);
            DateTime validTo = new DateTime(endMonth.Year, endMonth.Month, 21, 23, 59, 59);

            // The window is checked against UTC, not local time, unlike the file-date checks
            // below.
            DateTime utcNow = DateTime.UtcNow;
            if (utcNow < validFrom || utcNow > validTo)
            {
                throw new Exception(DecodeBase64(wcymdtx.zgnkpfjh(40474)));
            }

            return true;
        }

        /// <summary>
        /// Accepts a time-limited key as soon as it is found and in date, and skips every later
        /// check. Any other key must match the decoded fixed string, ignoring case, or an exception
        /// is thrown.
        /// </summary>
        public void znjvfebe(string key)
        {
            if (IsTimeLimitedKey(key))
            {
                return;
            }

            if (String.Compare(key, DecodeBase64(wcymdtx.zgnkpfjh(39397)), true) != 0)
            {
                throw new Exception(DecodeBase64(wcymdtx.zgnkpfjh(39308)));
            }

            string file = "";
            // A failure to find the assembly location is swallowed and leaves the path empty.
            // CheckFileDate then uses its empty-path rule instead of reading a file.
            try
            {
                file = GetAssemblyPath();
            }
            catch
            {
            }

            CheckFileDate(file);
        }

        /// <summary>
        /// Uses local time. Returns true after the 20th of December, or after the 1st of March and
        /// before the 1st of September. At any other time of year it returns false.
        /// </summary>
        private bool IsGracePeriod()
        {
            DateTime now = DateTime.Now;
            int year = now.Year;
            if (now > new DateTime(year, 12, 20))
            {
                return true;
            }

            if (now > new DateTime(year, 3, 1))
            {
                return now < new DateTime(year, 9, 1);
            }

            return false;
        }

        /// <summary>
        /// With no path, it throws only while IsGracePeriod is true. With a path, it reads the
        /// file's last-write time.
        /// </summary>
        private void CheckFileDate(string path)
        {
            if (path.Length == 0)
            {
                if (IsGracePeriod())
                {
                    throw new Exception(DecodeBase64(wcymdtx.zgnkpfjh(39112)));
                }

                return;
            }

            DateTime now = DateTime.Now;
            FileInfo fi = new FileInfo(path);
            DateTime lastWrite = fi.LastWriteTime;
            // Rejects a timestamp more than three days in the future. It also rejects a file whose
            // age, truncated to whole days, exceeds 31. For example, 31.9 days counts as 31 and
            // passes, while 32.0 fails.
            if (lastWrite > now.AddDays(3.0) || (int)(now - lastWrite).TotalDays > 31)
            {
                throw new Exception(DecodeBase64(wcymdtx.zgnkpfjh(39112)));
            }
        }

        /// <summary>
        /// Uses the same empty-path and future-timestamp rules as CheckFileDate, but applies tiered
        /// limits by age.
        /// </summary>
        private void CheckServerFileDate(string path)
        {
            if (path.Length == 0)
            {
                if (IsGracePeriod())
                {
                    throw new Exception(DecodeBase64(wcymdtx.zgnkpfjh(39159)));
                }

                return;
            }

            DateTime now = DateTime.Now;
            FileInfo fi = new FileInfo(path);
            DateTime lastWrite = fi.LastWriteTime;
            if (lastWrite > now.AddDays(3.0))
            {
                throw new Exception(DecodeBase64(wcymdtx.zgnkpfjh(39159)));
            }

            // Ages over 240 whole days always throw. From 121 to 240 days it throws only during
            // local hours 10 and 11. From 61 to 120 days it throws only during hour 11, and an age
            // of 60 days or less passes.
            TimeSpan ts = now - lastWrite;
            int hour = now.Hour;
            int num = (int)ts.TotalDays;
            if (num <= 240)
            {
                if (num > 120)
                {
                    if (hour == 10 || hour == 11)
                    {
                        throw new Exception(DecodeBase64(wcymdtx.zgnkpfjh(34127)));
                    }
                }
                else if (num > 60 && hour == 11)
                {
                    throw new Exception(DecodeBase64(wcymdtx.zgnkpfjh(34056)));
                }

                return;
            }

            throw new Exception(DecodeBase64(wcymdtx.zgnkpfjh(38992)));
        }

        /// <summary>
        /// Returns false for null or for any key whose trimmed length is not 54. The fourth
        /// character selects the revocation list and the comparison string for VerifyKey.
        /// </summary>
        public static bool znjvfebi(string key)
        {
            if (key == null || key.Trim().Length != 54)
            {
                return false;
            }

            string trimmedKey = key.Trim();
            char c = trimmedKey[3];
            int[] array = new int[0];
            string expected = "";
            // Any fourth character other than F, E or H leaves the comparison string empty, so
            // VerifyKey returns false. For H the revocation list is empty, so only the serial
            // range limits it.
            if (c == 'F')
            {
                array = new int[3] { 65542, 166, 214 };
                expected = DecodeBase64(wcymdtx.zgnkpfjh(33940));
            }
            else if (c == 'E')
            {
                array = new int[5] { 66113, 37946276, 61212608, 130156484, 130484175 };
                expected = DecodeBase64(wcymdtx.zgnkpfjh(34013));
            }
            else if (c == 'H')
            {
                array = new int[0];
                expected = DecodeBase64(wcymdtx.zgnkpfjh(33899));
            }

            return VerifyKey(trimmedKey, expected, array);
        }

        private string GetAssemblyPath()
        {
            return Assembly.GetAssembly(GetType()).Location;
        }

        /// <summary>
        /// Throws a FormatException if the stored text is not valid Base64. The decoded bytes are
        /// read as UTF-8.
        /// </summary>
        private static string DecodeBase64(string encoded)
        {
            byte[] array = Convert.FromBase64String(encoded);
            return Encoding.UTF8.GetString(array, 0, array.Length);
        }

        /// <summary>
        /// The serial is the five characters starting at index 15. The signature is everything from
        /// index 21 onward, which is 33 characters for a 54-character key. The serial check runs
        /// before the empty-map check, and either one can reject the key.
        /// </summary>
        private static bool VerifyKey(string key, string map, int[] revokedSerials)
        {
            if (!IsSerialAllowed(key.Substring(15, 5), revokedSerials))
            {
                return false;
            }

            if (map.Length == 0)
            {
                return false;
            }

            // The expected signature is built in three steps. The first 21 key characters are
            // interleaved with the map, the result is hashed with zwcymdsr.zrqiauov, and the hash
            // is turned into hex text. The comparison with the normalized signature ignores case.
            string expectedSignature = ToHexString(HashBytes(Interleave(key.Substring(0, 21), map)));
            string text = key.Substring(21);
            text = NormalizeSignature(text.ToCharArray());
            return string.Compare(text, expectedSignature, true) == 0;
        }

        private static byte[] HashBytes(byte[] data)
        {
            return zwcymdsr.zrqiauov(data);
        }

        /// <summary>
        /// Formats each byte with the stored format string. After the eighth byte (index 7) it
        /// inserts the stored separator, so the signature text has that separator in a fixed
        /// position.
        /// </summary>
        private static string ToHexString(byte[] data)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                stringBuilder.Append(b.ToString(wcymdtx.zgnkpfjh(33830)));

                if (i == 7)
                {
                    stringBuilder.Append(wcymdtx.zgnkpfjh(34360));
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Replaces every V, U or T with '0', so those letters match a zero in the expected hex
        /// text. The array passed in is changed in place.
        /// </summary>
        private static string NormalizeSignature(char[] chars)
        {
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] == 'V' || chars[i] == 'U' || chars[i] == 'T')
                {
                    chars[i] = '0';
                }
            }

            return new string(chars);
        }

        /// <summary>
        /// Takes one character from the first string, then one from the second while any remain,
        /// and stops when the first string runs out. Extra characters of the second string are
        /// dropped. For example, "abc" and "XY" give "aXbYc", and "ab" and "WXYZ" give "aWbX".
        /// </summary>
        private static byte[] Interleave(string first, string second)
        {
            StringBuilder stringBuilder = new StringBuilder();
            int num = 0;
            int num2 = 0;
            while (num < first.Length)
            {
                stringBuilder.Append(first[num]);
                num++;
                if (num2 < second.Length)
                {
                    stringBuilder.Append(second[num2]);
                    num2++;
                }
            }

            return Encoding.UTF8.GetBytes(stringBuilder.ToString());
        }

        /// <summary>
        /// The digit test runs first so that int.Parse sees only ASCII digits. Serials must be from
        /// 1 to 3000, and any matching revocation entry rejects the serial.
        /// </summary>
        private static bool IsSerialAllowed(string serial, int[] revokedSerials)
        {
            for (int i = 0; i < serial.Length; i++)
            {
                if (serial[i] < '0' || serial[i] > '9')
                {
                    return false;
                }
            }

            int num = int.Parse(serial);
            if (num <= 0)
            {
                return false;
            }

            if (num > 3000)
            {
                return false;
            }

            for (int i = 0; i < revokedSerials.Length; i++)
            {
                if (MatchesSerial(num, revokedSerials[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// An entry up to 65535 revokes exactly one serial. A larger entry packs a range: its high
        /// 16 bits are the lower bound and its low 16 bits the upper bound. For example, 65542 is
        /// 0x10006, so it revokes serials 1 through 6. An entry whose lower bound exceeds its upper
        /// bound matches nothing.
        /// </summary>
        private static bool MatchesSerial(int serial, int entry)
        {
            if (entry <= 65535)
            {
                return serial == entry;
            }

            int num = entry & 0xFFFF;
            int num2 = (entry >> 16) & 0xFFFF;
            if (serial < num2 || serial > num)
            {
                return false;
            }

            return true;
        }
    }
}
