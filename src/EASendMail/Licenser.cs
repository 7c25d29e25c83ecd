/*
 * Checks license keys before the library runs. VerifyValidLic first hashes the key with SHA-1 and
 * looks the hex text up in the expireTime table. A key found there is accepted only inside a
 * window of months counted from a fixed base date, and outside that window it throws. Any other
 * key must equal one encoded keyword (case-insensitive), and is then limited by the last write
 * time of the loaded assembly, or by the calendar when that path cannot be read. IsValidLicKey is
 * a separate static check of a 54-character key's edition letter, numeric field and SHA-1 based
 * tail.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

using EASendMail.Internal.LicenseCommon;

namespace EASendMail
{
    class Licenser
    {
        public Licenser()
        {            
        }

        /// <summary>
        /// Returns the file path of the assembly that contains this class, whose last write time
        /// VerifyDate reads.
        /// </summary>
        private string GetTarget()
        {
            return Assembly.GetAssembly(this.GetType()).Location;
        }

        /// <summary>
        /// Encodes the key as UTF-8, hashes it with SHA-1 and returns hex text, which is then used
        /// as a lookup key in expireTime.
        /// </summary>
        private string HashLicKey(string licKey)
        {
            byte[] data = Encoding.UTF8.GetBytes(licKey);
            byte[] hash = System.Security.Cryptography.SHA1.Create().ComputeHash(data, 0, data.Length);

            return Utility.ToHexString(hash, 0, hash.Length, true);
        }

        /// <summary>
        /// Returns true after midnight starting Dec 20 of the current year, or strictly between Mar
        /// 1 and Sep 1. For example, Jun 10 gives true and Jan 5 gives false.
        /// </summary>
        private bool CheckDate()
        {
            DateTime d = DateTime.Now;

            int year = d.Year;

            if (d > new DateTime(year, 12, 20)
            || (d > new DateTime(year, 3, 1)
            && d < new DateTime(year, 9, 1)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// With an empty path it throws only in the CheckDate windows. Otherwise it throws when the
        /// file's last write time is more than 3 days in the future, or when its age in whole days
        /// is over 31. The age is truncated, so 31.9 days becomes 31 and passes, while 40 days
        /// throws.
        /// </summary>
        private void VerifyDate(string dateString)
        {
            if (dateString.Length == 0)
            {
                // Verify release date
                if (CheckDate())
                {
                    throw new Exception(Licenser.Decode("H70sO1IzMkAyST5OP0QwPjE/SlJCMTpVRkNGMElDWTFITVFJMFZCTUlaaQ=="));
                }

                return;
            }

            DateTime evalExpireDate = DateTime.Now;

            FileInfo fi = new FileInfo(dateString);

            DateTime fileDate = fi.LastWriteTime;

            if (fileDate > evalExpireDate.AddDays(3.0) || (int)evalExpireDate.Subtract(fileDate).TotalDays > 31)
            {
                throw new Exception(Licenser.Decode("H70sO1IzMkAyST5OP0QwPjE/SlJCMTpVRkNGMElDWTFITVFJMFZCTUlaaQ=="));
            }
        }

        /// <summary>
        /// Applies the same empty-path and future-date rules as VerifyDate, then grades by whole
        /// days of file age and the current local hour.
        /// </summary>
        private void VerifyTime(string dateString)
        {
            if (dateString.Length == 0)
            {
                // Verify release date
                if (CheckDate())
                {
                    throw new Exception(Licenser.Decode("H70sO1IzMkAyST5OP0QwPjE/SlJCMTpVRkNGMElDWTFITVFJMFZCTUlaaQ=="));
                }

                return;
            }

            DateTime evalExpireDate = DateTime.Now;

            FileInfo fi = new FileInfo(dateString);

            DateTime fileDate = fi.LastWriteTime;

            if (fileDate > evalExpireDate.AddDays(3.0))
            {
                throw new Exception(Licenser.Decode("H70sO1IzMkAyST5OP0QwPjE/SlJCMTpVRkNGMElDWTFITVFJMFZCTUlaaQ=="));
            }

            TimeSpan ts = evalExpireDate.Subtract(fileDate);
            int days = (int)ts.TotalDays;
            int hh = evalExpireDate.Hour;
            DayOfWeek dw = evalExpireDate.DayOfWeek;

            // Checks are cumulative. At 90 days old, 11:30 throws because of the over-60 rule,
            // while 10:30 passes because hour 10 is blocked only past 120 days.
            if (days > 180)
            {
                throw new Exception("");
            }

            // 10AM - 12AM is blocked after 120 days
            if (days > 120)
            {
                if (hh == 10 || hh == 11)
                {
                    throw new Exception("");
                }
            }

            // 11AM - 12AM is blocked after 60 days
            if (days > 60)
            {
                if (hh == 11)
                {
                    throw new Exception("");
                }
            }
        }

        /// <summary>
        /// Returns false for null or for any key whose trimmed length is not 54. The trimmed key is
        /// what CheckKey sees.
        /// </summary>
        public static bool IsValidLicKey(string lickey)
        {
            if (lickey == null)
                return false;

            if (lickey.Trim().Length != 54)
                return false;

            string newLickey = lickey.Trim();

            // The fourth character selects the excluded numbers and the encoded edition text. Any
            // other letter leaves the edition empty, so CheckKey returns false.
            char chEdition = newLickey[3];
            int[] validIdx;
            string desEdition;
            
            if (chEdition == 69) // "E"
            {
                // Entries above 0xFFFF pack a range (see Match). For example, 66113 = 65536 + 577
                // excludes 1 through 577.
                validIdx = new int[] { 66113, 37946276, 61212059, 1439, 1654, 1932, 1972 };
                desEdition = Licenser.Decode("S0FTMTf/0d/E/uH2");
            }
            else if (chEdition == 70) // "F"
            {
                validIdx = new int[] { 166, 214 };
                desEdition = Licenser.Decode("RlJFta/2xbA=");
            }
            else if (chEdition == 72) // "H"
            {
                validIdx = new int[] {};
                desEdition = Licenser.Decode("SE9NRbeyuaA=");
            }
            else
            {
                validIdx = new int[] {};
                desEdition = "";
            }
            
            return CheckKey(newLickey, desEdition, validIdx);
        }

        /// <summary>
        /// A key that VerifyExpireDate recognises returns here, or throws out of that call if it is
        /// outside its window. Every other key except the encoded keyword throws.
        /// </summary>
        public void VerifyValidLic(string lickey)
        {
            if (VerifyExpireDate(lickey))
                return;

            if (String.Compare(lickey, Licenser.Decode("RXZhbHVhdGlvbg=="), true) != 0)
            {
                throw new Exception("");
            }

            string target = "";

            // A failure to read the assembly path is swallowed. The target stays empty, and
            // VerifyDate then falls back to the calendar check.
            try
            {
                target = GetTarget();
            }
            catch
            {
            }

            VerifyDate(target);
        }

        /// <summary>
        /// Splits the key into three parts. Characters 15 to 19 form the numeric field, characters
        /// 0 to 20 are hashed, and the remaining 33 characters of a 54-character key are the
        /// expected hash text. An empty edition string returns false before any hashing.
        /// </summary>
        private static bool CheckKey(string strKey, string vertype, int[] word)
        {
            string newKey = strKey.Substring(15, 5);
            string str = strKey.Substring(0, 21);
            string idKey = strKey.Substring(21);

            if (!isNumeric(newKey, word))
                return false;

            if (vertype.Length==0)
                return false;
                
            // Hash the provided string
            string privkeystr = ToKeyString(HashKey(GetBytes(str, vertype)));

            // T, U and V in the supplied part become '0' before the case-insensitive comparison
            // with the computed text.
            idKey = ConvertIDKey(idKey.ToCharArray()); 

            // see if the key matches the hash
            return String.Compare(idKey, privkeystr, true) == 0;
        }

        private static byte[] HashKey(byte[] dataHash)
        {          
            byte[] SHA1Hash = Crypt.SHA1(dataHash);

            return SHA1Hash;
        }

        private static string ToKeyString(byte[] hash)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString(""));

                if (i == 7)
                    sb.Append("");
            }

            return sb.ToString();
        }

        // replaces the chars T, U and V with '0'
        private static string ConvertIDKey(char[] idkey)
        {
            for (int i = 0; i < idkey.Length; i++)
            {
                char num = idkey[i];

                if (num == 'U' || num == 'V' || num == 'T')
                    idkey[i] = '0';
            }

            return new string(idkey);
        }

        /// <summary>
        /// Accepts only digit characters. The value must then lie in 1 through 3000 (0x0BB8) and
        /// match no entry of word. Five digits always fit in Int32, so Parse cannot overflow here;
        /// for example, "00042" gives 42.
        /// </summary>
        private static bool isNumeric(string id, int[] word)
        {
            for (int i = 0; i < id.Length; i++)
            {
                if (id[i] < '0' || id[i] > '9')
                    return false;
            }

            // get the value of the id string
            int value = Int32.Parse(id);

            if (value <= 0)
                return false;

            if (value > 0x0BB8)
                return false;

            for (int i = 0; i < word.Length; i++)
            {
                if (Match(value, word[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Values up to 0xFFFF are compared as single numbers. Larger values hold a range, with the
        /// lower bound in the high 16 bits and the upper bound in the low 16 bits, both inclusive.
        /// For example, 37946276 = 579 * 65536 + 932 matches ids 579 through 932.
        /// </summary>
        private static bool Match(int id, int val)
        {
            // compare a single number to the id
            if (val <= 0xFFFF)
                return (id == val);

            // get the low value
            int val1 = (val & 0xFFFF);

            // get the high value
            int val2 = (val >> 16) & 0xFFFF;

            if (id >= val2 && id <= val1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Alternates characters, one from data and then one from user, until user runs out, after
        /// which the rest of data follows alone. For example, "abcd" and "XY" give "aXbYcd", which
        /// is then encoded as UTF-8.
        /// </summary>
        private static byte[] GetBytes(string data, string user)
        {
            StringBuilder sb = new StringBuilder();

            int j = 0;
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i]);

                if (j < user.Length)
                {
                    sb.Append(user[j]);
                    j++;
                }
            }

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Maps hashed key text to a month offset used by VerifyExpireDate. The lookup uses the
        /// default case-sensitive comparer, so an entry matches only text exactly as HashLicKey
        /// produces it.
        /// </summary>
        private static Dictionary<string, int> expireTime = new Dictionary<string, int>
        {
            {"AAAA", 0},
            {"AAAB", 1},
            {"AAAC", 2},
            {"AAAD", 3},
            {"AAAE", 4},
            {"AAAF", 5},
            {"AAAG", 6},
            {"AAAH", 7},
            {"AAAI", 8},
            {"AAAJ", 9},
            {"AAAK", 10},
            {"AAAL", 11},
            {"AAAM", 12},
            {"AAAN", 13},
            {"AAAO", 14},
            {"AAAP", 15},
            {"AAAQ", 16},
            {"AAAR", 17},
            {"AAAS", 18},
            {"AAAT", 19},
            {"AAAU", 20},
            {"AAAV", 21},
            {"AAAW", 22},
            {"AAAX", 23},
            {"AAAY", 24},
            {"AAAZ", 25},
            {"AABA", 26},
            {"AABB", 27},
            {"AABC", 28},
            {"AABD", 29},
            {"AABE", 30},
            {"AABF", 31},
            {"AABG", 32},
            {"AABH", 33},
            {"AABI", 34},
            {"AABJ", 35},
            {"AABK", 36},
            {"AABL", 37},
            {"AABM", 38},
            {"AABN", 39},
            {"AABO", 40},
            {"AABP", 41},
            {"AABQ", 42},
            {"ABBA", 43},
            {"ABBB", 44},
            {"ABBC", 45},
            {"ABBD", 46},
            {"ABBE", 47},
            {"ABBF", 48},
            {"ABBG", 49},
            {"ABBH", 50},
            {"ABBI", 51},
            {"ABBJ", 52},
            {"ABBK", 53},
            {"ABBL", 54},
            {"ABBM", 55},
            {"ABBN", 56},
            {"ABBO", 57},
            {"ABBP", 58},
            {"ABBQ", 59},
            {"ABCA", 60},
            {"ABCB", 61},
            {"ABCC", 62},
            {"ABCD", 63},
            {"ABCE", 64},
            {"ABCF", 65},
            {"ABCG", 66},
            {"ABCH", 67},
            {"ABCI", 68},
            {"ABCJ", 69},
            {"ABCK", 70},
            {"ABCL", 71},
            {"ABCM", 72},
            {"ABCN", 73},
            {"ABCO", 74},
            {"ABCP", 75},
            {"ABCQ", 76},
            {"ABDA", 77},
            {"ABDB", 78},
            {"ABDC", 79},
            {"ABDD", 80},
            {"ABDE", 81},
            {"ABDF", 82},
            {"ABDG", 83},
            {"ABDH", 84},
            {"ABDI", 85},
            {"ABDJ", 86},
            {"ABDK", 87},
            {"ABDL", 88},
            {"ABDM", 89},
            {"ABDN", 90},
            {"ABDO", 91},
            {"ABDP", 92},
            {"ACAB", 93},
            {"ACAC", 94},
            {"ACAD", 95},
            {"ACAE", 96},
            {"ACAF", 97},
            {"ACAG", 98},
            {"ACAH", 99},
            {"ACAI", 100},
            {"ACAJ", 101},
            {"ACAK", 102},
            {"ACAL", 103},
            {"ACAM", 104},
            {"ACAN", 105},
            {"ACAO", 106},
            {"ACAP", 107},
            {"ACAQ", 108},
            {"ACBA", 109},
            {"ACBB", 110},
            {"ACBC", 111},
            {"ACBD", 112},
            {"ACBE", 113},
            {"ACBF", 114},
            {"ACBG", 115},
            {"ACBH", 116},
            {"ACBI", 117},
            {"ACBJ", 118},
            {"ACBK", 119}
        };
     
        /// <summary>
        /// Returns false for an unknown hash so that the caller tries the keyword path. A known
        /// hash with offset n is valid from the 15th at 00:00 of month n−1 to the 21st at 23:59:59
        /// of month n+1, counted from the base date and compared against UTC. For example, offset 2
        /// spans from the 15th of base+1 month to the 21st of base+3 months. Outside that span it
        /// throws.
        /// </summary>
        private bool VerifyExpireDate(string licKey)
        {
            string keyHash = HashLicKey(licKey);

            if (!expireTime.ContainsKey(keyHash))
                return false;

            DateTime dt0 = new DateTime(2025, 3, 1, 0, 0, 0);

            int months = expireTime[keyHash];

            DateTime dt1 = dt0.AddMonths(months - 1);
            DateTime dt2 = dt0.AddMonths(months + 1);
            DateTime dt3 = new DateTime(dt1.Year, dt1.Month, 15, 0, 0, 0);
            DateTime dt4 = new DateTime(dt2.Year, dt2.Month, 21, 23, 59, 59);

            if (DateTime.UtcNow < dt3 || DateTime.UtcNow > dt4)
                throw new Exception("");

            return true;
        }

        /// <summary>
        /// Converts base64 text to bytes and reads them as UTF-8. Text that is not valid base64
        /// makes FromBase64String throw.
        /// </summary>
        private static string Decode(string content)
        {
            byte[] bContent = Convert.FromBase64String(content);

            return Encoding.UTF8.GetString(bContent, 0, bContent.Length);
        }
    }
}
