/*
 * Canonicalizes message headers and body in "simple" or "relaxed" mode, hashes the body with
 * managed SHA-1 or SHA-256, and signs with a certificate's private key through native handle
 * calls. CanonicalizeHeaders picks the fields named in signedHeaders. In relaxed mode it passes
 * each one through UnfoldHeader and CompressWhitespace, orders them with SetHeader and finishes
 * with NormalizeLineBreaks. ComputeBodyHash does its own whitespace and blank-line handling. The
 * instance side shares hProv, hHash and keySpec and needs this order: construct with a certificate
 * context, CreateHash, HashData any number of times, SignHash, then Release.
 */
using System;

internal sealed class DkimSigner
{
    /// <summary>
    /// Joins a field's folded lines into one line. Each pass copies the text up to the next CR or
    /// LF, trims trailing CR, LF, tab and space, and skips the break. It adds one space when the
    /// next line starts with a blank, and skips that line's leading blanks. Example: "Subject: a
    /// \r\n\t b\r\n" becomes "Subject: a", then " ", then "b", ending as "Subject: a b\r\n".
    /// </summary>
    public static zdtyiwbb UnfoldHeader(byte[] rawField)
    {
        zdtyiwba rawStr = (zdtyiwba)rawField;

        zdtyiwbb newMsgHeader = new zdtyiwbb(rawField.Length + 1);

        zdtyiwba endlineTag = null;

        while ((endlineTag = rawStr.zepvkpcd("\r\n")) != null)
        {
            zdtyiwbb strLine = new zdtyiwbb();
            strLine.zyhmcfkt(rawStr, endlineTag - rawStr);
            strLine.zyhmcfkl("\r\n\t ");
            newMsgHeader.zyhmcfkw(strLine);

            while (endlineTag.zybiriju == '\r' ||
                    endlineTag.zybiriju == '\n') endlineTag++;

            // Input that ends right after a break leaves nothing to carry, so rawStr is cleared
            // and the final append is skipped.
            if (endlineTag.zybirijr)
            {
                rawStr = null;
                break;
            }

            if (endlineTag.zybiriju == ' ' || endlineTag.zybiriju == '\t')
            {
                endlineTag++;
                newMsgHeader.zyhmcfkm(" ");

                if (endlineTag.zybirijr)
                {
                    rawStr = null;
                    break;
                }
            }
            else
            {
                if (endlineTag.zybirijr)
                {
                    rawStr = null;
                    break;
                }
            }

            while (endlineTag.zybiriju == ' ' || endlineTag.zybiriju == '\t')
            {
                endlineTag++;
            }

            if (endlineTag.zybirijr)
            {
                rawStr = null;
                break;
            }

            // The next pass starts at the first non-blank character of the continuation line.
            rawStr = endlineTag.zepvkpbx();
        }

        // Text after the last break, or the whole input when it has no break, is added unchanged.
        if (rawStr != null) newMsgHeader.zyhmcfks(rawStr);

        // Any line-break characters at the end are removed and exactly one CRLF is put back, so
        // fields can be concatenated.
        newMsgHeader.zyhmcfkl("\r\n");
        newMsgHeader.zyhmcfkm("\r\n");
        return newMsgHeader;
    }

    /// <summary>
    /// Collapses each run of spaces and tabs to one space, and drops a run that ends the input or
    /// is followed by CR or LF. Example: "a \t b  \r\n" becomes "a b\r\n". Empty input gives an
    /// empty buffer.
    /// </summary>
    private static zdtyiwbb CompressWhitespace(byte[] rawValue)
    {
        zdtyiwbb header = new zdtyiwbb();
        zdtyiwba msgstr = (zdtyiwba)rawValue;

        if (msgstr.zybirijw == 0)
            return header;

        zdtyiwba endlineTag = null;

        zdtyiwba line = msgstr.zepvkpbx();

        while ((endlineTag = line.zepvkpcd(" \t")) != null)
        {
            header.zyhmcfkt(line, endlineTag - line);
            // Cleared so that a run reaching the end of input leaves nothing for the final append.
            line = null;

            while (endlineTag.zybiriju == ' ' ||
                    endlineTag.zybiriju == '\t') endlineTag++;

            if (endlineTag.zybirijr)
            {
                break;
            }

            if (endlineTag.zybiriju != '\n')
            {
                if (endlineTag.zybiriju != '\r')
                {
                    header.zyhmcfkm(" ");
                }
            }

            line = endlineTag;
        }

        if (line != null) header.zyhmcfks(line);
        return header;
    }

    /// <summary>
    /// Rewrites line breaks as CRLF: a lone CR, a lone LF and a CR followed by LF each become one
    /// CRLF, so "a\rb\nc\r\nd" becomes "a\r\nb\r\nc\r\nd". The extra 1024 bytes of capacity leave
    /// room for one-byte breaks growing to two.
    /// </summary>
    private static zdtyiwbb NormalizeLineBreaks(byte[] rawHeader)
    {
        zdtyiwbb foldingHeader = new zdtyiwbb(rawHeader.Length + 1024);

        zdtyiwba origHeader = (zdtyiwba)rawHeader;

        zdtyiwba lineStart = origHeader.zepvkpbx();

        // Scanning cursor; lineStart marks the first byte not yet copied.
        zdtyiwba crlfand1byte = lineStart.zepvkpbx();

        zdtyiwba origHeaderEnd = origHeader + rawHeader.Length;

        while (crlfand1byte < origHeaderEnd)
        {
            if (crlfand1byte.zybiriju != '\r' && crlfand1byte.zybiriju != '\n')
            {
                crlfand1byte++;
                continue;
            }

            foldingHeader.zyhmcfkt(lineStart, crlfand1byte - lineStart);
            foldingHeader.zyhmcfkm("\r\n");
            lineStart = null;

            // A CR takes a following LF with it, so the pair yields one CRLF.
            if (crlfand1byte.zybiriju == '\r')
            {
                crlfand1byte++;

                if (crlfand1byte >= origHeaderEnd)
                    break;

                if (crlfand1byte.zybiriju == '\n')
                {
                    crlfand1byte++;
                }
            }
            else
            {
                crlfand1byte++;
            }

            // A break at the very end leaves lineStart null, so nothing more is appended.
            if (crlfand1byte >= origHeaderEnd)
                break;

            lineStart = crlfand1byte.zepvkpbx();
        }

        if (lineStart != null) foldingHeader.zyhmcfks(lineStart);
        return foldingHeader;
    }

    /// <summary>
    /// Adds an entry to strLines. Each existing entry whose first bytes equal optExtName plus a
    /// colon takes the carried value and passes its old bytes on, and the last carried value is
    /// appended. Occurrences of a name end up newest first, and other names keep their slots: [B,
    /// A1] plus A2 gives [B, A2, A1].
    /// </summary>
    private static void SetHeader(
        ref System.Collections.ArrayList strLines,
        string optExtName, byte[] optExtValue)
    {
        int number = strLines.Count;
        string fieldname = optExtName;
        fieldname += ":";
        byte[] value = optExtValue;

        for (int i = 0; i < number; i++)
        {
            zdtyiwba line = (zdtyiwba)(strLines[i] as byte[]);

            if (zdtyiwba.zepvkpcp(
                      line,
                      fieldname,
                      fieldname.Length) == 0)
            {
                strLines[i] = value;
                value = line.zdvojstk;
            }
        }

        strLines.Add(value);
    }

    /// <summary>
    /// Canonicalizes a body and returns its base64 digest, setting hashedLength to the number of
    /// canonical bytes hashed. "simple" in any letter case selects simple mode; any other value
    /// selects relaxed. A bodyLength of -1 hashes everything, and a positive value caps the count.
    /// </summary>
    public static string ComputeBodyHash(
        byte[] body,
        int bodyLength,
        string canonicalization,
        uint algId,
        ref int hashedLength)
    {
        CanonType canontype = CanonType.Relaxed;

        if (String.Compare(canonicalization, "simple", true) == 0)
            canontype = CanonType.Simple;

        string base64hashvalue = "";

        zdtyiwba rawMsg = (zdtyiwba)body;

        rawMsg = rawMsg.zepvkpch();

        // With nothing to hash, a fixed base64 value per algorithm is returned and hashedLength is
        // 0. Here and below, algId 0 counts as SHA-1.
        if (rawMsg == null || bodyLength == 0)
        {
            if (algId == CalgSha1 || algId == 0)
            {
                base64hashvalue = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
            }
            else
            {
                base64hashvalue = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
            }

            hashedLength = 0;
            return base64hashvalue;
        }

        zdtyiwbb rawBody = new zdtyiwbb(rawMsg.zybirijw + 20);

        bool trimedspace = false;
        zdtyiwba curpos = rawMsg.zepvkpbx();
        int lastspace = rawMsg.zybirijw;
        zdtyiwba mailEnd = rawMsg.zepvkpbx() + lastspace;

        // Relaxed mode first turns each run of spaces and tabs into one space, and drops a run
        // that is followed by CR or LF or ends the data.
        if (canontype == CanonType.Relaxed)
        {
            while (curpos < mailEnd)
            {
                if (curpos.zybiriju == '\t' || curpos.zybiriju == ' ')
                {
                    trimedspace = true;
                }
                else
                {
                    if (trimedspace)
                    {
                        trimedspace = false;

                        if (!(curpos.zybiriju == '\r' || curpos.zybiriju == '\n'))
                            rawBody.zyhmcfku((byte)' ');
                    }

                    rawBody.zyhmcfku(curpos.zybiriju);
                }

                curpos++;
            }

            // The copy gets one spare byte. lastspace keeps the real length, so the spare byte is
            // never scanned.
            body = new byte[rawBody.zqwgljru + 1];
            System.Buffer.BlockCopy(rawBody.ztswkcpv, 0, body, 0, rawBody.zqwgljru);
            lastspace = rawBody.zqwgljru;
        }
        else
        {
            // Simple mode keeps the bytes unchanged, and lastspace keeps the original length.
            body = rawMsg.zepvkpbt();
        }

        rawMsg = (zdtyiwba)body;

        zdtyiwba bodyEnd = rawMsg.zepvkpbx() + lastspace;
        zdtyiwba fieldcurpoint = rawMsg.zepvkpbx();
        // rawBody is emptied and reused to collect the line pass.
        rawBody.zyhmcfkn();

        // empty lines are kept back until a non-empty line follows
        zdtyiwbb pendingLines = new zdtyiwbb();

        // Each CR, LF or CRLF ends a line. The line's text goes straight to rawBody, while its
        // CRLF waits in pendingLines until a non-empty line starts. Example:
        // "a\r\n\r\nb\r\n\r\n\r\n" yields "a\r\n\r\nb" here and "a\r\n\r\nb\r\n" after the step
        // below.
        while (rawMsg < bodyEnd)
        {
            if (!(rawMsg.zybiriju == '\r' || rawMsg.zybiriju == '\n'))
            {
                rawMsg++;
                continue;
            }

            // save old line feed
            if (fieldcurpoint != null)
            {
                if ((rawMsg - fieldcurpoint) > 0)
                {
                    rawBody.zyhmcfkt(fieldcurpoint, rawMsg - fieldcurpoint);
                }
            }

            pendingLines.zyhmcfkm("\r\n");
            fieldcurpoint = null;

            // CRLF counts as one break. A break at the end of the data stops the loop with its
            // CRLF still pending.
            if (rawMsg.zybiriju == '\r')
            {
                rawMsg++;

                if (rawMsg >= bodyEnd)
                {
                    break;
                }

                if (rawMsg.zybiriju == '\n')
                {
                    rawMsg++;
                }

                if (rawMsg >= bodyEnd)
                {
                    break;
                }
            }
            else
            {
                rawMsg++;

                if (rawMsg >= bodyEnd)
                {
                    break;
                }
            }

            // Only a non-break character flushes the pending CRLFs and starts a new line; another
            // break is an empty line, which stays pending.
            if (!(rawMsg.zybiriju == '\r' || rawMsg.zybiriju == '\n'))
            {
                rawBody.zyhmcfkw(pendingLines);
                pendingLines.zyhmcfkn();
                fieldcurpoint = rawMsg.zepvkpbx();
            }
        }

        // A last line without a break is copied without adding a CRLF.
        if (fieldcurpoint != null)
        {
            rawBody.zyhmcfkt(fieldcurpoint, rawMsg - fieldcurpoint);
        }

        // A body of only line breaks, or in relaxed mode only whitespace and breaks, gets the same
        // fixed value as an empty body.
        if (rawBody.zqwgljru == 0)
        {
            if (algId == CalgSha1 || algId == 0)
            {
                base64hashvalue = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
            }
            else
            {
                base64hashvalue = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
            }

            hashedLength = 0;
            return base64hashvalue;
        }

        if (pendingLines.zqwgljru > 0)
        {
            // trailing empty lines are reduced to one CRLF
            rawBody.zyhmcfkm("\r\n");
        }

        byte[] mimeMsg = rawBody.zyhmcfko();

        // A cut that falls between a CR and its LF moves one byte on. Canonical "ab\r\ncd" with
        // bodyLength 3 gives hashedLength 4. A bodyLength larger than the data is capped at its
        // length.
        if (bodyLength != -1)
        {
            hashedLength = bodyLength > mimeMsg.Length ? mimeMsg.Length : bodyLength;

            // trim unuse last CRLHF.
            if (mimeMsg[hashedLength - 1] == '\r' &&
                (hashedLength < mimeMsg.Length) &&
                (mimeMsg[hashedLength] == '\n'))
            {
                hashedLength++;
            }
        }
        else
        {
            hashedLength = mimeMsg.Length;
        }

        // CalgSha1 or 0 selects SHA-1, and every other algId selects SHA-256.
        if (algId == CalgSha1 || algId == 0)
        {
            System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed();
            base64hashvalue = System.Convert.ToBase64String(sha1.ComputeHash(mimeMsg, 0, hashedLength));
            sha1.Clear();
        }
        else
        {
            System.Security.Cryptography.SHA256Managed sha2 = new System.Security.Cryptography.SHA256Managed();
            base64hashvalue = System.Convert.ToBase64String(sha2.ComputeHash(mimeMsg, 0, hashedLength));
            sha2.Clear();
        }

        return base64hashvalue;
    }

    /// <summary>
    /// Builds the header block to sign and appends "Name:" to headerList, spelled as in
    /// signedHeaders, for each field included. Fields are read until the empty line that ends the
    /// headers. Each field whose name matches a signedHeaders entry, ignoring case, is stored under
    /// the lowercased name through SetHeader. A name listed twice adds the same field twice.
    /// </summary>
    public static zdtyiwbb CanonicalizeHeaders(
        zdtyiwba rawMsg,
        string canonicalization,
        string[] signedHeaders,
        ref string headerList)
    {
        zdtyiwbb foldingHeader = new zdtyiwbb(2048);

        CanonType canontype = CanonType.Relaxed;

        if (String.Compare(canonicalization, "simple", true) == 0)
            canontype = CanonType.Simple;

        System.Collections.ArrayList strHeaders = new System.Collections.ArrayList();

        string bktype = "";
        string bkvalue = "";
        int fieldLength = 0;

        // get all normal header field.
        while (zdtyiwcj.zemtephu(rawMsg.zepvkpbx(), ref bktype, ref bkvalue,
                                 0, ref fieldLength))
        {
            for (int i = 0; i < signedHeaders.Length; i++)
            {
                string fieldname = signedHeaders[i].ToLower();

                if (String.Compare(signedHeaders[i], bktype, true) != 0)
                    continue;

                headerList += signedHeaders[i];
                headerList += ":";

                // Simple mode stores these raw bytes. Relaxed mode unfolds them and writes the
                // lowercased name, a colon and the compressed value.
                byte[] rawField = new byte[fieldLength];
                System.Buffer.BlockCopy(rawMsg.zybirijq, rawMsg.zybirijt, rawField, 0, fieldLength);

                switch (canontype)
                {
                    case CanonType.Simple:
                        SetHeader(ref strHeaders, fieldname, rawField);
                        break;
                    default:
                        zdtyiwbb fieldvalue = UnfoldHeader(rawField);

                        zdtyiwbb normalHeader = new zdtyiwbb();
                        normalHeader.zyhmcfkm(fieldname);
                        normalHeader.zyhmcfkm(":");

                        zdtyiwba startCur = (zdtyiwba)fieldvalue.zyhmcfko();
                        // The cursor skips as many bytes as the name has, then any colons, spaces
                        // and tabs, leaving it at the value.
                        startCur += fieldname.Length;

                        while (startCur.zybiriju == ':' ||
                               startCur.zybiriju == ' ' ||
                               startCur.zybiriju == '\t') startCur++;

                        fieldvalue = CompressWhitespace(startCur.zepvkpbt());
                        normalHeader.zyhmcfkw(fieldvalue);

                        SetHeader(
                            ref strHeaders, fieldname,
                            normalHeader.zyhmcfko());
                        break;
                }
            }

            // The cursor moves past the field; a CRLF right there is the empty line after the last
            // header and ends the scan.
            rawMsg += fieldLength;

            // check header last ending.
            if (zdtyiwba.zepvkpcp(rawMsg, "\r\n", 2) == 0)
                break;
        }

        int number = strHeaders.Count;
        foldingHeader.zyhmcfkn();

        for (int i = 0; i < number; i++)
        {
            byte[] rawheader = strHeaders[i] as byte[];
            foldingHeader.zyhmcfkr(rawheader);
        }

        strHeaders.Clear();

        // Breaks are made CRLF, trailing breaks and blanks are trimmed, and exactly one CRLF ends
        // the block.
        foldingHeader = NormalizeLineBreaks(foldingHeader.zyhmcfko());
        foldingHeader.zyhmcfkl("\r\n \t");
        foldingHeader.zyhmcfkm("\r\n");

        return foldingHeader;
    }

    /// <summary>
    /// Certificate context from the constructor; Release does not free it.
    /// </summary>
    private nint hCertContext = System.IntPtr.Zero;
    /// <summary>
    /// Provider handle from the certificate, or the RSA-AES provider for SHA-256. CreateHash
    /// replaces it and Release frees it.
    /// </summary>
    private nint hProv = System.IntPtr.Zero;
    private nint hHash = System.IntPtr.Zero;
    /// <summary>
    /// Updated by the acquiring call and then used for key lookup and signing.
    /// </summary>
    private uint keySpec = (uint)2;

    internal DkimSigner(nint certContext)
    {
        hCertContext = certContext;
    }

    /// <summary>
    /// Destroys the hash before releasing the provider it was created on, and zeroes each handle so
    /// a second call does nothing.
    /// </summary>
    public void Release()
    {
        if (hHash != System.IntPtr.Zero)
        {
            zdtyiwbh.zjufnpcr(hHash); // CryptDestroyHash
            hHash = System.IntPtr.Zero;
        }

        if (hProv != System.IntPtr.Zero)
        {
            zdtyiwbh.zjufnpcm(hProv, 0);
            hProv = System.IntPtr.Zero;
        }
    }

    /// <summary>
    /// Acquires a provider and key for the certificate, then creates a fresh hash object of algId
    /// on it; a repeat call replaces both. Any failing native call throws Win32Exception.
    /// </summary>
    public void CreateHash(uint algId)
    {
        if (hProv != System.IntPtr.Zero)
        {
            zdtyiwbh.zjufnpcm(hProv, 0);
            hProv = System.IntPtr.Zero;
        }

        if (!zdtyiwbh.zjufnpce(
                hCertContext,
                0,
                System.IntPtr.Zero,
                ref hProv,
                ref keySpec,
                System.IntPtr.Zero))
        {
            throw new System.ComponentModel.Win32Exception(
                zdtyiwbh.zjufnpbw());
        }

        // For CalgSha256 the key is moved to a provider opened by name with type 24, and the hash
        // below is created on that provider.
        if (algId == CalgSha256)
        {
            nuint hRealProv = System.UIntPtr.Zero;

            if (!zdtyiwbh.zjufnpcv(hProv, keySpec, ref hRealProv))
            {
                throw new System.ComponentModel.Win32Exception();
            }

            byte[] rsaaesName = null;
            uint slen = 0;

            // The call with a null buffer only sets slen to the size needed; the second call fills
            // a buffer of that size.
            if (!zdtyiwbh.zjufnpcw(
                       hRealProv,
                       System.UIntPtr.Zero,
                       zdtyiwbh.zvnyorpf,
                       0,
                       rsaaesName,
                       ref slen))
            {
                throw new System.ComponentModel.Win32Exception();
            }

            rsaaesName = new byte[slen];

            if (!zdtyiwbh.zjufnpcw(
                       hRealProv,
                       System.UIntPtr.Zero,
                       zdtyiwbh.zvnyorpf,
                       0,
                       rsaaesName,
                       ref slen))
            {
                throw new System.ComponentModel.Win32Exception();
            }

            string rsaaes = "Microsoft Enhanced RSA and AES Cryptographic Provider";

            uint crytoType = 24u; // RSA-AES

            uint Flags = 4026531840;

            nint new_provider = System.IntPtr.Zero;

            // If opening fails, it is tried once more with 8 ORed into Flags before throwing.
            if (!zdtyiwbh.zjufnpcx(
                    ref new_provider,
                    null,
                    rsaaes,
                    crytoType,
                    Flags))
            {
                if (!zdtyiwbh.zjufnpcx(
                        ref new_provider,
                        null,
                        rsaaes,
                        crytoType,
                        Flags | 8u))
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }

            nuint hNewKey = System.UIntPtr.Zero;

            // The key handle made here is not needed later, so it is closed at once along with the
            // first key handle.
            if (!zdtyiwbh.zjufnpcu(
                new_provider,
                rsaaesName,
                slen,
                System.UIntPtr.Zero,
                0,
                ref hNewKey))
            {
                throw new System.ComponentModel.Win32Exception();
            }

            zdtyiwbh.zjufnpct(hNewKey); // close key
            zdtyiwbh.zjufnpct(hRealProv); // close default provider key

            if (hProv != System.IntPtr.Zero)
            {
                zdtyiwbh.zjufnpcm(hProv, 0);
                hProv = System.IntPtr.Zero;
            }

            hProv = new_provider;
        }

        if (hHash != System.IntPtr.Zero)
        {
            zdtyiwbh.zjufnpcr(hHash); // destory hash first
            hHash = System.IntPtr.Zero;
        }

        if (!zdtyiwbh.zjufnpcn(
                hProv,
                algId, // CryptCreateHash
                System.IntPtr.Zero,
                0,
                ref hHash))
        {
            throw new System.ComponentModel.Win32Exception(
                zdtyiwbh.zjufnpbw());
        }
    }

    /// <summary>
    /// Feeds count bytes of buffer from offset into the hash from CreateHash; a count of 0 returns
    /// without a native call. The unmanaged copy is freed before any error is thrown.
    /// </summary>
    public void HashData(byte[] buffer,
        int offset, int count)
    {
        if (count == 0)
        {
            return;
        }

        nint ptrBuf = System.Runtime.InteropServices.Marshal.AllocHGlobal(count + 1);
        System.Runtime.InteropServices.Marshal.Copy(buffer, offset, ptrBuf, count);

        bool ret = zdtyiwbh.zjufnpco(
            hHash, // hash object 
            ptrBuf,
            (uint)count, // dataLen
            0); // CryptHashData

        // Read before FreeHGlobal, so the code reported is the one from the hashing call.
        int err = zdtyiwbh.zjufnpbw();
        System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrBuf);
        ptrBuf = System.IntPtr.Zero;

        if (!ret)
        {
            throw new System.ComponentModel.Win32Exception(err);
        }
    }

    /// <summary>
    /// Signs the hash with the key of keySpec and returns it base64-encoded. The first call sets
    /// hashsize; the second fills a buffer of that size.
    /// </summary>
    public string SignHash()
    {
        uint hashsize = (uint)0;

        if (!zdtyiwbh.zjufnpcq(
            hHash,
            keySpec,
            System.IntPtr.Zero,
            0,
            System.IntPtr.Zero,
            ref hashsize))
        {
            throw new System.ComponentModel.Win32Exception(
                zdtyiwbh.zjufnpbw());
        }

        nint hashvbuf = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)hashsize + 1);

        if (!zdtyiwbh.zjufnpcq(
            hHash,
            keySpec,
            System.IntPtr.Zero,
            0,
            hashvbuf,
            ref hashsize))
        {
            int hasherrcode = zdtyiwbh.zjufnpbw();
            System.Runtime.InteropServices.Marshal.FreeHGlobal(hashvbuf);
            hashvbuf = System.IntPtr.Zero;
            throw new System.ComponentModel.Win32Exception(hasherrcode);
        }

        byte[] hashMem = new byte[(int)hashsize];
        byte[] hashresult = new byte[(int)hashsize];

        System.Runtime.InteropServices.Marshal.Copy(
            hashvbuf,
            hashresult,
            0,
            (int)hashsize);

        System.Runtime.InteropServices.Marshal.FreeHGlobal(hashvbuf);
        hashvbuf = System.IntPtr.Zero;

        // Bytes are reversed before encoding, so 01 02 03 becomes 03 02 01.
        long counter = 0;
        while (counter < hashsize)
        {
            hashMem[counter] = hashresult[hashsize - 1 - counter];
            counter++;
        }

        return System.Convert.ToBase64String(hashMem);
    }

    /// <summary>
    /// Used as algId by both ComputeBodyHash and CreateHash; only CalgSha256 makes CreateHash
    /// switch provider.
    /// </summary>
    public static readonly uint CalgSha1 = (uint)32772;

    public static readonly uint CalgSha256 = (uint)32780;

    /// <summary>
    /// "simple" in any letter case gives Simple; any other string gives Relaxed.
    /// </summary>
    private enum CanonType
    {
        Simple = 0,
        Relaxed = 1,
    }
}
