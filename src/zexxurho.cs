/*
 * Builds canonical forms of a message body and of selected headers, and signs data with a
 * certificate's private key through native crypto calls. zqvrsrmj drops extra whitespace and
 * trailing empty lines from a body and returns a Base64 SHA-1 or SHA-256 digest, or a fixed string
 * when nothing remains. zqvrsrmk collects the requested headers, unfolds and compresses them in
 * relaxed mode, and joins them with normalized line breaks. An instance wraps a certificate
 * context and is driven in order: zqvrsrmm opens a provider and a hash, zqvrsrmn feeds bytes,
 * zqvrsrmo returns the Base64 signature, and zqvrsrml releases the handles. All four instance
 * methods share the cryptProv and hashHandle fields.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;


internal sealed class zexxurho
{
    /// <summary>
    /// Joins a header that spans several physical lines. Each time the marker string is found, the
    /// text before it is copied out with a suffix appended. The break bytes and any following
    /// spaces or tabs are skipped, and the scan then resumes at the next content.
    /// </summary>
    public static zexxurhd zqvrsrmf(byte[] data)
    {
        zexxurhc start, end;
        // Capacity is one byte more than the input so the copied text plus the closing strings
        // rarely forces a resize.
        zexxurhd result = new zexxurhd(data.Length + 1);
        end = null;
        start = (zexxurhc)data;

        while (true)
        {
            // A null result means no further marker exists, so the unscanned tail is appended
            // after the loop.
            if ((end = start.zkgkcbld(exxurir.zgmntffc(18768))) == null) break;

            zexxurhd text;
            text = new zexxurhd();
            text.zpsnrrtu(start, end - start);
            text.zpsnrrtm(exxurir.zgmntffc(18783));
            result.zpsnrrtx(text);

            // skip the line break
            for (; end.zourjhgx == 13 || end.zourjhgx == 10; end++) { }

            // the end of the data
            if (end.zourjhgu)
            {
                start = null;
                break;
            }

            // folded line
            if (end.zourjhgx == 32 || end.zourjhgx == 9)
            {
                end++;
                // A space or tab right after the break marks a continuation line, so a joining
                // string is written in place of the break.
                result.zpsnrrtn(exxurir.zgmntffc(18770));
            }

            if (end.zourjhgu)
            {
                start = null;
                break;
            }

            // Leading whitespace of the continuation is dropped; reaching the end here leaves
            // nothing to append.
            while (end.zourjhgx == 32 || end.zourjhgx == 9)
            {
                end++;
            }

            if (end.zourjhgu)
            {
                start = null;
                break;
            }

            start = end.zkgkcbkx(); // the next line starts here
        }

        // append the rest of the text
        if (start != null)
            result.zpsnrrtt(start);

        // Both closing strings are added even when no marker was found, so the output always ends
        // the same way.
        result.zpsnrrtm(exxurir.zgmntffc(18768));
        result.zpsnrrtn(exxurir.zgmntffc(18768));
        return result;
    }

    /// <summary>
    /// Empty input returns an empty buffer. Otherwise each found marker ends a piece of text, and
    /// the spaces and tabs after it are skipped. A replacement string is written only when content
    /// follows on the same line, so whitespace right before a CR or LF, or at the very end,
    /// disappears.
    /// </summary>
    private static zexxurhd CompressWhitespace(byte[] data)
    {
        zexxurhd result = new zexxurhd();
        zexxurhc source = (zexxurhc)data;

        if (source.zourjhgz == 0)
        {
            return result;
        }

        zexxurhc end = null;
        zexxurhc start = source.zkgkcbkx();

        // The update step sets start back to end, so a continue still resumes from the byte after
        // the skipped whitespace.
        for (; (end = start.zkgkcbld(exxurir.zgmntffc(18729))) != null; start = end)
        {
            result.zpsnrrtu(start, end - start);
            start = null;

            while (end.zourjhgx == 32 || end.zourjhgx == 9)
            {
                end++;
            }

            // start is already null here, so breaking at the end skips the tail append below.
            if (end.zourjhgu) break;

            if (end.zourjhgx == 13) continue;
            if (end.zourjhgx == 10) continue;

            result.zpsnrrtn(exxurir.zgmntffc(18745));
        }

        if (start != null)
        {
            result.zpsnrrtt(start);
        }

        return result;
    }

    /// <summary>
    /// Replaces every line break with one string. CR LF counts as one break, and a lone CR or a
    /// lone LF counts as one. For example, the bytes a CR b LF c CR LF d give a, b, c, d joined by
    /// three copies of the string.
    /// </summary>
    private static zexxurhd NormalizeLineBreaks(byte[] data)
    {
        zexxurhd emlhelper = new zexxurhd(data.Length + 1024);
        zexxurhc bmzhelper = (zexxurhc)data;
        zexxurhc fc = bmzhelper.zkgkcbkx();
        zexxurhc qc = fc.zkgkcbkx();
        zexxurhc limit = bmzhelper + data.Length;

        while (qc < limit)
        {
            if (qc.zourjhgx != 13 && qc.zourjhgx != 10)
            {
                qc++;
                continue;
            }

            emlhelper.zpsnrrtu(fc, qc - fc);
            emlhelper.zpsnrrtn(exxurir.zgmntffc(18719));
            fc = null;

            // A CR is checked for a following LF so the pair is consumed together instead of
            // producing two breaks.
            if (qc.zourjhgx == 13)
            {
                qc++;
                if (qc.zourjhgx == 10)
                {
                    qc++;
                }
            }
            else
            {
                qc++;
            }

            // When the input ends on a break, fc stays null and no tail is appended.
            if (qc >= limit) break;
            fc = qc.zkgkcbkx();
        }

        if (fc != null)
        {
            emlhelper.zpsnrrtt(fc);
        }

        return emlhelper;
    }

    /// <summary>
    /// Adds a header while keeping all entries with the same name together, newest first. Each
    /// existing entry that starts with name plus the separator is swapped with the carried value.
    /// Tracing [A1, B] and then adding A2 gives [A2, B, A1]; adding A3 next gives [A3, B, A2, A1].
    /// </summary>
    private static void AddHeader(ref ArrayList headers, string name, byte[] header)
    {
        int count = headers.Count;
        string prefix = name;
        prefix = prefix + exxurir.zgmntffc(18861);
        byte[] last = header;

        for (int i = 0; i < count; i++)
        {
            zexxurhc current = (zexxurhc)(headers[i] as byte[]);
            if (zexxurhc.zkgkcblp(current, prefix, prefix.Length) == 0)
            {
                headers[i] = last;
                last = current.zjctwvnu;
            }
        }

        headers.Add(last);
    }

    /// <summary>
    /// Returns the Base64 digest of the canonical body and sets hashedLength to the number of
    /// canonical bytes hashed. A bodyLength of -1 means all of them.
    /// </summary>
    public static string zqvrsrmj(byte[] body, int bodyLength, string canonicalization, uint hashAlgorithm, ref int hashedLength)
    {
        byte[] canonicalBody;
        zexxurhd buffer;
        int j;
        zexxurhc bmzhelper, fc, fi, lineStart;
        zexxurhd lineBreaks;
        string hashString = "";
        bool firstspace;
        Canonicalization td = Canonicalization.Relaxed;

        // The name is compared case-insensitively; any name that does not match falls back to
        // relaxed.
        if (string.Compare(canonicalization, exxurir.zgmntffc(18840), true) == 0)
        {
            td = Canonicalization.Simple;
        }

        bmzhelper = ((zexxurhc)body);
        bmzhelper = bmzhelper.zkgkcblh();
        // With no body or a zero length, a fixed string is returned for the chosen algorithm and
        // nothing is hashed.
        if ((bmzhelper == null) || (bodyLength == 0))
        {
            if ((hashAlgorithm == zexxurho.zgwfvhii) || (hashAlgorithm == 0))
            {
                hashString = exxurir.zgmntffc(18827);
            }
            else
            {
                hashString = exxurir.zgmntffc(19040);
            }
            hashedLength = 0;
            return hashString;
        }
        buffer = new zexxurhd(bmzhelper.zourjhgz + 20);

        firstspace = false;
        fc = bmzhelper.zkgkcbkx();
        j = bmzhelper.zourjhgz;
        fi = bmzhelper.zkgkcbkx() + j;

        // A pending space is written only before a byte that is not CR or LF. A run of spaces and
        // tabs at the very end is never written.
        if (td == Canonicalization.Relaxed)
        {
            // reduce every run of spaces and tabs to a single space, drop it before a line break
            while (fc < fi)
            {
                if ((fc.zourjhgx != 9) && (fc.zourjhgx != 32))
                {
                    if (firstspace)
                    {
                        firstspace = false;
                        if ((fc.zourjhgx != 13) && (fc.zourjhgx != 10))
                        {
                            buffer.zpsnrrtv(32);
                        }
                    }

                    // add the character
                    buffer.zpsnrrtv(fc.zourjhgx);
                }
                else
                {
                    firstspace = true;
                }

                fc++;
            }

            // The copy gets one spare byte, and j tracks the relaxed length because bmzhelper's
            // length no longer applies.
            body = new byte[buffer.zqiggfyv + 1];
            Buffer.BlockCopy(buffer.zlfaqocv, 0, body, 0, buffer.zqiggfyv);
            j = buffer.zqiggfyv;
        }
        else
        {
            // simple canonicalization, do not modify the body
            body = bmzhelper.zkgkcbkt();
        }

        // drop the empty lines at the end of the body
        fc = (zexxurhc)body;
        fi = fc.zkgkcbkx() + j;
        lineStart = fc.zkgkcbkx();
        buffer.zpsnrrto();
        lineBreaks = new zexxurhd();

        // Every break, whether CR, LF or CR LF, adds one string to lineBreaks. These are moved
        // into buffer only when a non-break byte follows, so breaks at the end of the body stay
        // pending.
        while (fc < fi)
        {
            if ((fc.zourjhgx == 13) || (fc.zourjhgx == 10))
            {
                if (lineStart != null)
                {
                    if ((fc - lineStart) > 0)
                    {
                        buffer.zpsnrrtu(lineStart, fc - lineStart);
                    }
                }
                lineBreaks.zpsnrrtn(exxurir.zgmntffc(18995));
                lineStart = null;

                if (fc.zourjhgx == 13)
                {
                    fc++;
                    if (fc >= fi) break;
                    if (fc.zourjhgx == 10)
                    {
                        fc++;
                    }
                    if (fc >= fi) break;
                }
                else
                {
                    fc++;
                    if (fc >= fi) break;
                }

                if ((fc.zourjhgx != 13) && (fc.zourjhgx != 10))
                {
                    buffer.zpsnrrtx(lineBreaks);
                    lineBreaks.zpsnrrto();
                    lineStart = fc.zkgkcbkx();
                }
            }
            else
            {
                fc++;
            }
        }

        // A last line without a break after it is written as is.
        if (lineStart != null)
        {
            buffer.zpsnrrtu(lineStart, fc - lineStart);
        }

        // A body made only of whitespace and breaks gives the same fixed string as an empty body.
        if (buffer.zqiggfyv == 0)
        {
            if ((hashAlgorithm == zexxurho.zgwfvhii) || (hashAlgorithm == 0))
            {
                hashString = exxurir.zgmntffc(18827);
            }
            else
            {
                hashString = exxurir.zgmntffc(19040);
            }
            hashedLength = 0;
            return hashString;
        }

        // Any trailing run of empty lines shrinks to one break. For example, ab followed by three
        // CR LF pairs becomes ab plus one break string.
        if (lineBreaks.zqiggfyv > 0)
        {
            buffer.zpsnrrtn(exxurir.zgmntffc(18995));
        }

        canonicalBody = buffer.zpsnrrtp();
        if (bodyLength != -1)
        {
            hashedLength = bodyLength > canonicalBody.Length ? canonicalBody.Length : bodyLength;
            // The limit is moved forward one byte so it never ends between CR and LF. For the
            // 6-byte body ab CR LF cd with bodyLength 3, byte 2 is CR and byte 3 is LF, so 4 bytes
            // are hashed.
            if ((canonicalBody[hashedLength - 1] == '\r') && (hashedLength < canonicalBody.Length) && (canonicalBody[hashedLength] == '\n'))
            {
                hashedLength = hashedLength + 1;
            }
        }
        else
        {
            hashedLength = canonicalBody.Length;
        }

        // zgwfvhii or 0 selects SHA-1; any other value selects SHA-256.
        if ((hashAlgorithm == zexxurho.zgwfvhii) || (hashAlgorithm == 0))
        {
            SHA1Managed sha1 = new SHA1Managed();
            hashString = Convert.ToBase64String(sha1.ComputeHash(canonicalBody, 0, hashedLength));
            sha1.Clear();
        }
        else
        {
            SHA256Managed sha256 = new SHA256Managed();
            hashString = Convert.ToBase64String(sha256.ComputeHash(canonicalBody, 0, hashedLength));
            sha256.Clear();
        }

        return hashString;
    }

    /// <summary>
    /// Walks the raw header block one header at a time. Every entry in headerNames that matches the
    /// parsed name case-insensitively adds that name and a separator to signedHeaders and a
    /// canonical copy to the pool. Parsing stops when the next two bytes equal the closing string.
    /// </summary>
    public static zexxurhd zqvrsrmk(zexxurhc header, string canonicalization, string[] headerNames, ref string signedHeaders)
    {
        string gets, hkey = "", hval = "";
        int hlen = 0;
        Canonicalization td = Canonicalization.Relaxed;
        zexxurhd retn = new zexxurhd(2048);
        byte[] hdata;
        zexxurhd unfolded, line;
        zexxurhc value;

        if (string.Compare(canonicalization, exxurir.zgmntffc(19733), true) == 0)
        {
            td = Canonicalization.Simple;
        }

        ArrayList hpool = new ArrayList();

        while (zexxurim.zuayuryw(header.zkgkcbkx(), ref hkey, ref hval, 0, ref hlen))
        {
            for (int i = 0; i < headerNames.Length; i++)
            {
                gets = headerNames[i].ToLower();

                if (string.Compare(headerNames[i], hkey, true) == 0)
                {
                    signedHeaders = signedHeaders + headerNames[i];
                    signedHeaders = signedHeaders + exxurir.zgmntffc(20071);

                    hdata = new byte[hlen];
                    // hlen bytes are copied from the cursor's current offset, so the copy covers
                    // the whole parsed header.
                    Buffer.BlockCopy(header.zourjhgt, header.zourjhgw, hdata, 0, hlen);

                    if (td == Canonicalization.Simple)
                    {
                        AddHeader(ref hpool, gets, hdata);
                    }
                    else
                    {
                        // Relaxed mode unfolds the header and writes it under the lowercased name.
                        // It then skips as many bytes as the name has, plus the following colons,
                        // spaces and tabs, and compresses whitespace in the rest.
                        unfolded = zqvrsrmf(hdata);
                        line = new zexxurhd();
                        line.zpsnrrtn(gets);
                        line.zpsnrrtn(exxurir.zgmntffc(20071));
                        value = (zexxurhc)unfolded.zpsnrrtp();
                        value += gets.Length;
                        while (value.zourjhgx == 58 || (value.zourjhgx == 32 || value.zourjhgx == 9))
                        {
                            value++;
                        }
                        unfolded = CompressWhitespace(value.zkgkcbkt());
                        line.zpsnrrtx(unfolded);
                        AddHeader(ref hpool, gets, line.zpsnrrtp());
                    }
                }
            }

            // Moves the cursor past the whole header whether or not it matched.
            header += hlen;
            if (zexxurhc.zkgkcblp(header, exxurir.zgmntffc(20030), 2) == 0)
            {
                break;
            }
        }

        int size = hpool.Count;
        retn.zpsnrrto();

        for (int pa = 0; pa < size; pa++)
        {
            hdata = hpool[pa] as byte[];
            retn.zpsnrrts(hdata);
        }

        hpool.Clear();

        // The joined headers are run through NormalizeLineBreaks before the two closing strings
        // are added.
        retn = NormalizeLineBreaks(retn.zpsnrrtp());
        retn.zpsnrrtm(exxurir.zgmntffc(20019));
        retn.zpsnrrtn(exxurir.zgmntffc(20030));
        return retn;
    }

    /// <summary>
    /// Native handles owned by this instance: cryptProv and hashHandle are set by zqvrsrmm and
    /// released by zqvrsrml.
    /// </summary>
    private IntPtr certContext = IntPtr.Zero;
    private IntPtr cryptProv = IntPtr.Zero;
    private IntPtr hashHandle = IntPtr.Zero;
    /// <summary>
    /// Key spec passed to the acquire call and to signing; the acquire call can overwrite it.
    /// </summary>
    private uint keySpec = 2u;

    internal zexxurho(IntPtr certContext)
    {
        this.certContext = certContext;
    }

    /// <summary>
    /// Releases the hash handle before the provider and zeroes both, so a second call does nothing.
    /// </summary>
    public void zqvrsrml()
    {
        if (hashHandle != IntPtr.Zero)
        {
            zexxurhj.zobkvphg(hashHandle);
            hashHandle = IntPtr.Zero;
        }

        if (cryptProv != IntPtr.Zero)
        {
            zexxurhj.zobkvphb(cryptProv, 0u);
            cryptProv = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Must run before zqvrsrmn and zqvrsrmo. Any previous provider and hash are released first, so
    /// calling it again starts a fresh hash.
    /// </summary>
    public void zqvrsrmm(uint dwHashType)
    {
        if (cryptProv != IntPtr.Zero)
        {
            zexxurhj.zobkvphb(cryptProv, 0u);
            cryptProv = IntPtr.Zero;
        }

        if (!zexxurhj.zobkvpgt(certContext, 0u, IntPtr.Zero, ref cryptProv, ref keySpec, IntPtr.Zero))
        {
            throw new Win32Exception(zexxurhj.zobkvpgl());
        }

        // For zgwfvhij, the private key is exported and imported into a second provider, which
        // then replaces cryptProv.
        if (dwHashType == zgwfvhij)
        {
            // move the private key to a provider that supports SHA-256
            UIntPtr userKey = UIntPtr.Zero;
            if (!zexxurhj.zobkvphk(cryptProv, keySpec, ref userKey))
            {
                throw new Win32Exception();
            }

            byte[] keyBlob = null;
            uint blobLength = 0u;
            // The first export call passes no buffer and only fills blobLength; the second call
            // fills the buffer sized from it.
            if (!zexxurhj.zobkvphl(userKey, UIntPtr.Zero, zexxurhj.zieoddbq, 0u, keyBlob, ref blobLength))
            {
                throw new Win32Exception();
            }

            keyBlob = new byte[(int)blobLength];
            if (!zexxurhj.zobkvphl(userKey, UIntPtr.Zero, zexxurhj.zieoddbq, 0u, keyBlob, ref blobLength))
            {
                throw new Win32Exception();
            }

            string providerName = exxurir.zgmntffc(20170);
            uint providerType = 24u;
            uint newKeySet = 8u;
            uint verifyContext = 4026531840u;
            IntPtr aesProv = IntPtr.Zero;

            // If opening the named provider fails, the call is retried once with the extra flag;
            // if both fail, an exception is thrown.
            if (!zexxurhj.zobkvphm(ref aesProv, null, providerName, providerType, verifyContext))
            {
                if (!zexxurhj.zobkvphm(ref aesProv, null, providerName, providerType, verifyContext | newKeySet))
                {
                    throw new Win32Exception();
                }
            }

            UIntPtr importedKey = UIntPtr.Zero;
            if (!zexxurhj.zobkvphj(aesProv, keyBlob, blobLength, UIntPtr.Zero, 0u, ref importedKey))
            {
                throw new Win32Exception();
            }

            // Both key handles are released once the import is done; the new provider handle stays
            // in aesProv.
            zexxurhj.zobkvphi(importedKey);
            zexxurhj.zobkvphi(userKey);

            if (cryptProv != IntPtr.Zero)
            {
                zexxurhj.zobkvphb(cryptProv, 0u);
                cryptProv = IntPtr.Zero;
            }

            cryptProv = aesProv;
        }

        if (hashHandle != IntPtr.Zero)
        {
            zexxurhj.zobkvphg(hashHandle);
            hashHandle = IntPtr.Zero;
        }

        // The hash is created on whichever provider is current, either the certificate's own or
        // the imported one.
        if (!zexxurhj.zobkvphc(cryptProv, dwHashType, IntPtr.Zero, 0u, ref hashHandle))
        {
            throw new Win32Exception(zexxurhj.zobkvpgl());
        }
    }

    /// <summary>
    /// Copies the range into unmanaged memory and adds it to the open hash; zero-length input is
    /// ignored.
    /// </summary>
    public void zqvrsrmn(byte[] data, int pos, int dlen)
    {
        if (dlen == 0)
            return;

        IntPtr pbData = Marshal.AllocHGlobal(dlen + 1);
        Marshal.Copy(data, pos, pbData, dlen);
        bool b = zexxurhj.zobkvphd(hashHandle, pbData, (uint)dlen, 0u);
        // The error code is read before the memory is freed, so the thrown exception reports the
        // hashing call's failure.
        int error = zexxurhj.zobkvpgl();
        Marshal.FreeHGlobal(pbData);
        pbData = IntPtr.Zero;
        if (!b)
        {
            throw new Win32Exception(error);
        }
    }

    public string zqvrsrmo()
    {
        uint dwDataLen = 0;

        // The first call passes no buffer and only learns the signature length; the second call
        // fills a buffer of that size.
        if (!zexxurhj.zobkvphf(hashHandle, keySpec, IntPtr.Zero, 0u, IntPtr.Zero, ref dwDataLen))
        {
            throw new Win32Exception(zexxurhj.zobkvpgl());
        }

        IntPtr pbData = Marshal.AllocHGlobal((int)dwDataLen + 1);
        if (!zexxurhj.zobkvphf(hashHandle, keySpec, IntPtr.Zero, 0u, pbData, ref dwDataLen))
        {
            int error = zexxurhj.zobkvpgl();
            Marshal.FreeHGlobal(pbData);
            pbData = IntPtr.Zero;
            throw new Win32Exception(error);
        }

        byte[] signature = new byte[(int)dwDataLen];
        Marshal.Copy(pbData, signature, 0, (int)dwDataLen);
        Marshal.FreeHGlobal(pbData);
        pbData = IntPtr.Zero;

        // the signature comes back in reverse byte order
        byte[] bret = new byte[(int)dwDataLen];
        for (int n = 0; n < dwDataLen; n++)
        {
            bret[n] = signature[(int)dwDataLen - 1 - n];
        }

        return Convert.ToBase64String(bret);
    }

    /// <summary>
    /// zgwfvhii selects SHA-1 in zqvrsrmj; zgwfvhij makes zqvrsrmm move the key to a provider that
    /// supports SHA-256.
    /// </summary>
    public static readonly uint zgwfvhii = 32772u;
    public static readonly uint zgwfvhij = 32780u;

    /// <summary>
    /// Both canonicalizing methods start from Relaxed and switch to Simple only on a name match.
    /// </summary>
    private enum Canonicalization : int
    {
        Simple = 0,
        Relaxed = 1,
    }
}
