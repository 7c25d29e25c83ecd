/*
 * Decides whether a license code may run the program and throws an exception when it may not.
 * ValidateLicense first looks the code's hash up in the subscriptionCodes table, where a hit is
 * valid only inside a date window derived from the stored month index. Otherwise the code must
 * equal a single decoded evaluation code, and then the age of the running assembly's file, or the
 * time of year when no path is known, decides whether the trial is still open. IsValidLicenseCode
 * is a separate static check of 54-character keys: a version field and a checksum are both
 * verified against a product id chosen by the fourth character.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.Reflection;
using System.IO;

class LicenseManager
{
    /// <summary>
    /// Produces the lookup key for subscriptionCodes from the SHA1 digest of the code's UTF-8
    /// bytes, passed through zpjohfjr.zdrbrrhz; the result must match the table's key strings
    /// exactly, since Dictionary compares them by ordinal.
    /// </summary>
    private string GetCodeHash(string code)
    {
        byte[] second = Encoding.UTF8.GetBytes(code);
        byte[] result = SHA1.Create().ComputeHash(second, 0, second.Length);
        return zpjohfjr.zdrbrrhz(result, 0, result.Length, true);
    }

    /// <summary>
    /// Returns false for an unknown code, so the caller can try the evaluation path, but throws for
    /// a known code outside its window rather than falling through.
    /// </summary>
    private bool CheckSubscriptionCode(string code)
    {
        string key = GetCodeHash(code);
        if (!subscriptionCodes.ContainsKey(key))
        {
            return false;
        }

        DateTime baseDate = new DateTime(2025, 3, 1);
        int index = subscriptionCodes[key];
        // The window spans three calendar months around baseDate plus index months. Index 0 runs
        // from the 15th of the month before baseDate to 23:59:59 on the 21st of the month after
        // it, and each higher index shifts both ends by one month.
        DateTime startMonth = baseDate.AddMonths(index - 1);
        DateTime endMonth = baseDate.AddMonths(index + 1);
        DateTime validFrom = new DateTime(startMonth.Year, startMonth.Month, 15);
        DateTime validTo = new DateTime(endMonth.Year, endMonth.Month, 21, 23, 59, 59);

        // Both bounds are compared with UTC now.
        if (DateTime.UtcNow < validFrom || DateTime.UtcNow > validTo)
        {
            throw new Exception(DecodeString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
        }
        return true;
    }

    public void ValidateLicense(string code)
    {
        // A current subscription code returns at once, so no file or season check runs for it.
        if (CheckSubscriptionCode(code))
            return;

        // The comparison ignores case, so any casing of the decoded evaluation code is accepted.
        if (String.Compare(code, DecodeString("VHJ5SXQ="), true) != 0)
        {
            throw new Exception(DecodeString("SW52YWxpZCBsaWNlbnNlIGNvZGUhIEZvciBldmFsdWF0aW9uIHVzYWdlLCBwbGVhc2UgdXNlICJUcnlJdCIgYXMgdGhlIGxpY2Vuc2UgY29kZSE="));
        }
        string b = "";
        // Any failure to read the assembly path is swallowed and leaves b empty, which sends
        // CheckTrialFileDate to the season rule instead of the file-age rule.
        try
        {
            b = _getAssemblyFile();
        }
        catch
        {
        }
        CheckTrialFileDate(b);
    }

    /// <summary>
    /// Uses local time and DateTime values at midnight, so any moment after midnight on a bound day
    /// is already past that bound. The result is true after the December cutoff or strictly between
    /// the March and September bounds of the current year.
    /// </summary>
    private bool IsTrialSeasonClosed()
    {
        DateTime a = DateTime.Now;
        int y = a.Year;
        if (a > new DateTime(y, 12, 20) || (a > new DateTime(y, 3, 1) && a < new DateTime(y, 9, 1)))
            return true;
        return false;        
    }

    /// <summary>
    /// An empty path means the file age cannot be measured, so the season calendar is used instead.
    /// </summary>
    private void CheckTrialFileDate(string fileName)
    {
        if (fileName.Length == 0)
        {
            if (IsTrialSeasonClosed())
            {
                throw new Exception(DecodeString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
            }
            return;
        }
        
        DateTime thisday = DateTime.Now;

        FileInfo fi = new FileInfo(fileName);
        DateTime file = fi.LastWriteTime;
        // A last-write time more than three days ahead of now is rejected; the three-day allowance
        // leaves room for clock and time-zone differences.
        if (file > thisday.AddDays(3))
        {
            throw new Exception(DecodeString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
        }

        TimeSpan span = thisday.Subtract(file);
        // The age is truncated to whole days, so 31.9 days counts as 31 and passes, while 32.0
        // days throws.
        if ((int)span.TotalDays > 31)
        {
            throw new Exception(DecodeString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
        }
    }

    /// <summary>
    /// Runs the same empty-path and future-date steps as CheckTrialFileDate, but allows up to 240
    /// whole days and then blocks certain hours as the file grows older.
    /// </summary>
    private void CheckTrialCode(string fileName)
    {
        if (fileName.Length == 0)
        {
            if (IsTrialSeasonClosed())
            {
                throw new Exception(DecodeString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
            }
            return;
        }

        DateTime thisday = DateTime.Now;

        FileInfo fi = new FileInfo(fileName);
        DateTime file = fi.LastWriteTime;
        if (file > thisday.AddDays(3))
        {
            throw new Exception(DecodeString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
        }

        TimeSpan span = thisday.Subtract(file);
        int days = (int)span.TotalDays;

        if (days > 240)
        {
            throw new Exception(DecodeString("SW52YWxpZCB0cmlhbCBjb2RlLCBwbGVhc2UgZ2V0IHRoZSB0cmlhbCBjb2RlIGZyb20gaHR0cHM6Ly93d3cuZW1haWxhcmNoaXRlY3QubmV0L2Vhc2VuZG1haWwvdHJpYWxjb2Rl"));
        }

        int h = thisday.Hour;

        // Past 120 days the hours 10 and 11 are both blocked, and past 60 days only hour 11 is. At
        // 90 days, 10:30 passes and 11:30 throws; at 150 days both throw, with the first message.
        if (days > 120)
        {
            if (h == 10 || h == 11)
            {
                throw new Exception(DecodeString("VHJpYWwgdmVyc2lvbiBkb2Vzbid0IHdvcmsgZnJvbSAxMDowMCAtIDExOjU5IEFNIQ=="));
            }
        }

        if (days > 60 && h == 11)
        {
            throw new Exception(DecodeString("VHJpYWwgdmVyc2lvbiBkb2Vzbid0IHdvcmsgZnJvbSAxMTowMCAtIDExOjU5IEFNIQ=="));
        }
    }

    /// <summary>
    /// Trimming happens before the length test, so surrounding whitespace is allowed but the
    /// trimmed key must be exactly 54 characters; null returns false instead of throwing.
    /// </summary>
    public static bool IsValidLicenseCode(string code)
    {
        if (code == null || code.Trim().Length != 54)
        {
            return false;
        }

        string key = code.Trim();

        int[] excludedVersions = new int[] { };
        string productId = "";
        // The fourth character selects the product id and the exclusion list. Any other character
        // leaves productId empty, and VerifyCode then returns false.
        char platform = key[3];

        switch (platform)
        {
            case 'E':
                // Entries above 0xFFFF pack a version range, as decoded by MatchesVersion; smaller
                // entries exclude one exact version.
                excludedVersions = new int[] { 66113, 37946276, 61212608, 130156484, 130484175 };
                productId = DecodeString("ezREM0ZGQTk1LTIwNkQtNDcwNi05NzU5LUQyNjlERkJGNENDNn0=");
                break;
            case 'F':
                excludedVersions = new int[] { 65542, 0x00a6, 0x00d6 };
                productId = DecodeString("e0E4NTIwRUM1LUM0NjMtNDQzQS04RUZBLUEzRkQxM0QyNEI5MX0=");
                break;
            case 'H':
                // Keys for this product have no excluded versions, so only the 1 to 3000 range
                // check applies.
                excludedVersions = new int[] { };
                productId = DecodeString("e0MzNTQyNzBGLTJBQzktNDlENi05N0U1LTc4QTE4NDU2MTczM30=");
                break;
        }

        return VerifyCode(key, productId, excludedVersions);
    }

    private string _getAssemblyFile()
    {
        // Assembly.Location can be an empty string, for example for an assembly loaded from bytes,
        // which ValidateLicense then treats like a failed lookup.
        Assembly assembly = Assembly.GetAssembly(this.GetType());
        return assembly.Location;
    }
    
    /// <summary>
    /// Inverts Base64 into UTF-8 text; malformed input makes Convert.FromBase64String throw
    /// FormatException.
    /// </summary>
    private static string DecodeString(string encoded)
    {
        byte[] bytes = Convert.FromBase64String(encoded);
        return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// The first 21 characters, which include the version field, are the signed data and the last
    /// 33 are the checksum. A 16-byte hash formats to 16 hex digits, a dash and 16 more, which is
    /// 33 characters.
    /// </summary>
    private static bool VerifyCode(string code, string productId, int[] excludedVersions)
    {
        // 15 ~ 19, Version Number: 5 bytes
        if(!IsValidVersion(code.Substring(15, 5), excludedVersions))
            return false;

        // Reached with an empty productId only when the platform character matched no case.
        if (productId.Length == 0)
            return false;
        
        string data = code.Substring(0, 21);
        string checksum = code.Substring(21);
        
        // The expected checksum is rebuilt from the data mixed with the product id, so a key made
        // for one product fails under another.
        string newhash = FormatHash(ComputeHash(InterleaveKey(data, productId)));
        checksum = NormalizeChecksum(checksum.ToCharArray());
        return (String.Compare(checksum, newhash, true) == 0);
    }

    private static byte[] ComputeHash(byte[] data)
    {
        return zpjohfjm.zvmtfruz(data);
    }

    /// <summary>
    /// Writes each byte as two uppercase hex digits and inserts a dash after the eighth byte, so
    /// bytes 0x0A,0xFF give "0AFF".
    /// </summary>
    private static string FormatHash(byte[] hash)
    {
        StringBuilder result = new StringBuilder();

        for (int i = 0; i < hash.Length; i++)
        {
            result.Append(hash[i].ToString("X2"));

            if (i == 7)
            {
                result.Append('-');
            }
        }

        return result.ToString();
    }
    
    /// <summary>
    /// Changes the uppercase letters T, U and V to the digit 0 before comparison, so a key may show
    /// any of them where the computed hash has 0. Lowercase t, u and v stay unchanged. The array is
    /// modified in place.
    /// </summary>
    private static string NormalizeChecksum(char[] chars)
    {
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            switch (c)
            {
                case 'T':
                case 'U':
                case 'V':
                    chars[i] = '0';
                    break;
            }       
        }

        return new string(chars);
    }

    /// <summary>
    /// Alternates one data character with one product id character until the product id runs out,
    /// then appends the rest of the data alone. For example, data "AB" with product id "xyz" gives
    /// "AxBy".
    /// </summary>
    private static byte[] InterleaveKey(string data, string productId)
    {
        StringBuilder buf = new StringBuilder();
        int i;
        int j = 0;
        for (i = 0; i < data.Length; i++)
        {
            buf.Append(data[i]);
            if (j < productId.Length)
            {
                buf.Append(productId[j]);
                j++;
            }
        }

        return Encoding.UTF8.GetBytes(buf.ToString());
    }

    /// <summary>
    /// Accepts only ASCII digits, which keeps int.Parse from seeing signs or spaces. Leading zeros
    /// are allowed, so "00123" parses to 123, while "00000" and anything above 3000 are rejected.
    /// </summary>
    private static bool IsValidVersion(string version, int[] excludedVersions)
    {
        for (int i = 0; i < version.Length; i++)
        {
            if (version[i] < '0' || version[i] > '9')
                return false;
        }

        int n = int.Parse(version);
        if (n <= 0 || n > 3000)
        {
            return false;
        }

        for (int i = 0; i < excludedVersions.Length; i++)
        {
            if (MatchesVersion(n, excludedVersions[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Patterns up to 0xFFFF match one exact version. A larger pattern holds the low bound in its
    /// upper 16 bits and the high bound in its lower 16 bits, and both bounds count as matches.
    /// </summary>
    private static bool MatchesVersion(int version, int pattern)
    {
        if (pattern <= 0xffff) return (version == pattern);

        // for special range like 200 ~ 205
        int high = pattern & 0xffff;
        // For the range 200 to 205 the pattern is (200 << 16) | 205 = 13107405, so versions 200
        // through 205 match and 206 does not.
        int low = (pattern >> 16) & 0xffff;
        if (version >= low && version <= high)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Maps subscription code hashes to month offsets from 0 to 119 that CheckSubscriptionCode adds
    /// to its base date; the table is static and shared by every instance.
    /// </summary>
    private static Dictionary<string, int> subscriptionCodes = new Dictionary<string, int>() {
{"2ee097f79a4b526385708cee4626b84cdc922306",0},{"b53ba2c8346ff55988e1d9da112dd912c0daf193",1},{"9d4922d9b4375d7e11e1d0ed767e06cd2026c3d4",2},{"f29104cecefac692aba4b246ec824cf9fc08b455",3},
{"bc78c869164450b244d621dc909f477b64d06568",4},{"e4a076506fb1b703318d67bfb5829209dd703e82",5},{"c4ae144268cc2b05e59bd1fb234b8a5e3f2ccd76",6},{"64edc15ceca90f1372e347c043435eb35c530995",7},
{"0a7f2e3ed5b6a980508eac394cb63aeac03c110b",8},{"ae349eed607dfebef77707f4651e9f0a7b6ca066",9},{"13429a97490a96d0c87f52af3915cad8ae6596bd",10},{"43096e66637d1e98defd88312f45aef568213443",11},
{"502a5c3eb3b0e6383dd1ede09581a1f4cae0a72f",12},{"c753af9c34eda7ff3060d2e929805ccad0b64c3c",13},{"acd74c6edfbda8adeff6e81d5c0d111320489e43",14},{"2f4758dc267731a67a0ef1e4332ef90f46eaa14c",15},
{"b8c145bb376e9653736dcf6126ec41d3b36f9973",16},{"e89e3ec38cfa408da7d303b6a3364ecf98fa1ccf",17},{"0b448fe436e0d24f84382d518db83c7db607323e",18},{"2f18701e72040e46832f9ea4a8c39066a167e871",19},
{"51eb80fc5d2d4c87247ccf8e07779188d7ec8065",20},{"b63bb0ba7947dc00effe88f45930224f29ebcddd",21},{"bab023a570252fca7a6d8c824d7bb114aff20000",22},{"f82aca1bc7c1cc58bcb5e492f4510aab3082e51b",23},
{"e6e47997e4b4938e8f48b37b11faaf5c97dc5e4e",24},{"f8e34d12fa0321194c606ff05aef5782fd0948d7",25},{"d52fbca10741d97b905710e9f2e3a924b5c8847d",26},{"4052e1c626fb7455fcc01ce311392fab4e9f356a",27},
{"7d3f0176c17c2f4710e1fb32da0ed92421d2dd93",28},{"1b5901dc43e3048fbeb687cf90b2f48965a04a6e",29},{"37fbe12505abecbe506b242fefac9258ea53f738",30},{"ff113c4437f688e190df04a772753bc51f2daeba",31},
{"8948ec73868094b59178ae35aa2fb3fe6f09f8a4",32},{"d6e479291e6fdc39abf9877a3f4f5268d6bf13b1",33},{"7cfc6feda540e441db57ebcdf1822e16859ee1a2",34},{"efc78b7a63266446ada5b80a2c6cc1446ae6f68e",35},
{"83c79482954363b6f4f8369a35239a1a759ff7ab",36},{"cd2cfd49eb0b7ba9be1384284e6d9ee023a15106",37},{"a0b21914a074e156c3754f065033dab5c4db69d4",38},{"438cebc82cd9306432c3b7f8fe58436b35e60c86",39},
{"29e89081b77b2eb20dfe0da243f7731a57535f6e",40},{"9b99acd0f0ec1c0fb74e01d4445b1dea5026013e",41},{"28a16adb4ff7db65cbe0c4861ad5122256a14588",42},{"4c8421a03003c3c186cd3e667f93c255ab633e11",43},
{"aef7c1dac573068d1070dfe4d981cd1d7794ce32",44},{"eb3877133173b939c803eee87226bcb73918a9e8",45},{"016079226b7227da621c0770ab777267e48603bc",46},{"bf6dc83e52762be7251ea1632fface6652aa2bb1",47},
{"6ed84a79a6e47eb98db20a4f3df9c2a7724b6470",48},{"cc39e6ec553cd6e9d1c5b00771ecfa0a112566dc",49},{"707fa8d5324ad99220dcf146a5dd1ecdf5e0a792",50},{"0ae0e63ee95cda213cd6d06a4b239de8df95b3e3",51},
{"f63be9bd99ba096e3078dc617ad18c07c3963acc",52},{"d5080139faf531b135efe4163532f38a1919f207",53},{"c1fdabc35694dab5d34657c4eb88be45e06052ee",54},{"325b29c4f949c9eaad784183179a01e51966d0b0",55},
{"7b5506dd416967819b53aabefd3c5e69dc024434",56},{"bdfaa3d68bffea602385a949813c3f73785c6d54",57},{"e424f61d650ae28f2551aa139cdcd47faa096801",58},{"38265b995576e61babd32b3af166edd4d80992fa",59},
{"ec976a86641b3a8a5daddb2c127a0a84ecb2f562",60},{"793e57778ddd86596d4be320af969245b92c8f1d",61},{"704ea8e057a81dcc9a967271653c7f7e03f59f13",62},{"0f42d419264e21f5508f71dd83f61e47c3558967",63},
{"d57c404883ee98819cd70b3082ce57b6f39ee90f",64},{"f69880f5ace61b59436b8249de8ea661b029c7dc",65},{"38d647eca84ef67e94cad5ed511f42163b2abb21",66},{"b66642a599bbde7c4d1cd51d42a3fba92c12f724",67},
{"44b1fff88cfa66bdd441c728abde930da66e7bd0",68},{"37bfd0c8e380be75dc42b9122e1a835e184f5f62",69},{"1e79be68c1749756da35a74cd9ea1b40b484b97e",70},{"ef813bd044d68970791e7abdf88939aecaf4018f",71},
{"d4d037eb16e2b8e26b80f5c7219ff20061513cb2",72},{"a1f00c7b96fb5e5c6fb4969400764d53749e6d66",73},{"f978ee0ae5fc8ed9b63102d2c4b2eb238a11edeb",74},{"24b987f496f573d38f9b040fa9e627f4205246e8",75},
{"eae4c319f0274afad09982607f770e991afbf668",76},{"6590aac501abe4ad2eeaeea20701203c765ec7be",77},{"87ce527f2efdcf7fd76a1aa3e4a2fb15a61d9130",78},{"8041820ad10d3d92cd426a0205a8f72d1af72048",79},
{"114cb0abf7809de95b69863467d67cfaa3cb1e12",80},{"89d8fe89eebf6f388ecf7bcf1622accf71966906",81},{"3cfddcd4e04106d3410c51ab56715ea1da66af5b",82},{"06e85b0f812d3eef37aff7fb617a9754c9111515",83},
{"a9fb4079c7fa971d53112f45c9f4c3afa2fa95ae",84},{"ef66d95abb08b42e3928719bfc1492222f27aef4",85},{"328c75cd01ee97f525960ac7214efb92907f3a4d",86},{"e7d3d1a2c6d46a323dc871f58f4c54f945a7fbfe",87},
{"aa3bfdb4bf99744c89fe49aa5df9f867a39eaa9f",88},{"8cd7499886ecccfaf5c074db40820b167a0f0630",89},{"52143480e70088d94b89eefd2f0cca40fa42da3e",90},{"54f207ab340ef1c3bc166170999fe417a0a9455f",91},
{"875edca21d3bc5a84676808455d04f660e2f5ea1",92},{"8b4508ba32e436d46126ed527b8ff3be6c9a33ec",93},{"676ba827d3998368b46f50d526c0acbc7cf7a64a",94},{"1cddf8d81e070a981d9ff1763f03492eef35e73a",95},
{"869a9ed2cb9a83f3c3c507055b19a64ae2ad542f",96},{"9474aee232d4ffd66098a8ddb4262b6a39e2bcc7",97},{"7f30d5ffd8685e877ab1c8542efe81cba5f6c7e1",98},{"d3147ab27ee5ba413a966f0f51af590e4f5df3d9",99},
{"b6f176e7b9306184d2b913f09fdfaf634f1e3acf",100},{"793d7479d22e223eb87566ff0b54814c2cfcefd7",101},{"d1d4c336da7e42db250fb88f6ec4a66d8d0350ab",102},{"287ed23b3b5592a0701c5395f1ef88aa4609c6f0",103},
{"ac1a9f0aa545a3e14769eaeedcc197d035e00d67",104},{"a6fda67864bea74d72d941a132c83dd35c4fe08e",105},{"0538a1d135b976930eb93e8255b22bad8f3e5447",106},{"ee502647ffa748f47ffb4172b885506992927019",107},
{"729d6b9cec57a21c8c1b286c955e7ae1813819f4",108},{"4975c09ea142eaa99e259974891e00c7dfe19d98",109},{"4c3580104b7e3bbad096eb3dbaaacc91b66472f0",110},{"6d778183ca96990b6e0fe83524292c89f13dda8a",111},
{"0fb388b44dbcdc6576691cfd213f968c62b6adda",112},{"03699b28ebc5bae507d917f4c0f3f733c67c2ecd",113},{"de02ed3b0c6a173433ddebed4f9d2bb3c82f7d3d",114},{"96c324f1c45c643d97bba0dc4e1e27fede6dbb1c",115},
{"19c73cc74a4a0ba387041e6a8bbcf8a622177bc3",116},{"9db1d3ebb3423b25d47266aa7c41699b3c02775f",117},{"e9ede26a6e83f9a2f938dbeda17d3367c03cb31d",118},{"ca4eda6496019ad2fc51e9a407031a1092cdb752",119}
};
}
