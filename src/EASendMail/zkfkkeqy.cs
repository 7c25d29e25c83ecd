/*
 * Checks license keys. zqmrsicd first tries CheckDatedKey, which looks up the SHA-1 of the key in
 * s_keyMonths and enforces a UTC time window tied to that key's month index. If the key is not in
 * the table, it must equal one decoded constant, ignoring case. After that, CheckTrialFile judges
 * how old the assembly file is, or falls back to IsBlockedPeriod when no location is available.
 * zqmrsich is a static check of a 54-character key: an edition letter picks a component string and
 * a list of excluded serials, and VerifyKey compares the key's signature tail with a hex digest of
 * the interleaved key head.
 */
namespace EASendMail;

using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;
using System.IO;

class zkfkkeqy
{
	/// <summary>
	/// Maps the hash string of a dated key, as produced by ComputeKeyHash, to a month offset from
	/// the base date in CheckDatedKey. Lookup is exact, so a key differing in case or whitespace
	/// hashes differently and is not found.
	/// </summary>
	private static Dictionary<string, int> s_keyMonths = new Dictionary<string, int>()
	{
		{ kfkkeru.zkqothuf(33696), 0 },
		{ kfkkeru.zkqothuf(35879), 1 },
		{ kfkkeru.zkqothuf(35918), 2 },
		{ kfkkeru.zkqothuf(35961), 3 },
		{ kfkkeru.zkqothuf(34844), 4 },
		{ kfkkeru.zkqothuf(34889), 5 },
		{ kfkkeru.zkqothuf(34928), 6 },
		{ kfkkeru.zkqothuf(35227), 7 },
		{ kfkkeru.zkqothuf(35266), 8 },
		{ kfkkeru.zkqothuf(35309), 9 },
		{ kfkkeru.zkqothuf(35092), 10 },
		{ kfkkeru.zkqothuf(35135), 11 },
		{ kfkkeru.zkqothuf(45062), 12 },
		{ kfkkeru.zkqothuf(45480), 13 },
		{ kfkkeru.zkqothuf(45531), 14 },
		{ kfkkeru.zkqothuf(45314), 15 },
		{ kfkkeru.zkqothuf(45357), 16 },
		{ kfkkeru.zkqothuf(45973), 17 },
		{ kfkkeru.zkqothuf(47244), 18 },
		{ kfkkeru.zkqothuf(47369), 19 },
		{ kfkkeru.zkqothuf(47408), 20 },
		{ kfkkeru.zkqothuf(47451), 21 },
		{ kfkkeru.zkqothuf(47746), 22 },
		{ kfkkeru.zkqothuf(47789), 23 },
		{ kfkkeru.zkqothuf(47620), 24 },
		{ kfkkeru.zkqothuf(47663), 25 },
		{ kfkkeru.zkqothuf(48052), 26 },
		{ kfkkeru.zkqothuf(48095), 27 },
		{ kfkkeru.zkqothuf(47878), 28 },
		{ kfkkeru.zkqothuf(47921), 29 },
		{ kfkkeru.zkqothuf(47960), 30 },
		{ kfkkeru.zkqothuf(42115), 31 },
		{ kfkkeru.zkqothuf(42154), 32 },
		{ kfkkeru.zkqothuf(42197), 33 },
		{ kfkkeru.zkqothuf(42236), 34 },
		{ kfkkeru.zkqothuf(42023), 35 },
		{ kfkkeru.zkqothuf(42105), 36 },
		{ kfkkeru.zkqothuf(42462), 37 },
		{ kfkkeru.zkqothuf(42249), 38 },
		{ kfkkeru.zkqothuf(42288), 39 },
		{ kfkkeru.zkqothuf(42625), 40 },
		{ kfkkeru.zkqothuf(42664), 41 },
		{ kfkkeru.zkqothuf(42707), 42 },
		{ kfkkeru.zkqothuf(42500), 43 },
		{ kfkkeru.zkqothuf(42563), 44 },
		{ kfkkeru.zkqothuf(42906), 45 },
		{ kfkkeru.zkqothuf(42949), 46 },
		{ kfkkeru.zkqothuf(42988), 47 },
		{ kfkkeru.zkqothuf(42775), 48 },
		{ kfkkeru.zkqothuf(42814), 49 },
		{ kfkkeru.zkqothuf(42857), 50 },
		{ kfkkeru.zkqothuf(41104), 51 },
		{ kfkkeru.zkqothuf(41147), 52 },
		{ kfkkeru.zkqothuf(41186), 53 },
		{ kfkkeru.zkqothuf(40973), 54 },
		{ kfkkeru.zkqothuf(41012), 55 },
		{ kfkkeru.zkqothuf(41055), 56 },
		{ kfkkeru.zkqothuf(41350), 57 },
		{ kfkkeru.zkqothuf(41393), 58 },
		{ kfkkeru.zkqothuf(41432), 59 },
		{ kfkkeru.zkqothuf(41219), 60 },
		{ kfkkeru.zkqothuf(41258), 61 },
		{ kfkkeru.zkqothuf(41301), 62 },
		{ kfkkeru.zkqothuf(41340), 63 },
		{ kfkkeru.zkqothuf(41639), 64 },
		{ kfkkeru.zkqothuf(41678), 65 },
		{ kfkkeru.zkqothuf(41721), 66 },
		{ kfkkeru.zkqothuf(41504), 67 },
		{ kfkkeru.zkqothuf(41547), 68 },
		{ kfkkeru.zkqothuf(41586), 69 },
		{ kfkkeru.zkqothuf(41921), 70 },
		{ kfkkeru.zkqothuf(41975), 71 },
		{ kfkkeru.zkqothuf(41827), 72 },
		{ kfkkeru.zkqothuf(44403), 73 },
		{ kfkkeru.zkqothuf(44754), 74 },
		{ kfkkeru.zkqothuf(44577), 75 },
		{ kfkkeru.zkqothuf(44616), 76 },
		{ kfkkeru.zkqothuf(44659), 77 },
		{ kfkkeru.zkqothuf(44807), 78 },
		{ kfkkeru.zkqothuf(44846), 79 },
		{ kfkkeru.zkqothuf(44889), 80 },
		{ kfkkeru.zkqothuf(43166), 81 },
		{ kfkkeru.zkqothuf(43399), 82 },
		{ kfkkeru.zkqothuf(43731), 83 },
		{ kfkkeru.zkqothuf(43551), 84 },
		{ kfkkeru.zkqothuf(43640), 85 },
		{ kfkkeru.zkqothuf(43939), 86 },
		{ kfkkeru.zkqothuf(43978), 87 },
		{ kfkkeru.zkqothuf(43816), 88 },
		{ kfkkeru.zkqothuf(54456), 89 },
		{ kfkkeru.zkqothuf(54499), 90 },
		{ kfkkeru.zkqothuf(54282), 91 },
		{ kfkkeru.zkqothuf(54325), 92 },
		{ kfkkeru.zkqothuf(54364), 93 },
		{ kfkkeru.zkqothuf(54663), 94 },
		{ kfkkeru.zkqothuf(54704), 95 },
		{ kfkkeru.zkqothuf(54747), 96 },
		{ kfkkeru.zkqothuf(54530), 97 },
		{ kfkkeru.zkqothuf(54573), 98 },
		{ kfkkeru.zkqothuf(54612), 99 },
		{ kfkkeru.zkqothuf(54655), 100 },
		{ kfkkeru.zkqothuf(54950), 101 },
		{ kfkkeru.zkqothuf(54899), 102 },
		{ kfkkeru.zkqothuf(53966), 103 },
		{ kfkkeru.zkqothuf(53791), 104 },
		{ kfkkeru.zkqothuf(53843), 105 },
		{ kfkkeru.zkqothuf(56700), 106 },
		{ kfkkeru.zkqothuf(55370), 107 },
		{ kfkkeru.zkqothuf(55721), 108 },
		{ kfkkeru.zkqothuf(55760), 109 },
		{ kfkkeru.zkqothuf(55803), 110 },
		{ kfkkeru.zkqothuf(55629), 111 },
		{ kfkkeru.zkqothuf(55862), 112 },
		{ kfkkeru.zkqothuf(55923), 113 },
		{ kfkkeru.zkqothuf(56231), 114 },
		{ kfkkeru.zkqothuf(56281), 115 },
		{ kfkkeru.zkqothuf(56140), 116 },
		{ kfkkeru.zkqothuf(56184), 117 },
		{ kfkkeru.zkqothuf(50390), 118 },
		{ kfkkeru.zkqothuf(49327), 119 }
	};

	/// <summary>
	/// Hashes the UTF-8 bytes of the key with SHA-1 and returns the string form that
	/// zkfkkeqt.zeaqrfuq builds from all 20 digest bytes; that string is the lookup key for
	/// s_keyMonths.
	/// </summary>
	private string ComputeKeyHash(string key)
	{
		var data = System.Text.Encoding.UTF8.GetBytes(key);
		var sha = SHA1.Create();
		var hash = sha.ComputeHash(data, 0, data.Length);
		return zkfkkeqt.zeaqrfuq(hash, 0, hash.Length, true);
	}

	/// <summary>
	/// Returns false for an unknown key so the caller can try other checks, but throws for a known
	/// key used outside its window. For index 0, the window runs from the 15th of the month before
	/// the base month to 23:59:59 on the 21st of the month after it, about three months. Each
	/// higher index shifts both ends by one month.
	/// </summary>
	private bool CheckDatedKey(string key)
	{
		string hash = ComputeKeyHash(key);
		if (!s_keyMonths.ContainsKey(hash))
		{
			return false;
		}

		int monthIndex = s_keyMonths[hash];
		DateTime baseDate = new DateTime(2025, 3, 1);
		DateTime endMonth = baseDate.AddMonths(monthIndex + 1);
		DateTime validUntil = new DateTime(endMonth.Year, endMonth.Month, 21, 23, 59, 59);

		DateTime startMonth = baseDate.AddMonths(monthIndex - 1);
		DateTime validFrom = new DateTime(startMonth.Year, startMonth.Month, 15, 0, 0, 0);

		if (DateTime.UtcNow < validFrom || DateTime.UtcNow > validUntil)
		{
			throw new Exception(DecodeBase64(kfkkeru.zkqothuf(39039)));
		}

		return true;
	}

	public void zqmrsicd(string key)
	{
		// A dated key that passes returns at once and skips the constant-key and trial-file
		// checks; a dated key outside its window has already thrown.
		if (CheckDatedKey(key))
		{
			return;
		}

		if (String.Compare(key, DecodeBase64(kfkkeru.zkqothuf(39332)), true) != 0)
		{
			throw new Exception(DecodeBase64(kfkkeru.zkqothuf(39199)));
		}

		// An exception while reading the location is swallowed and leaves the empty string, which
		// sends CheckTrialFile to the calendar check instead of the file-age check. An assembly
		// with an empty Location takes the same path.
		string location = "";
		try
		{
			location = GetAssemblyLocation();
		}
		catch
		{
		}

		CheckTrialFile(location);
	}

	/// <summary>
	/// Uses local time. It returns true after the start of the twentieth day of the last month, and
	/// strictly between the starts of the third and ninth months of the current year.
	/// </summary>
	private bool IsBlockedPeriod()
	{
		DateTime now = DateTime.Now;
		int year = now.Year;
		if (now > new DateTime(year, 12, 20))
			return true;
		else if (now > new DateTime(year, 3, 1) && now < new DateTime(year, 9, 1))
			return true;
		else
			return false;
	}

	/// <summary>
	/// The file's last-write time acts as the trial start. A time more than 3 days ahead of now
	/// throws. The age is truncated to whole days, so 31.9 days passes and 32 days throws.
	/// </summary>
	private void CheckTrialFile(string path)
	{
		if (path.Length == 0)
		{
			if (IsBlockedPeriod())
			{
				throw new Exception(DecodeBase64(kfkkeru.zkqothuf(39566)));
			}

			return;
		}

		DateTime now = DateTime.Now;
		FileInfo file = new FileInfo(path);
		DateTime lastWrite = file.LastWriteTime;
		if (lastWrite > now.AddDays(3))
		{
			throw new Exception(DecodeBase64(kfkkeru.zkqothuf(39566)));
		}
				
		TimeSpan age = now.Subtract(lastWrite);
		if ((int)age.TotalDays > 31)
		{
			throw new Exception(DecodeBase64(kfkkeru.zkqothuf(39566)));
		}
	}
	
	/// <summary>
	/// Uses the same future-time and empty-path rules as CheckTrialFile, but age only matters at
	/// certain hours. Over 240 days always throws. From 121 to 240 days it throws during local
	/// hours 10 and 11. From 61 to 120 days it throws only during hour 11. Up to 60 days it passes.
	/// </summary>
	private void CheckTrialFileStrict(string path)
	{
		if (path.Length == 0)
		{
			if (IsBlockedPeriod())
			{
				throw new Exception(DecodeBase64(kfkkeru.zkqothuf(39621)));
			}

			return;
		}

		DateTime now = DateTime.Now;
		FileInfo file = new FileInfo(path);
		DateTime lastWrite = file.LastWriteTime;
		if (lastWrite > now.AddDays(3))
		{
			throw new Exception(DecodeBase64(kfkkeru.zkqothuf(39621)));
		}
				
		TimeSpan age = now.Subtract(lastWrite);
		int days = (int)age.TotalDays;
		int hour = now.Hour;

		if (days > 240)
		{
			throw new Exception(DecodeBase64(kfkkeru.zkqothuf(39494)));
		}

		if (days > 120)
		{			
			if (hour == 10 || hour == 11)
			{
				throw new Exception(DecodeBase64(kfkkeru.zkqothuf(33966)));
			}
		}
		else if (days > 60)
		{
			if (hour == 11)
			{
				throw new Exception(DecodeBase64(kfkkeru.zkqothuf(33172)));
			}
		}
	}

	public static bool zqmrsich(string key)
    {
        // The length test applies to the trimmed key, so surrounding whitespace is allowed but the
        // content must be exactly 54 characters. The signature part is therefore 33 characters.
        if (key == null || key.Trim().Length != 54)
        {
            return false;
        }

        string trimmed = key.Trim();

		// The fourth character selects the edition. An unknown letter leaves component empty, so
		// VerifyKey rejects the key after its serial check.
		char edition = trimmed[3];

		int[] excluded = null;

		string component = "";

		if (edition == 'E')
		{
			// Entries above 0xffff pack an inclusive serial range, as MatchesSerial decodes them.
			excluded = new int[] { 66113, 37946276, 61212608, 130156484, 130484175 }; 
			component = DecodeBase64(kfkkeru.zkqothuf(33054));
		}
		else if (edition == 'F')
		{
			component = DecodeBase64(kfkkeru.zkqothuf(33110));
			excluded = new int[] { 65542, 166, 214 };
		}
		else if (edition == 'H')
		{
			excluded = new int[] { };
			component = DecodeBase64(kfkkeru.zkqothuf(33421));
		}
		else
		{
			excluded = new int[] { };
		}
		
		return VerifyKey(trimmed, component, excluded);
    }

	private string GetAssemblyLocation()
	{
		return Assembly.GetAssembly(this.GetType()).Location;
	}

	private static string DecodeBase64(string encoded)
	{
		var data = Convert.FromBase64String(encoded);
		return Encoding.UTF8.GetString(data, 0, data.Length);
	}

	/// <summary>
	/// The serial is the five characters at index 15, inside the 21-character head. The signature
	/// is everything from index 21 on. It is compared without regard to case against the hex of the
	/// digest of the head interleaved with the component.
	/// </summary>
	private static bool VerifyKey(string key, string component, int[] excluded)
    {
		if (IsSerialAllowed(key.Substring(15, 5), excluded) == false)
		{
            return false;
        }

		if (component.Length == 0)
		{
			return false;
		}

		string head = key.Substring(0, 21);
        string signature = key.Substring(21);

        string expected = ToHexKey(ComputeDigest(InterleaveKey(head, component)));

        signature = NormalizeSignature(signature.ToCharArray());

        return String.Compare(signature, expected, true) == 0 ? true : false;
    }

    private static byte[] ComputeDigest(byte[] data)
    {
        return zkfkkeqo.zebuutmp(data);
    }

    /// <summary>
    /// Formats each byte with the decoded format string and inserts the decoded separator after the
    /// eighth byte, so the separator is part of the expected signature.
    /// </summary>
    private static string ToHexKey(byte[] data)
    {
        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < data.Length; i++)
        {
            byte value = data[i];
            builder.Append(value.ToString(kfkkeru.zkqothuf(33530)));

            if (i == 7)
            {
            	builder.Append(kfkkeru.zkqothuf(33303));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Only uppercase T, U and V become '0' before the comparison. Lowercase t, u and v are left
    /// unchanged.
    /// </summary>
    private static string NormalizeSignature(char[] chars)
    {
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (c == 'T' || c == 'U' || c == 'V')
            {
                chars[i] = '0';
            }
        }

        return new string(chars);
    }

    /// <summary>
    /// Puts the next component character before each head character while component characters
    /// remain; extra component characters are dropped. Example: head "ABC" with component "xy"
    /// gives "xAyBC".
    /// </summary>
    private static byte[] InterleaveKey(string head, string component)
    {
        int i;
        int j;
        StringBuilder builder = new StringBuilder();
        for (i = 0, j = 0; i < head.Length; i++)
        {
            if (component != null && j < component.Length)
            {
                builder.Append(component[j]);
                j++;
            }

            builder.Append(head[i]);
        }

        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    /// <summary>
    /// Any non-digit rejects the serial before Int32.Parse, so parsing five digits cannot fail or
    /// overflow. Allowed serials are 1 to 3000: "00000" and "03001" are rejected.
    /// </summary>
    private static bool IsSerialAllowed(string serialText, int[] excluded)
    {
        for (int i = 0; i < serialText.Length; i++)
        {
            if (serialText[i] < '0' || serialText[i] > '9')
            {
                return false;
            }
        }

        int serial = Int32.Parse(serialText);
        if (serial <= 0)
        {
            return false;
        }

        if (serial > 3000)
        {
            return false;
        }

        for (int i = 0; i < excluded.Length; i++)
        {
    		if (MatchesSerial(serial, excluded[i]))
    		{
                return false;
            }
    	}

        return true;
    }
    
	/// <summary>
	/// A value up to 0xffff must equal the serial. A larger value holds the lower bound in its high
	/// 16 bits and the upper bound in its low 16 bits. For example, 0x00050009 (327689) matches
	/// serials 5 through 9 inclusive.
	/// </summary>
	private static bool MatchesSerial(int serial, int range)
	{
		if (range <= 0xffff)
		{
			return (serial == range) ? true : false;
		}
		
		int upper = range & 0xffff;
		int lower = (range >> 16) & 0xffff;

		if (serial >= lower && serial <= upper)
		{
			return true;
		}

		return false;
	}
}
