/// <summary>
/// Parses a settings text into one object of signing settings: selector, domain, the certificate
/// source (a PFX file and its password, or store, store name and subject name), method, signed
/// headers, a part flag, a length and an RSA type. The static factory turns the text into a buffer
/// and looks up each key by name, with an optional suffix appended. It copies each value into a
/// property. The properties are plain accessors over backing fields and do no checking.
/// </summary>
internal sealed class zgbybykn
{
	private bool signPartEnabled;

	private int signLengthValue;

	private string domainValue = "";

	private string selectorValue = "";

	private string pfxPathValue = "";

	private string pfxPasswordValue = "";

	private string certStoreValue = "";

	private string certStoreNameValue = "";

	private string certSubjectNameValue = "";

	private string signedHeadersValue = "";

	/// <summary>
	/// Holds "nofws" when the object is built directly rather than by the parser.
	/// </summary>
	private string methodValue = "nofws";

	private string rsaTypeValue = "";

	/// <summary>
	/// Looks up the bare key names, such as "dk_s", with no suffix.
	/// </summary>
	public static zgbybykn zxvyatld(string text)
	{
		return zxvyatle(text, "");
	}

	/// <summary>
	/// The suffix is appended to every key name, so a suffix of "2" reads "dk_s2", "PFXPath2" and
	/// so on.
	/// </summary>
	public static zgbybykn zxvyatle(string text, string suffix)
	{
		zgbybykn result = new zgbybykn();
		zgbybykc buffer = (zgbybykc)text;
		string selector = "";
		string domain = "";
		string signedHeaders = "";
		string pfxPath = "";
		string pfxPassword = "";
		string certStore = "";
		string certStoreName = "";
		string certSubjectName = "";
		string signPart = "";
		// Starts as "nofws", the same default as the field.
		string method = "nofws";
		// The same start and end variables are passed by ref to every lookup, so they are shared
		// across all of them.
		int start = 0;
		int end = 0;
		// When there are more than three bytes and the first three are EF BB BF, the UTF-8 byte
		// order mark, the buffer is offset by three before any key is read.
		if (buffer.zyvshsmd > 3 && buffer.zastgepz(0) == 239 && buffer.zastgepz(1) == 187 && buffer.zastgepz(2) == 191)
		{
			buffer += 3;
		}
		zgbybylm.zhwhpbwb(buffer, $"dk_s{suffix}", ref selector, ref start, ref end);
		result.ziotfyma = selector;
		zgbybylm.zhwhpbwb(buffer, $"dk_d{suffix}", ref domain, ref start, ref end);
		result.ziotfylz = domain;
		zgbybylm.zhwhpbwb(buffer, $"PFXPath{suffix}", ref pfxPath, ref start, ref end);
		result.ziotfymb = pfxPath;
		zgbybylm.zhwhpbwb(buffer, $"PFXPassword{suffix}", ref pfxPassword, ref start, ref end);
		result.ziotfymc = pfxPassword;
		zgbybylm.zhwhpbwb(buffer, $"CertStore{suffix}", ref certStore, ref start, ref end);
		result.ziotfymd = certStore;
		zgbybylm.zhwhpbwb(buffer, $"CertStoreName{suffix}", ref certStoreName, ref start, ref end);
		result.ziotfyme = certStoreName;
		zgbybylm.zhwhpbwb(buffer, $"CertSubjectName{suffix}", ref certSubjectName, ref start, ref end);
		result.ziotfymf = certSubjectName;
		zgbybylm.zhwhpbwb(buffer, $"method{suffix}", ref method, ref start, ref end);
		result.ziotfyly = method;
		zgbybylm.zhwhpbwb(buffer, $"SignPart{suffix}", ref signPart, ref start, ref end);
		result.ziotfymg = false;
		try
		{
			result.ziotfymg = int.Parse(signPart) > 0;
		}
		catch
		{
			result.ziotfymg = false;
		}
		zgbybylm.zhwhpbwb(buffer, $"SignedHeader{suffix}", ref signedHeaders, ref start, ref end);
		result.ziotfymi = signedHeaders;
		string signLength = "";
		zgbybylm.zhwhpbwb(buffer, $"SignLength{suffix}", ref signLength, ref start, ref end);
		result.ziotfymh = 0;
		// A value that int.Parse rejects, such as "abc", or one that overflows int, such as
		// "99999999999", yields 0.
		try
		{
			result.ziotfymh = int.Parse(signLength);
		}
		catch
		{
			result.ziotfymh = 0;
		}
		string rsaType = "";
		zgbybylm.zhwhpbwb(buffer, $"RSAType{suffix}", ref rsaType, ref start, ref end);
		result.ziotfylx = rsaType;
		return result;
	}

	public string ziotfylx
	{
		get
		{
			return rsaTypeValue;
		}
		set
		{
			rsaTypeValue = value;
		}
	}

	public string ziotfyly
	{
		get
		{
			return methodValue;
		}
		set
		{
			methodValue = value;
		}
	}

	public string ziotfylz
	{
		get
		{
			return domainValue;
		}
		set
		{
			domainValue = value;
		}
	}

	public string ziotfyma
	{
		get
		{
			return selectorValue;
		}
		set
		{
			selectorValue = value;
		}
	}

	public string ziotfymb
	{
		get
		{
			return pfxPathValue;
		}
		set
		{
			pfxPathValue = value;
		}
	}

	public string ziotfymc
	{
		get
		{
			return pfxPasswordValue;
		}
		set
		{
			pfxPasswordValue = value;
		}
	}

	public string ziotfymd
	{
		get
		{
			return certStoreValue;
		}
		set
		{
			certStoreValue = value;
		}
	}

	public string ziotfyme
	{
		get
		{
			return certStoreNameValue;
		}
		set
		{
			certStoreNameValue = value;
		}
	}

	public string ziotfymf
	{
		get
		{
			return certSubjectNameValue;
		}
		set
		{
			certSubjectNameValue = value;
		}
	}

	public bool ziotfymg
	{
		get
		{
			return signPartEnabled;
		}
		set
		{
			signPartEnabled = value;
		}
	}

	public int ziotfymh
	{
		get
		{
			return signLengthValue;
		}
		set
		{
			signLengthValue = value;
		}
	}

	public string ziotfymi
	{
		get
		{
			return signedHeadersValue;
		}
		set
		{
			signedHeadersValue = value;
		}
	}
}
