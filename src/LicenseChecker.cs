/*
 * Validates license identifiers and enforces time limits on use. CheckLicense first hashes the id
 * and looks it up in the static expiry table: a listed id passes only inside a month window
 * derived from its table value, and an exception is thrown outside that window. An unlisted id
 * must equal one built-in id; the age of the running assembly file and the current local hour then
 * decide whether an exception is thrown. IsValidLicenseId separately checks a 54-character id: the
 * character at index 3 picks an exclusion list for the embedded serial and a string mixed into the
 * first 21 characters, and the decoded result, rendered as hex, must match the remaining
 * characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;

internal class LicenseChecker
{
    /// <summary>
    /// Hashes the UTF-8 bytes of the id with SHA-1 and encodes the 20-byte digest with
    /// Base64.Encode; the result is the key form used by m_nkExpireDateTable.
    /// </summary>
    private string CalcLicenseId(string strData)
    {
        byte[] data = Encoding.UTF8.GetBytes(strData);
        byte[] bHash = SHA1.Create().ComputeHash(data, 0, data.Length);

        return Base64.Encode(bHash, 0, bHash.Length, true);
    }

    /// <summary>
    /// Returns false only when the hashed id is not in the table; a listed id returns true inside
    /// its window and otherwise throws, so callers see an exception rather than false for expired
    /// ids.
    /// </summary>
    private bool VerifyExpireDate(string licenseId)
    {
        int nextMonth;
        string hashId = CalcLicenseId(licenseId);

        if (m_nkExpireDateTable.ContainsKey(hashId))
        {
            nextMonth = m_nkExpireDateTable[hashId];
        }
        else
        {
            return false;
        }

        // All windows are offsets from this fixed base; the table value nextMonth shifts them. For
        // nextMonth 2 the window opens on day 15 of the month one month after the base and closes
        // at the end of day 21 three months after it.
        DateTime exBeginTime = new DateTime(2025, 3, 1, 0, 0, 0);

        DateTime exDownloadEnds = exBeginTime.AddMonths(nextMonth - 1);
        DateTime exFreezeEnds = exBeginTime.AddMonths(nextMonth + 1);
        DateTime exEnds = new DateTime(exDownloadEnds.Year, exDownloadEnds.Month, 15);
        // Both comparisons use UtcNow while the boundaries are built without a DateTimeKind, so
        // they are compared as plain clock values.
        if (DateTime.UtcNow < exEnds)
        {
            throw new Exception(CalcStringInBase64("CM=="));
        }
        else
        {
            DateTime endTime = new DateTime(exFreezeEnds.Year, exFreezeEnds.Month, 21, 23, 59, 59);
            if (DateTime.UtcNow > endTime)
            {
                throw new Exception(CalcStringInBase64("CM=="));
            }
        }

        return true;
    }

    /// <summary>
    /// An id that passes VerifyExpireDate returns at once; an expiry exception from it propagates
    /// unchanged.
    /// </summary>
    public void CheckLicense(string licenseId)
    {
        if (VerifyExpireDate(licenseId))
        {
            return; // Hasn't Expried
        }

        // Check if it is trial version
        if (string.Compare(licenseId, CalcStringInBase64("TzZYUS0wMDAwMC0wMDAwMC0wMDAwMA=="), true) != 0)
        {
            // Any id not in the table must match the built-in id, compared case-insensitively, or
            // this exception is thrown.
            throw new Exception(CalcStringInBase64("JVHwTEQNUEwSaluPO3bSKYfln1oNUW0KUz4JakIn5wUlMuFw"));
        }

        // Locate the assembly file
        string strMachId = "";
        
        // A failure to read the assembly path is swallowed, leaving an empty string, which sends
        // VerfiyMachineId down its no-file branch.
        try
        {
            strMachId = GetAssemblyLocation();
        }
        catch { }

        // verify the assembly file date.
        VerfiyMachineId(strMachId);
    }

    /// <summary>
    /// Uses local time and the current year to build its cutoffs. The result is true late in the
    /// year after the first cutoff, or strictly between the other two, and false otherwise.
    /// </summary>
    private bool VerifyReleaseDate()
    {
        DateTime dt = DateTime.Now;
        int i = dt.Year;

        if (dt > new DateTime(i, 12, 20) || (dt > new DateTime(i, 3, 1) && dt < new DateTime(i, 9, 1)))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Without a path the outcome depends only on VerifyReleaseDate. With a path, the file's local
    /// last-write time is checked: more than 3 days in the future throws, and so does an age over
    /// 31 whole days. For example, an age of 31.9 days truncates to 31 and passes.
    /// </summary>
    private void VerifyDllFileDate(String strDll)
    {
        if (strDll.Length == 0)
        {
            if (VerifyReleaseDate())
            {
                throw new Exception(CalcStringInBase64("JVHwTEQNUEwPJFhBA0s9dbqMpZWT9GuY77aBlWkQx2yaU4GYKqveBVZI5rQvpJud+Kej+CfF"));
            }
            return;
        }

        DateTime dt = DateTime.Now;
        FileInfo fileInfo = new FileInfo(strDll);
        DateTime dt1 = fileInfo.LastWriteTime;
        if (dt1 > dt.AddDays(3))
        {
            throw new Exception(CalcStringInBase64("JVHwTEQNUEwPJFhBA0s9dbqMpZWT9GuY77aBlWkQx2yaU4GYKqveBVZI5rQvpJud+Kej+CfF"));
        }

        if ((int)dt.Subtract(dt1).TotalDays > 31)
        {
            throw new Exception(CalcStringInBase64("JVHwTEQNUEwPJFhBA0s9dbqMpZWT9GuY77aBlWkQx2yaU4GYKqveBVZI5rQvpJud+Kej+CfF"));
        }
    }

    /// <summary>
    /// Same future-date check as VerifyDllFileDate, followed by tiered limits on the file's age in
    /// whole days. Above 240 days it always throws. From 121 to 240 days it throws only during
    /// local hours 10 and 11, and from 61 to 120 days only during hour 11. For example, an age of
    /// 150 days throws at 10:30 but passes at 12:00.
    /// </summary>
    private void VerfiyMachineId(string strDll)
    {
        if (strDll.Length == 0)
        {
            if (VerifyReleaseDate())
            {
                throw new Exception(CalcStringInBase64("JVHwTEQNUEw7alku08xZPz8LFQ1RbQpTPglqQifnBSUy4XA="));
            }
            return;
        }

        DateTime dt = DateTime.Now;
        FileInfo fileInfo = new FileInfo(strDll);
        DateTime dt1 = fileInfo.LastWriteTime;
        if (dt1 > dt.AddDays(3))
        {
            throw new Exception(CalcStringInBase64("JVHwTEQNUEw7alku08xZPz8LFQ1RbQpTPglqQifnBSUy4XA="));
        }

        TimeSpan span = dt.Subtract(dt1);
        // The cast truncates toward zero, so 60.9 days counts as 60 and falls in the no-limit
        // tier.
        int elapsedDays = (int)span.TotalDays;

        int hour = dt.Hour;

        if (elapsedDays > 240)
        {
            throw new Exception(CalcStringInBase64("JVHwTEQNUEwzd1wBA1bcJMqDyBIPUW0KTQ=="));
        }
        else if (elapsedDays > 120)
        {
            if (hour == 10 || hour == 11)
            {
                throw new Exception(CalcStringInBase64("JVHwTEQNUEylm+yVd9KUqOuNw8A4FAVhNBOF9ZVVnyx9WSUB"));
            }
        }
        else if (elapsedDays > 60)
        {
            if (hour == 11)
            {
                throw new Exception(CalcStringInBase64("JVHwTEQNUEwPJFhBA0s9dbqMpZWT9GuY77aBlWkQx2yaU4GYNA=="));
            }
        }

        return;
    }


    /// <summary>
    /// Returns false for null or for a trimmed length other than 54. Surrounding whitespace is
    /// ignored both for the length check and for all later indexing.
    /// </summary>
    public static bool IsValidLicenseId(string licenseId)
    {
        if (null == licenseId || licenseId.Trim().Length != 54)
        {
            return false;
        }

        string str = licenseId.Trim();

        // The character at index 3 selects the exclusion keys and the string mixed into the id.
        // 'H' has no keys. Any other character gets an empty string, which makes the private
        // overload return false once the serial has been checked.
        char cPlatform = str[3];
        string strDll;
        int[] keys;

        if (cPlatform == 'E')
        {
            keys = new int[] { 66113, 37946276, 61212608, 130156484, 130484175 };
            strDll = CalcStringInBase64("QDhMXRUaUEwqKQw4UBdJ");
        }
        else if (cPlatform == 'F')
        {
            keys = new int[] { 65542, 166, 214 };
            strDll = CalcStringInBase64("D1EaFUEkUlY7X1MJTkUmQ1IqVlMwXRctUBkxVlUQHw==");
        }
        else if (cPlatform == 'H')
        {
            keys = new int[0] { };
            strDll = CalcStringInBase64("Klk=");
        }
        else
        {
            strDll = "";
            keys = new int[0] { };
        }

        return IsValidLicenseId(str, strDll, keys);
    }

    /// <summary>
    /// Location of the assembly that defines the runtime type of this instance. It can be an empty
    /// string when the assembly has no file on disk, which CheckLicense treats like a missing path.
    /// </summary>
    private string GetAssemblyLocation()
    {
        return Assembly.GetAssembly(GetType()).Location;
    }

    /// <summary>
    /// Decodes Base64 and reads the bytes as UTF-8. Malformed input makes Convert.FromBase64String
    /// throw FormatException.
    /// </summary>
    private static string CalcStringInBase64(string strData)
    {
        byte[] data = Convert.FromBase64String(strData);
        return Encoding.UTF8.GetString(data, 0, data.Length);
    }

    #region Identity verification

    /// <summary>
    /// The id splits into a 21-character encoded part, which contains the 5-digit serial at index
    /// 15, and a 33-character registration part. The encoded part is mixed with strDll,
    /// Base64-decoded and turned into hex. The registration part, with T, U and V read as '0', must
    /// equal that hex string, ignoring case.
    /// </summary>
    private static bool IsValidLicenseId(string licenseId, string strDll, int[] keys)
    {
        string serial = licenseId.Substring(15, 5);

        if (!IsValidId(serial, keys))
            return false;

        if ((strDll.Length == 0))
            return false;

        string encId = licenseId.Substring(0, 21);
        string strRegId = licenseId.Substring(21);

        string hardId = CalcLicenseId(CalcMachineId(DecodeXSerial(encId, strDll)));
        strRegId = DecodeSerial(strRegId.ToCharArray());

        return string.Compare(strRegId, hardId, true) == 0;
    }

    private static byte[] CalcMachineId(byte[] encId)
    {
        return Base64.Decode(encId);
    }

    /// <summary>
    /// Writes each byte as two uppercase hex digits and inserts the separator resource after the
    /// eighth byte. With a one-character separator, 16 bytes give 33 characters, the length of the
    /// registration part.
    /// </summary>
    private static string CalcLicenseId(byte[] hardId)
    {
        StringBuilder buf = new StringBuilder();

        for (int i = 0; i < hardId.Length; i++)
        {
            byte b = hardId[i];
            buf.Append((b).ToString("X2"));
            if (i == 7)
                buf.Append(Global.GetResString("ID_LICENSE_ID_SEPARATOR"));
        }

        return buf.ToString();
    }

    /// <summary>
    /// Overwrites the caller's array in place, replacing every T, U or V with '0', and returns a
    /// new string from it.
    /// </summary>
    private static string DecodeSerial(char[] key)
    {
        for (int i = 0; i < key.Length; i++)
        {
            char ch = key[i];
            if (ch == 'T' || ch == 'U' || ch == 'V')
            {
                key[i] = '0';
            }
        }

        return new string(key);
    }

    /// <summary>
    /// Interleaves the two strings: each character of encId is followed by the next unused
    /// character of strDll until strDll runs out. For example, "ABC" with "xy" gives "AxByC", which
    /// is then returned as UTF-8 bytes.
    /// </summary>
    private static byte[] DecodeXSerial(string encId, string strDll)
    {
        int sNum = 0;
        StringBuilder cBuf = new StringBuilder();

        for (int i = 0; i < encId.Length; i++)
        {
            cBuf.Append(encId[i]);

            if (sNum < strDll.Length)
            {
                cBuf.Append(strDll[sNum]);
                sNum++;
            }
        }

        return Encoding.UTF8.GetBytes(cBuf.ToString());
    }

    /// <summary>
    /// The serial must be all ASCII digits and parse to a value from 1 to 3000. The keys act as an
    /// exclusion list, so a match with any of them rejects the serial. With no keys, every serial
    /// in range is accepted.
    /// </summary>
    private static bool IsValidId(string serial, int[] keys)
    {
        int iSerial;
        for (int i = 0; i < serial.Length; i++)
        {
            if (serial[i] < '0' || serial[i] > '9')
                return false;
        }

        iSerial = Int32.Parse(serial);

        if (iSerial <= 0)
        {
            return false;
        }

        if (iSerial > 3000)
        {
            return false;
        }

        for (int i = 0; i < keys.Length; i++)
        {
            if (VerifyPassport(iSerial, keys[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A passport up to 65535 matches only that exact value. A larger one packs an inclusive range,
    /// with the minimum in the high 16 bits and the maximum in the low 16 bits. For example, (5
    /// &lt;&lt; 16) | 20 = 327700 matches values 5 through 20.
    /// </summary>
    private static bool VerifyPassport(int val, int passport)
    {
        if (passport <= 65535)
        {
            return (val == passport);
        }

        int maxVal = passport & 65535;
        int minVal = (passport >> 16) & 65535;

        if ((val >= minVal) && (val <= maxVal))
        {
            return true;
        }

        return false;
    }

    #endregion

    /// <summary>
    /// Maps the hashed, encoded license id produced by the instance CalcLicenseId to a month offset
    /// for VerifyExpireDate. The table is static and shared by every instance.
    /// </summary>
    static Dictionary<string, int> m_nkExpireDateTable = new Dictionary<string, int>
    {
        {"Nw1OI1ECUFUc", 0},
        {"Nw1OI1ECUVUR", 1},
        {"Nw1OI1ECUlUb", 2},
        {"Nw1OI1ECUwUH", 3},
        {"Nw1OI1ECUAUf", 4},
        {"Nw1OI1ECQQUD", 5},
        {"Nw1OI1ECQgUm", 6},
        {"Nw1OI1ECQwUE", 7},
        {"Nw1OI1ECQAUv", 8},
        {"Nw1OI1ECVQUd", 9},
        {"Nw1OI1ECRAUv", 10},
        {"Nw1OI1ECRVUO", 11},
        {"Nw1OI1ECRlUS", 12},
        {"Nw1OI1ECRwUk", 13},
        {"Nw1OI1ECRgU/", 14},
        {"Nw1OI1ECRAV/", 15},
        {"Nw1OI1ECQQVp", 16},
        {"Nw1OI1ECXVUd", 17},
        {"Nw1OI1ECXQUY", 18},
        {"Nw1OI1ECWVUc", 19},
        {"Nw1OI1ECWgUw", 20},
        {"Nw1OI1ECWwUs", 21},
        {"Nw1OI1EFUlUO", 22},
        {"Nw1OI1EFVFUj", 23},
        {"Nw1OI1EFVVUb", 24},
        {"Nw1OI1EFVgUp", 25},
        {"Nw1OI1EFVAVW", 26},
        {"Nw1OI1EFU1UZ", 27},
        {"Nw1OI1EFU1UG", 28},
        {"Nw1OI1EFUQUZ", 29},
        {"Nw1OI1EzRgUT", 30},
        {"Nw1OI1EzXlUp", 31},
        {"Nw1OI1EzXlUi", 32},
        {"Nw1OI1EzUwUf", 33},
        {"Nw1OI1EzRAUc", 34},
        {"Nw1OI1EzWAUk", 35},
        {"Nw1OI1EzWFUS", 36},
        {"Nw1OI1EzQlUh", 37},
        {"Nw1OI1UxQVUV", 38},
        {"Nw1OI1UxQwVX", 39},
        {"Nw1OI1UxQQUM", 40},
        {"Nw1OI1UxV1Ua", 41},
        {"Nw1OI1UxUQVa", 42},
        {"Nw1OI1UxUVUV", 43},
        {"Nw1OI1UxUQVO", 44},
        {"Nw1OI1UxXAVj", 45},
        {"Nw1OI1UxXlUL", 46},
        {"Nw1OI1UxXVUs", 47},
        {"Nw1OI1UxXwUM", 48},
        {"Nw1OI1UxXAUQ", 49},
        {"Nw1OI1UxVlUD", 50},
        {"Nw1OI1UxVlUp", 51},
        {"Nw1OI1UxVlUL", 52},
        {"Nw1OI1UxVQUB", 53},
        {"Nw1OI1UxVwUQ", 54},
        {"Nw1OI1UxVAVs", 55},
        {"Mg9HMlwUVEs9", 56},
        {"Mg9HMlwUVEs+", 57},
        {"Mg9HMlwUVEs/", 58},
        {"Mg9HMlwUUVY0", 59},
        {"Mg9HMlwUUVYz", 60},
        {"Mg9HMlwUUVY2", 61},
        {"Mg9HMlwUUVs8", 62},
        {"Mg9HMlwUUVs9", 63},
        {"Mg9HMlwUUVs+", 64},
        {"Mg9HMlwUUVs/", 65},
        {"Mg9HMlwUUFU0", 66},
        {"Mg9HMlwUUFUz", 67},
        {"Mg9HMlwUUFU2", 68},
        {"Mg9HMlwUUA00", 69},
        {"Mg9HMlwUUA0y", 70},
        {"Mg9HMlwUUA0w", 71},
        {"Mg9HMlwUVA0x", 72},
        {"Mg9HMlwUUQ0x", 73},
        {"Mg9HMlwUUQ0m", 74},
        {"Mg9HMlwUUQ0C", 75},
        {"Mg9HMlwUUw0F", 76},
        {"Mg9HMlwUUw0D", 77},
        {"Mg9HMlwUVAsg", 78},
        {"Mg9HMlwUVAsz", 79},
        {"Mg9HMlwUVAs1", 80},
        {"Mg9HMlwUVAs0", 81},
        {"Mg9HMlwUVAsx", 82},
        {"Mg9HMlwUVAsw", 83},
        {"Mg9HMlwUVgsA", 84},
        {"Mg9HMlwUVgsx", 85},
        {"Mg9HMlwUVgsm", 86},
        {"Mg9HMlwUVgsC", 87},
        {"Mg9HMlwUQQsn", 88},
        {"Mg9HMlwUQQsq", 89},
        {"Mg9HMlwUQQsh", 90},
        {"Mg9HMlwUQQsY", 91},
        {"Mg9HMlwUQQsH", 92},
        {"Mg9HMlwUQwsx", 93},
        {"Mg9HMlwUQwsE", 94},
        {"Mg9HMlwUQwsO", 95},
        {"Mg9HMlwUQgsC", 96},
        {"Mg9HMlwUQgsB", 97},
        {"Mg9HMlwUQgsY", 98},
        {"Mg9HMlwUQgsN", 99},
        {"Mg9HMlwUQgso", 100},
        {"Mg9HMlwUXQsu", 101},
        {"Mg9HMlwUXQtI", 102},
        {"Mg9HMlwUXQt5", 103},
        {"Mg9HMlwUXgsg", 104},
        {"Mg9HMlwUXgsv", 105},
        {"Mg9HMlwUXgsq", 106},
        {"Mg9HMlwUXwtE", 107},
        {"Mg9HMlwUXwsr", 108},
        {"Mg9HMlwUXwt3", 109},
        {"Mg9HMlwUWQt1", 110},
        {"Mg9HMlwUWQt2", 111},
        {"Mg9HMlwUWQt9", 112},
        {"Mg9HMlwUWgtm", 113},
        {"Mg9HMlwUWQtL", 114},
        {"Mg9HMlwUWQty", 115},
        {"Mg9HMlwUWwtN", 116},
        {"Mg9HMlwUWwtw", 117},
        {"Mg9HMlwUXAtM", 118},
        {"Mg9HMlwUXAtO", 119}
    };
}
