/*
 * Decides whether a license string is accepted, by two routes. If the string's SHA-1 digest is in
 * a fixed table, it is accepted inside a month window tied to its table index. Any other string
 * must equal one fixed evaluation code. It then passes time checks based on the last write time of
 * a matching loaded module, or on the calendar when no module path is found. IsLicenseCode
 * separately checks 54-character codes by hashing their first 21 characters interleaved with a
 * string chosen by the fourth character. CheckValid reports failure by throwing, IsLicenseCode by
 * returning false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


internal class LicenseValidator
{
	/// <summary>
	/// Maps upper-case or lower-case hex digests, as produced by CodeHash, to a month offset; the
	/// 120 entries carry offsets 0 to 119, one per key.
	/// </summary>
	static Dictionary<string, int> LicenseHashes = new Dictionary<string, int>() {

	{"2ee097f79a4b526385708cee4626b84cdc922306", 0},
	{"b53ba2c8346ff55988e1d9da112dd912c0daf193", 1},
	{"9d4922d9b4375d7e11e1d0ed767e06cd2026c3d4", 2},
	{"f29104cecefac692aba4b246ec824cf9fc08b455", 3},
	{"bc78c869164450b244d621dc909f477b64d06568", 4},
	{"e4a076506fb1b703318d67bfb5829209dd703e82", 5},
	{"c4ae144268cc2b05e59bd1fb234b8a5e3f2ccd76", 6},
	{"64edc15ceca90f1372e347c043435eb35c530995", 7},
	{"0a7f2e3ed5b6a980508eac394cb63aeac03c110b", 8},
	{"ae349eed607dfebef77707f4651e9f0a7b6ca066", 9},
	{"13429a97490a96d0c87f52af3915cad8ae6596bd", 10},
	{"43096e66637d1e98defd88312f45aef568213443", 11},
	{"502a5c3eb3b0e6383dd1ede09581a1f4cae0a72f", 12},
	{"c753af9c34eda7ff3060d2e929805ccad0b64c3c", 13},
	{"acd74c6edfbda8adeff6e81d5c0d111320489e43", 14},
	{"2f4758dc267731a67a0ef1e4332ef90f46eaa14c", 15},
	{"b8c145bb376e9653736dcf6126ec41d3b36f9973", 16},
	{"e89e3ec38cfa408da7d303b6a3364ecf98fa1ccf", 17},
	{"0b448fe436e0d24f84382d518db83c7db607323e", 18},
	{"2f18701e72040e46832f9ea4a8c39066a167e871", 19},
	{"51eb80fc5d2d4c87247ccf8e07779188d7ec8065", 20},
	{"b63bb0ba7947dc00effe88f45930224f29ebcddd", 21},
	{"bab023a570252fca7a6d8c824d7bb114aff20000", 22},
	{"f82aca1bc7c1cc58bcb5e492f4510aab3082e51b", 23},
	{"e6e47997e4b4938e8f48b37b11faaf5c97dc5e4e", 24},
	{"f8e34d12fa0321194c606ff05aef5782fd0948d7", 25},
	{"d52fbca10741d97b905710e9f2e3a924b5c8847d", 26},
	{"4052e1c626fb7455fcc01ce311392fab4e9f356a", 27},
	{"7d3f0176c17c2f4710e1fb32da0ed92421d2dd93", 28},
	{"1b5901dc43e3048fbeb687cf90b2f48965a04a6e", 29},
	{"37fbe12505abecbe506b242fefac9258ea53f738", 30},
	{"ff113c4437f688e190df04a772753bc51f2daeba", 31},
	{"8948ec73868094b59178ae35aa2fb3fe6f09f8a4", 32},
	{"d6e479291e6fdc39abf9877a3f4f5268d6bf13b1", 33},
	{"7cfc6feda540e441db57ebcdf1822e16859ee1a2", 34},
	{"efc78b7a63266446ada5b80a2c6cc1446ae6f68e", 35},
	{"83c79482954363b6f4f8369a35239a1a759ff7ab", 36},
	{"cd2cfd49eb0b7ba9be1384284e6d9ee023a15106", 37},
	{"a0b21914a074e156c3754f065033dab5c4db69d4", 38},
	{"438cebc82cd9306432c3b7f8fe58436b35e60c86", 39},
	{"29e89081b77b2eb20dfe0da243f7731a57535f6e", 40},
	{"9b99acd0f0ec1c0fb74e01d4445b1dea5026013e", 41},
	{"28a16adb4ff7db65cbe0c4861ad5122256a14588", 42},
	{"4c8421a03003c3c186cd3e667f93c255ab633e11", 43},
	{"aef7c1dac573068d1070dfe4d981cd1d7794ce32", 44},
	{"eb3877133173b939c803eee87226bcb73918a9e8", 45},
	{"016079226b7227da621c0770ab777267e48603bc", 46},
	{"bf6dc83e52762be7251ea1632fface6652aa2bb1", 47},
	{"6ed84a79a6e47eb98db20a4f3df9c2a7724b6470", 48},
	{"cc39e6ec553cd6e9d1c5b00771ecfa0a112566dc", 49},
	{"707fa8d5324ad99220dcf146a5dd1ecdf5e0a792", 50},
	{"0ae0e63ee95cda213cd6d06a4b239de8df95b3e3", 51},
	{"f63be9bd99ba096e3078dc617ad18c07c3963acc", 52},
	{"d5080139faf531b135efe4163532f38a1919f207", 53},
	{"c1fdabc35694dab5d34657c4eb88be45e06052ee", 54},
	{"325b29c4f949c9eaad784183179a01e51966d0b0", 55},
	{"7b5506dd416967819b53aabefd3c5e69dc024434", 56},
	{"bdfaa3d68bffea602385a949813c3f73785c6d54", 57},
	{"e424f61d650ae28f2551aa139cdcd47faa096801", 58},
	{"38265b995576e61babd32b3af166edd4d80992fa", 59},
	{"ec976a86641b3a8a5daddb2c127a0a84ecb2f562", 60},
	{"793e57778ddd86596d4be320af969245b92c8f1d", 61},
	{"704ea8e057a81dcc9a967271653c7f7e03f59f13", 62},
	{"0f42d419264e21f5508f71dd83f61e47c3558967", 63},
	{"d57c404883ee98819cd70b3082ce57b6f39ee90f", 64},
	{"f69880f5ace61b59436b8249de8ea661b029c7dc", 65},
	{"38d647eca84ef67e94cad5ed511f42163b2abb21", 66},
	{"b66642a599bbde7c4d1cd51d42a3fba92c12f724", 67},
	{"44b1fff88cfa66bdd441c728abde930da66e7bd0", 68},
	{"37bfd0c8e380be75dc42b9122e1a835e184f5f62", 69},
	{"1e79be68c1749756da35a74cd9ea1b40b484b97e", 70},
	{"ef813bd044d68970791e7abdf88939aecaf4018f", 71},
	{"d4d037eb16e2b8e26b80f5c7219ff20061513cb2", 72},
	{"a1f00c7b96fb5e5c6fb4969400764d53749e6d66", 73},
	{"f978ee0ae5fc8ed9b63102d2c4b2eb238a11edeb", 74},
	{"24b987f496f573d38f9b040fa9e627f4205246e8", 75},
	{"eae4c319f0274afad09982607f770e991afbf668", 76},
	{"6590aac501abe4ad2eeaeea20701203c765ec7be", 77},
	{"87ce527f2efdcf7fd76a1aa3e4a2fb15a61d9130", 78},
	{"8041820ad10d3d92cd426a0205a8f72d1af72048", 79},
	{"114cb0abf7809de95b69863467d67cfaa3cb1e12", 80},
	{"89d8fe89eebf6f388ecf7bcf1622accf71966906", 81},
	{"3cfddcd4e04106d3410c51ab56715ea1da66af5b", 82},
	{"06e85b0f812d3eef37aff7fb617a9754c9111515", 83},
	{"a9fb4079c7fa971d53112f45c9f4c3afa2fa95ae", 84},
	{"ef66d95abb08b42e3928719bfc1492222f27aef4", 85},
	{"328c75cd01ee97f525960ac7214efb92907f3a4d", 86},
	{"e7d3d1a2c6d46a323dc871f58f4c54f945a7fbfe", 87},
	{"aa3bfdb4bf99744c89fe49aa5df9f867a39eaa9f", 88},
	{"8cd7499886ecccfaf5c074db40820b167a0f0630", 89},
	{"52143480e70088d94b89eefd2f0cca40fa42da3e", 90},
	{"54f207ab340ef1c3bc166170999fe417a0a9455f", 91},
	{"875edca21d3bc5a84676808455d04f660e2f5ea1", 92},
	{"8b4508ba32e436d46126ed527b8ff3be6c9a33ec", 93},
	{"676ba827d3998368b46f50d526c0acbc7cf7a64a", 94},
	{"1cddf8d81e070a981d9ff1763f03492eef35e73a", 95},
	{"869a9ed2cb9a83f3c3c507055b19a64ae2ad542f", 96},
	{"9474aee232d4ffd66098a8ddb4262b6a39e2bcc7", 97},
	{"7f30d5ffd8685e877ab1c8542efe81cba5f6c7e1", 98},
	{"d3147ab27ee5ba413a966f0f51af590e4f5df3d9", 99},
	{"b6f176e7b9306184d2b913f09fdfaf634f1e3acf", 100},
	{"793d7479d22e223eb87566ff0b54814c2cfcefd7", 101},
	{"d1d4c336da7e42db250fb88f6ec4a66d8d0350ab", 102},
	{"287ed23b3b5592a0701c5395f1ef88aa4609c6f0", 103},
	{"ac1a9f0aa545a3e14769eaeedcc197d035e00d67", 104},
	{"a6fda67864bea74d72d941a132c83dd35c4fe08e", 105},
	{"0538a1d135b976930eb93e8255b22bad8f3e5447", 106},
	{"ee502647ffa748f47ffb4172b885506992927019", 107},
	{"729d6b9cec57a21c8c1b286c955e7ae1813819f4", 108},
	{"4975c09ea142eaa99e259974891e00c7dfe19d98", 109},
	{"4c3580104b7e3bbad096eb3dbaaacc91b66472f0", 110},
	{"6d778183ca96990b6e0fe83524292c89f13dda8a", 111},
	{"0fb388b44dbcdc6576691cfd213f968c62b6adda", 112},
	{"03699b28ebc5bae507d917f4c0f3f733c67c2ecd", 113},
	{"de02ed3b0c6a173433ddebed4f9d2bb3c82f7d3d", 114},
	{"96c324f1c45c643d97bba0dc4e1e27fede6dbb1c", 115},
	{"19c73cc74a4a0ba387041e6a8bbcf8a622177bc3", 116},
	{"9db1d3ebb3423b25d47266aa7c41699b3c02775f", 117},
	{"e9ede26a6e83f9a2f938dbeda17d3367c03cb31d", 118},
	{"ca4eda6496019ad2fc51e9a407031a1092cdb752", 119}
};

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-1 and hex-encodes the digest, so the result can be looked up
    /// in LicenseHashes.
    /// </summary>
    private string CodeHash(string str)
    {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(str);
        byte[] shaOut = SHA1.Create().ComputeHash(data, 0, data.Length);
        return HexEncoder.Encode(shaOut, 0, shaOut.Length, true);
    }
	/// <summary>
	/// Returns false for an unknown key, true for a known key inside its window, and throws for a
	/// known key outside it, so an expired listed key never falls through to the evaluation path in
	/// CheckValid.
	/// </summary>
	private bool IsValidLicenseInfo(string str)
	{
	    string strHash = CodeHash(str);
	    if (!LicenseHashes.ContainsKey(strHash)) return false;
	    // Check expired
	    DateTime dtBase = new DateTime(2025, 3, 1, 0,0,0);
	    int idx = LicenseHashes[strHash];
	    // The window runs from the 15th of the month one before the base plus idx months to the
	    // last second of the 21st of the month one after; for idx 3 that spans base months +2
	    // through +4, roughly two months and a week.
	    DateTime dtStart = dtBase.AddMonths(idx - 1);
	    DateTime dtEnd = dtBase.AddMonths(idx + 1);
	    DateTime dtStart1 = new DateTime(dtStart.Year, dtStart.Month, 15, 0, 0, 0);
	    DateTime dtEnd1 = new DateTime(dtEnd.Year, dtEnd.Month, 21, 23, 59, 59);
	    // UtcNow is compared against bounds built without a time zone, so the edges are read as
	    // UTC.
	    if (DateTime.UtcNow < dtStart1 || DateTime.UtcNow > dtEnd1)
	        throw new Exception(DecryptString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
		return true;
	}
	
	/// <summary>
	/// Listed keys return at once; anything else must match the evaluation code case-insensitively
	/// or the call throws before any time check runs.
	/// </summary>
	public void CheckValid(string strKey)
	{
	    if (IsValidLicenseInfo(strKey))
	    {
	        return;
	    }

	    if (string.Compare(strKey, DecryptString("VHJ5SXQ="), true) != 0)
	    {
	        throw new Exception(DecryptString("SW52YWxpZCBsaWNlbnNlIGNvZGUhIEZvciBldmFsdWF0aW9uIHVzYWdlLCBwbGVhc2UgdXNlICJUcnlJdCIgYXMgdGhlIGxpY2Vuc2UgY29kZSE="));
	    }	
		 
	    string strDllPath = "";
	    // A failure to find the module is swallowed so the empty path selects the calendar-only
	    // check in CheckValidSrc.
	    try
	    {
	        strDllPath = this.GetFullPath();
	    }
	    catch
	    {
	    }
		
		CheckValidSrc(strDllPath);
	}

	/// <summary>
	/// Uses local time and the current year: true after the 20th of month 12, or strictly between
	/// the first of month 3 and the first of month 9.
	/// </summary>
	private bool IsTimeLocked()
	{
		DateTime now = DateTime.Now;
		int y = now.Year;

		return now > new DateTime(y, 12, 20) || (now > new DateTime(y, 3, 1) && now < new DateTime(y, 9, 1));
	}

	/// <summary>
	/// With no path, only the calendar lock applies. With a path, the file's local last write time
	/// must be no more than 3 days ahead of now and no more than 31 whole days behind it.
	/// </summary>
	private void CheckValidSrc(string strDllPath)
	{
		if (strDllPath.Length == 0)
		{
			if (IsTimeLocked())
				throw new Exception(DecryptString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
			
			return;
		}
		
		DateTime dtNow = DateTime.Now;
		FileInfo fi = new FileInfo(strDllPath);
		DateTime dtWriteTime = fi.LastWriteTime;
		if (dtWriteTime > dtNow.AddDays(3))
			throw new Exception(DecryptString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
		// The cast truncates toward zero, so 31.9 days counts as 31 and passes, while 32.0 fails.
		int days = (int)dtNow.Subtract(dtWriteTime).TotalDays;
		if (days > (31))
			throw new Exception(DecryptString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
	}
	
	/// <summary>
	/// Same path and future-timestamp rules as CheckValidSrc, but with age tiers in order: over 240
	/// days always throws; over 120 days throws during local hours 10 and 11; over 60 days throws
	/// during hour 11.
	/// </summary>
	private void CheckValidSrc_Demo(string strDllPath)
	{
		if (strDllPath.Length == 0)
		{
			if (IsTimeLocked())
				throw new Exception(DecryptString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
			
			return;
		}
		
		DateTime dtNow = DateTime.Now;
		FileInfo fi = new FileInfo(strDllPath);
		DateTime dtWriteTime = fi.LastWriteTime;
		if (dtWriteTime > dtNow.AddDays(3))
			throw new Exception(DecryptString("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
		int days = (int)dtNow.Subtract(dtWriteTime).TotalDays;
		int hour = dtNow.Hour;
		if (days > (8*30))
			throw new Exception(DecryptString("SW52YWxpZCB0cmlhbCBjb2RlLCBwbGVhc2UgZ2V0IHRoZSB0cmlhbCBjb2RlIGZyb20gaHR0cHM6Ly93d3cuZW1haWxhcmNoaXRlY3QubmV0L2Vhc2VuZG1haWwvdHJpYWxjb2Rl"));
		if (days > (4*30))
		{
			if (hour == (10) || hour == (11))
				throw new Exception(DecryptString("VHJpYWwgdmVyc2lvbiBkb2Vzbid0IHdvcmsgZnJvbSAxMDowMCAtIDExOjU5IEFNIQ=="));
		}
		if (days > (2*30) && hour == (11))
			throw new Exception(DecryptString("VHJpYWwgdmVyc2lvbiBkb2Vzbid0IHdvcmsgZnJvbSAxMTowMCAtIDExOjU5IEFNIQ=="));
	}

	/// <summary>
	/// The key is trimmed and must be exactly 54 characters. The character at index 3 picks the
	/// merge string and the excluded day values. Any other character leaves the merge string empty,
	/// which IsValidLicense rejects after its day check.
	/// </summary>
	public static bool IsLicenseCode(string strKey)
	{
		if (strKey == null || strKey.Trim().Length != 54)
			return false;

		string str = strKey.Trim();
        char ch = str[3];		
		string str1 = "";
		int[] arrDays = new int[]{};
		if (ch == 'E')
		{
            arrDays = new int[]{66113, 37946276, 61212608, 130156484, 130484175};
			str1 = DecryptString("ezREM0ZGQTk1LTIwNkQtNDcwNi05NzU5LUQyNjlERkJGNENDNn0=");
		}
		else if (ch == 'F')
		{
            arrDays = new int[]{65542,166,214};
			str1 = DecryptString("e0E4NTIwRUM1LUM0NjMtNDQzQS04RUZBLUEzRkQxM0QyNEI5MX0=");
		}
		else if (ch == 'H')
		{
			arrDays = new int[]{};
			str1 = DecryptString("e0MzNTQyNzBGLTJBQzktNDlENi05N0U1LTc4QTE4NDU2MTczM30=");
		}
		
		return IsValidLicense(str, str1, arrDays);
	}
	
	private string GetFullPath()
	{
	    return GetFullPath_TelteLin_EASendMail();
	}
	
	/// <summary>
	/// Scans the executing assembly's modules and returns the full path of the first whose name
	/// starts, ignoring case, with either fixed prefix; returns an empty string when none match.
	/// </summary>
	private static string GetFullPath_TelteLin_EASendMail()
	{
	    System.Reflection.Module[] modules = System.Reflection.Assembly.GetExecutingAssembly().GetModules();
		string line = DecryptString("RUFTZW5kTWFpbA==");
	    string line1 = DecryptString("ZWFzYzIw");
	    int n = modules.Length;
	    for (int i = 0; i < n; i++)
	    {
	        if (string.Compare(line, 0, modules[i].Name, 0, line.Length, true) == 0 ||
	            string.Compare(line1, 0, modules[i].Name, 0, line1.Length, true) == 0)
	        {
	            return modules[i].FullyQualifiedName;
	        }
	    }
		
	    return "";
	}

	/// <summary>
	/// Plain Base64 to UTF-8 text; throws FormatException on malformed input.
	/// </summary>
	private static string DecryptString(string str)
	{
		byte[] bytes = System.Convert.FromBase64String(str);
		return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
	}

	/// <summary>
	/// Layout of the 54 characters: positions 15 to 19 hold a five-digit day value, the first 21
	/// characters are the hashed part, and the last 33 are the token. A 16-byte hash gives 32 hex
	/// digits plus one dash, 33 characters, matching that tail.
	/// </summary>
	private static bool IsValidLicense(string strKey, string strCompanyName, int[] aryDays)
	{
		if (!IsValidDays(strKey.Substring(15, 5), aryDays))
			return false;
		
		if (strCompanyName.Length == 0) 
		    return false;

		string strKey1 = strKey.Substring(0, 21);
		string strToken = strKey.Substring(21);
		
		string strResult = BytesToHex(GetToken(MergeUserNameAndKey(strKey1, strCompanyName)));
		// Replaces U, V and T with 0 in the supplied token only, so those letters are read as zero
		// digits; the comparison then ignores case.
		strToken = CorrectError(strToken.ToCharArray());
		return string.Compare(strToken, strResult, true) == 0;
	}
	
	private static byte[] GetToken(byte[] data)
	{
	    return EASendMail.MD5Core.GetHash(data);
	}

	/// <summary>
	/// Writes each byte as two upper-case hex digits and inserts one dash after the eighth byte
	/// (index 7).
	/// </summary>
	private static string BytesToHex(byte[] bytes)
	{
		StringBuilder ms = new StringBuilder();
		for (int i = 0; i < bytes.Length; i++)
		{
			byte j = bytes[i];
			ms.Append(j.ToString("X2"));
			if (i == 7) ms.Append("-");
		}
		return ms.ToString();
	}

	private static string CorrectError(char[] chs)
	{
		for (int i = 0; i < chs.Length; i++)
		{
			char ch = chs[i];
			if (ch == 'U' || ch == 'V' || ch == 'T')
				chs[i] = '0';
		}

		return new string(chs);
	}

	/// <summary>
	/// Alternates characters, key first, until the key runs out: key "ABC" with user "xy" gives
	/// "AxByC"; user characters past the key's length are dropped.
	/// </summary>
	private static byte[] MergeUserNameAndKey(string strKey, string strUser)
	{
		StringBuilder source = new StringBuilder();
		int k = 0; int m = 0;
		while (k < strKey.Length)
		{
			source.Append(strKey[k]);
			k++;
			if (m < strUser.Length)
			{
				source.Append(strUser[m]);
				m++;
			}
		}

		return System.Text.Encoding.UTF8.GetBytes(source.ToString());
	}

	/// <summary>
	/// The string must be all ASCII digits and parse to 1 through 3000. A value matching any entry
	/// in nDays makes the key invalid; an empty list excludes nothing.
	/// </summary>
	private static bool IsValidDays(string strDays, int[] nDays)
	{
		for (int i = 0; i < strDays.Length; i++)
		{
			if (strDays[i] < '0' || strDays[i] > '9')
				return false;
		}

		int nKeyDays = int.Parse(strDays);
		if (nKeyDays <= 0 || nKeyDays > (3000))
			return false;

		for (int j = 0; j < nDays.Length; j++)
		{
			if (IsValidDaysSingle(nKeyDays, nDays[j]))
				return false;
		}

		return true;
	}

	/// <summary>
	/// Values up to 65535 match exactly. Larger ones pack an inclusive range, with the high 16 bits
	/// as the lower bound and the low 16 bits as the upper: (2 &lt;&lt; 16) | 9 = 131081 matches
	/// days 2 through 9.
	/// </summary>
	private static bool IsValidDaysSingle(int days, int keyDays)
	{
		if (keyDays <= 65535) return (days == keyDays);
		int n1 = keyDays & 0xFFFF;
		int n2 = (keyDays >> 16) & 0xFFFF;
		return (days >= n2 && days <= n1);
	}
}
