/*
 * Builds a set of signing settings from header-style text. Parse looks up each setting under a key
 * name with an optional suffix appended, using MailHelper.FindHeader, and copies each found string
 * onto the matching property. Two settings are turned into numbers, falling back to false and zero
 * when the text cannot be parsed. The rest of the class is plain get/set properties whose field
 * initializers give the defaults: empty strings, "nofws", false and zero.
 */
using System.Security.Cryptography;

namespace EASendMail {
    internal sealed class DKSign {

        public static DKSign Parse(string text) {
            // With an empty suffix the keys are looked up exactly as written, for example "dk_s"
            // and "PFXPath".
            return Parse(text, "");
        }

        /// <summary>
        /// The suffix is appended to every key before lookup, so a suffix of "2" searches for
        /// "dk_s2", "dk_d2", "RSAType2" and so on. Every key gets the same suffix.
        /// </summary>
        public static DKSign Parse(string text, string suffix) {
            DKSign sign = new DKSign();
            // The string becomes a BytePointer through an implicit conversion, and both the byte
            // order mark check and every FindHeader call read from it.
            BytePointer buffer = text;
            string selector = "";
            string domainName = "";
            string signedHeader = "";
            string pfxPath = "";
            string pfxPassword = "";
            string certStore = "";
            string certStoreName = "";
            string certSubjectName = "";
            string signPart = "";
            string method = "nofws";
            // position and length are shared by every FindHeader call and overwritten each time;
            // their values after a call are not used here.
            int position = 0;
            int length = 0;

            // skip a UTF-8 byte order mark
            if (buffer.Length > 3 && buffer.PeekAt(0) == 239 && buffer.PeekAt(1) == 187 && buffer.PeekAt(2) == 191) {
                // Advancing past the three bytes keeps them from being read as part of the first
                // key. A text of exactly those three bytes fails the Length > 3 test and is not
                // advanced.
                buffer += 3;
            }

            MailHelper.FindHeader(buffer, string.Format("dk_s{0}", suffix), ref selector, ref position, ref length);
            sign.Selector = selector;

            MailHelper.FindHeader(buffer, string.Format("dk_d{0}", suffix), ref domainName, ref position, ref length);
            sign.DomainName = domainName;

            MailHelper.FindHeader(buffer, string.Format("PFXPath{0}", suffix), ref pfxPath, ref position, ref length);
            sign.PfxPath = pfxPath;

            MailHelper.FindHeader(buffer, string.Format("PFXPassword{0}", suffix), ref pfxPassword, ref position, ref length);
            sign.PfxPassword = pfxPassword;

            MailHelper.FindHeader(buffer, string.Format("CertStore{0}", suffix), ref certStore, ref position, ref length);
            sign.CertStore = certStore;

            MailHelper.FindHeader(buffer, string.Format("CertStoreName{0}", suffix), ref certStoreName, ref position, ref length);
            sign.CertStoreName = certStoreName;

            MailHelper.FindHeader(buffer, string.Format("CertSubjectName{0}", suffix), ref certSubjectName, ref position, ref length);
            sign.CertSubjectName = certSubjectName;

            MailHelper.FindHeader(buffer, string.Format("method{0}", suffix), ref method, ref position, ref length);
            sign.Method = method;

            MailHelper.FindHeader(buffer, string.Format("SignPart{0}", suffix), ref signPart, ref position, ref length);
            sign.SignPart = false;
            try {
                // Any integer above zero turns SignPart on. "1" gives true, while "0" and "-3"
                // give false. An empty or non-numeric value makes int.Parse throw, and the catch
                // leaves SignPart false.
                sign.SignPart = int.Parse(signPart) > 0;
            } catch {
                sign.SignPart = false;
            }

            MailHelper.FindHeader(buffer, string.Format("SignedHeader{0}", suffix), ref signedHeader, ref position, ref length);
            sign.SignedHeader = signedHeader;

            string signLength = "";
            MailHelper.FindHeader(buffer, string.Format("SignLength{0}", suffix), ref signLength, ref position, ref length);
            sign.SignLength = 0;
            try {
                // A missing or non-numeric value, or one too large for an int such as
                // "99999999999", makes int.Parse throw, and the catch leaves SignLength at 0.
                sign.SignLength = int.Parse(signLength);
            } catch {
                sign.SignLength = 0;
            }

            string rsaType = "";
            MailHelper.FindHeader(buffer, string.Format("RSAType{0}", suffix), ref rsaType, ref position, ref length);
            sign.RsaType = rsaType;

            return sign;
        }

        private string rsaType = "";
        public string RsaType { get => rsaType; set => rsaType = value; }

        /// <summary>
        /// The default "nofws" is kept only on an object built directly. Parse always overwrites
        /// Method with whatever its local holds after the lookup.
        /// </summary>
        private string method = "nofws";
        /// <summary>
        /// Method
        /// </summary>
        public string Method { get => method; set => method = value; }

        private string domainName = "";
        /// <summary>
        /// DomainName
        /// </summary>
        public string DomainName { get => domainName; set => domainName = value; }
        private string selector = "";
        /// <summary>
        /// Selector
        /// </summary>
        public string Selector { get => selector; set => selector = value; }
        private string pfxPath = "";
        public string PfxPath { get => pfxPath; set => pfxPath = value; }
        private string pfxPassword = "";
        /// <summary>
        /// PFX password
        /// </summary>
        public string PfxPassword { get => pfxPassword; set => pfxPassword = value; }
        private string certStore = "";
        public string CertStore { get => certStore; set => certStore = value; }
        private string certStoreName = "";
        /// <summary>
        /// Store name
        /// </summary>
        public string CertStoreName { get => certStoreName; set => certStoreName = value; }
        private string certSubjectName = "";
        /// <summary>
        /// Certificate subject name
        /// </summary>
        public string CertSubjectName { get => certSubjectName; set => certSubjectName = value; }
        /// <summary>
        /// Parse sets this to true only when the SignPart text parses as an integer greater than
        /// zero.
        /// </summary>
        private bool signPart = false;
        public bool SignPart { get => signPart; set => signPart = value; }
        /// <summary>
        /// Parse leaves this at 0 whenever the SignLength text is not a valid int.
        /// </summary>
        private int signLength = 0;
        public int SignLength { get => signLength; set => signLength = value; }
        private string signedHeader = "";
        public string SignedHeader { get => signedHeader; set => signedHeader = value; }
    }

}
