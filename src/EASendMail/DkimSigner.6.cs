/*
 * Adds signature header fields to the front of a raw message buffer, one for each configuration in
 * a chain linked through Sibling. For each configuration, the message header fields whose names
 * are in the configured list (or a fixed default list) are collected and canonicalized in simple
 * or relaxed form. The body is canonicalized the same way and hashed with SHA-1 or SHA-256 into a
 * base64 body hash. A header text is then built from the selector, domain, signed field names and
 * body hash. The canonical header bytes, followed by that text, are RSA-signed, and the folded
 * base64 signature completes the header. The finished headers are copied in front of the unchanged
 * message bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Collections;

namespace EASendMail
{
    /// <summary>
    /// Signs with the configuration given at construction. The only instance state is that
    /// configuration, and this code only reads it, so one instance can sign any number of messages.
    /// </summary>
    internal class DkimSigner
    {
        /// <summary>
        /// The first configuration of a chain. SignMessage follows its Sibling links, and a null
        /// value makes signing a no-op.
        /// </summary>
        DkimConfig _config;

        /// <summary>
        /// Create DKIM signer with signing configration
        /// </summary>
        /// <param name="config">Configuration to DKIM signature</param>
        public DkimSigner(DkimConfig config)
        {
            // The configuration is stored without checks; a null config is handled later by
            // SignMessage.
            _config = config;
        }

        /// <summary>
        /// Sign RFC 822 message with DKIM and return signed message binary buffer
        /// </summary>
        /// <param name="message">RFC 822 message binary buffer</param>
        /// <returns>Signed RFC 822 message binary buffer</returns>
        private byte[] SignWithPrimaryConfig(byte[] message)
        {
            string headerList;
            zxwdietp signBuffer;
            string signature;
            zxwdieto signedHeader;
            byte[] result;

            string[] headers = new string[]
            {
                xwdievd.zyxyxwot(32491),
                xwdievd.zyxyxwot(32469),
                xwdievd.zyxyxwot(32458),
                xwdievd.zyxyxwot(32461),
                xwdievd.zyxyxwot(32450),
                xwdievd.zyxyxwot(32402),
                xwdievd.zyxyxwot(32399),
                xwdievd.zyxyxwot(32383)
            };

            // get the header fields which are signed if not all headers
            if (_config.HeadersToSign != null
                && _config.HeadersToSign.Length > 0)
            {
                headerList = _config.HeadersToSign.ToLower();
                if (headerList.IndexOf(xwdievd.zyxyxwot(32491)) < 0)
                {
                    headerList = xwdievd.zyxyxwot(32491)
                        + xwdievd.zyxyxwot(32362) + headerList;
                }
                if (headerList.IndexOf(xwdievd.zyxyxwot(32469)) < 0)
                {
                    headerList = xwdievd.zyxyxwot(32469)
                        + xwdievd.zyxyxwot(32362) + headerList;
                }
                headers = headerList.Split(xwdievd.zyxyxwot(32362)
                    .ToCharArray(),
                    StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < headers.Length; i++) headers[i] = headers[i].Trim();
            }

            zxwdieto source = (zxwdieto)message;
            string signedHeaders = "";
            byte[] hash = CanonicalizeHeaders(_config.CanonAlgorithm,
                source, headers, ref signedHeaders).zvkwcrtg();
            signedHeaders = signedHeaders.TrimEnd(xwdievd.zyxyxwot(32364).ToCharArray());

            int length = (_config.IsSignHeaderOnly) ? 0 : -1;
            int bodyLength = 0;
            string bodyHash = HashBody(_config.RsaHashAlgorithm, _config.CanonAlgorithm,
                message, length, ref bodyLength);
            string header = (_config.RsaHashAlgorithm == DkimHashAlgorithm.Sha1)
                ? xwdievd.zyxyxwot(32322) : xwdievd.zyxyxwot(32366);

            if (_config.CanonAlgorithm == DkimCanonMethod.Simple)
            {
                header += xwdievd.zyxyxwot(32292);
            }
            else
            {
                header += xwdievd.zyxyxwot(32760);
            }

            header += String.Format(xwdievd.zyxyxwot(32751),
                _config.Selector, _config.Domain);

            if (length != -1)
            {
                header += String.Format(xwdievd.zyxyxwot(32733), bodyLength);
            }

            header += xwdievd.zyxyxwot(32725);

            byte[] signData;
            string dkimsig;
            header += String.Format(xwdievd.zyxyxwot(32710), signedHeaders);
            header += String.Format(xwdievd.zyxyxwot(32714), bodyHash);
            header += xwdievd.zyxyxwot(32689);
            signData = System.Text.Encoding.ASCII.GetBytes(header);
            signBuffer = new zxwdietp();
            signBuffer.zvkwcrtj(signData);
            // With the relaxed method, the signature header itself is canonicalized: trimmed
            // after its prefix and then processed and terminated. With the simple method the ASCII
            // bytes are signed as built.
            if (_config.CanonAlgorithm != DkimCanonMethod.Simple)
            {
                dkimsig = xwdievd.zyxyxwot(32692) +
                    header.Substring(xwdievd.zyxyxwot(32692).Length)
                    .Trim(xwdievd.zyxyxwot(32676).ToCharArray());
                signBuffer = zxwdieua.zrudkido(
                    System.Text.Encoding.Default.GetBytes(dkimsig));
                signBuffer.zvkwcrtd(xwdievd.zyxyxwot(32665));
            }

            zxwdietp data = new zxwdietp();
            data.zvkwcrtj(hash);
            data.zvkwcrto(signBuffer);
            signature = SignData(_config.RsaHashAlgorithm,
                _config.PrivateKey,
                data.zvkwcrtg(), 0, data.zrkholpc);
            header += FoldSignature(signature);

            header += xwdievd.zyxyxwot(32665);
            signedHeader = (zxwdieto)header;
            result = new byte[signedHeader.zkjjufoe + message.Length];
            if (signedHeader.zkjjufoe > 0)
            {
                System.Buffer.BlockCopy(signedHeader.zkjjufny, 0,
                    result, 0, signedHeader.zkjjufoe);
            }
            System.Buffer.BlockCopy(message, 0, result,
                signedHeader.zkjjufoe, message.Length);
            return result;
        }

        /// <summary>
        /// Sign RFC 822 message with DKIM key and return signed message binary buffer
        /// </summary>
        /// <param name="message">RFC 822 message binary buffer</param>
        /// <returns>Return signed RFC 822 message binary buffer</returns>
        public byte[] SignMessage(byte[] message)
        {
            // Without a configuration, the caller gets back the same array it passed in, not a
            // copy.
            if (_config == null)
            {
                return message;
            }

            // Each configuration in the Sibling chain produces one header, in chain order. Every
            // header is computed over the original message, so a later header does not cover an
            // earlier one.
            DkimConfig config = _config;
            StringBuilder signatureHeaders = new StringBuilder();
            while (config != null)
            {
                signatureHeaders.Append(BuildSignatureHeader(config, message));
                config = config.Sibling;
            }

            // The combined header text goes first, and the original message bytes follow it
            // unchanged. For example, 300 header bytes and a 5000-byte message give a 5300-byte
            // result.
            zxwdieto signedHeader = (zxwdieto)signatureHeaders.ToString();
            byte[] result = new byte[signedHeader.zkjjufoe + message.Length];
            // An empty header string skips the first copy, which happens only when every
            // configuration returned an empty header.
            if (signedHeader.zkjjufoe > 0)
            {
                System.Buffer.BlockCopy(signedHeader.zkjjufny, 0,
                    result, 0, signedHeader.zkjjufoe);
            }
            System.Buffer.BlockCopy(message, 0, result,
                signedHeader.zkjjufoe, message.Length);
            return result;
        }

        /// <summary>
        /// Builds the complete header text for one configuration. The result is the signed text,
        /// the folded signature and a terminator, and it is prepended as-is by SignMessage.
        /// </summary>
        private static string BuildSignatureHeader(DkimConfig config, byte[] message)
        {
            string headerList;
            zxwdietp signBuffer;
            string signature;

            // This fixed list is used when the configuration names no header fields to sign.
            string[] headers = new string[]
            {
                xwdievd.zyxyxwot(31933),
                xwdievd.zyxyxwot(31899),
                xwdievd.zyxyxwot(31879),
                xwdievd.zyxyxwot(31866),
                xwdievd.zyxyxwot(31871),
                xwdievd.zyxyxwot(31863),
                xwdievd.zyxyxwot(31844),
                xwdievd.zyxyxwot(31825)
            };

            // get the header fields which are signed if not all headers
            if (config.HeadersToSign != null
                && config.HeadersToSign.Length > 0)
            {
                // The configured list is lowercased. Two names from the default list are placed in
                // front when an IndexOf search does not find them, so they are always among the
                // names that get signed.
                headerList = config.HeadersToSign.ToLower();
                if (headerList.IndexOf(xwdievd.zyxyxwot(31933)) < 0)
                {
                    headerList = xwdievd.zyxyxwot(31933)
                        + xwdievd.zyxyxwot(31820) + headerList;
                }
                if (headerList.IndexOf(xwdievd.zyxyxwot(31899)) < 0)
                {
                    headerList = xwdievd.zyxyxwot(31899)
                        + xwdievd.zyxyxwot(31820) + headerList;
                }
                // Splitting drops empty entries, and each name is trimmed, so stray separators or
                // spaces in the configured list produce no blank names.
                headers = headerList.Split(xwdievd.zyxyxwot(31820).ToCharArray(),
                    StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < headers.Length; i++) headers[i] = headers[i].Trim();
            }

            // Despite its name, hash receives the canonicalized header bytes, not a digest.
            // signedHeaders collects, in message order, the name of each field that matched.
            zxwdieto source = (zxwdieto)message;
            string signedHeaders = "";
            byte[] hash = CanonicalizeHeaders(config.CanonAlgorithm,
                source, headers, ref signedHeaders).zvkwcrtg();
            // This removes the separator characters that CanonicalizeHeaders appended after the
            // last name.
            signedHeaders = signedHeaders.TrimEnd(xwdievd.zyxyxwot(31822).ToCharArray());

            // A length of 0 means only the header is signed, and HashBody then returns a fixed
            // per-algorithm body hash with bodyLength 0. A length of -1 means the whole canonical
            // body is hashed.
            int length = (config.IsSignHeaderOnly) ? 0 : -1;
            int bodyLength = 0;
            string bodyHash = HashBody(config.RsaHashAlgorithm, config.CanonAlgorithm,
                message, length, ref bodyLength);
            // The opening text depends only on the hash algorithm. Any value other than Sha1 takes
            // the second string.
            string header = (config.RsaHashAlgorithm == DkimHashAlgorithm.Sha1)
                ? xwdievd.zyxyxwot(31780) : xwdievd.zyxyxwot(31808);

            if (config.CanonAlgorithm == DkimCanonMethod.Simple)
            {
                header += xwdievd.zyxyxwot(31750);
            }
            else
            {
                header += xwdievd.zyxyxwot(32235);
            }

            header += String.Format(xwdievd.zyxyxwot(32210), config.Selector,
                config.Domain);

            // The length field is written only in header-only mode, where bodyLength is always 0.
            if (length != -1)
            {
                header += String.Format(xwdievd.zyxyxwot(32192), bodyLength);
            }

            header += xwdievd.zyxyxwot(32184);

            byte[] signData;
            string dkimsig;
            header += String.Format(xwdievd.zyxyxwot(32141), signedHeaders);
            header += String.Format(xwdievd.zyxyxwot(32189), bodyHash);
            header += xwdievd.zyxyxwot(32076);
            // The text built so far, without any signature value, is the part that gets signed.
            // The signature is appended only after signing.
            signData = System.Text.Encoding.ASCII.GetBytes(header);
            signBuffer = new zxwdietp();
            signBuffer.zvkwcrtj(signData);
            // With the relaxed method, the trimmed signature header is processed and terminated
            // before signing. With the simple method the built ASCII bytes are signed.
            if (config.CanonAlgorithm != DkimCanonMethod.Simple)
            {
                dkimsig = xwdievd.zyxyxwot(32079) +
                    header.Substring(xwdievd.zyxyxwot(32079).Length)
                    .Trim(xwdievd.zyxyxwot(32063).ToCharArray());
                signBuffer = zxwdieua.zrudkido(
                    System.Text.Encoding.Default.GetBytes(dkimsig));
                signBuffer.zvkwcrtd(xwdievd.zyxyxwot(32052));
            }

            // The signed data is the canonical header bytes followed by the built signature
            // header, which is processed for the relaxed method.
            zxwdietp data = new zxwdietp();
            data.zvkwcrtj(hash);
            data.zvkwcrto(signBuffer);
            // SignData hashes and signs the whole array returned by zvkwcrtg, so the data must
            // hold exactly the bytes meant to be signed.
            signature = SignData(config.RsaHashAlgorithm,
                config.PrivateKey,
                data.zvkwcrtg(), 0, data.zrkholpc);
            // The signature text is added only to the emitted header, not to the data that was
            // signed.
            header += FoldSignature(signature);

            // The same terminator that ends the relaxed signing buffer also ends the emitted
            // header.
            header += xwdievd.zyxyxwot(32052);

            return header;
        }

        /// <summary>
        /// Splits value into 72-character pieces and puts a separator after each full piece except
        /// the last. For example, 172 characters become 72, separator, 72, separator, 28. A value
        /// of exactly 72 characters gets no separator.
        /// </summary>
        private static string FoldSignature(string value)
        {
            int MAX_COLUMN = 72;
            StringBuilder result = new StringBuilder();
            while (value.Length > MAX_COLUMN)
            {
                result.Append(value.Substring(0, MAX_COLUMN));
                value = value.Substring(MAX_COLUMN);
                result.Append(xwdievd.zyxyxwot(29376));
            }

            result.Append(value);
            return result.ToString();
        }

        /// <summary>
        /// Returns the base64 SHA-1 digest for Sha1 and the SHA-256 digest otherwise. The digest
        /// covers bytes 0 to count-1 of data.
        /// </summary>
        private static string ComputeBodyHash(
            DkimHashAlgorithm hashAlgorithm, byte[] data,
            int offset, int count)
        {
            if (hashAlgorithm == DkimHashAlgorithm.Sha1)
            {
                return Convert.ToBase64String(SHA1.Create()
                    .ComputeHash(data, 0, count));
            }
            else
            {
                return Convert.ToBase64String(SHA256.Create()
                    .ComputeHash(data, 0, count));

            }
        }

        public static string SignSha256(string privateKey, byte[] data, int offset, int count)
        {
            RSAParameters rsaks;
            RSAParameters rsakp = new RSAParameters();

            zxwdieur key = zxwdieuq.zaevtcsx(privateKey);
            rsakp.Modulus = key.zvnvthxf;
            rsakp.Exponent = key.zvnvthxg;
            rsakp.D = key.zvnvthxh;
            rsakp.P = key.zvnvthxi;
            rsakp.Q = key.zvnvthxj;
            rsakp.DP = key.zvnvthxk;
            rsakp.DQ = key.zvnvthxl;
            rsakp.InverseQ = key.zvnvthxm;

            rsaks = rsakp;

            RSA rsa = RSA.Create();
            rsa.ImportParameters(rsaks);

            return Convert.ToBase64String(rsa.SignData(
                data, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1));
        }

        private static string SignWithCryptoServiceProvider(DkimHashAlgorithm hashAlgorithm,
            string privateKey, byte[] data, int offset, int count)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(ParsePrivateKey(privateKey));

            if (hashAlgorithm == DkimHashAlgorithm.Sha256)
            {
                return Convert.ToBase64String(rsa.SignData(
                    data, offset, count, SHA256.Create()));
            }
            else
            {
                return Convert.ToBase64String(rsa.SignData(
                    data, offset, count, SHA1.Create()));
            }
        }

        /// <summary>
        /// Parses the key, signs the whole data array with PKCS#1 v1.5 padding and returns the
        /// signature as base64. Sha256 selects SHA-256, and every other value selects SHA-1.
        /// </summary>
        private static string SignData(
            DkimHashAlgorithm hashAlgorithm, string privateKey,
            byte[] data, int offset, int count)
        {
            RSA rsa = RSA.Create();
            rsa.ImportParameters(ParsePrivateKey(privateKey));

            if (hashAlgorithm == DkimHashAlgorithm.Sha256)
            {
                return Convert.ToBase64String(rsa.SignData(data,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            else
            {
                return Convert.ToBase64String(rsa.SignData(data,
                    HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            }
        }

        /// <summary>
        /// Copies each component of the key parsed by zxwdieuq.zaevtcsx into an RSAParameters
        /// value. The result can be imported only if the parsed key carries a consistent private
        /// key.
        /// </summary>
        private static RSAParameters ParsePrivateKey(string privateKey)
        {
            RSAParameters rsaks;
            RSAParameters rsakp = new RSAParameters();

            zxwdieur key = zxwdieuq.zaevtcsx(privateKey);
            rsakp.Modulus = key.zvnvthxf;
            rsakp.Exponent = key.zvnvthxg;
            rsakp.D = key.zvnvthxh;
            rsakp.P = key.zvnvthxi;
            rsakp.Q = key.zvnvthxj;
            rsakp.DP = key.zvnvthxk;
            rsakp.DQ = key.zvnvthxl;
            rsakp.InverseQ = key.zvnvthxm;

            rsaks = rsakp;

            return rsaks;
        }

        /// <summary>
        /// Joins the pieces of one header field. Each piece ends where zyxyxwot(29374) is found and
        /// is written with zyxyxwot(29383) after it. The capacity is one byte more than the input.
        /// </summary>
        private static zxwdietp UnfoldHeader(byte[] value)
        {
            zxwdieto cur;
            zxwdietp result = new zxwdietp(value.Length + 1);
            zxwdieto evp;
            cur = (zxwdieto)value;
            evp = null;

            // Each pass copies the text before the match, then moves evp past every '\r' and '\n'
            // character that follows.
            while ((evp = cur.zynnooip(xwdievd.zyxyxwot(29374))) != null)
            {
                zxwdietp item = new zxwdietp();
                item.zvkwcrtl(cur, evp - cur);
                item.zvkwcrtd(xwdievd.zyxyxwot(29383));
                result.zvkwcrto(item);

                for (; evp.zkjjufoc == '\r' || evp.zkjjufoc == '\n'; evp++) {; }

                // Reaching the end right after the breaks sets cur to null, so no trailing piece
                // is copied.
                if (evp.zkjjufnz)
                {
                    cur = null;
                    break;
                }

                // Only the first space or tab after a break turns into one zyxyxwot(29372). Any
                // further spaces and tabs are skipped by the next loop, so a run of whitespace
                // adds a single separator.
                if (evp.zkjjufoc == ' ' || evp.zkjjufoc == '\t')
                {
                    evp++;
                    result.zvkwcrte(xwdievd.zyxyxwot(29372));
                }

                if (evp.zkjjufnz)
                {
                    cur = null;
                    break;
                }

                while (evp.zkjjufoc == ' ' || evp.zkjjufoc == '\t')
                {
                    evp++;
                }

                if (evp.zkjjufnz)
                {
                    cur = null;
                    break;
                }

                cur = evp.zynnooij();
            }

            // The text after the last match, if any, is copied, and the two closing strings are
            // then always added, even for input without any match.
            if (cur != null)
            {
                result.zvkwcrtk(cur);
            }

            result.zvkwcrtd(xwdievd.zyxyxwot(29374));
            result.zvkwcrte(xwdievd.zyxyxwot(29374));

            return result;
        }

        /// <summary>
        /// Copies value while shrinking each whitespace gap that zyxyxwot(29335) finds to one
        /// zyxyxwot(29333). Gaps at the end or before a '\r' or '\n' are dropped entirely.
        /// </summary>
        private static zxwdietp CompressWhitespace(byte[] value)
        {
            zxwdietp result = new zxwdietp();
            zxwdieto buf = (zxwdieto)value;
            // Empty input gives an empty result, with no scan.
            if (buf.zkjjufoe == 0)
            {
                return result;
            }

            zxwdieto cur;
            zxwdieto evp;
            evp = null;
            cur = buf.zynnooij();
            while ((evp = cur.zynnooip(xwdievd.zyxyxwot(29335))) != null)
            {
                result.zvkwcrtl(cur, evp - cur);
                cur = null;
                // All spaces and tabs after the match are skipped, so a run of any length counts
                // as one gap.
                for (; evp.zkjjufoc == ' ' || evp.zkjjufoc == '\t'; evp++) {; }

                // Trailing whitespace ends the scan with cur set to null, so nothing is added
                // after the last word.
                if (evp.zkjjufnz)
                {
                    break;
                }

                cur = evp;
                // Before a line break the separator is left out, and the scan resumes at the break
                // character itself.
                if (evp.zkjjufoc == '\r' || evp.zkjjufoc == '\n')
                {
                    continue;
                }

                result.zvkwcrte(xwdievd.zyxyxwot(29333));
            }

            if (cur != null)
            {
                result.zvkwcrtk(cur);
            }

            return result;
        }

        /// <summary>
        /// Rewrites every line break as zyxyxwot(29316) and copies the text between breaks
        /// unchanged. CR, LF and CRLF each count as one break, while CR CR or LF CR count as two.
        /// </summary>
        private static zxwdietp NormalizeLineBreaks(byte[] value)
        {
            // The extra 1024 bytes of capacity leave room for growth when the replacement is
            // longer than the breaks it replaces.
            zxwdietp result = new zxwdietp(value.Length + 1024);

            zxwdieto hdrbegin;
            zxwdieto cur;
            zxwdieto eofhdr;
            zxwdieto origin = (zxwdieto)value;
            hdrbegin = origin.zynnooij();
            cur = hdrbegin.zynnooij();
            eofhdr = origin + value.Length;

            while (cur < eofhdr)
            {
                if (cur.zkjjufoc != '\r' && cur.zkjjufoc != '\n')
                {
                    cur++;
                    continue;
                }

                result.zvkwcrtl(hdrbegin, cur - hdrbegin);
                result.zvkwcrte(xwdievd.zyxyxwot(29316));
                hdrbegin = null;
                // A CR followed by LF is consumed as one break; a lone CR or LF is consumed alone.
                if (cur.zkjjufoc == '\r')
                {
                    cur++;
                    if (cur.zkjjufoc == '\n')
                    {
                        cur++;
                    }
                }
                else
                {
                    cur++;
                }

                // A break at the very end leaves hdrbegin null, so the final copy below is
                // skipped.
                if (cur >= eofhdr)
                    break;

                hdrbegin = cur.zynnooij();
            }

            if (hdrbegin != null)
            {
                result.zvkwcrtk(hdrbegin);
            }

            return result;
        }

        /// <summary>
        /// Adds a field value to ehdr. Each entry that zynnoojb finds starting with key followed by
        /// zyxyxwot(29292) is swapped with the value being carried, and the value left over goes at
        /// the end. For example, adding A1, then B, then A2 and A3 under one key gives A3, B, A2,
        /// A1, so fields with the same name come out newest first.
        /// </summary>
        private static void AddHeader(ref ArrayList ehdr,
            string key, byte[] hdrvalue)
        {
            string prefix;
            byte[] value;
            int n;
            zxwdieto x;
            int ehcount = ehdr.Count;

            prefix = key;
            prefix += xwdievd.zyxyxwot(29292);
            value = hdrvalue;
            n = 0;
            while (n < ehcount)
            {
                x = (zxwdieto)(ehdr[n] as byte[]);
                if (zxwdieto.zynnoojb(x, prefix, prefix.Length) == 0)
                {
                    ehdr[n] = value;
                    value = x.zkxsviiz;
                }

                n++;
            }

            ehdr.Add(value);
        }

        /// <summary>
        /// Canonicalizes the body and returns its base64 digest, with the number of hashed bytes in
        /// bodyLength. Relaxed mode first collapses whitespace; both modes then convert line breaks
        /// and reduce a run of trailing breaks to one.
        /// </summary>
        private static string HashBody(
            DkimHashAlgorithm hashAlgorithm, DkimCanonMethod canonMethod,
            byte[] message, int length, ref int bodyLength)
        {
            bool blank;
            zxwdieto p;
            int ep;
            zxwdieto sev;
            zxwdieto sp, ep2, cp;
            zxwdietp lineBreaks;
            string result = "";
            zxwdieto srv = (zxwdieto)message;
            srv = srv.zynnooit();
            // When zynnooit yields null, or when length is 0, no hashing is done. A fixed string
            // is returned for each algorithm, and bodyLength becomes 0.
            if (srv == null || length == 0)
            {
                if (hashAlgorithm == DkimHashAlgorithm.Sha1)
                {
                    result = xwdievd.zyxyxwot(29679);
                }
                else
                {
                    result = xwdievd.zyxyxwot(29593);
                }
                bodyLength = 0;
                return result;
            }

            zxwdietp nbuf = new zxwdietp(srv.zkjjufoe + 20);
            blank = false;
            sp = srv.zynnooij();
            ep = srv.zkjjufoe;
            ep2 = srv.zynnooij() + ep;
            // Only the relaxed branch collapses runs of spaces and tabs into one space and drops
            // them before a line break. The simple branch keeps the body bytes as they are.
            if (canonMethod == DkimCanonMethod.Simple)
            {
                message = srv.zynnooif();
            }
            else
            {
                // A run of spaces and tabs becomes one space before other text and vanishes before
                // '\r' or '\n'. For example, "a  \tb \r\n" becomes "a b\r\n". Whitespace at the
                // very end is dropped because no later character writes it.
                while (sp < ep2)
                {
                    if (sp.zkjjufoc != ' '
                        && sp.zkjjufoc != '\t')
                    {
                        if (blank)
                        {
                            blank = false;
                            if (sp.zkjjufoc != '\n'
                                && sp.zkjjufoc != '\r')
                            {
                                nbuf.zvkwcrtm((byte)' ');
                            }
                        }
                        nbuf.zvkwcrtm(sp.zkjjufoc);
                    }
                    else
                    {
                        blank = true;
                    }

                    sp++;
                }

                // The copy is one byte longer than the collapsed text. Setting ep to the text
                // length keeps the scan below from reading that extra byte.
                message = new byte[nbuf.zrkholpc + 1];
                System.Buffer.BlockCopy(nbuf.zddrcytx, 0,
                    message, 0, nbuf.zrkholpc);
                ep = nbuf.zrkholpc;
            }

            p = (zxwdieto)message;
            cp = p.zynnooij() + ep;
            sev = p.zynnooij();
            nbuf.zvkwcrtf();
            lineBreaks = new zxwdietp();
            // For each break, the text before it is copied and one zyxyxwot(28813) is held in
            // lineBreaks. The held breaks are written only when non-break text follows.
            while (p < cp)
            {
                if (p.zkjjufoc != '\r' && p.zkjjufoc != '\n')
                {
                    p++;
                    continue;
                }

                if (sev != null && p - sev > 0)
                {
                    nbuf.zvkwcrtl(sev, p - sev);
                }
                lineBreaks.zvkwcrte(xwdievd.zyxyxwot(28813));
                sev = null;
                if (p.zkjjufoc == '\r')
                {
                    p++;
                    // These end checks stop the scan right after the last break, so a break at the
                    // very end starts no new line.
                    if (p >= cp)
                        break;

                    if (p.zkjjufoc == '\n')
                        p++;

                    if (p >= cp)
                        break;
                }
                else
                {
                    p++;
                    if (p >= cp)
                        break;
                }

                // When the next character is neither '\r' nor '\n', the held breaks are flushed
                // into nbuf, lineBreaks is emptied, and a new line starts here. Empty lines inside
                // the body are therefore kept.
                if (p.zkjjufoc != '\r' && p.zkjjufoc != '\n')
                {
                    nbuf.zvkwcrto(lineBreaks);
                    lineBreaks.zvkwcrtf();
                    sev = p.zynnooij();
                }
            }

            if (sev != null)
            {
                nbuf.zvkwcrtl(sev, p - sev);
            }

            // A body made only of whitespace and breaks gives the same fixed result as an absent
            // body.
            if (nbuf.zrkholpc == 0)
            {
                if (hashAlgorithm == DkimHashAlgorithm.Sha1)
                {
                    result = xwdievd.zyxyxwot(29679);
                }
                else
                {
                    result = xwdievd.zyxyxwot(29593);
                }

                bodyLength = 0;
                return result;
            }

            // Held trailing breaks are reduced to one. For example, "a\r\n\r\nb\r\n\r\n" yields a,
            // two breaks, b and one final break.
            if (lineBreaks.zrkholpc > 0)
            {
                nbuf.zvkwcrte(xwdievd.zyxyxwot(28813));
            }

            byte[] divheader = nbuf.zvkwcrtg();
            // A positive length caps the hashed bytes. For example, a length of 10 with 8
            // canonical bytes gives 8. If the cut lands between '\r' and '\n', one more byte is
            // included so the pair stays whole.
            if (length != -1)
            {
                bodyLength = (length > divheader.Length) ? divheader.Length : length;
                if (divheader[bodyLength - 1] == '\r' && bodyLength < divheader.Length && divheader[bodyLength] == '\n')
                {
                    bodyLength++;
                }
            }
            else
            {
                bodyLength = divheader.Length;
            }

            return ComputeBodyHash(hashAlgorithm, divheader, 0, bodyLength);
        }

        /// <summary>
        /// Collects each message header field whose name is in headerNames, ignoring case, and
        /// canonicalizes it as-is (simple) or unfolded and compressed (relaxed). The fields are
        /// ordered through AddHeader and joined, and their line breaks are normalized. Each matched
        /// name is also appended to signedHeaders.
        /// </summary>
        private static zxwdietp CanonicalizeHeaders(
            DkimCanonMethod canonMethod, zxwdieto message,
            string[] headerNames, ref string signedHeaders)
        {
            zxwdietp result = new zxwdietp(2048);
            ArrayList origehdr = new ArrayList();
            string key = "";
            string hdrvalue = "";
            int keyLength = 0;
            // zttsajbd reads one field at the current position and reports its name in key and its
            // byte length in keyLength. The loop ends when it returns false.
            while (zxwdieuy.zttsajbd(message.zynnooij(), ref key, ref hdrvalue, 0, ref keyLength))
            {
                int hcount = headerNames.Length;
                int n = 0;
                while (n < hcount)
                {
                    string name = headerNames[n].ToLower();
                    // A field is compared against every name, so a name listed twice in
                    // headerNames adds the same field twice. A name that matches two fields in the
                    // message is also listed twice in signedHeaders.
                    if (String.Compare(headerNames[n], key, true) == 0)
                    {
                        signedHeaders += headerNames[n];
                        signedHeaders += xwdievd.zyxyxwot(29126);

                        // keyLength bytes are copied from the current offset into the message,
                        // giving the raw field including its name.
                        byte[] pvalue = new byte[keyLength];
                        System.Buffer.BlockCopy(
                            message.zkjjufny,
                            message.zkjjufob, pvalue, 0, keyLength);
                        if (canonMethod == DkimCanonMethod.Simple)
                        {
                            AddHeader(ref origehdr, name, pvalue);
                        }
                        else
                        {
                            zxwdietp unfolded = UnfoldHeader(pvalue);
                            zxwdietp tmp = new zxwdietp();
                            tmp.zvkwcrte(name);
                            tmp.zvkwcrte(xwdievd.zyxyxwot(29126));
                            // The relaxed value is rebuilt as the lowercase name plus
                            // zyxyxwot(29126). It skips name.Length bytes of the unfolded field,
                            // then any ':', space or tab, and compresses the rest.
                            zxwdieto hdrmatch = (zxwdieto)unfolded.zvkwcrtg();
                            hdrmatch += name.Length;
                            while (hdrmatch.zkjjufoc == ':'
                                || hdrmatch.zkjjufoc == ' '
                                || hdrmatch.zkjjufoc == '\t')
                            {
                                hdrmatch++;
                            }

                            zxwdietp hdrvalue2 = CompressWhitespace(hdrmatch.zynnooif());
                            tmp.zvkwcrto(hdrvalue2);
                            AddHeader(ref origehdr, name, tmp.zvkwcrtg());
                        }
                    }

                    n++;
                }

                // The cursor moves past the field just read. The scan stops when the next two
                // bytes match zyxyxwot(29112), so nothing past that point is read as a header.
                message += keyLength;
                if (zxwdieto.zynnoojb(message, xwdievd.zyxyxwot(29112), 2) == 0)
                {
                    break;
                }
            }

            int ehcount = origehdr.Count;
            result.zvkwcrtf();
            int n2 = 0;
            // The collected fields are written in the order AddHeader left them, which may differ
            // from message order when a name repeats.
            while (n2 < ehcount)
            {
                byte[] prvvalue = origehdr[n2] as byte[];
                result.zvkwcrtj(prvvalue);

                n2++;
            }

            origehdr.Clear();

            // Line breaks are normalized last, over the joined text, and the two closing strings
            // are then added after it.
            result = NormalizeLineBreaks(result.zvkwcrtg());
            result.zvkwcrtd(xwdievd.zyxyxwot(26811));
            result.zvkwcrte(xwdievd.zyxyxwot(29112));

            return result;
        }
    }
}
