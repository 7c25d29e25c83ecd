/// <summary>
/// Reads signing settings out of a text block into one configuration object. Parse looks up each
/// setting by a key name, with an optional suffix appended, and copies what it finds into a
/// property. The settings are the selector, the domain, the certificate source (a PFX file and
/// password, or certificate store details), the canonicalization method, the signed headers, the
/// RSA type and the part and length options. Numeric settings fall back to false or zero when they
/// can't be parsed. The properties are plain get/set wrappers over fields, so a caller can also
/// build or change a configuration by hand.
/// </summary>
internal sealed class DkimConfig
{

    private bool signPart;


    private int signLength;

    public static DkimConfig Parse(string text)
    {
        // Passes an empty suffix, so key names are looked up bare, for example "dk_s" rather than
        // "dk_s2".
        return Parse(text, "");
    }

    public static DkimConfig Parse(string text, string keySuffix)
    {
        DkimConfig config = new DkimConfig();
        zqrduven buffer = (zqrduven)text;
        string selector = "";
        string domain = "";
        string signedHeaders = "";
        string pfxPath = "";
        string pfxPassword = "";
        string certStore = "";
        string certStoreName = "";
        string certSubjectName = "";
        string signPartText = "";
        // Starts as "nofws", and whatever the method lookup leaves in this ref variable becomes
        // Canonicalization.
        string method = "nofws";
        int offset = 0;
        int length = 0;

        // Steps past a leading UTF-8 byte order mark (239, 187, 191) before any lookup. The check
        // needs more than three elements, so a buffer of exactly those three is left as it is.
        if (buffer.zbadqrdj > 3
            && buffer.znvjexwi(0) == 239
            && buffer.znvjexwi(1) == 187
            && buffer.znvjexwi(2) == 191)
        {
            buffer += 3;
        }

        // Each key name is the base name with keySuffix appended, so the suffix "2" reads "dk_s2",
        // "dk_d2" and so on, which lets one text hold several key sets. The same offset and length
        // variables are passed to every lookup.
        zqrduvfx.zkywbxye(buffer, string.Format("dk_s{0}", keySuffix), ref selector, ref offset, ref length);
        config.Selector = selector;

        zqrduvfx.zkywbxye(buffer, string.Format("dk_d{0}", keySuffix), ref domain, ref offset, ref length);
        config.Domain = domain;

        zqrduvfx.zkywbxye(buffer, string.Format("PFXPath{0}", keySuffix), ref pfxPath, ref offset, ref length);
        config.PfxPath = pfxPath;

        zqrduvfx.zkywbxye(buffer, string.Format("PFXPassword{0}", keySuffix), ref pfxPassword, ref offset, ref length);
        config.PfxPassword = pfxPassword;

        zqrduvfx.zkywbxye(buffer, string.Format("CertStore{0}", keySuffix), ref certStore, ref offset, ref length);
        config.CertStore = certStore;

        zqrduvfx.zkywbxye(buffer, string.Format("CertStoreName{0}", keySuffix), ref certStoreName, ref offset, ref length);
        config.CertStoreName = certStoreName;

        zqrduvfx.zkywbxye(buffer, string.Format("CertSubjectName{0}", keySuffix), ref certSubjectName, ref offset, ref length);
        config.CertSubjectName = certSubjectName;

        zqrduvfx.zkywbxye(buffer, string.Format("method{0}", keySuffix), ref method, ref offset, ref length);
        config.Canonicalization = method;

        zqrduvfx.zkywbxye(buffer, string.Format("SignPart{0}", keySuffix), ref signPartText, ref offset, ref length);
        // int.Parse throws on empty, non-numeric or out-of-range text, and the catch turns that
        // into false. Only a positive number turns this on, so "1" gives true while "0" or "-1"
        // give false.
        config.SignPart = false;
        try
        {
            config.SignPart = int.Parse(signPartText) > 0;
        }
        catch
        {
            config.SignPart = false;
        }

        zqrduvfx.zkywbxye(buffer, string.Format("SignedHeader{0}", keySuffix), ref signedHeaders, ref offset, ref length);
        config.SignedHeaders = signedHeaders;

        string signLengthText = "";
        zqrduvfx.zkywbxye(buffer, string.Format("SignLength{0}", keySuffix), ref signLengthText, ref offset, ref length);
        // Parsed the same lenient way: "120" gives 120, empty or unparsable text gives 0, and
        // negative values pass through unchanged.
        config.SignLength = 0;
        try
        {
            config.SignLength = int.Parse(signLengthText);
        }
        catch
        {
            config.SignLength = 0;
        }

        string rsaType = "";
        zqrduvfx.zkywbxye(buffer, string.Format("RSAType{0}", keySuffix), ref rsaType, ref offset, ref length);
        config.RsaType = rsaType;

        return config;
    }

    public string RsaType {
		get {
			return this.rsaType;
		}
		set {
			rsaType = value;
		}
	}

	public string Canonicalization {
		get {
			return this.canonicalization;
		}
		set {
			canonicalization = value;
		}
	}

	public string Domain {
		get {
			return this.domain;
		}
		set {
			domain = value;
		}
	}

	public string Selector {
		get {
			return this.selector;
		}
		set {
			selector = value;
		}
	}

	public string PfxPath {
		get {
			return this.pfxPath;
		}
		set {
			pfxPath = value;
		}
	}

	public string PfxPassword {
		get {
			return this.pfxPassword;
		}
		set {
			pfxPassword = value;
		}
	}

	public string CertStore {
		get {
			return this.certStore;
		}
		set {
			certStore = value;
		}
	}

	public string CertStoreName {
		get {
			return this.certStoreName;
		}
		set {
			certStoreName = value;
		}
	}

	public string CertSubjectName {
		get {
			return this.certSubjectName;
		}
		set {
			certSubjectName = value;
		}
	}

	public bool SignPart {
		get {
			return this.signPart;
		}
		set {
			signPart = value;
		}
	}

	public int SignLength {
		get {
			return this.signLength;
		}
		set {
			signLength = value;
		}
	}

	public string SignedHeaders {
		get {
			return this.signedHeaders;
		}
		set {
			signedHeaders = value;
		}
	}
	private string domain = "";
	private string selector = "";
	private string pfxPath = "";
	private string pfxPassword = "";
	private string certStore = "";
	private string certStoreName = "";
	private string certSubjectName = "";
	private string signedHeaders = "";
	/// <summary>
	/// Matches the default Parse uses, so a configuration created directly also reports "nofws".
	/// </summary>
	private string canonicalization = "nofws";

	private string rsaType = "";
}
