/// <summary>
/// Builds the parts of a DKIM-style signature. Static helpers put a message body and chosen headers
/// into simple or relaxed canonical form, and instance methods sign data with a certificate's key
/// through native calls. ComputeBodyHash trims the body, canonicalizes it and may truncate it, then
/// returns a Base64 SHA-1 or SHA-256 digest and the number of bytes hashed. CanonicalizeHeaders
/// walks the header block and keeps the listed headers. In relaxed mode it rewrites them through
/// UnfoldHeader and CompressWhitespace, then orders repeats with AddHeader and normalizes line
/// breaks. A signer instance is used in order: CreateHash, then HashData any number of times, then
/// SignHash, then Release.
/// </summary>
internal sealed class DkimSigner {
    /// <summary>
    /// Cuts the header at each match of the searched string and appends the piece before it
    /// followed by a second string. Carriage returns and line feeds after the match are skipped. If
    /// a space or tab follows, it is replaced by a third string and any further spaces or tabs are
    /// dropped. Whatever is left after the last match is appended, and two more strings close the
    /// result.
    /// </summary>
    public static zkquxuqx UnfoldHeader(byte[] data) {
        zkquxuqw start = (zkquxuqw)data;
        zkquxuqx result = new zkquxuqx(data.Length + 1);
        zkquxuqw end;
        for (; (end = start.zuwulqkd(kquxusl.zteftmvp(26227))) != null; start = end.zuwulqjx()) {
            zkquxuqx line = new zkquxuqx();
            line.zbirqexg(start, end - start);
            line.zbirqewy(kquxusl.zteftmvp(26179));
            result.zbirqexj(line);
            while (end.zntbskww == 13 || end.zntbskww == 10) {
                end++;
            }
            // Each of the three end checks sets start to null, so nothing is appended after the
            // loop once the data is used up.
            if (end.zntbskwt) {
                start = null;
                break;
            }
            if (end.zntbskww == 32 || end.zntbskww == 9) {
                end++;
                result.zbirqewz(kquxusl.zteftmvp(26225));
            }
            if (end.zntbskwt) {
                start = null;
                break;
            }
            while (end.zntbskww == 32 || end.zntbskww == 9) {
                end++;
            }
            if (end.zntbskwt) {
                start = null;
                break;
            }
        }
        if (start != null) {
            result.zbirqexf(start);
        }
        result.zbirqewy(kquxusl.zteftmvp(26227));
        result.zbirqewz(kquxusl.zteftmvp(26227));
        return result;
    }
    /// <summary>
    /// At each match of the searched string, the spaces and tabs that follow are skipped. A run
    /// that reaches a carriage return or line feed is dropped with nothing written, and a run that
    /// reaches the end of the data ends the copy. Any other run gets one replacement string. Empty
    /// input gives an empty buffer.
    /// </summary>
    private static zkquxuqx CompressWhitespace(byte[] data) {
        zkquxuqx result = new zkquxuqx();
        zkquxuqw source = (zkquxuqw)data;
        if (source.zntbskwy == 0) {
            return result;
        }
        zkquxuqw found = null;
        zkquxuqw current = source.zuwulqjx();
        for (; (found = current.zuwulqkd(kquxusl.zteftmvp(6491))) != null; current = found) {
            result.zbirqexg(current, found - current);
            // Cleared so that a run reaching the end leaves no tail to append; otherwise the loop
            // step sets current to found again.
            current = null;
            for (; found.zntbskww == 32 || found.zntbskww == 9; found++) {
                // skip white spaces
            }
            if (found.zntbskwt) {
                break;
            }
            if (found.zntbskww == 13 || found.zntbskww == 10) {
                // continue still runs the loop step, so the search resumes at the line break and
                // no replacement is written before it.
                continue;
            }
            result.zbirqewz(kquxusl.zteftmvp(6419));
        }
        if (current != null) {
            result.zbirqexf(current);
        }
        return result;
    }
    /// <summary>
    /// Writes each carriage return, line feed or CR LF pair as one appended string and copies the
    /// text between them unchanged. For example "a\rb\r\nc" becomes a, the string, b, the string,
    /// c. Data that ends on a break leaves lineStart null, so no empty tail is added.
    /// </summary>
    private static zkquxuqx NormalizeLineBreaks(byte[] data) {
        zkquxuqx result = new zkquxuqx(data.Length + 1024);
        zkquxuqw source = (zkquxuqw)data;
        zkquxuqw lineStart = source.zuwulqjx();
        zkquxuqw position = lineStart.zuwulqjx();
        zkquxuqw end = source + data.Length;
        while (position < end) {
            if (position.zntbskww != 13 && position.zntbskww != 10) {
                position++;
                continue;
            }
            result.zbirqexg(lineStart, position - lineStart);
            result.zbirqewz(kquxusl.zteftmvp(6291));
            lineStart = null;
            if (position.zntbskww == 13) {
                position++;
                if (position.zntbskww == 10) {
                    position++;
                }
            } else {
                position++;
            }
            if (position >= end) {
                break;
            }
            lineStart = position.zuwulqjx();
        }
        if (lineStart != null) {
            result.zbirqexf(lineStart);
        }
        return result;
    }
    /// <summary>
    /// Places header under the name prefix so that entries sharing the prefix end up newest first.
    /// The new item takes the first matching slot, each displaced entry moves to the next matching
    /// slot, and the last displaced entry is appended. Example: [A1, B, A2] plus A3 becomes [A3, B,
    /// A1, A2].
    /// </summary>
    private static void AddHeader(ref System.Collections.ArrayList headers, string name, byte[] header) {
        int count = headers.Count;
        string prefix = name;
        prefix += kquxusl.zteftmvp(7076);
        byte[] item = header;
        for (int i = 0; i < count; i++) {
            zkquxuqw current = (zkquxuqw)(headers[i] as byte[]);
            if (0 == zkquxuqw.zuwulqkp(current, prefix, prefix.Length)) {
                headers[i] = item;
                item = current.ztnolegu;
            }
        }
        headers.Add(item);
    }
    /// <summary>
    /// A canonicalization argument that matches the table string, ignoring case, selects simple
    /// mode; anything else gives relaxed. SHA-1 is used when algorithm is AlgorithmSha1 or 0, and
    /// SHA-256 for any other value.
    /// </summary>
    public static string ComputeBodyHash(byte[] body, int maxLength, string canonicalization, uint algorithm, ref int hashedLength) {
        Canonicalization mode = Canonicalization.Relaxed;
        if (0 == string.Compare(canonicalization, kquxusl.zteftmvp(6929), true)) {
            mode = Canonicalization.Simple;
        }
        string hash = "";
        zkquxuqw trimmed = (zkquxuqw)body;
        trimmed = trimmed.zuwulqkh();
        // A body that trims to nothing, or a limit of 0, returns a fixed per-algorithm string with
        // hashedLength 0 and hashes nothing.
        if (trimmed == null || 0 == maxLength) {
            if (algorithm == AlgorithmSha1 || 0 == algorithm) {
                hash = kquxusl.zteftmvp(6954);
            } else {
                hash = kquxusl.zteftmvp(6985);
            }
            hashedLength = 0;
            return hash;
        }
        zkquxuqx buffer = new zkquxuqx(trimmed.zntbskwy + 20);
        bool inWhitespace = false;
        zkquxuqw position = trimmed.zuwulqjx();
        int length = trimmed.zntbskwy;
        zkquxuqw limit = trimmed.zuwulqjx() + length;
        // Each run of spaces and tabs becomes one space, written only when the next byte is not CR
        // or LF. This drops whitespace at line ends and at the very end: "a \t b  \r\n" becomes "a
        // b\r\n".
        if (mode == Canonicalization.Relaxed) {
            while (position < limit) {
                if (position.zntbskww != 9 && position.zntbskww != 32) {
                    if (inWhitespace) {
                        inWhitespace = false;
                        if (position.zntbskww != 13 && position.zntbskww != 10) {
                            buffer.zbirqexh(32);
                        }
                    }
                    buffer.zbirqexh(position.zntbskww);
                } else {
                    inWhitespace = true;
                }
                position++;
            }
            // The array gets one spare byte, so the second pass is bounded by length, not
            // body.Length.
            body = new byte[buffer.zijlwelb + 1];
            System.Buffer.BlockCopy(buffer.zvtfsheq, 0, body, 0, buffer.zijlwelb);
            length = buffer.zijlwelb;
        } else {
            body = trimmed.zuwulqjt();
        }
        position = (zkquxuqw)body;
        zkquxuqw bodyEnd = position.zuwulqjx() + length;
        zkquxuqw lineStart = position.zuwulqjx();
        buffer.zbirqexa();
        // Breaks wait in pendingLines and are flushed only when a non-break byte follows. Blank
        // lines inside the body keep one break each, and any run of breaks at the end collapses to
        // the single break added after the loop. Example: "a\r\n\r\nb\r\n\r\n" yields a, two
        // breaks, b, one break.
        zkquxuqx pendingLines = new zkquxuqx();
        while (position < bodyEnd) {
            if (position.zntbskww == 13 || position.zntbskww == 10) {
                if (lineStart != null && position - lineStart > 0) {
                    buffer.zbirqexg(lineStart, position - lineStart);
                }
                pendingLines.zbirqewz(kquxusl.zteftmvp(7012));
                lineStart = null;
                if (position.zntbskww == 13) {
                    position++;
                    if (position >= bodyEnd) {
                        break;
                    }
                    if (position.zntbskww == 10) {
                        position++;
                    }
                    if (position >= bodyEnd) {
                        break;
                    }
                } else {
                    position++;
                    if (position >= bodyEnd) {
                        break;
                    }
                }
                if (position.zntbskww != 13 && position.zntbskww != 10) {
                    buffer.zbirqexj(pendingLines);
                    pendingLines.zbirqexa();
                    lineStart = position.zuwulqjx();
                }
            } else {
                position++;
            }
        }
        if (lineStart != null) {
            buffer.zbirqexg(lineStart, position - lineStart);
        }
        // Input made only of breaks leaves the buffer empty and gets the same fixed strings as the
        // early exit.
        if (buffer.zijlwelb == 0) {
            if (algorithm == AlgorithmSha1 || 0 == algorithm) {
                hash = kquxusl.zteftmvp(6954);
            } else {
                hash = kquxusl.zteftmvp(6985);
            }
            hashedLength = 0;
            return hash;
        }
        if (pendingLines.zijlwelb > 0) {
            buffer.zbirqewz(kquxusl.zteftmvp(7012));
        }
        byte[] canonical = buffer.zbirqexb();
        // A limit of -1 hashes everything; any other limit is capped at the canonical length. If
        // the cut lands between CR and LF it grows by one: "ab\r\ncd" with limit 3 ends on CR at
        // index 2, so 4 bytes are hashed.
        if (maxLength != -1) {
            hashedLength = maxLength > canonical.Length ? canonical.Length : maxLength;
            if (canonical[hashedLength - 1] == 13 && hashedLength < canonical.Length && canonical[hashedLength] == 10) {
                hashedLength++;
            }
        } else {
            hashedLength = canonical.Length;
        }
        if (algorithm == AlgorithmSha1 || 0 == algorithm) {
            System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed();
            hash = System.Convert.ToBase64String(sha1.ComputeHash(canonical, 0, hashedLength));
            sha1.Clear();
        } else {
            System.Security.Cryptography.SHA256Managed sha256 = new System.Security.Cryptography.SHA256Managed();
            hash = System.Convert.ToBase64String(sha256.ComputeHash(canonical, 0, hashedLength));
            sha256.Clear();
        }
        return hash;
    }
    /// <summary>
    /// Parses one header per pass with zkquxusg.zljuqoox, which fills name and headerLength. Each
    /// entry of names equal to the header name, ignoring case, appends that entry and a separator
    /// to signedHeaders and copies the header. A name listed twice is therefore taken twice. Simple
    /// mode keeps the raw bytes, while relaxed mode lowercases the name and unfolds and compresses
    /// the value.
    /// </summary>
    public static zkquxuqx CanonicalizeHeaders(zkquxuqw headers, string canonicalization, string[] names, ref string signedHeaders) {
        zkquxuqx result = new zkquxuqx(2048);
        Canonicalization mode = Canonicalization.Relaxed;
        if (0 == string.Compare(canonicalization, kquxusl.zteftmvp(7709), true)) {
            mode = Canonicalization.Simple;
        }
        System.Collections.ArrayList selected = new System.Collections.ArrayList();
        string name = "";
        string value = "";
        int headerLength = 0;
        while (zkquxusg.zljuqoox(headers.zuwulqjx(), ref name, ref value, 0, ref headerLength)) {
            int count = names.Length;
            for (int i = 0; i < count; i++) {
                string lowerName = names[i].ToLower();
                if (0 == string.Compare(names[i], name, true)) {
                    signedHeaders = signedHeaders + names[i];
                    signedHeaders = signedHeaders + kquxusl.zteftmvp(4923);
                    byte[] raw = new byte[headerLength];
                    System.Buffer.BlockCopy(headers.zntbskws, headers.zntbskwv, raw, 0, headerLength);
                    if (mode == Canonicalization.Simple) {
                        AddHeader(ref selected, lowerName, raw);
                    } else {
                        zkquxuqx unfolded = UnfoldHeader(raw);
                        zkquxuqx header = new zkquxuqx();
                        header.zbirqewz(lowerName);
                        header.zbirqewz(kquxusl.zteftmvp(4923));
                        zkquxuqw valueStart = (zkquxuqw)unfolded.zbirqexb();
                        // Skips as many bytes as the lowercase name, then any colons, spaces and
                        // tabs. This relies on the raw header starting with a name of that length.
                        valueStart += lowerName.Length;
                        while (valueStart.zntbskww == 58 || valueStart.zntbskww == 32 || valueStart.zntbskww == 9) {
                            valueStart++;
                        }
                        unfolded = CompressWhitespace(valueStart.zuwulqjt());
                        header.zbirqexj(unfolded);
                        AddHeader(ref selected, lowerName, header.zbirqexb());
                    }
                }
            }
            // The walk stops when the parser returns false or when the next two bytes match the
            // table string.
            headers += headerLength;
            if (0 == zkquxuqw.zuwulqkp(headers, kquxusl.zteftmvp(4925), 2)) {
                break;
            }
        }
        int total = selected.Count;
        result.zbirqexa();
        // Entries already ordered by AddHeader are joined, their line breaks are normalized, and
        // two strings close the block.
        for (int i = 0; i < total; i++) {
            byte[] item = selected[i] as byte[];
            result.zbirqexe(item);
        }
        selected.Clear();
        result = NormalizeLineBreaks(result.zbirqexb());
        result.zbirqewy(kquxusl.zteftmvp(4926));
        result.zbirqewz(kquxusl.zteftmvp(4925));
        return result;
    }
    /// <summary>
    /// CreateHash sets provider and hashHandle and Release frees them. certificateContext comes
    /// from the constructor and Release does not free it.
    /// </summary>
    private nint certificateContext = System.IntPtr.Zero;
    private nint provider = System.IntPtr.Zero;
    private nint hashHandle = System.IntPtr.Zero;
    /// <summary>
    /// Starting value only; CreateHash overwrites it through zflarwlf.
    /// </summary>
    private uint keySpec = 2u;
    internal DkimSigner(nint certificate) {
        certificateContext = certificate;
    }
    public void Release() {
        if (hashHandle != System.IntPtr.Zero) {
            zkquxurd.zflarwls(hashHandle);
            hashHandle = System.IntPtr.Zero;
        }
        if (provider != System.IntPtr.Zero) {
            zkquxurd.zflarwln(provider, 0u);
            provider = System.IntPtr.Zero;
        }
    }
    /// <summary>
    /// Any provider already held is closed, then a new one and keySpec are taken from the
    /// certificate. For SHA-256, the user key is read out as a blob and imported into a second
    /// provider opened by name with type 24, and that provider replaces the first. The hash is then
    /// created on whichever provider is current.
    /// </summary>
    public void CreateHash(uint algorithm) {
        if (provider != System.IntPtr.Zero) {
            zkquxurd.zflarwln(provider, 0u);
            provider = System.IntPtr.Zero;
        }
        if (!zkquxurd.zflarwlf(certificateContext, 0u, System.IntPtr.Zero, ref provider, ref keySpec, System.IntPtr.Zero)) {
            throw new System.ComponentModel.Win32Exception(zkquxurd.zflarwkx());
        }
        if (algorithm == AlgorithmSha256) {
            nuint userKey = System.UIntPtr.Zero;
            if (!zkquxurd.zflarwlw(provider, keySpec, ref userKey)) {
                throw new System.ComponentModel.Win32Exception();
            }
            byte[] keyBlob = null;
            uint blobLength = 0u;
            // Two-call pattern: a null buffer first returns the needed size in blobLength, then a
            // buffer of that size is filled.
            if (!zkquxurd.zflarwlx(userKey, System.UIntPtr.Zero, zkquxurd.zxwpflxq, 0u, keyBlob, ref blobLength)) {
                throw new System.ComponentModel.Win32Exception();
            }
            keyBlob = new byte[(int)blobLength];
            if (!zkquxurd.zflarwlx(userKey, System.UIntPtr.Zero, zkquxurd.zxwpflxq, 0u, keyBlob, ref blobLength)) {
                throw new System.ComponentModel.Win32Exception();
            }
            string providerName = kquxusl.zteftmvp(5466);
            uint providerType = 24u;
            uint newKeySet = 8u;
            uint verifyContext = 4026531840u;
            nint aesProvider = System.IntPtr.Zero;
            // If the first open fails, it is retried with newKeySet added to the flags.
            if (!zkquxurd.zflarwly(ref aesProvider, null, providerName, providerType, verifyContext)) {
                if (!zkquxurd.zflarwly(ref aesProvider, null, providerName, providerType, verifyContext | newKeySet)) {
                    throw new System.ComponentModel.Win32Exception();
                }
            }
            nuint importedKey = System.UIntPtr.Zero;
            if (!zkquxurd.zflarwlv(aesProvider, keyBlob, blobLength, System.UIntPtr.Zero, 0u, ref importedKey)) {
                throw new System.ComponentModel.Win32Exception();
            }
            zkquxurd.zflarwlu(importedKey);
            zkquxurd.zflarwlu(userKey);
            // The certificate's provider is closed only after the import, then swapped for the new
            // one.
            if (provider != System.IntPtr.Zero) {
                zkquxurd.zflarwln(provider, 0u);
                provider = System.IntPtr.Zero;
            }
            provider = aesProvider;
        }
        // Any earlier hash is released, so calling CreateHash again restarts the digest.
        if (hashHandle != System.IntPtr.Zero) {
            zkquxurd.zflarwls(hashHandle);
            hashHandle = System.IntPtr.Zero;
        }
        if (!zkquxurd.zflarwlo(provider, algorithm, System.IntPtr.Zero, 0u, ref hashHandle)) {
            throw new System.ComponentModel.Win32Exception(zkquxurd.zflarwkx());
        }
    }
    /// <summary>
    /// Feeds count bytes from data at offset into the current hash through a temporary unmanaged
    /// copy. A count of 0 returns without touching the hash.
    /// </summary>
    public void HashData(byte[] data, int offset, int count) {
        if (0 == count) {
            return;
        }
        nint memory = System.Runtime.InteropServices.Marshal.AllocHGlobal(count + 1);
        System.Runtime.InteropServices.Marshal.Copy(data, offset, memory, count);
        bool succeeded = zkquxurd.zflarwlp(hashHandle, memory, (uint)count, 0u);
        // The error code is read before the memory is freed, so the exception reports the hashing
        // call.
        int error = zkquxurd.zflarwkx();
        System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
        memory = System.IntPtr.Zero;
        if (!succeeded) {
            throw new System.ComponentModel.Win32Exception(error);
        }
    }
    /// <summary>
    /// Calls zflarwlr first with no buffer to learn the signature length, then again into memory of
    /// that size plus one byte.
    /// </summary>
    public string SignHash() {
        uint length = 0u;
        if (!zkquxurd.zflarwlr(hashHandle, keySpec, System.IntPtr.Zero, 0u, System.IntPtr.Zero, ref length)) {
            throw new System.ComponentModel.Win32Exception(zkquxurd.zflarwkx());
        }
        nint memory = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)length + 1);
        if (!zkquxurd.zflarwlr(hashHandle, keySpec, System.IntPtr.Zero, 0u, memory, ref length)) {
            int error = zkquxurd.zflarwkx();
            System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
            memory = System.IntPtr.Zero;
            throw new System.ComponentModel.Win32Exception(error);
        }
        byte[] signature = new byte[(int)length];
        System.Runtime.InteropServices.Marshal.Copy(memory, signature, 0, (int)length);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
        memory = System.IntPtr.Zero;
        // Returns the bytes in reverse order before Base64 encoding, so a result of [a, b, c] is
        // encoded as [c, b, a].
        byte[] reversed = new byte[(int)length];
        for (long i = 0; i < (long)(ulong)length; i++) {
            reversed[i] = signature[(long)(ulong)(length - 1u) - i];
        }
        return System.Convert.ToBase64String(reversed);
    }
    /// <summary>
    /// These are the values that ComputeBodyHash and CreateHash compare against. ComputeBodyHash
    /// treats 0 the same as AlgorithmSha1.
    /// </summary>
    public static readonly uint AlgorithmSha1 = 32772u;
    public static readonly uint AlgorithmSha256 = 32780u;
    private enum Canonicalization {
        Simple,
        Relaxed,
    }
}
