/// <summary>
/// Checks licenses in two separate ways. Validate accepts a name that is either listed in
/// RegisteredNames by its hash and is inside that entry's monthly window, or that equals one fixed
/// decoded name, in which case the assembly file's last-write time must also be recent. Every
/// failure throws an exception whose message is decoded text. IsValidKey separately checks a
/// 54-character key: the fourth character picks an edition salt and a set of excluded day codes, a
/// five-digit day code is range-checked, and the first 21 characters are salted, hashed and
/// formatted to match the remaining characters. Text constants come from hdrvvqk.zowyhdpz and,
/// where shown, pass through DecodeBase64.
/// </summary>
class LicenseValidator
{
	public void Validate(string name)
	{
		// IsRegistered returns true or false, or throws when the name is listed but outside its
		// window, so a listed name never reaches the checks below.
		if (IsRegistered(name))
		{
			return;
		}

		// The comparison ignores case; a name that is neither registered nor this decoded value is
		// rejected here.
		if (string.Compare(name, DecodeBase64(hdrvvqk.zowyhdpz(20902)), true) != 0)
		{
			throw new System.Exception(DecodeBase64(hdrvvqk.zowyhdpz(20909)));
		}

		// An empty location makes CheckAssemblyAge skip the file and fall back to the calendar
		// check in IsInGracePeriod.
		string location = "";
		// A failure to get the location is swallowed, so it leads to that fallback rather than to
		// an exception.
		try
		{
			location = GetAssemblyLocation();
		}
		catch (System.Exception)
		{
		}

		CheckAssemblyAge(location);
	}

	/// <summary>
	/// Uses local time in the current year: true after the twentieth of the twelfth month, or
	/// strictly between the first of the third and the first of the ninth month.
	/// </summary>
	private bool IsInGracePeriod()
	{
		System.DateTime now = System.DateTime.Now;
		int year = now.Year;
		if (now > new System.DateTime(year, 12, 20))
		{
			return true;
		}

		return now > new System.DateTime(year, 3, 1) && now < new System.DateTime(year, 9, 1);
	}

	private void CheckAssemblyAge(string path)
	{
		System.DateTime now;
		System.IO.FileInfo fi;

		if (path.Length == 0)
		{
			if (!IsInGracePeriod())
			{
				throw new System.Exception(DecodeBase64(hdrvvqk.zowyhdpz(22034)));
			}

			return;
		}

		now = System.DateTime.Now;
		fi = new System.IO.FileInfo(path);
		// A write time more than three days ahead of the clock throws, so the file's time stamp
		// cannot run ahead of the clock beyond that slack.
		if (fi.LastWriteTime > now.AddDays(3))
		{
			throw new System.Exception(DecodeBase64(hdrvvqk.zowyhdpz(22034)));
		}

		System.TimeSpan passed = now.Subtract(fi.LastWriteTime);
		// TotalDays is truncated: a file 31.9 days old gives 31 and passes, while one 32.0 days
		// old gives 32 and throws.
		if ((int)passed.TotalDays > 31)
		{
			throw new System.Exception(DecodeBase64(hdrvvqk.zowyhdpz(22034)));
		}
	}

	private void CheckAssemblyAgeByHour(string path)
	{
		System.DateTime now;
		System.IO.FileInfo fi;

		if (path.Length == 0)
		{
			if (!IsInGracePeriod())
			{
				throw new System.Exception(DecodeBase64(hdrvvqk.zowyhdpz(22104)));
			}

			return;
		}

		now = System.DateTime.Now;
		fi = new System.IO.FileInfo(path);
		if (fi.LastWriteTime > now.AddDays(3))
		{
			throw new System.Exception(DecodeBase64(hdrvvqk.zowyhdpz(22104)));
		}

		System.TimeSpan passed = now.Subtract(fi.LastWriteTime);
		int totalDays = (int)passed.TotalDays;

		int hour = now.Hour;

		// Thresholds run from longest to shortest. Over 240 days always throws, over 120 days
		// throws during hours 10 and 11, and over 60 days throws during hour 11. Example: 130 days
		// at 11:30 throws in the 120-day switch before the 60-day one is reached.
		if (totalDays > 240)
		{
			throw new System.Exception(DecodeBase64(hdrvvqk.zowyhdpz(21855)));
		}

		if (totalDays > 120)
		{
			switch (hour)
			{
				case 10:
				case 11:
					throw new System.Exception(DecodeBase64(hdrvvqk.zowyhdpz(19006)));
				default:
					break;
			}
		}

		if (totalDays > 60)
		{
			switch (hour)
			{
				case 11:
					throw new System.Exception(DecodeBase64(hdrvvqk.zowyhdpz(19043)));
				default:
					break;
			}
		}
	}

	public static bool IsValidKey(string licenseKey)
	{
		// A trimmed length of exactly 54 keeps key[3] and the substrings taken in VerifyKey in
		// range.
		if (licenseKey == null || licenseKey.Trim().Length != 54)
		{
			return false;
		}

		string key = licenseKey.Trim();

		string salt = "";
		int[] excludedDays;
		char edition = key[3];
		// An unknown edition letter gets an empty salt, so VerifyKey returns false once the day
		// code has been checked.
		switch (edition)
		{
			case 'E':
				// Entries above 65535 pack an inclusive range of day codes; see MatchesDay.
				excludedDays = new int[5] { 66113, 37946276, 61212608, 130156484, 130484175 };
				salt = DecodeBase64(hdrvvqk.zowyhdpz(19187));
				break;
			case 'F':
				excludedDays = new int[3] { 65542, 166, 214 };
				salt = DecodeBase64(hdrvvqk.zowyhdpz(19150));
				break;
			case 'H':
				excludedDays = new int[0] { };
				salt = DecodeBase64(hdrvvqk.zowyhdpz(19225));
				break;
			default:
				excludedDays = new int[0];
				salt = "";
				break;
		}

		return VerifyKey(key, salt, excludedDays);
	}

	private string GetAssemblyLocation()
	{
		return System.Reflection.Assembly.GetAssembly(GetType()).Location;
	}

	private bool IsRegistered(string name)
	{
		string nameHash = HashName(name);
		if (!RegisteredNames.ContainsKey(nameHash))
		{
			return false;
		}

		// Month offsets count from the fixed base month. The window opens on the 15th of month
		// base+index-1 and closes at 23:59:59 on the 21st of month base+index+1. Example index 5:
		// from the 15th of base+4 through the 21st of base+6.
		int monthIndex = RegisteredNames[nameHash];

		System.DateTime utcbegin = new System.DateTime(2025, 3, 1, 0, 0, 0);
		System.DateTime beginDate;
		beginDate = utcbegin.AddMonths(monthIndex - 1);
		System.DateTime notBegin = new System.DateTime(beginDate.Year, beginDate.Month, 15, 0, 0, 0);
		System.DateTime expDate = utcbegin.AddMonths(monthIndex + 1);
		System.DateTime utcexp = new System.DateTime(expDate.Year, expDate.Month, 21, 23, 59, 59);
		// The bounds carry no time zone, but DateTime comparison ignores Kind, so they are
		// compared with UtcNow as if they were UTC.
		if (System.DateTime.UtcNow < notBegin ||
			System.DateTime.UtcNow > utcexp)
		{
			throw new System.Exception(DecodeBase64(hdrvvqk.zowyhdpz(20841)));
		}
		return true;
	}

    private string HashName(string name)
    {
		// The SHA-1 digest of the UTF-8 bytes goes to zhdrvvpj.zoiipeis with its last argument
		// true, and RegisteredNames keys must be in that same form.
		byte[] bname = System.Text.Encoding.UTF8.GetBytes(name);
        System.Security.Cryptography.SHA1 sh = System.Security.Cryptography.SHA1.Create();
        byte[] h = sh.ComputeHash(bname, 0, bname.Length);
        return zhdrvvpj.zoiipeis(h, 0, h.Length, true);
    }

	private static string DecodeBase64(string encoded)
    {
		// Input that is not valid Base64 makes FromBase64String throw a FormatException.
		byte[] plainbytes = System.Convert.FromBase64String(encoded);
		return System.Text.Encoding.UTF8.GetString(plainbytes, 0, plainbytes.Length);
    }

	private static bool VerifyKey(string key, string salt, int[] excludedDays)
	{
		// The day code at positions 15 to 19 is checked first, so a bad day code fails even when
		// the edition has a salt.
		if (!IsValidDayCode(key.Substring(15, 5), excludedDays))
		{
			return false;
		}

		if (salt.Length == 0)
		{
			return false;
		}

		// The head holds 21 characters, including the edition letter and the day code, and the
		// tail holds the other 33.
		string keyHead = key.Substring(0, 21);
		string keyTail = key.Substring(21);

		string expected = FormatHash(Hash(SaltKey(keyHead, salt)));
		// In the tail, T, U and V count as '0' before the case-insensitive compare.
		keyTail = ReplaceMarkers(keyTail.ToCharArray());
		return (string.Compare(keyTail, expected, true) == 0);
	}

	private static byte[] Hash(byte[] data)
	{
		return zhdrvvpe.zocqdckl(data);
	}

	private static string FormatHash(byte[] hash)
	{
		System.Text.StringBuilder output = new System.Text.StringBuilder();
		for (int index = 0; index < hash.Length; index++)
		{
			byte value = hash[index];
			// Each byte uses the format string from hdrvvqk.zowyhdpz(19409), and after the eighth
			// byte (index 7) the string from hdrvvqk.zowyhdpz(19400) is inserted once.
			output.Append(value.ToString(hdrvvqk.zowyhdpz(19409)));
			switch (index)
			{
				case 7:
					output.Append(hdrvvqk.zowyhdpz(19400));
					break;
				default:
					break;
			}
		}
		return output.ToString();
	}

	private static string ReplaceMarkers(char[] chars)
	{
		for (int index = 0; index < chars.Length; index++)
		{
			char current = chars[index];
			switch (current)
			{
				case 'T':
					chars[index] = '0';
					break;
				case 'U':
					chars[index] = '0';
					break;
				case 'V':
					chars[index] = '0';
					break;
				default:
					break;
			}
		}
		return new string(chars);
	}

	private static byte[] SaltKey(string key, string salt)
	{
		System.Text.StringBuilder salted = new System.Text.StringBuilder();

		int i = 0;
		int j = 0;

		// Key and salt are interleaved, so key "ABC" with salt "xy" gives "AxByC", and salt
		// characters beyond the key's length are dropped.
		while (i < key.Length)
		{
			salted.Append(key[i]);

			i++;
			if (j >= salt.Length)
			{
				continue;
			}

			salted.Append(salt[j]);
			j++;
		}
		return System.Text.Encoding.UTF8.GetBytes(salted.ToString());
	}

	private static bool IsValidDayCode(string dayCode, int[] excludedDays)
	{
		for (int i = 0; i < dayCode.Length; i++)
		{
			// Only ASCII digits pass, so int.Parse cannot fail, and five digits cap the value at
			// 99999.
			if (dayCode[i] < '0' || dayCode[i] > '9')
			{
				return false;
			}
		}

		int days = int.Parse(dayCode);
		// Only day codes from 1 to 3000 are accepted.
		if (days <= 0)
		{
			// invalid days
			return false;
		}
		else if (days > 3000)
		{
			// invalid days
			return false;
		}

		for (int i = 0; i < excludedDays.Length; i++)
		{
			if (MatchesDay(days, excludedDays[i]))
			{
				return false;
			}
		}

		return true;
	}

	private static bool MatchesDay(int days, int entry)
	{
		// An entry up to 65535 is a single day code that must match exactly.
		if (entry <= 65535)
		{
			return days == entry;
		}

		// A larger entry keeps the lower bound in its upper 16 bits and the upper bound in its
		// lower 16 bits, both inclusive. Example 66113 gives high 577 and low 1, rejecting 1 to
		// 577, and 65542 rejects 1 to 6.
		int high = entry & 65535;
		int low = (entry >> 16) & 65535;
		if (days < low)
		{
			return false;
		}

		if (days > high)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Maps hashed names to the month index IsRegistered uses; a name whose hash is absent here
	/// counts as not registered.
	/// </summary>
	private static System.Collections.Generic.Dictionary<string, int> RegisteredNames = new System.Collections.Generic.Dictionary<string, int>()
	{
		{ hdrvvqk.zowyhdpz(19768), 0 },
		{ hdrvvqk.zowyhdpz(19891), 1 },
		{ hdrvvqk.zowyhdpz(19866), 2 },
		{ hdrvvqk.zowyhdpz(19937), 3 },
		{ hdrvvqk.zowyhdpz(19912), 4 },
		{ hdrvvqk.zowyhdpz(16927), 5 },
		{ hdrvvqk.zowyhdpz(16998), 6 },
		{ hdrvvqk.zowyhdpz(17073), 7 },
		{ hdrvvqk.zowyhdpz(18168), 8 },
		{ hdrvvqk.zowyhdpz(18127), 9 },
		{ hdrvvqk.zowyhdpz(18198), 10 },
		{ hdrvvqk.zowyhdpz(18301), 11 },
		{ hdrvvqk.zowyhdpz(18254), 12 },
		{ hdrvvqk.zowyhdpz(30896), 13 },
		{ hdrvvqk.zowyhdpz(30855), 14 },
		{ hdrvvqk.zowyhdpz(30958), 15 },
		{ hdrvvqk.zowyhdpz(31039), 16 },
		{ hdrvvqk.zowyhdpz(31153), 17 },
		{ hdrvvqk.zowyhdpz(31128), 18 },
		{ hdrvvqk.zowyhdpz(31215), 19 },
		{ hdrvvqk.zowyhdpz(32266), 20 },
		{ hdrvvqk.zowyhdpz(32430), 21 },
		{ hdrvvqk.zowyhdpz(31814), 22 },
		{ hdrvvqk.zowyhdpz(29660), 23 },
		{ hdrvvqk.zowyhdpz(28704), 24 },
		{ hdrvvqk.zowyhdpz(27457), 25 },
		{ hdrvvqk.zowyhdpz(26680), 26 },
		{ hdrvvqk.zowyhdpz(27899), 27 },
		{ hdrvvqk.zowyhdpz(25036), 28 },
		{ hdrvvqk.zowyhdpz(26131), 29 },
		{ hdrvvqk.zowyhdpz(26222), 30 },
		{ hdrvvqk.zowyhdpz(25638), 31 },
		{ hdrvvqk.zowyhdpz(25609), 32 },
		{ hdrvvqk.zowyhdpz(4973), 33 },
		{ hdrvvqk.zowyhdpz(5039), 34 },
		{ hdrvvqk.zowyhdpz(5110), 35 },
		{ hdrvvqk.zowyhdpz(5085), 36 },
		{ hdrvvqk.zowyhdpz(4132), 37 },
		{ hdrvvqk.zowyhdpz(4214), 38 },
		{ hdrvvqk.zowyhdpz(4338), 39 },
		{ hdrvvqk.zowyhdpz(4300), 40 },
		{ hdrvvqk.zowyhdpz(4382), 41 },
		{ hdrvvqk.zowyhdpz(4453), 42 },
		{ hdrvvqk.zowyhdpz(4428), 43 },
		{ hdrvvqk.zowyhdpz(4499), 44 },
		{ hdrvvqk.zowyhdpz(4602), 45 },
		{ hdrvvqk.zowyhdpz(4545), 46 },
		{ hdrvvqk.zowyhdpz(5658), 47 },
		{ hdrvvqk.zowyhdpz(5729), 48 },
		{ hdrvvqk.zowyhdpz(5704), 49 },
		{ hdrvvqk.zowyhdpz(5791), 50 },
		{ hdrvvqk.zowyhdpz(5949), 51 },
		{ hdrvvqk.zowyhdpz(6115), 52 },
		{ hdrvvqk.zowyhdpz(5175), 53 },
		{ hdrvvqk.zowyhdpz(5148), 54 },
		{ hdrvvqk.zowyhdpz(5219), 55 },
		{ hdrvvqk.zowyhdpz(5310), 56 },
		{ hdrvvqk.zowyhdpz(5253), 57 },
		{ hdrvvqk.zowyhdpz(5356), 58 },
		{ hdrvvqk.zowyhdpz(5427), 59 },
		{ hdrvvqk.zowyhdpz(5402), 60 },
		{ hdrvvqk.zowyhdpz(5473), 61 },
		{ hdrvvqk.zowyhdpz(5524), 62 },
		{ hdrvvqk.zowyhdpz(5627), 63 },
		{ hdrvvqk.zowyhdpz(5570), 64 },
		{ hdrvvqk.zowyhdpz(2601), 65 },
		{ hdrvvqk.zowyhdpz(2672), 66 },
		{ hdrvvqk.zowyhdpz(2631), 67 },
		{ hdrvvqk.zowyhdpz(2734), 68 },
		{ hdrvvqk.zowyhdpz(2805), 69 },
		{ hdrvvqk.zowyhdpz(2780), 70 },
		{ hdrvvqk.zowyhdpz(2851), 71 },
		{ hdrvvqk.zowyhdpz(2826), 72 },
		{ hdrvvqk.zowyhdpz(2897), 73 },
		{ hdrvvqk.zowyhdpz(3000), 74 },
		{ hdrvvqk.zowyhdpz(2959), 75 },
		{ hdrvvqk.zowyhdpz(3030), 76 },
		{ hdrvvqk.zowyhdpz(2109), 77 },
		{ hdrvvqk.zowyhdpz(2052), 78 },
		{ hdrvvqk.zowyhdpz(2155), 79 },
		{ hdrvvqk.zowyhdpz(2226), 80 },
		{ hdrvvqk.zowyhdpz(2295), 81 },
		{ hdrvvqk.zowyhdpz(3643), 82 },
		{ hdrvvqk.zowyhdpz(3586), 83 },
		{ hdrvvqk.zowyhdpz(3689), 84 },
		{ hdrvvqk.zowyhdpz(3760), 85 },
		{ hdrvvqk.zowyhdpz(3719), 86 },
		{ hdrvvqk.zowyhdpz(3822), 87 },
		{ hdrvvqk.zowyhdpz(3893), 88 },
		{ hdrvvqk.zowyhdpz(3840), 89 },
		{ hdrvvqk.zowyhdpz(3986), 90 },
		{ hdrvvqk.zowyhdpz(4089), 91 },
		{ hdrvvqk.zowyhdpz(4032), 92 },
		{ hdrvvqk.zowyhdpz(3095), 93 },
		{ hdrvvqk.zowyhdpz(3198), 94 },
		{ hdrvvqk.zowyhdpz(3136), 95 },
		{ hdrvvqk.zowyhdpz(3223), 96 },
		{ hdrvvqk.zowyhdpz(3326), 97 },
		{ hdrvvqk.zowyhdpz(3269), 98 },
		{ hdrvvqk.zowyhdpz(3372), 99 },
		{ hdrvvqk.zowyhdpz(3443), 100 },
		{ hdrvvqk.zowyhdpz(3418), 101 },
		{ hdrvvqk.zowyhdpz(3489), 102 },
		{ hdrvvqk.zowyhdpz(3569), 103 },
		{ hdrvvqk.zowyhdpz(3525), 104 },
		{ hdrvvqk.zowyhdpz(530), 105 },
		{ hdrvvqk.zowyhdpz(633), 106 },
		{ hdrvvqk.zowyhdpz(576), 107 },
		{ hdrvvqk.zowyhdpz(663), 108 },
		{ hdrvvqk.zowyhdpz(766), 109 },
		{ hdrvvqk.zowyhdpz(709), 110 },
		{ hdrvvqk.zowyhdpz(812), 111 },
		{ hdrvvqk.zowyhdpz(883), 112 },
		{ hdrvvqk.zowyhdpz(858), 113 },
		{ hdrvvqk.zowyhdpz(922), 114 },
		{ hdrvvqk.zowyhdpz(1004), 115 },
		{ hdrvvqk.zowyhdpz(38), 116 },
		{ hdrvvqk.zowyhdpz(118), 117 },
		{ hdrvvqk.zowyhdpz(73), 118 },
		{ hdrvvqk.zowyhdpz(254), 119 }
	};
}
