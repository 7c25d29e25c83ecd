/*
 * Builds DKIM-Signature headers and puts them in front of a raw message. SignMessageDkim walks the
 * chain of DkimConfig objects linked through Sibling and asks AddSiblingDkimHeader for one header
 * per config, each computed over the unchanged input bytes. Each header is built in four steps.
 * ProcessHeaders selects and canonicalizes the signed headers, AddDkimBodyHash canonicalizes and
 * hashes the body, and the tag list is assembled ending in an empty "b=". The canonical headers
 * plus that unfinished header are then RSA-signed, and the folded base64 signature is appended
 * after "b=".
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Collections;

namespace EASendMail;

/// <summary>
/// 设置邮件域签名（Domainkeys Identified Mail）
/// </summary>
class DkimSigner
{
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="config">DKIM/DomainKeys 设置</param>
    public DkimSigner(DkimConfig config)
    {
        m_dkimConfig = config;
    }

    /// <summary>
    /// Configuration read by AddDkimHeader and the head of the chain walked by SignMessageDkim;
    /// when it is null, SignMessageDkim returns the input array itself.
    /// </summary>
    private DkimConfig m_dkimConfig;

    /// <summary>
    /// Produces the message with a single DKIM-Signature header for m_dkimConfig prepended, using
    /// the same steps as AddSiblingDkimHeader but copying the header in front of inBytes itself
    /// instead of returning it as a string.
    /// </summary>
    private byte[] AddDkimHeader(byte[] inBytes)
    {
        // Default header names, used unless the configured list contains both "sender" and "from".
        string[] HdrToSign = new string[]{ "sender", "from", "to", "date", "subject", "mime-version", "content-type", "message-id" };
        string Covered = m_dkimConfig.HeadersToSign.ToLower();

        // IndexOf matches substrings, so a list like "From, To , Sender" qualifies; after
        // lowercasing, splitting on commas and trimming it becomes ["from","to","sender"], and
        // that list replaces the defaults completely.
        if (Covered.IndexOf("sender") >= 0 && Covered.IndexOf("from") >= 0)
        {
            HdrToSign = Covered.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < HdrToSign.Length; i++) HdrToSign[i] = HdrToSign[i].Trim();
        }

        BytePointer stream = (BytePointer)inBytes;
        string dkimLastHeader = "";

        // canonicalize headers listed in HdrToSign
        byte[] hdrCanon = ProcessHeaders(m_dkimConfig.CanonAlgorithm, stream, HdrToSign, ref dkimLastHeader).ToArray();
        // ProcessHeaders leaves a trailing colon after each matched name, so "from:to:" becomes
        // "from:to" for the h= tag; with no matches this stays empty.
        dkimLastHeader = dkimLastHeader.TrimEnd(":".ToCharArray());

        // Zero means only the headers are signed, so the body hash becomes the empty-body value
        // with l=0, while -1 hashes the whole body and omits l=.
        int lengthToCheck = 0;
        if (!m_dkimConfig.IsSignHeaderOnly)
        {
            lengthToCheck = -1;
        }

        // hash body
        int bodyLength = 0;
        string dkimHash = AddDkimBodyHash(m_dkimConfig.RsaHashAlgorithm, m_dkimConfig.CanonAlgorithm, inBytes, lengthToCheck, ref bodyLength);

        string dkimHeader;
        // Any algorithm other than Sha1 is labelled rsa-sha256, matching the hash choice in
        // HashBytes and AddDkimHeaderSignature.
        if (m_dkimConfig.RsaHashAlgorithm == DkimHashAlgorithm.Sha1)
        {
            dkimHeader = "DKIM-Signature: v=1; a=rsa-sha1; ";
        }
        else
        {
            dkimHeader = "DKIM-Signature: v=1; a=rsa-sha256; ";
        }

        if (m_dkimConfig.CanonAlgorithm == DkimCanonMethod.Simple)
        {
            dkimHeader += "c=simple/simple;\r\n  ";
        }
        else
        {
            dkimHeader += "c=relaxed/relaxed;\r\n  ";
        }

        dkimHeader += string.Format("s={0}; d={1};", m_dkimConfig.Selector, m_dkimConfig.Domain);
        // The l= tag appears only for a limited body length, which in this method means the
        // header-only case, giving " l=0;".
        if (lengthToCheck != -1)
        {
            dkimHeader += string.Format(" l={0};", bodyLength);
        }
        dkimHeader += "\r\n  ";

        dkimHeader += string.Format("h={0};\r\n  ", dkimLastHeader);
        dkimHeader += string.Format("bh={0};\r\n  ", dkimHash);
        dkimHeader += "b=";

        // The header still ends in "b=" with no line break, because the signature is computed over
        // the header with an empty b= value.
        byte[] hdrDKIM = System.Text.Encoding.ASCII.GetBytes(dkimHeader);

        /* produce the canonicalized DKIM header with empty signature */
        ByteBuilder tmpStream = new ByteBuilder();
        tmpStream.AppendBytes(hdrDKIM);
        if (m_dkimConfig.CanonAlgorithm != DkimCanonMethod.Simple)
        {
            // "DKIM-Signature:" and "dkim-signature:" have the same length of 15 characters, so
            // Substring cuts exactly after the colon; the value is trimmed and the result is
            // relaxed-canonicalized, and its trailing CRLF is removed because this header is
            // hashed last without a line ending.
            string relaxedHeader = "dkim-signature:" + dkimHeader.Substring("dkim-signature:".Length).Trim(" \t\r\n".ToCharArray());
            tmpStream = DkimRelaxedCanonicalizer.Canonicalize(System.Text.Encoding.Default.GetBytes(relaxedHeader));
            tmpStream.TrimEnd("\r\n");
        }

        /* join the signed headers and the DKIM header and sign them */
        ByteBuilder avail = new ByteBuilder();
        // The signed data is the canonical header block, which ProcessHeaders ends with one CRLF,
        // directly followed by the canonical DKIM header.
        avail.AppendBytes(hdrCanon);
        avail.AppendBuffer(tmpStream);
        string dkimResult = AddDkimHeaderSignature(
            m_dkimConfig.RsaHashAlgorithm,
            m_dkimConfig.PrivateKey, avail.ToArray(), 0, avail.Length);

        // The base64 signature is folded into 72-character pieces so the header lines stay short.
        dkimHeader += AddDkimSplit(dkimResult);
        dkimHeader += "\r\n";

        BytePointer dkimStream = (BytePointer)dkimHeader;
        // The finished header bytes come first and the original message follows unchanged.
        byte[] newMessageData = new byte[dkimStream.Length + inBytes.Length];

        if (dkimStream.Length > 0)
        {
            Buffer.BlockCopy(dkimStream.Buffer, 0, newMessageData, 0, dkimStream.Length);
        }

        Buffer.BlockCopy(inBytes, 0, newMessageData, dkimStream.Length, inBytes.Length);

        return newMessageData;
    }/*end AddDkimHeader*/

    /// <summary>
    /// 添加签名
    /// </summary>
    /// <param name="inBytes">邮件文件</param>
    /// <returns>添加签名后的邮件文件</returns>
    public byte[] SignMessageDkim(byte[] inBytes)
    {
        // With no configuration the input array is returned as is, not copied.
        if (m_dkimConfig == null)
        {
            return inBytes;
        }

        StringBuilder hdrCanonBuilder = new StringBuilder();

        DkimConfig config = m_dkimConfig;
        // Each config in the Sibling chain yields one header, and each is computed from the
        // original inBytes, so no signature covers another DKIM-Signature header; the first
        // config's header ends up topmost.
        while(config != null)
        {
            hdrCanonBuilder.Append(AddSiblingDkimHeader(config, inBytes));
            config = config.Sibling;
        }

        BytePointer hdrCanonStream = (BytePointer)hdrCanonBuilder.ToString();

        // All headers are joined into one block and copied in front of the message, so the message
        // is copied once no matter how many configs there are.
        byte[] newMessageData = new byte[hdrCanonStream.Length + inBytes.Length];

        if (hdrCanonStream.Length > 0)
        {
            Buffer.BlockCopy(hdrCanonStream.Buffer, 0, newMessageData, 0, hdrCanonStream.Length);
        }

        Buffer.BlockCopy(inBytes, 0, newMessageData, hdrCanonStream.Length, inBytes.Length);

        return newMessageData;
    }/*end SignMessageDkim*/

    /// <summary>
    /// Returns the complete DKIM-Signature header, including its final CRLF, for one config. The
    /// steps are the same as in AddDkimHeader: choose the header names, canonicalize the headers,
    /// hash the body, build the tags up to "b=", canonicalize that header, and sign.
    /// </summary>
    private static string AddSiblingDkimHeader(DkimConfig config, byte[] inBytes)
    {
        string[] HdrToSign = new string[] { "sender", "from", "to", "date", "subject", "mime-version", "content-type", "message-id" };
        string Covered = config.HeadersToSign.ToLower();
        if (Covered.IndexOf("sender") >= 0 && Covered.IndexOf("from") >= 0)
        {
            HdrToSign = Covered.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < HdrToSign.Length; i++) HdrToSign[i] = HdrToSign[i].Trim();
        }

        BytePointer stream = (BytePointer)inBytes;
        string dkimLastHeader = "";

        // canonicalize headers listed in HdrToSign
        byte[] hdrCanon = ProcessHeaders(config.CanonAlgorithm, stream, HdrToSign, ref dkimLastHeader).ToArray();
        dkimLastHeader = dkimLastHeader.TrimEnd(":".ToCharArray());

        int lengthToCheck = 0;
        // IsSignHeaderOnly turns the body hash into the empty-body value and adds l=0; otherwise
        // the whole body is hashed.
        if (!config.IsSignHeaderOnly)
        {
            lengthToCheck = -1;
        }

        // hash body
        int bodyLength = 0;
        string dkimHash = AddDkimBodyHash(config.RsaHashAlgorithm, config.CanonAlgorithm, inBytes, lengthToCheck, ref bodyLength);

        string dkimHeader;
        if (config.RsaHashAlgorithm == DkimHashAlgorithm.Sha1)
        {
            dkimHeader = "DKIM-Signature: v=1; a=rsa-sha1; ";
        }
        else
        {
            dkimHeader = "DKIM-Signature: v=1; a=rsa-sha256; ";
        }

        if (config.CanonAlgorithm == DkimCanonMethod.Simple)
        {
            dkimHeader += "c=simple/simple;\r\n  ";
        }
        else
        {
            dkimHeader += "c=relaxed/relaxed;\r\n  ";
        }

        dkimHeader += string.Format("s={0}; d={1};", config.Selector, config.Domain);
        if (lengthToCheck != -1)
        {
            dkimHeader += string.Format(" l={0};", bodyLength);
        }
        dkimHeader += "\r\n  ";

        dkimHeader += string.Format("h={0};\r\n  ", dkimLastHeader);
        dkimHeader += string.Format("bh={0};\r\n  ", dkimHash);
        dkimHeader += "b=";

        byte[] hdrDKIM = System.Text.Encoding.ASCII.GetBytes(dkimHeader);

        /* produce the canonicalized DKIM header with empty signature */
        ByteBuilder tmpStream = new ByteBuilder();
        tmpStream.AppendBytes(hdrDKIM);
        if (config.CanonAlgorithm != DkimCanonMethod.Simple)
        {
            // In relaxed mode the header is re-read from the string with a lowercased name and
            // trimmed value; in simple mode the ASCII bytes built above are signed as they stand.
            string relaxedHeader = "dkim-signature:" + dkimHeader.Substring("dkim-signature:".Length).Trim(" \t\r\n".ToCharArray());
            tmpStream = DkimRelaxedCanonicalizer.Canonicalize(System.Text.Encoding.Default.GetBytes(relaxedHeader));
            tmpStream.TrimEnd("\r\n");
        }

        /* join the signed headers and the DKIM header and sign them */
        ByteBuilder avail = new ByteBuilder();
        avail.AppendBytes(hdrCanon);
        // Order matters: the canonical headers come first and the unsigned DKIM header last, and
        // the signing input is these bytes in exactly that order.
        avail.AppendBuffer(tmpStream);
        string dkimResult = AddDkimHeaderSignature(
            config.RsaHashAlgorithm,
            config.PrivateKey, avail.ToArray(), 0, avail.Length);

        dkimHeader += AddDkimSplit(dkimResult);
        dkimHeader += "\r\n";

        // The returned header ends with CRLF, so headers from several siblings can be concatenated
        // directly.
        return dkimHeader;
    }/*end AddSiblingDkimHeader*/

    /// <summary>
    /// Folds a long value by inserting CRLF plus four spaces after every 72 characters. For
    /// example, a 344-character signature (a 2048-bit key) becomes chunks of 72, 72, 72, 72 and 56.
    /// An empty string yields an empty result.
    /// </summary>
    private static string AddDkimSplit(string sHdr)
    {
        int lnBegin = 0;
        const int nMaxLen = 72;

        StringBuilder builder = new StringBuilder();
 
        while (lnBegin < sHdr.Length)
        {
            string sLn = sHdr.Substring(lnBegin);
            if (sLn.Length <= nMaxLen)
            {
                builder.Append(sLn);
                break;
            }

            builder.Append(sHdr.Substring(lnBegin, nMaxLen));
            builder.Append("\r\n    ");

            lnBegin += nMaxLen;
        }
        return builder.ToString();
    }

    /// <summary>
    /// 计算数据的 Base64 摘要
    /// </summary>
    private static string HashBytes(DkimHashAlgorithm algorithm, byte[] stream, int offset, int count)
    {
        // Hashes the first count bytes of stream from index 0 and returns the digest in base64;
        // any algorithm other than Sha1 uses SHA-256.
        if (algorithm == DkimHashAlgorithm.Sha1)
        {
            SHA1 sha1 = SHA1.Create();
            return Convert.ToBase64String(sha1.ComputeHash(stream, 0, count));
        }
        else
        {
            SHA256 sha256 = SHA256.Create();
            return Convert.ToBase64String(sha256.ComputeHash(stream, 0, count));
        }
    }

    /// <summary>
    /// 使用 RSA 私钥进行 SHA256 签名
    /// </summary>
    /// <param name="sPrivKey">[in] Base 64 encoded private key</param>
    /// <param name="av">[in] An array of bytes to be signed </param>
    /// <param name="ibStart">[in] The offset into the byte array from which to begin using data. </param>
    /// <param name="cbSize">[in]  The number of bytes in the byte array to use as data.</param>
    /// <returns>sign</returns>
    public static string SignSha256(string sPrivKey, byte[] av, int ibStart, int cbSize)
    {
        // Parses the key text with RsaKeyParser and signs av with SHA-256 and PKCS#1 v1.5 padding,
        // returning base64. SignData receives the whole array.
        RSAParameters rsaParameters = new RSAParameters();
        RsaKeyInfo buf = RsaKeyParser.Parse(sPrivKey);

        rsaParameters.Modulus = buf.Modulus;
        rsaParameters.Exponent = buf.Exponent;
        rsaParameters.D = buf.D;
        rsaParameters.P = buf.P;
        rsaParameters.Q = buf.Q;
        rsaParameters.DP = buf.DP;
        rsaParameters.DQ = buf.DQ;
        rsaParameters.InverseQ = buf.InverseQ;

        RSA signCsp = RSA.Create();
        signCsp.ImportParameters(rsaParameters);

        return Convert.ToBase64String(signCsp.SignData(av, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }/*end SignSha256*/

    private static string AddDkimHeaderSignatureCsp(DkimHashAlgorithm algorithm, string sPrivKey, byte[] av, int ibStart, int cbSize)
    {
        // Variant of AddDkimHeaderSignature built on RSACryptoServiceProvider. It signs only the
        // range given by ibStart and cbSize and picks SHA-1 for any algorithm other than Sha256.
        RSACryptoServiceProvider signCsp = new RSACryptoServiceProvider();
        signCsp.ImportParameters(LoadRSAKey(sPrivKey));

        return Convert.ToBase64String(
            (algorithm == DkimHashAlgorithm.Sha256) ?
            signCsp.SignData(av, ibStart, cbSize, SHA256.Create()) :
            signCsp.SignData(av, ibStart, cbSize, SHA1.Create())
            );
    }/*end AddDkimHeaderSignatureCsp*/

    /// <summary>
    /// 使用 RSA 私钥签名
    /// </summary>
    /// <param name="algorithm">Hash算法</param>
    /// <param name="sPrivKey">[in] Base 64 encoded private key</param>
    /// <param name="av">[in] An array of bytes to be signed </param>
    /// <param name="ibStart">[in] The offset into the byte array from which to begin using data. </param>
    /// <param name="cbSize">[in]  The number of bytes in the byte array to use as data.</param>
    /// <returns>sign</returns>
    private static string AddDkimHeaderSignature(DkimHashAlgorithm algorithm, string sPrivKey, byte[] av, int ibStart, int cbSize)
    {
        // Signs the canonical header bytes with PKCS#1 v1.5 padding. SignData receives the whole
        // array, and the callers pass offset 0 and the array's full length. Any algorithm other
        // than Sha256 uses SHA-1, which matches the a= tag the callers write.
        RSA signCsp = RSA.Create();
        signCsp.ImportParameters(LoadRSAKey(sPrivKey));

        return Convert.ToBase64String(
            (algorithm == DkimHashAlgorithm.Sha256) ?
            signCsp.SignData(av, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) :
            signCsp.SignData(av, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1)
            );
    }/*end AddDkimHeaderSignature*/

    // RSA Key Processor

    private static RSAParameters LoadRSAKey(string sPrivKey)
    {
        // Copies each component returned by RsaKeyParser.Parse into the matching RSAParameters
        // field so the key can be imported.
        RSAParameters parameters = new RSAParameters();
        RsaKeyInfo buf = RsaKeyParser.Parse(sPrivKey);

        // mod n 
        parameters.Modulus = buf.Modulus;
        // exp 
        parameters.Exponent = buf.Exponent;
        // d
        parameters.D = buf.D;
        // p
        parameters.P = buf.P;
        // q
        parameters.Q = buf.Q;
        // d mod p - 1  
        parameters.DP = buf.DP;
        // d mod q - 1 
        parameters.DQ = buf.DQ;
        // q ^ -1 mod p 
        parameters.InverseQ = buf.InverseQ;

        return parameters;
    } /*end LoadRSAKey*/

    /// <summary>
    /// Unfolds a header: every line is trimmed and continuation lines
    /// are joined with a single space.
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    private static ByteBuilder UnfoldHeader(byte[] data)
    {
        // Example: "Subject: a\r\n  b\r\n" gives "Subject: a b\r\n". Each line's trailing
        // whitespace is cut, and a continuation line's leading spaces or tabs become one space.
        BytePointer pos2 = null;
        ByteBuilder cc = new ByteBuilder(data.Length + 1);
        BytePointer pos1 = (BytePointer)data;

        for (; (pos2 = pos1.FindAny("\r\n")) != null; pos1 = pos2.Clone())
        {
            ByteBuilder line = new ByteBuilder();
            line.AppendRange(pos1, pos2 - pos1);
            line.TrimEnd("\r\n\t ");
            cc.AppendBuffer(line);

            // A run of CR and LF bytes is skipped together, so blank lines inside the data are
            // dropped.
            while (pos2.Current == '\r' || pos2.Current == '\n')
            {
                pos2++;
            }

            if (pos2.IsEnd)
            {
                pos1 = null;
                break;
            }

            // Only a line that begins with a space or tab gets a separating space; a following
            // line that does not is appended directly after the previous one.
            if (pos2.Current == ' ' || pos2.Current == '\t')
            {
                pos2++;
                cc.AppendString(" ");
            }

            if (pos2.IsEnd)
            {
                pos1 = null;
                break;
            }

            while (pos2.Current == ' ' || pos2.Current == '\t')
            {
                pos2++;
            }

            if (pos2.IsEnd)
            {
                pos1 = null;
                break;
            }
        }

        if (pos1 != null)
        {
            cc.AppendRest(pos1);
        }

        // The result always ends with exactly one CRLF, however many line breaks the input ended
        // with.
        cc.TrimEnd("\r\n");
        cc.AppendString("\r\n");
        return cc;
    }/*end UnfoldHeader*/

    /// <summary>
    /// Reduces every run of spaces and tabs to a single space and
    /// removes whitespace at the end of lines.
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    private static ByteBuilder CompressWhitespace(byte[] data)
    {
        // Example: "a  b \r\n" becomes "a b\r\n". A run of spaces or tabs becomes one space, but a
        // run followed by a line break or the end of the data is dropped.
        ByteBuilder cc = new ByteBuilder();
        BytePointer dat = (BytePointer)data;
        if (dat.Length == 0)
        {
            return cc;
        }

        BytePointer pos2 = null;
        BytePointer pos1 = dat.Clone();
        // pos1 is cleared after each copy and set back to pos2 by the loop step, including after
        // continue; it stays null only when whitespace reaches the end, so no tail is copied.
        for (; (pos2 = pos1.FindAny(" \t")) != null; pos1 = pos2)
        {
            cc.AppendRange(pos1, pos2 - pos1);
            pos1 = null;

            while (pos2.Current == ' ' || pos2.Current == '\t')
            {
                pos2++;
            }

            if (pos2.IsEnd)
            {
                break;
            }

            // Whitespace right before a line break is dropped by skipping the separating space.
            if (pos2.Current == '\r' || pos2.Current == '\n')
            {
                continue;
            }

            cc.AppendString(" ");
        }

        if (pos1 != null)
        {
            cc.AppendRest(pos1);
        }

        return cc;
    }/*end CompressWhitespace*/

    /// <summary>
    /// Converts every line break (\r, \n or \r\n) into \r\n.
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    private static ByteBuilder NormalizeLineBreaks(byte[] data)
    {
        // Example: "a\nb\r" becomes "a\r\nb\r\n". A bare CR or LF counts as a break and CRLF
        // counts once, while LF followed by CR counts as two breaks.
        ByteBuilder cc = new ByteBuilder(data.Length + 1024);
        BytePointer dat = (BytePointer)data;
        BytePointer pos1 = dat.Clone();
        BytePointer pos2 = pos1.Clone();
        BytePointer jump_end = dat + data.Length;

        while (pos2 < jump_end)
        {
            if (pos2.Current != '\r' && pos2.Current != '\n')
            {
                pos2++;
                continue;
            }

            // copy over the info
            cc.AppendRange(pos1, pos2 - pos1);
            cc.AppendString("\r\n");

            // reset lower bound
            pos1 = null;

            if (pos2.Current == '\r')
            {
                pos2++;
                if (pos2.Current == '\n')
                {
                    pos2++;
                }
            }
            else
            {
                pos2++;
            }

            // When the data ends on a break, pos1 stays null and nothing more is appended.
            if (pos2 >= jump_end)
            {
                break;
            }

            pos1 = pos2.Clone();
        }

        // copy over whatever content is left
        if (pos1 != null)
        {
            cc.AppendRest(pos1);
        }

        return cc;
    }/*end NormalizeLineBreaks*/

    /// <summary>
    /// Adds val to coll so that headers with the same name come out in reverse order of arrival.
    /// Each earlier entry starting with s plus ":" is swapped down one place. For example, [A1,B1]
    /// plus A2 gives [A2,B1,A1], and [A2,A1] plus A3 gives [A3,A2,A1].
    /// </summary>
    private static void AddHeaderEntry(ref System.Collections.ArrayList coll, string s, byte[] val)
    {
        int erel2 = coll.Count;
        string search = s;
        search += ":";
        byte[] entry = val;

        for (int i = 0; i < erel2; i++)
        {
            BytePointer pos1 = (BytePointer)(coll[i] as byte[]);
            // Only the first search.Length bytes are compared, so the name with its colon must
            // start the stored entry.
            if (BytePointer.Compare(pos1, search, search.Length) == 0)
            {
                coll[i] = entry;
                entry = pos1.Bytes;
            }
        }

        // The entry displaced last, or val itself when nothing matched, goes to the end of the
        // list.
        coll.Add(entry);
    }

    /// <summary>
    /// Canonicalizes the body and returns its base64 hash.
    /// </summary>
    /// <param name="algorithm"></param>
    /// <param name="canonMethod"></param>
    /// <param name="data"></param>
    /// <param name="lengthToCheck">-1 for the whole body</param>
    /// <param name="bodyLength">the hashed length</param>
    /// <returns></returns>
    private static string AddDkimBodyHash(DkimHashAlgorithm algorithm, DkimCanonMethod canonMethod, byte[] data, int lengthToCheck, ref int bodyLength)
    {
        string ret = "";

        BytePointer stream = (BytePointer)data;
        // FindBody returns null when the message has no body, which is treated like an empty body.
        stream = stream.FindBody();
        if (stream == null || (lengthToCheck == 0))
        {
            // empty body
            if (algorithm == DkimHashAlgorithm.Sha1)
            {
                ret = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
            }
            else
            {
                ret = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
            }

            bodyLength = 0;
            return ret;
        }

        ByteBuilder cc = new ByteBuilder(stream.Length + 20);

        bool lastSpace = false;
        BytePointer pos2 = stream.Clone();
        int size = stream.Length;
        BytePointer erel = stream.Clone() + size;

        // The whitespace reduction is keyed to CanonAlgorithm. A relaxed body is reduced, and a
        // simple body is hashed as it stands.
        if (canonMethod != DkimCanonMethod.Simple)
        {
            // reduce whitespace
            while (pos2 < erel)
            {
                // Relaxed pass: each run of spaces and tabs is remembered in lastSpace and written
                // as one space only when a byte other than CR or LF follows, so whitespace before
                // a line break or at the end of the body disappears.
                if (pos2.Current != '\t' && pos2.Current != ' ')
                {
                    if (lastSpace)
                    {
                        lastSpace = false;
                        if (pos2.Current != '\r' && pos2.Current != '\n')
                        {
                            cc.AppendByte(32);
                        }
                    }
                    cc.AppendByte(pos2.Current);
                }
                else
                {
                    lastSpace = true;
                }
                pos2++;
            }

            // The reduced bytes replace data, and size bounds the second pass to the reduced
            // length.
            data = new byte[cc.Length + 1];
            Buffer.BlockCopy(cc.Buffer, 0, data, 0, cc.Length);
            size = cc.Length;
        }
        else
        {
            data = stream.ToArray();
        }

        pos2 = (BytePointer)data;
        erel = pos2.Clone() + size;
        BytePointer pos1 = pos2.Clone();
        cc.Clear();
        ByteBuilder sblCrlf = new ByteBuilder();

        while (pos2 < erel)
        {
            // Second pass: line breaks are queued in sblCrlf and written only when real content
            // follows. For example, "a\r\n\r\nb\r\n\r\n" becomes "a\r\n\r\nb\r\n", keeping inner
            // blank lines and turning trailing ones into a single CRLF.
            if ((pos2.Current == '\r') || (pos2.Current == '\n'))
            {
                if (pos1 != null && pos2 - pos1 > 0)
                {
                    cc.AppendRange(pos1, pos2 - pos1);
                }

                // line breaks are only written when more data follows
                sblCrlf.AppendString("\r\n");
                pos1 = null;

                if (pos2.Current == '\r')
                {
                    pos2++;
                    if (pos2 >= erel)
                    {
                        break;
                    }
                    if (pos2.Current == '\n')
                    {
                        pos2++;
                    }
                    if (pos2 >= erel)
                    {
                        break;
                    }
                }
                else
                {
                    pos2++;
                    if (pos2 >= erel)
                    {
                        break;
                    }
                }

                // The next byte starts a new content line, so all queued breaks are written;
                // another CR or LF keeps them queued.
                if ((pos2.Current != '\r') && (pos2.Current != '\n'))
                {
                    cc.AppendBuffer(sblCrlf);
                    sblCrlf.Clear();
                    pos1 = pos2.Clone();
                }
            }
            else
            {
                pos2++;
            }
        }

        if (pos1 != null)
        {
            cc.AppendRange(pos1, pos2 - pos1);
        }

        // A body made only of line breaks or whitespace ends up empty and gets the same fixed
        // digest as a missing body.
        if (cc.Length == 0)
        {
            if (algorithm == DkimHashAlgorithm.Sha1)
            {
                ret = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
            }
            else
            {
                ret = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
            }

            bodyLength = 0;
            return ret;
        }

        // add last '\r\n'
        if (sblCrlf.Length > 0)
        {
            // A body ending without a line break gets none added here, because sblCrlf is empty in
            // that case.
            cc.AppendString("\r\n");
        }

        byte[] bTemp = cc.ToArray();

        // The hashed length is capped at the canonical size. If the cut would fall between CR and
        // LF, it grows by one, so a limit of 5 on "abcd\r\n" hashes 6 bytes.
        if (lengthToCheck != -1)
        {
            bodyLength = (lengthToCheck > bTemp.Length) ? bTemp.Length : lengthToCheck;

            if (bTemp[bodyLength - 1] == '\r'
             && (bodyLength < bTemp.Length)
             && bTemp[bodyLength] == '\n')
            {
                bodyLength++;
            }
        }
        else
        {
            bodyLength = bTemp.Length;
        }

        return HashBytes(algorithm, bTemp, 0, bodyLength);
    }/*end AddDkimBodyHash*/

    /// <summary>
    /// Collects and canonicalizes the headers to sign.
    /// use "sender","from", "to", "date", "subject", "mime-version", "content-type", etc... 
    /// </summary>
    /// <param name="mbStart">canonicalization method</param>
    /// <param name="data">message</param>
    /// <param name="HeaderKeyS">names of the headers to sign</param>
    /// <param name="ASRetKey">receives the signed header names separated by ":"</param>
    /// <returns></returns>
    private static ByteBuilder ProcessHeaders(DkimCanonMethod mbStart, BytePointer data, string[] HeaderKeyS, ref string ASRetKey)
    {
        // Returns the selected headers, canonicalized by mbStart and concatenated, ending with
        // exactly one CRLF; with no matching header the result is just "\r\n". ASRetKey receives
        // each matched name followed by ":".
        ByteBuilder ccHash = new ByteBuilder(2048);
        var arList = new System.Collections.ArrayList();
        string key = "";
        string value = "";
        int size = 0;

        // ParseHeader gets a clone, so data only moves forward by the size added below; the loop
        // also ends when ParseHeader returns false.
        while (HeaderParser.ParseHeader(data.Clone(), ref key, ref value, 0, ref size))
        {
            for (int hidx = 0; hidx < HeaderKeyS.Length; ++hidx)
            {
                string lowerKey = HeaderKeyS[hidx].ToLower();
                // Names are compared case-insensitively, and a header matched by a name listed
                // twice is recorded twice.
                if (string.Compare(HeaderKeyS[hidx], key, true) != 0)
                {
                    continue;
                }

                ASRetKey = ASRetKey + HeaderKeyS[hidx];
                ASRetKey = ASRetKey + ":";

                // The copy holds the header's full raw text for its parsed size, including any
                // folding.
                byte[] stmp = new byte[size];
                Buffer.BlockCopy(data.Buffer, data.Offset, stmp, 0, size);

                // Simple canonicalization keeps the raw header bytes unchanged.
                if (mbStart == DkimCanonMethod.Simple)
                {
                    AddHeaderEntry(ref arList, lowerKey, stmp);
                }
                else
                {
                    // lower case header name, unfolded and compressed value
                    ByteBuilder tmp02 = UnfoldHeader(stmp);
                    ByteBuilder tmp01 = new ByteBuilder();
                    tmp01.AppendString(lowerKey);
                    tmp01.AppendString(":");

                    BytePointer pos = (BytePointer)tmp02.ToArray();
                    // Steps over as many bytes as the matched name, then skips the colon and the
                    // whitespace before the value.
                    pos += lowerKey.Length;
                    while (pos.Current == ':' || pos.Current == ' ' || pos.Current == '\t')
                    {
                        pos++;
                    }

                    // Example: "Subject:  Hello   World \r\n" becomes "subject:Hello World\r\n".
                    tmp02 = CompressWhitespace(pos.ToArray());
                    tmp01.AppendBuffer(tmp02);
                    AddHeaderEntry(ref arList, lowerKey, tmp01.ToArray());
                }
            }

            data += size;

            // empty line ends the headers
            if (BytePointer.Compare(data, "\r\n", 2) == 0)
            {
                break;
            }
        }

        // Entries are joined in list order, with repeated names already reversed by
        // AddHeaderEntry.
        int hdrSize = arList.Count;

        ccHash.Clear();
        for (int i1_ = 0; i1_ < hdrSize; i1_ = i1_ + 1)
        {
            byte[] corpus1 = arList[i1_] as byte[];
            ccHash.AppendBytes(corpus1);
        }
        arList.Clear();

        // The joined block is given uniform CRLF breaks, and trailing whitespace and breaks are
        // cut before one final CRLF is added.
        ccHash = NormalizeLineBreaks(ccHash.ToArray());
        ccHash.TrimEnd("\r\n \t");
        ccHash.AppendString("\r\n");

        return ccHash;
    }/* ProcessHeaders */
}
