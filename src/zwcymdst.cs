/// <summary>
/// Turns a text block into a record of certificate settings: a leading UTF-8 byte order mark is
/// stepped over, then zwcymdts.zwqfpneo looks up each value under a key built by formatting a
/// decoded pattern with keyPrefix. Every lookup passes the same two position integers by ref, so
/// whatever one call leaves in them carries into the next, and the call order below matters. Two
/// values are converted to a flag and a number, and parse failures fall back to false and 0. The
/// properties are plain accessors over the private fields.
/// </summary>
internal sealed class zwcymdst
{
    public static zwcymdst zgmmpxav(string source)
    {
        // Uses an empty prefix, so each decoded key pattern is formatted with "" in place of its
        // placeholder.
        return zgmmpxaw(source, "");
    }

    public static zwcymdst zgmmpxaw(string source, string keyPrefix)
    {
        zwcymdst certData = new zwcymdst();

        zwcymdsi bufCert = source;

        // Skip a UTF-8 byte order mark
        if ((bufCert.zefshxge > 3) && (bufCert.zdgktwzd(0) == 239) && (bufCert.zdgktwzd(1) == 187) && (bufCert.zdgktwzd(2) == 191))
        {
            bufCert += 3;
        }

        string iCertFormat = "";
        string iCertType = "";
        string iPrivateKey = "";
        string iFriendlyName = "";
        string sRawCert = "";
        string iSigAlg = "";
        string iEncCert = "";
        string iCertFingerprint = "";
        string iEncFlag = "";
        // Starts as a decoded default rather than "", and whatever the lookup leaves in it is
        // stored in zgxrgnff.
        string iEncAlg = wcymdtx.zgnkpfjh(42885);

        int iSigAlgPos = 0;
        int iFriendlyNamePos = 0;

        // iSigAlgPos and iFriendlyNamePos are only carried from call to call here and never read
        // by this method.
        zwcymdts.zwqfpneo(bufCert,
            string.Format(wcymdtx.zgnkpfjh(42898), keyPrefix),
            ref iCertFormat, ref iSigAlgPos, ref iFriendlyNamePos);
        certData.zgxrgnfh = iCertFormat;

        zwcymdts.zwqfpneo(bufCert,
            string.Format(wcymdtx.zgnkpfjh(44326), keyPrefix),
            ref iCertType, ref iSigAlgPos, ref iFriendlyNamePos);
        certData.zgxrgnfg = iCertType;

        zwcymdts.zwqfpneo(bufCert,
            string.Format(wcymdtx.zgnkpfjh(42939), keyPrefix),
            ref iFriendlyName, ref iSigAlgPos, ref iFriendlyNamePos);
        certData.zgxrgnfi = iFriendlyName;

        zwcymdts.zwqfpneo(bufCert,
            string.Format(wcymdtx.zgnkpfjh(44177), keyPrefix),
            ref sRawCert, ref iSigAlgPos, ref iFriendlyNamePos);
        certData.zgxrgnfj = sRawCert;

        zwcymdts.zwqfpneo(bufCert,
            string.Format(wcymdtx.zgnkpfjh(44413), keyPrefix),
            ref iSigAlg, ref iSigAlgPos, ref iFriendlyNamePos);
        certData.zgxrgnfk = iSigAlg;

        zwcymdts.zwqfpneo(bufCert,
            string.Format(wcymdtx.zgnkpfjh(44345), keyPrefix),
            ref iEncCert, ref iSigAlgPos, ref iFriendlyNamePos);
        certData.zgxrgnfl = iEncCert;

        zwcymdts.zwqfpneo(bufCert,
            string.Format(wcymdtx.zgnkpfjh(44313), keyPrefix),
            ref iCertFingerprint, ref iSigAlgPos, ref iFriendlyNamePos);
        certData.zgxrgnfm = iCertFingerprint;

        zwcymdts.zwqfpneo(bufCert,
            string.Format(wcymdtx.zgnkpfjh(44194), keyPrefix),
            ref iEncAlg, ref iSigAlgPos, ref iFriendlyNamePos);
        certData.zgxrgnff = iEncAlg;

        zwcymdts.zwqfpneo(bufCert,
            string.Format(wcymdtx.zgnkpfjh(44216), keyPrefix),
            ref iEncFlag, ref iSigAlgPos, ref iFriendlyNamePos);

        certData.zgxrgnfn = false;
        try
        {
            // Any positive integer counts as true, for example "2" gives true while "0" or "-1"
            // give false; an empty, non-numeric or overflowing text makes int.Parse throw and
            // lands in the catch.
            certData.zgxrgnfn = (int.Parse(iEncFlag) > 0);
        }
        catch
        {
            certData.zgxrgnfn = false;
        }

        zwcymdts.zwqfpneo(bufCert,
            string.Format(wcymdtx.zgnkpfjh(44105), keyPrefix),
            ref iPrivateKey, ref iSigAlgPos, ref iFriendlyNamePos);
        certData.zgxrgnfp = iPrivateKey;

        string iSMIMECapable = "";
        zwcymdts.zwqfpneo(bufCert,
            string.Format(wcymdtx.zgnkpfjh(44121), keyPrefix),
            ref iSMIMECapable, ref iSigAlgPos, ref iFriendlyNamePos);

        certData.zgxrgnfo = 0;
        try
        {
            // The parsed integer is stored as is, without range checks, so "-5" stays -5 while
            // "abc" or "" fall back to 0.
            certData.zgxrgnfo = int.Parse(iSMIMECapable);
        }
        catch
        {
            certData.zgxrgnfo = 0;
        }

        string iExtraInfo = "";
        // The last value read, so it sees the positions left by all the earlier lookups.
        zwcymdts.zwqfpneo(bufCert,
            string.Format(wcymdtx.zgnkpfjh(45042), keyPrefix),
            ref iExtraInfo, ref iSigAlgPos, ref iFriendlyNamePos);
        certData.zgxrgnfe = iExtraInfo;

        return certData;
    }

    
    public string zgxrgnfe
    {
        get { return extraInfo; }
        set { extraInfo = value; }
    }
    
    public string zgxrgnff
    {
        get { return encryptionAlgorithm; }
        set { encryptionAlgorithm = value; }
    }
    
    public string zgxrgnfg
    {
        get { return certType; }
        set { certType = value; }
    }
    
    public string zgxrgnfh
    {
        get { return certFormat; }
        set { certFormat = value; }
    }
    
    public string zgxrgnfi
    {
        get { return friendlyName; }
        set { friendlyName = value; }
    }
    
    public string zgxrgnfj
    {
        get { return rawCert; }
        set { rawCert = value; }
    }
    
    public string zgxrgnfk
    {
        get { return signatureAlgorithm; }
        set { signatureAlgorithm = value; }
    }
    
    public string zgxrgnfl
    {
        get { return encryptionCert; }
        set { encryptionCert = value; }
    }
    
    public string zgxrgnfm
    {
        get { return fingerprint; }
        set { fingerprint = value; }
    }
    
    /// <summary>
    /// Derived only from the numeric flag parsed in zgxrgnfw, never from the text itself.
    /// </summary>
    public bool zgxrgnfn
    {
        get { return isEncrypted; }
        set { isEncrypted = value; }
    }
    
    public int zgxrgnfo
    {
        get { return smimeCapabilities; }
        set { smimeCapabilities = value; }
    }
    
    public string zgxrgnfp
    {
        get { return privateKey; }
        set { privateKey = value; }
    }

    /// <summary>
    /// Instances built directly rather than parsed keep false and 0 here and "" in most strings.
    /// </summary>
    private bool isEncrypted;
    private int smimeCapabilities;
    private string certType = "";
    private string certFormat = "";
    private string friendlyName = "";
    private string rawCert = "";
    private string signatureAlgorithm = "";
    private string encryptionCert = "";
    private string fingerprint = "";
    private string privateKey = "";
    /// <summary>
    /// Its default comes from a different decoded entry than the parse default on the local
    /// iEncAlg, and a parse always overwrites it through zgxrgnff.
    /// </summary>
    private string encryptionAlgorithm = wcymdtx.zgnkpfjh(44781);
    private string extraInfo = "";
}
