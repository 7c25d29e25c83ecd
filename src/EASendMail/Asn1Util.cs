/*
 * Builds canonical forms of mail header and body text, and hashes and signs bytes with a
 * certificate's private key. ComputeBodyHash canonicalizes a body in simple or relaxed mode, drops
 * trailing empty lines and returns a Base64 SHA-1 or SHA-256 digest. CanonicalizeHeaders picks the
 * headers named by the caller and canonicalizes each one, using UnfoldHeader and
 * CompressWhitespace in relaxed mode. It orders repeated names through AddSignedHeader and then
 * normalizes line breaks. The instance methods share three native handles: CreateHash runs first,
 * PushData feeds bytes, PopHash signs, and DestroyHash releases the handles.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace EASendMail
{
    internal sealed class Asn1Util
    {
        /// <summary>
        /// Both ComputeBodyHash and CanonicalizeHeaders default to Relaxed and switch to Simple
        /// only on a case-insensitive match of the canonicalization name.
        /// </summary>
        private enum Canonicalization : int
        {
            Simple = 0,
            Relaxed = 1,
        }

        /// <summary>
        /// Passed to CryptAcquireCertificatePrivateKey as its certificate argument; no method here
        /// releases it, so it stays owned by the caller.
        /// </summary>
        private IntPtr m_hProv = IntPtr.Zero;
        /// <summary>
        /// Holds a provider context: it is released with CryptReleaseContext and serves as the
        /// provider for CryptCreateHash.
        /// </summary>
        private IntPtr m_hKey = IntPtr.Zero;
        private IntPtr m_hHash = IntPtr.Zero;
        /// <summary>
        /// Passed by reference to CryptAcquireCertificatePrivateKey, so the value written there
        /// replaces the initial one; the stored value then picks the key for CryptGetUserKey and
        /// CryptSignHash.
        /// </summary>
        private UInt32 m_dwPublicKeyType = 2;

        /// <summary>
        /// Passed to CryptCreateHash as the algorithm; ComputeBodyHash also uses them to choose
        /// SHA-1 (szOID_RSA_SHA1RSA or 0) or SHA-256 (any other value).
        /// </summary>
        public static readonly UInt32 szOID_RSA_SHA1RSA = 0x00008004;
        public static readonly UInt32 szOID_RSA_SHA256RSA = 0x0000800c;

        #region header and body canonicalization
        /// <summary>
        /// Joins a folded header into one line: each piece up to a separator match is right-trimmed
        /// and appended, and the CR and LF bytes after it are skipped. A continuation that starts
        /// with a space or tab adds one table string in place of its leading whitespace. Trailing
        /// copies of the separator are trimmed and then a single copy is appended.
        /// </summary>
        public static Asn1Buffer UnfoldHeader(byte[] data)
        {
            Asn1Buffer output = new Asn1Buffer(data.Length + 1);
            ByteCursor lineStart = (ByteCursor)data;
            ByteCursor lineEnd = null;

            // The increment restarts the search at the first byte after the skipped break and
            // whitespace.
            for (; (lineEnd = lineStart.Find(StringTable.Get(37318))) != null; lineStart = lineEnd.Clone())
            {
                Asn1Buffer line = new Asn1Buffer();
                line.AppendRange(lineStart, lineEnd - lineStart);
                line.TrimEnd(StringTable.Get(38401));
                output.AppendBuffer(line);

                // Consumes every CR (13) and LF (10), so CRLF, a bare LF and blank lines all count
                // as one break.
                for (; lineEnd.Value == 13 || lineEnd.Value == 10; lineEnd++)
                {
                }

                // A header ending in a break sets lineStart to null, so the tail is not appended
                // again after the loop.
                if (lineEnd.IsEnd)
                {
                    lineStart = null;
                    break;
                }

                // Only a leading space or tab (32 or 9) produces the inserted string; a line
                // without one is appended directly to the previous piece with nothing between.
                if (lineEnd.Value == 32 || lineEnd.Value == 9)
                {
                    lineEnd++;
                    output.AppendString(StringTable.Get(38445));
                }

                if (lineEnd.IsEnd)
                {
                    lineStart = null;
                    break;
                }

                // The rest of the continuation's whitespace is dropped, so 'a\r\n \t b' yields
                // 'a', the inserted string, then 'b'.
                while (lineEnd.Value == 32 || lineEnd.Value == 9)
                {
                    lineEnd++;
                }

                if (lineEnd.IsEnd)
                {
                    lineStart = null;
                    break;
                }
            }

            // Non-null only when the last search found nothing, i.e. text after the final break
            // remains.
            if (lineStart != null)
            {
                output.AppendFrom(lineStart);
            }

            output.TrimEnd(StringTable.Get(37318));
            output.AppendString(StringTable.Get(37318));
            return output;
        }

        /// <summary>
        /// Copies text from one search match to the next and skips the spaces and tabs starting at
        /// each match. A run followed by CR, LF or the end of data is dropped; any other run is
        /// replaced by one table string. Empty input returns an empty buffer.
        /// </summary>
        private static Asn1Buffer CompressWhitespace(byte[] data)
        {
            Asn1Buffer output = new Asn1Buffer();
            ByteCursor start = (ByteCursor)data;
            if (start.Remaining == 0)
            {
                return output;
            }

            ByteCursor found = null;
            ByteCursor pos = start.Clone();
            // A continue also runs the increment, so pos moves to the CR or LF and copying resumes
            // there without the replacement string.
            for (; (found = pos.Find(StringTable.Get(39868))) != null; pos = found)
            {
                output.AppendRange(pos, found - pos);
                // Cleared so the tail append is skipped when the loop breaks at end of data; every
                // other path reassigns pos in the increment.
                pos = null;

                for (; found.Value == 32 || found.Value == 9; found++)
                {
                }

                if (found.IsEnd)
                {
                    break;
                }

                if (found.Value == 13 || found.Value == 10)
                {
                    continue;
                }

                output.AppendString(StringTable.Get(37403));
            }

            // Holds the text after the last match, or the whole input when nothing matched.
            if (pos != null)
            {
                output.AppendFrom(pos);
            }

            return output;
        }

        /// <summary>
        /// Rewrites every line break as one table separator. CRLF, a lone CR and a lone LF each
        /// count as one break, while LF followed by CR counts as two. For example, 'a\rb\nc\r\n'
        /// yields a, b and c, each followed by one separator.
        /// </summary>
        private static Asn1Buffer NormalizeLineBreaks(byte[] data)
        {
            Asn1Buffer output = new Asn1Buffer(data.Length + 1024);
            ByteCursor begin = (ByteCursor)data;
            ByteCursor lineStart = begin.Clone();
            ByteCursor pos = lineStart.Clone();
            ByteCursor end = begin + data.Length;

            while (pos < end)
            {
                if (pos.Value != 13 && pos.Value != 10)
                {
                    pos++;
                }
                else
                {
                    output.AppendRange(lineStart, pos - lineStart);
                    output.AppendString(StringTable.Get(39796));
                    lineStart = null;

                    if (pos.Value == 13)
                    {
                        pos++;
                        if (pos.Value == 10)
                        {
                            pos++;
                        }
                    }
                    else
                    {
                        pos++;
                    }

                    // A break at the very end leaves lineStart null, so no empty tail is appended.
                    if (pos >= end)
                    {
                        break;
                    }

                    lineStart = pos.Clone();
                }
            }

            if (lineStart != null)
            {
                output.AppendFrom(lineStart);
            }

            return output;
        }

        /// <summary>
        /// Keeps signed headers in order of occurrence while pairing repeated names bottom-up: when
        /// a header with the same name prefix is already listed, the new header takes the first such
        /// slot and each displaced header moves to the next matching slot or to the end.
        /// </summary>
        private static void AddSignedHeader(ref ArrayList headers, string name, byte[] header)
        {
            int count = headers.Count;
            string prefix = name;
            prefix += StringTable.Get(39610);
            byte[] pending = header;

            // count is taken before the loop, so the appended entry is never revisited. Example:
            // adding A1, X, A2 and then A3 gives [A3, X, A2, A1]; since headers arrive top-down,
            // each name's copies end up last-first.
            for (int i = 0; i < count; i++)
            {
                ByteCursor existing = (ByteCursor)(headers[i] as byte[]);
                if (ByteCursor.Compare(existing, prefix, prefix.Length) == 0)
                {
                    headers[i] = pending;
                    pending = existing.Bytes;
                }
            }

            headers.Add(pending);
        }

        /// <summary>
        /// Canonicalizes the body and returns the Base64 digest of its first bodyLength bytes.
        /// length caps how many canonical bytes are hashed, with -1 meaning all of them. An empty
        /// or trimmed-away body, or length 0, returns a fixed table string for the chosen algorithm
        /// and sets bodyLength to 0.
        /// </summary>
        public static string ComputeBodyHash(byte[] body, int length, string canonicalization, uint algid, ref int bodyLength)
        {
            Canonicalization mode = Canonicalization.Relaxed;
            if (string.Compare(canonicalization, StringTable.Get(39433), true) == 0)
            {
                mode = Canonicalization.Simple;
            }

            string hashValue = "";
            ByteCursor cursor = (ByteCursor)body;
            cursor = cursor.Trim();

            // Checked before canonicalization, so length 0 never reaches a hash.
            if (cursor == null || length == 0)
            {
                if (algid == szOID_RSA_SHA1RSA || algid == 0)
                {
                    hashValue = StringTable.Get(36089);
                }
                else
                {
                    hashValue = StringTable.Get(35996);
                }
                bodyLength = 0;
                return hashValue;
            }

            Asn1Buffer output = new Asn1Buffer(cursor.Remaining + 20);
            int count = cursor.Remaining;

            // Relaxed mode turns each run of spaces and tabs into one space and drops runs before
            // CR, LF or the end: 'a \t b  \r\n' becomes 'a b\r\n'.
            if (mode == Canonicalization.Relaxed)
            {
                bool whitespace = false;
                ByteCursor pos = cursor.Clone();
                ByteCursor end = cursor.Clone() + count;

                while (pos < end)
                {
                    if (pos.Value != 9 && pos.Value != 32)
                    {
                        if (whitespace)
                        {
                            whitespace = false;
                            if (pos.Value != 13 && pos.Value != 10)
                            {
                                output.AppendByte(32);
                            }
                        }
                        output.AppendByte(pos.Value);
                    }
                    else
                    {
                        whitespace = true;
                    }
                    pos++;
                }

                // The canonical bytes are copied out before output is cleared and reused below;
                // the array has one spare byte, so count, not the array length, bounds the second
                // pass.
                body = new byte[output.Length + 1];
                Buffer.BlockCopy(output.Data, 0, body, 0, output.Length);
                count = output.Length;
            }
            else
            {
                body = cursor.ToArray();
            }

            // This pass strips trailing empty lines. Each CR, LF or CRLF adds one separator to
            // pendingLines, which is flushed only when a line with content follows.
            ByteCursor position = (ByteCursor)body;
            ByteCursor limit = position.Clone() + count;
            ByteCursor lineStart = position.Clone();
            output.Clear();
            Asn1Buffer pendingLines = new Asn1Buffer();

            while (position < limit)
            {
                if (position.Value == 13 || position.Value == 10)
                {
                    if (lineStart != null && position - lineStart > 0)
                    {
                        output.AppendRange(lineStart, position - lineStart);
                    }
                    pendingLines.AppendString(StringTable.Get(36688));
                    lineStart = null;

                    if (position.Value == 13)
                    {
                        position++;
                        if (position >= limit)
                        {
                            break;
                        }
                        if (position.Value == 10)
                        {
                            position++;
                        }
                        if (position >= limit)
                        {
                            break;
                        }
                    }
                    else
                    {
                        position++;
                        if (position >= limit)
                        {
                            break;
                        }
                    }

                    // Consecutive breaks leave lineStart null and keep collecting, so 'a\r\n\r\nb'
                    // flushes two separators before b.
                    if (position.Value != 13 && position.Value != 10)
                    {
                        output.AppendBuffer(pendingLines);
                        pendingLines.Clear();
                        lineStart = position.Clone();
                    }
                }
                else
                {
                    position++;
                }
            }

            // A last line without a break is appended as it is; the last flush emptied
            // pendingLines, so no separator follows it.
            if (lineStart != null)
            {
                output.AppendRange(lineStart, position - lineStart);
            }

            // Only break bytes remained, which counts as an empty body.
            if (output.Length == 0)
            {
                if (algid == szOID_RSA_SHA1RSA || algid == 0)
                {
                    hashValue = StringTable.Get(36089);
                }
                else
                {
                    hashValue = StringTable.Get(35996);
                }
                bodyLength = 0;
                return hashValue;
            }

            // Any number of trailing breaks collapse to one separator: 'a\r\n\r\n\r\n' ends as 'a'
            // plus one separator.
            if (pendingLines.Length > 0)
            {
                output.AppendString(StringTable.Get(36688));
            }

            byte[] canonicalBody = output.ToArray();
            // Larger lengths are clamped, and the cut must not split a CRLF: for 'ab\r\ncd' with
            // length 3 the cut falls after CR, so bodyLength becomes 4.
            if (length != -1)
            {
                bodyLength = length > canonicalBody.Length ? canonicalBody.Length : length;
                if (canonicalBody[bodyLength - 1] == 13 && bodyLength < canonicalBody.Length && canonicalBody[bodyLength] == 10)
                {
                    bodyLength = bodyLength + 1;
                }
            }
            else
            {
                bodyLength = canonicalBody.Length;
            }

            if (algid == szOID_RSA_SHA1RSA || algid == 0)
            {
                SHA1Managed sha1 = new SHA1Managed();
                hashValue = Convert.ToBase64String(sha1.ComputeHash(canonicalBody, 0, bodyLength));
                sha1.Clear();
            }
            else
            {
                SHA256Managed sha256 = new SHA256Managed();
                hashValue = Convert.ToBase64String(sha256.ComputeHash(canonicalBody, 0, bodyLength));
                sha256.Clear();
            }

            return hashValue;
        }

        /// <summary>
        /// Reads headers one at a time through MimeHeaderReader.ReadHeader and keeps those whose
        /// names appear in signedHeaders, compared case-insensitively. Each match extends
        /// headerList with its signedHeaders spelling and a table string, so entries follow message
        /// order and are added to what the caller passed. Simple mode keeps the raw bytes; relaxed
        /// mode lowercases the name and unfolds and compresses the value.
        /// </summary>
        public static Asn1Buffer CanonicalizeHeaders(ByteCursor header, string canonicalization, string[] signedHeaders, ref string headerList)
        {
            Asn1Buffer output = new Asn1Buffer(2048);
            Canonicalization mode = Canonicalization.Relaxed;
            if (string.Compare(canonicalization, StringTable.Get(46507), true) == 0)
            {
                mode = Canonicalization.Simple;
            }

            ArrayList headers = new ArrayList();
            string name = "";
            string value = "";
            int headerLength = 0;

            while (MimeHeaderReader.ReadHeader(header.Clone(), ref name, ref value, 0, ref headerLength))
            {
                // A name listed twice in signedHeaders adds the header and its headerList entry
                // twice.
                for (int i = 0; i < signedHeaders.Length; i++)
                {
                    string lowerName = signedHeaders[i].ToLower();
                    if (string.Compare(signedHeaders[i], name, true) != 0)
                    {
                        continue;
                    }

                    headerList = headerList + signedHeaders[i];
                    headerList = headerList + StringTable.Get(46520);

                    byte[] rawHeader = new byte[headerLength];
                    // Copies the raw bytes of this header as ReadHeader measured them, starting at
                    // the cursor's current offset.
                    Buffer.BlockCopy(header.Array, header.Offset, rawHeader, 0, headerLength);

                    if (mode == Canonicalization.Simple)
                    {
                        AddSignedHeader(ref headers, lowerName, rawHeader);
                    }
                    else
                    {
                        Asn1Buffer unfolded = UnfoldHeader(rawHeader);
                        Asn1Buffer canonical = new Asn1Buffer();
                        canonical.AppendString(lowerName);
                        canonical.AppendString(StringTable.Get(46520));

                        // Skips the lowercase name by its length, then every leading colon (58),
                        // space or tab, so only the value is compressed.
                        ByteCursor valueStart = (ByteCursor)unfolded.ToArray();
                        valueStart += lowerName.Length;
                        for (; valueStart.Value == 58 || valueStart.Value == 32 || valueStart.Value == 9; valueStart++)
                        {
                        }

                        unfolded = CompressWhitespace(valueStart.ToArray());
                        canonical.AppendBuffer(unfolded);
                        AddSignedHeader(ref headers, lowerName, canonical.ToArray());
                    }
                }

                // Stops early when the next two bytes match the same table string that is appended
                // at the end of the result.
                header += headerLength;
                if (ByteCursor.Compare(header, StringTable.Get(46411), 2) == 0)
                {
                    break;
                }
            }

            int count = headers.Count;
            output.Clear();
            for (int i = 0; i < count; i++)
            {
                byte[] item = headers[i] as byte[];
                output.AppendBytes(item);
            }
            headers.Clear();

            // Runs after joining, so raw headers in simple mode get their line breaks rewritten
            // too.
            output = NormalizeLineBreaks(output.ToArray());
            output.TrimEnd(StringTable.Get(46408));
            output.AppendString(StringTable.Get(46411));
            return output;
        }
        #endregion

        /// <summary>
        /// No native call happens here; the handle is first used by CreateHash.
        /// </summary>
        internal Asn1Util(IntPtr hProv)
        {
            m_hProv = hProv;
        }

        /// <summary>
        /// Destroys the hash before releasing the context it was created on, and zeroes both
        /// handles, so a second call does nothing.
        /// </summary>
        public void DestroyHash()
        {
            if (m_hHash != IntPtr.Zero)
            {
                CryptDotNet.CryptDestroyHash(m_hHash);
                m_hHash = IntPtr.Zero;
            }

            if (m_hKey != IntPtr.Zero)
            {
                CryptDotNet.CryptReleaseContext(m_hKey, 0);
                m_hKey = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Releases any earlier context and acquires the certificate's private-key context into
        /// m_hKey. For szOID_RSA_SHA256RSA it exports the private key and imports it into a
        /// separately acquired provider, which then replaces m_hKey. Any previous hash is destroyed
        /// and a new one is created on m_hKey. Call this before PushData and PopHash.
        /// </summary>
        public void CreateHash(UInt32 algid)
        {
            if (m_hKey != IntPtr.Zero)
            {
                CryptDotNet.CryptReleaseContext(m_hKey, 0);
                m_hKey = IntPtr.Zero;
            }

            if (!CryptDotNet.CryptAcquireCertificatePrivateKey(m_hProv, 0, IntPtr.Zero, ref m_hKey, ref m_dwPublicKeyType, IntPtr.Zero))
            {
                throw new System.ComponentModel.Win32Exception(CryptDotNet.GetLastError());
            }

            if (algid == szOID_RSA_SHA256RSA)
            {
                UIntPtr hUserKey = UIntPtr.Zero;
                if (!CryptDotNet.CryptGetUserKey(m_hKey, m_dwPublicKeyType, ref hUserKey))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                byte[] keyBlob = null;
                UInt32 keyBlobLength = 0;
                // The first export passes a null blob only to learn the size; the second fills a
                // buffer of that size.
                if (!CryptDotNet.CryptExportKey(hUserKey, UIntPtr.Zero, CryptDotNet.PRIVATEKEYBLOB, 0, keyBlob, ref keyBlobLength))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                keyBlob = new byte[(int)keyBlobLength];
                if (!CryptDotNet.CryptExportKey(hUserKey, UIntPtr.Zero, CryptDotNet.PRIVATEKEYBLOB, 0, keyBlob, ref keyBlobLength))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                string providerName = StringTable.Get(46454);
                UInt32 providerType = 24;
                UInt32 newKeySet = 8;
                UInt32 verifyContext = 0xF0000000;
                IntPtr hNewProv = IntPtr.Zero;

                if (!CryptDotNet.CryptAcquireContext(ref hNewProv, null, providerName, providerType, verifyContext))
                {
                    // Retries with the new-keyset flag added when the first attempt to open the
                    // provider fails.
                    if (!CryptDotNet.CryptAcquireContext(ref hNewProv, null, providerName, providerType, verifyContext | newKeySet))
                    {
                        throw new System.ComponentModel.Win32Exception();
                    }
                }

                UIntPtr hImportedKey = UIntPtr.Zero;
                if (!CryptDotNet.CryptImportKey(hNewProv, keyBlob, keyBlobLength, UIntPtr.Zero, 0, ref hImportedKey))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                // After the import succeeds, the key handles are destroyed and the original
                // context is released; hNewProv takes its place, so DestroyHash later releases it.
                CryptDotNet.CryptDestroyKey(hImportedKey);
                CryptDotNet.CryptDestroyKey(hUserKey);

                if (m_hKey != IntPtr.Zero)
                {
                    CryptDotNet.CryptReleaseContext(m_hKey, 0);
                    m_hKey = IntPtr.Zero;
                }

                m_hKey = hNewProv;
            }

            if (m_hHash != IntPtr.Zero)
            {
                CryptDotNet.CryptDestroyHash(m_hHash);
                m_hHash = IntPtr.Zero;
            }

            if (!CryptDotNet.CryptCreateHash(m_hKey, algid, IntPtr.Zero, 0, ref m_hHash))
            {
                throw new System.ComponentModel.Win32Exception(CryptDotNet.GetLastError());
            }
        }

        /// <summary>
        /// Adds buffer[offset, offset+lengthData) to the current hash by copying it into unmanaged
        /// memory. A zero length returns without any native call.
        /// </summary>
        public void PushData(byte[] buffer, int offset, int lengthData)
        {
            if (lengthData == 0)
            {
                return;
            }

            IntPtr pdata = Marshal.AllocHGlobal(lengthData + 1);
            Marshal.Copy(buffer, offset, pdata, lengthData);

            bool ret = CryptDotNet.CryptHashData(m_hHash, pdata, (uint)lengthData, 0);
            // Read right after the hash call and before FreeHGlobal, so the free cannot replace
            // the error code.
            int errCode = CryptDotNet.GetLastError();

            Marshal.FreeHGlobal(pdata);
            pdata = IntPtr.Zero;

            if (!ret)
            {
                throw new System.ComponentModel.Win32Exception(errCode);
            }
        }

        /// <summary>
        /// Signs the current hash with the key chosen by m_dwPublicKeyType and returns the result
        /// in Base64. The first CryptSignHash call, with a null buffer, only reports the size; the
        /// second fills the buffer. The hash handle stays open until DestroyHash.
        /// </summary>
        public string PopHash()
        {
            UInt32 hashSize = 0;
            if (!CryptDotNet.CryptSignHash(m_hHash, m_dwPublicKeyType, IntPtr.Zero, 0, IntPtr.Zero, ref hashSize))
            {
                throw new System.ComponentModel.Win32Exception(CryptDotNet.GetLastError());
            }

            IntPtr szHash = Marshal.AllocHGlobal((int)hashSize + 1);

            if (!CryptDotNet.CryptSignHash(m_hHash, m_dwPublicKeyType, IntPtr.Zero, 0, szHash, ref hashSize))
            {
                int errCode = CryptDotNet.GetLastError();
                Marshal.FreeHGlobal(szHash);
                szHash = IntPtr.Zero;

                throw new System.ComponentModel.Win32Exception(errCode);
            }

            Byte[] fsHash = new Byte[hashSize];
            Marshal.Copy(szHash, fsHash, 0, (int)hashSize);
            Marshal.FreeHGlobal(szHash);
            szHash = IntPtr.Zero;

            // The bytes are reversed before encoding: 01 02 03 becomes 03 02 01.
            Byte[] Hash = new Byte[hashSize];
            for (UInt32 i = 0; i < hashSize; i++)
            {
                Hash[i] = fsHash[hashSize - 1 - i];
            }

            return Convert.ToBase64String(Hash);
        }
    }
}
