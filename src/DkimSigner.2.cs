/*
 * Builds the parts of a DKIM signature. Static helpers turn message headers and body into their
 * "simple" or "relaxed" canonical bytes: ComputeBodyHash returns a Base64 SHA-1 or SHA-256 digest
 * of the body from managed hash classes, and CanonicalizeHeaders picks the requested headers and
 * records their names in signedHeaders. A signer instance holds native handles reached through
 * zgbybykj calls. CreateHash opens the provider for the certificate context and makes _hash,
 * HashData feeds bytes into _hash, and SignHash returns the Base64 signature. Release frees the
 * hash and then the provider, so CreateHash must run before HashData or SignHash.
 */
using System;

internal sealed class DkimSigner
{
    /// <summary>
    /// Joins folded lines. At each line break the text before it is added, and the whole following
    /// run of CR and LF bytes is skipped. A first space or tab on the next line becomes one space
    /// and any further blanks are dropped. For "a\r\n  b" the result holds "a", one space, then
    /// "b".
    /// </summary>
    public static zgbybykd UnfoldHeader(byte[] header)
    {
        zgbybykc current = (zgbybykc)header;
        zgbybykd result = new zgbybykd(header.Length + 1);
        zgbybykc lineEnd = null;

        while ((lineEnd = current.zastgeqh("\r\n")) != null)
        {
            zgbybykd line = new zgbybykd();
            line.zxwwckce(current, lineEnd - current);
            line.zxwwckbw("\r\n\t ");
            result.zxwwckch(line);

            // Skipping every CR and LF here also removes empty lines inside the header.
            while (lineEnd.zyvshsmb == '\r' || lineEnd.zyvshsmb == '\n')
                lineEnd++;

            // Each end check sets current to null so the tail step below adds nothing after a
            // final line break.
            if (lineEnd.zyvshsly)
            {
                current = null;
                break;
            }

            // A next line that starts without a blank is joined with no separator at all.
            if (lineEnd.zyvshsmb == ' ' || lineEnd.zyvshsmb == '\t')
            {
                lineEnd++;
                result.zxwwckbx(" ");
            }

            if (lineEnd.zyvshsly)
            {
                current = null;
                break;
            }

            while (lineEnd.zyvshsmb == ' ' || lineEnd.zyvshsmb == '\t')
                lineEnd++;

            if (lineEnd.zyvshsly)
            {
                current = null;
                break;
            }

            current = lineEnd.zastgeqb();
        }

        // Text after the last line break is added unchanged.
        if (current != null)
        {
            result.zxwwckcd(current);
        }

        result.zxwwckbw("\r\n");
        result.zxwwckbx("\r\n");
        return result;
    }

    /// <summary>
    /// Builds the relaxed value form. Each run of spaces and tabs becomes one space, but a run
    /// followed by CR or LF adds nothing, and a run that ends the input is dropped. For example,
    /// three blanks before "b" give a single space.
    /// </summary>
    private static zgbybykd CompressWhitespace(byte[] value)
    {
        zgbybykd result = new zgbybykd();
        zgbybykc start = (zgbybykc)value;

        // A zero zyvshsmd gives an empty result without searching.
        if (start.zyvshsmd == 0)
            return result;

        zgbybykc whitespace = null;
        zgbybykc segment = start.zastgeqb();

        while ((whitespace = segment.zastgeqh(" \t")) != null)
        {
            result.zxwwckce(segment, whitespace - segment);
            // Clearing segment means that a break at the end of the input leaves no trailing
            // blanks for the final append.
            segment = null;

            while (whitespace.zyvshsmb == ' ' || whitespace.zyvshsmb == '\t')
                whitespace++;

            if (whitespace.zyvshsly)
                break;

            if (whitespace.zyvshsmb != '\r' && whitespace.zyvshsmb != '\n')
                result.zxwwckbx(" ");

            segment = whitespace;
        }

        if (segment != null)
            result.zxwwckcd(segment);

        return result;
    }

    /// <summary>
    /// Rewrites each bare CR, bare LF and CRLF pair as CRLF and copies all other bytes, so
    /// "a\rb\nc" becomes "a\r\nb\r\nc". "\r\r" counts as two breaks, but "\r\n" counts as one.
    /// </summary>
    private static zgbybykd NormalizeLineBreaks(byte[] data)
    {
        // The extra 1024 bytes leave room for the CR bytes added before bare LFs.
        zgbybykd result = new zgbybykd(data.Length + 1024);
        zgbybykc origin = (zgbybykc)data;

        zgbybykc lineStart = origin.zastgeqb();
        zgbybykc cursor = lineStart.zastgeqb();
        zgbybykc end = origin + data.Length;

        while (cursor < end)
        {
            if (cursor.zyvshsmb != '\r' && cursor.zyvshsmb != '\n')
            {
                cursor++;
                continue;
            }

            result.zxwwckce(lineStart, cursor - lineStart);
            result.zxwwckbx("\r\n");
            // A null lineStart after a break that ends the input keeps the final append from
            // adding anything.
            lineStart = null;

            if (cursor.zyvshsmb == '\r')
            {
                cursor++;
                if (cursor.zyvshsmb == '\n')
                    cursor++;
            }
            else
            {
                cursor++;
            }

            if (cursor >= end)
                break;

            lineStart = cursor.zastgeqb();
        }

        if (lineStart != null)
            result.zxwwckcd(lineStart);

        return result;
    }

    /// <summary>
    /// Replaces the first earlier entry with the same "name:" prefix by the new header, each later
    /// one by the value displaced before it, and moves the last displaced value to the end.
    /// Repeated headers are therefore kept in bottom-up order with the newest one first.
    /// </summary>
    private static void AddHeader(ref System.Collections.ArrayList headers, string name, byte[] header)
    {
        int count = headers.Count;
        string prefix = name;
        prefix += ":";
        byte[] pending = header;

        for (int i = 0; i < count; i++)
        {
            zgbybykc existing = (zgbybykc)(headers[i] as byte[]);
            if (zgbybykc.zastgeqt(existing, prefix, prefix.Length) == 0)
            {
                headers[i] = pending;
                // The displaced entry's bytes move on to the next match, or to the end of the list
                // if there is none.
                pending = existing.zqtrrkhw;
            }
        }
        headers.Add(pending);
    }

    /// <summary>
    /// Sets hashedLength to the number of canonical bytes hashed. A bodyLength of -1 hashes the
    /// whole canonical body, and any other value caps the count. In relaxed mode, blanks are first
    /// squeezed to single spaces and dropped before line breaks, so "a \t b \r\n" becomes "a
    /// b\r\n". Both modes then rewrite line breaks as CRLF and collapse trailing empty lines into
    /// one CRLF.
    /// </summary>
    public static string ComputeBodyHash(byte[] body, int bodyLength, string canonicalization, uint algorithm, ref int hashedLength)
    {
        string hash = "";
        bool pendingSpace = false;

        CanonicalizationMode mode = CanonicalizationMode.Relaxed;
        if (string.Compare(canonicalization, "simple", true) == 0)
            mode = CanonicalizationMode.Simple;

        zgbybykc start = (zgbybykc)body;

        start = start.zastgeql();
        // A null start or a zero bodyLength returns a fixed Base64 value chosen by algorithm, with
        // hashedLength set to 0.
        if (start == null || bodyLength == 0)
        {
            // An algorithm of 0 is handled like CalgSha1 here and at every later choice.
            if (algorithm == CalgSha1 || algorithm == 0)
                hash = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
            else
                hash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
            hashedLength = 0;
            return hash;
        }
        zgbybykd output = new zgbybykd(start.zyvshsmd + 20);

        zgbybykc cursor = start.zastgeqb();
        int length = start.zyvshsmd;
        zgbybykc end = start.zastgeqb() + length;

        if (mode == CanonicalizationMode.Relaxed)
        {
            while (cursor < end)
            {
                if (cursor.zyvshsmb != '\t' && cursor.zyvshsmb != ' ')
                {
                    // A pending space is written only when a non-break byte follows, so blanks at
                    // the end of a line or of the body vanish.
                    if (pendingSpace)
                    {
                        pendingSpace = false;
                        if (cursor.zyvshsmb != '\r' && cursor.zyvshsmb != '\n')
                            output.zxwwckcf(32);
                    }

                    output.zxwwckcf(cursor.zyvshsmb);
                }
                else
                {
                    pendingSpace = true;
                }
                cursor++;
            }

            // Copies into a new array one byte longer. Length is set to the real count, so the
            // scan below never reads the spare byte.
            body = new byte[output.zhskjxgj + 1];
            Buffer.BlockCopy(output.zakkmisg, 0, body, 0, output.zhskjxgj);
            length = output.zhskjxgj;
        }
        else
        {
            // Simple mode keeps the bytes of start unchanged.
            body = start.zastgepx();
        }

        cursor = (zgbybykc)body;
        zgbybykc bodyEnd = cursor.zastgeqb() + length;

        zgbybykd pendingLines = new zgbybykd();
        output.zxwwckby();
        zgbybykc lineStart = cursor.zastgeqb();

        while (cursor < bodyEnd)
        {
            if (cursor.zyvshsmb == '\r' || cursor.zyvshsmb == '\n')
            {
                if (lineStart != null && cursor - lineStart > 0)
                    output.zxwwckce(lineStart, cursor - lineStart);

                // Breaks are held in pendingLines instead of output, so runs of empty lines at the
                // end never reach output.
                pendingLines.zxwwckbx("\r\n");
                lineStart = null;

                if (cursor.zyvshsmb == '\r')
                {
                    cursor++;
                    // A break that ends the body leaves lineStart null, and its CRLF stays only in
                    // pendingLines.
                    if (cursor >= bodyEnd)
                        break;

                    if (cursor.zyvshsmb == '\n')
                        cursor++;

                    if (cursor >= bodyEnd)
                        break;
                }
                else
                {
                    cursor++;
                    if (cursor >= bodyEnd)
                        break;
                }

                // Held CRLFs are flushed only when a non-break byte follows. Empty lines in the
                // middle of the body are kept, for example "a\r\n\r\nb" stays as it is.
                if (cursor.zyvshsmb != '\r' && cursor.zyvshsmb != '\n')
                {
                    output.zxwwckch(pendingLines);
                    pendingLines.zxwwckby();
                    lineStart = cursor.zastgeqb();
                }
                continue;
            }

            cursor++;
        }

        if (lineStart != null)
            output.zxwwckce(lineStart, cursor - lineStart);

        // A body made only of blanks and breaks gives the same fixed value as an empty one.
        if (output.zhskjxgj == 0)
        {
            if (algorithm == CalgSha1 || algorithm == 0)
                hash = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
            else
                hash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
            hashedLength = 0;
            return hash;
        }

        // However many trailing breaks were held, exactly one CRLF is added. A body with no final
        // break gets none.
        if (pendingLines.zhskjxgj > 0)
            output.zxwwckbx("\r\n");

        byte[] canonical;

        canonical = output.zxwwckbz();
        if (bodyLength != -1)
        {
            // Example: with a canonical length of 10 and a bodyLength of 6, where byte 5 is CR and
            // byte 6 is LF, hashedLength becomes 7 so the CRLF pair is not split. A bodyLength
            // above 10 is cut to 10.
            hashedLength = bodyLength > canonical.Length ? canonical.Length : bodyLength;
            if (canonical[hashedLength - 1] == '\r' &&
                 hashedLength < canonical.Length && canonical[hashedLength] == '\n')
                hashedLength++;
        }
        else
            hashedLength = canonical.Length;

        if (algorithm == CalgSha1 || algorithm == 0)
        {
            System.Security.Cryptography.SHA1Managed sha = new System.Security.Cryptography.SHA1Managed();
            hash = System.Convert.ToBase64String(sha.ComputeHash(canonical, 0, hashedLength));
            sha.Clear();
        }
        else
        {
            System.Security.Cryptography.SHA256Managed sha = new System.Security.Cryptography.SHA256Managed();
            hash = System.Convert.ToBase64String(sha.ComputeHash(canonical, 0, hashedLength));
            sha.Clear();
        }
        return hash;
    }

    /// <summary>
    /// Parses one header per pass with zgbybylm.zhwhpbwa and keeps each header whose name matches
    /// an entry of headerNames, ignoring case. Every match appends "name:" to signedHeaders. Simple
    /// mode keeps the raw bytes, and relaxed mode builds a lowercased "name:value" line. Kept
    /// headers are joined in the order AddHeader leaves them, and their line breaks are rewritten
    /// as CRLF.
    /// </summary>
    public static zgbybykd CanonicalizeHeaders(zgbybykc headers, string canonicalization, string[] headerNames, ref string signedHeaders)
    {
        zgbybykd result = new zgbybykd(2048);
        CanonicalizationMode mode = CanonicalizationMode.Relaxed;
        if (String.Compare(canonicalization, "simple", true) == 0)
            mode = CanonicalizationMode.Simple;

        System.Collections.ArrayList selected = new System.Collections.ArrayList();

        string name = "";
        string value = "";
        int headerLength = 0;

        while (zgbybylm.zhwhpbwa(headers.zastgeqb(), ref name, ref value, 0, ref headerLength))
        {
            int nameCount = headerNames.Length;

            for (int i = 0; i < nameCount; i++)
            {
                string lowerName = headerNames[i].ToLower();

                // There is no break after a match, so a name listed twice in headerNames adds the
                // header twice and names it twice in signedHeaders.
                if (String.Compare(headerNames[i], name, true) == 0)
                {
                    signedHeaders = signedHeaders + headerNames[i];
                    signedHeaders += ":";

                    // Copies headerLength bytes of the current header from zyvshslx, starting at
                    // offset zyvshsma.
                    byte[] raw = new byte[headerLength];
                    Buffer.BlockCopy(headers.zyvshslx, headers.zyvshsma, raw, 0, headerLength);
                    if (mode == CanonicalizationMode.Simple)
                    {
                        AddHeader(ref selected, lowerName, raw);
                    }
                    else
                    {
                        zgbybykd unfolded;
                        unfolded = UnfoldHeader(raw);

                        zgbybykd line;

                        line = new zgbybykd();
                        line.zxwwckbx(lowerName);
                        line.zxwwckbx(":");

                        zgbybykc valueStart;
                        valueStart = (zgbybykc)unfolded.zxwwckbz();
                        // Skips as many bytes as the name is long and then any colons and blanks.
                        // For "Subject :  Hi", seven bytes and then " :  " are skipped, which
                        // gives "subject:Hi".
                        valueStart += lowerName.Length;

                        while (valueStart.zyvshsmb == ':' || valueStart.zyvshsmb == ' ' || valueStart.zyvshsmb == '\t')
                            valueStart++;

                        unfolded = CompressWhitespace(valueStart.zastgepx());
                        line.zxwwckch(unfolded);
                        AddHeader(ref selected, lowerName, line.zxwwckbz());
                    }
                }
            }

            // Moves past the parsed header and stops at the CRLF that ends the header block.
            headers = headers + headerLength;
            if (zgbybykc.zastgeqt(headers, "\r\n", 2) == 0)
                break;
        }

        int selectedCount = selected.Count;
        result.zxwwckby();
        for (int i = 0; i < selectedCount; i++)
        {
            byte[] header = selected[i] as byte[];
            result.zxwwckcc(header);
        }

        selected.Clear();

        // Line breaks are rewritten only after joining, so breaks inside raw simple-mode headers
        // are also turned into CRLF.
        result = NormalizeLineBreaks(result.zxwwckbz());
        result.zxwwckbw("\r\n \t");
        result.zxwwckbx("\r\n");
        return result;
    }

    /// <summary>
    /// These values are passed to zaecclbj as the hash algorithm. CalgSha256 also triggers the key
    /// import in CreateHash.
    /// </summary>
    public static readonly uint CalgSha1 = 0x8004;
    public static readonly uint CalgSha256 = 0x800C;

    /// <summary>
    /// Set once by the constructor. Release does not free it.
    /// </summary>
    private nint _certificateContext = nint.Zero;
    private nint _provider = nint.Zero;
    private nint _hash = nint.Zero;
    /// <summary>
    /// Starts at 2 and is passed by ref to zaecclba, so that call can replace it before zaecclbr
    /// and zaecclbm use it.
    /// </summary>
    private uint _keySpec = 2u;

    internal DkimSigner(nint certificateContext)
    {
        _certificateContext = certificateContext;
    }

    /// <summary>
    /// Frees _hash before _provider. The fields are zeroed, so a second call does nothing.
    /// </summary>
    public void Release()
    {
        if (_hash != nint.Zero)
        {
            zgbybykj.zaecclbn(_hash);
            _hash = nint.Zero;
        }

        if (_provider != nint.Zero)
        {
            zgbybykj.zaecclbi(_provider, 0);
            _provider = nint.Zero;
        }
    }

    /// <summary>
    /// Replaces any earlier provider and hash. For CalgSha256, the key of the certificate's
    /// provider is exported as a blob and imported into a provider opened by name, and that
    /// provider becomes _provider. Other algorithms use the certificate's provider directly.
    /// </summary>
    public void CreateHash(uint algorithm)
    {
        nint provider;

        if (_provider != nint.Zero)
        {
            zgbybykj.zaecclbi(_provider, 0);
            _provider = nint.Zero;
        }

        if (!zgbybykj.zaecclba(_certificateContext, 0, System.IntPtr.Zero,
            ref _provider, ref _keySpec, System.IntPtr.Zero))
        {
            int error = zgbybykj.zaecclas();
            // The error code is read from zaecclas, so the exception carries the native failure
            // code.
            throw new System.ComponentModel.Win32Exception(error);
        }

        if (algorithm == CalgSha256)
        {
            uint providerType = 0;
            uint newKeySet = 0;
            uint flags = 0;

            nuint userKey = System.UIntPtr.Zero;
            if (!zgbybykj.zaecclbr(_provider, _keySpec, ref userKey))
                throw new System.ComponentModel.Win32Exception();

            byte[] keyBlob = null;
            uint keyBlobLength = 0;

            // The first call passes a null array to get the blob size, and the second call fills
            // the array of that size.
            if (!zgbybykj.zaecclbs(userKey, System.UIntPtr.Zero, zgbybykj.zcodlgbn, 0, keyBlob, ref keyBlobLength))
                throw new System.ComponentModel.Win32Exception();

            keyBlob = new byte[(int)keyBlobLength];

            if (!zgbybykj.zaecclbs(userKey, System.UIntPtr.Zero, zgbybykj.zcodlgbn, 0, keyBlob, ref keyBlobLength))
                throw new System.ComponentModel.Win32Exception();

            string providerName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
            providerType = 24;
            newKeySet = 8;
            provider = System.IntPtr.Zero;
            flags = 0xF0000000;

            if (!zgbybykj.zaecclbt(ref provider, null, providerName,
                providerType, flags))
            {
                // If the first open fails, it is tried again with newKeySet added to the flags.
                if (!zgbybykj.zaecclbt(ref provider, null, providerName,
                    providerType, flags | newKeySet))
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }

            nuint importedKey = System.UIntPtr.Zero;
            if (!zgbybykj.zaecclbq(provider, keyBlob, keyBlobLength,
                System.UIntPtr.Zero, 0, ref importedKey))
            {
                throw new System.ComponentModel.Win32Exception();
            }

            zgbybykj.zaecclbp(importedKey);
            zgbybykj.zaecclbp(userKey);

            // The certificate's provider is closed before the imported one takes its place.
            if (_provider != nint.Zero)
            {
                zgbybykj.zaecclbi(_provider, 0);
                _provider = nint.Zero;
            }

            _provider = provider;
        }

        if (_hash != nint.Zero)
        {
            zgbybykj.zaecclbn(_hash);
            _hash = nint.Zero;
        }

        if (!zgbybykj.zaecclbj(_provider, algorithm, System.IntPtr.Zero, 0, ref _hash))
        {
            int error = zgbybykj.zaecclas();
            throw new System.ComponentModel.Win32Exception(error);
        }
    }

    /// <summary>
    /// Copies count bytes from data at offset into an unmanaged buffer and feeds them to _hash,
    /// which CreateHash must have made.
    /// </summary>
    public void HashData(byte[] data, int offset, int count)
    {
        nint buffer;

        // A zero count returns before any allocation or native call.
        if (count == 0)
            return;

        buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(count + 1);
        System.Runtime.InteropServices.Marshal.Copy(data, offset, buffer, count);

        bool succeeded = zgbybykj.zaecclbk(_hash, buffer, (uint)count, 0);
        // The error code is read before the buffer is freed, so the free cannot replace it.
        int error = zgbybykj.zaecclas();

        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        buffer = nint.Zero;

        if (!succeeded)
        {
            throw new System.ComponentModel.Win32Exception(error);
        }
    }

    /// <summary>
    /// The first call passes no buffer so that length is set. The second call fills a buffer of
    /// that size.
    /// </summary>
    public string SignHash()
    {
        byte[] signature;
        uint length = 0;

        if (!zgbybykj.zaecclbm(_hash, _keySpec, System.IntPtr.Zero, 0, System.IntPtr.Zero, ref length))
        {
            int error = zgbybykj.zaecclas();
            throw new System.ComponentModel.Win32Exception(error);
        }

        nint buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)length + 1);
        if (!zgbybykj.zaecclbm(_hash, _keySpec, System.IntPtr.Zero, 0, buffer, ref length))
        {
            int error = zgbybykj.zaecclas();
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            buffer = nint.Zero;

            throw new System.ComponentModel.Win32Exception(error);
        }

        byte[] raw = new byte[(int)length];
        System.Runtime.InteropServices.Marshal.Copy(buffer, raw, 0, (int)length);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        buffer = nint.Zero;

        signature = new byte[(int)length];
        // Copies the bytes in reverse order before Base64 encoding, so a raw value of {1,2,3}
        // becomes {3,2,1}.
        for (long i = 0; i < length; i++)
        {
            signature[i] = raw[length - 1 - i];
        }

        return System.Convert.ToBase64String(signature);
    }

    /// <summary>
    /// Only a case-insensitive "simple" selects Simple. Any other value, null included, leaves
    /// Relaxed.
    /// </summary>
    private enum CanonicalizationMode : int
    {
        Simple = 0,
        Relaxed = 1
    }
}
