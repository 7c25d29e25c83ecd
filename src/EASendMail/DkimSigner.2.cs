/*
 * Implements DKIM-style canonicalization and signing. ComputeBodyHash canonicalizes a message body
 * in "simple" or "relaxed" mode, optionally limits its length, and returns a base64 SHA-1 or
 * SHA-256 digest. CanonicalizeHeaders collects the headers named by the caller, canonicalizes each
 * one with UnfoldHeader, CompressWhitespace and AddHeader, and joins them through
 * NormalizeLineBreaks. A DkimSigner instance holds native provider and hash handles taken from a
 * certificate, so callers must call CreateHash first, then HashData any number of times, then
 * SignHash, and finally Release to free the handles.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace EASendMail
{
    internal sealed class DkimSigner
    {
        /// <summary>
        /// Joins a folded header into one line. Each CRLF-terminated segment is appended, then
        /// every following CR or LF is skipped, and a leading space or tab on the next line is
        /// replaced by one space. For example, "Subject: a\r\n\tb\r\n" becomes "Subject: a b"
        /// followed by a single CRLF. Reaching the end of the data at any of the three checks
        /// clears lineStart, so nothing is appended after the loop.
        /// </summary>
        public static zqrduveo UnfoldHeader(byte[] data)
        {
            // Capacity is the input length plus one because unfolding never lengthens the header
            // beyond its trailing CRLF.
            zqrduveo result = new zqrduveo(data.Length + 1);
            zqrduven lineStart = (zqrduven)data;
            zqrduven lineEnd = null;

            while ((lineEnd = lineStart.znvjexwq("\r\n")) != null)
            {
                var segment = new zqrduveo();

                segment.zfipwfsc(lineStart, lineEnd - lineStart);
                segment.zfipwfru("\r\n\t ");
                result.zfipwfsf(segment);

                while (lineEnd.zbadqrdh == '\r' || lineEnd.zbadqrdh == '\n')
                    lineEnd++;

                if (lineEnd.zbadqrde)
                {
                    lineStart = null;
                    break;
                }

                if (lineEnd.zbadqrdh == ' ' || lineEnd.zbadqrdh == '\t')
                {
                    lineEnd++;

                    result.zfipwfrv(" ");
                }

                if (lineEnd.zbadqrde)
                {
                    lineStart = null;
                    break;
                }

                // Skips the rest of the whitespace run, so a continuation line indented with
                // several tabs still contributes exactly one space.
                while (lineEnd.zbadqrdh == ' ' || lineEnd.zbadqrdh == '\t')
                    lineEnd++;

                if (lineEnd.zbadqrde)
                {
                    lineStart = null;
                    break;
                }

                lineStart = lineEnd.znvjexwk();
            }

            if (lineStart != null)
                result.zfipwfsb(lineStart);

            result.zfipwfru("\r\n");
            result.zfipwfrv("\r\n");
            return result;
        }

        /// <summary>
        /// Collapses each run of spaces and tabs into one space, and drops the run when it is
        /// followed by CR, LF or the end of the data. For example, "a  \t b \r\n" becomes "a
        /// b\r\n". An input of length zero returns an empty result at once.
        /// </summary>
        private static zqrduveo CompressWhitespace(byte[] data)
        {
            zqrduveo result = new zqrduveo();
            zqrduven source = (zqrduven)data;

            if (source.zbadqrdj == 0)
                return result;

            zqrduven current = source.znvjexwk();
            zqrduven whitespace = null;
            while ((whitespace = current.znvjexwq(" \t")) != null)
            {
                result.zfipwfsc(current, whitespace - current);

                // Clearing current means a whitespace run that reaches the end of the data leaves
                // nothing to append after the loop.
                current = null;

                while (whitespace.zbadqrdh == ' ' || whitespace.zbadqrdh == '\t')
                {
                    whitespace += 1;
                }

                if (whitespace.zbadqrde)
                    break;

                if (whitespace.zbadqrdh != '\r' && whitespace.zbadqrdh != '\n')
                    result.zfipwfrv(" ");

                current = whitespace;
            }

            if (current != null)
                result.zfipwfsb(current);
            return result;
        }

        /// <summary>
        /// Rewrites every lone CR, lone LF and CRLF as a single CRLF while leaving other bytes
        /// unchanged. For example, "a\rb\nc\r\n" becomes "a\r\nb\r\nc\r\n". The extra 1024 bytes of
        /// capacity leave room for the added LF bytes.
        /// </summary>
        private static zqrduveo NormalizeLineBreaks(byte[] data)
        {
            zqrduveo result = new zqrduveo(data.Length + 1024);
            zqrduven source = (zqrduven)data;
            zqrduven lineStart = source.znvjexwk();
            zqrduven current = lineStart.znvjexwk();
            zqrduven end = source + data.Length;

            while (current < end)
            {
                if (current.zbadqrdh != '\r' && current.zbadqrdh != '\n')
                {
                    current++;
                    continue;
                }

                result.zfipwfsc(lineStart, current - lineStart);
                result.zfipwfrv("\r\n");
                // lineStart stays null when the data ends right after a break, so no empty tail is
                // appended after the loop.
                lineStart = null;

                if (current.zbadqrdh == '\r')
                {
                    current++;
                    if (current.zbadqrdh == '\n')
                        current++;
                }
                else
                {
                    current++;
                }

                if (current >= end)
                    break;

                lineStart = current.znvjexwk();
            }

            if (lineStart != null)
                result.zfipwfsb(lineStart);

            return result;
        }

        /// <summary>
        /// Replaces every earlier copy of the header with the copy displaced before it (the first
        /// with the new value) and appends the last previous copy at the end, so the list grows by
        /// one entry per match and the most recent repeat moves to the end.
        /// </summary>
        private static void AddHeader(ref ArrayList headers, string name, byte[] value)
        {
            // Only the first count entries are scanned, so the entry added at the end is never
            // compared in the same call. Example: with [from:A, to:B] and a new from:C, index 0
            // matches, which gives [from:C, to:B, from:A].
            int count = headers.Count;
            byte[] last = value;
            string prefix = name + ":";
            int index = 0;
            while (index < count)
            {
                zqrduven header = (zqrduven)(headers[index] as byte[]);
                if (zqrduven.znvjexxc(header, prefix, prefix.Length) == 0)
                {
                    headers[index] = last;
                    last = header.ztfvirkf;
                }
                index++;
            }

            headers.Add(last);
        }

        /// <summary>
        /// Returns the digest, and sets hashedLength to the number of canonical bytes actually
        /// hashed.
        /// </summary>
        public static string ComputeBodyHash(byte[] data, int length, string canonicalization, uint algorithmId, ref int hashedLength)
        {
            // length == -1 hashes the whole canonicalized body, a positive value limits the hashed bytes

            string hash = "";
            CanonicalizationMode mode = CanonicalizationMode.Relaxed;

            // The comparison ignores case. Any other value, including null, keeps relaxed mode.
            if (string.Compare(canonicalization, "simple", true) == 0)
                mode = CanonicalizationMode.Simple;

            zqrduven body = (zqrduven)data;

            body = body.znvjexwu();
            // A null body or a zero length skips canonicalization entirely and returns a fixed
            // base64 string that depends only on the algorithm id, with hashedLength set to 0.
            if (body == null || length == 0)
            {
                if (algorithmId == Sha1AlgorithmId || algorithmId == 0)
                    hash = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
                else
                    hash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";

                hashedLength = 0;
                return hash;
            }

            zqrduveo canonical = new zqrduveo(body.zbadqrdj + 20);

            bool inWhitespace = false;
            zqrduven current = body.znvjexwk();
            int count = body.zbadqrdj;
            zqrduven end = body.znvjexwk() + count;

            // Relaxed first pass: a run of spaces and tabs becomes one space, and the run is
            // dropped when a CR or LF follows it. For example, "a \t b  \r\n" becomes "a b\r\n". A
            // run at the very end of the body is also dropped, because nothing follows to emit it.
            if (mode == CanonicalizationMode.Relaxed)
            {
                while (current < end)
                {
                    if (current.zbadqrdh == ' ' || current.zbadqrdh == '\t')
                    {
                        inWhitespace = true;
                        current++;
                        continue;
                    }

                    if (inWhitespace)
                    {
                        inWhitespace = false;
                        if (current.zbadqrdh != '\r' && current.zbadqrdh != '\n')
                            canonical.zfipwfsd((byte)' ');
                    }

                    canonical.zfipwfsd(current.zbadqrdh);
                    current++;
                }

                // count now tracks the shorter canonical length, so the second pass reads only the
                // bytes that were copied.
                data = new byte[canonical.zeldjqgm + 1];
                count = canonical.zeldjqgm;
                Buffer.BlockCopy(canonical.zanuwagq, 0, data, 0, canonical.zeldjqgm);
            }
            else
            {
                data = body.znvjexwg();
            }

            current = (zqrduven)data;
            end = current.znvjexwk() + count;
            zqrduven lineStart = current.znvjexwk();
            canonical.zfipwfrw();
            // Line breaks are held in pendingLineBreaks and written only when a non-break byte
            // follows them. Empty lines in the middle of the body survive, but trailing empty
            // lines are dropped. For example, "a\r\n\r\nb\r\n\r\n" becomes "a\r\n\r\nb" at this
            // stage.
            zqrduveo pendingLineBreaks = new zqrduveo();

            while (current < end)
            {
                if (current.zbadqrdh == '\r' || current.zbadqrdh == '\n')
                {

                    if (lineStart != null && (current - lineStart) > 0)
                        canonical.zfipwfsc(lineStart, current - lineStart);

                    // Each CR, LF or CRLF counts as exactly one break. A "\r\r" sequence therefore
                    // yields two CRLFs.
                    pendingLineBreaks.zfipwfrv("\r\n");

                    lineStart = null;

                    if (current.zbadqrdh == '\r')
                    {
                        current++;
                        if (current >= end)
                            break;

                        if (current.zbadqrdh == '\n')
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

                    if (current.zbadqrdh != '\r' && current.zbadqrdh != '\n')
                    {
                        canonical.zfipwfsf(pendingLineBreaks);
                        pendingLineBreaks.zfipwfrw();
                        lineStart = current.znvjexwk();
                    }
                }
                else
                {
                    current++;
                    continue;
                }

            }

            if (lineStart != null)
                canonical.zfipwfsc(lineStart, current - lineStart);


            // A body made only of whitespace or line breaks canonicalizes to nothing and gets the
            // same fixed result as an empty body.
            if (canonical.zeldjqgm == 0)
            {
                if (algorithmId == Sha1AlgorithmId || algorithmId == 0)
                    hash = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
                else
                    hash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";

                hashedLength = 0;
                return hash;
            }

            // When breaks are still pending at the end, exactly one CRLF is kept, so
            // "a\r\n\r\n\r\n" hashes as "a\r\n".
            if (pendingLineBreaks.zeldjqgm > 0)
                canonical.zfipwfrv("\r\n");

            byte[] canonicalBytes = canonical.zfipwfrx();

            if (length != -1)
            {
                // The limit is clamped to the canonical size. If the cut lands between a CR and
                // its LF, it is extended by one byte so the pair stays whole. For example, length
                // 4 on "abc\r\nd" first gives 4, whose last byte is CR, and then 5.
                hashedLength = ((length > canonicalBytes.Length) ? canonicalBytes.Length : length);
                if (canonicalBytes[hashedLength - 1] == (Byte)'\r')
                {
                    if (hashedLength < canonicalBytes.Length && canonicalBytes[hashedLength] == (Byte)'\n')
                        hashedLength += 1;
                }
            }
            else
            {
                hashedLength = canonicalBytes.Length;
            }
#pragma warning disable SYSLIB0021
            // An algorithm id of 0 is treated as SHA-1. Every id other than Sha1AlgorithmId and 0
            // uses SHA-256.
            if (algorithmId == Sha1AlgorithmId || algorithmId == 0)
            {
                SHA1Managed sha1 = new SHA1Managed();
                hash = Convert.ToBase64String(sha1.ComputeHash(canonicalBytes, 0, hashedLength));
                sha1.Clear();
            }
            else
            {
                SHA256Managed sha256 = new SHA256Managed();
                hash = Convert.ToBase64String(sha256.ComputeHash(canonicalBytes, 0, hashedLength));
                sha256.Clear();
            }
#pragma warning restore SYSLIB0021
            return hash;
        }

        /// <summary>
        /// Parses headers one at a time with zqrduvfx.zkywbxyd until it fails or the data starts
        /// with a CRLF. Each header whose name matches an entry of names, ignoring case, is
        /// canonicalized and added through AddHeader. The matched name followed by ':' is appended
        /// to signedNames once per match, so repeated headers and duplicate entries in names both
        /// repeat in signedNames.
        /// </summary>
        public static zqrduveo CanonicalizeHeaders(zqrduven data, string canonicalization, string[] names, ref string signedNames)
        {
            zqrduveo result = new zqrduveo(2048);
            CanonicalizationMode mode = CanonicalizationMode.Relaxed;
            if (string.Compare(canonicalization, "simple", true) == 0)
                mode = CanonicalizationMode.Simple;

            System.Collections.ArrayList headers = new System.Collections.ArrayList();

            string headerName = "";
            string headerValue = "";

            int headerLength = 0;
            // This is a do-while loop, so one parse is attempted even when data already begins
            // with the blank line that ends the headers.
            do
            {
                if (zqrduvfx.zkywbxyd(data.znvjexwk(), ref headerName, ref headerValue, 0, ref headerLength) == false)
                    break;

                int nameCount = names.Length;
                for (int nameIndex = 0; nameIndex < nameCount; nameIndex++)
                {
                    string lowerName = names[nameIndex].ToLower();
                    if (string.Compare(names[nameIndex], headerName, true) == 0)
                    {
                        signedNames += names[nameIndex];

                        signedNames += ':';

                        byte[] header = new byte[headerLength];
                        Buffer.BlockCopy(data.zbadqrdd, data.zbadqrdg, header, 0, headerLength);
                        if (mode != CanonicalizationMode.Simple)
                        {
                            zqrduveo unfolded = UnfoldHeader(header);

                            zqrduveo canonicalHeader = new zqrduveo();
                            zqrduven valueStart = (zqrduven)unfolded.zfipwfrx();
                            // Skipping lowerName.Length bytes lands right after the header name,
                            // because the case-insensitive match guarantees that the name has the
                            // same length. Any colons, spaces and tabs after it are then skipped.
                            valueStart += lowerName.Length;
                            while (valueStart.zbadqrdh == ':' || valueStart.zbadqrdh == ' ' || valueStart.zbadqrdh == '\t')
                                valueStart++;

                            unfolded = CompressWhitespace(valueStart.znvjexwg());

                            // The relaxed form is the lowercase name, a colon with no space, and
                            // the whitespace-compressed value.
                            canonicalHeader.zfipwfrv(lowerName);
                            canonicalHeader.zfipwfrv(":");
                            canonicalHeader.zfipwfsf(unfolded);

                            AddHeader(ref headers, lowerName, canonicalHeader.zfipwfrx());
                        }
                        else
                        {
                            AddHeader(ref headers, lowerName, header);
                        }
                    }
                }
                // Advances past the whole header, including any folded continuation lines counted
                // in headerLength, whether or not it matched.
                data += headerLength;
            }
            while (zqrduven.znvjexxc(data, "\r\n", 2) != 0);

            int headerCount = headers.Count;
            result.zfipwfrw();
            for (int headerIndex = 0; headerIndex < headerCount; headerIndex++)
            {
                byte[] header = headers[headerIndex] as byte[];
                result.zfipwfsa(header);
            }

            headers.Clear();

            // Concatenated headers are rewritten so every line ends in CRLF, and the result ends
            // with one CRLF.
            result = NormalizeLineBreaks(result.zfipwfrx());
            result.zfipwfru("\r\n \t");
            result.zfipwfrv("\r\n");

            return result;
        }

        /// <summary>
        /// These native handles are owned by the instance. A value of zero means "not held", and
        /// Release and CreateHash test for zero before freeing.
        /// </summary>
        nint certificateContext = nint.Zero;
        nint provider = nint.Zero;
        nint hash = nint.Zero;
        uint keySpec = 2;

        internal DkimSigner(nint certificate)
        {
            certificateContext = certificate;
        }

        /// <summary>
        /// Frees the hash before the provider and zeroes each handle, so a second call frees
        /// nothing.
        /// </summary>
        public void Release()
        {
            if (hash != nint.Zero)
            {
                zqrduveu.zrkdmtzt(hash);
                hash = nint.Zero;
            }

            if (provider != nint.Zero)
            {
                zqrduveu.zrkdmtzo(provider, 0);
                provider = nint.Zero;
            }
        }

        /// <summary>
        /// Releases any earlier provider and obtains a new one, plus keySpec, from the certificate
        /// context. For SHA-256 it exports the key from that provider, imports it into a named
        /// provider, and adopts that provider. It then creates a hash object for algorithmId. This
        /// must run before HashData or SignHash.
        /// </summary>
        public void CreateHash(uint algorithmId)
        {
            uint providerType, newKeySetFlag, contextFlags;

            if (provider != nint.Zero)
            {
                zqrduveu.zrkdmtzo(provider, 0);
                provider = nint.Zero;
            }

            if (!zqrduveu.zrkdmtzg(certificateContext, 0, nint.Zero, ref provider, ref keySpec, nint.Zero))
                throw new System.ComponentModel.Win32Exception(zqrduveu.zrkdmtyy());

            if (algorithmId == Sha256AlgorithmId)
            {
                nuint userKey = System.UIntPtr.Zero;
                if (!zqrduveu.zrkdmtzx(provider, keySpec, ref userKey))
                    throw new System.ComponentModel.Win32Exception();

                byte[] keyBlob = null;
                uint keyBlobLength = 0;

                // The first call passes a null buffer to get the required size in keyBlobLength,
                // and the second call fills a buffer of that size.
                if (!zqrduveu.zrkdmtzy(userKey, System.UIntPtr.Zero, zqrduveu.zmgktqen, 0, keyBlob, ref keyBlobLength))
                    throw new System.ComponentModel.Win32Exception();

                keyBlob = new byte[keyBlobLength];

                if (!zqrduveu.zrkdmtzy(userKey, System.UIntPtr.Zero, zqrduveu.zmgktqen, 0, keyBlob, ref keyBlobLength))
                    throw new System.ComponentModel.Win32Exception();

                string providerName = "Microsoft Enhanced RSA and AES Cryptographic Provider";

                providerType = 24;
                newKeySetFlag = 0x00000008;
                contextFlags = 0xF0000000;

                nint aesProvider = nint.Zero;
                if (!zqrduveu.zrkdmtzz(ref aesProvider, null, providerName, providerType, contextFlags))
                {
                    // If the first open fails, it retries once with newKeySetFlag added. Only a
                    // failure of the retry throws.
                    if (!zqrduveu.zrkdmtzz(ref aesProvider, null, providerName, providerType, contextFlags | newKeySetFlag))
                        throw new System.ComponentModel.Win32Exception();
                }

                nuint importedKey = System.UIntPtr.Zero;
                if (!zqrduveu.zrkdmtzw(aesProvider, keyBlob, keyBlobLength, System.UIntPtr.Zero, 0, ref importedKey))
                    throw new System.ComponentModel.Win32Exception();

                // Both key handles are released once the import succeeds. Signing later refers to
                // the key only through keySpec on the adopted provider.
                zqrduveu.zrkdmtzv(importedKey);

                zqrduveu.zrkdmtzv(userKey);

                if (provider != nint.Zero)
                {
                    zqrduveu.zrkdmtzo(provider, 0);
                    provider = nint.Zero;
                }


                // From here on, the instance owns aesProvider, and Release will free it.
                provider = aesProvider;

            }

            if (hash != nint.Zero)
            {
                zqrduveu.zrkdmtzt(hash);
                hash = nint.Zero;
            }


            if (!zqrduveu.zrkdmtzp(provider, algorithmId, nint.Zero, 0, ref hash))
                throw new System.ComponentModel.Win32Exception(zqrduveu.zrkdmtyy());

        }

        /// <summary>
        /// Feeds bytes into the current hash object. A count of zero returns without any native
        /// call. The error code is captured before the buffer is freed, so the exception reports
        /// the hash call's failure.
        /// </summary>
        public void HashData(byte[] data, int offset, int count)
        {
            if (count == 0)
                return;
            var buffer = Marshal.AllocHGlobal(count + 1);
            Marshal.Copy(data, offset, buffer, count);
            bool succeeded = zqrduveu.zrkdmtzq(hash, buffer, (uint)count, 0);

            int error = zqrduveu.zrkdmtyy();

            Marshal.FreeHGlobal(buffer);
            buffer = nint.Zero;

            if (!succeeded)
                throw new System.ComponentModel.Win32Exception(error);
        }

        /// <summary>
        /// Uses the same two-call pattern as the key export: size first, then data. The signature
        /// bytes are emitted in reverse order and base64-encoded. The buffer is freed on both the
        /// error path and the success path.
        /// </summary>
        public string SignHash()
        {
            uint signatureLength = 0;

            if (!zqrduveu.zrkdmtzs(hash, keySpec, nint.Zero, 0, nint.Zero, ref signatureLength))
            {
                throw new System.ComponentModel.Win32Exception(zqrduveu.zrkdmtyy());
            }

            nint buffer = Marshal.AllocHGlobal((int)signatureLength + 1);
            if (!zqrduveu.zrkdmtzs(hash, keySpec, nint.Zero, 0, buffer, ref signatureLength))
            {
                int error = zqrduveu.zrkdmtyy();
                Marshal.FreeHGlobal(buffer);
                buffer = nint.Zero;
                throw new System.ComponentModel.Win32Exception(error);
            }
            byte[] signature = new byte[signatureLength];
            Marshal.Copy(buffer, signature, 0, (int)signatureLength);
            Byte[] reversed = new byte[signatureLength];
            for (int index = 0; index < signatureLength; index++)
                reversed[index] = signature[signatureLength - 1 - index];

            Marshal.FreeHGlobal(buffer);
            buffer = nint.Zero;
            return Convert.ToBase64String(reversed);
        }

        /// <summary>
        /// ComputeBodyHash and CreateHash compare algorithm ids against these two values.
        /// </summary>
        public static readonly uint Sha1AlgorithmId = 32772u;
        public static readonly uint Sha256AlgorithmId = 32780u;

        private enum CanonicalizationMode
        {
            Simple,
            Relaxed,
        }

    }
}
