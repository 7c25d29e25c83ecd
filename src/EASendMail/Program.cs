/*
 * Produces signature headers for a message and places them in front of the message bytes, one
 * header per configuration in a chain linked through Sibling. For each configuration,
 * BuildSignatureHeader chooses which header names to sign and asks CanonicalizeHeaders for their
 * canonical bytes. It asks ComputeBodyHash for a base64 body digest, assembles the tag text and
 * RSA-signs the canonical headers followed by that new header text. The signature is folded and
 * appended to the header. UnfoldHeader, CompressWhitespace, NormalizeLineEndings and AddHeader are
 * the byte-level helpers that the header canonicalization relies on.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;

namespace EASendMail
{
    internal class DkimSigner
    {
        /// <summary>
        /// Head of the configuration chain; further configurations are reached through Sibling, and
        /// a null head disables signing entirely.
        /// </summary>
        private DkimConfig _config;

        public DkimSigner(DkimConfig config)
        {
            _config = config;
        }

        public byte[] Sign(byte[] message)
        {
            // With no configuration, the same array instance is returned unchanged and no header
            // is built.
            if (_config == null)
            {
                return message;
            }

            StringBuilder headers = new StringBuilder();
            // Each configuration hashes and signs the original message, so a later signature never
            // covers an earlier one; the headers are concatenated in chain order.
            for (DkimConfig config = _config; config != null; config = config.Sibling)
            {
                headers.Append(BuildSignatureHeader(config, message));
            }

            BytePointer prefix = (BytePointer)headers.ToString();
            byte[] result = new byte[prefix.Length + message.Length];
            // Skips the copy when the header text converts to zero bytes; the message then starts
            // at index 0 of the result.
            if (prefix.Length > 0)
            {
                Buffer.BlockCopy(prefix.Buffer, 0, result, 0, prefix.Length);
            }
            Buffer.BlockCopy(message, 0, result, prefix.Length, message.Length);
            return result;
        }

        private static string BuildSignatureHeader(DkimConfig config, byte[] message)
        {
            // Default list of eight names, used unless the configured list passes the check below.
            string[] headerNames = new string[]
            {
                StringTable.Get(38996), StringTable.Get(39011), StringTable.Get(39020), StringTable.Get(39032),
                StringTable.Get(34622), StringTable.Get(34643), StringTable.Get(34654), StringTable.Get(34669)
            };

            string requested = config.HeadersToSign.ToLower();
            // The configured list replaces the default only when it contains both of the first two
            // default names; IndexOf matches substrings, so a longer name containing one of them
            // also passes.
            if (requested.IndexOf(StringTable.Get(38996)) >= 0 && requested.IndexOf(StringTable.Get(39011)) >= 0)
            {
                headerNames = requested.Split(StringTable.Get(34678).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // Split entries are trimmed so spaces around separators do not break the
                // case-insensitive name match in CanonicalizeHeaders.
                for (int i = 0; i < headerNames.Length; i++) headerNames[i] = headerNames[i].Trim();
            }

            BytePointer start = (BytePointer)message;
            string signedNames = "";
            byte[] canonicalHeaders = CanonicalizeHeaders(config.CanonAlgorithm, start, headerNames, ref signedNames).ToArray();
            // CanonicalizeHeaders appends a separator after every signed name, so trailing
            // separator characters are removed here.
            signedNames = signedNames.TrimEnd(StringTable.Get(32906).ToCharArray());

            // Zero means header-only and makes ComputeBodyHash return its fixed empty-body value;
            // -1 means the whole canonical body is hashed.
            int bodyLimit = config.IsSignHeaderOnly ? 0 : -1;
            int hashedLength = 0;
            string bodyHash = ComputeBodyHash(config.RsaHashAlgorithm, config.CanonAlgorithm, message, bodyLimit, ref hashedLength);

            string header = config.RsaHashAlgorithm == DkimHashAlgorithm.Sha1 ? StringTable.Get(32967) : StringTable.Get(32921);
            if (config.CanonAlgorithm == DkimCanonMethod.Simple)
            {
                header += StringTable.Get(33001);
            }
            else
            {
                header += StringTable.Get(33020);
            }
            header += string.Format(StringTable.Get(32789), config.Selector, config.Domain);
            // The length tag is written only for header-only configurations, where hashedLength
            // has been set to 0.
            if (bodyLimit != -1)
            {
                header += string.Format(StringTable.Get(32803), hashedLength);
            }
            header += StringTable.Get(32811);
            header += string.Format(StringTable.Get(32826), signedNames);
            header += string.Format(StringTable.Get(32814), bodyHash);
            header += StringTable.Get(32839);

            // These bytes hold the tag text before any signature is appended; this unsigned form
            // is what gets signed, and the signature is added to the string afterwards.
            byte[] headerBytes = Encoding.ASCII.GetBytes(header);
            ByteBuilder signedHeader = new ByteBuilder();
            signedHeader.AppendBytes(headerBytes);
            // In relaxed mode the header name is replaced by a fixed name and the rest is trimmed
            // and re-canonicalized; simple mode signs the ASCII bytes as built.
            if (config.CanonAlgorithm == DkimCanonMethod.Relaxed)
            {
                string name = StringTable.Get(32840);
                string relaxed = string.Concat(name, header.Substring(name.Length).Trim(StringTable.Get(32856).ToCharArray()));
                signedHeader = RelaxedCanonicalizer.Canonicalize(Encoding.Default.GetBytes(relaxed));
                signedHeader.TrimEnd(StringTable.Get(32863));
            }

            ByteBuilder data = new ByteBuilder();
            data.AppendBytes(canonicalHeaders);
            data.AppendBuilder(signedHeader);
            // The signature covers the canonical signed headers followed by the new header's own
            // unsigned form.
            string signature = SignData(config.RsaHashAlgorithm, config.PrivateKey, data.ToArray(), 0, data.Length);
            header += FoldSignature(signature);
            header += StringTable.Get(32863);
            return header;
        }

        private static string FoldSignature(string signature)
        {
            StringBuilder builder = new StringBuilder();
            // The base64 text is cut into 72-character pieces with a separator between them; for
            // 172 characters the output is 72, separator, 72, separator, 28, and exactly 72
            // characters gets no separator because the loop needs a longer remainder.
            int width = 72;
            while (signature.Length > width)
            {
                builder.Append(signature.Substring(0, width));
                signature = signature.Substring(width);
                builder.Append(StringTable.Get(32887));
            }
            builder.Append(signature);
            return builder.ToString();
        }

        private static string HashToBase64(DkimHashAlgorithm algorithm, byte[] data, int offset, int count)
        {
            if (algorithm == DkimHashAlgorithm.Sha1)
            {
                // Hashes count bytes starting at index 0 of data.
                return Convert.ToBase64String(SHA1.Create().ComputeHash(data, 0, count));
            }
            return Convert.ToBase64String(SHA256.Create().ComputeHash(data, 0, count));
        }

        public static string SignSha256(string privateKey, byte[] data, int offset, int count)
        {
            // Loads the eight RSA fields exactly as ParsePrivateKey does and always signs all of
            // data with SHA-256 and PKCS#1 v1.5 padding.
            RsaKeyData key = PrivateKeyReader.Read(privateKey);
            RSAParameters parameters = default(RSAParameters);
            parameters.Modulus = key.Modulus;
            parameters.Exponent = key.Exponent;
            parameters.D = key.D;
            parameters.P = key.P;
            parameters.Q = key.Q;
            parameters.DP = key.DP;
            parameters.DQ = key.DQ;
            parameters.InverseQ = key.InverseQ;
            RSAParameters imported = parameters;

            RSA rsa = RSA.Create();
            rsa.ImportParameters(imported);
            return Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        private static string SignData(DkimHashAlgorithm algorithm, string privateKey, byte[] data, int offset, int count)
        {
            RSA rsa = RSA.Create();
            rsa.ImportParameters(ParsePrivateKey(privateKey));
            // SHA-256 is chosen only for Sha256; any other algorithm value signs with SHA-1, in
            // both cases with PKCS#1 v1.5 padding.
            return Convert.ToBase64String(algorithm == DkimHashAlgorithm.Sha256
                ? rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                : rsa.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }

        private static RSAParameters ParsePrivateKey(string privateKey)
        {
            // Key parsing is left to PrivateKeyReader; this method only copies its modulus,
            // exponents, primes and CRT values into RSAParameters for ImportParameters.
            RsaKeyData key = PrivateKeyReader.Read(privateKey);
            RSAParameters parameters = default(RSAParameters);
            parameters.Modulus = key.Modulus;
            parameters.Exponent = key.Exponent;
            parameters.D = key.D;
            parameters.P = key.P;
            parameters.Q = key.Q;
            parameters.DP = key.DP;
            parameters.DQ = key.DQ;
            parameters.InverseQ = key.InverseQ;
            return parameters;
        }

        private static ByteBuilder UnfoldHeader(byte[] header)
        {
            // Joins a header's physical lines into one; capacity is the input length plus one
            // because the output is never longer than the input plus the final terminator.
            ByteBuilder result = new ByteBuilder(header.Length + 1);
            BytePointer start = (BytePointer)header;
            BytePointer lineEnd = null;
            // Lines are split at each occurrence of the 33245 text; start jumps to the clone of
            // lineEnd once the break bytes and indentation have been consumed.
            for (; (lineEnd = start.Find(StringTable.Get(33245))) != null; start = lineEnd.Clone())
            {
                ByteBuilder line = new ByteBuilder();
                line.AppendRange(start, lineEnd - start);
                line.TrimEnd(StringTable.Get(33169));
                result.AppendBuilder(line);

                // Bytes 13 and 10 are CR and LF; all consecutive break bytes are skipped, so blank
                // lines inside the header vanish.
                while (lineEnd.Current == 13 || lineEnd.Current == 10)
                {
                    lineEnd++;
                }
                if (lineEnd.IsEnd)
                {
                    start = null;
                    break;
                }

                // A continuation line starts with space or tab; that first byte is replaced by the
                // 33243 text. A next line starting with neither byte is joined with nothing
                // inserted.
                if (lineEnd.Current == 32 || lineEnd.Current == 9)
                {
                    lineEnd++;
                    result.AppendText(StringTable.Get(33243));
                }
                if (lineEnd.IsEnd)
                {
                    start = null;
                    break;
                }

                // Further indentation after the first whitespace byte is dropped, so deep
                // indentation folds to a single inserted text.
                while (lineEnd.Current == 32 || lineEnd.Current == 9)
                {
                    lineEnd++;
                }
                if (lineEnd.IsEnd)
                {
                    start = null;
                    break;
                }
            }

            // Only when the loop ended because no further break was found is the unbroken
            // remainder still pending.
            if (start != null)
            {
                result.AppendRest(start);
            }
            // Guarantees the result ends with exactly one 33245 terminator, whether the input had
            // none or several.
            result.TrimEnd(StringTable.Get(33245));
            result.AppendText(StringTable.Get(33245));
            return result;
        }

        private static ByteBuilder CompressWhitespace(byte[] value)
        {
            ByteBuilder result = new ByteBuilder();
            BytePointer source = (BytePointer)value;
            // Empty input yields an empty builder before any search runs.
            if (source.Length == 0)
            {
                return result;
            }

            BytePointer found = null;
            BytePointer start = source.Clone();
            // Text up to each match is copied unchanged; the increment resumes the search at the
            // end of the skipped whitespace.
            for (; (found = start.Find(StringTable.Get(33048))) != null; start = found)
            {
                result.AppendRange(start, found - start);
                start = null;
                while (found.Current == 32 || found.Current == 9)
                {
                    found++;
                }
                // Whitespace reaching the end of the value is dropped with no replacement, and
                // start stays null so nothing is appended after the loop.
                if (found.IsEnd)
                {
                    break;
                }
                // Whitespace directly before CR or LF is dropped; continue still runs the
                // increment, so the search resumes at the break byte.
                if (found.Current == 13 || found.Current == 10)
                {
                    continue;
                }
                result.AppendText(StringTable.Get(33275));
            }

            if (start != null)
            {
                result.AppendRest(start);
            }
            return result;
        }

        private static ByteBuilder NormalizeLineEndings(byte[] data)
        {
            // Extra capacity covers break sequences that are longer than the single break bytes
            // they replace.
            ByteBuilder result = new ByteBuilder(data.Length + 1024);
            BytePointer origin = (BytePointer)data;
            BytePointer lineStart = origin.Clone();
            BytePointer cursor = lineStart.Clone();
            BytePointer end = origin + data.Length;
            // Every CR, LF or CR-LF pair becomes one 33109 text; a lone LF followed by CR counts
            // as two breaks.
            while (cursor < end)
            {
                if (cursor.Current != 13 && cursor.Current != 10)
                {
                    cursor++;
                }
                else
                {
                    result.AppendRange(lineStart, cursor - lineStart);
                    result.AppendText(StringTable.Get(33109));
                    lineStart = null;
                    if (cursor.Current == 13)
                    {
                        cursor++;
                        if (cursor.Current == 10)
                        {
                            cursor++;
                        }
                    }
                    else
                    {
                        cursor++;
                    }

                    // When the data ends with a break, lineStart stays null, so no empty remainder
                    // is appended.
                    if (cursor >= end)
                    {
                        break;
                    }
                    lineStart = cursor.Clone();
                }
            }

            if (lineStart != null)
            {
                result.AppendRest(lineStart);
            }
            return result;
        }

        /// <summary>
        /// Every existing entry whose start matches the name plus separator is overwritten with the
        /// entry displaced before it, the first with the new header. The last entry displaced is
        /// appended at the end. For a single earlier copy [A1], adding A2 yields [A2, A1].
        /// </summary>
        private static void AddHeader(ref ArrayList headers, string name, byte[] header)
        {
            // Count is captured first so the entry appended at the end is never revisited by the
            // loop.
            int count = headers.Count;
            string prefix = name;
            prefix += StringTable.Get(36634);
            byte[] pending = header;
            for (int i = 0; i < count; i++)
            {
                BytePointer existing = (BytePointer)(headers[i] as byte[]);
                if (BytePointer.Compare(existing, prefix, prefix.Length) == 0)
                {
                    headers[i] = pending;
                    pending = existing.Bytes;
                }
            }
            headers.Add(pending);
        }

        private static string ComputeBodyHash(DkimHashAlgorithm algorithm, DkimCanonMethod method, byte[] message, int lengthLimit, ref int hashedLength)
        {
            string result = "";
            BytePointer body = (BytePointer)message;
            body = body.FindBody();
            // A missing body and a zero limit both return the fixed per-algorithm value from the
            // string table without scanning any bytes.
            if (body == null || lengthLimit == 0)
            {
                if (algorithm == DkimHashAlgorithm.Sha1)
                {
                    result = StringTable.Get(36666);
                }
                else
                {
                    result = StringTable.Get(36698);
                }
                hashedLength = 0;
                return result;
            }

            ByteBuilder buffer = new ByteBuilder(body.Length + 20);
            bool pendingSpace = false;
            BytePointer cursor = body.Clone();
            int length = body.Length;
            BytePointer end = body.Clone() + length;
            byte[] data;
            // Only this branch reduces space/tab runs to one space, and it drops the space when a
            // line break follows. The simple branch hashes the body bytes without that reduction.
            if (method != DkimCanonMethod.Simple)
            {
                while (cursor < end)
                {
                    if (cursor.Current != 9 && cursor.Current != 32)
                    {
                        if (pendingSpace)
                        {
                            pendingSpace = false;
                            if (cursor.Current != 13 && cursor.Current != 10)
                            {
                                buffer.AppendByte(32);
                            }
                        }
                        buffer.AppendByte(cursor.Current);
                    }
                    else
                    {
                        pendingSpace = true;
                    }
                    cursor++;
                }

                // The copy is one byte longer than the reduced body; length keeps the real count
                // so the scan below stops before the extra byte.
                data = new byte[buffer.Length + 1];
                Buffer.BlockCopy(buffer.Buffer, 0, data, 0, buffer.Length);
                length = buffer.Length;
            }
            else
            {
                data = body.ToArray();
            }

            cursor = (BytePointer)data;
            BytePointer stop = cursor.Clone() + length;
            BytePointer lineStart = cursor.Clone();
            buffer.Clear();
            ByteBuilder pendingLines = new ByteBuilder();
            while (cursor < stop)
            {
                if (cursor.Current == 13 || cursor.Current == 10)
                {
                    // lineStart is null while consecutive breaks are being read, so nothing is
                    // copied for blank lines.
                    if (lineStart != null && cursor - lineStart > 0)
                    {
                        buffer.AppendRange(lineStart, cursor - lineStart);
                    }
                    pendingLines.AppendText(StringTable.Get(35048));
                    lineStart = null;

                    // A CR followed by LF is consumed as a single break; a lone CR or lone LF also
                    // counts as one.
                    if (cursor.Current == 13)
                    {
                        cursor++;
                        if (cursor >= stop)
                        {
                            break;
                        }
                        if (cursor.Current == 10)
                        {
                            cursor++;
                        }
                        if (cursor >= stop)
                        {
                            break;
                        }
                    }
                    else
                    {
                        cursor++;
                        if (cursor >= stop)
                        {
                            break;
                        }
                    }

                    if (cursor.Current != 13 && cursor.Current != 10)
                    {
                        buffer.AppendBuilder(pendingLines);
                        pendingLines.Clear();
                        lineStart = cursor.Clone();
                    }
                }
                else
                {
                    cursor++;
                }
            }

            // A final line without a break is copied here; no break is added after it unless
            // pendingLines is non-empty.
            if (lineStart != null)
            {
                buffer.AppendRange(lineStart, cursor - lineStart);
            }

            // A body made only of whitespace and breaks reduces to nothing and gets the same fixed
            // value as a missing body.
            if (buffer.Length == 0)
            {
                if (algorithm == DkimHashAlgorithm.Sha1)
                {
                    result = StringTable.Get(36666);
                }
                else
                {
                    result = StringTable.Get(36698);
                }
                hashedLength = 0;
                return result;
            }

            // All trailing breaks collapse into one break text.
            if (pendingLines.Length > 0)
            {
                buffer.AppendText(StringTable.Get(35048));
            }

            byte[] bytes = buffer.ToArray();
            if (lengthLimit != -1)
            {
                hashedLength = lengthLimit > bytes.Length ? bytes.Length : lengthLimit;
                // A limit that would cut between CR and LF is extended by one; with bytes a, b,
                // CR, LF and limit 3, bytes[2] is CR and bytes[3] is LF, so 4 bytes are hashed.
                if (bytes[hashedLength - 1] == 13 && hashedLength < bytes.Length && bytes[hashedLength] == 10)
                {
                    hashedLength = hashedLength + 1;
                }
            }
            else
            {
                hashedLength = bytes.Length;
            }
            return HashToBase64(algorithm, bytes, 0, hashedLength);
        }

        private static ByteBuilder CanonicalizeHeaders(DkimCanonMethod method, BytePointer position, string[] headerNames, ref string signedNames)
        {
            ByteBuilder result = new ByteBuilder(2048);
            ArrayList collected = new ArrayList();
            string name = "";
            string value = "";
            int length = 0;
            while (HeaderParser.ReadHeader(position.Clone(), ref name, ref value, 0, ref length))
            {
                int count = headerNames.Length;
                for (int i = 0; i < count; i++)
                {
                    string lowerName = headerNames[i].ToLower();
                    // Names match case-insensitively; a name listed twice in headerNames is
                    // processed, recorded and collected twice for the same header.
                    if (string.Compare(headerNames[i], name, true) != 0)
                    {
                        continue;
                    }

                    signedNames = string.Concat(signedNames, headerNames[i]);
                    signedNames = string.Concat(signedNames, StringTable.Get(35708));
                    byte[] raw = new byte[length];
                    // Copies the header's full raw bytes, as measured by ReadHeader, from the
                    // current position.
                    Buffer.BlockCopy(position.Buffer, position.Offset, raw, 0, length);
                    if (method == DkimCanonMethod.Simple)
                    {
                        // Simple mode keeps the raw bytes untouched; AddHeader orders repeated
                        // names so that the latest occurrence comes first.
                        AddHeader(ref collected, lowerName, raw);
                    }
                    else
                    {
                        ByteBuilder unfolded = UnfoldHeader(raw);
                        ByteBuilder canonical = new ByteBuilder();
                        canonical.AppendText(lowerName);
                        canonical.AppendText(StringTable.Get(35708));
                        BytePointer valueStart = (BytePointer)unfolded.ToArray();
                        // Skips as many bytes as the lowered name has, relying on the raw header
                        // starting with that name.
                        valueStart += lowerName.Length;
                        // Bytes 58, 32 and 9 are colon, space and tab, so the separator and any
                        // leading whitespace of the value are dropped before compression.
                        while (valueStart.Current == 58 || valueStart.Current == 32 || valueStart.Current == 9)
                        {
                            valueStart++;
                        }
                        unfolded = CompressWhitespace(valueStart.ToArray());
                        canonical.AppendBuilder(unfolded);
                        AddHeader(ref collected, lowerName, canonical.ToArray());
                    }
                }

                position += length;
                // Stops once the next two bytes equal the 48276 text, which ends the header block.
                if (BytePointer.Compare(position, StringTable.Get(48276), 2) == 0)
                {
                    break;
                }
            }

            int total = collected.Count;
            result.Clear();
            for (int i = 0; i < total; i++)
            {
                byte[] item = collected[i] as byte[];
                result.AppendBytes(item);
            }
            collected.Clear();

            // Break forms in the collected headers are made uniform, then trailing 48284
            // characters are removed and exactly one 48276 text is appended.
            result = NormalizeLineEndings(result.ToArray());
            result.TrimEnd(StringTable.Get(48284));
            result.AppendText(StringTable.Get(48276));
            return result;
        }
    }
}
