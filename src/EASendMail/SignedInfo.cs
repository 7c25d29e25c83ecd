/*
 * Turns an information message string into a SignedInfo record. Parse converts the string to
 * zpceytfv and applies InfoMessage += 3 when the message starts with the UTF-8 byte order mark. It
 * then makes twelve zpaugvsw calls in a fixed order. Each call gets a key formatted with the
 * caller's prefix and returns its value through a ref string, which is copied into a property.
 * Enabled and Number are converted from text, falling back to false and 0.
 */
using System;
using System.Net.Sockets;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    /// <summary>
    /// Mutable holder whose properties only wrap the fields below; every string field starts empty
    /// except _infoType.
    /// </summary>
    internal sealed class SignedInfo
    {
        private string _systemInfo = "";
        private string _version = "";
        private string _userId = "";
        private string _keyDate = "";
        private string _publicKeyId = "";
        private string _keyDateStart = "";
        private string _keyDateEnd = "";
        private bool _enabled;
        private int _number;
        /// <summary>
        /// Applies only to instances created directly; Parse always assigns InfoType from its own
        /// lookup.
        /// </summary>
        private string _infoType = pceythk.zvovwjul(9305);
        private string _signature = "";
        private string _extra = "";

        public static SignedInfo Parse(string infoMessage)
        {
            return Parse(infoMessage, ""); //ok ,there is no username content in infomation message.
        }

        /// <summary>
        /// Every key is string.Format over a pceythk.zvovwjul string with prefix as its argument,
        /// so changing prefix changes every key passed to zpaugvsw; an empty prefix fills the
        /// placeholder with nothing.
        /// </summary>
        public static SignedInfo Parse(string infoMessage, string prefix)
        {
            SignedInfo info = new SignedInfo();

            zpceytfv InfoMessage = (zpceytfv)infoMessage;

            string version = "";
            string SignedID_Systeminfo = "";
            string Extra = "";
            string SignedID_UserID = "";
            string SignedID_KeyDate = "";
            string PublicKeyID = "";
            string SignedID_KeyDateStart = "";
            string SignedID_KeyDateEnd = "";
            string Enabled = "";
            string InfoType = pceythk.zvovwjul(12283);
            // pos1 and len go by ref into every zpaugvsw call and are never reset here, so
            // whatever one call leaves in them reaches the next; reordering the calls can change
            // what each one receives.
            int pos1 = 0;
            int len = 0;
            string Number = "";

            // The length test comes first so positions 0 to 2 are read only when zbalvkhp exceeds
            // 3; a message whose zbalvkhp is exactly 3 is left as it is.
            if (InfoMessage.zbalvkhp > 3 && InfoMessage.zwmamrpu(0) == 0xEF)
            {
                // EF BB BF is the UTF-8 byte order mark; InfoMessage += 3 is applied only when all
                // three values match.
                if (InfoMessage.zwmamrpu(1) == 0xBB && InfoMessage.zwmamrpu(2) == 0xBF)
                {
                    InfoMessage += 3;
                }
            }

            zpceythf.zpaugvsw(InfoMessage, string.Format(pceythk.zvovwjul(12277), prefix), ref version, ref pos1, ref len);
            info.Version = version;

            zpceythf.zpaugvsw(InfoMessage, string.Format(pceythk.zvovwjul(9273), prefix), ref SignedID_Systeminfo, ref pos1, ref len);
            info.SystemInfo = SignedID_Systeminfo;

            zpceythf.zpaugvsw(InfoMessage, string.Format(pceythk.zvovwjul(9456), prefix), ref SignedID_UserID, ref pos1, ref len);
            info.UserId = SignedID_UserID;

            zpceythf.zpaugvsw(InfoMessage, string.Format(pceythk.zvovwjul(9356), prefix), ref SignedID_KeyDate, ref pos1, ref len);
            info.KeyDate = SignedID_KeyDate;

            zpceythf.zpaugvsw(InfoMessage, string.Format(pceythk.zvovwjul(9229), prefix), ref PublicKeyID, ref pos1, ref len);
            info.PublicKeyId = PublicKeyID;

            zpceythf.zpaugvsw(InfoMessage, string.Format(pceythk.zvovwjul(9373), prefix), ref SignedID_KeyDateStart, ref pos1, ref len);
            info.KeyDateStart = SignedID_KeyDateStart;

            zpceythf.zpaugvsw(InfoMessage, string.Format(pceythk.zvovwjul(12071), prefix), ref SignedID_KeyDateEnd, ref pos1, ref len);
            info.KeyDateEnd = SignedID_KeyDateEnd;

            zpceythf.zpaugvsw(InfoMessage, string.Format(pceythk.zvovwjul(9565), prefix), ref InfoType, ref pos1, ref len);
            info.InfoType = InfoType;

            zpceythf.zpaugvsw(InfoMessage, string.Format(pceythk.zvovwjul(9265), prefix), ref Enabled, ref pos1, ref len);
            // Any parse failure, including an empty or null string or a number too large for int,
            // is caught and leaves false; only values above zero give true, so "1" gives true
            // while "0" and "-5" give false.
            info.Enabled = false;
            try
            {
                info.Enabled = int.Parse(Enabled) > 0;
            }
            catch
            {
                info.Enabled = false;
            }

            zpceythf.zpaugvsw(InfoMessage, string.Format(pceythk.zvovwjul(9240), prefix), ref Extra, ref pos1, ref len);
            info.Extra = Extra;

            zpceythf.zpaugvsw(InfoMessage, string.Format(pceythk.zvovwjul(9320), prefix), ref Number, ref pos1, ref len);
            // Same fallback as Enabled: "42" gives 42, while "", "x" or "3000000000", which
            // overflows int, gives 0.
            info.Number = 0;
            try
            {
                info.Number = int.Parse(Number);
            }
            catch
            {
                info.Number = 0;
            }

            string Signature = "";
            zpceythf.zpaugvsw(InfoMessage, string.Format(pceythk.zvovwjul(9318), prefix), ref Signature, ref pos1, ref len);
            info.Signature = Signature;

            return info;
        }

        public string Signature { get { return _signature; } set { _signature = value; } }

        public string InfoType { get { return _infoType; } set { _infoType = value; } }

        public string SystemInfo { get { return _systemInfo; } set { _systemInfo = value; } }

        public string Version { get { return _version; } set { _version = value; } }

        public string UserId { get { return _userId; } set { _userId = value; } }

        public string KeyDate { get { return _keyDate; } set { _keyDate = value; } }

        public string PublicKeyId { get { return _publicKeyId; } set { _publicKeyId = value; } }

        public string KeyDateStart { get { return _keyDateStart; } set { _keyDateStart = value; } }

        public string KeyDateEnd { get { return _keyDateEnd; } set { _keyDateEnd = value; } }

        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        public int Number { get { return _number; } set { _number = value; } }

        public string Extra { get { return _extra; } set { _extra = value; } }
    }
}
