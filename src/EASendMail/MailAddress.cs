using System;
using System.Globalization;
namespace EASendMail
{
    using System.Security.Cryptography.X509Certificates;

    /// <summary> 
    /// Mail Address class
    /// </summary>
    public sealed class MailAddress
    {
        /// <summary>
        /// Trim only strips these characters from the ends, so "\"Joe\" " becomes "Joe" while inner
        /// quotes and brackets are kept.
        /// </summary>
        private static readonly char[] NameTrimChars = new char[] { '\'', '<', '>', '"', ' ', '\t', '\r', '\n' };
        private static readonly char[] AddressTrimChars = new char[] { '<', '>', ' ', '\t', '\r', '\n' };
        private object m_tag = null;
        private X509Certificate2 m_certificate2;
        private string m_additional = "";
        private string m_name = "";
        private string m_address = "";
        private Certificate m_certificate = new Certificate();

        /// <summary>
        /// MailAddress class constructor
        /// </summary>
        /// <param name="name">The display name. For example, in the address Display Name &lt;user@example.com&gt;, Display Name is the display name.</param>
        /// <param name="address">The e-mail address of the mail address.</param>
        public MailAddress(string name, string address)
        {
            this.Name = name;
            this.Address = address;
        }

        internal object Tag
        {
            get { return this.m_tag; }
            set { this.m_tag = value; }
        }

        /// <summary>
        /// MailAddress class constructor
        /// </summary>
        /// <param name="address">A String that contains an e-mail address and an optional display name.</param>
        public MailAddress(string address)
        {
            // Null or empty input leaves Name and Address as the empty strings from the field
            // initializers.
            if (address == null || address.Length == 0)
                return;

            string addressname = "";
            string email = address;
            int pos = address.LastIndexOf('<');
            if (pos != -1)
            {
                email = address.Substring(pos + 1);
                addressname = address.Substring(0, pos);
            }
            this.Name = addressname;
            this.Address = email;
        }

        /// <summary>Converts a string to a MailAddress.</summary>
        /// <param name="s">
        /// A <see cref="T:System.String"></see> that specifies an SMTP address.</param>
        /// <returns>
        /// A <see cref="MailAddress"></see> object initialized with the address specified by the <paramref name="s"></paramref> parameter.
        /// </returns>
        public static implicit operator MailAddress(string s)
        {
            return new MailAddress(s);
        }


        /// <summary>
        /// Retrieves preferred domain associated with this email address
        /// </summary>
        /// <returns></returns>
        public string GetAddressDomain()
        {
            string sDomain = "";
            if (!String.IsNullOrEmpty(m_address))
            {
                // Everything after the last '@' is returned. An address without '@', or an empty
                // one, yields "".
                int nPos = m_address.LastIndexOf('@');
                if (nPos != -1)
                {
                    sDomain = m_address.Substring(nPos + 1);
                }
            }
            return sDomain;
        }

        /// <summary>
        /// Optional email address parameters in RFC821 MAIL FROM or RC8059 RCPT TO, for SMTP protocol extension
        /// http://www.ietf.org/rfc/rfc1869.txt
        /// </summary>
        public string Additional
        {
            get { return this.m_additional; }
            set
            {
                // Null becomes "", so ToRcptToString can test Length without a null check.
                this.m_additional = (value == null) ? string.Empty : value.Trim();
            }
        }

        /// <summary>
        /// user display name of recipient or sender (unicode)
        /// </summary>
        public string Name
        {
            get { return this.m_name; }
            set
            {
                this.m_name = (value == null) ? string.Empty : value.Trim(NameTrimChars);
            }
        }

        /// <summary>         
        /// user email address of recipient or sender (unicode)
        /// </summary>
        public string Address
        {
            get { return this.m_address; }
            set
            {
                // Address is always stored in its ASCII form. GetAddressDomain, ToRcptToString,
                // ToString and Copy all see that form, and only UnicodeAddress converts back.
                this.m_address = (value == null) ? string.Empty : ToAsciiAddress(value.Trim(AddressTrimChars));
            }
        }

        /// <summary>
        /// Unicode string format of address. Since there may be some reserved unicode characters in email domain part. E.g. joe@中国，will be encode to joe@xn--fiqs8s, it is invalid to gethostbyname and not supported by DeliverByDNS method and other SMTP clients.
        /// This property will covert to unicode from idn automatically. 
        /// </summary>
        public string UnicodeAddress
        {
            // The conversion runs on every read and is not cached. If it fails, the stored ASCII
            // form is returned.
            get { return ToUnicodeAddress(this.m_address); }
        }

        /// <summary>
        /// SSL certificate. Never set this property if Encrypt is null or empty
        /// </summary>
        [System.Obsolete("This property is obsolete. Use Certificate2 property instead.", false)]
        public Certificate Certificate
        {
            get { return this.m_certificate; }
            set { this.m_certificate = value; }
        }

        /// <summary>
        /// TLS/SSL certificate that will be used to validate server certificate, or FromAuth configuration.
        /// </summary>
        public X509Certificate2 Certificate2
        {
            get { return this.m_certificate2; }
            set { this.m_certificate2 = value; }
        }


        /// <summary>
        /// Retrieves a new instance of the <see cref="MailAddress"/> class that is the copy of this instance.
        /// </summary>
        /// <returns>
        /// Copied <see cref="MailAddress"/> object
        /// </returns>
        public MailAddress Copy()
        {
            // The certificate objects and the tag are shared references, not cloned. The stored
            // ASCII address passes through the Address setter and ToAsciiAddress again.
            return new MailAddress(this.m_name, this.m_address)
            {
                Certificate = this.m_certificate,
                Certificate2 = this.m_certificate2,
                Additional = this.Additional,
                Tag = this.Tag
            };
        }

        /// <summary>
        /// Retrieves ANSI encoding string for RCPT TO parameter in SMTP protocol.
        /// RCPT TO:Name &lt;Email&gt; [params]
        /// </summary>
        /// <returns>ANSI encoding string</returns>
        public string ToRcptToString()
        {
            // If no Additional value, return address only
            if (this.m_additional.Length == 0)
                return string.Format(hdrvvqk.zowyhdpz(22449), this.m_address);
            return string.Format(hdrvvqk.zowyhdpz(21520), this.m_address, this.m_additional);
        }

        /// <summary>
        /// Retrieves ANSI encoding string for Message Header fields (From:, To:, CC: etc.)
        /// </summary>
        /// <returns>ANSI encoding string</returns>
        public override string ToString()
        {
            // An empty name yields the address-only form, so no empty display name is written.
            if (this.m_name.Length != 0)
                return string.Format(hdrvvqk.zowyhdpz(21514), QuoteDisplayName(this.m_name), this.m_address);
            return string.Format(hdrvvqk.zowyhdpz(19065), this.m_address);
        }

        private static string QuoteDisplayName(string displayName)
        {
            // The name is returned unchanged when it is empty or contains none of the listed
            // characters; only otherwise is it wrapped.
            if (displayName.Length == 0)
                return displayName;
            if (displayName.IndexOfAny(hdrvvqk.zowyhdpz(19549).ToCharArray()) == -1)
                return displayName;
            return string.Format(hdrvvqk.zowyhdpz(19634), displayName);
        }

        /// <summary>
        /// Retrieves Encoded string for Message Header fields (From:, To:, CC: etc.)
        /// </summary>
        /// <param name="encodingType">Header encoding type. MIME_B is the default encoding method.
        /// </param>
        /// <param name="charset">Character set used in header. ANSI transforms should be specified for non-ASCII string.</param>
        /// <returns>
        /// Fully encoded string for Message Header fields, if Name field contains non-ASCII string, Name will be encoded automatically by specified encoding method and character set.
        /// </returns>
        public string ToEncodedString(HeaderEncodingType encodingType, string charset)
        {
            // Name specified
            if (this.m_name.Length != 0)
                return string.Format(hdrvvqk.zowyhdpz(19099), QuoteDisplayName(EncodedWordCodec.EncodeHeader(this.m_name, charset, encodingType)), this.m_address);
            // Without a display name, encodingType and charset have no effect.
            return string.Format(hdrvvqk.zowyhdpz(19073), this.m_address);
        }


        private static string ToAsciiAddress(string address)
        {
            string domain, result;
            try
            {
                if (string.IsNullOrEmpty(address))
                {
                    return address;
                }
                System.Globalization.IdnMapping mapping = new System.Globalization.IdnMapping();
                // Under STD3 rules a label may hold only letters, digits and hyphens. A local part
                // such as "joe_x" makes GetAscii throw; such a local part is kept as given while
                // the domain is still converted.
                mapping.UseStd3AsciiRules = true;
                // The split is at the first '@', unlike GetAddressDomain, which uses the last one.
                // Both the local part and the domain go through IdnMapping, so "joe@中国" is stored
                // as "joe@xn--fiqs8s".
                int at = address.IndexOf('@');
                if (at != -1)
                {

                    string user = address.Substring(0, at);
                    domain = address.Substring(at + 1);

                    if (user.Length > 0)
                    {
                        try
                        {
                            user = mapping.GetAscii(user);
                        }
                        catch (ArgumentException)
                        {
                            // Local part left as given.
                        }
                    }
                    if (domain.Length > 0)
                        domain = mapping.GetAscii(domain);

                    result = string.Format(hdrvvqk.zowyhdpz(19083), user, domain);
                }
                else
                    result = mapping.GetAscii(address);
            }
            catch
            {
                // The Address setter never throws for text that IdnMapping rejects; the trimmed
                // input is stored unconverted.
                result = address;
            }
            return result;
        }

        private static string ToUnicodeAddress(string address)
        {
            string domain, result;
            try
            {
                if (string.IsNullOrEmpty(address))
                {
                    return address;
                }
                System.Globalization.IdnMapping mapping = new System.Globalization.IdnMapping();
                mapping.UseStd3AsciiRules = true;
                int at = address.IndexOf('@');
                if (at != -1)
                {

                    string user = address.Substring(0, at);
                    domain = address.Substring(at + 1);

                    if (user.Length > 0)
                        user = mapping.GetUnicode(user);
                    if (domain.Length > 0)
                        domain = mapping.GetUnicode(domain);

                    result = string.Format(hdrvvqk.zowyhdpz(19284), user, domain);
                }
                else
                    result = mapping.GetUnicode(address);
            }
            catch
            {
                // On any conversion failure the stored address is returned unchanged, so this
                // getter does not throw.
                result = address;
            }
            return result;
        }
    }
}
