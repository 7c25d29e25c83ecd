/// <summary>
/// Canonicalizes a message's selected headers and its body in the simple and relaxed styles, hashes
/// the body, and signs a hash with a certificate's key. CanonicalizeHeaders picks the headers named
/// in signedNames. In relaxed mode it passes each one through UnfoldHeader and CompressWhitespace,
/// orders repeats with AddHeader, and finishes with NormalizeLineBreaks. ComputeBodyHash does its
/// own body canonicalization and returns a Base64 SHA-1 or SHA-256 digest. An instance holds native
/// provider and hash handles: CreateHash must run before HashData and SignHash, and Release frees
/// the handles.
/// </summary>
internal sealed class DkimSigner {
    /// <summary>
    /// Each pass copies the bytes before the next found marker and skips the whole run of CR and LF
    /// bytes after it. If a space or tab follows, one replacement is written and any further blanks
    /// are skipped, so a continuation line joins with a single separator. Reaching the end after
    /// any skip sets start to null, so nothing is appended twice.
    /// </summary>
    public static zdbwwhcj UnfoldHeader(byte[] data) {
        zdbwwhci start = (zdbwwhci)data;
        zdbwwhcj result = new zdbwwhcj(data.Length + 1);
        zdbwwhci lineEnd;
        while ((lineEnd = start.zckogels(dbwwhdx.zwpxxbil(26468))) != null) {
            zdbwwhcj line = new zdbwwhcj();
            line.zibrlogt(start, lineEnd - start);
            line.zibrlogl(dbwwhdx.zwpxxbil(26456));
            result.zibrlogw(line);
            while (lineEnd.zadqrogq == 13 || lineEnd.zadqrogq == 10) {
                lineEnd++;
            }
            if (lineEnd.zadqrogn) {
                start = null;
                break;
            }
            if (lineEnd.zadqrogq == 32 || lineEnd.zadqrogq == 9) {
                lineEnd++;
                result.zibrlogm(dbwwhdx.zwpxxbil(26470));
            }
            if (lineEnd.zadqrogn) {
                start = null;
                break;
            }
            while (lineEnd.zadqrogq == 32 || lineEnd.zadqrogq == 9) {
                lineEnd++;
            }
            if (lineEnd.zadqrogn) {
                start = null;
                break;
            }
            start = lineEnd.zckogelm();
        }
        // start is non-null here only when no further marker was found, so the remaining tail is
        // copied as it stands.
        if (start != null) {
            result.zibrlogs(start);
        }
        // Both terminating appends happen on every path, including input with no marker at all.
        result.zibrlogl(dbwwhdx.zwpxxbil(26468));
        result.zibrlogm(dbwwhdx.zwpxxbil(26468));
        return result;
    }
    /// <summary>
    /// Every run of spaces and tabs that starts at a found marker becomes one replacement. A run
    /// that ends at CR, LF or the end of the data is dropped entirely.
    /// </summary>
    private static zdbwwhcj CompressWhitespace(byte[] data) {
        zdbwwhcj result = new zdbwwhcj();
        zdbwwhci source = (zdbwwhci)data;
        // Empty input returns an empty result before any pointer work.
        if (source.zadqrogs == 0) {
            return result;
        }
        zdbwwhci found = null;
        zdbwwhci segment = source.zckogelm();
        for (; (found = segment.zckogels(dbwwhdx.zwpxxbil(25751))) != null; segment = found) {
            result.zibrlogt(segment, found - segment);
            // Clearing segment records that the text so far is already copied, so a break at the
            // end appends nothing more.
            segment = null;
            while (found.zadqrogq == 32 || found.zadqrogq == 9) {
                found++;
            }
            if (found.zadqrogn) {
                break;
            }
            // On CR or LF the loop step sets segment to found, so the blanks are dropped and the
            // line break is copied with the next segment.
            if (found.zadqrogq == 13) {
                continue;
            }
            if (found.zadqrogq == 10) {
                continue;
            }
            result.zibrlogm(dbwwhdx.zwpxxbil(25745));
        }
        if (segment != null) {
            result.zibrlogs(segment);
        }
        return result;
    }
    /// <summary>
    /// Every CR, LF or CR LF pair becomes one copy of the same replacement: "a\rb\nc\r\n" yields
    /// three breaks, while CR CR counts as two. Capacity adds 1024 bytes of headroom beyond the
    /// input length.
    /// </summary>
    private static zdbwwhcj NormalizeLineBreaks(byte[] data) {
        zdbwwhcj result = new zdbwwhcj(data.Length + 1024);
        zdbwwhci origin = (zdbwwhci)data;
        zdbwwhci lineStart = origin.zckogelm();
        zdbwwhci current = lineStart.zckogelm();
        zdbwwhci end = origin + data.Length;
        while (current < end) {
            if (current.zadqrogq != 13 && current.zadqrogq != 10) {
                current++;
                continue;
            }
            result.zibrlogt(lineStart, current - lineStart);
            result.zibrlogm(dbwwhdx.zwpxxbil(25774));
            lineStart = null;
            if (current.zadqrogq == 13) {
                current++;
                if (current.zadqrogq == 10) {
                    current++;
                }
            } else {
                current++;
            }
            // Input that ends on a break leaves lineStart null, so no empty tail is appended.
            if (current >= end) {
                break;
            }
            lineStart = current.zckogelm();
        }
        if (lineStart != null) {
            result.zibrlogs(lineStart);
        }
        return result;
    }
    /// <summary>
    /// When a header with the same name prefix is already collected, each such earlier entry takes
    /// the value displaced before it (the newest header for the first), and the previous value of
    /// the last match is appended at the end. Repeated headers are therefore reordered instead of
    /// collected in the order they were first seen.
    /// </summary>
    private static void AddHeader(ref System.Collections.ArrayList headers, string name, byte[] header) {
        int count = headers.Count;
        string prefix = name;
        // The compare checks only prefix.Length bytes, so a header matches on its leading
        // name-plus-separator bytes. Trace: with [A1, A2] collected, adding A3 gives [A3, A1, A2].
        prefix += dbwwhdx.zwpxxbil(26064);
        byte[] last = header;
        for (int i = 0; i < count; i++) {
            zdbwwhci existing = (zdbwwhci)(headers[i] as byte[]);
            if (zdbwwhci.zckogeme(existing, prefix, prefix.Length) == 0) {
                headers[i] = (object)last;
                last = existing.zvamlvln;
            }
        }
        headers.Add((object)last);
    }
    /// <summary>
    /// Any canonicalization string other than the one compared selects Relaxed. A length of -1
    /// hashes every canonical byte, and any other length is capped at the canonical size.
    /// </summary>
    public static string ComputeBodyHash(byte[] body, int length, string canonicalization, uint algorithm, ref int hashedLength) {
        Canonicalization mode = Canonicalization.Relaxed;
        if (string.Compare(canonicalization, dbwwhdx.zwpxxbil(26010), true) == 0) {
            mode = Canonicalization.Simple;
        }
        string hash = "";
        zdbwwhci source = (zdbwwhci)body;
        source = source.zckogelw();
        // When source becomes null or length is 0, a fixed string per algorithm is returned and
        // hashedLength is set to 0 without hashing.
        if (source == null || length == 0) {
            if (algorithm == CalgSha1 || algorithm == 0U) {
                hash = dbwwhdx.zwpxxbil(26020);
            }
            else {
                hash = dbwwhdx.zwpxxbil(25948);
            }
            hashedLength = 0;
            return hash;
        }
        zdbwwhcj canonical = new zdbwwhcj(source.zadqrogs + 20);
        int size = source.zadqrogs;
        if (mode != Canonicalization.Relaxed) {
            body = source.zckogeli();
        }
        else {
            // Each run of tabs and spaces collapses to one space (32) written before the next
            // non-blank byte, and the run is dropped when that byte is CR or LF. Blanks at the
            // very end are never flushed, so "a \t b \r\n" gives "a b\r\n".
            bool inWhitespace = false;
            zdbwwhci position = source.zckogelm();
            zdbwwhci relaxedEnd = source.zckogelm() + size;
            for (; position < relaxedEnd; position++) {
                if (position.zadqrogq != 9 && position.zadqrogq != 32) {
                    if (inWhitespace) {
                        inWhitespace = false;
                        if (position.zadqrogq != 13 && position.zadqrogq != 10) {
                            canonical.zibrlogu(32);
                        }
                    }
                    canonical.zibrlogu(position.zadqrogq);
                }
                else {
                    inWhitespace = true;
                }
            }
            // body gets one spare byte, but size keeps the true length, so that byte is never
            // read.
            body = new byte[canonical.zpjwbuyj + 1];
            System.Buffer.BlockCopy((System.Array)canonical.zcdmcsnp, 0, (System.Array)body, 0, canonical.zpjwbuyj);
            size = canonical.zpjwbuyj;
        }
        // In the second pass, line text goes straight into canonical while each line break is
        // queued in pendingBreaks. Queued breaks are flushed only when a non-break byte follows,
        // so empty lines inside the body survive and trailing ones are removed.
        zdbwwhci current = (zdbwwhci)body;
        // canonical is emptied here so it can be reused for the line pass.
        canonical.zibrlogn();
        zdbwwhci lineStart = current.zckogelm();
        zdbwwhcj pendingBreaks = new zdbwwhcj();
        zdbwwhci bodyEnd = current.zckogelm() + size;
        while (current < bodyEnd) {
            if (current.zadqrogq != 13 && current.zadqrogq != 10) {
                current++;
                continue;
            }
            // lineStart is null after consecutive breaks, so empty lines add only to
            // pendingBreaks.
            if (lineStart != null && current - lineStart > 0) {
                canonical.zibrlogt(lineStart, current - lineStart);
            }
            pendingBreaks.zibrlogm(dbwwhdx.zwpxxbil(26756));
            lineStart = null;
            if (current.zadqrogq == 13) {
                current++;
                if (current >= bodyEnd) {
                    break;
                }
                if (current.zadqrogq == 10) {
                    current++;
                }
                if (current >= bodyEnd) {
                    break;
                }
            }
            else {
                current++;
                if (current >= bodyEnd) {
                    break;
                }
            }
            // Trace "x\r\n\r\ny": two breaks are queued before y and flushed together. If the body
            // ended after them instead, they would stay queued.
            if (current.zadqrogq != 13 && current.zadqrogq != 10) {
                canonical.zibrlogw(pendingBreaks);
                pendingBreaks.zibrlogn();
                lineStart = current.zckogelm();
            }
        }
        if (lineStart != null) {
            canonical.zibrlogt(lineStart, current - lineStart);
        }
        // A body with no content left after trimming is hashed like an empty body.
        if (canonical.zpjwbuyj == 0) {
            if (algorithm == CalgSha1 || algorithm == 0U) {
                hash = dbwwhdx.zwpxxbil(26020);
            }
            else {
                hash = dbwwhdx.zwpxxbil(25948);
            }
            hashedLength = 0;
            return hash;
        }
        // One break is restored after the last line when trailing breaks were removed. A body
        // without a final break gets none.
        if (pendingBreaks.zpjwbuyj > 0) {
            canonical.zibrlogm(dbwwhdx.zwpxxbil(26756));
        }
        byte[] canonicalBytes = canonical.zibrlogo();
        if (length != -1) {
            hashedLength = length > canonicalBytes.Length ? canonicalBytes.Length : length;
            // A limit that falls between CR and LF is extended by one so the pair is not split.
            // For example, length 5 with CR at index 4 and LF at index 5 hashes 6 bytes.
            if (canonicalBytes[hashedLength - 1] == 13 && hashedLength < canonicalBytes.Length && canonicalBytes[hashedLength] == 10) {
                hashedLength++;
            }
        }
        else {
            hashedLength = canonicalBytes.Length;
        }
        // Algorithm 0 counts as SHA-1, and every other value besides CalgSha1 selects SHA-256.
        if (algorithm == CalgSha1 || algorithm == 0U) {
            System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed();
            hash = System.Convert.ToBase64String(sha1.ComputeHash(canonicalBytes, 0, hashedLength));
            sha1.Clear();
        }
        else {
            System.Security.Cryptography.SHA256Managed sha256 = new System.Security.Cryptography.SHA256Managed();
            hash = System.Convert.ToBase64String(sha256.ComputeHash(canonicalBytes, 0, hashedLength));
            sha256.Clear();
        }
        return hash;
    }
    /// <summary>
    /// For each parsed header, every entry of signedNames that equals its name ignoring case
    /// appends that entry and a separator to signedList and stores a copy of the header. A name
    /// listed twice is stored twice. Simple mode stores raw bytes; relaxed mode stores the
    /// lowercased name, a separator and the unfolded, compressed value.
    /// </summary>
    public static zdbwwhcj CanonicalizeHeaders(zdbwwhci headers, string canonicalization, string[] signedNames, ref string signedList) {
        zdbwwhcj result = new zdbwwhcj(2048);
        Canonicalization mode = Canonicalization.Relaxed;
        if (string.Compare(canonicalization, dbwwhdx.zwpxxbil(27791), true) == 0) {
            mode = Canonicalization.Simple;
        }
        System.Collections.ArrayList collected = new System.Collections.ArrayList();
        string name = "";
        string value = "";
        int headerLength = 0;
        // headers advances by headerLength each pass. The loop stops when parsing fails or when
        // the next two bytes match the end marker.
        while (zdbwwhds.zcamjbns(headers.zckogelm(), ref name, ref value, 0, ref headerLength)) {
            int count = signedNames.Length;
            for (int i = 0; i < count; i++) {
                string lowerName = signedNames[i].ToLower();
                if (string.Compare(signedNames[i], name, true) == 0) {
                    signedList = signedList + signedNames[i];
                    signedList = signedList + dbwwhdx.zwpxxbil(27781);
                    byte[] raw = new byte[headerLength];
                    System.Buffer.BlockCopy((System.Array)headers.zadqrogm, headers.zadqrogp, (System.Array)raw, 0, headerLength);
                    if (mode == Canonicalization.Simple) {
                        AddHeader(ref collected, lowerName, raw);
                    }
                    else {
                        zdbwwhcj unfolded = UnfoldHeader(raw);
                        zdbwwhcj relaxed = new zdbwwhcj();
                        relaxed.zibrlogm(lowerName);
                        relaxed.zibrlogm(dbwwhdx.zwpxxbil(27781));
                        zdbwwhci valueStart = (zdbwwhci)unfolded.zibrlogo();
                        // Skipping lowerName.Length bytes works because the name matched ignoring
                        // case. The colon (58), spaces and tabs are then skipped, so blanks around
                        // the colon disappear.
                        valueStart += lowerName.Length;
                        while (valueStart.zadqrogq == 58 || valueStart.zadqrogq == 32 || valueStart.zadqrogq == 9) {
                            valueStart++;
                        }
                        unfolded = CompressWhitespace(valueStart.zckogeli());
                        relaxed.zibrlogw(unfolded);
                        AddHeader(ref collected, lowerName, relaxed.zibrlogo());
                    }
                }
            }
            headers += headerLength;
            if (zdbwwhci.zckogeme(headers, dbwwhdx.zwpxxbil(27803), 2) == 0) {
                break;
            }
        }
        int total = collected.Count;
        result.zibrlogn();
        for (int i = 0; i < total; i++) {
            byte[] header = collected[i] as byte[];
            result.zibrlogr(header);
        }
        collected.Clear();
        // The joined headers get uniform line breaks before the two terminating appends.
        result = NormalizeLineBreaks(result.zibrlogo());
        result.zibrlogl(dbwwhdx.zwpxxbil(30380));
        result.zibrlogm(dbwwhdx.zwpxxbil(27803));
        return result;
    }
    /// <summary>
    /// These are native handles owned by the instance, where nonzero means live. certificateContext
    /// is supplied by the caller, and neither Release nor CreateHash frees it.
    /// </summary>
    private nint certificateContext = System.IntPtr.Zero;
    private nint provider = System.IntPtr.Zero;
    private nint hash = System.IntPtr.Zero;
    /// <summary>
    /// keySpec starts at 2, is overwritten when CreateHash acquires the provider, and is then
    /// passed to the signing calls.
    /// </summary>
    private uint keySpec = 2U;
    internal DkimSigner(nint certificate) {
        certificateContext = certificate;
    }
    public void Release() {
        // The hash is dropped before the provider it was created on.
        if (hash != System.IntPtr.Zero) {
            zdbwwhcp.zperdppe(hash);
            hash = System.IntPtr.Zero;
        }
        if (provider != System.IntPtr.Zero) {
            zdbwwhcp.zperdpoz(provider, 0U);
            provider = System.IntPtr.Zero;
        }
    }
    public void CreateHash(uint algorithm) {
        if (provider != System.IntPtr.Zero) {
            zdbwwhcp.zperdpoz(provider, 0U);
            provider = System.IntPtr.Zero;
        }
        // This call fills provider and keySpec from the certificate context. On failure it throws
        // with the error code read from zperdpoj.
        if (!zdbwwhcp.zperdpor(certificateContext, 0U, System.IntPtr.Zero, ref provider, ref keySpec, System.IntPtr.Zero)) {
            throw new System.ComponentModel.Win32Exception(zdbwwhcp.zperdpoj());
        }
        // For CalgSha256 the key is exported as a blob, using a size query with a null buffer and
        // then a fill. The blob is imported into a second provider opened by name, which replaces
        // the first, so hashing and signing run there.
        if (algorithm == CalgSha256) {
            nuint userKey = System.UIntPtr.Zero;
            if (!zdbwwhcp.zperdppi(provider, keySpec, ref userKey)) {
                throw new System.ComponentModel.Win32Exception();
            }
            uint blobLength = 0U;
            if (!zdbwwhcp.zperdppj(userKey, System.UIntPtr.Zero, zdbwwhcp.zxgnywhc, 0U, (byte[])null, ref blobLength)) {
                throw new System.ComponentModel.Win32Exception();
            }
            var buf = new byte[(int)blobLength];
            if (!zdbwwhcp.zperdppj(userKey, System.UIntPtr.Zero, zdbwwhcp.zxgnywhc, 0U, buf, ref blobLength)) {
                throw new System.ComponentModel.Win32Exception();
            }
            string providerName = dbwwhdx.zwpxxbil(31350);
            uint providerType = 24U;
            uint verifyContext = 4026531840U;
            uint newKeySet = 8U;
            nint aesProvider = System.IntPtr.Zero;
            if (!zdbwwhcp.zperdppk(ref aesProvider, null, providerName, providerType, verifyContext)) {
                // If the open fails, it is retried once with newKeySet OR'ed into the flags before
                // throwing.
                if (!zdbwwhcp.zperdppk(ref aesProvider, null, providerName, providerType, verifyContext | newKeySet)) {
                    throw new System.ComponentModel.Win32Exception();
                }
            }
            nuint importedKey = System.UIntPtr.Zero;
            if (!zdbwwhcp.zperdpph(aesProvider, buf, blobLength, System.UIntPtr.Zero, 0U, ref importedKey)) {
                throw new System.ComponentModel.Win32Exception();
            }
            zdbwwhcp.zperdppg(importedKey);
            zdbwwhcp.zperdppg(userKey);
            if (provider != System.IntPtr.Zero) {
                zdbwwhcp.zperdpoz(provider, 0U);
                provider = System.IntPtr.Zero;
            }
            provider = aesProvider;
        }
        // Any earlier hash is dropped, so repeated CreateHash calls start from an empty hash.
        if (hash != System.IntPtr.Zero) {
            zdbwwhcp.zperdppe(hash);
            hash = System.IntPtr.Zero;
        }
        if (!zdbwwhcp.zperdppa(provider, algorithm, System.IntPtr.Zero, 0U, ref hash)) {
            throw new System.ComponentModel.Win32Exception(zdbwwhcp.zperdpoj());
        }
    }
    /// <summary>
    /// Feeds bytes to the current hash, so CreateHash must have run first. A count of zero returns
    /// without touching the handle.
    /// </summary>
    public void HashData(byte[] data, int offset, int count) {
        if (count == 0) {
            return;
        }
        nint buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(count + 1);
        System.Runtime.InteropServices.Marshal.Copy(data, offset, buffer, count);
        bool succeeded = zdbwwhcp.zperdppb(hash, buffer, (uint)count, 0U);
        // The error code is read right after the call, before FreeHGlobal can change it.
        int error = zdbwwhcp.zperdpoj();
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        buffer = System.IntPtr.Zero;
        if (!succeeded) {
            throw new System.ComponentModel.Win32Exception(error);
        }
    }
    /// <summary>
    /// Uses a size query and then a fill, and the returned bytes are reversed before Base64
    /// encoding. For example, 01 02 03 becomes 03 02 01.
    /// </summary>
    public string SignHash() {
        uint size = 0U;
        byte[] reversed;
        if (!zdbwwhcp.zperdppd(hash, keySpec, System.IntPtr.Zero, 0U, System.IntPtr.Zero, ref size)) {
            throw new System.ComponentModel.Win32Exception(zdbwwhcp.zperdpoj());
        }
        nint buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)size + 1);
        if (!zdbwwhcp.zperdppd(hash, keySpec, System.IntPtr.Zero, 0U, buffer, ref size)) {
            int error = zdbwwhcp.zperdpoj();
            // The unmanaged buffer is freed before the exception is thrown.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            buffer = System.IntPtr.Zero;
            throw new System.ComponentModel.Win32Exception(error);
        }
        byte[] signature = new byte[(int)size];
        System.Runtime.InteropServices.Marshal.Copy(buffer, signature, 0, (int)size);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        buffer = System.IntPtr.Zero;
        reversed = new byte[(int)size];
        for (int i = 0; i < (long)size; i++) {
            reversed[i] = signature[(long)(size - 1U) - i];
        }
        return System.Convert.ToBase64String(reversed);
    }
    public static readonly uint CalgSha1 = 32772U;
    public static readonly uint CalgSha256 = 32780U;
    private enum Canonicalization
    {
        Simple = 0,
        Relaxed = 1,
    }
}
