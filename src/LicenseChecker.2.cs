/*
 * Checks license input in two independent ways. Validate hashes a key and looks it up in a table
 * of month offsets, which sets an expiry window. Keys not in the table fall through to a check on
 * the age of the running assembly's file. IsValidLicenseCode is static and separate: it checks a
 * 54-character code by its type letter, a numeric id field and a checksum. Every string literal
 * comes from dbwwhdx.zwpxxbil, and most of them are then Base64-decoded into UTF-8 text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;

class LicenseChecker
{
    /// <summary>
    /// Maps the text form of a key hash to a month offset counted from the base date in
    /// IsRegisteredKey. The lookup only works if ComputeKeyHash yields exactly these strings, since
    /// the dictionary uses the default case-sensitive comparer.
    /// </summary>
    static Dictionary<string, int> keyMonthOffsets = new Dictionary<string, int>()
    {
        { dbwwhdx.zwpxxbil(30289) , 0 }, { dbwwhdx.zwpxxbil(30213) , 1 }, { dbwwhdx.zwpxxbil(30268) , 2 }, { dbwwhdx.zwpxxbil(30699) , 3 }, { dbwwhdx.zwpxxbil(30594) , 4 }, { dbwwhdx.zwpxxbil(30649) , 5 },{ dbwwhdx.zwpxxbil(30544) , 6 }, { dbwwhdx.zwpxxbil(30469) , 7 }, { dbwwhdx.zwpxxbil(30524) , 8 },  { dbwwhdx.zwpxxbil(29931) , 9 }, { dbwwhdx.zwpxxbil(29826) , 10 }, { dbwwhdx.zwpxxbil(29881) , 11 }, { dbwwhdx.zwpxxbil(29776) , 12 }, { dbwwhdx.zwpxxbil(29711) , 13 }, { dbwwhdx.zwpxxbil(29734) , 14 },
        { dbwwhdx.zwpxxbil(30184) , 15 }, { dbwwhdx.zwpxxbil(30087) , 16 }, { dbwwhdx.zwpxxbil(30142) , 17 }, { dbwwhdx.zwpxxbil(30037) , 18 }, { dbwwhdx.zwpxxbil(29964) , 19 }, { dbwwhdx.zwpxxbil(30011) , 20 },
        { dbwwhdx.zwpxxbil(31442) , 21 }, { dbwwhdx.zwpxxbil(31369) , 22 }, { dbwwhdx.zwpxxbil(31392) , 23 }, { dbwwhdx.zwpxxbil(31327) , 24 }, { dbwwhdx.zwpxxbil(31288) , 25 },  { dbwwhdx.zwpxxbil(31703) , 26 }, { dbwwhdx.zwpxxbil(31630) , 27 }, { dbwwhdx.zwpxxbil(31653) , 28 }, { dbwwhdx.zwpxxbil(31580) , 29 }, { dbwwhdx.zwpxxbil(31499) , 30 }, { dbwwhdx.zwpxxbil(31522) , 31 },
        { dbwwhdx.zwpxxbil(30937) , 32 }, { dbwwhdx.zwpxxbil(30960) , 33 }, { dbwwhdx.zwpxxbil(30895) , 34 }, { dbwwhdx.zwpxxbil(30790) , 35 }, { dbwwhdx.zwpxxbil(30845) , 36 }, { dbwwhdx.zwpxxbil(30772) , 37 },
        { dbwwhdx.zwpxxbil(31056) , 38 }, { dbwwhdx.zwpxxbil(31024) , 39 },
        { dbwwhdx.zwpxxbil(32326) , 40 }, { dbwwhdx.zwpxxbil(32287) , 41 }, { dbwwhdx.zwpxxbil(32310) , 42 },
        { dbwwhdx.zwpxxbil(32749) , 43 }, { dbwwhdx.zwpxxbil(32644) , 44 }, { dbwwhdx.zwpxxbil(32597) , 45 },
        { dbwwhdx.zwpxxbil(32091) , 46 }, { dbwwhdx.zwpxxbil(16672) , 47 }, { dbwwhdx.zwpxxbil(17986) , 48 }, { dbwwhdx.zwpxxbil(18376) , 49 }, { dbwwhdx.zwpxxbil(18430) , 50 }, { dbwwhdx.zwpxxbil(18366) , 51 }, { dbwwhdx.zwpxxbil(18261) , 52 }, { dbwwhdx.zwpxxbil(18188) , 53 }, { dbwwhdx.zwpxxbil(18238) , 54 },{ dbwwhdx.zwpxxbil(17632) , 55 }, { dbwwhdx.zwpxxbil(17554) , 56 }, { dbwwhdx.zwpxxbil(17481) , 57 }, { dbwwhdx.zwpxxbil(17504) , 58 }, { dbwwhdx.zwpxxbil(17439) , 59 }, { dbwwhdx.zwpxxbil(17462) , 60 }, { dbwwhdx.zwpxxbil(17901) , 61 }, { dbwwhdx.zwpxxbil(17796) , 62 }, { dbwwhdx.zwpxxbil(17843) , 63 }, { dbwwhdx.zwpxxbil(17788) , 64 },
        { dbwwhdx.zwpxxbil(17707) , 65 }, { dbwwhdx.zwpxxbil(19186) , 66 }, { dbwwhdx.zwpxxbil(19113) , 67 }, { dbwwhdx.zwpxxbil(19008) , 68 }, { dbwwhdx.zwpxxbil(18960) , 69 }, { dbwwhdx.zwpxxbil(19407) , 70 }, { dbwwhdx.zwpxxbil(19430) , 71 }, { dbwwhdx.zwpxxbil(19357) , 72 }, { dbwwhdx.zwpxxbil(19380) , 73 }, { dbwwhdx.zwpxxbil(19299) , 74 }, { dbwwhdx.zwpxxbil(19226) , 75 }, { dbwwhdx.zwpxxbil(19249) , 76 }, { dbwwhdx.zwpxxbil(19460) , 77 }, { dbwwhdx.zwpxxbil(19507) , 78 }, { dbwwhdx.zwpxxbil(19946) , 79 }, { dbwwhdx.zwpxxbil(19857) , 80 },
        { dbwwhdx.zwpxxbil(22523) , 81 }, { dbwwhdx.zwpxxbil(22435) , 82 }, { dbwwhdx.zwpxxbil(24363) , 83 }, { dbwwhdx.zwpxxbil(23683) , 84 }, { dbwwhdx.zwpxxbil(23975) , 85 },
        { dbwwhdx.zwpxxbil(9104) , 86 }, { dbwwhdx.zwpxxbil(9037) , 87 }, { dbwwhdx.zwpxxbil(8972) , 88 }, { dbwwhdx.zwpxxbil(8397) , 89 }, { dbwwhdx.zwpxxbil(9923) , 90 },{ dbwwhdx.zwpxxbil(9968) , 91 }, { dbwwhdx.zwpxxbil(9903) , 92 }, { dbwwhdx.zwpxxbil(9798) , 93 }, { dbwwhdx.zwpxxbil(9853) , 94 }, { dbwwhdx.zwpxxbil(9773) , 95 }, { dbwwhdx.zwpxxbil(10120) , 96 }, { dbwwhdx.zwpxxbil(10151) , 97 }, { dbwwhdx.zwpxxbil(9422) , 98 }, { dbwwhdx.zwpxxbil(9456) , 99 }, { dbwwhdx.zwpxxbil(10563) , 100 }, { dbwwhdx.zwpxxbil(10559) , 101 },
        { dbwwhdx.zwpxxbil(12698) , 102 }, { dbwwhdx.zwpxxbil(12613) , 103 }, { dbwwhdx.zwpxxbil(12668) , 104 }, { dbwwhdx.zwpxxbil(14030) , 105 }, { dbwwhdx.zwpxxbil(14053) , 106 }, { dbwwhdx.zwpxxbil(13980) , 107 }, { dbwwhdx.zwpxxbil(13899) , 108 }, { dbwwhdx.zwpxxbil(13922) , 109 }, { dbwwhdx.zwpxxbil(13849) , 110 }, { dbwwhdx.zwpxxbil(14276) , 111 }, { dbwwhdx.zwpxxbil(14321) , 112 }, { dbwwhdx.zwpxxbil(14248) , 113 }, { dbwwhdx.zwpxxbil(14167) , 114 }, { dbwwhdx.zwpxxbil(14081) , 115 }, { dbwwhdx.zwpxxbil(13485) , 116 }, { dbwwhdx.zwpxxbil(13418) , 117 }, { dbwwhdx.zwpxxbil(13735) , 118 }, { dbwwhdx.zwpxxbil(15096) , 119 }
    };

    /// <summary>
    /// Passes the key's UTF-8 bytes through zdbwwhbx.zeufpnyp, then turns the resulting bytes into
    /// a string with zdbwwhcw.zdeeofpq, covering the whole array.
    /// </summary>
    private string ComputeKeyHash(string key)
    {
        byte[] hash = zdbwwhbx.zeufpnyp(System.Text.Encoding.UTF8.GetBytes(key));
        return zdbwwhcw.zdeeofpq(hash, 0, hash.Length, true);
    }

    /// <summary>
    /// Returns false only for unknown hashes. A known key either returns true or throws once its
    /// window has closed, and that exception propagates out of Validate.
    /// </summary>
    private bool IsRegisteredKey(string key)
    {
        string hash = ComputeKeyHash(key);

        if (!keyMonthOffsets.ContainsKey(hash))
        {
            return false;
        }

        int monthOffset = keyMonthOffsets[hash];

        System.DateTime baseDate = new System.DateTime(2025,3, 1, 0, 0, 0);

        // For offset N, startMonth is N-1 months after the base month and endMonth is N+1 months
        // after it. The window runs from the 15th of the earlier month to 23:59:59 on the 21st of
        // the later one.
        System.DateTime startMonth = baseDate.AddMonths(monthOffset - 1);

        System.DateTime graceStart = new System.DateTime(startMonth.Year, startMonth.Month, 15, 0, 0, 0);

        System.DateTime endMonth = baseDate.AddMonths(monthOffset + 1);

        System.DateTime expiry = new System.DateTime(endMonth.Year, endMonth.Month, 21, 23, 59, 59);

        // This uses UTC, while the file-age checks use local time. Both branches before expiry
        // return true, so only the upper bound can reject a known key.
        if (System.DateTime.UtcNow < graceStart)
        {
            return true;
        }

        if (System.DateTime.UtcNow > expiry)
        {
            throw new Exception(DecodeBase64(dbwwhdx.zwpxxbil(27697)));
        }

        return true;
    }

    /// <summary>
    /// Returns silently when a key passes. Otherwise it throws, either here or from CheckFileAge.
    /// </summary>
    public void Validate(string key)
    {
        if (IsRegisteredKey(key))
        {
            return;
        }

        // Compares case-insensitively against one decoded string. That key is rejected at once
        // instead of falling back to the file-age check.
        if (string.Compare(key, DecodeBase64(dbwwhdx.zwpxxbil(28150)), true) == 0)
        {
            throw new Exception(DecodeBase64(dbwwhdx.zwpxxbil(28045)));
        }

        string path =  "";

        // Any failure while reading the assembly path leaves path empty, which sends CheckFileAge
        // into its season-based branch.
        try
        {

            path = GetAssemblyPath();

        }
        catch
        {

        }

        CheckFileAge(path);
    }
    
    /// <summary>
    /// Uses local time and strict comparisons. It is true after December 20 and strictly between
    /// March 1 and September 1, so both of those boundary days count as outside the season.
    /// </summary>
    private bool IsCheckSeason()
    {
        System.DateTime now = System.DateTime.Now;

        int year = now.Year;

        if (now > new System.DateTime(year, 12, 20))
        {
            return true;
        }

        return ((now > new System.DateTime(year, 3, 1)) && (now < new System.DateTime(year, 9, 1)));
    }

    /// <summary>
    /// With no path, it throws only during the check season. With a path, it rejects a last-write
    /// time more than three days in the future, and an age over 31 whole days.
    /// </summary>
    private void CheckFileAge(string path)
    {
        if (path.Length == 0)
        {
            if (IsCheckSeason())
            {
                throw new Exception(DecodeBase64(dbwwhdx.zwpxxbil(28028)));
            }
            return;
        }

        System.DateTime now = System.DateTime.Now;

        FileInfo file = new FileInfo(path);

        System.DateTime lastWrite = file.LastWriteTime;

        if (lastWrite > now.AddDays(3))
        {
            throw new Exception(DecodeBase64(dbwwhdx.zwpxxbil(28028)));
        }

        // The cast truncates, so an age of 31.9 days gives 31 and passes, while 32.0 days fails.
        if ((int)(now.Subtract(lastWrite).TotalDays) > 31)
        {
            throw new Exception(DecodeBase64(dbwwhdx.zwpxxbil(28028)));
        }
        
    }

    /// <summary>
    /// Has the same empty-path and future-timestamp handling as CheckFileAge. After that, it uses
    /// tiered age limits, some of which depend on the current local hour.
    /// </summary>
    private void CheckFileAgeByHour(string path)
    {
         
        if (path.Length == 0)
        {
            if (IsCheckSeason())
            {
                throw new Exception(DecodeBase64(dbwwhdx.zwpxxbil(27961)));
            }
            return;
        }

        System.DateTime now = System.DateTime.Now;

        FileInfo file = new FileInfo(path);

        System.DateTime lastWrite = file.LastWriteTime;

        if (lastWrite > now.AddDays(3))
        {
            throw new Exception(DecodeBase64(dbwwhdx.zwpxxbil(27961)));
        }

        System.TimeSpan age = now.Subtract(lastWrite);
         
        int days = (int)(age.TotalDays) ;

        int hour = now.Hour;

        // Tiers are tested from largest to smallest, so the first match chooses the message. For
        // example, 130 days at 11:00 throws from the 120-day tier, while 70 days at 10:00 passes.
        if (days > 240)
        {
            throw new Exception(DecodeBase64(dbwwhdx.zwpxxbil(29412)));
        }

        if (days > 120)
        {
            if (hour == 10 || hour == 11)
            {
                throw new Exception(DecodeBase64(dbwwhdx.zwpxxbil(28741)));
            }
        }

        if (days> 60)
        {
            if (hour == 11)
            {
                throw new Exception(DecodeBase64(dbwwhdx.zwpxxbil(28716)));
            }
        }
    }

    /// <summary>
    /// Rejects null input and input whose trimmed length is not 54. The character at index 3
    /// selects which id exclusions and which secret apply to the code.
    /// </summary>
    public static bool IsValidLicenseCode(string code)
    {
        if (code == null || code.Trim().Length != 54)
        {
            return false;
        }

        string trimmed = code.Trim();
        
        char kind = trimmed[3]; 
        
        int[] excludedIds;
        string secret;

        if (kind == 'E')
        {
            // Entries of 65535 or less exclude a single id. Larger entries pack a range, as
            // decoded by MatchesIdOrRange.
            excludedIds = new int[] { 66113 ,
                               37946276,
                               61212608,
                               130156484,
                               130484175 
                               };
            secret = DecodeBase64(dbwwhdx.zwpxxbil(29047));
        }
        else if (kind == 'F')
        {
            excludedIds = new int[] { 65542,
                               166,
                               214 };
            secret = DecodeBase64(dbwwhdx.zwpxxbil(28986));
        }
        else if (kind == 'H')
        {
             excludedIds = new int[] { };
             secret = DecodeBase64(dbwwhdx.zwpxxbil(30457));
        }
        else
        {
            // An unknown type letter gets an empty secret, which VerifyCode always rejects once
            // the id check has passed.
            excludedIds = new int[] { };
            secret = "" ;
        }

        return VerifyCode(trimmed, secret, excludedIds);
    }

    //Return local path
    private string GetAssemblyPath()
    {
        return Assembly.GetAssembly(GetType()).Location;
    }

    /// <summary>
    /// Throws FormatException if the text is not valid Base64.
    /// </summary>
    private static string DecodeBase64(string text)
    {
        byte[] bytes = System.Convert.FromBase64String(text);
        return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Splits the code into a 21-character body (indices 0–20) and a 33-character checksum. The id
    /// is read from indices 15–19, which lie inside the body and so are covered by the hash.
    /// </summary>
    private static bool VerifyCode(string code, string secret, int[] excludedIds)
    {
        if (!IsAllowedId(code.Substring(15, 5), excludedIds))
        {
            return false;
        }

        if (secret.Length == 0)
        {
            return false;
        }

        string body = code.Substring(0, 21);       
        string checksum = code.Substring(21);

        // The expected value is the hex text of the hash of the body interleaved with the secret.
        // ToHexString must produce exactly 33 characters for a match to be possible.
        string expected = ToHexString(ComputeHash(InterleaveKey(body, secret)));

        // Maps T, U and V to '0' in the supplied checksum only, so any of these letters in the
        // checksum is read as a zero digit.
        checksum = NormalizeDigits(checksum.ToCharArray());

        // The comparison ignores case, so hex letters match in either case.
        return (string.Compare(checksum, expected, true) == 0);

    }

    private static byte[] ComputeHash(byte[] data)
    {
        return zdbwwhcr.zvajnoxw(data);       
    }

    /// <summary>
    /// Formats each byte with the format string from dbwwhdx.zwpxxbil(30391). It inserts one
    /// separator string after the eighth byte (index 7), and inserts none if the array is shorter
    /// than eight bytes.
    /// </summary>
    private static string ToHexString(byte[] data)
    {
        StringBuilder builder = new StringBuilder();

        for (int index = 0; index < data.Length; index++)
        {
            byte value = data[index];

            builder.Append(value.ToString(dbwwhdx.zwpxxbil(30391)));

            if (index == 7)
            {
                builder.Append(dbwwhdx.zwpxxbil(30388));
            }
        }

        return builder.ToString();
    }

    private static string NormalizeDigits(char[] chars)
    {
        for(int index=0; index < chars.Length; index++)
        {
            char value = chars[index];
            if (value == 'T' || value == 'U' || value == 'V')
            {
                chars[index] = '0';
            }
        }

        return new string(chars);

    }

    /// <summary>
    /// Alternates characters from text and key until the key runs out, then appends the rest of
    /// text. Key characters beyond text's length are dropped. For example, "abc" with "XY" gives
    /// "aXbYc".
    /// </summary>
    private static byte[] InterleaveKey( string text, string key)
    {
        StringBuilder builder = new StringBuilder();

        int textIndex = 0;
        int keyIndex = 0;

        for (; textIndex < text.Length;)
        {
            builder.Append(text[textIndex]);

            textIndex ++;

            if (keyIndex < key.Length)
            {
                builder.Append(key[keyIndex]);

                keyIndex++;
            }

        }

        return Encoding.UTF8.GetBytes(builder.ToString());
        
    }

    /// <summary>
    /// Accepts only ASCII digits. Five digits cannot overflow int.Parse. The id must then lie in
    /// 1..3000 and must not match any exclusion entry; "00000" parses to 0 and is rejected.
    /// </summary>
    private static bool IsAllowedId(string text, int[] excludedIds)
    {
        for (int index =0; index < text.Length; index++)
        {
            if (text[index] < '0' || text[index] > '9')
            {
                return false;
            }
        }

        int id = int.Parse(text);

        if (id <= 0)
        {
            return false;
        }

        if (id > 3000)
        {
            return false;
        }

        for (int index = 0; index < excludedIds.Length; index++)
        {
            if (MatchesIdOrRange(id, excludedIds[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A packed entry holds the lower bound in its high 16 bits and the upper bound in its low 16
    /// bits, and the range is inclusive. For example, (5 &lt;&lt; 16) | 9 = 327689 matches ids 5
    /// through 9.
    /// </summary>
    private static bool MatchesIdOrRange(int id, int entry)
    {
        if (entry <= 65535)
        {
            return (id == entry);
        }

        int upper = entry & 0xFFFF;
        int lower = (entry >> 16) & 0xFFFF;

        if (id >= lower)
        {
            return (id <= upper);
        }

        return false;
    }
}
