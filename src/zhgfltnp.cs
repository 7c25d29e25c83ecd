/*
 * Decides whether a license code may be used, throwing an Exception with a Base64-decoded message
 * when it may not. zfjgrkea first looks up a SHA-1 based hash of the code in dateKeys; a hit
 * yields a month offset, and the code then works only within a window around that month. Otherwise
 * the code must equal a decoded literal, ignoring case, and the assembly file's last-write time
 * limits use; if the location cannot be read, the calendar limits it instead. zfjgrkee separately
 * checks 54-character codes, choosing a blocked-products list and unlock string by the fourth
 * character and passing them to VerifyKey.
 */
using System;
using System.Text;
using System.Security.Cryptography;

internal partial class zhgfltnp
{
    private string ComputeKeyHash(string code)
    {
        byte[] codeBytes = Encoding.UTF8.GetBytes(code);
        byte[] hashBytes = SHA1.Create().ComputeHash(codeBytes, 0, codeBytes.Length);
        // The returned string is the lookup key into dateKeys, so entries must be stored in
        // exactly this form.
        return zhgfltnk.zahfpdkj(hashBytes, 0, hashBytes.Length, true);
    }

    private bool IsDateLimitedKey(string code)
    {
        string keyHash = ComputeKeyHash(code);
        if (dateKeys.ContainsKey(keyHash) == false)
            return false;

        int month_diff = dateKeys[keyHash];

        DateTime s_utc_bjt = new DateTime(2025, 3, 1, 0, 0, 0);
        
        // The window runs from the 15th of the month before the offset month to 23:59:59 on the
        // 21st of the month after it; with month_diff 0, it spans from the 15th of the month
        // before the base month to the 21st of the month after.
        DateTime v_first_date = s_utc_bjt.AddMonths(month_diff - 1);
        DateTime v_second_date = s_utc_bjt.AddMonths(month_diff + 1);
        DateTime v_second_begin_date = new DateTime(v_first_date.Year, v_first_date.Month, 15, 0, 0, 0);
        DateTime v_first_end_date = new DateTime(v_second_date.Year, v_second_date.Month, 21, 23, 59, 59);

        // DateTime comparison uses ticks only, so these unspecified-kind bounds act as UTC times.
        if ((DateTime.UtcNow < v_second_begin_date || DateTime.UtcNow > v_first_end_date))
        {
            throw new Exception(DecodeString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
        }

        return true;
    }

    public void zfjgrkea(string code)
    {
        // A date-limited key skips both the literal check and the file-date check; outside its
        // window, it throws rather than returning false.
        if (IsDateLimitedKey(code))
            return;

        if (String.Compare(code, DecodeString("VHJ5SXQ="), true) != 0)
        {
            throw new Exception(DecodeString("SW52YWxpZCBsaWNlbnNlIGNvZGUhIEZvciBldmFsdWF0aW9uIHVzYWdlLCBwbGVhc2UgdXNlICJUcnlJdCIgYXMgdGhlIGxpY2Vuc2UgY29kZSE="));
        }

        String assemblyPath = "";
        // If the lookup throws, assemblyPath stays empty and CheckFileDate falls back to
        // IsRestrictedPeriod; Assembly.Location is also empty for assemblies loaded from bytes.
        try
        {
            assemblyPath = GetAssemblyLocation();
        }
        catch
        {
        }

        CheckFileDate(assemblyPath);
    }

    private bool IsRestrictedPeriod()
    {
        // Uses local time: true after the 20th of December begins, or strictly between the start
        // of March and the start of September.
        DateTime v_now = DateTime.Now;
        int year = v_now.Year;
        if (v_now > new DateTime(year, 12, 20))
        {
            return true;
        }
        else if (v_now > new DateTime(year, 3, 1) && v_now < new DateTime(year, 9, 1))
        {
            return true;
        }

        return false;
    }

    private void CheckFileDate(String filePath)
    {
        if (filePath.Length == 0)
        {
            if (IsRestrictedPeriod())
            {
                throw new Exception(DecodeString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
            }

            return;
        }

        DateTime v_now = DateTime.Now;
        System.IO.FileInfo v_fileInfo = new System.IO.FileInfo(filePath);
        DateTime v_fileWriteDate = v_fileInfo.LastWriteTime;
        // A write time more than 3 days ahead of now is rejected as well as an old one.
        if (v_fileWriteDate > v_now.AddDays(3))
        {
            throw new Exception(DecodeString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
        }

        // The cast truncates, so 31.9 days passes and 32.0 fails.
        if ((int)v_now.Subtract(v_fileWriteDate).TotalDays > 31)
        {
            throw new Exception(DecodeString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
        }
    }
    private void CheckTrialFileDate(String filePath)
    {
        if (filePath.Length == 0)
        {
            if (IsRestrictedPeriod())
            {
                throw new Exception(DecodeString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
            }

            return;
        }

        DateTime v_now = DateTime.Now;
        System.IO.FileInfo v_fileInfo = new System.IO.FileInfo(filePath);
        DateTime v_fileWriteDate = v_fileInfo.LastWriteTime;
        if (v_fileWriteDate > v_now.AddDays(3))
        {
            throw new Exception(DecodeString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
        }

        // Limits tighten by age: past 60 whole days hour 11 is blocked, past 120 hours 10 and 11
        // are blocked, and past 240 every call throws, e.g. 90 days blocks only 11.
        TimeSpan v_diff = v_now.Subtract(v_fileWriteDate);
        if (((int)v_diff.TotalDays) > 240)
        {
            throw new Exception(DecodeString("SW52YWxpZCB0cmlhbCBjb2RlLCBwbGVhc2UgZ2V0IHRoZSB0cmlhbCBjb2RlIGZyb20gaHR0cHM6Ly93d3cuZW1haWxhcmNoaXRlY3QubmV0L2Vhc2VuZG1haWwvdHJpYWxjb2Rl"));
        }

        int v_hour = v_now.Hour;
        if (((int)v_diff.TotalDays) > 120)
        {
            if (v_hour == 10 || v_hour == 11)
            {
                throw new Exception(DecodeString("VHJpYWwgdmVyc2lvbiBkb2Vzbid0IHdvcmsgZnJvbSAxMDowMCAtIDExOjU5IEFNIQ=="));
            }
        }

        // Eval 60 days    
        if (((int)v_diff.TotalDays) > 60)
        {
            if (v_hour == 11)
            {
                throw new Exception(DecodeString("VHJpYWwgdmVyc2lvbiBkb2Vzbid0IHdvcmsgZnJvbSAxMTowMCAtIDExOjU5IEFNIQ=="));
            }
        }
    }

    public static bool zfjgrkee(string code)
    {
        // Trimmed length is checked, so surrounding spaces are allowed; null returns false rather
        // than throwing.
        if (code == null || code.Trim().Length != 54)
            return false;

        string key = code.Trim();
        // Any other character leaves key_unlock empty, so VerifyKey returns false once the product
        // check passes.
        char v_key_type = key[3];

        string key_unlock = "";
        int[] blocked_products = new int[] {};
        if (v_key_type == 'H')
        {
            blocked_products = new int[] {};
            key_unlock = DecodeString("e0MzNTQyNzBGLTJBQzktNDlENi05N0U1LTc4QTE4NDU2MTczM30=");
        }
        else if (v_key_type == 'F')
        {
            // 65542 is a packed range under MatchesProduct; 166 and 214 match single numbers.
            blocked_products = new int[] { 65542, 166, 214 };
            key_unlock = DecodeString("e0E4NTIwRUM1LUM0NjMtNDQzQS04RUZBLUEzRkQxM0QyNEI5MX0=");
        }
        else if (v_key_type == 'E')
        {
            blocked_products = new int[] { 66113, 37946276, 61212608, 130156484, 130484175 };
            key_unlock = DecodeString("ezREM0ZGQTk1LTIwNkQtNDcwNi05NzU5LUQyNjlERkJGNENDNn0=");
        }

        return VerifyKey(key, key_unlock, blocked_products);
    }

    private string GetAssemblyLocation()
    {
        // this.GetType() is the runtime type, so a derived class yields its own assembly's
        // location.
        var assem = System.Reflection.Assembly.GetAssembly(this.GetType());
        return assem.Location;
    }
}
