/*
 * Builds DKIM body hashes and canonical header blocks, then signs them with a key reached through
 * a certificate context using native calls. ComputeBodyHash canonicalizes a body in simple or
 * relaxed mode and hashes it with managed SHA-1 or SHA-256. CanonicalizeHeaders picks the
 * requested headers, relaxes them through UnfoldHeader and CollapseWhitespace when asked, orders
 * them with AddOrReplaceHeader and normalizes line breaks. An instance then signs: BeginHash must
 * run first to set providerHandle and hashHandle, HashData may run any number of times, SignHash
 * reads the hash, and Release frees both handles.
 */
#nullable disable
namespace EASendMail
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;

    /// <summary>
    /// Static members do canonicalization and body hashing and share no state; instance members
    /// wrap one native hash-and-sign session tied to the certificate context passed to the
    /// constructor.
    /// </summary>
    internal sealed class DkimSigner
    {
        /// <summary>
        /// Joins a folded header into one line. The text before each CRLF is added after zdvsxhuk
        /// gets the CR, LF, space and tab set, and any run of CR and LF is skipped. A following
        /// space or tab marks a continuation: it is replaced by exactly one space and the rest of
        /// that whitespace is skipped. For "Subject: a\r\n\t  b\r\n" the pieces are "Subject: a", "
        /// " and "b". The tail after the last CRLF is kept, and the result gets the CRLF set via
        /// zdvsxhuk and then one CRLF.
        /// </summary>
        public static zhgfltmx UnfoldHeader(byte[] header)
        {
            zhgfltmx result = new zhgfltmx(header.Length + 1);
            zhgfltmw lineStart = (zhgfltmw)header;
            zhgfltmw lineEnd = null;
            for (; null != (lineEnd = lineStart.zutkatqc("\r\n")); lineStart = lineEnd.zutkatpw())
            {
                zhgfltmx line = new zhgfltmx();
                line.zdvsxhus(lineStart, lineEnd - lineStart);
                line.zdvsxhuk("\r\n\t ");
                result.zdvsxhuv(line);

                // Every CR and LF after the match is skipped, so blank lines between pieces add
                // nothing.
                while (lineEnd.zycnhtvu == 13 || lineEnd.zycnhtvu == 10)
                {
                    ++lineEnd;
                }

                // Reaching the end here leaves no tail, so lineStart is cleared to keep the code
                // after the loop from adding anything.
                if (lineEnd.zycnhtvr)
                {
                    lineStart = null;
                    break;
                }

                // Only a line that starts with a space or tab gets a separating space; a line
                // starting with other text is joined with no space.
                if (lineEnd.zycnhtvu == ' ' || lineEnd.zycnhtvu == '\t')
                {
                    ++lineEnd;
                    result.zdvsxhul(" ");
                }

                if (lineEnd.zycnhtvr)
                {
                    lineStart = null;
                    break;
                }

                while (lineEnd.zycnhtvu == ' ' || lineEnd.zycnhtvu == '\t')
                {
                    ++lineEnd;
                }

                if (lineEnd.zycnhtvr)
                {
                    lineStart = null;
                    break;
                }
            }

            if (null != (object)lineStart)
            {
                result.zdvsxhur(lineStart);
            }

            result.zdvsxhuk("\r\n");
            result.zdvsxhul("\r\n");
            return result;
        }

        /// <summary>
        /// Relaxed value rule. Each run of spaces and tabs inside the value becomes one space, and
        /// a run that reaches the end or is followed by CR or LF is dropped. Leading whitespace
        /// becomes one space. For example, "a  \tb \r\n" gives "a b\r\n". Empty input returns an
        /// empty result.
        /// </summary>
        private static zhgfltmx CollapseWhitespace(byte[] value)
        {
            zhgfltmx result = new zhgfltmx();
            zhgfltmw source = (zhgfltmw)value;
            if (0 == source.zycnhtvw)
            {
                return result;
            }

            zhgfltmw whitespace = null;
            zhgfltmw segment = source.zutkatpw();
            for (; null != (whitespace = segment.zutkatqc(" \t")); segment = whitespace)
            {
                result.zdvsxhus(segment, whitespace - segment);
                // segment is cleared so that, if the run reaches the end and the loop breaks, no
                // tail is added after the loop.
                segment = null;
                while (whitespace.zycnhtvu == ' ' || whitespace.zycnhtvu == '\t')
                {
                    ++whitespace;
                }

                if (whitespace.zycnhtvr)
                {
                    break;
                }

                // continue runs the loop increment, which sets segment to the break, so the CR or
                // LF is kept but no space goes before it.
                if ('\r' == whitespace.zycnhtvu)
                {
                    continue;
                }

                if ('\n' == whitespace.zycnhtvu)
                {
                    continue;
                }

                result.zdvsxhul(" ");
            }

            if (null != (object)segment)
            {
                result.zdvsxhur(segment);
            }

            return result;
        }

        /// <summary>
        /// Rewrites every line break as CRLF. A lone CR, a lone LF and a CR LF pair each become one
        /// CRLF, so "a\nb\rc\r\n" gives "a\r\nb\r\nc\r\n". Breaks are never merged: "\n\n" becomes
        /// two CRLFs. Text after the last break is added as is.
        /// </summary>
        private static zhgfltmx NormalizeLineBreaks(byte[] data)
        {
            zhgfltmx result = new zhgfltmx(data.Length + 1024);
            zhgfltmw start = (zhgfltmw)data;
            zhgfltmw lineStart = start.zutkatpw();
            zhgfltmw cursor = lineStart.zutkatpw();
            zhgfltmw end = start + data.Length;
            while (cursor < end)
            {
                if ('\r' != cursor.zycnhtvu && '\n' != cursor.zycnhtvu)
                {
                    ++cursor;
                    continue;
                }

                result.zdvsxhus(lineStart, cursor - lineStart);
                result.zdvsxhul("\r\n");
                // Cleared so that a break at the very end leaves no tail to add after the loop.
                lineStart = null;
                if ('\r' == cursor.zycnhtvu)
                {
                    ++cursor;
                    if ('\n' == cursor.zycnhtvu)
                    {
                        ++cursor;
                    }
                }
                else
                {
                    ++cursor;
                }

                if (cursor >= end)
                {
                    break;
                }

                lineStart = cursor.zutkatpw();
            }

            if (null != (object)lineStart)
            {
                result.zdvsxhur(lineStart);
            }

            return result;
        }

        /// <summary>
        /// Matches compare each stored entry's start with name followed by a colon. For stored [A1,
        /// X, A2], where A1 and A2 match, adding A3 gives [A3, X, A1, A2].
        /// </summary>
        private static void AddOrReplaceHeader(ref ArrayList headers, string name, byte[] header)
        {
            string prefix = name;
            prefix += ":";
            byte[] toAdd = header;
            int count = headers.Count;
            for (int i = 0; i < count; i++)
            {
                zhgfltmw existing = (zhgfltmw)(headers[i] as byte[]);
                if (0 == zhgfltmw.zutkatqo(existing, prefix, prefix.Length))
                {
                    // Each stored header with this name prefix takes the one displaced before it
                    // (the newer header for the first), and the last one displaced is appended at
                    // the end. With no match, the header is just appended.
                    headers[i] = (object)toAdd;
                    toAdd = existing.zpaqoucu;
                }
            }

            headers.Add((object)toAdd);
        }

        /// <summary>
        /// Returns the Base64 body hash. Any canonicalization text other than "simple", compared
        /// ignoring case, means relaxed. A bodyLength of -1 hashes all canonical bytes; any other
        /// value caps them. hashedLength receives the count actually hashed. An algorithm of 0 or
        /// CalgSha1 uses SHA-1, and any other value uses SHA-256.
        /// </summary>
        public static string ComputeBodyHash(byte[] body, int bodyLength, string canonicalization, uint algorithm, ref int hashedLength)
        {
            CanonicalizationMode mode = CanonicalizationMode.Relaxed;
            if (string.Compare(canonicalization, "simple", true) == 0)
            {
                mode = CanonicalizationMode.Simple;
            }

            string hash = "";
            zhgfltmw content = (zhgfltmw)body;
            content = content.zutkatqg();
            // A missing body or a bodyLength of 0 returns a fixed Base64 string for the algorithm
            // and reports 0 hashed bytes, with no hash run.
            if (null == (object)content || 0 == bodyLength)
            {
                if (algorithm == DkimSigner.CalgSha1 || 0 == algorithm)
                {
                    hash = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
                }
                else
                {
                    hash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
                }

                hashedLength = 0;
                return hash;
            }

            zhgfltmx canonical = new zhgfltmx(content.zycnhtvw + 20);
            bool inWhitespace = false;
            zhgfltmw cursor = content.zutkatpw();
            int length = content.zycnhtvw;
            zhgfltmw contentEnd = content.zutkatpw() + length;
            // Simple mode takes the bytes from content unchanged; relaxed mode rewrites whitespace
            // first.
            if (mode != CanonicalizationMode.Relaxed)
            {
                body = content.zutkatps();
            }
            else
            {
                // Each run of spaces and tabs becomes one space (32), or nothing when the run ends
                // at CR or LF, so "a \t b \r\n" becomes "a b\r\n". A run at the very end is
                // dropped too.
                while (cursor < contentEnd)
                {
                    if (cursor.zycnhtvu != '\t' && cursor.zycnhtvu != ' ')
                    {
                        if (inWhitespace)
                        {
                            inWhitespace = false;
                            if (cursor.zycnhtvu != '\r' && cursor.zycnhtvu != '\n')
                            {
                                canonical.zdvsxhut(32);
                            }
                        }

                        canonical.zdvsxhut(cursor.zycnhtvu);
                    }
                    else
                    {
                        inWhitespace = true;
                    }

                    ++cursor;
                }

                // One spare byte is allocated, but length keeps the real count, so the spare byte
                // is never hashed.
                body = new byte[canonical.zeisryqz + 1];
                System.Buffer.BlockCopy(canonical.znfyjuwh, 0, body, 0, canonical.zeisryqz);
                length = canonical.zeisryqz;
            }

            // Second pass: every CR, LF or CRLF is recorded as a CRLF in pendingBreaks. These are
            // copied into canonical only when more text follows, so empty lines at the end of the
            // body are removed. For example, "a\r\n\r\n" ends up as "a" plus the single CRLF added
            // later.
            cursor = (zhgfltmw)body;
            zhgfltmw end = cursor.zutkatpw() + length;
            zhgfltmw lineStart = cursor.zutkatpw();
            canonical.zdvsxhum();
            zhgfltmx pendingBreaks = new zhgfltmx();
            while (cursor < end)
            {
                if (cursor.zycnhtvu != '\r' && cursor.zycnhtvu != '\n')
                {
                    ++cursor;
                    continue;
                }

                if (null != (object)lineStart && 0 < (cursor - lineStart))
                {
                    canonical.zdvsxhus(lineStart, cursor - lineStart);
                }

                pendingBreaks.zdvsxhul("\r\n");
                lineStart = null;
                if ('\r' == cursor.zycnhtvu)
                {
                    ++cursor;
                    // A break on the last byte stops the loop with lineStart null, leaving that
                    // break pending.
                    if (cursor >= end)
                    {
                        break;
                    }

                    if ('\n' == cursor.zycnhtvu)
                    {
                        ++cursor;
                    }

                    if (cursor >= end)
                    {
                        break;
                    }
                }
                else
                {
                    ++cursor;
                    if (cursor >= end)
                    {
                        break;
                    }
                }

                // When the next byte is another CR or LF, lineStart stays null and the next
                // iteration records one more pending CRLF.
                if ('\r' != cursor.zycnhtvu && '\n' != cursor.zycnhtvu)
                {
                    canonical.zdvsxhuv(pendingBreaks);
                    pendingBreaks.zdvsxhum();
                    lineStart = cursor.zutkatpw();
                }
            }

            if (null != (object)lineStart)
            {
                canonical.zdvsxhus(lineStart, cursor - lineStart);
            }

            // A body made only of whitespace and line breaks ends here with the same fixed strings
            // as an empty body.
            if (0 == canonical.zeisryqz)
            {
                if (algorithm == DkimSigner.CalgSha1 || 0 == algorithm)
                {
                    hash = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
                }
                else
                {
                    hash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
                }

                hashedLength = 0;
                return hash;
            }

            // Any number of pending trailing breaks becomes one CRLF.
            if (pendingBreaks.zeisryqz > 0)
            {
                canonical.zdvsxhul("\r\n");
            }

            byte[] data = canonical.zdvsxhun();
            // Cap trace: for "ab\r\ncd\r\n" (8 bytes) and bodyLength 3, hashedLength starts at 3.
            // Byte 2 is CR and byte 3 is LF, so it grows to 4 rather than split the pair. A
            // bodyLength above 8 is cut to 8.
            if (-1 != bodyLength)
            {
                hashedLength = bodyLength > data.Length ? data.Length : bodyLength;
                if ('\r' == data[hashedLength - 1] && hashedLength < data.Length && '\n' == data[hashedLength])
                {
                    ++hashedLength;
                }
            }
            else
            {
                hashedLength = data.Length;
            }

            if (algorithm == DkimSigner.CalgSha1 || 0 == algorithm)
            {
                // Clear releases the hash object's resources once the digest is taken.
                SHA1Managed sha1 = new SHA1Managed();
                hash = Convert.ToBase64String(sha1.ComputeHash(data, 0, hashedLength));
                sha1.Clear();
            }
            else
            {
                SHA256Managed sha256 = new SHA256Managed();
                hash = Convert.ToBase64String(sha256.ComputeHash(data, 0, hashedLength));
                sha256.Clear();
            }

            return hash;
        }

        /// <summary>
        /// Builds the header block to sign from the header area at headers. It parses one header at
        /// a time until the parser stops or a header is followed by an empty line. Each header
        /// whose name equals an entry of headerNames, ignoring case, adds that configured name plus
        /// ":" to signedHeaders. So signedHeaders ends in a colon and repeats a name once per
        /// occurrence. Simple mode keeps the raw bytes; relaxed mode stores the lower-cased name, a
        /// colon and the unfolded, whitespace-collapsed value.
        /// </summary>
        public static zhgfltmx CanonicalizeHeaders(zhgfltmw headers, string canonicalization, string[] headerNames, ref string signedHeaders)
        {
            zhgfltmx result = new zhgfltmx(2048);
            CanonicalizationMode mode = CanonicalizationMode.Relaxed;
            if (string.Compare(canonicalization, "simple", true) == 0)
            {
                mode = CanonicalizationMode.Simple;
            }

            ArrayList selected = new ArrayList();
            string name = "";
            string value = "";
            int length = 0;
            while (zhgfltog.zpfvawwc(headers.zutkatpw(), ref name, ref value, 0, ref length))
            {
                int nameCount = headerNames.Length;
                for (int i = 0; i < nameCount; ++i)
                {
                    string lowerName = headerNames[i].ToLower();
                    if (string.Compare(headerNames[i], name, true) != 0)
                    {
                        continue;
                    }

                    // signedHeaders is appended to, not reset, so the caller's starting value
                    // stays in front.
                    signedHeaders = signedHeaders + headerNames[i];
                    signedHeaders = signedHeaders + ":";
                    byte[] raw = new byte[length];
                    // The same length is used to copy this header and later to step past it.
                    System.Buffer.BlockCopy(headers.zycnhtvq, headers.zycnhtvt, raw, 0, length);
                    if (CanonicalizationMode.Simple == mode)
                    {
                        AddOrReplaceHeader(ref selected, lowerName, raw);
                    }
                    else
                    {
                        zhgfltmx unfolded = UnfoldHeader(raw);
                        zhgfltmx canonical = new zhgfltmx();
                        canonical.zdvsxhul(lowerName);
                        canonical.zdvsxhul(":");
                        zhgfltmw valueStart = (zhgfltmw)unfolded.zdvsxhun();
                        // Skips the name, then any colons, spaces and tabs, so "Subject :  Hi"
                        // leaves "Hi".
                        valueStart += lowerName.Length;
                        while (58 == valueStart.zycnhtvu || ' ' == valueStart.zycnhtvu || '\t' == valueStart.zycnhtvu)
                        {
                            ++valueStart;
                        }

                        unfolded = CollapseWhitespace(valueStart.zutkatps());
                        canonical.zdvsxhuv(unfolded);
                        AddOrReplaceHeader(ref selected, lowerName, canonical.zdvsxhun());
                    }
                }

                // Stops when the next bytes are CRLF, the blank line that ends the header section.
                headers += length;
                if (0 == zhgfltmw.zutkatqo(headers, "\r\n", 2))
                {
                    break;
                }
            }

            int count = selected.Count;
            result.zdvsxhum();
            for (int i = 0; i < count; ++i)
            {
                byte[] header = selected[i] as byte[];
                result.zdvsxhuq(header);
            }

            selected.Clear();
            // After concatenation in list order, every break is rewritten to CRLF. zdvsxhuk then
            // gets CR, LF, space and tab, and one CRLF is added at the end.
            result = NormalizeLineBreaks(result.zdvsxhun());
            result.zdvsxhuk("\r\n \t");
            result.zdvsxhul("\r\n");
            return result;
        }

        /// <summary>
        /// Native handles for one signing session. certificateContext comes from the caller and is
        /// never freed here. providerHandle and hashHandle are set by BeginHash and freed by
        /// Release or by the next BeginHash.
        /// </summary>
        private IntPtr certificateContext = System.IntPtr.Zero;
        private IntPtr providerHandle = System.IntPtr.Zero;
        private IntPtr hashHandle = System.IntPtr.Zero;
        /// <summary>
        /// Passed by ref to the key lookup in BeginHash, which may overwrite this starting value;
        /// SignHash passes it again when signing.
        /// </summary>
        private uint keySpec = 2u;
        /// <summary>
        /// Algorithm identifiers compared by ComputeBodyHash and BeginHash and passed to the native
        /// hash creation.
        /// </summary>
        public static readonly uint CalgSha1 = 32772u;
        public static readonly uint CalgSha256 = 32780u;

        internal DkimSigner(IntPtr certificateContext)
        {
            this.certificateContext = certificateContext;
        }

        /// <summary>
        /// Frees the hash handle before the provider it came from, and zeroes both so a second call
        /// does nothing.
        /// </summary>
        public void Release()
        {
            if (System.IntPtr.Zero != this.hashHandle)
            {
                zhgfltnd.zmnspkih(this.hashHandle);
                this.hashHandle = System.IntPtr.Zero;
            }

            if (System.IntPtr.Zero != this.providerHandle)
            {
                zhgfltnd.zmnspkic(this.providerHandle, 0u);
                this.providerHandle = System.IntPtr.Zero;
            }
        }

        /// <summary>
        /// Any earlier provider is closed first. A provider and key spec are then obtained from
        /// certificateContext, and failure throws a Win32Exception.
        /// </summary>
        public void BeginHash(uint algorithm)
        {
            if (System.IntPtr.Zero != this.providerHandle)
            {
                zhgfltnd.zmnspkic(this.providerHandle, 0u);
                this.providerHandle = System.IntPtr.Zero;
            }

            if (!zhgfltnd.zmnspkhu(this.certificateContext, 0u, System.IntPtr.Zero, ref this.providerHandle, ref this.keySpec, System.IntPtr.Zero))
            {
                throw new Win32Exception(zhgfltnd.zmnspkhm());
            }

            // For CalgSha256 the key is exported and re-imported into a provider opened by the
            // name below. That provider replaces providerHandle, so the hash is created and later
            // signed there.
            if (algorithm == DkimSigner.CalgSha256)
            {
                UIntPtr userKey = System.UIntPtr.Zero;
                if (!zhgfltnd.zmnspkil(this.providerHandle, this.keySpec, ref userKey))
                {
                    throw new Win32Exception();
                }

                byte[] keyBlob = null;
                uint keyBlobLength = 0u;
                // The first export passes a null buffer to learn keyBlobLength; the second fills a
                // buffer of that size.
                if (!zhgfltnd.zmnspkim(userKey, System.UIntPtr.Zero, zhgfltnd.zhyafhdm, 0u, keyBlob, ref keyBlobLength))
                {
                    throw new Win32Exception();
                }

                keyBlob = new byte[(int)keyBlobLength];
                if (!zhgfltnd.zmnspkim(userKey, System.UIntPtr.Zero, zhgfltnd.zhyafhdm, 0u, keyBlob, ref keyBlobLength))
                {
                    throw new Win32Exception();
                }

                string providerName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
                uint providerType = 24u;
                uint newKeySet = 8u;
                uint verifyContext = 4026531840u;
                IntPtr aesProvider = System.IntPtr.Zero;
                // The open is first tried with verifyContext alone and retried with newKeySet
                // added.
                if (!zhgfltnd.zmnspkin(ref aesProvider, null, providerName, providerType, verifyContext))
                {
                    if (!zhgfltnd.zmnspkin(ref aesProvider, null, providerName, providerType, verifyContext | newKeySet))
                    {
                        throw new Win32Exception();
                    }
                }

                UIntPtr importedKey = System.UIntPtr.Zero;
                if (!zhgfltnd.zmnspkik(aesProvider, keyBlob, keyBlobLength, System.UIntPtr.Zero, 0u, ref importedKey))
                {
                    throw new Win32Exception();
                }

                // Both key handles are released once the import is done, and the old provider is
                // closed so only aesProvider stays open.
                zhgfltnd.zmnspkij(importedKey);
                zhgfltnd.zmnspkij(userKey);
                if (System.IntPtr.Zero != this.providerHandle)
                {
                    zhgfltnd.zmnspkic(this.providerHandle, 0u);
                    this.providerHandle = System.IntPtr.Zero;
                }

                this.providerHandle = aesProvider;
            }

            // Any earlier hash handle is freed before a new one is created for algorithm on the
            // current provider.
            if (System.IntPtr.Zero != this.hashHandle)
            {
                zhgfltnd.zmnspkih(this.hashHandle);
                this.hashHandle = System.IntPtr.Zero;
            }

            if (!zhgfltnd.zmnspkid(this.providerHandle, algorithm, System.IntPtr.Zero, 0u, ref this.hashHandle))
            {
                throw new Win32Exception(zhgfltnd.zmnspkhm());
            }
        }

        /// <summary>
        /// Feeds count bytes of data, starting at offset, into the hash started by BeginHash; a
        /// count of 0 returns at once. The bytes are copied to unmanaged memory, which is freed
        /// before any exception is thrown.
        /// </summary>
        public void HashData(byte[] data, int offset, int count)
        {
            if (0 == count)
            {
                return;
            }

            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(count + 1);
            System.Runtime.InteropServices.Marshal.Copy(data, offset, buffer, count);
            bool succeeded = zhgfltnd.zmnspkie(this.hashHandle, buffer, (uint)count, 0u);
            // The error code is read right after the hash call and before FreeHGlobal, so it
            // belongs to the hash call.
            int error = zhgfltnd.zmnspkhm();
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            buffer = System.IntPtr.Zero;
            if (!succeeded)
            {
                throw new Win32Exception(error);
            }
        }

        /// <summary>
        /// Signs the data hashed so far with keySpec. The first call gets the signature size, and
        /// the second writes into an unmanaged buffer that is freed on both success and failure.
        /// </summary>
        public string SignHash()
        {
            uint signatureLength = 0u;
            if (!zhgfltnd.zmnspkig(this.hashHandle, this.keySpec, System.IntPtr.Zero, 0u, System.IntPtr.Zero, ref signatureLength))
            {
                throw new Win32Exception(zhgfltnd.zmnspkhm());
            }

            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)signatureLength + 1);
            if (!zhgfltnd.zmnspkig(this.hashHandle, this.keySpec, System.IntPtr.Zero, 0u, buffer, ref signatureLength))
            {
                int error = zhgfltnd.zmnspkhm();
                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                buffer = System.IntPtr.Zero;
                throw new Win32Exception(error);
            }

            byte[] signature = new byte[(int)signatureLength];
            System.Runtime.InteropServices.Marshal.Copy(buffer, signature, 0, (int)signatureLength);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            buffer = System.IntPtr.Zero;
            // The signature bytes are reversed before Base64 encoding, so the first byte from the
            // native call ends up last.
            byte[] reversed = new byte[(int)signatureLength];
            for (int i = 0; i < (int)signatureLength; i++)
            {
                reversed[i] = signature[(int)signatureLength - 1 - i];
            }

            return System.Convert.ToBase64String(reversed);
        }

        /// <summary>
        /// Chosen from the canonicalization text: only "simple", ignoring case, selects Simple.
        /// </summary>
        private enum CanonicalizationMode
        {
            Simple = 0,
            Relaxed = 1,
        }
    }
}
