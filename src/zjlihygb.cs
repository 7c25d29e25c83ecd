/*
 * Builds DKIM-Signature header fields for a raw message and puts them in front of the message
 * bytes. The public entry walks a chain of configurations linked through Sibling and makes one
 * signature per configuration. For each one it canonicalizes the selected headers and hashes the
 * body. It then builds the tag list ending in an empty b=, appends that pending header to the
 * canonical headers and RSA-signs the result. The base64 signature is folded and appended after
 * b=, and every signature header is placed before the original message bytes.
 */
using System;

using System.Collections;

using System.Text;

using System.IO;

using System.Security.Cryptography;



//DkimSigner

class zjlihygb
{
    /// <summary>
    /// Configuration for the single-signature path; when it is null, zhdkkftc returns the input
    /// unchanged, and its Sibling links further configurations that zhdkkftc also signs with.
    /// </summary>
    private EASendMail.DkimConfig m_DkimConfig = null;

    public zjlihygb( EASendMail.DkimConfig sound )
    {
        m_DkimConfig = sound;
    }

    /// <summary>
    /// Runs the same steps as SignMessagePart, but only for the stored configuration, and returns
    /// the message with that one signature prepended.
    /// </summary>
    private byte[] SignMessageExt( byte[] msg )
    {
        String sHeadersToSign = m_DkimConfig.HeadersToSign.ToLower();
        // Default header set; it is replaced only when the lowercased configured list contains
        // both "from" and "to" as substrings, and the configured list is then split on colons with
        // empty entries dropped.
        String[] arrayHeaders = { "from", "to", "cc", "subject", "date", "mime-version", "content-type", "message-id" };

        if ( sHeadersToSign.IndexOf( "from" ) >= 0 && sHeadersToSign.IndexOf( "to" ) >= 0 )
            arrayHeaders = sHeadersToSign.Split(":".ToCharArray(),StringSplitOptions.RemoveEmptyEntries);

        zjlihyfr header = (zjlihyfr)msg;
        String sSignedHeaders = "";
        // CanonHeaders appends each matched name plus a colon to sSignedHeaders, so a header that
        // occurs twice is listed twice in h=.
        byte[] body = CanonHeaders( m_DkimConfig.CanonAlgorithm, header, arrayHeaders, ref sSignedHeaders).zqlrqxba();
 
        // Removes the trailing separator, so "from:to:subject:" becomes "from:to:subject".
        sSignedHeaders = sSignedHeaders.TrimEnd( " \r\n:".ToCharArray() );

        // 0 asks BodyHash for no body coverage, which returns a placeholder and a length of 0 and
        // leads to "l=0;" below; -1 means the whole canonical body is hashed and no l= tag is
        // written.
        int nBodyLength = (m_DkimConfig.IsSignHeaderOnly == true) ? 0 : -1;
        int nTotalBodyLength = 0;

        String sBodyHashReal = BodyHash( m_DkimConfig.RsaHashAlgorithm, msg, nBodyLength, ref nTotalBodyLength);

        String DKIMSignature = (m_DkimConfig.RsaHashAlgorithm == EASendMail.DkimHashAlgorithm.Sha1) ? "DKIM-Signature: v=1; a=rsa-sha1" : "DKIM-Signature: v=1; a=rsa-sha256";

        if ( m_DkimConfig.CanonAlgorithm == EASendMail.DkimCanonMethod.Simple )
          DKIMSignature += "; c=simple/";
        else
          DKIMSignature += "; c=relaxed/";

        // The body method in c= is always simple; only the header half follows CanonAlgorithm.
        DKIMSignature += String.Format( "simple; s={0}; d={1};", m_DkimConfig.Selector, m_DkimConfig.Domain);

        if ( nBodyLength != -1)
            DKIMSignature += String.Format("l={0};", nTotalBodyLength);

        DKIMSignature += "\r\n";
        DKIMSignature += String.Format( "\th={0};\r\n", sSignedHeaders );            
        DKIMSignature += String.Format( "\tbh={0};\r\n", sBodyHashReal );

        // b= stays empty here because the signature is computed over this header with an empty b
        // value, and the folded signature is appended afterwards.
        DKIMSignature += "\tb=";

        byte[] signByte = System.Text.Encoding.ASCII.GetBytes(DKIMSignature);
        zjlihyfs bDKimHeader = new zjlihyfs();
        bDKimHeader.zqlrqxbd(signByte);

        // For relaxed headers, the pending header is rebuilt from the field name plus the
        // remaining text trimmed of spaces and line breaks at both ends, and then passed to
        // zjlihygd.zklankpy. Simple keeps the exact ASCII bytes, including the CRLF-tab folds.
        if ( m_DkimConfig.CanonAlgorithm != EASendMail.DkimCanonMethod.Simple)
        {
            bDKimHeader = zjlihygd.zklankpy(System.Text.Encoding.Default.GetBytes("DKIM-Signature" + DKIMSignature.Substring("DKIM-Signature".Length).Trim(" \r\n".ToCharArray())));
            bDKimHeader.zqlrqxax("\r\n");
        }

        // The signed data is the canonical headers followed by the pending DKIM-Signature header,
        // in that order.
        zjlihyfs dataToSign = new zjlihyfs();
        dataToSign.zqlrqxbd(body);
        dataToSign.zqlrqxbi(bDKimHeader);

        String SignBase64 = SignatureFunctionPKCS( m_DkimConfig.RsaHashAlgorithm, m_DkimConfig.PrivateKey, dataToSign.zqlrqxba(), 0, dataToSign.zufaldwy);

        DKIMSignature += FoldSignature(SignBase64);
        DKIMSignature += "\r\n";

        zjlihyfr signMsg = (zjlihyfr)DKIMSignature;

        // The result is the signature header bytes followed by the untouched message; the copy is
        // skipped when the header has no bytes.
        byte[] newbytes = new byte[signMsg.zcypbavk + msg.Length];
        
        if (signMsg.zcypbavk > 0)
            System.Buffer.BlockCopy( signMsg.zcypbave, 0, newbytes, 0, signMsg.zcypbavk);

        int offset = signMsg.zcypbavk;
      
        System.Buffer.BlockCopy( msg, 0, newbytes, offset, msg.Length);

        return newbytes;
    }

    /// <summary>
    /// Each configuration in the chain is signed against the same original msg, so no signature
    /// covers another. The headers are concatenated in chain order and the whole block is prepended
    /// once.
    /// </summary>
    public byte[] zhdkkftc(byte[] msg)
    {
        if ( m_DkimConfig == null )
            return msg;

        StringBuilder dkimStringBuilder = new StringBuilder();

        EASendMail.DkimConfig _dkimConfig = m_DkimConfig;
        while (_dkimConfig != null)
        {
            dkimStringBuilder.Append( SignMessagePart(_dkimConfig, msg));
            _dkimConfig = _dkimConfig.Sibling;
        }

        zjlihyfr signMsg = (zjlihyfr)dkimStringBuilder.ToString();

        byte[] newbytes = new byte[signMsg.zcypbavk + msg.Length];

        if (signMsg.zcypbavk > 0)
            System.Buffer.BlockCopy(signMsg.zcypbave, 0, newbytes, 0, signMsg.zcypbavk);

        int offset = signMsg.zcypbavk;

        System.Buffer.BlockCopy(msg, 0, newbytes, offset, msg.Length);

        return newbytes;
    }

    /// <summary>
    /// Static form that takes the configuration explicitly and returns only the header text, ending
    /// with CRLF, without touching the message.
    /// </summary>
    private static String SignMessagePart( EASendMail.DkimConfig dkimConfig, byte[] msg )
    {
        String sHeadersToSign = dkimConfig.HeadersToSign.ToLower();
        String[] arrayHeaders = { "from", "to", "cc", "subject", "date", "mime-version", "content-type", "message-id" };

        if (sHeadersToSign.IndexOf("from") >= 0 && sHeadersToSign.IndexOf("to") >= 0)
            arrayHeaders = sHeadersToSign.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

        zjlihyfr header = (zjlihyfr)msg;
        String sSignedHeaders = "";
        byte[] body = CanonHeaders(dkimConfig.CanonAlgorithm, header, arrayHeaders, ref sSignedHeaders).zqlrqxba();

        sSignedHeaders = sSignedHeaders.TrimEnd(" \r\n:".ToCharArray());

        int nBodyLength = (dkimConfig.IsSignHeaderOnly == true) ? 0 : -1;
        int nTotalBodyLength = 0;

        String sBodyHashReal = BodyHash(dkimConfig.RsaHashAlgorithm, msg, nBodyLength, ref nTotalBodyLength);

        String DKIMSignature = (dkimConfig.RsaHashAlgorithm == EASendMail.DkimHashAlgorithm.Sha1) ? "DKIM-Signature: v=1; a=rsa-sha1" : "DKIM-Signature: v=1; a=rsa-sha256";

        if (dkimConfig.CanonAlgorithm == EASendMail.DkimCanonMethod.Simple)
            DKIMSignature += "; c=simple/";
        else
            DKIMSignature += "; c=relaxed/";

        DKIMSignature += String.Format("simple; s={0}; d={1};", dkimConfig.Selector, dkimConfig.Domain);

        if (nBodyLength != -1)
            DKIMSignature += String.Format("l={0};", nTotalBodyLength);

        DKIMSignature += "\r\n";
        DKIMSignature += String.Format("\th={0};\r\n", sSignedHeaders);
        DKIMSignature += String.Format("\tbh={0};\r\n", sBodyHashReal);

        DKIMSignature += "\tb=";

        byte[] signByte = System.Text.Encoding.ASCII.GetBytes(DKIMSignature);
        zjlihyfs bDKimHeader = new zjlihyfs();
        bDKimHeader.zqlrqxbd(signByte);

        if (dkimConfig.CanonAlgorithm != EASendMail.DkimCanonMethod.Simple)
        {
            bDKimHeader = zjlihygd.zklankpy(System.Text.Encoding.Default.GetBytes("DKIM-Signature" + DKIMSignature.Substring("DKIM-Signature".Length).Trim(" \r\n".ToCharArray())));
            bDKimHeader.zqlrqxax("\r\n");
        }

        zjlihyfs dataToSign = new zjlihyfs();
        dataToSign.zqlrqxbd(body);
        dataToSign.zqlrqxbi(bDKimHeader);

        String SignBase64 = SignatureFunctionPKCS(dkimConfig.RsaHashAlgorithm, dkimConfig.PrivateKey, dataToSign.zqlrqxba(), 0, dataToSign.zufaldwy);

        DKIMSignature += FoldSignature(SignBase64);
        DKIMSignature += "\r\n";

        return DKIMSignature;
    }

    /// <summary>
    /// Splits the base64 signature into 72-character pieces joined by CRLF plus tab. Example: a
    /// 344-character signature from a 2048-bit key gives four 72-character lines and a final
    /// 56-character line.
    /// </summary>
    private static String FoldSignature(String sSignature)
    {
        StringBuilder folded = new StringBuilder();
        int nLineLength = 72;

        while (sSignature.Length > nLineLength)
        {
            folded.Append(sSignature.Substring(0, nLineLength));
            sSignature = sSignature.Substring(nLineLength);
            folded.Append("\r\n\t");
        }

        folded.Append(sSignature);
        return folded.ToString();
    }

    //BodyHash
    static String SignatureHashFunctionPKCS( EASendMail.DkimHashAlgorithm hashMethod, byte[] buffer, int iSignLength, int nMaxLength )
    {
        // Hashes the first nMaxLength bytes from offset zero and base64-encodes the digest; any
        // algorithm other than Sha1 gets SHA-256.
        if ( hashMethod == EASendMail.DkimHashAlgorithm.Sha1)
            return Convert.ToBase64String(SHA1.Create().ComputeHash(buffer, 0, nMaxLength));
        else
            return Convert.ToBase64String(SHA256.Create().ComputeHash(buffer, 0, nMaxLength));
    }

    /// <summary>
    /// Always uses SHA-256 and signs nRestLength bytes starting at offset iSignLength with a key
    /// parsed from the string by zjlihygt.zbluecty.
    /// </summary>
    public static String zhdkkftg(String sPrivateKey, byte[] buffer, int iSignLength, int nRestLength)
    {
        RSAParameters rsaKeyInfo = new RSAParameters();

        zjlihygu signKey = zjlihygt.zbluecty(sPrivateKey);

        rsaKeyInfo.D = signKey.znhfindu;
        rsaKeyInfo.Q = signKey.znhfindw;
        rsaKeyInfo.DP = signKey.znhfindx;
        rsaKeyInfo.P = signKey.znhfindv;
        rsaKeyInfo.Exponent = signKey.znhfindt;
        rsaKeyInfo.InverseQ = signKey.znhfindz;
        rsaKeyInfo.Modulus = signKey.znhfinds;
        rsaKeyInfo.DQ = signKey.znhfindy;

        RSACryptoServiceProvider RSASigner = new RSACryptoServiceProvider();
        RSASigner.ImportParameters(rsaKeyInfo);  // Import signer key parameters.

        return Convert.ToBase64String(RSASigner.SignData(buffer, iSignLength, nRestLength, SHA256.Create()));
    }

    /// <summary>
    /// RSACryptoServiceProvider.SignData produces a PKCS#1 v1.5 signature over the given range.
    /// Here Sha256 is tested explicitly and every other value falls to SHA-1, the reverse of the
    /// body hash test.
    /// </summary>
    static String SignatureFunctionPKCS(EASendMail.DkimHashAlgorithm hashMethod, String sPrivateKey, byte[] buffer, int iSignLength, int nRestLength)
    {
        RSACryptoServiceProvider RSASigner = new RSACryptoServiceProvider();

        RSASigner.ImportParameters(GetSignKey(sPrivateKey));  // Import signer key parameters.

        if (hashMethod == EASendMail.DkimHashAlgorithm.Sha256)
            return Convert.ToBase64String(RSASigner.SignData(buffer, iSignLength, nRestLength, SHA256.Create()));
        else
            return Convert.ToBase64String(RSASigner.SignData(buffer, iSignLength, nRestLength, SHA1.Create()));
    }

    /// <summary>
    /// Copies the eight parsed key parts into RSAParameters; ImportParameters throws a
    /// CryptographicException when the parts do not form a usable key.
    /// </summary>
    static RSAParameters GetSignKey(String sPrivateKey)
    {

        System.Security.Cryptography.RSAParameters rsaKeyInfo = new System.Security.Cryptography.RSAParameters();
        zjlihygu signKey = zjlihygt.zbluecty(sPrivateKey);

        rsaKeyInfo.D = signKey.znhfindu;
        rsaKeyInfo.InverseQ = signKey.znhfindz;
        rsaKeyInfo.DP = signKey.znhfindx;
        rsaKeyInfo.DQ = signKey.znhfindy;
        rsaKeyInfo.Modulus = signKey.znhfinds;
        rsaKeyInfo.P = signKey.znhfindv;
        rsaKeyInfo.Exponent = signKey.znhfindt;
        rsaKeyInfo.Q = signKey.znhfindw;

        return rsaKeyInfo;
    }

    /// <summary>
    /// Joins a header's continuation lines into one line. After each CR/LF run, a leading space or
    /// tab becomes one space and any further blanks are dropped. When the input ends right after a
    /// line break, lineStart is cleared so no tail is copied twice.
    /// </summary>
    static zjlihyfs UnfoldHeader(byte[] header)
    {
        zjlihyfs bytes = new zjlihyfs(header.Length + 1);

        zjlihyfr lineEnd = null;
        zjlihyfr lineStart = (zjlihyfr)header;

        for (; (lineEnd = lineStart.zufiandj("\r\n")) != null; lineStart = lineEnd.zufiandd())
        {
            zjlihyfs line = new zjlihyfs();
            line.zqlrqxbf(lineStart, lineEnd - lineStart);
            line.zqlrqxax(" \t");
            bytes.zqlrqxbi(line);

            while (lineEnd.zcypbavi == 13 || lineEnd.zcypbavi == 10)
            {
                lineEnd++;
            }

            if (lineEnd.zcypbavf)
            {
                lineStart = null;
                break;
            }

            // Only a blank right after the break marks a continuation; a break followed by other
            // text adds no separator.
            if (lineEnd.zcypbavi == ' ' || lineEnd.zcypbavi == '\t')
            {
                lineEnd++;
                bytes.zqlrqxay(" ");
            }

            if (lineEnd.zcypbavf)
            {
                lineStart = null;
                break;
            }

            while (lineEnd.zcypbavi == ' ' || lineEnd.zcypbavi == '\t')
            {
                lineEnd++;
            }

            if (lineEnd.zcypbavf)
            {
                lineStart = null;
                break;
            }
        }

        // Text after the last line break has not been copied by the loop yet.
        if (lineStart != null)
        {
            bytes.zqlrqxbe(lineStart);
        }

        bytes.zqlrqxax("\r\n");
        bytes.zqlrqxay("\r\n");

        return bytes;
    }

    /// <summary>
    /// Collapses each run of spaces and tabs in the value to one space and drops runs that come
    /// before CR, LF or the end. For example, "Hello \t World" becomes "Hello World". An empty
    /// input returns an empty result.
    /// </summary>
    static zjlihyfs CanonHeaderValue(byte[] header)
    {
        zjlihyfs bytes = new zjlihyfs();

        zjlihyfr msg = (zjlihyfr)header;

        int headerLength = msg.zcypbavk;

        if (headerLength == 0)
            return bytes;

        zjlihyfr headerColon = null;
        zjlihyfr sTemp = msg.zufiandd();

        for (; (headerColon = sTemp.zufiandj(" ")) != null; sTemp = headerColon)
        {
            bytes.zqlrqxbf(sTemp, headerColon - sTemp);
            // Clearing sTemp means a break at the end of the input leaves nothing for the tail
            // copy; when the search finds no more spaces, the loop update has set sTemp to the
            // remainder.
            sTemp = null;

            while (headerColon.zcypbavi == 32 || headerColon.zcypbavi == 9)
            {
                headerColon++;
            }

            if (headerColon.zcypbavf)
                break;

            if (headerColon.zcypbavi == 13 || headerColon.zcypbavi == 10)
                continue;

            bytes.zqlrqxay(" ");
        }

        if (sTemp != null)
        {
            bytes.zqlrqxbe(sTemp);
        }

        return bytes;
    }

    /// <summary>
    /// Rewrites CR, LF and CRLF each as CRLF, so "a\nb\rc" becomes "a\r\nb\r\nc", while "\r\r"
    /// counts as two breaks. The extra 1024 bytes of capacity leave room for the added CR bytes.
    /// </summary>
    static zjlihyfs NormalizeLineBreaks(byte[] data)
    {
        zjlihyfs bytes = new zjlihyfs(data.Length + 1024);

        zjlihyfr source = (zjlihyfr)data;
        zjlihyfr lineStart = source.zufiandd();
        zjlihyfr head = lineStart.zufiandd();
        zjlihyfr end = source + data.Length;

        while (head < end)
        {
            if (head.zcypbavi != 13 && head.zcypbavi != 10)
            {
                head++;
                continue;
            }

            bytes.zqlrqxbf(lineStart, head - lineStart);
            bytes.zqlrqxay("\r\n");
            lineStart = null;

            if (head.zcypbavi == 13)
            {
                head++;
                if (head.zcypbavi == 10)
                    head++;
            }
            else
            {
                head++;
            }

            if (head >= end)
                break;

            lineStart = head.zufiandd();
        }

        if (lineStart != null)
        {
            bytes.zqlrqxbe(lineStart);
        }

        return bytes;
    }

    /// <summary>
    /// Each earlier entry whose text starts with "name:" is replaced by the entry displaced before
    /// it, the first by the new header. The list always grows by one entry, so its length equals
    /// the number of matching occurrences. The h= list relies on this.
    /// </summary>
    static void FindHeader( ref ArrayList headers, String sHeader, byte[] header)
    {
        int num = headers.Count;

        String sPrefix = sHeader;
        sPrefix += ":";

        byte[] lastHeader = header;
            
        for (int i = 0; i < num; i++)
        {
            zjlihyfr sourceHeader = (zjlihyfr)(headers[i] as byte[]);

            // Example: with entries [from A, to B] and a new from C, entry 0 becomes C, A is
            // displaced and appended, giving [C, B, A].
            if (zjlihyfr.zufiandv( sourceHeader, sPrefix, sPrefix.Length) == 0)
            {
                headers[i] = lastHeader;
                lastHeader = sourceHeader.zoulgdan;
            }
        }

        headers.Add(lastHeader);
    }

    static String BodyHash(EASendMail.DkimHashAlgorithm hashMethod, byte[] msg, int iSignLength, ref int nBodyLength)
    {
        String sBodyHash = "";

        zjlihyfr signHeader = (zjlihyfr)msg;
        signHeader = signHeader.zufiandn();

        // A null result from zufiandn or a zero length gives a fixed placeholder string instead of
        // a digest, and a reported length of 0.
        if (signHeader == null || iSignLength == 0)
        {
            if ( hashMethod == EASendMail.DkimHashAlgorithm.Sha1)
                sBodyHash = "X-SHA-1";
            else
                sBodyHash = "X-SHA-256";

            nBodyLength = 0;
            return sBodyHash;
        }

        zjlihyfs bytes = new zjlihyfs(signHeader.zcypbavk + 20);

        bool bBlank = false;

        zjlihyfr head = signHeader.zufiandd();

        int headerLen = signHeader.zcypbavk;

        zjlihyfr end = signHeader.zufiandd() + headerLen;

        byte[] buffer;

        // Only the SHA-256 path reduces whitespace. Spaces and tabs before a line break are
        // dropped and other runs become one space, so "a \t b  \r\n" becomes "a b\r\n". The SHA-1
        // path hashes the bytes as returned by zufiancz.
        if (hashMethod == EASendMail.DkimHashAlgorithm.Sha256)
        {
            while (head < end)
            {
                if (head.zcypbavi != 9 && head.zcypbavi != ' ')
                {
                    if (bBlank)
                    {
                        bBlank = false;

                        if (head.zcypbavi != 13 && head.zcypbavi != 10)
                            bytes.zqlrqxbg(32);
                    }

                    bytes.zqlrqxbg(head.zcypbavi);
                }
                else
                {
                    bBlank = true;
                }

                head++;
            }

            // headerLen is reset to the reduced length so the next loop stops at the end of the
            // rewritten data.
            buffer = new byte[bytes.zufaldwy + 1];

            Buffer.BlockCopy(bytes.zvirclsh, 0, buffer, 0, bytes.zufaldwy);
            headerLen = bytes.zufaldwy;
        }
        else
        {
            buffer = signHeader.zufiancz();
        }

        head = (zjlihyfr)buffer;
        end = head.zufiandd() + headerLen;

        zjlihyfr startPos = head.zufiandd();

        bytes.zqlrqxaz();
        zjlihyfs bts = new zjlihyfs();

        // Each line break adds one CRLF to bts, and bts is only moved into bytes when text
        // follows. Trailing empty lines are therefore dropped, so "x\r\n\r\n\r\n" ends up as "x"
        // plus the single CRLF added below.
        while (head < end)
        {
            if (head.zcypbavi == 13 || head.zcypbavi == 10)
            {
                if ( startPos != null && (head - startPos) > 0)
                    bytes.zqlrqxbf(startPos, head - startPos);

                bts.zqlrqxay("\r\n");

                startPos = null;

                if ( head.zcypbavi == 13)
                {
                    head++;

                    if (head >= end)
                        break;

                    if ( head.zcypbavi == 10)
                        head++;

                    if (head >= end)
                        break;
                }
                else
                {
                    head++;

                    if (head >= end)
                        break;
                }

                if (!(head.zcypbavi == 13 || head.zcypbavi == 10))
                {
                    bytes.zqlrqxbi(bts);
                    bts.zqlrqxaz();

                    startPos = head.zufiandd();
                }
            }
            else
            {
                head++;
            }
        }

        if (startPos != null)
            bytes.zqlrqxbf(startPos, head - startPos);

        // A body that is empty or only line breaks gets the same placeholder as a header-only
        // signature.
        if (bytes.zufaldwy == 0)
        {
            if (hashMethod == EASendMail.DkimHashAlgorithm.Sha1)
                sBodyHash = "X-SHA-1";
            else
                sBodyHash = "X-SHA-256";

            nBodyLength = 0;
            return sBodyHash;
        }

        if (bts.zufaldwy > 0)
            bytes.zqlrqxay("\r\n");

        byte[] text = bytes.zqlrqxba();

        // The covered length is clamped to the text and extended by one when the cut falls between
        // CR and LF. Example: with text length 10 and iSignLength 4, text[3] CR and text[4] LF,
        // the length becomes 5.
        if (iSignLength != -1)
        {
            nBodyLength = iSignLength > text.Length ? text.Length : iSignLength;
            if (text[nBodyLength - 1] == 13 && nBodyLength < text.Length && text[nBodyLength] == 10)
                nBodyLength = nBodyLength + 1;
        }
        else
        {
            nBodyLength = text.Length;
        }
            
        return SignatureHashFunctionPKCS( hashMethod, text, 0, nBodyLength);
    }

    /// <summary>
    /// Reads header fields one at a time until the blank line. For each field whose name matches a
    /// wanted name, ignoring case, it records the name for h= and stores either the raw field
    /// (simple) or "name:value" with a lowercase name, an unfolded value and collapsed whitespace
    /// (relaxed). The stored fields are joined and their line breaks normalized.
    /// </summary>
    static zjlihyfs CanonHeaders(EASendMail.DkimCanonMethod dkimCanonType, zjlihyfr message, String[] arrayHeaders, ref String sHeadersToSign)
    {

        zjlihyfs bytes = new zjlihyfs(2048);

        ArrayList headers = new ArrayList();     // sort headers

        String sTempHeader = "";
        String sHeaderValue = "";

        int headerLength = 0; 

        while ( zjlihyhb.zedmmgjx(message.zufiandd(), ref sTempHeader, ref sHeaderValue, 0, ref headerLength) )
        {
            int arrayHeadersCounter = arrayHeaders.Length;

            for (int i = 0; i < arrayHeadersCounter; i++)
            {
                String sName = arrayHeaders[i].ToLower();

                if (String.Compare(arrayHeaders[i], sTempHeader, true) != 0)
                    continue;

                sHeadersToSign = sHeadersToSign + arrayHeaders[i];

                sHeadersToSign = sHeadersToSign + ":";

                // The field is copied whole from the current position, headerLength bytes,
                // including any continuation lines.
                byte[] header = new byte[headerLength];
                System.Buffer.BlockCopy(message.zcypbave, message.zcypbavh, header, 0, headerLength);

                if (dkimCanonType == EASendMail.DkimCanonMethod.Simple)
                {
                    FindHeader( ref headers, sName, header);
                }
                else
                {
                    zjlihyfs simpleHeaderBytes = UnfoldHeader(header);
                    zjlihyfs itemBytes = new zjlihyfs();

                    itemBytes.zqlrqxay(sName);
                    itemBytes.zqlrqxay(":");

                    zjlihyfr sData = (zjlihyfr)simpleHeaderBytes.zqlrqxba();
                    // The name matched case-insensitively, so its length also skips the field's
                    // own name; the colon and any following blanks are skipped too, so no space
                    // follows the colon in the relaxed form.
                    sData += sName.Length;
  
                    while (sData.zcypbavi == ':' || sData.zcypbavi == ' ' || sData.zcypbavi == '\t')
                    {
                        sData++;
                    }

                    simpleHeaderBytes = CanonHeaderValue(sData.zufiancz());
                    itemBytes.zqlrqxbi(simpleHeaderBytes);

                    FindHeader( ref headers, sName, itemBytes.zqlrqxba());
                }
            }

            // A field that starts with CRLF is the blank line that ends the header block, so
            // scanning stops there.
            message +=  headerLength;
            if (zjlihyfr.zufiandv(message, "\r\n", 2) == 0)
                break;
        }

        int sCounter = headers.Count;
 
        bytes.zqlrqxaz();
        
        // Fields are joined in the list order that FindHeader left, which is the order used for
        // the signed data.
        for (int j = 0; j < sCounter; j++)
        {
            byte[] sHeader = headers[j] as byte[];
            bytes.zqlrqxbd(sHeader);
        }
        headers.Clear();
        
        // Normalizing after joining gives simple and relaxed fields the same CRLF line breaks.
        bytes = NormalizeLineBreaks(bytes.zqlrqxba());

        bytes.zqlrqxax("\r\n");

        bytes.zqlrqxay("\r\n");

        return bytes;

    }
}
