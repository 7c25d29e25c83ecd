/*
 * Produces DKIM-Signature header fields for a raw message and places them ahead of the original
 * bytes. DKIMSignMessage walks the configuration chain through Sibling and, for each
 * configuration, the static SignMessageHeader picks the header names and has CanonMessage
 * canonicalize the matching headers. HashBody canonicalizes and hashes the body for bh=, and the
 * tag list is assembled ending in an empty b=. The canonical headers followed by that header are
 * signed by HashHeader with RSA parameters built from the configured key, and the folded Base64
 * result fills b=. The h= list and body hash must exist before the tag text is built, since both
 * are embedded in it.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Net.Mail;
using System.Net.Security;
using EASendMail;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;


namespace EASendMail
{
    /// <summary>
    /// DKIMSignMessage passes each configuration of the chain explicitly to the static helpers;
    /// only the instance overload of SignMessageHeader reads m_dkimConfig directly.
    /// </summary>
    class DkimUtility
    {
        /// <summary>
        /// Head of the configuration chain; null makes DKIMSignMessage return its input unchanged,
        /// and further configurations hang off Sibling.
        /// </summary>
        DkimConfig m_dkimConfig;

        public DkimUtility(DkimConfig config)
        {
            m_dkimConfig = config;
        }

        /// <summary>
        /// Signs with m_dkimConfig alone and returns the message bytes with one DKIM-Signature
        /// header in front. Header selection, canonicalization and the tag list are built as in the
        /// static overload; the signature input differs in how the DKIM-Signature header itself is
        /// prepared.
        /// </summary>
        private byte[] SignMessageHeader(byte[] data)
        {
            string headerNames = null;
            string[] headersToSign = new string[] { "sender", "from", "to", "date", "subject", "mime-version", "content-type", "message-id" };

            // Get the headers to sign!
            headerNames = m_dkimConfig.HeadersToSign.ToLower();
            // The configured list replaces the default only when its lowercase text contains both
            // "sender" and "from" as substrings; otherwise HeadersToSign is ignored. Entries are
            // split on commas, empty ones dropped and each trimmed: "From, To,,Subject" falls back
            // to the eight defaults, while "sender,from, to" gives sender, from and to.
            if (headerNames.IndexOf("sender") >= 0 && headerNames.IndexOf("from") >= 0)
            {
                headersToSign = headerNames.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < headersToSign.Length; i++) headersToSign[i] = headersToSign[i].Trim();
            }

            Mime header = (Mime)data;
            string canonHeaders = "";

            byte[] targetForMessageHash = CanonMessage(m_dkimConfig.CanonAlgorithm, header, headersToSign, ref canonHeaders).ToByte();
            canonHeaders = canonHeaders.TrimEnd(":".ToCharArray());

            int signLength = (m_dkimConfig.IsSignHeaderOnly) ? 0 : -1;
            int bytesToSign = 0;
            string messageHash = HashBody(m_dkimConfig.RsaHashAlgorithm, m_dkimConfig.CanonAlgorithm, data, signLength, ref bytesToSign);
            string pub = (m_dkimConfig.RsaHashAlgorithm == DkimHashAlgorithm.Sha1) ? "DKIM-Signature: v=1; a=rsa-sha1; " : "DKIM-Signature: v=1; a=rsa-sha256; ";

            if (m_dkimConfig.CanonAlgorithm == DkimCanonMethod.Simple)
            {
                pub += "c=simple/simple;\r\n  ";
            }
            else
            {
                pub += "c=relaxed/relaxed;\r\n  ";
            }

            pub += $"s={m_dkimConfig.Selector}; d={m_dkimConfig.Domain};";
            if (signLength != -1)
            {
                pub += $" l={bytesToSign};";
            }
            pub += "\r\n  ";
            pub += $"h={canonHeaders};\r\n  ";
            pub += $"bh={messageHash};\r\n  ";
            pub += "b=";
            byte[] targetForSign = Encoding.ASCII.GetBytes(pub);

            SafeArray sa = new SafeArray();
            sa.Concat(targetForSign);

            bool isRelaxedCanon = false;

            // Get the canonicalization just for the headers themselves and append to the
            // target for the signature computation
            if (m_dkimConfig.CanonAlgorithm == DkimCanonMethod.Simple)
            {
                isRelaxedCanon = false;
            }
            else
            {
                isRelaxedCanon = true;
            }

            // In simple mode this overload rebuilds the signature input as the lowercase name
            // "dkim-signature:" followed by the tag text with its outer spaces, tabs and line
            // breaks removed, then strips a trailing CRLF; in relaxed mode sa keeps the ASCII
            // bytes of pub as built.
            if (!isRelaxedCanon)
            {
                string dup = "dkim-signature:" + pub.Substring("dkim-signature:".Length).Trim(" \t\r\n".ToCharArray());
                sa = SafeArrayFactory.FromBytes(Encoding.Default.GetBytes(dup));
                sa.TrimEnd("\r\n");
            }

            SafeArray sa2 = new SafeArray();

            sa2.Concat(targetForMessageHash);
            sa2.Concat(sa);

            // now we have to sign array contained in sa2
            string signature;

            signature = HashHeader(m_dkimConfig.RsaHashAlgorithm, m_dkimConfig.PrivateKey, sa2.ToByte(), 0, sa2.Len);

            pub += FoldSignature(signature);

            pub += "\r\n";

            // The header text is turned into bytes through Mime and placed before the untouched
            // original message.
            Mime tbl = (Mime)pub;

            // Create our return data
            byte[] rdata = new byte[tbl.Length + data.Length];

            if (tbl.Length > 0)
            {
                Buffer.BlockCopy(tbl.m_data, 0, rdata, 0, tbl.Length);
            }

            Buffer.BlockCopy(data, 0, rdata, tbl.Length, data.Length);

            return rdata;
        }

        /// <summary>
        /// Returns input with one DKIM-Signature header per configuration in the chain prepended.
        /// Each signature is computed from input alone, not from the signature headers produced for
        /// earlier configurations, and the first configuration's header ends up topmost.
        /// </summary>
        public byte[] DKIMSignMessage(byte[] input)
        {
            if (m_dkimConfig == null)
            {
                return input;
            }

            StringBuilder strSignature = new StringBuilder();
            DkimConfig config = m_dkimConfig;

            // Walks Sibling until null; a chain of two configurations yields two header strings
            // concatenated in chain order.
            while (config != null)
            {
                strSignature.Append(SignMessageHeader(config, input));
                config = config.Sibling;
            }

            string strSign = strSignature.ToString();
            // The collected header text is converted through Mime and copied in front of the
            // message bytes.
            Mime tbl = (Mime)strSign;
            byte[] output = new byte[tbl.Length + input.Length];
            if (tbl.Length > 0)
            {
                Buffer.BlockCopy(tbl.m_data, 0, output, 0, tbl.Length);
            }

            Buffer.BlockCopy(input, 0, output, tbl.Length, input.Length);
            return output;
        }

        /// <summary>
        /// Builds one complete DKIM-Signature header, folded and ending in CRLF, for config and the
        /// raw message data. The tag list is signed while b= is still empty, and only afterwards is
        /// the signature appended to it.
        /// </summary>
        private static string SignMessageHeader(DkimConfig config, byte[] data)
        {
            string headerNames = null;
            string[] headersToSign = new string[] { "sender", "from", "to", "date", "subject", "mime-version", "content-type", "message-id" };

            // Get the headers to sign!
            headerNames = config.HeadersToSign.ToLower();
            // Same selection rule as the instance overload: the configured list is used only if it
            // contains both "sender" and "from".
            if (headerNames.IndexOf("sender") >= 0 && headerNames.IndexOf("from") >= 0)
            {
                headersToSign = headerNames.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < headersToSign.Length; i++) headersToSign[i] = headersToSign[i].Trim();
            }

            Mime header = (Mime)data;
            string canonHeaders = "";

            // canonHeaders collects each matched name plus a colon in message order, once per
            // occurrence; with From, To and Subject present it becomes "from:to:subject:", and the
            // next line drops the trailing colon for the h= tag.
            byte[] targetForMessageHash = CanonMessage(config.CanonAlgorithm, header, headersToSign, ref canonHeaders).ToByte();
            canonHeaders = canonHeaders.TrimEnd(":".ToCharArray());

            // IsSignHeaderOnly passes 0, which makes HashBody return its fixed string and set
            // bytesToSign to 0, so the header carries l=0; otherwise -1 hashes the whole canonical
            // body and no l= tag is written.
            int signLength = (config.IsSignHeaderOnly) ? 0 : -1;
            int bytesToSign = 0;
            string messageHash = HashBody(config.RsaHashAlgorithm, config.CanonAlgorithm, data, signLength, ref bytesToSign);
            // Sha1 selects rsa-sha1; every other value is written as rsa-sha256.
            string pub = (config.RsaHashAlgorithm == DkimHashAlgorithm.Sha1) ? "DKIM-Signature: v=1; a=rsa-sha1; " : "DKIM-Signature: v=1; a=rsa-sha256; ";

            if (config.CanonAlgorithm == DkimCanonMethod.Simple)
            {
                pub += "c=simple/simple;\r\n  ";
            }
            else
            {
                pub += "c=relaxed/relaxed;\r\n  ";
            }

            pub += $"s={config.Selector}; d={config.Domain};";
            if (signLength != -1)
            {
                pub += $" l={bytesToSign};";
            }
            pub += "\r\n  ";
            pub += $"h={canonHeaders};\r\n  ";
            pub += $"bh={messageHash};\r\n  ";
            // Continuation lines here start with CRLF and two spaces; b= is left empty because the
            // signature covers this header in that state.
            pub += "b=";
            byte[] targetForSign = Encoding.ASCII.GetBytes(pub);

            SafeArray sa = new SafeArray();
            sa.Concat(targetForSign);

            bool isRelaxedCanon = false;

            // Get the canonicalization just for the headers themselves and append to the
            // target for the signature computation
            if (config.CanonAlgorithm == DkimCanonMethod.Simple)
            {
                isRelaxedCanon = false;
            }
            else
            {
                isRelaxedCanon = true;
            }

            // Relaxed mode signs this header in canonical form: the name becomes the lowercase
            // "dkim-signature:" with no space after the colon, the value loses outer spaces, tabs
            // and line breaks, is unfolded by CanonMessageSimple and whitespace-reduced by
            // CanonMessageHeaderRelaxed, and its final CRLF is stripped because the signature
            // header is signed without one. In simple mode sa keeps the ASCII bytes of pub exactly
            // as folded.
            if (isRelaxedCanon)
            {
                string dup = "dkim-signature:" + pub.Substring("dkim-signature:".Length).Trim(" \t\r\n".ToCharArray());
                sa = CanonMessageHeaderRelaxed(CanonMessageSimple(Encoding.Default.GetBytes(dup)).ToByte());
                sa.TrimEnd("\r\n");
            }

            SafeArray sa2 = new SafeArray();

            // Order matters: the canonical signed headers come first, then this DKIM-Signature
            // header last.
            sa2.Concat(targetForMessageHash);
            sa2.Concat(sa);

            // now we have to sign array contained in sa2
            string signature;

            // The private key text is parsed anew for every signature.
            signature = HashHeader(config.RsaHashAlgorithm, config.PrivateKey, sa2.ToByte(), 0, sa2.Len);

            // The Base64 value follows b= directly; only later 72-character chunks start on
            // continuation lines.
            pub += FoldSignature(signature);

            pub += "\r\n";

            return pub;
        }

        /// <summary>
        /// Splits a Base64 signature into 72-character pieces joined by CRLF and four spaces, which
        /// is folding whitespace and not part of the value. A 344-character signature, the Base64
        /// length of a 256-byte RSA signature, becomes four 72-character lines and a final
        /// 56-character line; 72 characters or fewer come back unchanged.
        /// </summary>
        private static string FoldSignature(string signature)
        {
            StringBuilder folded = new StringBuilder();
            int lineWidth = 72;

            while (signature.Length > lineWidth)
            {
                folded.Append(signature.Substring(0, lineWidth));
                signature = signature.Substring(lineWidth);
                folded.Append("\r\n    ");
            }

            folded.Append(signature);
            return folded.ToString();
        }

        /// <summary>
        /// Hashes the first lenHashed bytes of data with SHA-1 for Sha1 and SHA-256 for any other
        /// value, returning the digest in Base64 as used by bh=.
        /// </summary>
        private static string HashMessage(DkimHashAlgorithm hash, byte[] data, int len, int lenHashed)
        {
            // Run the message through the hash routines
            if (hash == DkimHashAlgorithm.Sha1)
            {
                SHA1 sha = SHA1.Create();
                byte[] hashOut = sha.ComputeHash(data, 0, lenHashed);

                // We return the hashed string from here
                return Convert.ToBase64String(hashOut);
            }
            else
            {
                SHA256 sha256 = SHA256.Create();
                byte[] hashOut = sha256.ComputeHash(data, 0, lenHashed);

                // We return the hashed string from here
                return Convert.ToBase64String(hashOut);
            }
        }

        /// <summary>
        /// Signs the whole data array with SHA-256 and PKCS#1 v1.5 padding using the key text
        /// parsed by PrivateKeyParser, and returns Base64; the hash is fixed rather than taken from
        /// a DKIM configuration.
        /// </summary>
        public static string RsaSign(string privateKey, byte[] data, int offset, int count)
        {
            RSAParameters rsaParamsToSign;

            RsaPrivateKey keydata = PrivateKeyParser.Parse(privateKey);

            RSAParameters rsaParamsFromFile = new RSAParameters();

            rsaParamsFromFile.Modulus = keydata.m_modulus;
            rsaParamsFromFile.Exponent = keydata.m_exponent;
            rsaParamsFromFile.D = keydata.m_d;
            rsaParamsFromFile.P = keydata.m_p;
            rsaParamsFromFile.Q = keydata.m_q;
            rsaParamsFromFile.DP = keydata.m_dp;
            rsaParamsFromFile.DQ = keydata.m_dq;
            rsaParamsFromFile.InverseQ = keydata.m_invQ;

            rsaParamsToSign = rsaParamsFromFile;

            RSA rSA = RSA.Create();
            rSA.ImportParameters(rsaParamsToSign);
            byte[] msg = rSA.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Convert.ToBase64String(msg);
        }

        /// <summary>
        /// Signs count bytes of data starting at offset through RSACryptoServiceProvider, with
        /// SHA-256 for Sha256 and SHA-1 otherwise, returning Base64.
        /// </summary>
        private static string HashHeaderWithCsp(DkimHashAlgorithm alg, string privateKey, byte[] data, int offset, int count)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(ToRSAParameters(privateKey));

            // We handle SHA256 here
            if (alg == DkimHashAlgorithm.Sha256)
            {
                return Convert.ToBase64String(rsa.SignData(data, offset, count, SHA256.Create()));
            }
            else
            {
                return Convert.ToBase64String(rsa.SignData(data, offset, count, SHA1.Create()));
            }
        }

        /// <summary>
        /// Produces the b= value: an RSA PKCS#1 v1.5 signature of the whole data array, SHA-256 for
        /// Sha256 and SHA-1 for any other value, in Base64. The callers pass offset 0 and the
        /// buffer's length.
        /// </summary>
        private static string HashHeader(DkimHashAlgorithm alg, string privateKey, byte[] data, int offset, int count)
        {
            RSA rsa = RSA.Create();
            rsa.ImportParameters(ToRSAParameters(privateKey));
            return Convert.ToBase64String((alg == DkimHashAlgorithm.Sha256) ?
                rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) :
                rsa.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// Copies the modulus, public and private exponents, primes and CRT values parsed from the
        /// key text into RSAParameters for ImportParameters.
        /// </summary>
        private static RSAParameters ToRSAParameters(string key)
        {
            RSAParameters rsaParamsToSign;

            RsaPrivateKey keydata = PrivateKeyParser.Parse(key);

            RSAParameters rsaParamsFromFile = new RSAParameters();

            rsaParamsFromFile.Modulus = keydata.m_modulus;
            rsaParamsFromFile.Exponent = keydata.m_exponent;
            rsaParamsFromFile.D = keydata.m_d;
            rsaParamsFromFile.P = keydata.m_p;
            rsaParamsFromFile.Q = keydata.m_q;
            rsaParamsFromFile.DP = keydata.m_dp;
            rsaParamsFromFile.DQ = keydata.m_dq;
            rsaParamsFromFile.InverseQ = keydata.m_invQ;

            rsaParamsToSign = rsaParamsFromFile;
            return rsaParamsToSign;
        }

        /// <summary>
        /// Unfolds one header into a single line ending in CRLF. At each CRLF the text before it
        /// loses trailing CR, LF, tab and space, and following line breaks are skipped; if the next
        /// line starts with space or tab, one space is written and the leading whitespace skipped.
        /// A next line without leading whitespace is appended directly. Example: "Subject: a\r\n\t
        /// b\r\n" becomes "Subject: a b\r\n".
        /// </summary>
        private static SafeArray CanonMessageSimple(byte[] input)
        {
            SafeArray workBuf = new SafeArray(input.Length + 1);
            Mime here = null;
            Mime mime = (Mime)input;

            // Unfold the header lines
            while ((here = mime.StrFind("\r\n")) != null)
            {
                SafeArray line = new SafeArray();
                line.Concat(mime, here - mime);
                line.TrimEnd("\r\n\t ");
                workBuf.Concat(line);

                // loop to remove consecutive blank lines
                while (here.m_char == '\r' || here.m_char == '\n')
                {
                    here++;
                }

                if (here.IsEof)
                {
                    mime = null;
                    break;
                }

                // a folded line continues with a single space
                if (here.m_char == ' ' || here.m_char == '\t')
                {
                    here++;
                    workBuf.Concat(" ");
                }

                if (here.IsEof)
                {
                    mime = null;
                    break;
                }

                while (here.m_char == ' ' || here.m_char == '\t')
                {
                    here++;
                }

                if (here.IsEof)
                {
                    mime = null;
                    break;
                }

                mime = here.Clone();
            }

            if (mime != null)
            {
                workBuf.Concat(mime);
            }

            // The trailing line break is replaced by a single CRLF.
            workBuf.TrimEnd("\r\n");
            workBuf.Concat("\r\n");

            return workBuf;
        }

        /// <summary>
        /// Collects the headers whose names appear in headersToSign and returns them concatenated,
        /// while canonHeaders receives the matched names for h=. Simple mode keeps each header's
        /// raw bytes; relaxed mode turns it into lowercase name, colon and the unfolded,
        /// whitespace-reduced value. The collection then passes through CanonMessageRelaxed,
        /// trailing CR, LF, space and tab are trimmed and one CRLF appended.
        /// </summary>
        private static SafeArray CanonMessage(DkimCanonMethod method, Mime mime, string[] headersToSign,
          ref string canonHeaders)
        {
            byte[] messageHashed = null;
            SafeArray result = new SafeArray(2048);
            string canonHeaderName = "";
            string canonHeaderValue = "";
            // HeaderParser reads the header at the current position and sets len to its byte
            // length; mime advances by len after each header, and the walk ends at the CRLF line
            // separating headers from body or when the parser finds no further header.
            int len = 0;


            // Our container for the found headers
            ArrayList foundHeaders = new ArrayList();

            // Canonicalize
            while (HeaderParser.GetHeaderNameAndValue(mime.Clone(), ref canonHeaderName, ref canonHeaderValue, 0, ref len))
            {
                int numHeadersToSign = headersToSign.Length;

                for (int i = 0; i < numHeadersToSign; i++)
                {
                    string lowerHeaderName = headersToSign[i].ToLower();

                    // Names are compared case-insensitively against every entry, so a name listed
                    // twice in headersToSign collects the header twice.
                    if (string.Compare(headersToSign[i], canonHeaderName, true) == 0)
                    {
                        canonHeaders = canonHeaders + headersToSign[i];
                        canonHeaders += ":";

                        // Copies the len raw bytes of this header starting at the current
                        // position.
                        messageHashed = new byte[len];
                        Buffer.BlockCopy(mime.m_data, mime.m_pos, messageHashed, 0, len);

                        if (method == DkimCanonMethod.Simple)
                        {
                            // Append our found header to our collection if we found it!
                            AppendFoundHeader(ref foundHeaders, lowerHeaderName, messageHashed);
                        }
                        else
                        {
                            SafeArray workMimeHashed = CanonMessageSimple(messageHashed);

                            SafeArray workMime = new SafeArray();
                            workMime.Concat(lowerHeaderName);
                            workMime.Concat(":");

                            // Find a : after the header
                            Mime mimeHashed = (Mime)workMimeHashed.ToByte();
                            // Skips the name by the length of the lowercase name, then the colon
                            // and any spaces or tabs, so only the value is reduced; "To:  Bob\r\n"
                            // yields "to:Bob\r\n".
                            mimeHashed += lowerHeaderName.Length;

                            while (mimeHashed.m_char == ':' || mimeHashed.m_char == ' ' ||
                              mimeHashed.m_char == '\t')
                            {
                                mimeHashed++;
                            }

                            workMimeHashed = CanonMessageHeaderRelaxed(mimeHashed.ToByte());
                            workMime.Concat(workMimeHashed);

                            // Relaxed entries always start with "name:", the prefix
                            // AppendFoundHeader uses to recognize repeats.
                            AppendFoundHeader(ref foundHeaders, lowerHeaderName, workMime.ToByte());
                        }
                    }
                }

                mime += len;
                if (Mime.StrnCmp(mime, "\r\n", 2) == 0)
                {
                    break;
                }
            }

            int numHeaders = foundHeaders.Count;
            result.Clear();


            // Append our headers
            for (int i = 0; i < numHeaders; i++)
            {
                byte[] headerBytes = (byte[])foundHeaders[i];
                result.Concat(headerBytes);
            }

            foundHeaders.Clear();

            // Line breaks in the collected headers are normalized to CRLF before the final trim.
            result = CanonMessageRelaxed(result.ToByte());
            result.TrimEnd("\r\n \t");
            result.Concat("\r\n");

            return result;
        }

        //
        // This is the Relaxed Canonicalization (refer to RFC 4871 Section 3.4.2)
        //
        private static SafeArray CanonMessageHeaderRelaxed(byte[] header)
        {
            // Reduces whitespace inside one header value. At each position StrFind(" \t") returns,
            // the text before it is copied and the following spaces and tabs are skipped; one
            // space is written only if a character other than CR or LF follows, so whitespace
            // before the line break disappears. An empty input returns an empty buffer.
            SafeArray workBuf = new SafeArray();
            Mime mime = (Mime)header;

            if (mime.Length == 0)
            {
                return workBuf;
            }

            Mime here = null;
            Mime last = mime.Clone();

            while ((here = last.StrFind(" \t")) != null)
            {
                // Concatenate the text before the whitespace
                workBuf.Concat(last, here - last);
                last = null;

                while (here.m_char == ' ' || here.m_char == '\t')
                {
                    here++;
                }

                // Whitespace running to the end of the input is dropped: last is already null, so
                // nothing further is appended.
                if (here.IsEof)
                {
                    break;
                }

                // a run of whitespace becomes a single space
                if (here.m_char != '\r' && here.m_char != '\n')
                {
                    workBuf.Concat(" ");
                }

                last = here;
            }

            // Concatenate the rest
            if (last != null)
            {
                workBuf.Concat(last);
            }

            return workBuf;
        }

        /// <summary>
        /// Normalizes every line break to CRLF while copying the text between breaks unchanged:
        /// CRLF, a lone CR and a lone LF each become one CRLF, so "a\nb\r\nc" becomes
        /// "a\r\nb\r\nc". Text after the last break is appended as is.
        /// </summary>
        private static SafeArray CanonMessageRelaxed(byte[] header)
        {
            SafeArray workBuf = new SafeArray(header.Length + 1024);
            Mime mime = (Mime)header;
            Mime mimeStart = mime.Clone();
            Mime dataStart = mimeStart.Clone();
            Mime mimeEnd = mime + header.Length;
            while (dataStart < mimeEnd)
            {
                if (dataStart.m_char != '\r' && dataStart.m_char != '\n')
                {
                    dataStart++;
                    continue;
                }

                workBuf.Concat(mimeStart, dataStart - mimeStart);
                workBuf.Concat("\r\n");
                mimeStart = null;

                // each line break becomes a single CRLF
                if (dataStart.m_char == '\r')
                {
                    dataStart++;
                    if (dataStart.m_char == '\n')
                    {
                        dataStart++;
                    }
                }
                else
                {
                    dataStart++;
                }

                // Ending on a break leaves mimeStart null, so the tail copy below is skipped.
                if (dataStart >= mimeEnd)
                {
                    break;
                }

                mimeStart = dataStart.Clone();
            }

            if (mimeStart != null)
            {
                workBuf.Concat(mimeStart);
            }

            return workBuf;
        }

        /// <summary>
        /// Adds one header's canonical bytes to foundHeaders. Each existing entry starting with the
        /// same "name:" is swapped with the bytes being carried. With [to1, from] and a new to2 the
        /// list becomes [to2, from, to1]; adding to3 then gives [to3, from, to2, to1], so repeats
        /// of a name appear newest first.
        /// </summary>
        private static void AppendFoundHeader(ref ArrayList foundHeaders, string canonHeaderName, byte[] messageHashedBytes)
        {
            string headerToFind = canonHeaderName;
            byte[] messageHashed = messageHashedBytes;
            int numHeaders = foundHeaders.Count;
            int ii = 0;

            headerToFind += ":";

            for (ii = 0; ii < numHeaders; ii++)
            {
                // There is already a header in our list with the same name.. so we must
                // make sure that the headers get appended in the reverse order that we
                // found them..

                Mime existing = (Mime)(foundHeaders[ii] as byte[]);
                if (Mime.StrnCmp(existing, headerToFind, headerToFind.Length) == 0)
                {
                    foundHeaders[ii] = messageHashed;
                    messageHashed = existing.Bytes;
                }
            }

            // The carried bytes, either the new header or the oldest displaced repeat, go at the
            // end.
            foundHeaders.Add(messageHashed);
        }

        /// <summary>
        /// Computes the bh= value. Relaxed mode first reduces spaces and tabs, then both modes
        /// normalize line breaks to CRLF and drop trailing blank lines; bytesHashed reports how
        /// many canonical bytes were hashed, for l=. A missing body, signLength 0, or a body left
        /// empty by canonicalization returns a fixed Base64 string for the algorithm with
        /// bytesHashed 0.
        /// </summary>
        private static string HashBody(DkimHashAlgorithm hash, DkimCanonMethod method, byte[] data, int signLength, ref int bytesHashed)
        {
            string emptyBodyHash = "";
            Mime body = (Mime)data;
            body = body.FindBody();

            if (body == null || signLength == 0)
            {
                if (hash == DkimHashAlgorithm.Sha1)
                {
                    emptyBodyHash = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
                }
                else
                {
                    emptyBodyHash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
                }
                bytesHashed = 0;
                return emptyBodyHash;
            }

            SafeArray workBuf = new SafeArray(body.Length + 20);
            bool inWhitespace = false;
            Mime pos = body.Clone();
            int length = body.Length;
            Mime end = body.Clone() + length;

            // Whitespace reduction is tied to the c= setting rather than to the SHA-256 choice, so
            // in simple form the body keeps its whitespace as it is.
            if (method != DkimCanonMethod.Simple)
            {
                // Reduce each run of whitespace to a single space, drop it at the end of a line
                while (pos < end)
                {
                    if (pos.m_char != '\t' && pos.m_char != ' ')
                    {
                        if (inWhitespace)
                        {
                            inWhitespace = false;
                            // For example "a \t b  \r\n" becomes "a b\r\n"; a whitespace run still
                            // open when the body ends is never written.
                            if (pos.m_char != '\r' && pos.m_char != '\n')
                            {
                                workBuf.Append((byte)' ');
                            }
                        }
                        workBuf.Append(pos.m_char);
                    }
                    else
                    {
                        inWhitespace = true;
                    }
                    pos++;
                }

                // The reduced copy replaces data, and length is set to its byte count so the extra
                // trailing byte in the array is not scanned.
                data = new byte[workBuf.Len + 1];
                Buffer.BlockCopy(workBuf.m_data, 0, data, 0, workBuf.Len);
                length = workBuf.Len;
            }
            else
            {
                data = body.ToByte();
            }

            pos = (Mime)data;
            end = pos.Clone() + length;
            Mime lineStart = pos.Clone();
            workBuf.Clear();
            // pendingLines holds CRLFs for breaks not yet known to be followed by text; they are
            // written only when a non-break character follows, so blank lines inside the body
            // survive while trailing ones vanish.
            SafeArray pendingLines = new SafeArray();

            // Normalize line breaks and drop empty lines at the end of the body
            while (pos < end)
            {
                if (pos.m_char == '\r' || pos.m_char == '\n')
                {
                    if (lineStart != null && pos - lineStart > 0)
                    {
                        workBuf.Concat(lineStart, pos - lineStart);
                    }

                    pendingLines.Concat("\r\n");
                    lineStart = null;

                    // A CRLF pair counts as one break; a lone CR or a lone LF counts as one too,
                    // and each is recorded as CRLF.
                    if (pos.m_char == '\r')
                    {
                        pos++;
                        if (pos >= end)
                        {
                            break;
                        }

                        if (pos.m_char == '\n')
                        {
                            pos++;
                        }

                        if (pos >= end)
                        {
                            break;
                        }
                    }
                    else
                    {
                        pos++;
                        if (pos >= end)
                        {
                            break;
                        }
                    }

                    if (pos.m_char != '\r' && pos.m_char != '\n')
                    {
                        workBuf.Concat(pendingLines);
                        pendingLines.Clear();
                        lineStart = pos.Clone();
                    }
                }
                else
                {
                    pos++;
                }
            }

            // A last line without a terminating break is copied as is, with no CRLF added.
            if (lineStart != null)
            {
                workBuf.Concat(lineStart, pos - lineStart);
            }

            if (workBuf.Len == 0)
            {
                if (hash == DkimHashAlgorithm.Sha1)
                {
                    emptyBodyHash = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
                }
                else
                {
                    emptyBodyHash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
                }
                bytesHashed = 0;
                return emptyBodyHash;
            }

            // If the body ended in one or more breaks, exactly one CRLF closes it:
            // "Hi\r\n\r\nBye\r\n\r\n\r\n" yields "Hi\r\n\r\nBye\r\n", while "Hi" with no break
            // stays "Hi".
            if (pendingLines.Len > 0)
            {
                workBuf.Concat("\r\n");
            }

            byte[] canonBody = workBuf.ToByte();
            // With a length limit, bytesHashed is the smaller of the limit and the canonical
            // length, moved one byte further when it would end between CR and LF; a limit of 3 on
            // "Hi\r\nBye\r\n" lands after the CR and becomes 4. With -1 the whole canonical body
            // is hashed.
            if (signLength != -1)
            {
                bytesHashed = signLength > canonBody.Length ? canonBody.Length : signLength;
                if (canonBody[bytesHashed - 1] == '\r' && bytesHashed < canonBody.Length && canonBody[bytesHashed] == '\n')
                {
                    bytesHashed = bytesHashed + 1;
                }
            }
            else
            {
                bytesHashed = canonBody.Length;
            }

            return HashMessage(hash, canonBody, 0, bytesHashed);
        }
    }
}
