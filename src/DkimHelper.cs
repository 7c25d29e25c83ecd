/// <summary>
/// Prepares message data for DKIM signing and signs it through the Windows CryptoAPI. The static
/// methods canonicalize. ComputeBodyHash turns a body into canonical form and returns a base64
/// SHA-1 or SHA-256 digest. CanonicalizeHeaders picks the named header fields, puts each in simple
/// or relaxed form using UnfoldHeader, CompressWhitespace and AddOrReplaceHeader, and joins them
/// through NormalizeLineBreaks. The instance holds a certificate context plus a provider handle and
/// a hash handle that it owns; callers construct it, call CreateHash, feed bytes through HashData,
/// get the base64 signature from SignHash and free the handles with Release.
/// </summary>
internal sealed class DkimHelper
{
    /// <summary>
    /// Joins folded lines into one. Each piece up to the next CR or LF loses trailing CR, LF, tab
    /// and space, and the run of line breaks is skipped. A continuation line starting with a space
    /// or tab adds one space and drops all its leading blanks; a line starting with anything else
    /// is appended with no separator. Example: "Subject: a\r\n  b\r\n" becomes "Subject: a b\r\n".
    /// The result always ends in exactly one CRLF.
    /// </summary>
    public static ByteBuffer UnfoldHeader(byte[] header)
    {
        ByteBuffer result = new ByteBuffer(header.Length + 1);
        BytePointer lineStart = (BytePointer)header;
        BytePointer lineEnd = null;
        ByteBuffer line = null;
        for (; (lineEnd = lineStart.FindAny("\r\n")) != null; lineStart = lineEnd.Clone())
        {
            line = new ByteBuffer();
            line.AppendRange(lineStart, lineEnd - lineStart);
            line.TrimEnd("\r\n\t ");
            result.AppendBuffer(line);
            // Skips the whole run of line breaks, so CRLF, a lone LF and blank lines all count as
            // a single break.
            while (lineEnd.Value == '\r' || lineEnd.Value == '\n')
                lineEnd++;
            // When the breaks reach the end of the input, lineStart is cleared so nothing more is
            // appended after the loop.
            if (lineEnd.IsEnd)
            {
                lineStart = null;
                break;
            }
            if (lineEnd.Value == ' ' || lineEnd.Value == 9)
            {
                lineEnd++;
                result.AppendString(" ");
            }
            if (lineEnd.IsEnd)
            {
                lineStart = null;
                break;
            }
            while (lineEnd.Value == ' ' || lineEnd.Value == 9)
                lineEnd++;
            if (lineEnd.IsEnd)
            {
                lineStart = null;
                break;
            }
        }
        // Appends the text after the last break; this is reached only when no CR or LF remains.
        if (null != lineStart)
            result.AppendFrom(lineStart);
        result.TrimEnd("\r\n");
        result.AppendString("\r\n");
        return result;
    }
    /// <summary>
    /// Collapses each run of spaces and tabs into one space, and drops runs that end the input or
    /// come right before CR or LF. Example: "a \t b" becomes "a b", and "a \r\n" becomes "a\r\n".
    /// Empty input gives an empty buffer.
    /// </summary>
    private static ByteBuffer CompressWhitespace(byte[] value)
    {
        ByteBuffer result = new ByteBuffer();
        BytePointer start = (BytePointer)value;
        if (0 == start.Length)
            return result;
        BytePointer gap = null;
        BytePointer current = start.Clone();
        for (; (gap = current.FindAny(" \t")) != null; current = gap)
        {
            result.AppendRange(current, gap - current);
            // Cleared so that nothing is appended after the loop if the run reaches the end;
            // otherwise the loop update points current at the first non-blank byte.
            current = null;
            while (gap.Value == 32 || gap.Value == 9)
                gap++;
            if (gap.IsEnd)
                break;
            // A run before a line break adds no space; the break itself is copied from current on
            // a later pass.
            if (gap.Value == '\r' || gap.Value == '\n')
                continue;
            result.AppendString(" ");
        }
        if (null != current)
            result.AppendFrom(current);
        return result;
    }
    /// <summary>
    /// Rewrites every CR, LF and CRLF as CRLF and copies all other bytes unchanged, so "a\nb\rc"
    /// becomes "a\r\nb\r\nc". LF followed by CR counts as two breaks. The extra capacity leaves
    /// room for the byte added each time a lone CR or LF grows to two.
    /// </summary>
    private static ByteBuffer NormalizeLineBreaks(byte[] data)
    {
        ByteBuffer result = new ByteBuffer(data.Length + 1024);
        BytePointer begin = (BytePointer)data;
        BytePointer lineStart = begin.Clone();
        BytePointer current = lineStart.Clone();
        BytePointer end = begin + data.Length;
        while (current < end)
        {
            if (current.Value != '\r' && current.Value != '\n')
            {
                current++;
                continue;
            }
            result.AppendRange(lineStart, current - lineStart);
            result.AppendString("\r\n");
            lineStart = null;
            if (current.Value == '\r')
            {
                current++;
                if (current.Value == '\n')
                    current++;
            }
            else
            {
                current++;
            }
            // A break at the very end leaves lineStart null, so nothing is appended after the
            // loop.
            if (current >= end)
                break;
            lineStart = current.Clone();
        }
        if (null != lineStart)
            result.AppendFrom(lineStart);
        return result;
    }
    /// <summary>
    /// Stores a header so the newest copy of a field comes first. Each stored entry starting with
    /// name plus a colon, compared without case, is replaced by the pending entry and then carried
    /// forward; the last carried entry is appended. Example: [A1, X, A2] plus A3 gives [A3, X, A1,
    /// A2]. The count is read before the loop, so the appended entry is not visited.
    /// </summary>
    private static void AddOrReplaceHeader(ref System.Collections.ArrayList headers, string name, byte[] header)
    {
        int count = headers.Count;
        string prefix = name;
        prefix += ":";
        byte[] pending = header;
        for (int i = 0; i < count; i++)
        {
            BytePointer existing = (BytePointer)(headers[i] as byte[]);
            if (0 != BytePointer.CompareIgnoreCase(existing, prefix, prefix.Length))
                continue;
            headers[i] = pending;
            pending = existing.Bytes;
        }
        headers.Add(pending);
    }
    /// <summary>
    /// Returns the base64 digest of the canonical body and sets hashedLength to the number of
    /// canonical bytes hashed. A length of -1 hashes the whole canonical body; any other value caps
    /// it. Relaxed mode is used for every string except "simple" in any letter case, and it first
    /// collapses blanks. Both modes then normalize line breaks and drop trailing empty lines.
    /// </summary>
    public static string ComputeBodyHash(byte[] body, int length, string canonicalization, uint algorithm, ref int hashedLength)
    {
        BytePointer start = null;
        int bodyLength = 0;
        BytePointer current = null;
        BytePointer end = null;
        BytePointer lineStart = null;
        ByteBuffer pendingLineBreaks = null;
        Canonicalization mode = Canonicalization.Relaxed;
        if (0 == string.Compare(canonicalization, "simple", true))
            mode = Canonicalization.Simple;
        string hash = "";
        ByteBuffer output = null;
        start = (BytePointer)body;
        // When the trim yields null or length is zero, a fixed digest string is returned for the
        // algorithm with hashedLength 0; here and below, algorithm 0 is treated as SHA-1.
        start = start.TrimStart();
        if (null == start || 0 == length)
        {
            hash = algorithm == CalgSha1 || 0 == algorithm ? "2jmj7l5rSw0yVb/vlWAYkK/YBwk=" : "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
            hashedLength = 0;
            return hash;
        }
        output = new ByteBuffer(start.Length + 20);

        bool inWhitespace = false;
        bodyLength = start.Length;
        current = start.Clone();
        end = start.Clone() + bodyLength;
        // Relaxed pass: each run of spaces and tabs becomes one space, but only when a byte other
        // than CR or LF follows it. Blanks at line ends and at the end of the body therefore
        // disappear. Example: "a  b \r\n" becomes "a b\r\n".
        if (Canonicalization.Relaxed == mode)
        {
            while (current < end)
            {
                if (current.Value != 9 && current.Value != 32)
                {
                    if (inWhitespace)
                    {
                        inWhitespace = false;
                        if (current.Value != '\r' && current.Value != '\n')
                            output.AppendByte(32);
                    }
                    output.AppendByte(current.Value);
                }
                else
                {
                    inWhitespace = true;
                }
                current++;
            }
            // The copy is one byte longer than the content; bodyLength, not the array length,
            // bounds the next pass.
            body = new byte[output.Length + 1];
            bodyLength = output.Length;
            System.Buffer.BlockCopy(output.Data, 0, body, 0, output.Length);
        }
        else
            body = start.ToArray();

        current = (BytePointer)body;
        end = current.Clone() + bodyLength;
        lineStart = current.Clone();
        output.Clear();
        pendingLineBreaks = new ByteBuffer();

        // Line pass: each CR, LF or CRLF is held in pendingLineBreaks as CRLF and flushed only
        // when a line with content follows, so trailing empty lines never reach output. Example:
        // "a\r\n\r\nb\r\n\r\n" leaves "a\r\n\r\nb" here, and the check below adds the final CRLF.
        while (current < end)
        {
            if (current.Value == '\r' || current.Value == '\n')
            {
                if (null != lineStart && (current - lineStart) > 0)
                    output.AppendRange(lineStart, current - lineStart);
                pendingLineBreaks.AppendString("\r\n");
                lineStart = null;
                if (current.Value == '\r')
                {
                    current++;
                    if (current >= end)
                        break;
                    if (current.Value == '\n')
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
                if (current.Value != '\r' && current.Value != '\n')
                {
                    output.AppendBuffer(pendingLineBreaks);
                    pendingLineBreaks.Clear();
                    lineStart = current.Clone();
                }
                continue;
            }
            current++;
        }

        // Text after the last break is kept as it is. A body that does not end with a line break
        // gets no CRLF added, because pendingLineBreaks is empty in that case.
        if (null != lineStart)
            output.AppendRange(lineStart, current - lineStart);

        // A body made only of blanks and line breaks canonicalizes to nothing and gets the same
        // fixed digest as an empty body.
        if (0 == output.Length)
        {
            hash = algorithm == CalgSha1 || 0 == algorithm ? "2jmj7l5rSw0yVb/vlWAYkK/YBwk=" : "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
            hashedLength = 0;
            return hash;
        }

        // Any number of trailing breaks collapses to a single CRLF.
        if (pendingLineBreaks.Length > 0)
            output.AppendString("\r\n");

        byte[] canonicalBody = output.ToArray();
        // A length larger than the canonical body is capped at its size. A cut that falls between
        // CR and LF moves one byte on so the pair stays whole. Example: canonical "ab\r\n" with
        // length 3 gives hashedLength 4.
        if (-1 != length)
        {
            hashedLength = length > canonicalBody.Length ? canonicalBody.Length : length;
            if (canonicalBody[hashedLength - 1] == '\r' && hashedLength < canonicalBody.Length && canonicalBody[hashedLength] == '\n')
                hashedLength += 1;
        }
        else
        {
            hashedLength = canonicalBody.Length;
        }

        // Every algorithm value other than CalgSha1 or 0 is hashed with SHA-256.
        if (CalgSha1 == algorithm || 0 == algorithm)
        {
            System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed();
            hash = System.Convert.ToBase64String(sha1.ComputeHash(canonicalBody, 0, hashedLength));
            sha1.Clear();
        }
        else
        {
            System.Security.Cryptography.SHA256Managed sha256 = new System.Security.Cryptography.SHA256Managed();
            hash = System.Convert.ToBase64String(sha256.ComputeHash(canonicalBody, 0, hashedLength));
            sha256.Clear();
        }

        return hash;
    }
    /// <summary>
    /// Builds the canonical header block to sign from the fields whose names appear in names,
    /// compared without case. Fields are read in message order until the blank line that ends the
    /// headers, and each match appends its name and a colon to signedNames. Simple mode keeps a
    /// matched field's raw bytes; relaxed mode rebuilds it as the lowercase name, a colon and the
    /// unfolded value with blanks compressed. The joined result uses CRLF breaks and ends with
    /// exactly one CRLF.
    /// </summary>
    public static ByteBuffer CanonicalizeHeaders(BytePointer headers, string canonicalization, string[] names, ref string signedNames)
    {
        ByteBuffer result = new ByteBuffer(2048);
        Canonicalization mode = Canonicalization.Relaxed;
        if (0 == string.Compare(canonicalization, "simple", true))
            mode = Canonicalization.Simple;

        System.Collections.ArrayList selected = new System.Collections.ArrayList();
        
        string fieldName = "";
        string fieldValue = "";
        byte[] rawHeader = null;
        string lowerName = null;
        int fieldLength = 0;
        // ReadField gets a clone, so headers moves only by fieldLength at the end of each pass.
        // fieldLength covers the whole raw field, and the copy below relies on it.
        while (MimeHeaderReader.ReadField(headers.Clone(), ref fieldName, ref fieldValue, 0, ref fieldLength))
        {
            for (int i = 0, count = names.Length; i < count; i++)
            {
                lowerName = names[i].ToLower();
                if (0 != string.Compare(names[i], fieldName, true))
                    continue;
                // Names are recorded as given in names, in the order their fields appear, each
                // followed by a colon; matching From and then Subject gives "From:Subject:".
                signedNames += names[i];
                signedNames += ":";
                rawHeader = new byte[fieldLength];
                System.Buffer.BlockCopy(headers.Buffer, headers.Offset, rawHeader, 0, fieldLength);
                if (Canonicalization.Simple == mode)
                    AddOrReplaceHeader(ref selected, lowerName, rawHeader);
                else
                {
                    ByteBuffer unfolded = UnfoldHeader(rawHeader);
                    ByteBuffer relaxed = new ByteBuffer();
                    relaxed.AppendString(lowerName);
                    relaxed.AppendString(":");
                    BytePointer valueStart = (BytePointer)unfolded.ToArray();
                    // Skips the field name by the length of the requested name, then skips the
                    // colon and any blanks before the value.
                    valueStart += lowerName.Length;
                    while (valueStart.Value == ':' || valueStart.Value == ' ' || valueStart.Value == '\t')
                        valueStart++;
                    ByteBuffer compressed = CompressWhitespace(valueStart.ToArray());
                    relaxed.AppendBuffer(compressed);
                    AddOrReplaceHeader(ref selected, lowerName, relaxed.ToArray());
                }
            }
            headers += fieldLength;
            // Stops when the next field position starts with CRLF, the empty line that ends the
            // header block.
            if (0 == BytePointer.CompareIgnoreCase(headers, "\r\n", 2))
                break;
        }

        int selectedCount = selected.Count;

        result.Clear();
        for (int i = 0; i < selectedCount; i++)
        {
            byte[] header = selected[i] as byte[];
            result.AppendBytes(header);
        }
        selected.Clear();

        // Line breaks are normalized after joining, and trailing breaks and blanks are trimmed
        // down to one final CRLF.
        result = NormalizeLineBreaks(result.ToArray());
        result.TrimEnd("\r\n \t");
        result.AppendString("\r\n");

        return result;
    }
    /// <summary>
    /// Certificate context supplied by the caller. It is passed to
    /// CryptAcquireCertificatePrivateKey, and Release does not free it.
    /// </summary>
    private nint certificateContext = System.IntPtr.Zero;
    /// <summary>
    /// Provider handle owned by this object; CreateHash replaces it and Release frees it.
    /// </summary>
    private nint providerHandle = System.IntPtr.Zero;
    private nint hashHandle = System.IntPtr.Zero;
    /// <summary>
    /// Passed by reference to CryptAcquireCertificatePrivateKey, which sets it. It then selects the
    /// key for CryptGetUserKey and CryptSignHash.
    /// </summary>
    private uint keySpec = 2u;
    internal DkimHelper(nint certificate)
    {
        certificateContext = certificate;
    }
    /// <summary>
    /// Destroys the hash before releasing the provider it was created from. Each handle is reset to
    /// zero, so a second call does nothing.
    /// </summary>
    public void Release()
    {
        if (hashHandle != System.IntPtr.Zero)
        {
            NativeMethods.CryptDestroyHash(hashHandle);
            hashHandle = System.IntPtr.Zero;
        }

        if (providerHandle != System.IntPtr.Zero)
        {
            NativeMethods.CryptReleaseContext(providerHandle, 0);
            providerHandle = System.IntPtr.Zero;
        }
    }
    /// <summary>
    /// Algorithm identifiers passed to CryptCreateHash; ComputeBodyHash also treats 0 like
    /// CalgSha1.
    /// </summary>
    public static readonly uint CalgSha1 = 32772;
    public static readonly uint CalgSha256 = 32780;
    private enum Canonicalization : int
    {
        Simple = 0,
        Relaxed = 1,
    };
    /// <summary>
    /// Must run before HashData and SignHash, and releases any earlier provider and hash first. It
    /// acquires the certificate's private key provider. For CalgSha256 it exports the key as a
    /// private key blob, imports it into a provider opened by name, and makes that provider the new
    /// providerHandle, so the hash and the later signature use it. Failures throw Win32Exception.
    /// </summary>
    public void CreateHash(uint algorithm)
    {
        if (providerHandle != System.IntPtr.Zero)
        {
            NativeMethods.CryptReleaseContext(providerHandle, 0);
            providerHandle = System.IntPtr.Zero;
        }
        if (!NativeMethods.CryptAcquireCertificatePrivateKey(certificateContext, 0, System.IntPtr.Zero, ref providerHandle, ref keySpec, System.IntPtr.Zero))
            throw new System.ComponentModel.Win32Exception(NativeMethods.GetLastError());

        if (algorithm == CalgSha256)
        {
            nuint userKey = 0;
            if (!NativeMethods.CryptGetUserKey(providerHandle, keySpec, ref userKey))
            {
                throw new System.ComponentModel.Win32Exception();
            }

            byte[] keyBlob = null;
            uint keyBlobLength = 0;
            // The first call passes a null buffer to get the blob size; the second call fills the
            // buffer.
            if (!NativeMethods.CryptExportKey(userKey, System.UIntPtr.Zero, NativeMethods.PRIVATEKEYBLOB, 0, keyBlob, ref keyBlobLength))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            keyBlob = new byte[(int)keyBlobLength];
            if (!NativeMethods.CryptExportKey(userKey, System.UIntPtr.Zero, NativeMethods.PRIVATEKEYBLOB, 0, keyBlob, ref keyBlobLength))
            {
                throw new System.ComponentModel.Win32Exception();
            }

            string providerName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
            uint providerType = 24;
            uint newKeySet = 8;
            uint flags = 0xF0000000;
            nint aesProvider = System.IntPtr.Zero;

            // The provider is first opened without the new key set flag; if that fails, the same
            // call is retried with the flag added.
            if (!NativeMethods.CryptAcquireContext(ref aesProvider, null, providerName, providerType, flags))
            {
                if (!NativeMethods.CryptAcquireContext(ref aesProvider, null, providerName, providerType, flags | newKeySet))
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }

            nuint importedKey = 0;
            if (!NativeMethods.CryptImportKey(aesProvider, keyBlob, keyBlobLength, System.UIntPtr.Zero, 0, ref importedKey))
            {
                throw new System.ComponentModel.Win32Exception();
            }

            NativeMethods.CryptDestroyKey(importedKey);
            NativeMethods.CryptDestroyKey(userKey);
            if (providerHandle != System.IntPtr.Zero)
            {
                NativeMethods.CryptReleaseContext(providerHandle, 0);
                providerHandle = System.IntPtr.Zero;
            }
            providerHandle = aesProvider;
        }

        if (hashHandle != System.IntPtr.Zero)
        {
            NativeMethods.CryptDestroyHash(hashHandle);
            hashHandle = System.IntPtr.Zero;
        }
        if (!NativeMethods.CryptCreateHash(providerHandle, algorithm, System.IntPtr.Zero, 0, ref hashHandle))
            throw new System.ComponentModel.Win32Exception(NativeMethods.GetLastError());
    }
    /// <summary>
    /// Adds bytes to the hash created by CreateHash; it may be called repeatedly, and a zero count
    /// does nothing. The bytes are copied to unmanaged memory first. The last error is read before
    /// the buffer is freed, so it reports the hash call.
    /// </summary>
    public void HashData(byte[] data, int offset, int count)
    {
        if (0 == count)
            return;
        nint buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(count + 1);
        System.Runtime.InteropServices.Marshal.Copy(data, offset, buffer, count);
        bool succeeded = NativeMethods.CryptHashData(hashHandle, buffer, System.Convert.ToUInt32(count), 0);
        int error = NativeMethods.GetLastError();
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        buffer = System.IntPtr.Zero;
        if (!succeeded)
            throw new System.ComponentModel.Win32Exception(error);
    }
    /// <summary>
    /// Signs the hash with the key selected by keySpec and returns the signature in base64. The
    /// first call only gets the size; the second writes the signature.
    /// </summary>
    public string SignHash()
    {
        uint signatureLength = 0;
        if (!NativeMethods.CryptSignHash(hashHandle, keySpec, System.IntPtr.Zero, 0, System.IntPtr.Zero, ref signatureLength))
            throw new System.ComponentModel.Win32Exception(NativeMethods.GetLastError());
        nint buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)signatureLength + 1);
        if (!NativeMethods.CryptSignHash(hashHandle, keySpec, System.IntPtr.Zero, 0, buffer, ref signatureLength))
        {
            int error = NativeMethods.GetLastError();
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            buffer = System.IntPtr.Zero;
            throw new System.ComponentModel.Win32Exception(error);
        }
        byte[] signature = new byte[(int)signatureLength];
        System.Runtime.InteropServices.Marshal.Copy(buffer, signature, 0, (int)signatureLength);
        // CryptSignHash writes the signature in little-endian byte order, so the bytes are
        // reversed to big-endian before encoding.
        byte[] reversed = new byte[(int)signatureLength];
        for (long i = 0; i < (long)(ulong)signatureLength; i++)
            reversed[i] = signature[(long)(ulong)(signatureLength - 1) - i];
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        buffer = System.IntPtr.Zero;
        return System.Convert.ToBase64String(reversed);
    }
}
