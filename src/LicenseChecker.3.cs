/*
 * Checks a registration code in two ways, either as a subscription code whose hash selects a month
 * count from a table, or as one fixed code whose use is then limited by the age of the loaded
 * assembly file or by the calendar. Validate is the entry point: CheckSubscription runs first, and
 * only a code missing from the table goes on to the fixed-code comparison and CheckAssemblyDate.
 * IsValidRegistrationCode is a separate static path for 54-character keys: it chooses an exclusion
 * list and a type string from the key's fourth character, and VerifyCode recomputes the key's tail
 * from its head. Every failure either returns false or throws an Exception whose message is
 * decoded from Base64.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Reflection;

internal class LicenseChecker
{

    /// <summary>
    /// Hashes the UTF-8 bytes of the code with SHA-1 and turns the digest into a string that
    /// CheckSubscription uses as a key into SubscriptionCodes.
    /// </summary>
    private string ComputeCodeHash(string regCode)
    {      
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(regCode);
        byte[] hashedBytes = SHA1.Create().ComputeHash(bytes, 0, bytes.Length);
        return zjlihygf.zhqaqtdu(hashedBytes, 0, hashedBytes.Length, true);   
    }

    /// <summary>
    /// Returns false only when the hashed code is not in the table. When it is found, the method
    /// either returns true or throws, so a known code never falls through to the fixed-code path in
    /// Validate.
    /// </summary>
    private bool CheckSubscription(string regCode)
    {
        string key = ComputeCodeHash(regCode);
        if (!SubscriptionCodes.ContainsKey(key))
        {
            return false;    
        }

        int maxDays = SubscriptionCodes[key];
        
        DateTime releaseTime = new DateTime(2025, 3, 1, 0, 0, 0);

        // The window starts on the 15th of the month (count − 1) months after the release month
        // and ends on the 21st of the month (count + 1) months after it. For a count of 3 it runs
        // from the 15th of the second month after release to 23:59:59 on the 21st of the fourth
        // month.
        DateTime minDate = releaseTime.AddMonths(maxDays - 1);
        DateTime maxDate = releaseTime.AddMonths(maxDays + 1);
        DateTime fixedMaxDate = new DateTime(maxDate.Year, maxDate.Month, 21, 23, 59, 59);
        DateTime fixedMinDate = new DateTime(minDate.Year, minDate.Month, 15, 0, 0, 0);

        // A check before the window and a check after it both throw the same exception, so only a
        // time inside the window returns true.
        if (DateTime.UtcNow < fixedMinDate)
        {
            throw new Exception(DecodeBase64("RUFTZW5kTWFpbE9iag=="));
        }

        if (((DateTime.UtcNow >= fixedMinDate) && (DateTime.UtcNow <= fixedMaxDate)))
        {
            return true;
        }
        
        throw new Exception(DecodeBase64("RUFTZW5kTWFpbE9iag=="));
    }    
    
    /// <summary>
    /// A code not found in the subscription table must match the decoded constant, ignoring case,
    /// or an exception is thrown. After a match, the age of the assembly file decides the outcome.
    /// </summary>
    public void Validate(string regCode)
    {
        if (CheckSubscription(regCode))
        {
            return;
        }
        
        if (string.Compare(regCode, DecodeBase64("RUFTZW5kTWFpbE9iag=="), true) != 0)
        {
            throw new Exception(DecodeBase64("SW52YWxpZCByZWdpc3RyYXRpb24="));
        }
        
        string filePath = ""; 
        
        // If the assembly location cannot be read, filePath stays empty, and CheckAssemblyDate
        // then uses the calendar rule instead of the file-age rule.
        try
        {
            filePath = GetAssemblyPath();  
        }
        catch
        {
            
        }
          
        CheckAssemblyDate(filePath);
    }
    
    /// <summary>
    /// Uses local time. Returns true after the December cutoff of the current year, or when the
    /// time is strictly between the March and September cutoffs. On either cutoff day itself, and
    /// at all other times, it returns false.
    /// </summary>
    private bool IsRestrictedPeriod()
    {
    
        DateTime nowTime = DateTime.Now;

        int year = nowTime.Year;
        DateTime TrialStart = new DateTime(year, 12, 20);
        if (nowTime > TrialStart)
        {
            return true;
        }
        else
        {
            DateTime TrialStart1 = new DateTime(year, 3, 1);
            DateTime TrialEnd = new DateTime(year, 9, 1);
            if (nowTime <= TrialStart1 || nowTime >= TrialEnd)
            {
                return false;
            }
        }

        return true;
    }    

    /// <summary>
    /// An empty path defers to IsRestrictedPeriod. Otherwise it throws if the file's last write
    /// time is more than 3 days in the future, or if the file's age in whole days is over 31.
    /// </summary>
    private void CheckAssemblyDate(string filePath)
    {
        if (filePath.Length == 0)
        {
            if (!IsRestrictedPeriod())
            {
                return;
            }
                
            throw new Exception(DecodeBase64("RW1haWwgU0RLIGhhcyBleHBpcmVkLiBNb2RpZnkgdGhlIHN5c3RlbSB0aW1lIGJhY2sgdGhlbiBwbGVhc2UgY29udGFjdCBzdXBwb3J0QGVtYWlsYXJjaGl0ZWN0Lm5ldA=="));
        }
        else
        {
            DateTime nowTime = DateTime.Now; 
            FileInfo fi = new FileInfo(filePath);
            DateTime fileTime = fi.LastWriteTime;
            if (fileTime > nowTime.AddDays(3))
            {
                throw new Exception(DecodeBase64("RW1haWwgU0RLIGhhcyBleHBpcmVkLiBNb2RpZnkgdGhlIHN5c3RlbSB0aW1lIGJhY2sgdGhlbiBwbGVhc2UgY29udGFjdCBzdXBwb3J0QGVtYWlsYXJjaGl0ZWN0Lm5ldA=="));
            }

            // The cast truncates the age, so 31.9 days counts as 31 and passes, while 32 days
            // throws.
            int days = (int)nowTime.Subtract(fileTime).TotalDays;
            if (days > 31)
            {
                throw new Exception(DecodeBase64("RW1haWwgU0RLIGhhcyBleHBpcmVkLiBNb2RpZnkgdGhlIHN5c3RlbSB0aW1lIGJhY2sgdGhlbiBwbGVhc2UgY29udGFjdCBzdXBwb3J0QGVtYWlsYXJjaGl0ZWN0Lm5ldA=="));
            }
        }
    }
    
    /// <summary>
    /// Applies tiered limits by file age. Over 240 days always throws. Over 120 days throws during
    /// local hours 10 and 11. Over 60 days throws during hour 11. For example, at 100 days the
    /// method throws at 11:30 but passes at 10:30.
    /// </summary>
    private void CheckDemoDate(string filePath)
    {
        if (filePath.Length == 0)
        {
            if (!IsRestrictedPeriod())
            {
                return;
            }
                
            throw new Exception(DecodeBase64("RGVtbyBpcyBhbmQgZXh0ZW5kZWQgdG8gRE9ORSBTdWJzY3JpcHRpb24="));
        }
        else
        {
            DateTime nowTime = DateTime.Now; 
            FileInfo fi = new FileInfo(filePath);
            DateTime fileTime = fi.LastWriteTime;
            if (fileTime > nowTime.AddDays(3))
            {
                throw new Exception(DecodeBase64("RGVtbyBpcyBhbmQgZXh0ZW5kZWQgdG8gRE9ORSBTdWJzY3JpcHRpb24="));
            }

            TimeSpan ts = nowTime.Subtract(fileTime); 

            int days = (int)ts.TotalDays;
            int hour = nowTime.Hour;
            if (days > 240)
            {
                throw new Exception(DecodeBase64("RGVtbyBpcyBhbmQgZXh0ZW5kZWQgdG8gRE9ORSBTdWJzY3JpcHRpb24="));
            }

            if (days > 120)
            {
                if (hour == 10 || hour == 11)
                {
                    throw new Exception(DecodeBase64("RGVtbyBpcyBhbmQgZXh0ZW5kZWQgdG8gRE9ORSBTdWJzY3JpcHRpb24="));
                }
            }

            if (days > 60)
            {
                if (hour == 11)
                {
                    throw new Exception(DecodeBase64("RGVtbyBpcyBhbmQgZXh0ZW5kZWQgdG8gRE9ORSBTdWJzY3JpcHRpb24="));
                }
            }
        }
    }        

    /// <summary>
    /// Trims the input before checking the length and before reading the type character at index 3.
    /// An unrecognised type gets an empty type string, which makes VerifyCode return false after
    /// the serial check.
    /// </summary>
    public static bool IsValidRegistrationCode(string regCode)
    {
        if (regCode == null)
        {
            return false;
        }
            
        if (regCode.Trim().Length != 54)
        {
            return false;
        }
        
        string key = regCode.Trim();

        char type = key[3];
        
        string typeString;
        int[] sites;

        if (type == 'E')
        {
            // Each entry above 0xFFFF packs a range: the upper 16 bits hold the start and the
            // lower 16 bits the end. For example, 0x24303A4 excludes serials 579 to 932, and
            // 0x10241 excludes 1 to 577.
            sites = new int[] {
            0x10241, 0x24303A4,
            0x3A607C0, 0x7C207C4,
            0x7C707CF};
            typeString = DecodeBase64("RU1BSUxTRU5ETUFJTA==");
        }
        else if (type == 'F')
        {
            // Entries up to 0xFFFF exclude a single serial. Here 0xA6 and 0xD6 exclude 166 and
            // 214, and 0x10006 excludes the range 1 to 6.
            sites = new int[] {
            0x10006, 0xA6,
            0xD6};
            typeString = DecodeBase64("RG9uZVNlbmRNYWlsIFRyaWFs");
        }
        else if (type == 'H')
        {
            sites = new int[0];
            typeString = DecodeBase64("RG9uZVNlbmRNYWlsIEhvbWU=");
        }
        else
        {
            sites = new int [0];
            typeString = "";
        }
        
        
        return VerifyCode(key, typeString, sites);
    }
    
    
    private string GetAssemblyPath()
    {
        Assembly assembly = Assembly.GetAssembly(GetType());
        string filePath = assembly.Location;
        return filePath;
    }
    
    private static string DecodeBase64(string base64Text)
    {
        byte[] data = Convert.FromBase64String(base64Text);
        return Encoding.UTF8.GetString(data, 0, data.Length);
    }

    /// <summary>
    /// The key is split into a 21-character head, which contains the 5-digit serial at offset 15,
    /// and a 33-character tail. The tail must equal the encoded hash of the head interleaved with
    /// the type string, compared without regard to case.
    /// </summary>
    private static bool VerifyCode(string key, string typeString, int[] codes)
    {
        string hashPart = key.Substring(15, 5);
        if (!IsSerialAllowed(hashPart, codes))
        {
            return false;
        }
        
        if (typeString.Length == 0)
        {
            return false;
        }
        
        string mainPart = key.Substring(0, 21);
        string regCode = key.Substring(21);
        
        string expected;
        expected = Encode(CalcHash(Interleave(mainPart, typeString)));
        // Replaces U, V and T in the supplied tail with '0', so those letters and '0' compare as
        // equal.
        regCode = NormalizeCode(regCode.ToCharArray());
        return (string.Compare(regCode, expected, true) == 0);
    }
        
    private static byte[] CalcHash(byte[] input)
    {
        return zjlihyga.ziqkegco(input);
    }
    
    /// <summary>
    /// Appends each byte formatted with the custom pattern "UA", and inserts "VT" after the eighth
    /// byte.
    /// </summary>
    private static string Encode(byte[] atoms)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < atoms.Length; i++)
        {
            byte atom = atoms[i];
            sb.Append(atom.ToString("UA"));
            if (i == 7)
            {
                sb.Append("VT");
            }
        }
        
        return sb.ToString();
    }

    private static string NormalizeCode(char[] chars)
    {
        for (int ii = 0; ii < chars.Length; ii++)
        {
            char ch = chars[ii];
            switch (ch)
            {
                case 'U':
                    chars[ii] = '0';
                    break;
                case 'V':
                    chars[ii] = '0';
                    break;
                case 'T':
                    chars[ii] = '0';
                    break;
            }
        }
        
        return new string(chars);
    }

    /// <summary>
    /// Alternates characters of the head with characters of the type string until the type string
    /// runs out, then appends the rest of the head. For example, "ABC" with "xy" gives "AxByC".
    /// </summary>
    private static byte[] Interleave(string mainPart, string typeString)
    {
        StringBuilder sb = new StringBuilder();
        for (int ii = 0, jj = 0; ii < mainPart.Length; ii++)
        {
            sb.Append(mainPart[ii]);

            if (jj < typeString.Length)
            {
                sb.Append(typeString[jj]);
                jj++;
            }
        }
        
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// The serial must contain only ASCII digits, must parse to a value from 1 to 3000, and must
    /// fall in none of the excluded entries.
    /// </summary>
    private static bool IsSerialAllowed(string val, int []codes)
    {
        for (int ii = 0; ii < val.Length; ii++)
        {
            if (val[ii] < '0' || val[ii] > '9')
                return false;
        }
        
        int v = int.Parse(val);
        if (v <= 0 || v > 3000)
            return false;
            
        for (int jj = 0; jj < codes.Length; jj++)
        {
            if (IsInRange(v, codes[jj]))
                return false;
        }
            
        return true;
    }
    
    /// <summary>
    /// Values up to 0xFFFF are compared for exact equality. Larger values are treated as an
    /// inclusive range, with the upper half as the lower bound and the lower half as the upper
    /// bound.
    /// </summary>
    private static bool IsInRange(int val1, int val2)
    {
        if (val2 <= 0xffff)
            return val1 == val2;

        int hight = (val2 & 0xffff);
        int low = (val2 >> 16) & 0xffff;
        if (val1 >= low)
        {
            return val1 <= hight;
        }
        
        return false;
    }
    
    /// <summary>
    /// Maps hash strings produced by ComputeCodeHash to the month counts that set each subscription
    /// window.
    /// </summary>
    private static Dictionary<string, int> SubscriptionCodes = new Dictionary<string, int>
    {
        { "0", 0 },
{ "4269AF2F", 1 },
{ "0621DE75", 2 },
{ "151B51EB", 3 },
{ "F45807D5", 4 },
{ "CA21ABC0", 5 },
{ "1942636C", 6 },
{ "7084C741", 7 },
{ "A33B3392", 8 },
{ "1EE2B7BC", 9 },
{ "110A6EA4", 10 },
{ "147F5E6D", 11 },
{ "FB9C68B1", 12 },
{ "3D7237FF", 13 },
{ "37D1C967", 14 },
{ "18119C75", 15 },
{ "2B69532E", 16 },
{ "71A54B81", 17 },
{ "D55EFBEE", 18 },
{ "20FD356D", 19 },
{ "0E7501CF", 20 },
{ "F36D85AD", 21 },
{ "93B07C65", 22 },
{ "2D005189", 23 },
{ "6E07C0A9", 24 },
{ "7386FD74", 25 },
{ "53CCC330", 26 },
{ "B2AB8066", 27 },
{ "4A1C86DB", 28 },
{ "472510EB", 29 },
{ "1ACEA94B", 30 },
{ "5136ADB5", 31 },
{ "22A23855", 32 },
{ "50A09FA3", 33 },
{ "2C946793", 34 },
{ "E26EE948", 35 },
{ "3F75E0F5", 36 },
{ "0FF7C437", 37 },
{ "09A2F5BB", 38 },
{ "01014D90", 39 },
{ "9BC75266", 40 },
{ "8CF9C2D7", 41 },
{ "F3E69A86", 42 },
{ "A57BCE57", 43 },
{ "4BF34960", 44 },
{ "DE5359F4", 45 },
{ "5A7CA095", 46 },
{ "87874B57", 47 },
{ "138A0EEF", 48 },
{ "811B69DF", 49 },
{ "8E10CE1C", 50 },
{ "00A3B4F8", 51 },
{ "5A12936E", 52 },
{ "7D681C8E", 53 },
{ "4097E488", 54 },
{ "C030BA92", 55 },
{ "46CE1045", 56 },
{ "6CA32366", 57 },
{ "BB37ED9E", 58 },
{ "126C877B", 59 },
{ "638ADB46", 60 },
{ "1E496453", 61 },
{ "5409C4C7", 62 },
{ "2D7B9A8E", 63 },
{ "4F3FC071", 64 },
{ "95DF28C3", 65 },
{ "8DBEC706", 66 },
{ "59D7E89F", 67 },
{ "F90D77E3", 68 },
{ "340E4F7F", 69 },
{ "94F31CCC", 70 },
{ "6376972A", 71 },
{ "692341D6", 72 },
{ "6798E42E", 73 },
{ "68142ACE", 74 },
{ "E6B72330", 75 },
{ "9F3AC2F6", 76 },
{ "A9FC419C", 77 },
{ "04F0EB0F", 78 },
{ "AB70657E", 79 },
{ "91603CEA", 80 },
{ "62BBA898", 81 },
{ "43360160", 82 },
{ "30B7D2E5", 83 },
{ "02AE8A66", 84 },
{ "ADDD90FE", 85 },
{ "64E063A4", 86 },
{ "6968D11A", 87 },
{ "E3945D9E", 88 },
{ "E473F24F", 89 },
{ "25BC46AB", 90 },
{ "6D932D8C", 91 },
{ "2451B772", 92 },
{ "B6265A95", 93 },
{ "015014BA", 94 },
{ "A1775BC1", 95 },
{ "34BDA8C2", 96 },
{ "7B6BC68B", 97 },
{ "94C39702", 98 },
{ "734B11A1", 99 },
{ "A3C47FB1", 100 },
{ "1A2D48F2", 101 },
{ "5E8CC715", 102 },
{ "734A0237", 103 },
{ "CD87BFBA", 104 },
{ "8E6210DE", 105 },
{ "39B8B894", 106 },
{ "447B7972", 107 },
{ "3647278F", 108 },
{ "BE2FC6A7", 109 },
{ "124AE527", 110 },
{ "FFEAE1D7", 111 },
{ "8598C504", 112 },
{ "ACDF6C3E", 113 },
{ "1318A4D5", 114 },
{ "7BC5EEE5", 115 },
{ "6B0AE3EF", 116 },
{ "5710C3F9", 117 },
{ "E684047D", 118 },
{ "E803F2F4", 119 },
};
}
