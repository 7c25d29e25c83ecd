/// <summary>
/// Decides whether a code or key is accepted, using tables and checks that combine hashing, the
/// clock and the assembly file's timestamp. Validate first asks IsTimedCode whether the code's hash
/// is in codeMonths and the current time falls in that entry's window. Failing that, the code must
/// equal one decoded constant, and CheckTrialFile then checks the assembly file's last write time.
/// IsValidLicenseKey is a separate static path: the key's fourth character picks a salt and an
/// excluded-serial list, and VerifyKey checks the serial range and compares the key's tail with a
/// digest of its head interleaved with the salt. The only shared state is the read-only codeMonths
/// table.
/// </summary>
class LicenseValidator
{
	/// <summary>
	/// Maps each formatted hash string from ComputeHash to a month offset from 0 to 119 used by
	/// IsTimedCode; the default string comparer is ordinal and case-sensitive, so keys must match
	/// that formatting exactly.
	/// </summary>
	private static System.Collections.Generic.Dictionary<string, int> codeMonths = new System.Collections.Generic.Dictionary<string, int>
	{
		{ xwdievd.zyxyxwot(27427), 0 },
		{ xwdievd.zyxyxwot(26678), 1 },
		{ xwdievd.zyxyxwot(26639), 2 },
		{ xwdievd.zyxyxwot(27096), 3 },
		{ xwdievd.zyxyxwot(27057), 4 },
		{ xwdievd.zyxyxwot(27008), 5 },
		{ xwdievd.zyxyxwot(26908), 6 },
		{ xwdievd.zyxyxwot(28646), 7 },
		{ xwdievd.zyxyxwot(28549), 8 },
		{ xwdievd.zyxyxwot(28455), 9 },
		{ xwdievd.zyxyxwot(27888), 10 },
		{ xwdievd.zyxyxwot(27849), 11 },
		{ xwdievd.zyxyxwot(27723), 12 },
		{ xwdievd.zyxyxwot(27664), 13 },
		{ xwdievd.zyxyxwot(28059), 14 },
		{ xwdievd.zyxyxwot(28020), 15 },
		{ xwdievd.zyxyxwot(27981), 16 },
		{ xwdievd.zyxyxwot(27926), 17 },
		{ xwdievd.zyxyxwot(25327), 18 },
		{ xwdievd.zyxyxwot(25272), 19 },
		{ xwdievd.zyxyxwot(25239), 20 },
		{ xwdievd.zyxyxwot(24777), 21 },
		{ xwdievd.zyxyxwot(24722), 22 },
		{ xwdievd.zyxyxwot(24683), 23 },
		{ xwdievd.zyxyxwot(24644), 24 },
		{ xwdievd.zyxyxwot(25073), 25 },
		{ xwdievd.zyxyxwot(25034), 26 },
		{ xwdievd.zyxyxwot(24969), 27 },
		{ xwdievd.zyxyxwot(24930), 28 },
		{ xwdievd.zyxyxwot(24891), 29 },
		{ xwdievd.zyxyxwot(24852), 30 },
		{ xwdievd.zyxyxwot(26349), 31 },
		{ xwdievd.zyxyxwot(26310), 32 },
		{ xwdievd.zyxyxwot(26247), 33 },
		{ xwdievd.zyxyxwot(26171), 34 },
		{ xwdievd.zyxyxwot(26120), 35 },
		{ xwdievd.zyxyxwot(26595), 36 },
		{ xwdievd.zyxyxwot(26556), 37 },
		{ xwdievd.zyxyxwot(26494), 38 },
		{ xwdievd.zyxyxwot(26442), 39 },
		{ xwdievd.zyxyxwot(23163), 40 },
		{ xwdievd.zyxyxwot(23107), 41 },
		{ xwdievd.zyxyxwot(23057), 42 },
		{ xwdievd.zyxyxwot(23489), 43 },
		{ xwdievd.zyxyxwot(23393), 44 },
		{ xwdievd.zyxyxwot(23342), 45 },
		{ xwdievd.zyxyxwot(23303), 46 },
		{ xwdievd.zyxyxwot(22736), 47 },
		{ xwdievd.zyxyxwot(22697), 48 },
		{ xwdievd.zyxyxwot(22658), 49 },
		{ xwdievd.zyxyxwot(22619), 50 },
		{ xwdievd.zyxyxwot(22580), 51 },
		{ xwdievd.zyxyxwot(22541), 52 },
		{ xwdievd.zyxyxwot(23014), 53 },
		{ xwdievd.zyxyxwot(22975), 54 },
		{ xwdievd.zyxyxwot(22920), 55 },
		{ xwdievd.zyxyxwot(22881), 56 },
		{ xwdievd.zyxyxwot(22842), 57 },
		{ xwdievd.zyxyxwot(22803), 58 },
		{ xwdievd.zyxyxwot(24300), 59 },
		{ xwdievd.zyxyxwot(24261), 60 },
		{ xwdievd.zyxyxwot(24222), 61 },
		{ xwdievd.zyxyxwot(24183), 62 },
		{ xwdievd.zyxyxwot(24130), 63 },
		{ xwdievd.zyxyxwot(24571), 64 },
		{ xwdievd.zyxyxwot(24532), 65 },
		{ xwdievd.zyxyxwot(24493), 66 },
		{ xwdievd.zyxyxwot(24454), 67 },
		{ xwdievd.zyxyxwot(24415), 68 },
		{ xwdievd.zyxyxwot(24360), 69 },
		{ xwdievd.zyxyxwot(23779), 70 },
		{ xwdievd.zyxyxwot(23735), 71 },
		{ xwdievd.zyxyxwot(23675), 72 },
		{ xwdievd.zyxyxwot(23636), 73 },
		{ xwdievd.zyxyxwot(23597), 74 },
		{ xwdievd.zyxyxwot(23558), 75 },
		{ xwdievd.zyxyxwot(24031), 76 },
		{ xwdievd.zyxyxwot(23976), 77 },
		{ xwdievd.zyxyxwot(23937), 78 },
		{ xwdievd.zyxyxwot(23898), 79 },
		{ xwdievd.zyxyxwot(23854), 80 },
		{ xwdievd.zyxyxwot(23815), 81 },
		{ xwdievd.zyxyxwot(21200), 82 },
		{ xwdievd.zyxyxwot(21161), 83 },
		{ xwdievd.zyxyxwot(21122), 84 },
		{ xwdievd.zyxyxwot(21083), 85 },
		{ xwdievd.zyxyxwot(21035), 86 },
		{ xwdievd.zyxyxwot(21493), 87 },
		{ xwdievd.zyxyxwot(21443), 88 },
		{ xwdievd.zyxyxwot(21404), 89 },
		{ xwdievd.zyxyxwot(20499), 90 },
		{ xwdievd.zyxyxwot(20954), 91 },
		{ xwdievd.zyxyxwot(18443), 92 },
		{ xwdievd.zyxyxwot(18894), 93 },
		{ xwdievd.zyxyxwot(18768), 94 },
		{ xwdievd.zyxyxwot(18723), 95 },
		{ xwdievd.zyxyxwot(20201), 96 },
		{ xwdievd.zyxyxwot(20127), 97 },
		{ xwdievd.zyxyxwot(20072), 98 },
		{ xwdievd.zyxyxwot(20033), 99 },
		{ xwdievd.zyxyxwot(17609), 100 },
		{ xwdievd.zyxyxwot(17551), 101 },
		{ xwdievd.zyxyxwot(17496), 102 },
		{ xwdievd.zyxyxwot(17815), 103 },
		{ xwdievd.zyxyxwot(17696), 104 },
		{ xwdievd.zyxyxwot(15076), 105 },
		{ xwdievd.zyxyxwot(15012), 106 },
		{ xwdievd.zyxyxwot(14908), 107 },
		{ xwdievd.zyxyxwot(14862), 108 },
		{ xwdievd.zyxyxwot(15275), 109 },
		{ xwdievd.zyxyxwot(15238), 110 },
		{ xwdievd.zyxyxwot(15188), 111 },
		{ xwdievd.zyxyxwot(15149), 112 },
		{ xwdievd.zyxyxwot(14379), 113 },
		{ xwdievd.zyxyxwot(14340), 114 },
		{ xwdievd.zyxyxwot(14813), 115 },
		{ xwdievd.zyxyxwot(14774), 116 },
		{ xwdievd.zyxyxwot(14735), 117 },
		{ xwdievd.zyxyxwot(14684), 118 },
		{ xwdievd.zyxyxwot(14638), 119 }
	};

	/// <summary>
	/// The result is compared with codeMonths keys, so any change to the encoding, the hash or the
	/// final formatting call stops every table entry from matching.
	/// </summary>
	private string ComputeHash(string code)
	{
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(code);
		byte[] src = System.Security.Cryptography.SHA1.Create().ComputeHash(bytes, 0, bytes.Length);
		return zxwdieuc.zcohqdsy(src, 0, src.Length, true);
	}

	private bool IsTimedCode(string code)
	{
		string key = this.ComputeHash(code);
		bool result;
		if (!LicenseValidator.codeMonths.ContainsKey(key))
		{
			result = false;
		}
		else
		{
			// Windows are measured from this fixed base; an offset of 5 gives a window from 00:00
			// on the 15th of the month 4 months after the base through 23:59:59 on the 21st of the
			// month 6 months after it.
			System.DateTime d = new System.DateTime(2025, 3, 1, 0, 0, 0);
			int num = LicenseValidator.codeMonths[key];
			System.DateTime t = d.AddMonths(num - 1);
			System.DateTime t2 = d.AddMonths(num + 1);
			System.DateTime t3 = new System.DateTime(t.Year, t.Month, 15, 0, 0, 0);
			System.DateTime t4 = new System.DateTime(t2.Year, t2.Month, 21, 23, 59, 59);
			// A code whose hash is known but whose window has passed throws instead of returning
			// false, so Validate never falls back to the plain-code path for it.
			if (System.DateTime.UtcNow < t3 || System.DateTime.UtcNow > t4)
			{
				throw new System.Exception(DecodeBase64(xwdievd.zyxyxwot(30280)));
			}
			result = true;
		}
		return result;
	}

	public void Validate(string code)
	{
		if (!this.IsTimedCode(code))
		{
			// Reached for any unknown code, including one that merely fails to hash to a table
			// key; the comparison ignores case.
			if (string.Compare(code, DecodeBase64(xwdievd.zyxyxwot(30208)), true) != 0)
			{
				throw new System.Exception(DecodeBase64(xwdievd.zyxyxwot(30706)));
			}
			string path = "";
			// Failure to get the assembly location is swallowed and leaves path empty, which
			// routes CheckTrialFile to its season-only check.
			try
			{
				path = this.GetAssemblyPath();
			}
			catch
			{
			}
			this.CheckTrialFile(path);
		}
	}

	private bool IsInTrialSeason()
	{
		// Uses local time, whereas IsTimedCode compares against UTC.
		System.DateTime now = System.DateTime.Now;
		int year = now.Year;
		bool result;
		if (now > new System.DateTime(year, 12, 20))
		{
			result = true;
		}
		else
		{
			result = (now > new System.DateTime(year, 3, 1) && now < new System.DateTime(year, 9, 1));
		}
		return result;
	}

	private void CheckTrialFile(string path)
	{
		// With no file to inspect, only the season decides: outside it the check passes silently.
		if (path.Length == 0)
		{
			if (this.IsInTrialSeason())
			{
				throw new System.Exception(DecodeBase64(xwdievd.zyxyxwot(30595)));
			}
		}
		else
		{
			System.DateTime now = System.DateTime.Now;
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
			System.DateTime lastWriteTime = fileInfo.LastWriteTime;
			// A write time up to 3 days in the future is tolerated, which also keeps the day count
			// below from going negative past that margin.
			if (lastWriteTime > now.AddDays(3.0))
			{
				throw new System.Exception(DecodeBase64(xwdievd.zyxyxwot(30595)));
			}
			// The cast truncates, so 31.9 days since the last write still passes and 32.0 fails.
			if ((int)now.Subtract(lastWriteTime).TotalDays > 31)
			{
				throw new System.Exception(DecodeBase64(xwdievd.zyxyxwot(30595)));
			}
		}
	}

	public static bool IsValidLicenseKey(string key)
	{
		bool result;
		// Null or any length other than 54 after trimming fails before any character is inspected.
		if (key == null || key.Trim().Length != 54)
		{
			result = false;
		}
		else
		{
			string text = key.Trim();
			string salt = "";
			int[] excluded = new int[0];
			// Any character here other than the three handled leaves salt empty, and VerifyKey
			// then returns false.
			char c = text[3];
			if (c == 'E')
			{
				// Entries above 65535 encode a range; see MatchesSerial.
				excluded = new int[]
				{
					66113,
					37946276,
					61212608,
					130156484,
					130484175
				};
				salt = LicenseValidator.DecodeBase64(xwdievd.zyxyxwot(27356));
			}
			else if (c == 'F')
			{
				excluded = new int[]
				{
					65542,
					166,
					214
				};
				salt = LicenseValidator.DecodeBase64(xwdievd.zyxyxwot(27136));
			}
			else if (c == 'H')
			{
				excluded = new int[0];
				salt = LicenseValidator.DecodeBase64(xwdievd.zyxyxwot(27605));
			}
			result = LicenseValidator.VerifyKey(text, salt, excluded);
		}
		return result;
	}

	private string GetAssemblyPath()
	{
		return System.Reflection.Assembly.GetAssembly(base.GetType()).Location;
	}

	private static string DecodeBase64(string text)
	{
		byte[] bytes = System.Convert.FromBase64String(text);
		return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
	}

	private static bool VerifyKey(string key, string salt, int[] excluded)
	{
		bool result;
		// Characters 15 to 19 of the key form the serial, which must pass the numeric and
		// exclusion checks before any digest work.
		if (!LicenseValidator.IsSerialAccepted(key.Substring(15, 5), excluded))
		{
			result = false;
		}
		else if (salt.Length == 0)
		{
			result = false;
		}
		else
		{
			// The first 21 characters are hashed with the salt and the remaining 33 must match the
			// resulting string, ignoring case.
			string text = key.Substring(0, 21);
			string a = key.Substring(21);
			string a2 = LicenseValidator.ToHexString(LicenseValidator.Digest(LicenseValidator.Interleave(text, salt)));
			// Only the key's own tail is normalised, so a T, U or V in the key matches a '0' in
			// the computed string.
			a = LicenseValidator.NormalizeChars(a.ToCharArray());
			result = (string.Compare(a, a2, true) == 0);
		}
		return result;
	}

	private static byte[] Digest(byte[] data)
	{
		return zxwdietx.zmrelvxf(data);
	}

	private static string ToHexString(byte[] data)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		int num = 0;
		// Each byte is formatted with the same format string, and one separator string is inserted
		// after the eighth byte (index 7).
		while (num < data.Length)
		{
			byte b = data[num];
			stringBuilder.Append(b.ToString(xwdievd.zyxyxwot(27467)));
			if (num == 7)
			{
				stringBuilder.Append(xwdievd.zyxyxwot(27425));
			}
			num++;
		}
		return stringBuilder.ToString();
	}

	private static string NormalizeChars(char[] chars)
	{
		int num = 0;
		while (num < chars.Length)
		{
			char c = chars[num];
			// Changes the passed array in place before building the string.
			if (c == 'T' || c == 'U' || c == 'V')
			{
				chars[num] = '0';
			}
			num++;
		}
		return new string(chars);
	}

	private static byte[] Interleave(string text, string salt)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		int num2 = 0;
		// Salt characters are inserted after each text character until the salt runs out; for text
		// "ABC" and salt "xy" the result is "AxByC".
		for (int num = 0; num < text.Length; num++)
		{
			stringBuilder.Append(text[num]);
			if (num2 < salt.Length)
			{
				stringBuilder.Append(salt[num2]);
				num2++;
			}
		}
		return System.Text.Encoding.UTF8.GetBytes(stringBuilder.ToString());
	}

	private static bool IsSerialAccepted(string serial, int[] excluded)
	{
		int num = 0;
		while (num < serial.Length)
		{
			// Only ASCII digits are allowed, which also keeps int.Parse from throwing on the five
			// characters.
			if (serial[num] < '0' || serial[num] > '9')
			{
				return false;
			}
			num++;
		}
		int num2 = int.Parse(serial);
		bool result;
		// Accepted serials lie in 1..3000, so "00000" is rejected as well.
		if (num2 > 3000 || num2 <= 0)
		{
			result = false;
		}
		else
		{
			int num3 = 0;
			while (num3 < excluded.Length)
			{
				if (LicenseValidator.MatchesSerial(num2, excluded[num3]))
				{
					return false;
				}
				num3++;
			}
			result = true;
		}
		return result;
	}

	private static bool MatchesSerial(int serial, int entry)
	{
		bool result;
		// Values that fit in 16 bits match one serial exactly; larger values hold a lower bound in
		// the high 16 bits and an upper bound in the low 16 bits, so 66113 (1 << 16 | 577)
		// excludes 1..577 inclusive.
		if (entry <= 65535)
		{
			result = (serial == entry);
		}
		else
		{
			int num = entry & 65535;
			int num2 = entry >> 16 & 65535;
			if (serial < num2)
			{
				return false;
			}
			result = (serial <= num);
		}
		return result;
	}
}
