/*
 * Builds a settings object from configuration text by reading a fixed set of keys, each of which
 * can carry a suffix so that several sets can sit in one text. zjpnopez converts the text and
 * skips a leading UTF-8 byte-order mark. It then looks up each key through zdtyiwcj.zemtephv, with
 * one index and count pair shared across all the lookups. Most values are copied straight into
 * properties, while the sign-part and sign-length values are parsed as integers and fall back to
 * false or zero when parsing fails.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

internal sealed class zdtyiwbl
{
    /// <summary>
    /// Passes an empty suffix, so the keys are looked up bare, such as "dk_s" and "PFXPath".
    /// </summary>
    public static zdtyiwbl zjpnopey(string content)
    {
        return zjpnopez(content, "");
    }

    /// <summary>
    /// Each key name is the fixed name with suffix appended; with suffix "2" the lookups use
    /// "dk_s2", "dk_d2", "SignLength2" and so on.
    /// </summary>
    public static zdtyiwbl zjpnopez(string content, String suffix)
    {
        zdtyiwba data = (zdtyiwba)content;

        // remove utf8 bom header
        if (data.zybirijw > 3 && data.zepvkpbv(0) == 0xEF && data.zepvkpbv(1) == 0xBB &&
            data.zepvkpbv(2) == 0xBF)
            data += 3;

        String selector = "";
        // index and count go by reference into every lookup below, so each call starts from
        // whatever the previous call left in them.
        int index = 0, count = 0;

        zdtyiwcj.zemtephv(data, String.Format("dk_s{0}", suffix), ref selector, ref index, ref count);

        String domain = "", signedHeader = "", pfxPath = "", pfxPassword = "", certStore = "";
        String certStoreName = "", certSubjectName = "", signPart = "", method = "nofws";
        zdtyiwcj.zemtephv(data, String.Format("dk_d{0}", suffix), ref domain, ref index, ref count);
        zdtyiwcj.zemtephv(data, String.Format("SignedHeader{0}", suffix), ref signedHeader, ref index, ref count);
        zdtyiwcj.zemtephv(data, String.Format("PFXPath{0}", suffix), ref pfxPath, ref index, ref count);
        zdtyiwcj.zemtephv(data, String.Format("PFXPassword{0}", suffix), ref pfxPassword, ref index, ref count);
        zdtyiwcj.zemtephv(data, String.Format("CertStore{0}", suffix), ref certStore, ref index, ref count);
        zdtyiwcj.zemtephv(data, String.Format("CertStoreName{0}", suffix), ref certStoreName, ref index, ref count);
        zdtyiwcj.zemtephv(data, String.Format("CertSubjectName{0}", suffix), ref certSubjectName, ref index, ref count);
        zdtyiwcj.zemtephv(data, String.Format("SignPart{0}", suffix), ref signPart, ref index, ref count);
        zdtyiwcj.zemtephv(data, String.Format("method{0}", suffix), ref method, ref index, ref count);

        zdtyiwbl dk_sendeer = new zdtyiwbl();
        dk_sendeer.zrfghdgy = domain;
        dk_sendeer.zrfghdgz = selector;
        dk_sendeer.zrfghdha = pfxPath;
        dk_sendeer.zrfghdhb = pfxPassword;
        dk_sendeer.zrfghdhc = certStore;
        dk_sendeer.zrfghdhd = certStoreName;
        dk_sendeer.zrfghdhe = certSubjectName;
        dk_sendeer.zrfghdhf = false;
        try
        {
            // For example, "1" gives true, while "0" or "-5" gives false; empty, null, non-numeric
            // or out-of-range text makes int.Parse throw, and the catch sets false.
            dk_sendeer.zrfghdhf = int.Parse(signPart) > 0; // sign entire message
        }
        catch
        {
            dk_sendeer.zrfghdhf = false;
        }
        String signLength = "";
        zdtyiwcj.zemtephv(data, String.Format("SignLength{0}", suffix), ref signLength, ref index, ref count);
        dk_sendeer.zrfghdhg = 0;
        try
        {
            // Uses the same fallback as the sign-part value: text that int.Parse rejects, such as
            // "abc" or a number beyond int range, leaves the length at 0.
            dk_sendeer.zrfghdhg = int.Parse(signLength);
        }
        catch
        {
            dk_sendeer.zrfghdhg = 0;
        }
        dk_sendeer.zrfghdhh = signedHeader;
        String rsaType = "";
        zdtyiwcj.zemtephv(data, String.Format("RSAType{0}", suffix), ref rsaType, ref index, ref count);

        dk_sendeer.zrfghdgw = rsaType;

        dk_sendeer.zrfghdgx = method;
        return dk_sendeer;
    }

    private String _domain = "";
    public String zrfghdgy
    {
        get { return _domain; }
        set { _domain = value; }
    }

    private String _selector = "";
    public String zrfghdgz
    {
        get { return _selector; }
        set { _selector = value; }
    }

    private String _pfxPath = "";
    public String zrfghdha
    {
        get { return _pfxPath; }
        set { _pfxPath = value; }
    }

    private String _pfxPassword = "";
    public String zrfghdhb
    {
        get { return _pfxPassword; }
        set { _pfxPassword = value; }
    }

    private String _certStore = "";
    public String zrfghdhc
    {
        get { return _certStore; }
        set { _certStore = value; }
    }

    private String _certStoreName = "";
    public String zrfghdhd
    {
        get { return _certStoreName; }
        set { _certStoreName = value; }
    }

    private String _certSubjectName = "";
    public String zrfghdhe
    {
        get { return _certSubjectName; }
        set { _certSubjectName = value; }
    }

    private String _signedHeader = "";
    public String zrfghdhh
    {
        get { return _signedHeader; }
        set { _signedHeader = value; }
    }

    private bool _signEntireMessage = false;
    public bool zrfghdhf
    {
        get { return _signEntireMessage; }
        set { _signEntireMessage = value; }
    }

    private int _signLength = 0; // sign length
    public int zrfghdhg
    {
        get { return _signLength; }
        set { _signLength = value; }
    }

    /// <summary>
    /// This default matches the starting value of method in zjpnopez, so an instance created
    /// directly begins with the same method.
    /// </summary>
    private String _method = "nofws";
    public String zrfghdgx
    {
        get { return _method; }
        set { _method = value; }
    }

    private String _rsaType = "";
    public String zrfghdgw
    {
        get { return _rsaType; }
        set { _rsaType = value; }
    }
};
