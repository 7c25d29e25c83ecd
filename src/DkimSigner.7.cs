/*
 * Adds DKIM-Signature headers to a raw message held as bytes. Sign follows a chain of DkimConfig
 * objects linked through Sibling and builds one header per config. To build a header, the selected
 * headers are canonicalized and the body is hashed, giving the h= and bh= values. The canonical
 * headers, followed by the unsigned signature header, are then RSA-signed, and the folded base64
 * result fills the b= tag. Every header is computed over the same original bytes and placed in
 * front of them, so no signature covers another one.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using EASendMail;

/// <summary>
/// Holds one DkimConfig, the head of a Sibling chain. The static helpers share no state, so only
/// Sign and SignMessage read it.
/// </summary>
internal class DkimSigner
{
    private DkimConfig config;
    public DkimSigner(DkimConfig config)
    {
        this.config = config;
    }

    /// <summary>
    /// Runs the same steps as BuildSignatureHeader, but only for the instance config. The returned
    /// array holds the finished header bytes followed by the whole original message.
    /// </summary>
    private byte[] SignMessage(byte[] message)
    {
        string[] headerNames = new string[] { "sender", "from", "to", "date", "subject", "mime-version", "content-type", "message-id" };
        string headersToSign = config.HeadersToSign.ToLower();
        if (headersToSign.IndexOf("sender") >= 0 && headersToSign.IndexOf("from") >= 0)
        {
            headerNames = headersToSign.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < headerNames.Length; i++) headerNames[i] = headerNames[i].Trim();
        }
        zpjohfjd source = (zpjohfjd)message;
        string signedHeaders = "";
        byte[] canonicalHeaders = CanonicalizeHeaders(config.CanonAlgorithm, source, headerNames, ref signedHeaders).zyowumoe();
        signedHeaders = signedHeaders.TrimEnd(":".ToCharArray());
        int limit = config.IsSignHeaderOnly ? 0 : -1;
        int bodyLength = 0;
        string bodyHash = ComputeBodyHash(config.RsaHashAlgorithm, config.CanonAlgorithm, message, limit, ref bodyLength);
        string header = (config.RsaHashAlgorithm != DkimHashAlgorithm.Sha1) ? "DKIM-Signature: v=1; a=rsa-sha256; " : "DKIM-Signature: v=1; a=rsa-sha1; ";
        header += (config.CanonAlgorithm != DkimCanonMethod.Simple) ? "c=relaxed/relaxed;\r\n  " : "c=simple/simple;\r\n  ";
        header += string.Format("s={0}; d={1};", config.Selector, config.Domain);
        if (limit != -1)
        {
            header += string.Format(" l={0};", bodyLength);
        }
        header += "\r\n  ";
        header += string.Format("h={0};\r\n  ", signedHeaders);
        header += string.Format("bh={0};\r\n  ", bodyHash);
        header += "b=";
        byte[] headerBytes = Encoding.ASCII.GetBytes(header);
        zpjohfje signatureHeader = new zpjohfje();
        signatureHeader.zyowumoh(headerBytes);
        if (config.CanonAlgorithm != DkimCanonMethod.Simple)
        {
            string relaxedHeader = "dkim-signature:" + header.Substring("dkim-signature:".Length).Trim(" \t\r\n".ToCharArray());
            signatureHeader = zpjohfjp.zjmbxfdy(Encoding.Default.GetBytes(relaxedHeader));
            signatureHeader.zyowumob("\r\n");
        }
        zpjohfje signedData = new zpjohfje();
        signedData.zyowumoh(canonicalHeaders);
        signedData.zyowumom(signatureHeader);
        string signature = SignData(config.RsaHashAlgorithm, config.PrivateKey, signedData.zyowumoe(), 0, signedData.ztxnpfbp);
        header += FoldSignature(signature);
        header += "\r\n";
        zpjohfjd headerData = (zpjohfjd)header;
        byte[] result = new byte[headerData.zywbxtoc + message.Length];
        if (headerData.zywbxtoc > 0)
        {
            Buffer.BlockCopy(headerData.zywbxtnw, 0, result, 0, headerData.zywbxtoc);
        }
        Buffer.BlockCopy(message, 0, result, headerData.zywbxtoc, message.Length);
        return result;
    }

    /// <summary>
    /// Returns the input unchanged when no config is set. Otherwise each config in the Sibling
    /// chain adds one header, in chain order. Every header is built over the same original bytes,
    /// so a later header never covers an earlier one. The joined headers are then placed ahead of
    /// the message in a new array.
    /// </summary>
    public byte[] Sign(byte[] message)
    {
        if (config == null)
        {
            return message;
        }
        StringBuilder headers = new StringBuilder();
        for (DkimConfig current = config; current != null; current = current.Sibling)
        {
            headers.Append(BuildSignatureHeader(current, message));
        }
        zpjohfjd headerData = (zpjohfjd)headers.ToString();
        byte[] result = new byte[headerData.zywbxtoc + message.Length];
        if (headerData.zywbxtoc > 0)
        {
            Buffer.BlockCopy(headerData.zywbxtnw, 0, result, 0, headerData.zywbxtoc);
        }
        Buffer.BlockCopy(message, 0, result, headerData.zywbxtoc, message.Length);
        return result;
    }

    /// <summary>
    /// Produces one complete DKIM-Signature header ending in CRLF. The tag text is first built with
    /// an empty b= value and appended after the canonical headers, canonicalized the same way as
    /// they are. That combined input is signed, and the folded base64 signature is written after
    /// b=.
    /// </summary>
    private static string BuildSignatureHeader(DkimConfig dkimConfig, byte[] message)
    {
        // The default list is used unless HeadersToSign contains both "sender" and "from" as
        // substrings. When it does, the names are split on commas and trimmed of surrounding
        // whitespace.
        string[] headerNames = new string[] { "sender", "from", "to", "date", "subject", "mime-version", "content-type", "message-id" };
        string headersToSign = dkimConfig.HeadersToSign.ToLower();
        if (headersToSign.IndexOf("sender") >= 0 && headersToSign.IndexOf("from") >= 0)
        {
            headerNames = headersToSign.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < headerNames.Length; i++) headerNames[i] = headerNames[i].Trim();
        }
        zpjohfjd source = (zpjohfjd)message;
        string signedHeaders = "";
        // signedHeaders receives each matched name plus a colon, once per matching header
        // instance, in the order found. The trailing colon is then cut to form the h= value, e.g.
        // from:to:subject.
        byte[] canonicalHeaders = CanonicalizeHeaders(dkimConfig.CanonAlgorithm, source, headerNames, ref signedHeaders).zyowumoe();
        signedHeaders = signedHeaders.TrimEnd(":".ToCharArray());
        // IsSignHeaderOnly gives limit 0, which makes ComputeBodyHash skip the body and adds an
        // l=0 tag. Otherwise -1 means the whole canonical body is hashed and no l= tag is written.
        int limit = dkimConfig.IsSignHeaderOnly ? 0 : -1;
        int bodyLength = 0;
        string bodyHash = ComputeBodyHash(dkimConfig.RsaHashAlgorithm, dkimConfig.CanonAlgorithm, message, limit, ref bodyLength);
        // The a= tag follows the same test as HashBody: Sha1 gives rsa-sha1, every other value
        // rsa-sha256.
        string header = (dkimConfig.RsaHashAlgorithm != DkimHashAlgorithm.Sha1) ? "DKIM-Signature: v=1; a=rsa-sha256; " : "DKIM-Signature: v=1; a=rsa-sha1; ";
        // Headers and body share one canonicalization; only Simple gives simple/simple.
        header += (dkimConfig.CanonAlgorithm != DkimCanonMethod.Simple) ? "c=relaxed/relaxed;\r\n  " : "c=simple/simple;\r\n  ";
        header += string.Format("s={0}; d={1};", dkimConfig.Selector, dkimConfig.Domain);
        if (limit != -1)
        {
            header += string.Format(" l={0};", bodyLength);
        }
        header += "\r\n  ";
        header += string.Format("h={0};\r\n  ", signedHeaders);
        header += string.Format("bh={0};\r\n  ", bodyHash);
        // b= is left empty here, because the signature is computed over this unsigned form and
        // then appended after it.
        header += "b=";
        byte[] headerBytes = Encoding.ASCII.GetBytes(header);
        zpjohfje signatureHeader = new zpjohfje();
        signatureHeader.zyowumoh(headerBytes);
        // In relaxed mode the signed copy is rebuilt. "DKIM-Signature:" and "dkim-signature:" are
        // both 15 characters, so Substring skips exactly the name and colon, which are rewritten
        // in lower case. The rest is trimmed of space, tab, CR and LF and passed to
        // zpjohfjp.zjmbxfdy. In simple mode the ASCII bytes are signed as written.
        if (dkimConfig.CanonAlgorithm != DkimCanonMethod.Simple)
        {
            string relaxedHeader = "dkim-signature:" + header.Substring("dkim-signature:".Length).Trim(" \t\r\n".ToCharArray());
            signatureHeader = zpjohfjp.zjmbxfdy(Encoding.Default.GetBytes(relaxedHeader));
            signatureHeader.zyowumob("\r\n");
        }
        // The signed input is the canonical selected headers followed by the signature header with
        // its empty b=. Its first ztxnpfbp bytes are signed.
        zpjohfje signedData = new zpjohfje();
        signedData.zyowumoh(canonicalHeaders);
        signedData.zyowumom(signatureHeader);
        string signature = SignData(dkimConfig.RsaHashAlgorithm, dkimConfig.PrivateKey, signedData.zyowumoe(), 0, signedData.ztxnpfbp);
        // The folded value continues the b= tag, and a CRLF then closes the header.
        header += FoldSignature(signature);
        header += "\r\n";
        return header;
    }

    /// <summary>
    /// Splits the base64 signature into 72-character pieces joined by CRLF plus four spaces, so
    /// each break is a folded continuation. A 2048-bit key gives 256 bytes, which is 344 base64
    /// characters: four full pieces (288 characters), four breaks and a final 56-character piece. A
    /// value of 72 characters or fewer is returned unbroken.
    /// </summary>
    private static string FoldSignature(string signature)
    {
        StringBuilder builder = new StringBuilder();
        int lineLength = 72;
        while (signature.Length > lineLength)
        {
            builder.Append(signature.Substring(0, lineLength));
            signature = signature.Substring(lineLength);
            builder.Append("\r\n    ");
        }
        builder.Append(signature);
        return builder.ToString();
    }

    /// <summary>
    /// Returns the base64 digest of the first count bytes of data. Sha1 selects SHA-1; any other
    /// value selects SHA-256.
    /// </summary>
    private static string HashBody(DkimHashAlgorithm algorithm, byte[] data, int offset, int count)
    {
        if (algorithm == DkimHashAlgorithm.Sha1)
        {
            return Convert.ToBase64String(SHA1.Create().ComputeHash(data, 0, count));
        }
        return Convert.ToBase64String(SHA256.Create().ComputeHash(data, 0, count));
    }

    /// <summary>
    /// Parses the key with zpjohfke.zgqhuila and copies its parts into RSAParameters the same way
    /// ImportPrivateKey does. It then signs count bytes from offset with SHA-256 whatever hash is
    /// configured, and returns base64.
    /// </summary>
    public static string SignSha256(string privateKey, byte[] data, int offset, int count)
    {
        zpjohfkf key = zpjohfke.zgqhuila(privateKey);
        RSAParameters parameters = new RSAParameters();
        parameters.Modulus = key.zgfaxiqm;
        parameters.Exponent = key.zgfaxiqn;
        parameters.D = key.zgfaxiqo;
        parameters.P = key.zgfaxiqp;
        parameters.Q = key.zgfaxiqq;
        parameters.DP = key.zgfaxiqr;
        parameters.DQ = key.zgfaxiqs;
        parameters.InverseQ = key.zgfaxiqt;
        RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
        provider.ImportParameters(parameters);
        return Convert.ToBase64String(provider.SignData(data, offset, count, SHA256.Create()));
    }

    /// <summary>
    /// Signs the range with RSACryptoServiceProvider.SignData, which uses PKCS#1 v1.5 padding. Only
    /// Sha256 selects SHA-256; any other value selects SHA-1. The base64 result is what
    /// FoldSignature splits.
    /// </summary>
    private static string SignData(DkimHashAlgorithm algorithm, string privateKey, byte[] data, int offset, int count)
    {
        RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
        provider.ImportParameters(ImportPrivateKey(privateKey));
        if (algorithm == DkimHashAlgorithm.Sha256)
        {
            return Convert.ToBase64String(provider.SignData(data, offset, count, SHA256.Create()));
        }
        return Convert.ToBase64String(provider.SignData(data, offset, count, SHA1.Create()));
    }

    /// <summary>
    /// Copies the eight parts of the key parsed by zpjohfke.zgqhuila into RSAParameters. D and the
    /// CRT values P, Q, DP, DQ and InverseQ are what let the imported provider sign.
    /// </summary>
    private static RSAParameters ImportPrivateKey(string privateKey)
    {
        zpjohfkf key = zpjohfke.zgqhuila(privateKey);
        RSAParameters parameters = new RSAParameters();
        parameters.Modulus = key.zgfaxiqm;
        parameters.Exponent = key.zgfaxiqn;
        parameters.D = key.zgfaxiqo;
        parameters.P = key.zgfaxiqp;
        parameters.Q = key.zgfaxiqq;
        parameters.DP = key.zgfaxiqr;
        parameters.DQ = key.zgfaxiqs;
        parameters.InverseQ = key.zgfaxiqt;
        return parameters;
    }

    /// <summary>
    /// Joins a folded header into one line for relaxed canonicalization. For each CRLF found, the
    /// text before it is added after a zyowumob call with CR, LF, tab and space, and every
    /// following CR or LF byte is skipped. If the next line starts with a space or tab, one space
    /// is added and the rest of that blank run is skipped. "Subject: a\r\n\t  b\r\n" thus becomes
    /// "Subject: a b" with a closing CRLF.
    /// </summary>
    private static zpjohfje UnfoldHeader(byte[] header)
    {
        zpjohfje output = new zpjohfje(header.Length + 1);
        zpjohfjd lineBreak = null;
        zpjohfjd current = (zpjohfjd)header;
        for (; (lineBreak = current.zutclhfv("\r\n")) != null; current = lineBreak.zutclhfp())
        {
            zpjohfje line = new zpjohfje();
            line.zyowumoj(current, lineBreak - current);
            line.zyowumob("\r\n\t ");
            output.zyowumom(line);
            // If the input ends at any of the three checks below, current is set to null, so
            // nothing but the closing CRLF is added after the loop.
            while (lineBreak.zywbxtoa == 13 || lineBreak.zywbxtoa == 10)
            {
                lineBreak++;
            }
            if (lineBreak.zywbxtnx)
            {
                current = null;
                break;
            }
            if (lineBreak.zywbxtoa == 32 || lineBreak.zywbxtoa == 9)
            {
                lineBreak++;
                output.zyowumoc(" ");
            }
            if (lineBreak.zywbxtnx)
            {
                current = null;
                break;
            }
            while (lineBreak.zywbxtoa == 32 || lineBreak.zywbxtoa == 9)
            {
                lineBreak++;
            }
            if (lineBreak.zywbxtnx)
            {
                current = null;
                break;
            }
        }
        // Text after the last CRLF, if any, is added as it stands.
        if (current != null)
        {
            output.zyowumoi(current);
        }
        output.zyowumob("\r\n");
        output.zyowumoc("\r\n");
        return output;
    }

    /// <summary>
    /// Collapses each run of spaces and tabs to a single space. A run followed by CR or LF, or one
    /// that reaches the end, is dropped instead, so "a \t b  \r\n" gives "a b\r\n". Leading blanks
    /// become one space. Empty input returns an empty result.
    /// </summary>
    private static zpjohfje CompressWhitespace(byte[] value)
    {
        zpjohfje output = new zpjohfje();
        zpjohfjd source = (zpjohfjd)value;
        if (source.zywbxtoc == 0)
        {
            return output;
        }
        zpjohfjd whitespace = null;
        zpjohfjd current = source.zutclhfp();
        for (; (whitespace = current.zutclhfv(" \t")) != null; current = whitespace)
        {
            output.zyowumoj(current, whitespace - current);
            // Clearing current means that when a run reaches the end, the break leaves nothing
            // more to append. Otherwise the for step resumes at the first non-blank byte.
            current = null;
            while (whitespace.zywbxtoa == 32 || whitespace.zywbxtoa == 9)
            {
                whitespace++;
            }
            if (whitespace.zywbxtnx)
            {
                break;
            }
            if (whitespace.zywbxtoa == 13 || whitespace.zywbxtoa == 10)
            {
                continue;
            }
            output.zyowumoc(" ");
        }
        if (current != null)
        {
            output.zyowumoi(current);
        }
        return output;
    }

    /// <summary>
    /// Rewrites every line ending as CRLF, where a CR, an LF or a CRLF each count as one ending.
    /// For example, "a\nb\r\rc" gives "a\r\nb\r\n\r\nc".
    /// </summary>
    private static zpjohfje NormalizeLineBreaks(byte[] data)
    {
        zpjohfje output = new zpjohfje(data.Length + 0x400);
        zpjohfjd source = (zpjohfjd)data;
        zpjohfjd lineStart = source.zutclhfp();
        zpjohfjd current = lineStart.zutclhfp();
        zpjohfjd end = source + data.Length;
        while (current < end)
        {
            if (current.zywbxtoa != 13 && current.zywbxtoa != 10)
            {
                current++;
            }
            else
            {
                output.zyowumoj(lineStart, current - lineStart);
                output.zyowumoc("\r\n");
                lineStart = null;
                if (current.zywbxtoa == 13)
                {
                    current++;
                    if (current.zywbxtoa == 10)
                    {
                        current++;
                    }
                }
                else
                {
                    current++;
                }
                // When the input ends with a line ending, lineStart stays null and nothing more is
                // added after the loop.
                if (current >= end)
                {
                    break;
                }
                lineStart = current.zutclhfp();
            }
        }
        if (lineStart != null)
        {
            output.zyowumoi(lineStart);
        }
        return output;
    }

    /// <summary>
    /// Inserts header so that entries sharing a name sit in the reverse of the order they were
    /// added. Each existing entry that starts with name plus a colon (zutclhgh returning 0) gives
    /// its slot to the pending entry and becomes pending itself through zkkowave. The last pending
    /// entry is appended. Adding A1, B, A2 gives [A2, B, A1], and other names keep their positions.
    /// </summary>
    private static void AddHeader(ref ArrayList headers, string name, byte[] header)
    {
        int count = headers.Count;
        string prefix = name;
        prefix += ":";
        byte[] pending = header;
        for (int i = 0; i < count; i++)
        {
            zpjohfjd existing = (zpjohfjd)(headers[i] as byte[]);
            if (zpjohfjd.zutclhgh(existing, prefix, prefix.Length) == 0)
            {
                headers[i] = pending;
                pending = existing.zkkowave;
            }
        }
        headers.Add(pending);
    }

    /// <summary>
    /// Returns the base64 body hash and sets bodyLength to the number of canonical bytes hashed. If
    /// limit is 0 or zutclhfz returns null, the work is skipped and a constant base64 string is
    /// returned with bodyLength 0. The same string is returned when canonicalization leaves
    /// nothing.
    /// </summary>
    private static string ComputeBodyHash(DkimHashAlgorithm algorithm, DkimCanonMethod method, byte[] message, int limit, ref int bodyLength)
    {
        string hash = "";
        zpjohfjd body = (zpjohfjd)message;
        body = body.zutclhfz();
        if (body == null || limit == 0)
        {
            if (algorithm == DkimHashAlgorithm.Sha1)
            {
                hash = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
            }
            else
            {
                hash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
            }
            bodyLength = 0;
            return hash;
        }
        zpjohfje output = new zpjohfje(body.zywbxtoc + 20);
        // Relaxed first pass. A run of spaces and tabs becomes one space when more text follows on
        // the line, and is dropped when a CR, an LF or the body end comes next. For example, "x \t
        // y \r\n" becomes "x y\r\n".
        bool inWhitespace = false;
        zpjohfjd current = body.zutclhfp();
        int length = body.zywbxtoc;
        zpjohfjd bodyEnd = body.zutclhfp() + length;
        // Whitespace is compressed only in relaxed form. In simple form the body bytes are kept
        // as they are, so the relaxed whitespace rules do not apply in that case.
        if (method != DkimCanonMethod.Simple)
        {
            while (current < bodyEnd)
            {
                if (current.zywbxtoa != 9 && current.zywbxtoa != 32)
                {
                    if (inWhitespace)
                    {
                        inWhitespace = false;
                        if (current.zywbxtoa != 13 && current.zywbxtoa != 10)
                        {
                            output.zyowumok(32);
                        }
                    }
                    output.zyowumok(current.zywbxtoa);
                }
                else
                {
                    inWhitespace = true;
                }
                current++;
            }
            message = new byte[output.ztxnpfbp + 1];
            Buffer.BlockCopy(output.zjpiuhwi, 0, message, 0, output.ztxnpfbp);
            length = output.ztxnpfbp;
        }
        else
        {
            message = body.zutclhfl();
        }
        // Second pass, used in both modes. Line endings become CRLF and wait in pendingBreaks
        // until a byte that is not CR or LF follows, so empty lines at the end never reach output.
        // "x\r\n\r\n\r\n" keeps only "x" here.
        current = (zpjohfjd)message;
        zpjohfjd dataEnd = current.zutclhfp() + length;
        zpjohfjd lineStart = current.zutclhfp();
        output.zyowumod();
        zpjohfje pendingBreaks = new zpjohfje();
        while (current < dataEnd)
        {
            if (current.zywbxtoa == 13 || current.zywbxtoa == 10)
            {
                if (lineStart != null && current - lineStart > 0)
                {
                    output.zyowumoj(lineStart, current - lineStart);
                }
                pendingBreaks.zyowumoc("\r\n");
                lineStart = null;
                if (current.zywbxtoa == 13)
                {
                    current++;
                    // A CR as the last byte ends the loop with its break still pending.
                    if (current >= dataEnd)
                    {
                        break;
                    }
                    if (current.zywbxtoa == 10)
                    {
                        current++;
                    }
                }
                else
                {
                    current++;
                }
                if (current >= dataEnd)
                {
                    break;
                }
                if (current.zywbxtoa != 13 && current.zywbxtoa != 10)
                {
                    output.zyowumom(pendingBreaks);
                    pendingBreaks.zyowumod();
                    lineStart = current.zutclhfp();
                }
            }
            else
            {
                current++;
            }
        }
        // A last line without a line ending is added as it stands. pendingBreaks is empty by then,
        // so no CRLF follows it.
        if (lineStart != null)
        {
            output.zyowumoj(lineStart, current - lineStart);
        }
        // This is reached when the body holds nothing but blanks and line endings.
        if (output.ztxnpfbp == 0)
        {
            if (algorithm == DkimHashAlgorithm.Sha1)
            {
                hash = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
            }
            else
            {
                hash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
            }
            bodyLength = 0;
            return hash;
        }
        // Any number of trailing line endings collapses to a single CRLF.
        if (pendingBreaks.ztxnpfbp > 0)
        {
            output.zyowumoc("\r\n");
        }
        byte[] canonicalBody = output.zyowumoe();
        // A positive limit is clamped to the canonical length, and grows by one when it would end
        // between a CR and its LF. For example, limit 5 over "abcd\r\nx" gives bodyLength 6. With
        // -1 the whole canonical body counts.
        if (limit != -1)
        {
            bodyLength = (limit > canonicalBody.Length) ? canonicalBody.Length : limit;
            if (canonicalBody[bodyLength - 1] == 13 && bodyLength < canonicalBody.Length && canonicalBody[bodyLength] == 10)
            {
                bodyLength = bodyLength + 1;
            }
        }
        else
        {
            bodyLength = canonicalBody.Length;
        }
        return HashBody(algorithm, canonicalBody, 0, bodyLength);
    }

    /// <summary>
    /// Collects the headers listed in headerNames, in canonical form, into one block and records
    /// their names in signedHeaders. Each step reads one header through zpjohfkm.zelkbhmf (name,
    /// value and byte length) and compares it, ignoring case, with every configured name. It then
    /// moves message forward by that length. The loop stops when the call fails or the next two
    /// bytes are CRLF, the blank line that ends the header section.
    /// </summary>
    private static zpjohfje CanonicalizeHeaders(DkimCanonMethod method, zpjohfjd message, string[] headerNames, ref string signedHeaders)
    {
        zpjohfje output = new zpjohfje(0x800);
        ArrayList headers = new ArrayList();
        string name = "";
        string value = "";
        int length = 0;
        while (zpjohfkm.zelkbhmf(message.zutclhfp(), ref name, ref value, 0, ref length))
        {
            int nameCount = headerNames.Length;
            for (int i = 0; i < nameCount; i++)
            {
                string lowerName = headerNames[i].ToLower();
                if (string.Compare(headerNames[i], name, true) == 0)
                {
                    // Every match adds the name again: two To headers give "to:to:", and a name
                    // listed twice in headerNames also matches twice.
                    signedHeaders = signedHeaders + headerNames[i];
                    signedHeaders = signedHeaders + ":";
                    byte[] header = new byte[length];
                    Buffer.BlockCopy(message.zywbxtnw, message.zywbxtnz, header, 0, length);
                    // Simple mode keeps the header's raw bytes, folds and line endings included.
                    if (method == DkimCanonMethod.Simple)
                    {
                        AddHeader(ref headers, lowerName, header);
                    }
                    else
                    {
                        // Relaxed mode unfolds the header and writes the lower-case name and a
                        // colon. It skips the original name and any colons, spaces and tabs after
                        // it, then compresses blanks in the value. "Subject:  Hi  there" becomes
                        // "subject:Hi there" plus its line ending.
                        zpjohfje unfolded = UnfoldHeader(header);
                        zpjohfje relaxed = new zpjohfje();
                        relaxed.zyowumoc(lowerName);
                        relaxed.zyowumoc(":");
                        zpjohfjd cursor = (zpjohfjd)unfolded.zyowumoe();
                        cursor += lowerName.Length;
                        while (cursor.zywbxtoa == 58 || cursor.zywbxtoa == 32 || cursor.zywbxtoa == 9)
                        {
                            cursor++;
                        }
                        unfolded = CompressWhitespace(cursor.zutclhfl());
                        relaxed.zyowumom(unfolded);
                        AddHeader(ref headers, lowerName, relaxed.zyowumoe());
                    }
                }
            }
            message += length;
            if (zpjohfjd.zutclhgh(message, "\r\n", 2) == 0)
            {
                break;
            }
        }
        int count = headers.Count;
        output.zyowumod();
        for (int i = 0; i < count; i++)
        {
            byte[] header = headers[i] as byte[];
            output.zyowumoh(header);
        }
        headers.Clear();
        // The joined block gets CRLF line endings and is then closed with a CRLF, ahead of the
        // signature header that BuildSignatureHeader appends.
        output = NormalizeLineBreaks(output.zyowumoe());
        output.zyowumob("\r\n \t");
        output.zyowumoc("\r\n");
        return output;
    }

}
