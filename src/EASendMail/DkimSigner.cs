/*
 * Signs a raw message and puts the signature headers in front of it. Headers named by the
 * configuration are canonicalized in simple or relaxed form, and the body is canonicalized and
 * hashed. A signature header is built around that hash, and the canonical headers plus that header
 * are RSA-signed. Sign follows a chain of DkimConfig objects linked by Sibling, builds one header
 * per link, and puts all of them before the original bytes; SignMessage does the same for the
 * stored config alone. The only instance state is the config passed to the constructor; every
 * helper is static and works only on its arguments.
 */
using System;
using System.Text;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    internal class DkimSigner
    {
        /// <summary>
        /// Head of a chain linked through DkimConfig.Sibling; Sign walks the whole chain, while
        /// SignMessage uses only this head. It may be null, in which case Sign returns its input
        /// unchanged.
        /// </summary>
        private DkimConfig config;

        public DkimSigner(DkimConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// Builds one signature header from the stored config and returns a new array holding that
        /// header followed by the original message bytes.
        /// </summary>
        private byte[] SignMessage(byte[] message)
        {
            // Default list of eight header names, used unless the configured list names both of
            // the first two defaults.
            string[] headerNames = { exxurir.zgmntffc(5226), exxurir.zgmntffc(5208), exxurir.zgmntffc(5203), exxurir.zgmntffc(5200), exxurir.zgmntffc(5181), exxurir.zgmntffc(5173), exxurir.zgmntffc(5152), exxurir.zgmntffc(5139) };

            string headersToSign = config.HeadersToSign.ToLower();
            // A custom HeadersToSign list is accepted only when it contains both of the first two
            // default names; otherwise the default list stays.
            if (headersToSign.IndexOf(exxurir.zgmntffc(5226)) >= 0 &&
                headersToSign.IndexOf(exxurir.zgmntffc(5208)) >= 0)
                headerNames = headersToSign.Split(exxurir.zgmntffc(5366).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // Split entries can carry spaces around the separators; trimming lets the
            // case-insensitive name match in CanonicalizeHeaders succeed.
            for (int i = 0; i < headerNames.Length; i++) headerNames[i] = headerNames[i].Trim();

            zexxurhc source = (zexxurhc)message;
            string signedHeaders = "";
            byte[] canonHeaders = CanonicalizeHeaders(config.CanonAlgorithm, source, headerNames, ref signedHeaders).zpsnrrtp();
            // CanonicalizeHeaders appends a separator after every matched name, so the trailing
            // one is removed here before the list goes into the header.
            signedHeaders = signedHeaders.TrimEnd(exxurir.zgmntffc(5815).ToCharArray());
            // Zero makes HashBody return its fixed empty-body hash with length 0, and it also adds
            // the body-length field below; -1 means the whole canonical body is hashed and no
            // length field is written.
            int bodyLimit = config.IsSignHeaderOnly ? 0 : -1;
            int bodyLength = 0;
            string bodyHash = HashBody(config.RsaHashAlgorithm, config.CanonAlgorithm, message, bodyLimit, ref bodyLength);

            // The header is assembled from fixed text pieces chosen by hash algorithm and
            // canonicalization method, then selector, domain, optional length, signed names and
            // body hash.
            string header = config.RsaHashAlgorithm == DkimHashAlgorithm.Sha1 ? exxurir.zgmntffc(4017) : exxurir.zgmntffc(4058);
            if (config.CanonAlgorithm == DkimCanonMethod.Simple)
            {
                header += exxurir.zgmntffc(1353);
            }
            else
            {
                header += exxurir.zgmntffc(1340);
            }

            header += string.Format(exxurir.zgmntffc(1298), config.Selector, config.Domain);
            if (bodyLimit != -1)
                header += string.Format(exxurir.zgmntffc(1153), bodyLength);
            header += exxurir.zgmntffc(1913);
            header += string.Format(exxurir.zgmntffc(1882), signedHeaders);
            header += string.Format(exxurir.zgmntffc(1905), bodyHash);
            header += exxurir.zgmntffc(1916);

            byte[] headerBytes = System.Text.Encoding.ASCII.GetBytes(header);

            // In simple mode the signature header is signed exactly as assembled, byte for byte in
            // ASCII.
            zexxurhd canonSignature = new zexxurhd();
            canonSignature.zpsnrrts(headerBytes);
            // In relaxed mode the text after the leading prefix is trimmed, run through
            // zexxurho.zqvrsrmf, and then given a suffix before signing.
            if (config.CanonAlgorithm == DkimCanonMethod.Relaxed)
            {
                string relaxed = exxurir.zgmntffc(1879) + header.Substring(exxurir.zgmntffc(1879).Length).Trim(exxurir.zgmntffc(1863).ToCharArray());
                canonSignature = zexxurho.zqvrsrmf(System.Text.Encoding.Default.GetBytes(relaxed));
                canonSignature.zpsnrrtm(exxurir.zgmntffc(1780));
            }

            zexxurhd signingData = new zexxurhd();

            // The signed data is the canonical headers first and then the signature header, which
            // at this point has no signature value yet.
            signingData.zpsnrrts(canonHeaders);
            signingData.zpsnrrtx(canonSignature);
            string signature = SignData(config.RsaHashAlgorithm, config.PrivateKey, signingData.zpsnrrtp(), 0, signingData.zqiggfyv);

            // The Base64 signature is added only after signing, so the signed bytes never contain
            // it.
            header += FoldSignature(signature);
            header += exxurir.zgmntffc(1780);

            // If the header text is empty the copy is skipped and the result equals the message
            // bytes.
            zexxurhc headerData = (zexxurhc)header;
            byte[] result = new byte[headerData.zourjhgz + message.Length];
            if (headerData.zourjhgz > 0)
                System.Buffer.BlockCopy(headerData.zourjhgt, 0, result, 0, headerData.zourjhgz);
            System.Buffer.BlockCopy(message, 0, result, headerData.zourjhgz, message.Length);
            return result;
        }

        /// <summary>
        /// Returns a new array with one signature header per config in the chain, in chain order,
        /// before the message; with no config the input array itself is returned.
        /// </summary>
        public byte[] Sign(byte[] message)
        {
            if (config == null)
                return message;

            StringBuilder signatures = new StringBuilder();

            DkimConfig current = config;
            // Every link hashes the same unmodified message, so a later signature does not cover
            // an earlier signature header.
            while (current != null)
            {
                signatures.Append(BuildSignatureHeader(current, message));

                current = current.Sibling;
            }

            zexxurhc headerData = (zexxurhc)signatures.ToString();

            // The combined header text goes first, sized by its zourjhgz count, and the message
            // bytes follow it unchanged.
            byte[] result = new byte[headerData.zourjhgz + message.Length];
            if (headerData.zourjhgz > 0)
                System.Buffer.BlockCopy(headerData.zourjhgt, 0, result, 0, headerData.zourjhgz);
            System.Buffer.BlockCopy(message, 0, result, headerData.zourjhgz, message.Length);
            return result;
        }

        /// <summary>
        /// Follows the same steps as SignMessage for one chain link, but returns only the finished
        /// header text so Sign can join several of them.
        /// </summary>
        private static string BuildSignatureHeader(DkimConfig config, byte[] message)
        {
            string[] headerNames = { exxurir.zgmntffc(14658), exxurir.zgmntffc(14654), exxurir.zgmntffc(14644), exxurir.zgmntffc(14627), exxurir.zgmntffc(14630), exxurir.zgmntffc(14622), exxurir.zgmntffc(14828), exxurir.zgmntffc(14802) };

            string headersToSign = config.HeadersToSign.ToLower();
            if (headersToSign.IndexOf(exxurir.zgmntffc(14658)) >= 0 &&
                headersToSign.IndexOf(exxurir.zgmntffc(14654)) >= 0)
                headerNames = headersToSign.Split(exxurir.zgmntffc(14789).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < headerNames.Length; i++) headerNames[i] = headerNames[i].Trim();

            zexxurhc source = (zexxurhc)message;
            string signedHeaders = "";
            byte[] canonHeaders = CanonicalizeHeaders(config.CanonAlgorithm, source, headerNames, ref signedHeaders).zpsnrrtp();
            signedHeaders = signedHeaders.TrimEnd(exxurir.zgmntffc(14729).ToCharArray());
            int bodyLimit = config.IsSignHeaderOnly ? 0 : -1;
            int bodyLength = 0;
            string bodyHash = HashBody(config.RsaHashAlgorithm, config.CanonAlgorithm, message, bodyLimit, ref bodyLength);

            string header = config.RsaHashAlgorithm == DkimHashAlgorithm.Sha1 ? exxurir.zgmntffc(14564) : exxurir.zgmntffc(14419);
            if (config.CanonAlgorithm == DkimCanonMethod.Simple)
            {
                header += exxurir.zgmntffc(14522);
            }
            else
            {
                header += exxurir.zgmntffc(12430);
            }

            header += string.Format(exxurir.zgmntffc(13134), config.Selector, config.Domain);
            if (bodyLimit != -1)
                header += string.Format(exxurir.zgmntffc(13190), bodyLength);
            header += exxurir.zgmntffc(13017);
            header += string.Format(exxurir.zgmntffc(11167), signedHeaders);
            header += string.Format(exxurir.zgmntffc(11635), bodyHash);
            header += exxurir.zgmntffc(10885);

            byte[] headerBytes = System.Text.Encoding.ASCII.GetBytes(header);

            zexxurhd canonSignature = new zexxurhd();
            canonSignature.zpsnrrts(headerBytes);
            if (config.CanonAlgorithm == DkimCanonMethod.Relaxed)
            {
                string relaxed = exxurir.zgmntffc(11631) + header.Substring(exxurir.zgmntffc(11631).Length).Trim(exxurir.zgmntffc(11615).ToCharArray());
                canonSignature = zexxurho.zqvrsrmf(System.Text.Encoding.Default.GetBytes(relaxed));
                canonSignature.zpsnrrtm(exxurir.zgmntffc(11593));
            }

            zexxurhd signingData = new zexxurhd();

            signingData.zpsnrrts(canonHeaders);
            signingData.zpsnrrtx(canonSignature);
            // SignData receives offset 0 and the full length of the assembled canonical data.
            string signature = SignData(config.RsaHashAlgorithm, config.PrivateKey, signingData.zpsnrrtp(), 0, signingData.zqiggfyv);

            header += FoldSignature(signature);

            header += exxurir.zgmntffc(11593);

            return header;
        }

        /// <summary>
        /// Splits the Base64 value into 72-character pieces joined by a fixed separator. Example: a
        /// 344-character value gives four 72-character pieces and a 56-character tail, so four
        /// separators. A value of 72 characters or fewer comes back unchanged.
        /// </summary>
        private static string FoldSignature(string signature)
        {
            int lineLength = 72;
            StringBuilder folded = new StringBuilder();

            while (signature.Length > lineLength)
            {
                folded.Append(signature.Substring(0, lineLength));
                signature = signature.Substring(lineLength);
                folded.Append(exxurir.zgmntffc(11685));
            }
            folded.Append(signature);

            return folded.ToString();
        }

        /// <summary>
        /// Hashes bytes 0 to count-1 of data and returns Base64; Sha1 selects SHA-1 and any other
        /// value selects SHA-256.
        /// </summary>
        private static string ComputeBodyHash(DkimHashAlgorithm algorithm, byte[] data, int offset, int count)
        {
            if (algorithm == DkimHashAlgorithm.Sha1)
                return Convert.ToBase64String(SHA1.Create().ComputeHash(data, 0, count));
            else
                return Convert.ToBase64String(SHA256.Create().ComputeHash(data, 0, count));
        }

        /// <summary>
        /// Signs the whole data array with RSA, SHA-256 and PKCS#1 v1.5 padding, using the key
        /// parsed by GetRsaParameters.
        /// </summary>
        public static string SignSha256(string privateKey, byte[] data, int offset, int count)
        {
            RSA rsa = RSA.Create();
            rsa.ImportParameters(GetRsaParameters(privateKey));

            return Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// Uses the offset and count range, and chooses SHA-256 only for Sha256 and SHA-1
        /// otherwise.
        /// </summary>
        private static string SignWithCryptoServiceProvider(DkimHashAlgorithm algorithm, string privateKey, byte[] data, int offset, int count)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

            rsa.ImportParameters(GetRsaParameters(privateKey));

            if (algorithm == DkimHashAlgorithm.Sha256)
                return Convert.ToBase64String(rsa.SignData(data, offset, count, SHA256.Create()));
            else
                return Convert.ToBase64String(rsa.SignData(data, offset, count, SHA1.Create()));
        }

        /// <summary>
        /// The signer both header builders call; Sha256 picks SHA-256 and every other value picks
        /// SHA-1, with PKCS#1 v1.5 padding.
        /// </summary>
        private static string SignData(DkimHashAlgorithm algorithm, string privateKey, byte[] data, int offset, int count)
        {
            RSA rsa = RSA.Create();

            rsa.ImportParameters(GetRsaParameters(privateKey));

            if (algorithm == DkimHashAlgorithm.Sha256)
                return Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            else
                return Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// Parses the key text with zexxurie.zpvgwycq and copies its eight numbers into
        /// RSAParameters. Signing needs the private exponent and CRT values, not only the public
        /// modulus and exponent.
        /// </summary>
        private static RSAParameters GetRsaParameters(string privateKey)
        {
            zexxurif key = zexxurie.zpvgwycq(privateKey);

            RSAParameters parameters = new RSAParameters();
            parameters.Modulus = key.zoyfcrjy;
            parameters.Exponent = key.zoyfcrjz;
            parameters.D = key.zoyfcrka;
            parameters.P = key.zoyfcrkb;
            parameters.Q = key.zoyfcrkc;
            parameters.DP = key.zoyfcrkd;
            parameters.DQ = key.zoyfcrke;
            parameters.InverseQ = key.zoyfcrkf;

            return parameters;
        }

        /// <summary>
        /// Builds a copy of a header in which the line breaks of folded lines are taken out, so
        /// continuation lines join the line before them.
        /// </summary>
        private static zexxurhd UnfoldHeader(byte[] header)
        {
            zexxurhd result = new zexxurhd(header.Length + 1);

            zexxurhc start = (zexxurhc)header;
            zexxurhc found = null;

            // Each match ends a segment; the segment plus a fixed suffix goes into the result
            // before the bytes after the match are examined.
            for (; (found = start.zkgkcbld(exxurir.zgmntffc(11488))) != null; start = found.zkgkcbkx())
            {
                zexxurhd part = new zexxurhd();

                part.zpsnrrtu(start, found - start);
                part.zpsnrrtm(exxurir.zgmntffc(11387));
                result.zpsnrrtx(part);

                // Every CR and LF byte after the match is skipped and not copied.
                for (; found.zourjhgx == 13 || found.zourjhgx == 10; found++) { }

                // Reaching the end clears start so the tail copy after the loop is skipped.
                if (found.zourjhgu)
                {
                    start = null;
                    break;
                }

                // Only the first space or tab of a continuation line causes the fixed text to be
                // added; the rest of the run is dropped by the next loop.
                if (found.zourjhgx == 32 || found.zourjhgx == 9)
                {
                    found++;
                    result.zpsnrrtn(exxurir.zgmntffc(11291));
                }

                if (found.zourjhgu)
                {
                    start = null;
                    break;
                }

                while (found.zourjhgx == 32 || found.zourjhgx == 9)
                {
                    found++;
                }

                if (found.zourjhgu)
                {
                    start = null;
                    break;
                }
            }
            // start is still set only when no further match was found, so the unmatched remainder
            // is copied once.
            if (start != null)
            {
                result.zpsnrrtt(start);
            }

            // Two calls with the same text close every result, whatever the input ended with.
            result.zpsnrrtm(exxurir.zgmntffc(11488));
            result.zpsnrrtn(exxurir.zgmntffc(11488));

            return result;
        }

        /// <summary>
        /// Collapses whitespace in a header value. After each match, the following spaces and tabs
        /// are dropped, and fixed text is added only when real content follows. An empty value
        /// gives an empty result.
        /// </summary>
        private static zexxurhd RelaxHeaderValue(byte[] data)
        {
            zexxurhd result = new zexxurhd();
            zexxurhc value = (zexxurhc)data;

            if (value.zourjhgz == 0)
                return result;

            zexxurhc found = null;
            zexxurhc start = value.zkgkcbkx();

            for (; (found = start.zkgkcbld(exxurir.zgmntffc(12148))) != null; start = found)
            {
                result.zpsnrrtu(start, found - start);
                start = null;

                // Example: for "a  b" the two spaces are skipped and one fixed piece is added
                // before b.
                for (; found.zourjhgx == 32 || found.zourjhgx == 9; found++) { }

                if (found.zourjhgu)
                    break;
                // A run followed by CR or LF adds nothing, so whitespace at a line end disappears.
                if (found.zourjhgx == 13 || found.zourjhgx == 10)
                    continue;

                result.zpsnrrtn(exxurir.zgmntffc(11405));
            }
            // start is cleared inside the loop, so only a scan that ended without a match copies
            // the remainder.
            if (start != null)
            {
                result.zpsnrrtt(start);
            }
            return result;
        }

        /// <summary>
        /// Rewrites every line break, whether CRLF, lone CR or lone LF, as one fixed break text.
        /// Bytes after the last break are copied as they are.
        /// </summary>
        private static zexxurhd NormalizeLineBreaks(byte[] data)
        {
            zexxurhd result = new zexxurhd(data.Length + 1024);

            zexxurhc origin = (zexxurhc)data;
            zexxurhc lineStart = origin.zkgkcbkx();
            zexxurhc current = lineStart.zkgkcbkx();
            zexxurhc end = origin + data.Length;

            while (current < end)
            {
                if (current.zourjhgx != 13 && current.zourjhgx != 10)
                {
                    current++;
                }
                else
                {
                    // The line is copied without its break bytes, and the fixed break text takes
                    // their place.
                    result.zpsnrrtu(lineStart, current - lineStart);
                    result.zpsnrrtn(exxurir.zgmntffc(12052));
                    lineStart = null;

                    // A CR followed by LF counts as one break. Example: "a\rb\nc\r\n" gives three
                    // lines, each followed by one break text.
                    if (current.zourjhgx == 13)
                    {
                        current++;
                        if (current.zourjhgx == 10)
                            current++;
                    }
                    else
                    {
                        current++;
                    }

                    // A break at the very end leaves lineStart null, so nothing extra is appended
                    // afterwards.
                    if (current >= end)
                        break;
                    lineStart = current.zkgkcbkx();
                }
            }
            if (lineStart != null)
            {
                result.zpsnrrtt(lineStart);
            }

            return result;
        }

        /// <summary>
        /// Adds a header under its lowercase name. Its effect is that headers of the same name end
        /// up ordered from last seen to first seen, while the slots used by each name stay where
        /// they are.
        /// </summary>
        private static void AddSignedHeader(ref System.Collections.ArrayList headers, string name, byte[] header)
        {
            int count = headers.Count;
            string prefix = name;
            prefix += exxurir.zgmntffc(12262);
            byte[] last = header;

            for (int i = 0; i < count; i++)
            {
                zexxurhc existing = (zexxurhc)(headers[i] as byte[]);

                // The match covers the name plus its suffix, so a name that is only the start of a
                // longer name does not match.
                if (zexxurhc.zkgkcblp(existing, prefix, prefix.Length) == 0)
                {
                    // Example: with [From1] in the list, adding From2 stores From2 in slot 0 and
                    // carries From1 to the end, giving [From2, From1]. The name order, and so the
                    // order of names in signedHeaders, is kept.
                    headers[i] = last;

                    last = existing.zjctwvnu;
                }
            }

            headers.Add(last);
        }

        /// <summary>
        /// Canonicalizes and hashes the body. length receives how many canonical bytes were hashed,
        /// and limit -1 means all of them.
        /// </summary>
        private static string HashBody(DkimHashAlgorithm algorithm, DkimCanonMethod method, byte[] message, int limit, ref int length)
        {
            string hash = "";
            zexxurhc body = (zexxurhc)message;

            body = body.zkgkcblh();
            // A missing body or limit 0 returns a fixed hash string for the algorithm, and no
            // bytes are hashed.
            if (body == null || limit == 0)
            {
                if (algorithm == DkimHashAlgorithm.Sha1)
                {
                    hash = exxurir.zgmntffc(12260);
                }
                else
                {
                    hash = exxurir.zgmntffc(12214);
                }
                length = 0;
                return hash;
            }

            zexxurhd buffer = new zexxurhd(body.zourjhgz + 20);
            bool inWhitespace = false;
            zexxurhc current = body.zkgkcbkx();
            int size = body.zourjhgz;
            zexxurhc end = body.zkgkcbkx() + size;

            // Only the relaxed path collapses runs of spaces and tabs into one space and drops
            // whitespace directly before a line break; the simple path hashes the body bytes
            // without that step.
            if (method != DkimCanonMethod.Simple)
            {
                while (current < end)
                {
                    if (current.zourjhgx != 9 && current.zourjhgx != 32)
                    {
                        if (inWhitespace)
                        {
                            inWhitespace = false;
                            if (current.zourjhgx != 13 && current.zourjhgx != 10)
                                buffer.zpsnrrtv(32);   // replace all following sequences of WSP with a single SP
                        }

                        buffer.zpsnrrtv(current.zourjhgx);
                    }
                    else
                        inWhitespace = true;

                    current++;
                }
                // Example: "a  \tb \r\n" becomes "a b\r\n"; whitespace before CR or LF and at the
                // end of the body is dropped.
                message = new byte[buffer.zqiggfyv + 1];

                System.Buffer.BlockCopy(buffer.zlfaqocv, 0, message, 0, buffer.zqiggfyv);
                size = buffer.zqiggfyv;
            }
            else
            {
                // In simple mode size stays the original body length and the bytes go on to line
                // handling unchanged.
                message = body.zkgkcbkt();
            }

            current = (zexxurhc)message;
            end = current.zkgkcbkx() + size;
            zexxurhc lineStart = current.zkgkcbkx();
            buffer.zpsnrrto();
            // Breaks are held here and written only when real content follows, so blank lines at
            // the end of the body are removed.
            zexxurhd pendingBreaks = new zexxurhd();

            while (current < end)
            {
                if (current.zourjhgx == 13 || current.zourjhgx == 10)
                {
                    if (lineStart != null && current - lineStart > 0)
                        buffer.zpsnrrtu(lineStart, current - lineStart);
                    // Every CR, LF or CRLF adds one fixed break text to the pending breaks.
                    pendingBreaks.zpsnrrtn(exxurir.zgmntffc(12161));

                    lineStart = null;

                    if (current.zourjhgx == 13)
                    {
                        current++;
                        if (current >= end)
                            break;

                        if (current.zourjhgx == 10)
                            current++;

                        if (current >= end)
                            break;
                    }
                    else
                    {
                        current++;
                        if (current >= end)
                            break;
                    }

                    // Content after held breaks flushes all of them, so inner blank lines survive.
                    // Example: "a\r\n\r\nb" keeps both breaks.
                    if (current.zourjhgx != 13 && current.zourjhgx != 10)
                    {
                        buffer.zpsnrrtx(pendingBreaks);
                        pendingBreaks.zpsnrrto();
                        lineStart = current.zkgkcbkx();
                    }
                }
                else
                {
                    current++;
                }
            }

            if (lineStart != null)
            {
                buffer.zpsnrrtu(lineStart, current - lineStart);
            }

            // A body that was only whitespace or line breaks hashes like a missing body.
            if (buffer.zqiggfyv == 0)
            {
                if (algorithm == DkimHashAlgorithm.Sha1)
                {
                    hash = exxurir.zgmntffc(12260);
                }
                else
                {
                    hash = exxurir.zgmntffc(12214);
                }
                length = 0;
                return hash;
            }

            // Any number of trailing breaks becomes exactly one. Example: "x\r\n\r\n\r\n" gives
            // "x" plus one break. A body without a final break gets none.
            if (pendingBreaks.zqiggfyv > 0)
                buffer.zpsnrrtn(exxurir.zgmntffc(12161));

            byte[] canonBody = buffer.zpsnrrtp();

            // A positive limit is capped at the canonical length. Example: limit 5 on "abcd\r\nxy"
            // ends after CR, so length grows to 6 to keep CRLF together.
            if (limit != -1)
            {
                length = limit > canonBody.Length ? canonBody.Length : limit;
                if (canonBody[length - 1] == 13 && length < canonBody.Length && canonBody[length] == 10)
                    length++;
            }
            else
            {
                length = canonBody.Length;
            }
            return ComputeBodyHash(algorithm, canonBody, 0, length);
        }

        /// <summary>
        /// Scans the message headers in order and collects those whose names are listed in
        /// headerNames. Each is kept as raw bytes in simple mode or as a relaxed rewrite otherwise.
        /// Their names are appended to signedHeaders in the same pass.
        /// </summary>
        private static zexxurhd CanonicalizeHeaders(DkimCanonMethod method, zexxurhc headers, string[] headerNames, ref string signedHeaders)
        {
            zexxurhd result = new zexxurhd(2048);

            System.Collections.ArrayList collected = new System.Collections.ArrayList();

            string name = "";
            string value = "";
            int length = 0;

            // zexxurim.zuayuryw yields one header's name, value and byte length per call; the loop
            // ends when it returns false.
            while (zexxurim.zuayuryw(headers.zkgkcbkx(), ref name, ref value, 0, ref length))
            {
                int count = headerNames.Length;
                for (int i = 0; i < count; i++)
                {
                    string lowerName = headerNames[i].ToLower();

                    // Names are compared ignoring case. A name listed twice in headerNames
                    // collects each matching header twice and records its name twice.
                    if (String.Compare(headerNames[i], name, true) != 0)
                        continue;

                    signedHeaders = signedHeaders + headerNames[i];
                    signedHeaders = signedHeaders + exxurir.zgmntffc(8582);

                    byte[] raw = new byte[length];

                    // length bytes from the current header position form the raw header, including
                    // whatever follows its value.
                    System.Buffer.BlockCopy(headers.zourjhgt, headers.zourjhgw, raw, 0, length);

                    if (method == DkimCanonMethod.Simple)
                    {
                        AddSignedHeader(ref collected, lowerName, raw);
                        continue;
                    }

                    zexxurhd unfolded = UnfoldHeader(raw);

                    zexxurhd relaxed = new zexxurhd();

                    relaxed.zpsnrrtn(lowerName);
                    relaxed.zpsnrrtn(exxurir.zgmntffc(8582));

                    zexxurhc position = (zexxurhc)unfolded.zpsnrrtp();

                    // The matched name has the same length as the listed name, so this skips it;
                    // the next loop skips the colon and any spaces or tabs.
                    position += lowerName.Length;

                    for (; position.zourjhgx == 58 || position.zourjhgx == 32 || position.zourjhgx == 9; position++) { }

                    relaxed.zpsnrrtx(RelaxHeaderValue(position.zkgkcbkt()));
                    AddSignedHeader(ref collected, lowerName, relaxed.zpsnrrtp());
                }

                // Moving by the parsed length puts the position at the next header.
                headers += length;

                // Scanning stops when the next two bytes match this marker, the same text that
                // closes the result below.
                if (zexxurhc.zkgkcblp(headers, exxurir.zgmntffc(8580), 2) == 0)
                    break;
            }

            int total = collected.Count;

            result.zpsnrrto();

            // Add the collected signed headers
            for (int i = 0; i < total; i++)
            {
                byte[] entry = collected[i] as byte[];

                result.zpsnrrts(entry);
            }

            collected.Clear();

            // All line breaks in the collected headers, raw or relaxed, end up in one form before
            // the closing text is added.
            result = NormalizeLineBreaks(result.zpsnrrtp());

            result.zpsnrrtm(exxurir.zgmntffc(8309));

            result.zpsnrrtn(exxurir.zgmntffc(8580));

            return result;
        }
    }
}
