/*
 * Builds DKIM-Signature headers for a raw message and prepends them to it. Sign walks the
 * DkimConfig chain linked through Sibling, and BuildSignatureHeader handles each entry. It
 * collects the chosen headers with CanonicalizeHeaders, which uses UnfoldHeader,
 * CompressWhitespace, AddHeader and NormalizeLineEndings. It hashes the body with ComputeBodyHash
 * and ComputeHash, then RSA-signs the header bytes followed by the DKIM-Signature line with an
 * empty b= through SignData and GetRsaParameters. One canonicalization setting (simple or relaxed)
 * drives both the header and the body paths. Each header in the chain is computed from the same
 * original data, so no signature covers an earlier one.
 */
using System;
using System.Collections;
using System.Text;
using System.Security;
using System.Security.Cryptography;

class DkimSigner {
    /// <summary>
    /// Head of the configuration chain. Sign follows its Sibling links, and SignMessage uses only
    /// this entry.
    /// </summary>
    private EASendMail.DkimConfig dkimConfig;
    public DkimSigner(EASendMail.DkimConfig config) {
        dkimConfig = config;
    }
    /// <summary>
    /// Repeats the steps of BuildSignatureHeader for dkimConfig alone, ignoring Sibling, and
    /// returns that single header followed by the original data bytes.
    /// </summary>
    private byte[] SignMessage(byte[] data) {
        string[] a = new string[]{ "from", "to", "cc", "subject", "mime-version", "content-type", "content-transfer-encoding", "bcc"	};

        if (dkimConfig.HeadersToSign != null) {
            string tmp = dkimConfig.HeadersToSign.ToLower();
            if (tmp.IndexOf("from") >= 0
                && tmp.IndexOf("to") >= 0) {
                a = tmp.Split(" \t:;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
        }

        zbbyqmnd zb = (zbbyqmnd)data;
        string sHeaders = "";
        byte[] sHeadersHash = CanonicalizeHeaders(dkimConfig.CanonAlgorithm, zb, a, ref sHeaders).zrsheibn();
        sHeaders = sHeaders.TrimEnd(":".ToCharArray());

        int bodyLength = dkimConfig.IsSignHeaderOnly ? 0 : -1;
        int hashedLength = 0;
        string sDkimHashValue = ComputeBodyHash(dkimConfig.RsaHashAlgorithm, dkimConfig.CanonAlgorithm, data, bodyLength, ref hashedLength);

        string hdrDkim = dkimConfig.RsaHashAlgorithm == EASendMail.DkimHashAlgorithm.Sha256 ? "DKIM-Signature: v=1; a=rsa-sha256" : "DKIM-Signature: v=1; a=rsa-sha1";
        if (dkimConfig.CanonAlgorithm == EASendMail.DkimCanonMethod.Simple)
            hdrDkim += "; c=simple/simple";
        else
            hdrDkim += "; c=relaxed/relaxed";

        hdrDkim += String.Format("; s={0}; d={1}", dkimConfig.Selector, dkimConfig.Domain);
        if (bodyLength != -1)
            hdrDkim += String.Format("; l={0}", hashedLength);
        hdrDkim += "; h=";
        hdrDkim += String.Format("{0}", sHeaders);
        hdrDkim += String.Format("; bh={0}", sDkimHashValue);
        hdrDkim += "; b=";

        byte[] bDkim = Encoding.ASCII.GetBytes(hdrDkim);
        zbbyqmne bData = new zbbyqmne();
        bData.zrsheibq(bDkim);

        if (dkimConfig.CanonAlgorithm != EASendMail.DkimCanonMethod.Simple) {
            string hdrRelaxed = "DKIM-Signature:";
            hdrRelaxed += hdrDkim.Substring(hdrRelaxed.Length).Trim(" \t".ToCharArray());
            bData = zbbyqmnp.zxdolxbv(Encoding.Default.GetBytes(hdrRelaxed));
            bData.zrsheibk("\r\n");
        }

        zbbyqmne sHeadersB = new zbbyqmne();
        sHeadersB.zrsheibq(sHeadersHash);
        sHeadersB.zrsheibv(bData);

        String Signature = SignData(dkimConfig.RsaHashAlgorithm, dkimConfig.PrivateKey, sHeadersB.zrsheibn(), 0, sHeadersB.zduobhqn);

        hdrDkim += FoldSignature(Signature);
        hdrDkim += "\r\n";

        zbbyqmnd zb2 = (zbbyqmnd)hdrDkim;
        byte[] sessionByte = new byte[zb2.zevctntx + data.Length];

        if (zb2.zevctntx > 0)
            System.Buffer.BlockCopy(zb2.zevctntr, 0, sessionByte, 0, zb2.zevctntx);
        System.Buffer.BlockCopy(data, 0, sessionByte, zb2.zevctntx, data.Length);

        return sessionByte;
    }

    /// <summary>
    /// Null configuration returns the input array itself, not a copy. Otherwise the output is the
    /// concatenated headers, in chain order, followed by every byte of data.
    /// </summary>
    public byte[] Sign(byte[] data) {
        if (dkimConfig == null)
            return data;

        StringBuilder hdrSignature = new StringBuilder();

        EASendMail.DkimConfig dkim = dkimConfig;

        // Each pass is given the unmodified data, so the second signature's header hash does not
        // include the first DKIM-Signature line.
        while (dkim != null) {
            hdrSignature.Append(BuildSignatureHeader(dkim, data));
            dkim = dkim.Sibling;
        }

        zbbyqmnd zb = (zbbyqmnd)hdrSignature.ToString();

        byte[] sessionByte = new byte[zb.zevctntx + data.Length];

        // The guard skips the first copy when the header text converts to zero bytes, for example
        // when no signature was produced.
        if (zb.zevctntx > 0)
            System.Buffer.BlockCopy(zb.zevctntr, 0, sessionByte, 0, zb.zevctntx);
        System.Buffer.BlockCopy(data, 0, sessionByte, zb.zevctntx, data.Length);

        return sessionByte;
    }

    /// <summary>
    /// Builds the complete DKIM-Signature line, ending in CRLF, for one configuration, without
    /// touching the message.
    /// </summary>
    private static string BuildSignatureHeader(EASendMail.DkimConfig config, byte[] data) {
        // Default header names, used when HeadersToSign is null or does not contain both
        // substrings "from" and "to".
        string[] a = new string[]{ "from", "to", "cc", "subject", "mime-version", "content-type", "content-transfer-encoding", "bcc"	};

        if (config.HeadersToSign != null) {
            string tmp = config.HeadersToSign.ToLower();
            if (tmp.IndexOf("from") >= 0
                && tmp.IndexOf("to") >= 0) {
                // The custom list splits on spaces, tabs, colons and semicolons, so "From:To;
                // Subject" yields from, to, subject. The text was lowercased above.
                a = tmp.Split(" \t:;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
        }

        zbbyqmnd zb = (zbbyqmnd)data;
        string sHeaders = "";
        // Despite its name, sHeadersHash holds the canonicalized header bytes returned by
        // CanonicalizeHeaders, not a digest. sHeaders receives "name:" once for each matched
        // header occurrence.
        byte[] sHeadersHash = CanonicalizeHeaders(config.CanonAlgorithm, zb, a, ref sHeaders).zrsheibn();
        // CanonicalizeHeaders leaves a trailing colon, so "from:to:subject:" becomes the h= value
        // "from:to:subject".
        sHeaders = sHeaders.TrimEnd(":".ToCharArray());

        // Header-only signing passes 0, and ComputeBodyHash then returns its fixed value with
        // hashedLength 0. Because 0 is not -1, the header gains "; l=0". Passing -1 covers the
        // whole body and omits l=.
        int bodyLength = config.IsSignHeaderOnly ? 0 : -1;
        int hashedLength = 0;
        string sDkimHashValue = ComputeBodyHash(config.RsaHashAlgorithm, config.CanonAlgorithm, data, bodyLength, ref hashedLength);

        // Tag order produced: v, a, c, s, d, optional l, h, bh, and finally an empty b=. For
        // SHA-256 relaxed this gives "DKIM-Signature: v=1; a=rsa-sha256; c=relaxed/relaxed; s=sel;
        // d=dom; h=from:to; bh=...; b=".
        string hdrDkim = config.RsaHashAlgorithm == EASendMail.DkimHashAlgorithm.Sha256 ? "DKIM-Signature: v=1; a=rsa-sha256" : "DKIM-Signature: v=1; a=rsa-sha1";
        if (config.CanonAlgorithm == EASendMail.DkimCanonMethod.Simple)
            hdrDkim += "; c=simple/simple";
        else
            hdrDkim += "; c=relaxed/relaxed";

        hdrDkim += String.Format("; s={0}; d={1}", config.Selector, config.Domain);
        if (bodyLength != -1)
            hdrDkim += String.Format("; l={0}", hashedLength);
        hdrDkim += "; h=";
        hdrDkim += String.Format("{0}", sHeaders);
        hdrDkim += String.Format("; bh={0}", sDkimHashValue);
        hdrDkim += "; b=";

        // For simple canonicalization the signed form of this line is its exact ASCII bytes, with
        // no trailing CRLF.
        byte[] bDkim = Encoding.ASCII.GetBytes(hdrDkim);
        zbbyqmne bData = new zbbyqmne();
        bData.zrsheibq(bDkim);

        if (config.CanonAlgorithm != EASendMail.DkimCanonMethod.Simple) {
            string hdrRelaxed = "DKIM-Signature:";
            // Substring skips the 15-character prefix, and Trim removes the space after it, so the
            // line becomes "DKIM-Signature:v=1; ..." before zbbyqmnp.zxdolxbv processes it.
            hdrRelaxed += hdrDkim.Substring(hdrRelaxed.Length).Trim(" \t".ToCharArray());
            bData = zbbyqmnp.zxdolxbv(Encoding.Default.GetBytes(hdrRelaxed));
            bData.zrsheibk("\r\n");
        }

        zbbyqmne sHeadersB = new zbbyqmne();
        // The signing input is the canonicalized headers first, then the DKIM-Signature line. The
        // order matters because a different byte order gives a different signature.
        sHeadersB.zrsheibq(sHeadersHash);
        sHeadersB.zrsheibv(bData);

        // The hash named in the a= tag is also the one used for the RSA signature, so the two
        // cannot disagree.
        String Signature = SignData(config.RsaHashAlgorithm, config.PrivateKey, sHeadersB.zrsheibn(), 0, sHeadersB.zduobhqn);

        // The base64 signature is placed directly after "b=", which closes the header before the
        // final CRLF.
        hdrDkim += FoldSignature(Signature);
        hdrDkim += "\r\n";

        return hdrDkim;
    }

    /// <summary>
    /// Inserts a space after every full 72-character chunk that still has characters after it,
    /// never a line break. A 200-character signature becomes 72 + space + 72 + space + 56, and a
    /// 72-character one is unchanged.
    /// </summary>
    private static string FoldSignature(string signature) {
        int split_point = 72;
        StringBuilder result = new StringBuilder();
        while (signature.Length > split_point) {
            result.Append(signature.Substring(0, split_point));
            signature = signature.Substring(split_point);
            result.Append(" ");
        }
        result.Append(signature);

        return result.ToString();
    }

    /// <summary>
    /// Returns the base64 digest of the first count bytes of data, using SHA-256 or, for any other
    /// value, SHA-1.
    /// </summary>
    private static string ComputeHash(EASendMail.DkimHashAlgorithm hashAlgorithm, byte[] data, int offset, int count) {
        string a;
        if (hashAlgorithm == EASendMail.DkimHashAlgorithm.Sha256) {
            SHA256 sha256 = SHA256.Create();

            a = Convert.ToBase64String(sha256.ComputeHash(data, 0, count));
        }
        else {
            SHA1 sha1 = SHA1.Create();

            a = Convert.ToBase64String(sha1.ComputeHash(data, 0, count));
        }

        return a;
    }

    /// <summary>
    /// Parses privateKey with zbbyqmof.zccradjb and signs the whole data array with SHA-256 and
    /// PKCS#1 v1.5 padding, returning base64.
    /// </summary>
    public static string SignSha256(string privateKey, byte[] data, int offset, int count) {
        zbbyqmog rsaKeyInfo = zbbyqmof.zccradjb(privateKey);

        System.Security.Cryptography.RSAParameters rsaParams = new System.Security.Cryptography.RSAParameters();
        // get private key component
        rsaParams.Modulus = rsaKeyInfo.zegysjmt;
        rsaParams.Exponent = rsaKeyInfo.zegysjmu;
        rsaParams.D = rsaKeyInfo.zegysjmv;
        rsaParams.P = rsaKeyInfo.zegysjmw;
        rsaParams.Q = rsaKeyInfo.zegysjmx;
        rsaParams.DP = rsaKeyInfo.zegysjmy;
        rsaParams.DQ = rsaKeyInfo.zegysjmz;
        rsaParams.InverseQ = rsaKeyInfo.zegysjna;

        System.Security.Cryptography.RSA rsaKeyCryptoServiceProvider = System.Security.Cryptography.RSA.Create();

        rsaKeyCryptoServiceProvider.ImportParameters(rsaParams);
        return Convert.ToBase64String(rsaKeyCryptoServiceProvider.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1));        
    }

    /// <summary>
    /// Signs only the count bytes starting at offset, using SHA-256 or SHA-1 through
    /// RSACryptoServiceProvider.
    /// </summary>
    private static string SignWithCryptoServiceProvider(EASendMail.DkimHashAlgorithm hashAlgorithm, string privateKey, byte[] data, int offset, int count) {
        RSACryptoServiceProvider rsaHashProvider = new RSACryptoServiceProvider();

        rsaHashProvider.ImportParameters(GetRsaParameters(privateKey));
        return Convert.ToBase64String(hashAlgorithm == EASendMail.DkimHashAlgorithm.Sha256 ? rsaHashProvider.SignData(data, offset, count, SHA256.Create()) : rsaHashProvider.SignData(data, offset, count, SHA1.Create()));
    }

    /// <summary>
    /// Signs the entire data array with PKCS#1 v1.5 and the chosen hash. BuildSignatureHeader calls
    /// it with offset 0 and the buffer's zduobhqn as count.
    /// </summary>
    private static string SignData(EASendMail.DkimHashAlgorithm hashAlgorithm, string privateKey, byte[] data, int offset, int count) {
        var rsaHashProvider = RSA.Create();

        rsaHashProvider.ImportParameters(GetRsaParameters(privateKey));

        return Convert.ToBase64String(hashAlgorithm == EASendMail.DkimHashAlgorithm.Sha256 ? rsaHashProvider.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) : 
            rsaHashProvider.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// Copies the eight fields of the parsed key into RSAParameters. ImportParameters needs all of
    /// them to sign, because D, P, Q, DP, DQ and InverseQ are the private components.
    /// </summary>
    private static RSAParameters GetRsaParameters(string privateKey) {
        RSAParameters rsaParams = new RSAParameters();
        zbbyqmog a = zbbyqmof.zccradjb(privateKey);
        rsaParams.Modulus = a.zegysjmt;
        rsaParams.Exponent = a.zegysjmu;
        rsaParams.D = a.zegysjmv;
        rsaParams.P = a.zegysjmw;
        rsaParams.Q = a.zegysjmx;
        rsaParams.DP = a.zegysjmy;
        rsaParams.DQ = a.zegysjmz;
        rsaParams.InverseQ = a.zegysjna;
        return rsaParams;
    }

    /// <summary>
    /// Joins a possibly folded header into one line. The header is split at each "\n", and each
    /// segment is copied into the result.
    /// </summary>
    private static zbbyqmne UnfoldHeader(byte[] header) {
        zbbyqmnd zb = (zbbyqmnd)header;
        zbbyqmne sb = new zbbyqmne(header.Length + 1);
        
        zbbyqmnd pos,end;
        
        for (pos=zb; (end=pos.zbgugcsk("\n"))!=null; pos=end.zbgugcse()) {
            zbbyqmne line = new zbbyqmne();

            line.zrsheibs(pos, end - pos);
            line.zrsheibk("\r\n");
            sb.zrsheibv(line);

            // Skips the whole run of CR and LF bytes, so blank lines inside the value are
            // collapsed as well.
            for (;(end.zevctntv == '\n' || end.zevctntv == '\r');end++);
            if (end.zevctnts) {
                pos = null;
                break;
            }

            // Leading whitespace on a continuation line is replaced by a single tab, and further
            // spaces or tabs are skipped below. For example "Subject: a\r\n   b" joins as "a",
            // tab, "b".
            if (end.zevctntv == ' ' || end.zevctntv == '\t') {
                end++;
                sb.zrsheibl("\t");
                if (end.zevctnts) {
                    pos = null;
                    break;
                }
            }

            while ((end.zevctntv == ' ') || (end.zevctntv == '\t'))
                end++;

            if (end.zevctnts) {
                pos = null;
                break;
            }
        }

        // pos is null only when the input ended at a line break or in whitespace; otherwise the
        // trailing text after the last "\n" is copied.
        if(pos != null)
            sb.zrsheibr(pos);

        sb.zrsheibk("\n");
        sb.zrsheibl("\n");

        return sb;
    }

    /// <summary>
    /// Empty input returns an empty result. Otherwise each space found is copied up to, and its
    /// following run of spaces and tabs becomes one space. No space is emitted when the run reaches
    /// CR/LF or the end, and trailing whitespace at the end is dropped. "a  \tb" becomes "a b".
    /// </summary>
    private static zbbyqmne CompressWhitespace(byte[] value) {
        zbbyqmne sb = new zbbyqmne();
        zbbyqmnd zb = (zbbyqmnd)value;

        if (zb.zevctntx == 0)
            return sb;

        zbbyqmnd pos_end=null;
        zbbyqmnd pos = zb.zbgugcse();

        for(; (pos_end = pos.zbgugcsk(" ")) != null; pos=pos_end) {
            sb.zrsheibs(pos, pos_end - pos);

            // Clearing pos here means that a break at the end leaves no tail to append after the
            // loop.
            pos = null;
            for (; pos_end.zevctntv == ' ' || pos_end.zevctntv == '\t'; pos_end++);
            
            if (pos_end.zevctnts) {
                break;
            }

            if (pos_end.zevctntv == '\r' || pos_end.zevctntv == '\n')
                continue;

            sb.zrsheibl(" ");
        }

        if(pos!=null)
            sb.zrsheibr(pos);

        return sb;
    }

    /// <summary>
    /// Rewrites every line break as CRLF. Lone CR, lone LF and CRLF each count as one break, so
    /// "a\rb\nc\r\nd" becomes "a\r\nb\r\nc\r\nd", while "\r\r" is two breaks.
    /// </summary>
    private static zbbyqmne NormalizeLineEndings(byte[] data) {

        zbbyqmne sb = new zbbyqmne(data.Length + 1024);
        zbbyqmnd zb = (zbbyqmnd)data;
        zbbyqmnd pos = zb.zbgugcse();
        zbbyqmnd line = pos.zbgugcse();
        zbbyqmnd end = zb + data.Length;

        while (line < end) {
            if ((line.zevctntv != '\r') && (line.zevctntv != '\n')) {
                line++;
                continue;
            }

            sb.zrsheibs(pos, line - pos);
            sb.zrsheibl("\r\n");

            pos = null;

            if (line.zevctntv == '\r') {
                line++;
                // A CR followed by LF is consumed as a single break, so CRLF input is not doubled.
                if (line.zevctntv == '\n')
                    line++;
            }
            else {
                line++;
            }

            // When the data ends right at a break, pos stays null and nothing is appended after
            // the loop.
            if (line >= end)
                break;

            pos = line.zbgugcse();
        }

        if(pos!=null)
            sb.zrsheibr(pos);

        return sb;
    }

    /// <summary>
    /// Looks entries up by the prefix "name:". On a repeat each matching slot takes the entry
    /// displaced before it (the new header for the first) and the last displaced entry is appended,
    /// so [A1] plus A2 becomes [A2, A1].
    /// </summary>
    private static void AddHeader(ref ArrayList headers, string name, byte[] header) {
        // Only entries present before this call are scanned, and the list grows by exactly one
        // entry per call.
        int pos = headers.Count;

        byte[] orgi = header;
        int i = 0;
        string hInfo = name;
        hInfo += ":";
        zbbyqmnd zb;

        while (i < pos) {
            zb = (zbbyqmnd)(headers[i] as byte[]);
            if (zbbyqmnd.zbgugcsw(zb, hInfo, hInfo.Length) == 0) {
                headers[i] = orgi;
                orgi = zb.zwtuonrq;
            }

            i++;
        }

        headers.Add(orgi);
    }

    /// <summary>
    /// Returns the base64 body hash and sets hashedLength to the number of canonical bytes hashed.
    /// bodyLength -1 means the whole body.
    /// </summary>
    private static string ComputeBodyHash(EASendMail.DkimHashAlgorithm hashAlgorithm, EASendMail.DkimCanonMethod canonMethod, byte[] data, int bodyLength, ref int hashedLength) {

        string sFooter = "";
        zbbyqmnd zb=(zbbyqmnd) data;
       
        zb = zb.zbgugcso();

        // A null result from zbgugcso or a body length of 0 both skip hashing and return a fixed
        // base64 value for the chosen algorithm with hashedLength 0.
        if(zb == null || bodyLength == 0) {
            sFooter = hashAlgorithm == EASendMail.DkimHashAlgorithm.Sha256 ? "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=" : "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
            hashedLength = 0;
            return sFooter;
        }

        zbbyqmne tmp = new zbbyqmne(zb.zevctntx + 20);

        byte[] sDupFooter;

        bool lastSpace = false;
        zbbyqmnd begin = zb.zbgugcse();
        int length = zb.zevctntx;
        zbbyqmnd end = zb.zbgugcse() + length;

        // Only the relaxed path shrinks spaces and tabs: a run becomes one space, and a run just
        // before CR/LF is dropped. The simple path copies the body unchanged.
        if(canonMethod == EASendMail.DkimCanonMethod.Simple) {
            sDupFooter = zb.zbgugcsa();
        }
        else {
            while (begin < end) {

                if ((begin.zevctntv != ' ') && (begin.zevctntv != '\t')) {
                    if (lastSpace) {
                        lastSpace = false;
                        if ((begin.zevctntv != '\r') && (begin.zevctntv != '\n')) {
                            tmp.zrsheibt((byte)' ');
                        }
                    }
                    tmp.zrsheibt(begin.zevctntv);
                }
                else {
                    lastSpace = true;
                }
                begin++;
            }

            // The array has one spare byte, so length keeps the real count instead of
            // sDupFooter.Length.
            sDupFooter = new byte[tmp.zduobhqn + 1];
            System.Buffer.BlockCopy(tmp.zedqhohs, 0, sDupFooter, 0, tmp.zduobhqn);
            length = tmp.zduobhqn;
        }
                
        zbbyqmnd pos = (zbbyqmnd)sDupFooter;
        zbbyqmnd last = pos.zbgugcse() + length;
        zbbyqmnd start = pos.zbgugcse();
        tmp.zrsheibm();
        zbbyqmne localSb = new zbbyqmne();

        // Second pass over the body. Breaks are queued in localSb as CRLF, even for a lone LF, and
        // are only written out when a non-blank line follows. This drops blank lines at the end:
        // "a\r\n\r\n\r\n" ends as "a" with three CRLFs still pending.
        while (pos < last)
        {
            if((pos.zevctntv != '\r') && (pos.zevctntv != '\n')) {
                pos++;
                continue;
            }

            if(start != null && pos - start > 0)
                tmp.zrsheibs(start, pos - start);

            localSb.zrsheibl("\r\n");
            start = null;

            if(pos.zevctntv == '\r') {
                pos++;
                  
                if(pos >= last)
                    break;
                
                if(pos.zevctntv == '\n')
                    pos++;
                  
                if(pos >= last) 
                    break;
            }
            else {
                pos++;
                  
                if (pos >= last)
                    break;
            }

            if (pos.zevctntv != '\r' && pos.zevctntv != '\n') {
                tmp.zrsheibv(localSb);
                localSb.zrsheibm();
                start = pos.zbgugcse();
            }
        }

        if(start != null)
            tmp.zrsheibs(start, pos - start);

        // A body that is empty after canonicalization is treated like an absent body.
        if(tmp.zduobhqn == 0) {
            sFooter = hashAlgorithm == EASendMail.DkimHashAlgorithm.Sha256 ? "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=" : "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
            hashedLength = 0;
            return sFooter;
        }

        // Pending breaks collapse to one CRLF, so the example above hashes "a\r\n". A body with no
        // final break gets no CRLF added.
        if(localSb.zduobhqn > 0)
            tmp.zrsheibl("\r\n");

        byte[] sHash = tmp.zrsheibn();
        
        if(bodyLength != -1) {
            // Clamps to the canonical length and widens by one byte so a CRLF is not split. With
            // bodyLength 5 over "abcd\r\nx", byte 4 is CR and byte 5 is LF, so 6 bytes are hashed.
            hashedLength = bodyLength > sHash.Length ? sHash.Length : bodyLength;
            if (sHash[hashedLength - 1] == '\r'
                && hashedLength < sHash.Length && sHash[hashedLength] == '\n') {
                hashedLength++;
            }
        }
        else {
            hashedLength = sHash.Length;
        }

        return ComputeHash(hashAlgorithm, sHash, 0, hashedLength);
    }

    /// <summary>
    /// Scans header lines until the blank line and keeps those whose names appear in headerNames.
    /// Simple entries are kept as raw bytes; relaxed entries are rebuilt as lowercase name, colon
    /// and compressed value. All are joined with normalized line endings.
    /// </summary>
    private static zbbyqmne CanonicalizeHeaders(EASendMail.DkimCanonMethod canonMethod, zbbyqmnd message, string[] headerNames, ref string signedHeaders) {

        zbbyqmne sb = new zbbyqmne(2048);
        ArrayList headerInfo = new ArrayList();
        string hname = "";
        string name = "";

        int line_len = 0;

        // zqqinqrt supplies the current header's name in hname and its byte length in line_len. A
        // false result also ends the scan.
        while (zbbyqmon.zqqinqrt(message.zbgugcse(), ref hname, ref name, 0, ref line_len))
        {
            byte[] orgi;
            int headerLen = headerNames.Length;

            for (int i = 0; i < headerLen; i++) {
                string lowerName = headerNames[i].ToLower();

                // The match ignores case. A name listed twice in headerNames adds the same header
                // twice, both to the h= list and to the signed bytes.
                if (String.Compare(headerNames[i], hname, true) != 0)
                    continue;
                
                signedHeaders += headerNames[i];
                signedHeaders += ":";

                orgi = new byte[line_len];

                // The header line's bytes are copied out of the underlying array, starting at the
                // current offset zevctntu.
                System.Buffer.BlockCopy(message.zevctntr, message.zevctntu, orgi, 0, line_len);

                if(canonMethod == EASendMail.DkimCanonMethod.Simple) {
                    AddHeader(ref headerInfo, lowerName, orgi);
                    continue;
                }

                zbbyqmne line = UnfoldHeader(orgi);
                zbbyqmne sb1 = new zbbyqmne();

                sb1.zrsheibl(lowerName);
                sb1.zrsheibl(":");

                zbbyqmnd localp = (zbbyqmnd)line.zrsheibn();

                // Skipping lowerName.Length bytes works because the name matched
                // case-insensitively. Then the colon and any spaces or tabs are skipped, so
                // "Subject:  Hi" yields "subject:" followed by "Hi".
                localp += lowerName.Length;

                for (; localp.zevctntv == ':' || localp.zevctntv == ' ' || localp.zevctntv == '\t'; localp++);

                line = CompressWhitespace(localp.zbgugcsa());

                sb1.zrsheibv(line);

                AddHeader(ref headerInfo, lowerName, sb1.zrsheibn());
            }

            message += line_len;

            // Two bytes of CRLF right after a header mark the empty line that ends the header
            // block, so body lines are never read as headers.
            if (zbbyqmnd.zbgugcsw(message, "\r\n", 2) == 0)
                break;
        }

        int count = headerInfo.Count;

        sb.zrsheibm();

        // Entries are joined in headerInfo order, which the repeat rule in AddHeader can differ
        // from the order in the message.
        for (int i1 = 0; i1 < count; i1++) {
            byte[] c = (byte[])headerInfo[i1];
            sb.zrsheibq(c);
        }
        headerInfo.Clear();

        sb = NormalizeLineEndings(sb.zrsheibn());

        // The final step ends the joined header block with a single CRLF, even when the last
        // header already ended with one.
        sb.zrsheibk("\r\n\r\n");

        sb.zrsheibl("\r\n");

        return sb;
    }
}
