/*
 * Checks a license string by one of two schemes: a table of SHA-1 hashes, each valid only inside
 * its own monthly window, or a fixed trial code whose use is limited by the age of the assembly
 * file and by calendar and hour rules. Verify is the entry point. It hashes the license and looks
 * it up in licenseDict, and if the hash is absent it requires the trial code. It then passes the
 * assembly path to VerifyLog, which throws on failure. Separately, the static IsAllowedLicense
 * validates a 54-character key by checking a numeric field against product numbers chosen by the
 * key's fourth character, then comparing a digest of its first 21 characters, interleaved with a
 * decoded literal, against the remaining 33 characters.
 */
using System;
using System.Reflection;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

class EASendMail_SmtpServer
{
        /// <summary>
        /// Hashes the UTF-8 bytes of source with SHA-1 and hex-encodes the 20-byte digest. Lookups
        /// in licenseDict succeed only if this yields the same 40-character lowercase form its keys
        /// use, because the dictionary's default comparer is case-sensitive.
        /// </summary>
        private string GetSHA1Hash(string source)
        {
            byte[] src = Encoding.UTF8.GetBytes(source);
            byte[] hash = System.Security.Cryptography.SHA1.Create().ComputeHash(src, 0, src.Length);
            return HexEncoder.Encode(hash, 0, hash.Length, true);
        }

        /// <summary>
        /// Returns false when the hash is not a table key, so Verify falls through to the trial
        /// path. A known key either returns true or throws when the current time is outside that
        /// key's window.
        /// </summary>
        private bool IsPerLine(string license)
        {
            String licenseID = GetSHA1Hash(license);

            if (licenseDict.ContainsKey(licenseID))
            {
                DateTime dt1 = new DateTime(2025, 3, 1, 0, 0, 0);
                // With table value n, the window opens at midnight on the 15th of the month n-1
                // months after dt1. It closes at 23:59:59 on the 21st of the month n+1 months
                // after dt1. For n=2 it runs from the 15th of month dt1+1 to the 21st of month
                // dt1+3, so consecutive values give overlapping windows.
                DateTime dt2 = dt1.AddMonths(licenseDict[licenseID] - 1);
                DateTime dt3 = new DateTime(dt2.Year, dt2.Month, 15, 0, 0, 0);
                DateTime dt4 = dt1.AddMonths(licenseDict[licenseID] + 1);
                DateTime dt5 = new DateTime(dt4.Year, dt4.Month, 21, 23, 59, 59);

                // The bounds are built with an unspecified Kind and compared by ticks against
                // UtcNow, so they act as UTC times.
                if (DateTime.UtcNow < dt3 || DateTime.UtcNow > dt5)
                    throw new Exception(Encoding.UTF8.GetString(Convert.FromBase64String("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ==")));

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns normally on success and signals every rejection with an exception.
        /// </summary>
        public void Verify(string license)
        {
            if (IsPerLine(license))
            {
                return;
            }

            // The comparison ignores case, so any casing of the decoded trial code is accepted.
            // Every other unknown license throws here.
            if (String.Compare(license, DecodeBase64("VHJ5SXQ="), true) != 0)
            {
                throw new Exception(Encoding.UTF8.GetString(Convert.FromBase64String("SW52YWxpZCBsaWNlbnNlIGNvZGUhIEZvciBldmFsdWF0aW9uIHVzYWdlLCBwbGVhc2UgdXNlICJUcnlJdCIgYXMgdGhlIGxpY2Vuc2UgY29kZSE=")));
            }

            String logdir = "";

            // If locating the assembly throws, logdir stays empty and VerifyLog falls back to the
            // calendar-only rule in NotInLicensePeriod.
            try
            {
                logdir = GetCurrentDir();
            }
            catch { }

            VerifyLog(logdir);
        }

        /// <summary>
        /// Uses local time. It returns true after December 20 of the current year, or strictly
        /// between March 1 and September 1. Those bounds are midnight, so all of December 20 after
        /// 00:00 already counts as outside. A date in June gives true, and a date in October gives
        /// false.
        /// </summary>
        private bool NotInLicensePeriod()
        {
            DateTime dtNow = DateTime.Now;
            int nY = dtNow.Year;

            if (dtNow > new DateTime(nY, 12, 20) || (dtNow > new DateTime(nY, 3, 1) && dtNow < new DateTime(nY, 9, 1)))
            {
                return true;
            }

            return false; // in license period
        }

        /// <summary>
        /// Applies a flat age limit to the file's last write time. An empty name falls back to the
        /// calendar rule.
        /// </summary>
        private void VerifyFileName(string fname)
        {
            if (fname.Length == 0)
            {
                if (NotInLicensePeriod())
                {
                    throw new Exception(Encoding.UTF8.GetString(Convert.FromBase64String("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ==")));
                }

                return;
            }

            DateTime dt = DateTime.Now;
            FileInfo f = new FileInfo(fname);
            DateTime writeTime = f.LastWriteTime;

            // A write time more than three days ahead of local now is rejected, while smaller
            // skews are tolerated.
            if (writeTime > dt.AddDays(3))
            {
                throw new Exception(Encoding.UTF8.GetString(Convert.FromBase64String("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ==")));
            }

            // The cast truncates, so an age of 31.9 days becomes 31 and passes, while 32.0 days
            // throws.
            if ((int)dt.Subtract(writeTime).TotalDays > 31)
            {
                throw new Exception(Encoding.UTF8.GetString(Convert.FromBase64String("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ==")));
            }
        }

        /// <summary>
        /// fname is the assembly file path from GetCurrentDir. An empty path falls back to the
        /// calendar rule, and otherwise the file's age in whole days selects a restriction tier.
        /// </summary>
        private void VerifyLog(string fname)
        {
            if (fname.Length == 0)
            {
                if (NotInLicensePeriod())
                {
                    throw new Exception(Encoding.UTF8.GetString(Convert.FromBase64String("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ==")));
                }

                return;
            }

            DateTime dt = DateTime.Now;
            FileInfo f = new FileInfo(fname);
            DateTime writeTime = f.LastWriteTime;

            if (writeTime > dt.AddDays(3))
            {
                throw new Exception(Encoding.UTF8.GetString(Convert.FromBase64String("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ==")));
            }

            TimeSpan s = dt.Subtract(writeTime);
            // Truncation toward zero means an age of 60.9 days counts as 60 and stays in the
            // unrestricted tier.
            int daydiff = (int)s.TotalDays;
            DayOfWeek dtNow = dt.DayOfWeek;
            int nh = dt.Hour;

            // Tiers by whole-day age: above 240 always throws, and 121 to 240 throws during local
            // hours 10 and 11. From 61 to 120 it throws only during hour 11, and 60 or less is
            // unrestricted. For example, an age of 150 days throws at 10:30 but passes at 12:00.
            if (daydiff > 240)
            {
                throw new Exception(Encoding.UTF8.GetString(Convert.FromBase64String("SW52YWxpZCB0cmlhbCBjb2RlLCBwbGVhc2UgZ2V0IHRoZSB0cmlhbCBjb2RlIGZyb20gaHR0cHM6Ly93d3cuZW1haWxhcmNoaXRlY3QubmV0L2Vhc2VuZG1haWwvdHJpYWxjb2Rl")));
            }
            else if (daydiff > 120)
            {
                if (nh == 10 || nh == 11)
                {
                    throw new Exception(Encoding.UTF8.GetString(Convert.FromBase64String("VHJpYWwgdmVyc2lvbiBkb2Vzbid0IHdvcmsgZnJvbSAxMDowMCAtIDExOjU5IEFNIQ==")));
                }
            }
            else if (daydiff > 60)
            {
                if (nh == 11)
                {
                    throw new Exception(Encoding.UTF8.GetString(Convert.FromBase64String("VHJpYWwgdmVyc2lvbiBkb2Vzbid0IHdvcmsgZnJvbSAxMTowMCAtIDExOjU5IEFNIQ==")));
                }
            }
        }

        /// <summary>
        /// Returns the full file path of the assembly that defines this object's runtime type, not
        /// a directory. Location is an empty string for assemblies loaded from bytes, which sends
        /// VerifyLog to its calendar fallback.
        /// </summary>
        private string GetCurrentDir()
        {
            System.Reflection.Assembly asblBase = System.Reflection.Assembly.GetAssembly(GetType());
            string sExecutablePath = asblBase.Location;
            return sExecutablePath;
        }

        /// <summary>
        /// Convert.FromBase64String throws FormatException on malformed input, so callers only pass
        /// literals.
        /// </summary>
        private static string DecodeBase64(string s)
        {
            byte[] asBytes = Convert.FromBase64String(s);
            return System.Text.Encoding.UTF8.GetString(asBytes, 0, asBytes.Length);
        }

        /// <summary>
        /// Rejects null input and any input whose trimmed length is not 54, which guarantees that
        /// IsLicense's fixed substrings are in range.
        /// </summary>
        public static bool IsAllowedLicense(String license)
        {
            if (license == null || license.Trim().Length != 54)
            {
                return false;
            }

            String tmp = license.Trim();
            // The fourth character picks the product numbers and the interleave literal. Any
            // character other than E, H or F leaves the literal empty, so IsLicense returns false.
            char ch = tmp[3];
            int[] numberArray = { };
            String legacylic = "";

            if (ch == 'E')
            {
                numberArray = new Int32[] { 66113, 37946276, 61212608, 130156484, 130484175 };
                legacylic = DecodeBase64("ezREM0ZGQTk1LTIwNkQtNDcwNi05NzU5LUQyNjlERkJGNENDNn0=");
            }
            else if (ch == 'H')
            {
                // An empty array adds no product constraint, so only the 1 to 3000 range check
                // applies.
                numberArray = new Int32[] { };
                legacylic = DecodeBase64("e0MzNTQyNzBGLTJBQzktNDlENi05N0U1LTc4QTE4NDU2MTczM30=");
            }
            else if (ch == 'F')
            {
                // 65542 is 0x10006, which IsAllowedProductNum reads as the inclusive range 1 to 6.
                // 0xa6 (166) needs an exact match, and a number must satisfy every entry.
                numberArray = new Int32[] { 65542, 0xa6, 0xd6 };
                legacylic = DecodeBase64("e0E4NTIwRUM1LUM0NjMtNDQzQS04RUZBLUEzRkQxM0QyNEI5MX0=");
            }

            return IsLicense(tmp, legacylic, numberArray);
        }

        /// <summary>
        /// Characters 15 to 19 form the numeric field, the first 21 characters are the signed part,
        /// and the last 33 are the expected digest text.
        /// </summary>
        private static bool IsLicense(String license, String decryptString, int[] productIDs)
        {
            if (!IsLicenseNumberic(license.Substring(15, 5), productIDs))
                return false;

            if (decryptString.Length <= 0)
                return false;

            String s1 = license.Substring(0, 21);
            String s2 = license.Substring(21);

            // GetHexString emits two characters per byte plus one hyphen after the eighth byte. A
            // match with the 33-character tail is therefore only possible when the digest is 16
            // bytes: 32 digits plus the hyphen.
            String k1 = GetHexString(ComputeDigest(EncodingByteArray(s1, decryptString)));
            // U, V and T in the tail are read as the digit 0 before the case-insensitive
            // comparison.
            s2 = DecodeLicenseKey(s2.ToCharArray());

            if (String.Compare(s2, k1, true) != 0)
            {
                return false;
            }

            return true;
        }

        private static byte[] ComputeDigest(byte[] source)
        {
            return HashUtil.ComputeHash(source);
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits and inserts a hyphen after the eighth byte.
        /// For example, bytes 0A 1B with eight more after the first eight would give "0A1B...-...".
        /// Digests shorter than eight bytes get no hyphen.
        /// </summary>
        private static String GetHexString(byte[] b)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < b.Length; i++)
            {
                Byte num = b[i];
                sb.Append(num.ToString("X2"));

                if (i == 7)
                {
                    sb.Append("-");
                }
            }

            return sb.ToString();
        }

        private static String DecodeLicenseKey(char[] s1)
        {
            // Modifies the passed array in place and returns a new string built from it.
            for (int i = 0; i < s1.Length; i++)
            {
                char ch = s1[i];

                if (ch == 'U')
                {
                    s1[i] = '0';
                }
                else if (ch == 'V')
                {
                    s1[i] = '0';
                }
                else if (ch == 'T')
                {
                    s1[i] = '0';
                }
            }

            return new String(s1);
        }

        /// <summary>
        /// Alternates characters, first s1[0], then s2[0], then s1[1], and so on. For example,
        /// "abc" and "XY" give "aXbYc". Once s2 runs out only s1 characters follow, and s2
        /// characters beyond the length of s1 are dropped.
        /// </summary>
        private static Byte[] EncodingByteArray(String s1, String s2)
        {
            StringBuilder buff = new StringBuilder();
            int i = 0;
            int j = 0;

            for (i = 0; i < s1.Length; i++)
            {
                buff.Append(s1[i]);

                if (j < s2.Length)
                {
                    buff.Append(s2[j]);
                }

                j++;
            }

            return Encoding.UTF8.GetBytes(buff.ToString());
        }

        private static bool IsLicenseNumberic(String number, int[] productIDs)
        {
            // Requires every character to be an ASCII digit, so Int32.Parse cannot throw on the
            // five-character field.
            for (int i = 0; i < number.Length; i++)
            {
                if (number[i] < '0' || number[i] > '9')
                    return false;
            }

            int intNum = Int32.Parse(number);

            // Values 0 and above 3000 are rejected; for example "00000" fails and "00006" passes
            // this step.
            if (intNum <= 0 || intNum > 3000)
            {
                return false;
            }

            // Every entry must accept the number, so an empty array accepts any value in range.
            for (int i = 0; i < productIDs.Length; i++)
            {
                if (!IsAllowedProductNum(intNum, productIDs[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Values up to 65535 must equal compare exactly. Larger values pack an inclusive range,
        /// with the lower bound in the high 16 bits and the upper bound in the low 16 bits. For
        /// example, 66113 is 0x10241, which gives h=1 and l=577, so 1 to 577 passes.
        /// </summary>
        private static bool IsAllowedProductNum(int compare, int productNum)
        {
            if (productNum <= 65535)
            {
                if (compare == productNum)
                {
                    return true;
                }

                return false;
            }

            int l = productNum & 65535;
            int h = (productNum >> 16) & 65535;

            if (compare >= h && compare <= l)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the lowercase SHA-1 hex of each accepted table license to a month offset from 0 to
        /// 119. IsPerLine turns that offset into the key's validity window.
        /// </summary>
        private static Dictionary<String, int> licenseDict = new Dictionary<String, int>
        {
        {"2ee097f79a4b526385708cee4626b84cdc922306",0},
        {"b53ba2c8346ff55988e1d9da112dd912c0daf193",1},
        {"9d4922d9b4375d7e11e1d0ed767e06cd2026c3d4",2},
        {"f29104cecefac692aba4b246ec824cf9fc08b455",3},
        {"bc78c869164450b244d621dc909f477b64d06568",4},
        {"e4a076506fb1b703318d67bfb5829209dd703e82",5},
        {"c4ae144268cc2b05e59bd1fb234b8a5e3f2ccd76",6},
        {"64edc15ceca90f1372e347c043435eb35c530995",7},
        {"0a7f2e3ed5b6a980508eac394cb63aeac03c110b",8},
        {"ae349eed607dfebef77707f4651e9f0a7b6ca066",9},
        {"13429a97490a96d0c87f52af3915cad8ae6596bd",10},
        {"43096e66637d1e98defd88312f45aef568213443",11},
        {"502a5c3eb3b0e6383dd1ede09581a1f4cae0a72f",12},
        {"c753af9c34eda7ff3060d2e929805ccad0b64c3c",13},
        {"acd74c6edfbda8adeff6e81d5c0d111320489e43",14},
        {"2f4758dc267731a67a0ef1e4332ef90f46eaa14c",15},
        {"b8c145bb376e9653736dcf6126ec41d3b36f9973",16},
        {"e89e3ec38cfa408da7d303b6a3364ecf98fa1ccf",17},
        {"0b448fe436e0d24f84382d518db83c7db607323e",18},
        {"2f18701e72040e46832f9ea4a8c39066a167e871",19},
        {"51eb80fc5d2d4c87247ccf8e07779188d7ec8065",20},
        {"b63bb0ba7947dc00effe88f45930224f29ebcddd",21},
        {"bab023a570252fca7a6d8c824d7bb114aff20000",22},
        {"f82aca1bc7c1cc58bcb5e492f4510aab3082e51b",23},
        {"e6e47997e4b4938e8f48b37b11faaf5c97dc5e4e",24},
        {"f8e34d12fa0321194c606ff05aef5782fd0948d7",25},
        {"d52fbca10741d97b905710e9f2e3a924b5c8847d",26},
        {"4052e1c626fb7455fcc01ce311392fab4e9f356a",27},
        {"7d3f0176c17c2f4710e1fb32da0ed92421d2dd93",28},
        {"1b5901dc43e3048fbeb687cf90b2f48965a04a6e",29},
        {"37fbe12505abecbe506b242fefac9258ea53f738",30},
        {"ff113c4437f688e190df04a772753bc51f2daeba",31},
        {"8948ec73868094b59178ae35aa2fb3fe6f09f8a4",32},
        {"d6e479291e6fdc39abf9877a3f4f5268d6bf13b1",33},
        {"7cfc6feda540e441db57ebcdf1822e16859ee1a2",34},
        {"efc78b7a63266446ada5b80a2c6cc1446ae6f68e",35},
        {"83c79482954363b6f4f8369a35239a1a759ff7ab",36},
        {"cd2cfd49eb0b7ba9be1384284e6d9ee023a15106",37},
        {"a0b21914a074e156c3754f065033dab5c4db69d4",38},
        {"438cebc82cd9306432c3b7f8fe58436b35e60c86",39},
        {"29e89081b77b2eb20dfe0da243f7731a57535f6e",40},
        {"9b99acd0f0ec1c0fb74e01d4445b1dea5026013e",41},
        {"28a16adb4ff7db65cbe0c4861ad5122256a14588",42},
        {"4c8421a03003c3c186cd3e667f93c255ab633e11",43},
        {"aef7c1dac573068d1070dfe4d981cd1d7794ce32",44},
        {"eb3877133173b939c803eee87226bcb73918a9e8",45},
        {"016079226b7227da621c0770ab777267e48603bc",46},
        {"bf6dc83e52762be7251ea1632fface6652aa2bb1",47},
        {"6ed84a79a6e47eb98db20a4f3df9c2a7724b6470",48},
        {"cc39e6ec553cd6e9d1c5b00771ecfa0a112566dc",49},
        {"707fa8d5324ad99220dcf146a5dd1ecdf5e0a792",50},
        {"0ae0e63ee95cda213cd6d06a4b239de8df95b3e3",51},
        {"f63be9bd99ba096e3078dc617ad18c07c3963acc",52},
        {"d5080139faf531b135efe4163532f38a1919f207",53},
        {"c1fdabc35694dab5d34657c4eb88be45e06052ee",54},
        {"325b29c4f949c9eaad784183179a01e51966d0b0",55},
        {"7b5506dd416967819b53aabefd3c5e69dc024434",56},
        {"bdfaa3d68bffea602385a949813c3f73785c6d54",57},
        {"e424f61d650ae28f2551aa139cdcd47faa096801",58},
        {"38265b995576e61babd32b3af166edd4d80992fa",59},
        {"ec976a86641b3a8a5daddb2c127a0a84ecb2f562",60},
        {"793e57778ddd86596d4be320af969245b92c8f1d",61},
        {"704ea8e057a81dcc9a967271653c7f7e03f59f13",62},
        {"0f42d419264e21f5508f71dd83f61e47c3558967",63},
        {"d57c404883ee98819cd70b3082ce57b6f39ee90f",64},
        {"f69880f5ace61b59436b8249de8ea661b029c7dc",65},
        {"38d647eca84ef67e94cad5ed511f42163b2abb21",66},
        {"b66642a599bbde7c4d1cd51d42a3fba92c12f724",67},
        {"44b1fff88cfa66bdd441c728abde930da66e7bd0",68},
        {"37bfd0c8e380be75dc42b9122e1a835e184f5f62",69},
        {"1e79be68c1749756da35a74cd9ea1b40b484b97e",70},
        {"ef813bd044d68970791e7abdf88939aecaf4018f",71},
        {"d4d037eb16e2b8e26b80f5c7219ff20061513cb2",72},
        {"a1f00c7b96fb5e5c6fb4969400764d53749e6d66",73},
        {"f978ee0ae5fc8ed9b63102d2c4b2eb238a11edeb",74},
        {"24b987f496f573d38f9b040fa9e627f4205246e8",75},
        {"eae4c319f0274afad09982607f770e991afbf668",76},
        {"6590aac501abe4ad2eeaeea20701203c765ec7be",77},
        {"87ce527f2efdcf7fd76a1aa3e4a2fb15a61d9130",78},
        {"8041820ad10d3d92cd426a0205a8f72d1af72048",79},
        {"114cb0abf7809de95b69863467d67cfaa3cb1e12",80},
        {"89d8fe89eebf6f388ecf7bcf1622accf71966906",81},
        {"3cfddcd4e04106d3410c51ab56715ea1da66af5b",82},
        {"06e85b0f812d3eef37aff7fb617a9754c9111515",83},
        {"a9fb4079c7fa971d53112f45c9f4c3afa2fa95ae",84},
        {"ef66d95abb08b42e3928719bfc1492222f27aef4",85},
        {"328c75cd01ee97f525960ac7214efb92907f3a4d",86},
        {"e7d3d1a2c6d46a323dc871f58f4c54f945a7fbfe",87},
        {"aa3bfdb4bf99744c89fe49aa5df9f867a39eaa9f",88},
        {"8cd7499886ecccfaf5c074db40820b167a0f0630",89},
        {"52143480e70088d94b89eefd2f0cca40fa42da3e",90},
        {"54f207ab340ef1c3bc166170999fe417a0a9455f",91},
        {"875edca21d3bc5a84676808455d04f660e2f5ea1",92},
        {"8b4508ba32e436d46126ed527b8ff3be6c9a33ec",93},
        {"676ba827d3998368b46f50d526c0acbc7cf7a64a",94},
        {"1cddf8d81e070a981d9ff1763f03492eef35e73a",95},
        {"869a9ed2cb9a83f3c3c507055b19a64ae2ad542f",96},
        {"9474aee232d4ffd66098a8ddb4262b6a39e2bcc7",97},
        {"7f30d5ffd8685e877ab1c8542efe81cba5f6c7e1",98},
        {"d3147ab27ee5ba413a966f0f51af590e4f5df3d9",99},
        {"b6f176e7b9306184d2b913f09fdfaf634f1e3acf",100},
        {"793d7479d22e223eb87566ff0b54814c2cfcefd7",101},
        {"d1d4c336da7e42db250fb88f6ec4a66d8d0350ab",102},
        {"287ed23b3b5592a0701c5395f1ef88aa4609c6f0",103},
        {"ac1a9f0aa545a3e14769eaeedcc197d035e00d67",104},
        {"a6fda67864bea74d72d941a132c83dd35c4fe08e",105},
        {"0538a1d135b976930eb93e8255b22bad8f3e5447",106},
        {"ee502647ffa748f47ffb4172b885506992927019",107},
        {"729d6b9cec57a21c8c1b286c955e7ae1813819f4",108},
        {"4975c09ea142eaa99e259974891e00c7dfe19d98",109},
        {"4c3580104b7e3bbad096eb3dbaaacc91b66472f0",110},
        {"6d778183ca96990b6e0fe83524292c89f13dda8a",111},
        {"0fb388b44dbcdc6576691cfd213f968c62b6adda",112},
        {"03699b28ebc5bae507d917f4c0f3f733c67c2ecd",113},
        {"de02ed3b0c6a173433ddebed4f9d2bb3c82f7d3d",114},
        {"96c324f1c45c643d97bba0dc4e1e27fede6dbb1c",115},
        {"19c73cc74a4a0ba387041e6a8bbcf8a622177bc3",116},
        {"9db1d3ebb3423b25d47266aa7c41699b3c02775f",117},
        {"e9ede26a6e83f9a2f938dbeda17d3367c03cb31d",118},
        {"ca4eda6496019ad2fc51e9a407031a1092cdb752",119}
        };
   }
