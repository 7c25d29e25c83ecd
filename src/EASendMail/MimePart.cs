using EASendMail;
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    /// <summary>
    /// Represents smtp MIME type mail message object.
    /// </summary>
    public class MimePart
    {
      /// <summary>
        /// Line feed character need be folded
        /// </summary>
        public static string FoldingBreak = "\r\n\t";

        protected HeaderCollection _headers = new HeaderCollection();
        /// <summary>
        /// Null means the encoded form is not cached and must be built from _unencodedContent.
        /// </summary>
        protected internal byte[] _encodedContent;
        protected string            _charset        = EmailUtil.GetDefaultCharset();
        protected string            _name           = "";
        protected string            _contentId      = "";
        protected bool              _isBodyText     = true;
        protected TransferEncodingType _transferEncoding = TransferEncodingType.EncodingQuotedPrintable;
        protected HeaderEncodingType _headerEncoding;
        protected string            _boundary       = "";
        protected string            _reportType     = "";
        internal MimePartCollection _mimeParts      = new MimePartCollection();
        internal SignatureHashAlgorithmType _signatureHashAlgorithm;

        /// <summary>
        /// Initializes a new MIME part with default headers.
        /// </summary>
        public MimePart()
        {
            InitHeaders();
        }

        internal int AppendBufferSize
        {
            // Prefers the unencoded size when it is non-empty, falls back to the encoded size, and
            // gives 0 when neither holds data.
            get
            {
                if (_unencodedContent != null && _unencodedContent.Length > 0)
                {
                    return _unencodedContent.Length;
                }
                else if (_encodedContent != null)
                {
                    return _encodedContent.Length;
                }

                return 0;
            }
        }
        /// <summary>
        /// Specifies encoding of extended e-mail headers with Unicode data
        /// </summary>
        public virtual HeaderEncodingType HeaderEncoding
        {
            get
            {
                return _headerEncoding;
            }
            set
            {
                _headerEncoding = value;
            }
        }
        /// <summary>
        /// Name of the body part
        /// </summary>
        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        /// <summary>
        /// ReportType - Defines application/report type
        /// </summary>
        public virtual string ReportType
        {
            get { return _reportType; }
            set { _reportType = value; }
        }

        /// <summary>
        /// Specifies Content-ID
        /// </summary>
        public virtual string ContentID
        {
            get { return _contentId; }
            set { _contentId = value; }
        }

        /// <summary>
        /// Specifies the boundary of Internet message.
        /// Setting it rebuilds the Content-Type header from the sub parts.
        /// </summary>
        public string Boundary
        {
            get
            {
                return _boundary;
            }
            set
            {
                // A null boundary is rejected before any state changes.
                if (value == null)
                {
                    throw new System.NullReferenceException();
                }

                _boundary = value;

                string contentType = "multipart/mixed";
                // The report type is written back trimmed, so the property reads the trimmed value
                // after this.
                _reportType = _reportType.Trim();
                if (_reportType.Length > 0)
                {
                    contentType = string.Format("multipart/report{0}; report-type={1}", FoldingBreak, _reportType);
                }

                // With no sub parts the boundary is stored but the Content-Type header is left
                // untouched.
                int count = MimeParts.Count;
                if (count == 0)
                {
                    return;
                }

                // Any hash algorithm other than the four listed maps to micalg=sha1.
                string micalg;
                switch (_signatureHashAlgorithm)
                {
                    case SignatureHashAlgorithmType.SHA256:
                        micalg = "sha256";
                        break;
                    case SignatureHashAlgorithmType.SHA384:
                        micalg = "sha384";
                        break;
                    case SignatureHashAlgorithmType.SHA512:
                        micalg = "sha512";
                        break;
                    case SignatureHashAlgorithmType.MD5:
                        micalg = "md5";
                        break;
                    default:
                        micalg = "sha1";
                        break;
                }

                // The scan stops at the first part that decides the type. A signature part ends it
                // with multipart/signed, and so do an alternative part and a part with a
                // Content-Disposition. A plain or HTML body followed by a matching sibling ends it
                // with multipart/alternative. Any other part lets the scan go on to the next one.
                bool sniffLastPart = false;
                for (int num = 0; num < count; num++)
                {
                    MimePart mimePart = MimeParts[num] as MimePart;
                    string partType = mimePart.Headers.GetValueOfKey("Content-Type").ToLower();
                    if (partType.IndexOf("application/x-pkcs7-signature") != -1)
                    {
                        contentType = string.Format("multipart/signed{0}; protocol=\"application/x-pkcs7-signature\"{1}; micalg={2}",
                            FoldingBreak, FoldingBreak, micalg);
                        break;
                    }

                    if (partType.IndexOf("application/pkcs7-signature") != -1)
                    {
                        contentType = string.Format("multipart/signed{0}; protocol=\"application/pkcs7-signature\"{1}; micalg={2}",
                            FoldingBreak, FoldingBreak, micalg);
                        break;
                    }

                    string content = "";
                    EmailUtil.TryDecodeStructuredHeaderValueToUnicode(mimePart.Headers.GetValueOfKey("Content-Type"), ref content);
                    if (string.Compare(content, "multipart/alternative", true) == 0)
                    {
                        if (num == 0 && count == 2)
                        {
                            sniffLastPart = true;
                        }
                        break;
                    }

                    // This overrides a multipart/report type set above, so any part with a
                    // disposition makes the message mixed.
                    if (mimePart.Headers.GetValueOfKey("Content-Disposition").Trim().Length > 0)
                    {
                        contentType = "multipart/mixed";
                        if (num == 0 && count == 2)
                        {
                            sniffLastPart = true;
                        }
                        break;
                    }

                    // Plain text becomes alternative if any later part is an HTML or plain body
                    // part, or any calendar part. A calendar part counts even when IsBodyText is
                    // false.
                    if (partType.IndexOf("text/plain") != -1 && num < count - 1)
                    {
                        for (int next = num + 1; next < count; next++)
                        {
                            MimePart nextPart = MimeParts[next] as MimePart;
                            string nextType = nextPart.Headers.GetValueOfKey("Content-Type").ToLower();
                            if ((nextType.IndexOf("text/html") != -1 && nextPart.IsBodyText)
                                || (nextType.IndexOf("text/plain") != -1 && nextPart.IsBodyText)
                                || nextType.IndexOf("text/calendar") != -1)
                            {
                                contentType = "multipart/alternative";
                                break;
                            }
                        }
                    }
                    else if (partType.IndexOf("text/html") != -1 && num < count - 1)
                    {
                        // For HTML, the look-ahead stops at a nested multipart/alternative part,
                        // and a later HTML part does not count as an alternative.
                        for (int next = num + 1; next < count; next++)
                        {
                            MimePart nextPart = MimeParts[next] as MimePart;
                            string nextContent = "";
                            EmailUtil.TryDecodeStructuredHeaderValueToUnicode(nextPart.Headers.GetValueOfKey("Content-Type"), ref nextContent);
                            if (string.Compare(nextContent, "multipart/alternative", true) == 0)
                            {
                                break;
                            }

                            string nextType = nextPart.Headers.GetValueOfKey("Content-Type").ToLower();
                            if ((nextType.IndexOf("text/plain") != -1 && nextPart.IsBodyText)
                                || nextType.IndexOf("text/calendar") != -1)
                            {
                                contentType = "multipart/alternative";
                                break;
                            }
                        }
                    }

                    // Once alternative is chosen, later parts are not inspected. Otherwise the
                    // scan goes on, so a plain part followed only by attachments stays mixed.
                    if (string.Compare(contentType, "multipart/alternative", true) == 0)
                    {
                        break;
                    }
                }

                // This is set only when there are exactly two parts and the first one ended the
                // scan by being multipart/alternative or by having a Content-Disposition. The
                // second part is then checked for a signature, so a body plus a signature becomes
                // multipart/signed.
                if (sniffLastPart)
                {
                    MimeSniff(MimeParts[count - 1] as MimePart, micalg, ref contentType);
                }

                // The header value puts a FoldingBreak between the media type and the boundary
                // parameter. For example, a boundary of "abc" with no report type gives
                // "multipart/mixed" + FoldingBreak + "; boundary=abc".
                string str3 = string.Format("{0}{1}; boundary={2}", contentType, FoldingBreak, _boundary);
                Headers.ReplaceHeader(new HeaderItem("Content-Type", str3));
            }
        }
        /// <summary>
        /// Overwrites result and returns true only when the part carries a PKCS#7 signature type.
        /// Otherwise result is left as it was.
        /// </summary>
        private bool MimeSniff(MimePart content, string micalg, ref string result)
        {
            if (content == null)
            {
                return false;
            }

            string resolve = content.Headers.GetValueOfKey("Content-Type").ToLower();
            if (resolve.IndexOf("application/x-pkcs7-signature") != -1)
            {
                result = string.Format("multipart/signed{0}; protocol=\"application/x-pkcs7-signature\"{1}; micalg={2}",
                    MimePart.FoldingBreak, MimePart.FoldingBreak, micalg);
                return true;
            }

            if (resolve.IndexOf("application/pkcs7-signature") != -1)
            {
                result = string.Format("multipart/signed{0}; protocol=\"application/pkcs7-signature\"{1}; micalg={2}",
                    MimePart.FoldingBreak, MimePart.FoldingBreak, micalg);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The source file name of the body part.
        /// </summary>
        public string Source
        {
            get { return _source; }
        }
        protected string _source = "";

        protected byte[] _unencodedContent = new byte[0];
        /// <summary>
        /// Gets or sets unencoded file content in binary
        /// </summary>
        public byte[] UnencodeContent
        {
            // This is a lazy decode. It runs only when no unencoded bytes are held and encoded
            // bytes exist. It also sets TransferEncoding to match the header and drops the encoded
            // bytes, so EncodedContent rebuilds them on the next read.
            get
            {
                bool bRet = false;
                if (_unencodedContent == null || _unencodedContent.Length == 0)
                {
                    if (_encodedContent != null)
                    {
                        bRet = true;
                    }
                }

                if (bRet)
                {
                    string b = Headers.GetValueOfKey("Content-Transfer-Encoding").Trim();
                    // This is a case-insensitive prefix test, so "Base64" or "base64 " after the
                    // trim match, but a header shorter than the token does not.
                    if (string.Compare(b, 0, "base64", 0, "base64".Length, true) == 0)
                    {
                        _transferEncoding = TransferEncodingType.EncodingBase64;
                        _unencodedContent = Base64Codec.Decode(_encodedContent, 0, _encodedContent.Length);
                    }
                    else if (string.Compare(b, 0, "quoted-printable", 0, "quoted-printable".Length, true) == 0)
                    {
                        _transferEncoding = TransferEncodingType.EncodingQuotedPrintable;
                        _unencodedContent = QuotedPrintable.Decode(_encodedContent, 0, _encodedContent.Length);
                    }
                    else if (string.Compare(b, 0, "7bit", 0, "7bit".Length, true) == 0)
                    {
                        _transferEncoding = TransferEncodingType.Encoding7bit;
                        // The decoded and encoded forms share one array here; no copy is made.
                        _unencodedContent = _encodedContent;
                    }
                    else
                    {
                        _transferEncoding = TransferEncodingType.Encoding8bit;
                        _unencodedContent = _encodedContent;
                    }
                    _encodedContent = null;
                }

                return _unencodedContent;
            }
            set
            {
                // Clearing the encoded cache forces EncodedContent to re-encode the new bytes.
                _encodedContent = null;
                if (value == null)
                {
                    throw new System.NullReferenceException();
                }

                // A copy is stored, so later changes to the caller's array do not reach this part.
                _unencodedContent = new byte[value.Length];

                Buffer.BlockCopy(value, 0, _unencodedContent, 0, value.Length);
            }
        }
        /// <summary>
        /// Gets the length in bytes of encoded body part.
        /// </summary>
        public virtual int EncodedLength
        {
            get { return EncodedContent.Length; }
        }

        /// <summary>
        /// Saves body part content data into a disk file.
        /// </summary>
        /// <param name="fileName">A new file name</param>
        /// <param name="overwrite">If overwrite is true, the method overwrites the existing file.</param>
        public virtual void SaveAs(string fileName, bool overwrite)
        {
            // With overwrite false, CreateNew throws if the file already exists. Reading
            // UnencodeContent may decode the encoded bytes first.
            using (FileStream fs = new FileStream(fileName,
                overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
            {
                byte[] content = UnencodeContent;
                fs.Write(content, 0, content.Length);
                fs.Close();
            }
        }

        /// <summary>
        /// Gets encoded content of this mime part including headers and body.
        /// </summary>
        public virtual byte[] EncodedContent
        {
            // The result is cached. Changing TransferEncoding or Charset afterwards does not alter
            // it until UnencodeContent is set again.
            get
            {
                string encode = "";

                if (_encodedContent != null)
                {
                    return (_encodedContent);
                }

                // GetEncoding throws for a charset name the platform does not know.
                Encoding fileEncoding = Encoding.GetEncoding(_charset);
                TransferEncodingType te = TransferEncoding;
                switch (te)
                {
                    case TransferEncodingType.Encoding7bit:
                        // 7bit and 8bit content is decoded with the charset, has its line breaks
                        // normalized, and is re-encoded with the same charset at the end.
                        encode = fileEncoding.GetString(_unencodedContent, 0, _unencodedContent.Length);
                        encode = EmailUtil.StringReplace(encode, EmailUtil.LineBreak, EmailUtil.NormalizedLineBreak);
                        break;
                    case TransferEncodingType.Encoding8bit:
                        encode = fileEncoding.GetString(_unencodedContent, 0, _unencodedContent.Length);
                        encode = EmailUtil.StringReplace(encode, EmailUtil.LineBreak, EmailUtil.NormalizedLineBreak);
                        break;
                    case TransferEncodingType.EncodingQuotedPrintable:
                        // Quoted-printable output is wrapped at 76 characters per line.
                        encode = QuotedPrintable.Encode(_unencodedContent, 0, _unencodedContent.Length, true, 76);
                        break;
                    case TransferEncodingType.Encoding8bitNoWrap:
                        // No copy is made: the encoded and unencoded fields then refer to the same
                        // array.
                        _encodedContent = _unencodedContent;
                        return (_encodedContent);
                }

                // Base64 has no case in the switch above and is handled here, wrapped at 76
                // characters and stored as ASCII bytes.
                if (TransferEncoding == TransferEncodingType.EncodingBase64)
                {
                    _encodedContent = Base64Codec.Encode(_unencodedContent, 0, _unencodedContent.Length, true, 76).ToAsciiBytes();
                    return (_encodedContent);
                }

                _encodedContent = fileEncoding.GetBytes(encode);
                return (_encodedContent);
            }
        }

        /// <summary>
        /// Gets or sets whether mime part is body text, true for body text, false for not body text.
        /// </summary>
        public virtual bool IsBodyText
        {
            get { return _isBodyText;  }
            set { _isBodyText = value; }
        }

        /// <summary>
        /// Gets or sets transfer encoding type of body text
        /// </summary>
        public virtual TransferEncodingType TransferEncoding
        {
            get
            {
                return _transferEncoding;
            }
            set
            {
                // message is multi-part
                if (MimeParts.Count > 0)
                {
                    Headers.RemoveKey("Content-Transfer-Encoding");
                }

                string s = EmailUtil.TransferEncodingToString(value);

                Headers.ReplaceHeader(new HeaderItem("Content-Transfer-Encoding", s));
                _transferEncoding = value;
            }
        }

        /// <summary>
        /// MIME charset
        /// </summary>
        public string Charset
        {
            get
            {
                return _charset;
            }
            set
            {
                if (value == null)
                {
                    throw new System.ArgumentNullException(nameof(value));
                }
                // This call only validates the name. It throws for an unsupported charset before
                // _charset is changed. The stored name is lowercased.
                Encoding.GetEncoding(value);
                _charset = value.ToLower();
            }
        }

        /// <summary>
        /// Initializes Mime Message headers
        /// </summary>
        protected void InitHeaders()
        {
            // These headers start with empty values, added in this fixed order when the part is
            // constructed.
            HeaderItem header = new HeaderItem("X-Priority", "");
            Headers.Add(header);
            header = new HeaderItem("Importance", "");
            Headers.Add(header);
            header = new HeaderItem("Sensitivity", "");
            Headers.Add(header);
            header = new HeaderItem("In-Reply-To", "");
            Headers.Add(header);
            header = new HeaderItem("References", "");
            Headers.Add(header);
        }

        /// <summary>
        /// Gets header collections of this MIME part.
        /// </summary>
        public HeaderCollection Headers
        {
            get { return _headers; }
        }

        /// <summary>
        /// Gets mime part collections of this mime part.
        /// For attachment, it is mime part collection in this attachment.
        /// For mime part, it is sub mime part collection in this mime part.
        /// </summary>
        public MimePartCollection MimeParts
        {
            get
            {
                return _mimeParts;
            }
        }
    }

    /// <summary>
    /// Represents group of Smtp Mime Messages.
    /// </summary>
    public sealed class MimePartCollection : ArrayList
    {
        /// <summary>
        /// Constructs an MimePartCollection object without attachment.
        /// </summary>
        public MimePartCollection()
        {
        }


        /// <summary>
        /// Adds a object to the last of the MimePartCollection.
        /// </summary>
        /// <param name="value">The object to be added to the end of
        /// the MimePartCollection.</param>
        /// <returns>Returns zero based index of added mime part.</returns>
        public override int Add(object value)
        {
            // The check matches the exact runtime type name, so types derived from MimePart or
            // Attachment are rejected. A null value fails at GetType.
            string type = value.GetType().ToString();
            if (type.CompareTo("EASendMail.Attachment") != 0)
            {
                if (type.CompareTo("EASendMail.MimePart") != 0)
                {
                    throw new System.InvalidCastException("Only the object type of MimePart and Attachment are allowed in this collection");
                }
            }
            return base.Add(value);
        }

        /// <summary>
        /// Adds a MimePart object to the last of the MimePartCollection.
        /// </summary>
        /// <param name="value">The MimePart object to be added to the end of
        /// the MimePartCollection. The value can be null</param>
        /// <returns>Returns zero based index of added mime part.</returns>
        public int Add(MimePart value)
        {
            // The typed overloads skip the name check and store null as given.
            return base.Add(value);
        }

        /// <summary>
        /// Adds an Attachment object to the last of the MimePartCollection.
        /// </summary>
        /// <param name="value">The Attachment object to be added to the end of
        /// the MimePartCollection. The value can be null</param>
        /// <returns>Returns zero based index of added attachment.</returns>
        public int Add(Attachment value)
        {
            return base.Add(value);
        }

        /// <summary>
        /// Gets and sets zero based attachment object at the specified index.
        /// </summary>
        public override object this[int index]
        {
            get
            {
                return base[index];
            }
            set
            {
                string type = value.GetType().ToString();
                if (type.CompareTo("EASendMail.Attachment") != 0)
                {
                    if (type.CompareTo("EASendMail.MimePart") != 0)
                    {
                        throw new System.InvalidCastException("Only the object type of MimePart and Attachment are allowed in this collection");
                    }
                }

                base[index] = value;
            }
        }

        /// <summary>
        /// Check whether this MimePartCollection contains an attachment file or MIME part with
        /// specifed source file.
        /// </summary>
        /// <param name="source">the source file name</param>
        /// <returns>-1 if the source does not exist, or the zero based index value of file</returns>
        public int ExistSource(string source)
        {
            int count = Count;
            int index = -1;

            // An empty source never matches, even against parts whose Source is empty.
            if (source.Length == 0)
            {
                return index;
            }

            for (int i = 0; i < count; i++)
            {
                MimePart mimePart = this[i] as MimePart;
                // The comparison ignores case, and the first match wins.
                if (string.Compare(source, mimePart.Source, true) == 0)
                {
                    index = i;
                    break;
                }
            }

            return index;
        }

        /// <summary>
        /// Check whether this MimePartCollection contains an attachment file or MIME part with
        /// specifed file name.
        /// </summary>
        /// <param name="fileName">the file name</param>
        /// <returns>-1 if the file does not exist, or the zero based index value of file</returns>
        public int ExistAttachment(string fileName)
        {
            int count = Count;
            int index = -1;
            MimePart attachment = null;
            // There is no empty-name shortcut here, so an empty fileName matches the first part
            // whose Name is empty, which is the default.
            for (int i = 0; i < count; i++)
            {
                attachment = this[i] as MimePart;
                if (string.Compare(fileName, attachment.Name, true) == 0)
                {
                    index = i;
                    break;
                }
            }

            return index;
        }
        /// <summary>
        /// AddRange is not available in this collection
        /// </summary>
        /// <param name="c"></param>
        public override void AddRange(System.Collections.ICollection c)
        {
            // Range operations are refused so that every element passes the type check in Add,
            // Insert or the indexer.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// InsertRange is not available in this collection
        /// </summary>
        /// <param name="index"></param>
        /// <param name="c"></param>
        public override void InsertRange(int index, System.Collections.ICollection c)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Inserts a MimePart or Attachment object at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        public override void Insert(int index, object value)
        {
            string type = value.GetType().ToString();
            if (type.CompareTo("EASendMail.Attachment") != 0)
            {
                if (type.CompareTo("EASendMail.MimePart") != 0)
                {
                    throw new System.InvalidCastException("Only the object type of MimePart and Attachment are allowed in this collection");
                }
            }

            base.Insert(index, value);
        }

        /// <summary>
        /// SetRange is not available in this collection
        /// </summary>
        /// <param name="index"></param>
        /// <param name="c"></param>
        public override void SetRange(int index, System.Collections.ICollection c)
        {
            throw new System.NotSupportedException();
        }
    }
}
