/*
 * Checks license keys in two independent ways. CheckLicense first hashes the key with SHA-1 and
 * looks it up in a table of hashed keys, each tied to a month offset. A listed key is accepted
 * only inside a date window derived from that offset, and the check throws outside it. Any other
 * key must match one decoded string, ignoring case; a trial check then runs on the assembly file's
 * last write time, or on a calendar rule when that location is unavailable. IsValidLicenseKey
 * separately verifies a 54-character key's serial digits and compares its tail with a code derived
 * from a SHA-1 hash of its head.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;

internal class LicenseInfoCore
{
    /// <summary>
    /// Keys are hex strings in the form GetKeyHash returns, and values are month offsets. Lookup is
    /// exact, so the hex formatting must match the stored entries.
    /// </summary>
    private static Dictionary<string, int> timedLicenses = new Dictionary<string, int>()
    {
        {StringTable.Get(25702),0},
        {StringTable.Get(25687),1},
        {StringTable.Get(25984),2},
        {StringTable.Get(26089),3},
        {StringTable.Get(26066),4},
        {StringTable.Get(25915),5},
        {StringTable.Get(25956),6},
        {StringTable.Get(25933),7},
        {StringTable.Get(26294),8},
        {StringTable.Get(26548),9},
        {StringTable.Get(26592),10},
        {StringTable.Get(26569),11},
        {StringTable.Get(26372),12},
        {StringTable.Get(26451),13},
        {StringTable.Get(24764),14},
        {StringTable.Get(24805),15},
        {StringTable.Get(25067),16},
        {StringTable.Get(24907),17},
        {StringTable.Get(25303),18},
        {StringTable.Get(25088),19},
        {StringTable.Get(25206),20},
        {StringTable.Get(25506),21},
        {StringTable.Get(25561),22},
        {StringTable.Get(25359),23},
        {StringTable.Get(25464),24},
        {StringTable.Get(27809),25},
        {StringTable.Get(27786),26},
        {StringTable.Get(27891),27},
        {StringTable.Get(27868),28},
        {StringTable.Get(27653),29},
        {StringTable.Get(27758),30},
        {StringTable.Get(27735),31},
        {StringTable.Get(26732),32},
        {StringTable.Get(26711),33},
        {StringTable.Get(27008),34},
        {StringTable.Get(27113),35},
        {StringTable.Get(27096),36},
        {StringTable.Get(26886),37},
        {StringTable.Get(26993),38},
        {StringTable.Get(26970),39},
        {StringTable.Get(27267),40},
        {StringTable.Get(27372),41},
        {StringTable.Get(27349),42},
        {StringTable.Get(27198),43},
        {StringTable.Get(27239),44},
        {StringTable.Get(27216),45},
        {StringTable.Get(27577),46},
        {StringTable.Get(27618),47},
        {StringTable.Get(27430),48},
        {StringTable.Get(27492),49},
        {StringTable.Get(21664),50},
        {StringTable.Get(21643),51},
        {StringTable.Get(21748),52},
        {StringTable.Get(21518),53},
        {StringTable.Get(21594),54},
        {StringTable.Get(20685),55},
        {StringTable.Get(20534),56},
        {StringTable.Get(20897),57},
        {StringTable.Get(20885),58},
        {StringTable.Get(20778),59},
        {StringTable.Get(20764),60},
        {StringTable.Get(20805),61},
        {StringTable.Get(21166),62},
        {StringTable.Get(21143),63},
        {StringTable.Get(21184),64},
        {StringTable.Get(21033),65},
        {StringTable.Get(21021),66},
        {StringTable.Get(21068),67},
        {StringTable.Get(21429),68},
        {StringTable.Get(21406),69},
        {StringTable.Get(21459),70},
        {StringTable.Get(21249),71},
        {StringTable.Get(21364),72},
        {StringTable.Get(23798),73},
        {StringTable.Get(23775),74},
        {StringTable.Get(23560),75},
        {StringTable.Get(23665),76},
        {StringTable.Get(23642),77},
        {StringTable.Get(23939),78},
        {StringTable.Get(24044),79},
        {StringTable.Get(24021),80},
        {StringTable.Get(23870),81},
        {StringTable.Get(23911),82},
        {StringTable.Get(23888),83},
        {StringTable.Get(24249),84},
        {StringTable.Get(24303),85},
        {StringTable.Get(24100),86},
        {StringTable.Get(24089),87},
        {StringTable.Get(24130),88},
        {StringTable.Get(24502),89},
        {StringTable.Get(23139),90},
        {StringTable.Get(23128),91},
        {StringTable.Get(23430),92},
        {StringTable.Get(23501),93},
        {StringTable.Get(23321),94},
        {StringTable.Get(23364),95},
        {StringTable.Get(17581),96},
        {StringTable.Get(17566),97},
        {StringTable.Get(17518),98},
        {StringTable.Get(17799),99},
        {StringTable.Get(17904),100},
        {StringTable.Get(17719),101},
        {StringTable.Get(17760),102},
        {StringTable.Get(18096),103},
        {StringTable.Get(18162),104},
        {StringTable.Get(18414),105},
        {StringTable.Get(18391),106},
        {StringTable.Get(17078),107},
        {StringTable.Get(17128),108},
        {StringTable.Get(16925),109},
        {StringTable.Get(16976),110},
        {StringTable.Get(17337),111},
        {StringTable.Get(17390),112},
        {StringTable.Get(20005),113},
        {StringTable.Get(20065),114},
        {StringTable.Get(20408),115},
        {StringTable.Get(20469),116},
        {StringTable.Get(20446),117},
        {StringTable.Get(20246),118},
        {StringTable.Get(19217),119},
    };
    
    public LicenseInfoCore()
    {
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the key exactly as passed, with no trimming or case folding, so a
    /// key with extra spaces hashes differently and is not found.
    /// </summary>
    private string GetKeyHash(string licKey)
    {
        byte[] data = Encoding.UTF8.GetBytes(licKey);
        byte[] hash = System.Security.Cryptography.SHA1.Create().ComputeHash(data, 0, data.Length);
        return HexEncoder.Encode(hash, 0, hash.Length, true);
    }

    /// <summary>
    /// Returns false for unlisted keys so CheckLicense goes on to its other checks. A listed key
    /// outside its window throws instead of returning false, so it never falls through to them.
    /// </summary>
    private bool IsTimedLicense(string licKey)
    {
        string hash = GetKeyHash(licKey);
        if (!timedLicenses.ContainsKey(hash))
        {
            return false;
        }

        DateTime baseDate = new DateTime(2025, 3, 1, 0, 0, 0);
        int index = timedLicenses[hash];
        // Index 3 gives a first month two months after the base and a last month four months after
        // it. The key is then valid from the 15th of the first month through 23:59:59 on the 21st
        // of the last. Index 0 starts one month before the base.
        DateTime firstMonth = baseDate.AddMonths(index - 1);
        DateTime lastMonth = baseDate.AddMonths(index + 1);
        DateTime validFrom = new DateTime(firstMonth.Year, firstMonth.Month, 15, 0, 0, 0);
        DateTime validTo = new DateTime(lastMonth.Year, lastMonth.Month, 21, 23, 59, 59);

        // UtcNow is compared against bounds built without a kind; DateTime comparison uses ticks
        // only, so the bounds act as UTC.
        if (DateTime.UtcNow < validFrom || DateTime.UtcNow > validTo)
        {
            throw new Exception(FromBase64(StringTable.Get(32704)));
        }

        return true;
    }

    public void CheckLicense(string licKey)
    {
        if (IsTimedLicense(licKey))
        {
            return;
        }

        // The comparison ignores case, and a mismatch throws before any trial check.
        if (string.Compare(licKey, FromBase64(StringTable.Get(30869)), true) != 0)
        {
            throw new Exception(FromBase64(StringTable.Get(30953)));
        }

        // If the location lookup throws, the empty string makes CheckTrial use the calendar rule
        // instead of the file's age.
        string location = "";
        try
        {
            location = GetAssemblyLocation();
        }
        catch
        {
        }

        CheckTrial(location);
    }

    /// <summary>
    /// Uses local time and two spans rebuilt from the current year: after the late-December bound
    /// through year end, and strictly between the two mid-year bounds. The comparisons are strict,
    /// so the bound instants themselves fall outside both spans.
    /// </summary>
    private bool IsRestrictedPeriod()
    {
        DateTime now = DateTime.Now;
        int year = now.Year;
        if (now > new DateTime(year, 12, 20))
        {
            return true;
        }

        return now > new DateTime(year, 3, 1) && now < new DateTime(year, 9, 1);
    }

    private void CheckTrial(string filePath)
    {
        if (filePath.Length == 0)
        {
            if (IsRestrictedPeriod())
            {
                throw new Exception(FromBase64(StringTable.Get(30842)));
            }
            return;
        }

        DateTime now = DateTime.Now;
        FileInfo fileInfo = new FileInfo(filePath);
        DateTime lastWrite = fileInfo.LastWriteTime;
        // A last write time more than three days in the future also fails, so the file's date must
        // be close to or before the current clock.
        if (lastWrite > now.AddDays(3))
        {
            throw new Exception(FromBase64(StringTable.Get(30842)));
        }

        // TotalDays is truncated toward zero: an age of 31.9 days gives 31 and passes, while 32.0
        // gives 32 and throws.
        if ((int)now.Subtract(lastWrite).TotalDays > 31)
        {
            throw new Exception(FromBase64(StringTable.Get(30842)));
        }
    }

    private void CheckTrialUsage(string filePath)
    {
        if (filePath.Length == 0)
        {
            if (IsRestrictedPeriod())
            {
                throw new Exception(FromBase64(StringTable.Get(31020)));
            }
            return;
        }

        DateTime now = DateTime.Now;
        FileInfo fileInfo = new FileInfo(filePath);
        DateTime lastWrite = fileInfo.LastWriteTime;
        if (lastWrite > now.AddDays(3))
        {
            throw new Exception(FromBase64(StringTable.Get(31020)));
        }

        TimeSpan age = now.Subtract(lastWrite);
        int days = (int)age.TotalDays;
        int hour = now.Hour;
        if (days > 180)
        {
            throw new Exception(FromBase64(StringTable.Get(31078)));
        }

        if (days > 120)
        {
            if (hour == 10 || hour == 11)
            {
                throw new Exception(FromBase64(StringTable.Get(31328)));
            }
        }

        if (days > 60 && hour == 11)
        {
            throw new Exception(FromBase64(StringTable.Get(31653)));
        }
    }

    /// <summary>
    /// Only the trimmed length is checked here. The key's fourth character selects the mixing
    /// string and the excluded serials, and any other type letter leaves the string empty, so
    /// Activate returns false.
    /// </summary>
    public static bool IsValidLicenseKey(string licKey)
    {
        if (licKey == null || licKey.Trim().Length != 54)
        {
            return false;
        }

        string licStr = licKey.Trim();
        char keyType = licStr[3];
        string comStr = "";
        int[] exceptYears = new int[0];

        if (keyType == 'E')
        {
            exceptYears = new int[] { 66113, 37946276, 61212059, 1439, 1654, 1932, 1972 };
            comStr = FromBase64(StringTable.Get(31611));
        }
        else if (keyType == 'F')
        {
            exceptYears = new int[] { 166, 214 };
            comStr = FromBase64(StringTable.Get(25729));
        }
        else if (keyType == 'H')
        {
            exceptYears = new int[0];
            comStr = FromBase64(StringTable.Get(25802));
        }

        return Activate(licStr, comStr, exceptYears);
    }

    private string GetAssemblyLocation()
    {
        return Assembly.GetAssembly(GetType()).Location;
    }

    private static string FromBase64(string encoded)
    {
        byte[] data = Convert.FromBase64String(encoded);
        return Encoding.UTF8.GetString(data, 0, data.Length);
    }

    /// <summary>
    /// Characters 15 to 19 are the serial. The first 21 characters are hashed after interleaving
    /// with com, and the remaining 33 characters must equal the generated code, ignoring case.
    /// </summary>
    private static bool Activate(string licKey, string com, int[] exceptYears)
    {
        if (!CheckSerial(licKey.Substring(15, 5), exceptYears))
        {
            return false;
        }

        if (com.Length == 0)
        {
            return false;
        }

        string licSource = licKey.Substring(0, 21);
        string licSerial = licKey.Substring(21);
        string licCode = GenerateLic(SHA1(Permute(licSource, com)));
        // T, U and V in the key tail are read as '0' before the comparison, so those letters and
        // zero are interchangeable there.
        licSerial = TransLic(licSerial.ToCharArray());
        return (String.Compare(licSerial, licCode, true) == 0) ? true : false;
    }

    private static byte[] SHA1(byte[] inputData)
    {
        return SHA1Core.ComputeHash(inputData);
    }

    /// <summary>
    /// Each hash byte is formatted with the same format fragment, and one separator fragment is
    /// inserted after the eighth byte.
    /// </summary>
    private static string GenerateLic(byte[] licData)
    {
        StringBuilder sbShift = new StringBuilder();

        for (int i = 0; i < licData.Length; i++)
        {
            sbShift.Append(licData[i].ToString(StringTable.Get(25601)));
            if (i == 7)
            {
                sbShift.Append(StringTable.Get(25618));
            }
        }

        return sbShift.ToString();
    }

    private static string TransLic(char[] licData)
    {
        for (int i = 0; i < licData.Length; i++)
        {
            switch (licData[i])
            {
                case 'T':
                case 'U':
                case 'V':
                    licData[i] = '0';
                    break;
                default:
                    break;
            }
        }

        return new string(licData);
    }

    /// <summary>
    /// Interleaves one character of com after each character of source until com runs out: source
    /// abcd with com XY gives aXbYcd. Characters of com beyond the source length are dropped.
    /// </summary>
    private static byte[] Permute(string source, string com)
    {
        int i = 0, j = 0;

        StringBuilder sb = new StringBuilder();

        for (i = 0; i < source.Length; i++)
        {
            sb.Append(source[i]);

            if (j < com.Length)
            {
                sb.Append(com[j]);
                j++;
            }
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// The serial must be ASCII digits only, and with five digits int.Parse cannot overflow. Values
    /// from 1 to 3000 pass unless one of the excluded entries matches, so 00000 fails.
    /// </summary>
    private static bool CheckSerial(string serial, int[] exceptYears)
    {
        for (int i = 0; i < serial.Length; i++)
        {
            if (serial[i] < '0' || serial[i] > '9')
            {
                return false;
            }
        }

        int n = int.Parse(serial);
        if (n <= 0 || n > 3000)
        {
            return false;
        }

        for (int i = 0; i < exceptYears.Length; i++)
        {
            if (InRange(n, exceptYears[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A range up to 65535 is a single value. Larger ones pack the lower bound in the high 16 bits
    /// and the upper bound in the low 16; for example (100 &lt;&lt; 16) | 200 = 6553800 matches 100
    /// through 200 inclusive.
    /// </summary>
    private static bool InRange(int value, int range)
    {
        if (range <= 65535)
        {
            return (value == range);
        }

        int upper = range & 65535;
        int lower = (range >> 16) & 65535;
        if (value < lower)
        {
            return false;
        }

        return value <= upper;
    }
}
