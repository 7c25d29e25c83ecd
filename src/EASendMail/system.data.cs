/*
 * Turns raw message header and body bytes into canonical forms, hashes the body with SHA-1 or
 * SHA-256, and produces a Base64 signature through a native hash handle. ComputeBodyHash and
 * CanonicalizeHeaders are static entry points. CanonicalizeHeaders collects the requested header
 * fields through AddSignedHeader, UnfoldHeader and CompressWhitespace, then joins them and passes
 * the result through NormalizeLineBreaks. The instance side shares one state, _hash: HashData
 * feeds bytes into it, and SignHash signs whatever has been fed so far, so any HashData calls must
 * come first.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EASendMail;

internal sealed class DkimSigner
{
    /// <summary>
    /// The algorithm argument of ComputeBodyHash is compared against this value. This value and 0
    /// select SHA-1; any other value selects SHA-256.
    /// </summary>
    public static readonly uint Sha1AlgorithmId = 32772u;
    public static readonly uint Sha256AlgorithmId = 32780u;

    private enum Canonicalization : int
    {
        Simple = 0,
        Relaxed = 1,
    }

    private IntPtr _provider = IntPtr.Zero;
    private IntPtr _key = IntPtr.Zero;
    private IntPtr _hash = IntPtr.Zero;
    /// <summary>
    /// Passed unchanged to both native calls in SignHash.
    /// </summary>
    private uint _keySpec = 2u;

    internal DkimSigner(IntPtr provider)
    {
        _provider = provider;
    }

    /// <summary>
    /// Joins folded header lines into one line.
    /// </summary>
    public static zpceytfw UnfoldHeader(byte[] data)
    {
        // The loop splits the input at each match of the search string. It copies the text before
        // the match, skips the CR and LF bytes that follow, and joins the next line on when it
        // starts with a space or tab. Any bytes left after the last match are appended after the
        // loop.
        zpceytfw result = new zpceytfw(data.Length + 1);
        zpceytfv found = null;
        zpceytfv current = (zpceytfv)data;
        for (; (found = current.zwmamrqc(pceythk.zvovwjul(10154))) != null; current = found.zwmamrpw())
        {
            zpceytfw line = new zpceytfw();
            line.zelxvqjk(current, found - current);
            line.zelxvqjc(pceythk.zvovwjul(9311));
            result.zelxvqjn(line);

            // Consumes the whole run of CR and LF bytes, so CRLF, a lone CR, a lone LF or several
            // blank lines all end the current line the same way.
            while (found.zbalvkhn == 13 || found.zbalvkhn == 10)
            {
                found++;
            }
            if (found.zbalvkhk)
            {
                // Clearing current here and at the other breaks skips the tail append after the
                // loop, because the input has already been consumed.
                current = null;
                break;
            }
            if (found.zbalvkhn == 32 || found.zbalvkhn == 9)
            {
                found++;
                result.zelxvqjd(pceythk.zvovwjul(9298));
            }
            if (found.zbalvkhk)
            {
                current = null;
                break;
            }
            // After one folding space or tab, any further spaces and tabs are dropped, so "x\r\n
            // \t y" continues as "x", the separator, then "y".
            while (found.zbalvkhn == 32 || found.zbalvkhn == 9)
            {
                found++;
            }
            if (found.zbalvkhk)
            {
                current = null;
                break;
            }
        }
        if (current != null)
        {
            result.zelxvqjj(current);
        }
        result.zelxvqjc(pceythk.zvovwjul(10154));
        result.zelxvqjd(pceythk.zvovwjul(10154));
        return result;
    }

    /// <summary>
    /// Reduces runs of whitespace to a single separator and drops whitespace before line ends.
    /// </summary>
    private static zpceytfw CompressWhitespace(byte[] data)
    {
        zpceytfw result = new zpceytfw();
        zpceytfv source = (zpceytfv)data;
        // Empty input returns an empty result without scanning.
        if (source.zbalvkhp == 0)
        {
            return result;
        }
        zpceytfv found = null;
        zpceytfv current = source.zwmamrpw();
        for (; (found = current.zwmamrqc(pceythk.zvovwjul(10019))) != null; current = found)
        {
            result.zelxvqjk(current, found - current);
            current = null;
            // Skips the whole run of spaces and tabs that begins at the match.
            while (found.zbalvkhn == 32 || found.zbalvkhn == 9)
            {
                found++;
            }
            if (found.zbalvkhk)
            {
                break;
            }
            // When the whitespace run ends at CR or LF, no separator is added, so trailing
            // whitespace before a line end is dropped: "a  \r\n" keeps "a" and then the break.
            if (found.zbalvkhn == 13)
            {
                continue;
            }
            if (found.zbalvkhn == 10)
            {
                continue;
            }
            result.zelxvqjd(pceythk.zvovwjul(10229));
        }
        if (current != null)
        {
            result.zelxvqjj(current);
        }
        return result;
    }

    /// <summary>
    /// Replaces every kind of line break with a uniform one.
    /// </summary>
    private static zpceytfw NormalizeLineBreaks(byte[] data)
    {
        // Recognizes three kinds of line break: CR LF, a lone CR and a lone LF. Each is replaced
        // by the same appended string. For example, "a\rb\nc\r\nd" yields a, b and c each followed
        // by that string, then d. Empty lines are kept, because each break is handled on its own.
        zpceytfw result = new zpceytfw(data.Length + 1024);
        zpceytfv source = (zpceytfv)data;
        zpceytfv lineStart = source.zwmamrpw();
        zpceytfv cursor = lineStart.zwmamrpw();
        zpceytfv end = source + data.Length;
        while (cursor < end)
        {
            if (cursor.zbalvkhn != 13 && cursor.zbalvkhn != 10)
            {
                cursor++;
                continue;
            }
            result.zelxvqjk(lineStart, cursor - lineStart);
            result.zelxvqjd(pceythk.zvovwjul(10053));
            // A break at the very end leaves lineStart null, so no empty tail is appended.
            lineStart = null;
            if (cursor.zbalvkhn == 13)
            {
                cursor++;
                if (cursor.zbalvkhn == 10)
                {
                    cursor++;
                }
            }
            else
            {
                cursor++;
            }
            if (cursor >= end)
            {
                break;
            }
            lineStart = cursor.zwmamrpw();
        }
        if (lineStart != null)
        {
            result.zelxvqjj(lineStart);
        }
        return result;
    }

    private static void AddSignedHeader(ref ArrayList headers, string name, byte[] data)
    {
        // The count is read once, so the entry added at the end is not rescanned. Each entry whose
        // start matches the prefix is swapped with the pending value, which moves entries of the
        // same name down one matching slot. Example: [X1, Y] plus X2 gives [X2, Y, X1], so
        // same-name entries end up newest first.
        int count = headers.Count;
        string prefix = name;
        prefix += pceythk.zvovwjul(14631);
        byte[] pending = data;
        for (int i = 0; i < count; i++)
        {
            zpceytfv existing = (zpceytfv)(headers[i] as byte[]);
            if (zpceytfv.zwmamrqo(existing, prefix, prefix.Length) == 0)
            {
                headers[i] = pending;
                pending = existing.ztsqupke;
            }
        }
        headers.Add(pending);
    }

    public static string ComputeBodyHash(byte[] body, int lengthLimit, string canonicalization, uint algorithm, ref int hashedLength)
    {
        Canonicalization mode = Canonicalization.Relaxed;
        if (string.Compare(canonicalization, pceythk.zvovwjul(14477), true) == 0)
        {
            mode = Canonicalization.Simple;
        }
        string hash = "";
        zpceytfv start = (zpceytfv)body;
        start = start.zwmamrqg();
        // A null trimmed body or a zero length limit skips hashing and returns a fixed string for
        // the chosen algorithm, with hashedLength set to 0.
        if (start == null || lengthLimit == 0)
        {
            if (algorithm == Sha1AlgorithmId || algorithm == 0u)
            {
                hash = pceythk.zvovwjul(14557);
            }
            else
            {
                hash = pceythk.zvovwjul(12759);
            }
            hashedLength = 0;
            return hash;
        }

        zpceytfw buffer = new zpceytfw(start.zbalvkhp + 20);
        bool inWhitespace = false;
        zpceytfv cursor = start.zwmamrpw();
        int length = start.zbalvkhp;
        zpceytfv end = start.zwmamrpw() + length;
        if (mode == Canonicalization.Relaxed)
        {
            // In relaxed mode, each run of spaces and tabs becomes one space. A run that precedes
            // CR or LF, or ends the input, is dropped. Example: "a \t b \r\n" becomes "a b\r\n".
            while (cursor < end)
            {
                if (cursor.zbalvkhn != 9 && cursor.zbalvkhn != 32)
                {
                    if (inWhitespace)
                    {
                        inWhitespace = false;
                        if (cursor.zbalvkhn != 13 && cursor.zbalvkhn != 10)
                        {
                            buffer.zelxvqjl(32);
                        }
                    }
                    buffer.zelxvqjl(cursor.zbalvkhn);
                }
                else
                {
                    inWhitespace = true;
                }
                cursor++;
            }
            // The new array is one byte larger than the content, so length, not body.Length,
            // bounds the next pass.
            body = new byte[buffer.zuroqjrf + 1];
            Buffer.BlockCopy(buffer.zfadaehw, 0, body, 0, buffer.zuroqjrf);
            length = buffer.zuroqjrf;
        }
        else
        {
            body = start.zwmamrps();
        }

        cursor = (zpceytfv)body;
        end = cursor.zwmamrpw() + length;
        zpceytfv lineStart = cursor.zwmamrpw();
        buffer.zelxvqje();
        zpceytfw pendingBreaks = new zpceytfw();
        // Text between breaks is copied directly. Each break only adds a marker to pendingBreaks,
        // which is flushed when a non-break byte follows. Leading and inner blank lines therefore
        // survive, while trailing ones are held back. Example: "a\n\nb\n\n" copies "a", two
        // markers and "b", leaving two markers pending.
        while (cursor < end)
        {
            if (cursor.zbalvkhn != 13 && cursor.zbalvkhn != 10)
            {
                cursor++;
                continue;
            }
            if (lineStart != null && cursor - lineStart > 0)
            {
                buffer.zelxvqjk(lineStart, cursor - lineStart);
            }
            pendingBreaks.zelxvqjd(pceythk.zvovwjul(12640));
            lineStart = null;
            bool isCarriageReturn = cursor.zbalvkhn == 13;
            cursor++;
            if (cursor >= end)
            {
                break;
            }
            if (isCarriageReturn && cursor.zbalvkhn == 10)
            {
                cursor++;
                if (cursor >= end)
                {
                    break;
                }
            }
            if (cursor.zbalvkhn != 13 && cursor.zbalvkhn != 10)
            {
                buffer.zelxvqjn(pendingBreaks);
                pendingBreaks.zelxvqje();
                lineStart = cursor.zwmamrpw();
            }
        }
        if (lineStart != null)
        {
            buffer.zelxvqjk(lineStart, cursor - lineStart);
        }
        // A body made only of line breaks canonicalizes to nothing and gets the same fixed hash as
        // an empty body.
        if (buffer.zuroqjrf == 0)
        {
            if (algorithm == Sha1AlgorithmId || algorithm == 0u)
            {
                hash = pceythk.zvovwjul(14557);
            }
            else
            {
                hash = pceythk.zvovwjul(12759);
            }
            hashedLength = 0;
            return hash;
        }
        // All trailing breaks, however many, collapse to a single marker.
        if (pendingBreaks.zuroqjrf > 0)
        {
            buffer.zelxvqjd(pceythk.zvovwjul(12640));
        }

        byte[] canonical = buffer.zelxvqjf();
        // A value of -1 hashes everything; any other value is capped at the canonical length. If
        // the cut falls between CR and LF, it is moved one byte further. Example: "ab\r\ncd" with
        // limit 3 ends at CR, so hashedLength becomes 4.
        if (lengthLimit != -1)
        {
            hashedLength = lengthLimit > canonical.Length ? canonical.Length : lengthLimit;
            if (canonical[hashedLength - 1] == 13 && hashedLength < canonical.Length && canonical[hashedLength] == 10)
            {
                hashedLength = hashedLength + 1;
            }
        }
        else
        {
            hashedLength = canonical.Length;
        }

        if (algorithm == Sha1AlgorithmId || algorithm == 0u)
        {
            System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed();
            hash = Convert.ToBase64String(sha1.ComputeHash(canonical, 0, hashedLength));
            sha1.Clear();
        }
        else
        {
            System.Security.Cryptography.SHA256Managed sha256 = new System.Security.Cryptography.SHA256Managed();
            hash = Convert.ToBase64String(sha256.ComputeHash(canonical, 0, hashedLength));
            sha256.Clear();
        }
        return hash;
    }

    public static zpceytfw CanonicalizeHeaders(zpceytfv header, string canonicalization, string[] signedHeaders, ref string headerList)
    {
        zpceytfw result = new zpceytfw(2048);
        Canonicalization mode = Canonicalization.Relaxed;
        if (string.Compare(canonicalization, pceythk.zvovwjul(2534), true) == 0)
        {
            mode = Canonicalization.Simple;
        }
        ArrayList headers = new ArrayList();
        string name = "";
        string value = "";
        int length = 0;
        // Each pass parses one header field at the current position; length is its full size in
        // bytes. The position then advances past the field.
        while (zpceythf.zpaugvsv(header.zwmamrpw(), ref name, ref value, 0, ref length))
        {
            int signedCount = signedHeaders.Length;
            // Every occurrence of a requested name is matched case-insensitively and added, so a
            // repeated header adds its name to headerList again.
            for (int i = 0; i < signedCount; i++)
            {
                string lowerName = signedHeaders[i].ToLower();
                if (string.Compare(signedHeaders[i], name, true) != 0)
                {
                    continue;
                }
                headerList = headerList + signedHeaders[i];
                headerList = headerList + pceythk.zvovwjul(2137);
                byte[] raw = new byte[length];
                Buffer.BlockCopy(header.zbalvkhj, header.zbalvkhm, raw, 0, length);
                if (mode == Canonicalization.Simple)
                {
                    AddSignedHeader(ref headers, lowerName, raw);
                }
                else
                {
                    // Relaxed form rebuilds the field as the lowercased name, a separator, then
                    // the unfolded and compressed value. The colon, spaces and tabs after the name
                    // are skipped. Skipping by lowerName.Length relies on the unfolded bytes
                    // starting with the name.
                    zpceytfw unfolded = UnfoldHeader(raw);
                    zpceytfw line = new zpceytfw();
                    line.zelxvqjd(lowerName);
                    line.zelxvqjd(pceythk.zvovwjul(2137));
                    zpceytfv cursor = (zpceytfv)unfolded.zelxvqjf();
                    cursor += lowerName.Length;
                    while (cursor.zbalvkhn == 58 || cursor.zbalvkhn == 32 || cursor.zbalvkhn == 9)
                    {
                        cursor++;
                    }
                    unfolded = CompressWhitespace(cursor.zwmamrps());
                    line.zelxvqjn(unfolded);
                    AddSignedHeader(ref headers, lowerName, line.zelxvqjf());
                }
            }
            header += length;
            // Scanning stops when the next two bytes match the terminator string. The same string
            // is appended at the end of the result.
            if (zpceytfv.zwmamrqo(header, pceythk.zvovwjul(3006), 2) == 0)
            {
                break;
            }
        }

        int count = headers.Count;
        result.zelxvqje();
        for (int i = 0; i < count; i++)
        {
            byte[] item = headers[i] as byte[];
            result.zelxvqji(item);
        }
        headers.Clear();

        // Entries are joined in list order, so AddSignedHeader's newest-first ordering decides the
        // output order.
        result = NormalizeLineBreaks(result.zelxvqjf());
        result.zelxvqjc(pceythk.zvovwjul(3394));
        result.zelxvqjd(pceythk.zvovwjul(3006));
        return result;
    }

    public void HashData(byte[] data, int offset, int count)
    {
        if (count == 0)
        {
            return;
        }
        // The bytes are copied into unmanaged memory for the native hash call. The error code is
        // read right after the call, but it is thrown only after the buffer has been freed, so
        // memory is released on both paths.
        IntPtr buffer = Marshal.AllocHGlobal(count + 1);
        Marshal.Copy(data, offset, buffer, count);
        bool succeeded = zpceytgc.zfsmgnog(_hash, buffer, (uint)count, 0u);
        int error = zpceytgc.zfsmgnno();
        Marshal.FreeHGlobal(buffer);
        if (!succeeded)
        {
            throw new Win32Exception(error);
        }
    }

    public string SignHash()
    {
        uint size = 0u;
        // The first call passes no buffer and only reports the required size. The second call
        // fills a buffer of that size and may update size to the bytes actually written.
        if (!zpceytgc.zfsmgnoi(_hash, _keySpec, IntPtr.Zero, 0u, IntPtr.Zero, ref size))
        {
            throw new Win32Exception(zpceytgc.zfsmgnno());
        }
        IntPtr buffer = Marshal.AllocHGlobal((int)size + 1);
        if (!zpceytgc.zfsmgnoi(_hash, _keySpec, IntPtr.Zero, 0u, buffer, ref size))
        {
            int error = zpceytgc.zfsmgnno();
            Marshal.FreeHGlobal(buffer);
            throw new Win32Exception(error);
        }
        byte[] signature = new byte[(int)size];
        Marshal.Copy(buffer, signature, 0, (int)size);
        Marshal.FreeHGlobal(buffer);

        // The signature bytes are reversed end to end before Base64 encoding.
        byte[] reversed = new byte[(int)size];
        for (int i = 0; i < (int)size; i++)
        {
            reversed[i] = signature[(int)size - 1 - i];
        }
        return Convert.ToBase64String(reversed);
    }
}
