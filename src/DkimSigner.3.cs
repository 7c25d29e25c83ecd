/*
 * Produces DKIM-Signature headers for a raw message and places them in front of it. Sign walks the
 * configuration chain through Sibling. For each entry, CreateSignatureHeader first canonicalizes
 * the chosen headers with CanonicalizeHeaders, which uses UnfoldHeader, CompressWhitespace,
 * ReplaceHeader and NormalizeLineBreaks. It then hashes the canonical body with ComputeBodyHash
 * and assembles the tag list ending in an empty b=. Finally it RSA-signs the canonical headers
 * followed by that unfinished header, and folds the base64 result into b=. Each signature is
 * computed over the original message alone, so no signature covers another's header.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Data;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Authentication;
using System.Security.Cryptography;
class DkimSigner
{
    /// <summary>
    /// Head of a chain of signing configurations linked through Sibling; Sign returns the message
    /// unchanged when it is null.
    /// </summary>
    private EASendMail.DkimConfig m_Config;
    public DkimSigner(EASendMail.DkimConfig config)
    {
	m_Config = config;
    }
    /// <summary>
    /// Builds one signature from m_Config alone, ignoring any Sibling, and returns that header
    /// followed by the body; its steps match CreateSignatureHeader, so a change to the header
    /// layout has to be made in both.
    /// </summary>
    private byte[] SignSingle(byte[] body)
    {
        // Fallback list of header names, kept unless the configured list mentions both sender and
        // from.
        string[] signheaders = new string[] { "sender", "from", "to", "date", "subject", "mime-version", "content-type", "message-id" };
        string tempHeaders = m_Config.HeadersToSign.ToLower();
        // IndexOf is a substring test on the whole lowercased list, so any entry containing those
        // words counts; when it passes, the configured comma-separated names, trimmed, replace the
        // defaults.
        if (tempHeaders.IndexOf("sender") >= 0 && tempHeaders.IndexOf("from") >= 0)
        {
			// According to DKIM protocol, the sender or from header must be signed
			// otherwise, the mail server might reject you.
			signheaders = tempHeaders.Split((",").ToCharArray(),
                                StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < signheaders.Length; i++)
				signheaders[i] = signheaders[i].Trim();
        }

        // body is the whole message; header canonicalization reads fields from its start and stops
        // at the blank line.
        BytePointer start = (BytePointer)body;
		string tempSignHeaders = "";
		byte[] headerCan = CanonicalizeHeaders(m_Config.CanonAlgorithm,
        start,
        signheaders,
        ref tempSignHeaders).ToArray();

        // Each collected name is followed by a colon, e.g. from:to:subject:, so trimming the last
        // one yields the h= value from:to:subject.
        tempSignHeaders = tempSignHeaders.TrimEnd((":").ToCharArray());

        // -1 asks ComputeBodyHash to hash the whole canonical body; 0 makes it return a fixed
        // value with a length of zero, which then appears as l=0.
        int signbodylen = (m_Config.IsSignHeaderOnly == true) ? 0 : -1;

        int tempLen = 0;
        string bodyHash = ComputeBodyHash(m_Config.RsaHashAlgorithm, m_Config.CanonAlgorithm, body, signbodylen, ref tempLen);

        string header = (m_Config.RsaHashAlgorithm == EASendMail.DkimHashAlgorithm.Sha256) ? "DKIM-Signature: v=1; a=rsa-sha256; " : "DKIM-Signature: v=1; a=rsa-sha1; ";

        if (m_Config.CanonAlgorithm == EASendMail.DkimCanonMethod.Simple)
			header += "c=simple/simple;\r\n  ";
        else
          header += "c=relaxed/relaxed;\r\n  ";

        header += String.Format("s={0}; d={1};", m_Config.Selector, m_Config.Domain);
        if (signbodylen != -1)
			header += String.Format(" l={0};", tempLen);

        header += "\r\n  ";

        header += String.Format("h={0};\r\n  ", tempSignHeaders);
        header += String.Format("bh={0};\r\n  ", bodyHash);

        header += "b=";

        byte[] headerBytes = System.Text.Encoding.ASCII.GetBytes(header);
        ByteBuilder hashedHeader = new ByteBuilder();
        hashedHeader.AppendBytes(headerBytes);

        // Relaxed mode signs the header in canonical form rather than as written; simple mode
        // keeps the folded bytes.
        if (m_Config.CanonAlgorithm != EASendMail.DkimCanonMethod.Simple)
        {
            string headerCanLine = "dkim-signature:" + header.Substring("dkim-signature:".Length).Trim(" \t\r\n".ToCharArray());
            hashedHeader = CompressWhitespace(UnfoldHeader(System.Text.Encoding.Default.GetBytes(headerCanLine)).ToArray());
            hashedHeader.TrimEnd("\r\n");
        }

        ByteBuilder ss = new ByteBuilder();
        ss.AppendBytes(headerCan);
        ss.AppendBuilder(hashedHeader);

        // The signed data is the canonical selected headers, each ending in CRLF, followed by the
        // DKIM-Signature header with b= empty and no final CRLF.
        string b = SignData(m_Config.RsaHashAlgorithm, m_Config.PrivateKey, ss.ToArray(), 0, ss.Length);

        header += FoldSignature(b);
        header += "\r\n";

        BytePointer signHeader = (BytePointer)header;
        // The header and the body are copied into one new array, header first.
        byte[] bb = new byte[signHeader.Length + body.Length];

        if (signHeader.Length > 0)
            System.Buffer.BlockCopy(signHeader.Buffer, 0, bb, 0, signHeader.Length);

        System.Buffer.BlockCopy(body, 0, bb, signHeader.Length, body.Length);

        return bb;
    }
    /// <summary>
    /// Collects one DKIM-Signature header per configuration in the Sibling chain, in chain order,
    /// and returns them followed by the original body bytes. Each header is built from the same
    /// body argument, so later signatures do not cover earlier DKIM-Signature headers.
    /// </summary>
    public byte[] Sign(byte[] body)
    {
        if (m_Config == null)
            return body;

        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        EASendMail.DkimConfig config = m_Config;
        while (config != null)
        {
			builder.Append(CreateSignatureHeader(config, body));
			config = config.Sibling;
		}

		// The joined header text is converted to bytes once; its length is where the body copy
		// begins.
		BytePointer signHeaders = (BytePointer)builder.ToString();


        byte[] result = new byte[signHeaders.Length + body.Length];

        if (signHeaders.Length > 0)
            System.Buffer.BlockCopy(signHeaders.Buffer, 0, result, 0, signHeaders.Length);

        System.Buffer.BlockCopy(body, 0, result, signHeaders.Length, body.Length);

        return result;
    }
   
    /// <summary>
    /// Returns one complete DKIM-Signature header, folded and ending in CRLF, for the given
    /// configuration; the body array is read but not changed.
    /// </summary>
    private static string CreateSignatureHeader(EASendMail.DkimConfig dkimConfig, byte[] body)
    {
        string[] signheaders = new string[] { "sender", "from", "to", "date", "subject", "mime-version", "content-type", "message-id" };
        string tempHeaders = dkimConfig.HeadersToSign.ToLower();
        if (tempHeaders.IndexOf("sender") >= 0 && tempHeaders.IndexOf("from") >= 0)
        {
			// According to DKIM protocol, the sender or from header must be signed
			// otherwise, the mail server might reject you.
			signheaders = tempHeaders.Split((",").ToCharArray(),
                                StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < signheaders.Length; i++)
				signheaders[i] = signheaders[i].Trim();
        }

        BytePointer start = (BytePointer)body;
		string tempSignHeaders = "";
		// Collects every instance of each selected header in canonical form and, through the ref
		// argument, the names in the order they were met, one name per instance.
		byte[] headerCan = CanonicalizeHeaders(dkimConfig.CanonAlgorithm,
        start,
        signheaders,
        ref tempSignHeaders).ToArray();

        tempSignHeaders = tempSignHeaders.TrimEnd((":").ToCharArray());

        int signbodylen = (dkimConfig.IsSignHeaderOnly == true) ? 0 : -1;

        int tempLen = 0;
        string bodyHash = ComputeBodyHash(dkimConfig.RsaHashAlgorithm, dkimConfig.CanonAlgorithm, body, signbodylen, ref tempLen);

        // Tags are laid out on folded lines: v, a and c first, then s and d (and l when set), then
        // h, then bh, and last an empty b= that later receives the signature.
        string header = (dkimConfig.RsaHashAlgorithm == EASendMail.DkimHashAlgorithm.Sha256) ? "DKIM-Signature: v=1; a=rsa-sha256; " : "DKIM-Signature: v=1; a=rsa-sha1; ";

        if (dkimConfig.CanonAlgorithm == EASendMail.DkimCanonMethod.Simple)
			header += "c=simple/simple;\r\n  ";
        else
          header += "c=relaxed/relaxed;\r\n  ";

        header += String.Format("s={0}; d={1};", dkimConfig.Selector, dkimConfig.Domain);
        // signbodylen is only 0 or -1 here, so l= appears only for header-only signing and then
        // carries the zero set by ComputeBodyHash.
        if (signbodylen != -1)
			header += String.Format(" l={0};", tempLen);

        header += "\r\n  ";

        header += String.Format("h={0};\r\n  ", tempSignHeaders);
        header += String.Format("bh={0};\r\n  ", bodyHash);
        header += "b=";

        byte[] headerBytes = System.Text.Encoding.ASCII.GetBytes(header);
        ByteBuilder hashedHeader = new ByteBuilder();
        hashedHeader.AppendBytes(headerBytes);

        if(dkimConfig.CanonAlgorithm != EASendMail.DkimCanonMethod.Simple)
        {
            // Cutting by the length of the lowercase name works because DKIM-Signature: has the
            // same length. After unfolding and whitespace reduction the header reads like
            // dkim-signature:v=1; a=rsa-sha256; c=relaxed/relaxed; s=sel; d=example.com;
            // h=from:to; bh=...; b= with the trailing CRLF removed, since b= must end the signed
            // data.
            string headerCanLine = "dkim-signature:" + header.Substring("dkim-signature:".Length).Trim(" \t\r\n".ToCharArray());
            hashedHeader = CompressWhitespace(UnfoldHeader(System.Text.Encoding.Default.GetBytes(headerCanLine)).ToArray());
            hashedHeader.TrimEnd("\r\n");
        }

        ByteBuilder ss = new ByteBuilder();
        ss.AppendBytes(headerCan);
        ss.AppendBuilder(hashedHeader);

        string b = SignData(dkimConfig.RsaHashAlgorithm, dkimConfig.PrivateKey, ss.ToArray(), 0, ss.Length);

        // The base64 value is split into continuation lines; the final CRLF ends the header.
        header += FoldSignature(b);
        header += "\r\n";
        return header;
    }

    /// <summary>
    /// Splits the string into 72-character chunks, each but the last followed by CRLF and four
    /// spaces so the next chunk is a continuation line. A 344-character value, as from a 2048-bit
    /// key, gives four full chunks and a last one of 56; 72 characters or fewer come back
    /// unchanged, and an empty string stays empty.
    /// </summary>
    private static string FoldSignature(string src)
    {
        // DKIM header max length
        const int maxLen = 72;
        StringBuilder builder = new StringBuilder();
        // reformat
        while (src.Length > maxLen)
        {
            builder.Append(src.Substring(0, maxLen));
            builder.Append("\r\n    ");
            src = src.Substring(maxLen);
        }

        if (src.Length > 0)
            builder.Append(src);

        return builder.ToString();
    }
    /// <summary>
    /// Hashes size bytes from start with SHA-256, or SHA-1 for any other algorithm value, and
    /// returns the digest in base64, the form written to bh=.
    /// </summary>
    private static string ComputeHash(EASendMail.DkimHashAlgorithm type, byte[] bSrc, int start, int size)
    {
        if (type == EASendMail.DkimHashAlgorithm.Sha256)
            return Convert.ToBase64String(SHA256.Create().ComputeHash(bSrc, start, size));
        else
            return Convert.ToBase64String(SHA1.Create().ComputeHash(bSrc, start, size));
    }
    /// <summary>
    /// Parses the private key text through RsaKeyHelper and returns a base64 RSA signature over the
    /// whole of bSrc, using SHA-256 with PKCS#1 v1.5 padding.
    /// </summary>
    public static string SignSha256(string privateKey, byte[] bSrc, int start, int size)
    {
        RsaKeyInfo key = RsaKeyHelper.ParseKey(privateKey);
        RSAParameters rp = new RSAParameters();
        rp.DQ = key.DQ;
        rp.D = key.D;
        rp.Exponent = key.Exponent;
        rp.Modulus = key.Modulus;
        rp.Q = key.Q;
        rp.InverseQ = key.InverseQ;
        rp.P = key.P;
        rp.DP = key.DP;
		System.Security.Cryptography.RSA rsa = System.Security.Cryptography.RSA.Create();
		rsa.ImportParameters(rp);
		return System.Convert.ToBase64String(rsa.SignData(bSrc, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
    }
    /// <summary>
    /// Signs size bytes of bSrc from start through RSACryptoServiceProvider, hashing with SHA-256
    /// when selected and SHA-1 otherwise, and returns base64.
    /// </summary>
    private static string SignWithCryptoServiceProvider(EASendMail.DkimHashAlgorithm type, string privateKey, byte[] bSrc, int start, int size)
    {
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        rsa.ImportParameters(ReadRsaParameters(privateKey));
        if(type == EASendMail.DkimHashAlgorithm.Sha256)
            return System.Convert.ToBase64String(rsa.SignData(bSrc, start, size, SHA256.Create()));
        else
            return System.Convert.ToBase64String(rsa.SignData(bSrc, start, size, SHA1.Create()));
    }
    /// <summary>
    /// Produces the b= value: RSA with PKCS#1 v1.5 padding over the full array, SHA-256 when
    /// selected and SHA-1 otherwise. The callers pass an array whose length equals size, so the
    /// whole array is the signed data.
    /// </summary>
    private static string SignData(EASendMail.DkimHashAlgorithm type, string privateKey, byte[] bSrc, int start, int size)
    {
        RSA rsa = RSA.Create();
        rsa.ImportParameters(ReadRsaParameters(privateKey));
        if(type == EASendMail.DkimHashAlgorithm.Sha256)
            return System.Convert.ToBase64String(rsa.SignData(bSrc, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        else
            return System.Convert.ToBase64String(rsa.SignData(bSrc, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
    }
    /// <summary>
    /// Copies the modulus, exponents, primes and CRT values of the parsed key into RSAParameters
    /// for ImportParameters.
    /// </summary>
    private static RSAParameters ReadRsaParameters(string privateKey)
    {
        RsaKeyInfo key = RsaKeyHelper.ParseKey(privateKey);
        RSAParameters rp = new RSAParameters();
        rp.Modulus = key.Modulus;
        rp.Exponent = key.Exponent;
        rp.D = key.D;
        rp.P = key.P;
        rp.Q = key.Q;
        rp.DP = key.DP;
        rp.DQ = key.DQ;
        rp.InverseQ = key.InverseQ;
        return rp;
    }
    /// <summary>
    /// Joins the lines of one folded header. Each line loses trailing whitespace. A following line
    /// that starts with space or tab contributes one space, then its text without leading
    /// whitespace. A line starting with anything else is appended with nothing in between. The
    /// result ends in exactly one CRLF. Example: Subject: a CRLF TAB b CRLF becomes Subject: a b
    /// CRLF.
    /// </summary>
    private static ByteBuilder UnfoldHeader(byte[] headers)
    {
        BytePointer start = (BytePointer)headers;
        ByteBuilder temp = new ByteBuilder(headers.Length + 1);
        BytePointer prv = null;
        for (; (prv = start.FindAny("\r\n")) != null; start = prv.Clone())
        {
            ByteBuilder line = new ByteBuilder();
            line.AppendRange(start, prv - start);

            line.TrimEnd("\r\n\t ");

            temp.AppendBuilder(line);

            // A run of CR and LF bytes of any length counts as one line end.
            while (prv.Current == '\r' || prv.Current == '\n')
                ++prv;
            if (prv.IsEnd)
            {
                start = null;
                break;
            }

            // Only the first whitespace byte of a continuation yields the single space; the loop
            // below skips the rest.
            if (prv.Current == ' ' || prv.Current == '\t')
            {
                ++prv;
                temp.AppendString(" ");
            }

            if (prv.IsEnd)
            {
                start = null;
                break;
            }

            while (prv.Current == ' ' || prv.Current == '\t')
                ++prv;
            if (prv.IsEnd)
            {
                start = null;
                break;
            }
        }

        // start stays set when the input does not end in a line break, and the text after the last
        // break is then copied.
        if (start != null)
            temp.AppendRest(start);

        temp.TrimEnd("\r\n");
        temp.AppendString("\r\n");

        return temp;
    }
    /// <summary>
    /// Replaces each run of spaces and tabs with one space, and drops the run entirely when CR, LF
    /// or the end of input follows it. Example: a, two spaces, b, space, CRLF becomes a b CRLF.
    /// Empty input yields an empty builder.
    /// </summary>
    private static ByteBuilder CompressWhitespace(byte[] bHeader)
    {
		ByteBuilder temp = new ByteBuilder();
        BytePointer input = (BytePointer)bHeader;
        if (input.Length == 0)
            return temp;

        BytePointer prv = null;
        BytePointer current = input.Clone();
        
        for (; (prv = current.FindAny(" \t")) != null; current = prv)
        {
            temp.AppendRange(current, prv - current);

            // Clearing current means a run that reaches the end of input leaves no tail to copy;
            // otherwise the loop header moves current to the next non-whitespace byte.
            current = null;
            while (prv.Current == ' ' || prv.Current == '\t')
                ++prv;

            if (prv.IsEnd)
                break;

            // Whitespace just before a line break adds no space; continue still moves current to
            // the break so it is copied later.
            if (prv.Current == '\r' || prv.Current == '\n')
                continue;

            temp.AppendString(" ");
        }

        if (current != null)
            temp.AppendRest(current);

        return temp;

    }
    /// <summary>
    /// Rewrites each lone CR, lone LF and CRLF pair as CRLF, copying other bytes as they are; LF
    /// followed by CR counts as two breaks and gives two CRLFs.
    /// </summary>
    private static ByteBuilder NormalizeLineBreaks(byte[] src)
    {
        // new allocated size, most cases are simple, and use middle case 1024
        ByteBuilder temp = new ByteBuilder(src.Length + 1024);

        BytePointer input = (BytePointer)src;

        BytePointer start = input.Clone();
        BytePointer prv = start.Clone();

        BytePointer end = input + src.Length;
        // every \r, \n or \r\n is written as \r\n
        while (prv < end)
        {
            if (prv.Current != '\r' && prv.Current != '\n')
            {
                ++prv;
                continue;
            }

            // fill prev data
            temp.AppendRange(start, prv - start);
            temp.AppendString("\r\n");
            start = null;

            if (prv.Current == '\r')
            {
                ++prv;
                if (prv.Current == '\n')
                    ++prv;
            }
            else
                ++prv;

            // A break at the very end leaves start null, so no empty tail is appended.
            if (prv >= end)
                break;

            start = prv.Clone();
        }

        if (start != null)
            temp.AppendRest(start);

        return temp;

    }

    /// <summary>
    /// Each entry that starts with "field:" takes the value held before it (raw for the first), so
    /// the instances shift one slot and the oldest, or raw itself when none matched, is appended.
    /// </summary>
    private static void ReplaceHeader(ref ArrayList headers, string field, byte[] raw)
    {
        int size = headers.Count;
        int i;
        string name = field + ":";
        byte[] old = raw;
        // Example: with [from1, to1] and a second From header from2, entry 0 becomes from2 and
        // from1 is appended, giving [from2, to1, from1]. Later instances of a name come before
        // earlier ones while other names keep their places.
        for (i = 0; i < size; i++)
        {
            BytePointer current = (BytePointer)(headers[i] as byte[]);

            // Only the first name.Length bytes are compared, so a stored entry matches when it
            // begins with the name and its colon.
            if (BytePointer.Compare(current, name, name.Length) != 0)
                continue;

            headers[i] = old;

            old = current.Bytes;
        }

        headers.Add(old);
    }

    /// <summary>
    /// Canonicalizes the body of a whole message and returns its base64 hash, reporting through
    /// outLen how many canonical bytes were hashed. A cpyLen of -1 hashes everything and a positive
    /// value caps the count. A zero cpyLen, a null from SkipToBody, or a body that canonicalizes to
    /// nothing gives a fixed value per algorithm with outLen 0.
    /// </summary>
    private static string ComputeBodyHash(EASendMail.DkimHashAlgorithm type, EASendMail.DkimCanonMethod canon, byte[] msgCRLF, int cpyLen, ref int outLen)
    {
        string temp = "";
        BytePointer ca = (BytePointer)msgCRLF;

        // Consecutive CRLFs at the end of a message are removed during canonicalization
        ca = ca.SkipToBody();

        if (ca == null || cpyLen == 0)
        {
            if (type == EASendMail.DkimHashAlgorithm.Sha256)
                temp = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
            else
                temp = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";

            outLen = 0;

            return temp;
        }

        ByteBuilder final = new ByteBuilder(ca.Length + 20);

        bool inWhitespace = false;
        BytePointer pos = ca.Clone();
        int len = ca.Length;
        BytePointer end = ca.Clone() + len;

        // Whitespace is only compressed in relaxed form. In simple form the bytes go through
        // unchanged apart from the line-break pass below.
        if (canon != EASendMail.DkimCanonMethod.Simple)
        {
            // Reduce all sequences of WSP within a line to a single SP character
            // and ignore all whitespace at the end of lines
            while (pos < end)
            {
                // Example: a, space, tab, b, space, CRLF becomes a, space, b, CRLF; the run inside
                // the line turns into one space and the run before the break is dropped.
                // Whitespace at the very end of the body is dropped too, because nothing follows
                // to emit it.
                if (pos.Current != '\t' && pos.Current != ' ')
                {
                    if (inWhitespace)
                    {
                        inWhitespace = false;
                        if (pos.Current != '\r' && pos.Current != '\n')
                            final.AppendByte((byte)' ');
                    }
                    final.AppendByte(pos.Current);
                }
                else
                    inWhitespace = true;

                pos++;
            }

            // The copy holds one extra unused byte; len, not the array length, bounds the next
            // pass.
            msgCRLF = new byte[final.Length + 1];
            System.Buffer.BlockCopy(final.m_buffer, 0, msgCRLF, 0, final.Length);
            len = final.Length;
        }
        else
            msgCRLF = ca.ToArray();

        pos = (BytePointer)msgCRLF;
        end = pos.Clone() + len;
        BytePointer prv = pos.Clone();
        final.Clear();
        ByteBuilder pendingBreaks = new ByteBuilder();

        // Line breaks are kept back until more content follows,
        // so empty lines at the end of the body are ignored
        while (pos < end)
        {
            if (pos.Current != '\r' && pos.Current != '\n')
            {
                pos++;
                continue;
            }

            // prv marks where pending text starts; it is null from a break until non-break content
            // resumes.
            if (prv != null && pos - prv > 0)
                final.AppendRange(prv, pos - prv);

            // Each CR, LF or CRLF adds one CRLF to the held-back breaks; consecutive breaks are
            // all kept, so blank lines inside the body survive.
            pendingBreaks.AppendString("\r\n");
            prv = null;

            if (pos.Current == '\r')
            {
                pos++;
                if (pos >= end)
                    break;

                if (pos.Current == '\n')
                    pos++;

                if (pos >= end)
                    break;
            }
            else
            {
                pos++;
                if (pos >= end)
                    break;
            }

            // Content follows, so the held breaks are real line ends and are written out before
            // it.
            if (pos.Current != '\r' && pos.Current != '\n')
            {
                final.AppendBuilder(pendingBreaks);
                pendingBreaks.Clear();
                prv = pos.Clone();
            }
        }

        // Text after the last break is copied here; pendingBreaks is then empty, so no CRLF is
        // added after it.
        if (prv != null)
            final.AppendRange(prv, pos - prv);

        if (final.Length == 0)
        {
            if (type == EASendMail.DkimHashAlgorithm.Sha256)
                temp = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
            else
                temp = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";

            outLen = 0;
            return temp;
        }

        // A non-empty pendingBreaks means at least one break was held back, so the body ends with exactly
        // one CRLF.
        if (pendingBreaks.Length > 0)
            final.AppendString("\r\n");

        // Example: x CRLF CRLF y CRLF CRLF canonicalizes to x CRLF CRLF y CRLF.
        byte[] bytes = final.ToArray();

        if (cpyLen != -1)
        {
            // outLen is cpyLen capped at the canonical length, moved one byte further when the cut
            // would split a CRLF pair. Example: cpyLen 5 on abcd CRLF ends right after CR, so
            // outLen becomes 6.
            outLen = cpyLen > bytes.Length ? bytes.Length : cpyLen;
            if (bytes[outLen - 1] == '\r' && outLen < bytes.Length && bytes[outLen] == '\n')
                ++outLen;
        }
        else
            outLen = bytes.Length;

        return ComputeHash(type, bytes, 0, outLen);
    }
    /// <summary>
    /// Reads header fields from the start of the message up to the blank line. For each field whose
    /// name is in fields, compared case-insensitively, it stores a canonical copy and appends the
    /// name plus a colon to tempSignHeaders. Simple mode keeps the raw bytes; relaxed mode
    /// lowercases the name, unfolds the value and reduces its whitespace. The copies are then
    /// joined, their line breaks normalized and trailing whitespace trimmed, and the result ends in
    /// one CRLF.
    /// </summary>
    private static ByteBuilder CanonicalizeHeaders(EASendMail.DkimCanonMethod type, BytePointer headers, string[] fields, ref string tempSignHeaders)
    {
        byte[] bTemp;
        ByteBuilder result = new ByteBuilder(2048);

        ArrayList hdr = new ArrayList();
        string field = "";
        string field_part = "";

        int h_len = 0;

        // GetHeader reads one header at the current position, and h_len is its full length
        // including folded lines.
        while (EASendMail.MailHelper.GetHeader(
                headers.Clone(),
                ref field,
                ref field_part,
                0,
                ref h_len))
        {
            int size = fields.Length;
            for (int i = 0; i < size; ++i)
            {
                string item = fields[i].ToLower();
                // fields keeps its configured case for the h= list, while item, the lowercase
                // form, names the stored entry.
                if (String.Compare(fields[i], field, true) != 0)
                    continue;

                tempSignHeaders += fields[i];
                tempSignHeaders += ":";

                // A separate copy is taken so canonical rewriting leaves the message bytes
                // untouched.
                byte[] r = new byte[h_len];
                System.Buffer.BlockCopy(headers.Buffer, headers.Offset, r, 0, h_len);

                // https://tools.ietf.org/html/rfc6376#section-3.4.1
                if (type == EASendMail.DkimCanonMethod.Simple)
                {
                    ReplaceHeader(ref hdr, item, r);

                    continue;
                }

                ByteBuilder repl = UnfoldHeader(r);

                ByteBuilder all = new ByteBuilder();
                all.AppendString(item);
                all.AppendString(":");

                BytePointer value = (BytePointer)repl.ToArray();
                // Skipping the name's length and then any colon, spaces and tabs leaves only the
                // value. Example: Subject:  Hi  there CRLF becomes subject:Hi there CRLF.
                value += item.Length;

                while (value.Current == ':' || value.Current == ' ' || value.Current == '\t')
                    ++value;

                repl = CompressWhitespace(value.ToArray());
                all.AppendBuilder(repl);

                ReplaceHeader(ref hdr, item, all.ToArray());
            }

            // Moves past the field; a CRLF at the new position is the blank line that ends the
            // header block.
            headers += h_len;
            if (BytePointer.Compare(headers, "\r\n", 2) == 0)
                break;
        }

        int size1 = hdr.Count;
        result.Clear();
        for (int i = 0; i < size1; i++)
        {
            bTemp = hdr[i] as byte[];
            result.AppendBytes(bTemp);
        }

        hdr.Clear();

        // Raw simple-mode copies may hold lone CR or LF; every break becomes CRLF before the
        // trailing whitespace is cut and a single CRLF restored.
        result = NormalizeLineBreaks(result.ToArray());
        result.TrimEnd("\r\n \t");
        result.AppendString("\r\n");

        return result;
    }
}
