/// <summary>
/// Builds DKIM-Signature headers and places them in front of a raw message. Sign walks the stored
/// config and its Sibling chain and calls BuildSignatureHeader once per config. That method chooses
/// the headers to sign, canonicalizes them with CanonicalizeHeaders and hashes the body with
/// HashBody. It then writes the tag list, signs the canonical headers followed by that unsigned
/// header through SignData, and folds the base64 signature with FoldSignature. SignWithConfig runs
/// the same steps for the stored config alone and returns the prefixed message. The static helpers
/// share no state.
/// </summary>
internal class DkimSigner {
    /// <summary>
    /// Head of a list linked through Sibling. When it is null, Sign returns the input array
    /// unchanged.
    /// </summary>
    private EASendMail.DkimConfig config;

    public DkimSigner(EASendMail.DkimConfig dkimConfig) {
        config = dkimConfig;
    }

    private byte[] SignWithConfig(byte[] message) {
        string[] headers = new string[]{wcymdtx.zgnkpfjh(39865), wcymdtx.zgnkpfjh(39858), wcymdtx.zgnkpfjh(39757), wcymdtx.zgnkpfjh(39754), wcymdtx.zgnkpfjh(39749), wcymdtx.zgnkpfjh(39773), wcymdtx.zgnkpfjh(39760), wcymdtx.zgnkpfjh(39779)};
        string headersToSign = config.HeadersToSign.ToLower();
        // The caller's HeadersToSign replaces the default list only when it contains both of the
        // first two default names as substrings. Otherwise the defaults are kept. Entries are
        // split on any character of the separator string, empty entries are dropped, and each
        // entry is trimmed.
        if (headersToSign.IndexOf(wcymdtx.zgnkpfjh(39865)) >= 0 && headersToSign.IndexOf(wcymdtx.zgnkpfjh(39858)) >= 0) {
            headers = headersToSign.Split(wcymdtx.zgnkpfjh(39800).ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < headers.Length; i++) headers[i] = headers[i].Trim();
        }

        zwcymdsi source = (zwcymdsi)message;
        string signedHeaders = "";
        // CanonicalizeHeaders appends a separator after every name it matches. The trailing
        // separator is trimmed on the next line.
        byte[] canonHeaders = CanonicalizeHeaders(config.CanonAlgorithm, source, headers, ref signedHeaders).znbokkvy();
        signedHeaders = signedHeaders.TrimEnd(wcymdtx.zgnkpfjh(39798).ToCharArray());
        // IsSignHeaderOnly true gives 0 and false gives -1. With 0, HashBody returns the fixed
        // empty-body hash and a length of 0, and the length field is written into the header. With
        // -1, the whole canonical body is hashed and no length field is added.
        int bodyLimit = (!config.IsSignHeaderOnly ? 0 : 1) != 0 ? 0 : -1;
        int bodyLength = 0;
        string bodyHash = HashBody(config.RsaHashAlgorithm, config.CanonAlgorithm, message, bodyLimit, ref bodyLength);
        // Tags are appended in a fixed order: algorithm, canonicalization, selector and domain, an
        // optional length, signed headers, then body hash. The signature value is appended only
        // after signing, so the signed bytes hold the header without it.
        string header = config.RsaHashAlgorithm == EASendMail.DkimHashAlgorithm.Sha1 ? wcymdtx.zgnkpfjh(39725) : wcymdtx.zgnkpfjh(39793);
        header += config.CanonAlgorithm == EASendMail.DkimCanonMethod.Simple ? wcymdtx.zgnkpfjh(39627) : wcymdtx.zgnkpfjh(39638);
        header += string.Format(wcymdtx.zgnkpfjh(39679), config.Selector, config.Domain);
        if (bodyLimit != -1) header += string.Format(wcymdtx.zgnkpfjh(39665), bodyLength);
        header += wcymdtx.zgnkpfjh(39561);
        header += string.Format(wcymdtx.zgnkpfjh(39573), signedHeaders);
        header += string.Format(wcymdtx.zgnkpfjh(39553), bodyHash);
        header += wcymdtx.zgnkpfjh(39556);
        byte[] headerBytes = System.Text.Encoding.ASCII.GetBytes(header);

        zwcymdsj signatureHeader = new zwcymdsj();
        signatureHeader.znbokkwb(headerBytes);
        // In relaxed mode the header is rebuilt as the fixed prefix plus the trimmed rest, passed
        // through zwcymdsu.zgqjwjid, and given a terminator. In simple mode the plain ASCII bytes
        // are signed as they are.
        if (config.CanonAlgorithm == EASendMail.DkimCanonMethod.Relaxed) {
            string relaxedHeader = string.Concat(wcymdtx.zgnkpfjh(39594), header.Substring(wcymdtx.zgnkpfjh(39594).Length).Trim(wcymdtx.zgnkpfjh(39608).ToCharArray()));
            signatureHeader = zwcymdsu.zgqjwjid(System.Text.Encoding.Default.GetBytes(relaxedHeader));
            signatureHeader.znbokkvv(wcymdtx.zgnkpfjh(39603));
        }

        // The order matters: canonical headers come first and the signature header comes last,
        // because a verifier rebuilds the input in that order.
        zwcymdsj data = new zwcymdsj();
        data.znbokkwb(canonHeaders);
        data.znbokkwg(signatureHeader);

        string signature = SignData(config.RsaHashAlgorithm, config.PrivateKey, data.znbokkvy(), 0, data.zntwkebr);
        header += FoldSignature(signature);
        header += wcymdtx.zgnkpfjh(39603);
        // The result is the complete header text followed by the untouched original message bytes.
        zwcymdsi headerData = (zwcymdsi)header;
        byte[] result = new byte[headerData.zefshxge + message.Length];
        if (headerData.zefshxge > 0) {
            System.Buffer.BlockCopy(headerData.zefshxfy, 0, result, 0, headerData.zefshxge);
        }

        System.Buffer.BlockCopy(message, 0, result, headerData.zefshxge, message.Length);
        return result;
    }

    /// <summary>
    /// Every config in the Sibling chain adds one header, in chain order. Each header is computed
    /// over the original message only, so no signature covers another signature header.
    /// </summary>
    public byte[] Sign(byte[] message) {
        if (config != null) {
            System.Text.StringBuilder headers = new System.Text.StringBuilder();
            for (var cfg = config; cfg != null; cfg = cfg.Sibling) {
                headers.Append(BuildSignatureHeader(cfg, message));
            }

            zwcymdsi headerData = (zwcymdsi)headers.ToString();
            byte[] result = new byte[headerData.zefshxge + message.Length];
            if (headerData.zefshxge > 0) {
                System.Buffer.BlockCopy(headerData.zefshxfy, 0, result, 0, headerData.zefshxge);
            }

            System.Buffer.BlockCopy(message, 0, result, headerData.zefshxge, message.Length);
            return result;
        }

        return message;
    }

    /// <summary>
    /// Performs the same steps as SignWithConfig for one config but returns only the header text,
    /// ending with its terminator, so Sign can concatenate several.
    /// </summary>
    private static string BuildSignatureHeader(EASendMail.DkimConfig dkimConfig, byte[] message) {
        string[] headers = new string[]{wcymdtx.zgnkpfjh(34259), wcymdtx.zgnkpfjh(34293), wcymdtx.zgnkpfjh(34178), wcymdtx.zgnkpfjh(34207), wcymdtx.zgnkpfjh(34202), wcymdtx.zgnkpfjh(34218), wcymdtx.zgnkpfjh(32910), wcymdtx.zgnkpfjh(32952)};
        string headersToSign = dkimConfig.HeadersToSign.ToLower();
        if (headersToSign.IndexOf(wcymdtx.zgnkpfjh(34259)) >= 0 && headersToSign.IndexOf(wcymdtx.zgnkpfjh(34293)) >= 0) {
            headers = headersToSign.Split(wcymdtx.zgnkpfjh(33561).ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < headers.Length; i++) headers[i] = headers[i].Trim();
        }

        zwcymdsi source = (zwcymdsi)message;
        string signedHeaders = "";
        byte[] canonHeaders = CanonicalizeHeaders(dkimConfig.CanonAlgorithm, source, headers, ref signedHeaders).znbokkvy();
        signedHeaders = signedHeaders.TrimEnd(wcymdtx.zgnkpfjh(33559).ToCharArray());
        int bodyLimit = (!dkimConfig.IsSignHeaderOnly ? 0 : 1) != 0 ? 0 : -1;
        int bodyLength = 0;
        string bodyHash = HashBody(dkimConfig.RsaHashAlgorithm, dkimConfig.CanonAlgorithm, message, bodyLimit, ref bodyLength);
        string header = dkimConfig.RsaHashAlgorithm == EASendMail.DkimHashAlgorithm.Sha1 ? wcymdtx.zgnkpfjh(36297) : wcymdtx.zgnkpfjh(33403);
        header += dkimConfig.CanonAlgorithm == EASendMail.DkimCanonMethod.Simple ? wcymdtx.zgnkpfjh(36164) : wcymdtx.zgnkpfjh(36207);
        header += string.Format(wcymdtx.zgnkpfjh(36216), dkimConfig.Selector, dkimConfig.Domain);
        if (bodyLimit != -1) header += string.Format(wcymdtx.zgnkpfjh(36106), bodyLength);
        header += wcymdtx.zgnkpfjh(36098);
        header += string.Format(wcymdtx.zgnkpfjh(36159), signedHeaders);
        header += string.Format(wcymdtx.zgnkpfjh(36118), bodyHash);
        header += wcymdtx.zgnkpfjh(36146);
        byte[] headerBytes = System.Text.Encoding.ASCII.GetBytes(header);

        zwcymdsj signatureHeader = new zwcymdsj();
        signatureHeader.znbokkwb(headerBytes);
        if (dkimConfig.CanonAlgorithm == EASendMail.DkimCanonMethod.Relaxed) {
            string relaxedHeader = string.Concat(wcymdtx.zgnkpfjh(36512), header.Substring(wcymdtx.zgnkpfjh(36512).Length).Trim(wcymdtx.zgnkpfjh(36528).ToCharArray()));
            signatureHeader = zwcymdsu.zgqjwjid(System.Text.Encoding.Default.GetBytes(relaxedHeader));
            signatureHeader.znbokkvv(wcymdtx.zgnkpfjh(36427));
        }

        zwcymdsj data = new zwcymdsj();
        data.znbokkwb(canonHeaders);
        data.znbokkwg(signatureHeader);

        string signature = SignData(dkimConfig.RsaHashAlgorithm, dkimConfig.PrivateKey, data.znbokkvy(), 0, data.zntwkebr);
        header += FoldSignature(signature);
        header += wcymdtx.zgnkpfjh(36427);
        return header;
    }

    /// <summary>
    /// Splits the base64 text into 72-character chunks and puts a separator after each chunk that
    /// still has text following it. For example, 200 characters give chunks of 72, 72 and 56 with
    /// two separators. Exactly 72 characters gives no separator, because the loop needs more than
    /// 72.
    /// </summary>
    private static string FoldSignature(string signature) {
        int lineLength = 72;
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        while (signature.Length > lineLength) {
            builder.Append(signature.Substring(0, lineLength));
            signature = signature.Substring(lineLength);
            builder.Append(wcymdtx.zgnkpfjh(35054));
        }

        builder.Append(signature);
        return builder.ToString();
    }

    /// <summary>
    /// Returns the base64 digest of the first count bytes. Any algorithm other than Sha1 uses
    /// SHA-256.
    /// </summary>
    private static string ComputeHash(EASendMail.DkimHashAlgorithm algorithm, byte[] data, int offset, int count) {
        if (algorithm == EASendMail.DkimHashAlgorithm.Sha1) return System.Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(data, 0, count));
        return System.Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(data, 0, count));
    }

    /// <summary>
    /// Uses the same eight-field key mapping as ParsePrivateKey, then signs all of data with
    /// SHA-256 and PKCS#1 v1.5 padding.
    /// </summary>
    public static string SignSha256(string privateKey, byte[] data, int offset, int count) {
        System.Security.Cryptography.RSAParameters parameters = default, keyParameters = default;
        zwcymdtl key = zwcymdtk.zfwqfwdl(privateKey);

        keyParameters = default(System.Security.Cryptography.RSAParameters);
        keyParameters.Modulus = key.zirygsqv;
        keyParameters.Exponent = key.zirygsqw;
        keyParameters.D = key.zirygsqx;
        keyParameters.P = key.zirygsqy;
        keyParameters.Q = key.zirygsqz;
        keyParameters.DP = key.zirygsra;
        keyParameters.DQ = key.zirygsrb;
        keyParameters.InverseQ = key.zirygsrc;
        parameters = keyParameters;

        System.Security.Cryptography.RSA rsa = System.Security.Cryptography.RSA.Create();
        rsa.ImportParameters(parameters);
        return System.Convert.ToBase64String(rsa.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// Unlike SignData, this honours offset and count. Sha256 selects SHA-256 and every other value
    /// selects SHA-1.
    /// </summary>
    private static string SignWithCryptoServiceProvider(EASendMail.DkimHashAlgorithm algorithm, string privateKey, byte[] data, int offset, int count) {
        System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
        rsa.ImportParameters(ParsePrivateKey(privateKey));
        return System.Convert.ToBase64String(algorithm == EASendMail.DkimHashAlgorithm.Sha256 ? rsa.SignData(data, offset, count, System.Security.Cryptography.SHA256.Create()) : rsa.SignData(data, offset, count, System.Security.Cryptography.SHA1.Create()));
    }

    /// <summary>
    /// Signs the whole data array with PKCS#1 v1.5 padding. Here any value other than Sha256
    /// selects SHA-1, the reverse default of ComputeHash.
    /// </summary>
    private static string SignData(EASendMail.DkimHashAlgorithm algorithm, string privateKey, byte[] data, int offset, int count) {
        System.Security.Cryptography.RSA rsa = System.Security.Cryptography.RSA.Create();
        rsa.ImportParameters(ParsePrivateKey(privateKey));
        return System.Convert.ToBase64String(algorithm == EASendMail.DkimHashAlgorithm.Sha256 ? rsa.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1) : rsa.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA1, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// Copies the eight key fields from the object returned by zwcymdtk.zfwqfwdl into
    /// RSAParameters: modulus, exponent, private exponent and the CRT values, so the key can be
    /// imported for private-key signing.
    /// </summary>
    private static System.Security.Cryptography.RSAParameters ParsePrivateKey(string privateKey) {
        System.Security.Cryptography.RSAParameters parameters = default;
        zwcymdtl key = zwcymdtk.zfwqfwdl(privateKey);
        parameters = default(System.Security.Cryptography.RSAParameters);
        parameters.Modulus = key.zirygsqv;
        parameters.Exponent = key.zirygsqw;
        parameters.D = key.zirygsqx;
        parameters.P = key.zirygsqy;
        parameters.Q = key.zirygsqz;
        parameters.DP = key.zirygsra;
        parameters.DQ = key.zirygsrb;
        parameters.InverseQ = key.zirygsrc;
        return parameters;
    }

    /// <summary>
    /// Unfolds a raw header. At each match of the search string it copies the text before it, then
    /// skips the CR and LF bytes that follow. The buffer starts at one byte more than the input.
    /// </summary>
    private static zwcymdsj CanonicalizeRelaxedHeader(byte[] header) {
        zwcymdsj result = new zwcymdsj(header.Length + 1);
        zwcymdsi lineEnd = null;
        zwcymdsi line = (zwcymdsi)header;
        while ((lineEnd = line.zdgktwzl(wcymdtx.zgnkpfjh(34844))) != null) {
            zwcymdsj part = new zwcymdsj();
            part.znbokkwd(line, lineEnd - line);
            part.znbokkvv(wcymdtx.zgnkpfjh(34924));
            result.znbokkwg(part);
            // Skips the whole run of CR (13) and LF (10) bytes. If the input ends there, no tail
            // is left to copy.
            for (; lineEnd.zefshxgc == 13 || lineEnd.zefshxgc == 10; lineEnd++) {
            }
            if (lineEnd.zefshxfz) {
                line = null;
                break;
            }

            // A space or tab after the break marks a folded continuation. One byte is consumed and
            // a single separator is written in its place.
            if (lineEnd.zefshxgc == 32 || lineEnd.zefshxgc == 9) {
                lineEnd++;
                result.znbokkvw(wcymdtx.zgnkpfjh(34846));
            }

            if (lineEnd.zefshxfz) {
                line = null;
                break;
            }

            // Consumes the rest of the continuation's leading spaces and tabs so that none of them
            // reach the output.
            while (lineEnd.zefshxgc == 32 || lineEnd.zefshxgc == 9) {
                lineEnd++;
            }

            if (lineEnd.zefshxfz) {
                line = null;
                break;
            }

            line = lineEnd.zdgktwzf();
        }

        // Appends any remaining unbroken text, then the same string twice through two different
        // buffer calls.
        if (line != null) result.znbokkwc(line);
        result.znbokkvv(wcymdtx.zgnkpfjh(34844));
        result.znbokkvw(wcymdtx.zgnkpfjh(34844));
        return result;
    }

    /// <summary>
    /// Empty input returns an empty buffer. After each match of the search string, the run of
    /// spaces and tabs that follows is skipped.
    /// </summary>
    private static zwcymdsj CollapseWhitespace(byte[] value) {
        zwcymdsj result = new zwcymdsj();
        zwcymdsi source = (zwcymdsi)value;
        if ((source.zefshxge == 0 ? 0 : 1) == 0) return result;

        zwcymdsi found = null;
        zwcymdsi start = source.zdgktwzf();
        for (; (found = start.zdgktwzl(wcymdtx.zgnkpfjh(35508))) != null; start = found) {
            result.znbokkwd(start, found - start);
            // Clearing start means a match that runs to the end leaves no tail to append, so
            // trailing whitespace is dropped.
            start = null;
            for (; found.zefshxgc == 32 || found.zefshxgc == 9; found++) {
            }
            if ((!found.zefshxfz ? 0 : 1) != 0) break;
            // Whitespace that ends just before CR or LF is dropped with no separator. Only
            // whitespace between two pieces of text becomes one separator.
            if (found.zefshxgc == 13) continue;
            if (found.zefshxgc == 10) continue;
            result.znbokkvw(wcymdtx.zgnkpfjh(35642));
        }

        if (start != null) result.znbokkwc(start);
        return result;
    }

    /// <summary>
    /// Rewrites every CR, LF or CRLF as one line-ending string. For example, a LF b CR LF c CR
    /// becomes a, break, b, break, c, break.
    /// </summary>
    private static zwcymdsj NormalizeLineBreaks(byte[] data) {
        zwcymdsj result = new zwcymdsj(data.Length + 1024);
        zwcymdsi source = (zwcymdsi)data;
        zwcymdsi lineStart = source.zdgktwzf();
        zwcymdsi current = lineStart.zdgktwzf();
        zwcymdsi end = source + data.Length;
        while (current < end) {
            if (current.zefshxgc != 13 && current.zefshxgc != 10) {
                current++;
                continue;
            }

            result.znbokkwd(lineStart, current - lineStart);
            result.znbokkvw(wcymdtx.zgnkpfjh(35430));
            lineStart = null;
            if (current.zefshxgc == 13) {
                current++;
                if (current.zefshxgc == 10) current++;
            }
            else {
                current++;
            }

            // When the last byte was a break, lineStart stays null so no empty tail is appended.
            if (current >= end) break;
            lineStart = current.zdgktwzf();
        }

        if (lineStart != null) result.znbokkwc(lineStart);
        return result;
    }

    /// <summary>
    /// Inserts value at the first entry whose first prefix.Length bytes match name plus the
    /// separator. Each later match takes the value displaced before it, and the last displaced
    /// value is appended. For example, [From:A, To:X, From:B] plus From:C gives [From:C, To:X,
    /// From:A, From:B], so the most recently added instance comes first.
    /// </summary>
    private static void AddHeader(ref System.Collections.ArrayList headers, string name, byte[] value) {
        string prefix = name;
        prefix += wcymdtx.zgnkpfjh(46536);
        byte[] pending = value;
        int count = headers.Count;
        for (int i = 0; i < count; i++) {
            zwcymdsi existing = (zwcymdsi)(headers[i] as byte[]);
            if (zwcymdsi.zdgktwzx(existing, prefix, prefix.Length) == 0) {
                headers[i] = pending;
                pending = existing.zlcwpfay;
            }
        }

        headers.Add(pending);
    }

    private static string HashBody(EASendMail.DkimHashAlgorithm algorithm, EASendMail.DkimCanonMethod canonMethod, byte[] message, int limit, ref int length) {
        string hash = "";
        zwcymdsi body = (zwcymdsi)message;
        body = body.zdgktwzp();
        // If no body is found, or limit is 0, the fixed hash for the chosen algorithm is returned
        // and length is set to 0.
        if (body == null || (limit == 0 ? 0 : 1) == 0) {
            if (algorithm == EASendMail.DkimHashAlgorithm.Sha1)
                hash = wcymdtx.zgnkpfjh(45284);
            else
                hash = wcymdtx.zgnkpfjh(45214);
            length = 0;
            return hash;
        }

        zwcymdsj canon = new zwcymdsj(body.zefshxge + 20);
        bool inWhitespace = false;
        zwcymdsi current = body.zdgktwzf();
        int size = body.zefshxge;
        zwcymdsi end = body.zdgktwzf() + size;

        if (canonMethod == EASendMail.DkimCanonMethod.Simple) message = body.zdgktwzb();
        else {
            // In relaxed mode each run of spaces and tabs becomes one space. A run followed by CR
            // or LF is dropped, and a run at the very end is never flushed. For example, a, space,
            // tab, b, two spaces, CR, LF becomes a, space, b, CR, LF.
            while (current < end) {
                if (current.zefshxgc != 9 && current.zefshxgc != 32) {
                    if (inWhitespace) {
                        inWhitespace = false;
                        if (current.zefshxgc != 13 && current.zefshxgc != 10) canon.znbokkwe(32);
                    }
                    canon.znbokkwe(current.zefshxgc);
                }
                else {
                    inWhitespace = true;
                }

                current++;
            }

            // The copy is one byte longer than the data. size keeps later reads within the
            // canonical length.
            message = new byte[canon.zntwkebr + 1];
            System.Buffer.BlockCopy(canon.ztlwgxcm, 0, message, 0, canon.zntwkebr);
            size = canon.zntwkebr;
        }

        current = (zwcymdsi)message;
        zwcymdsi bodyEnd = current.zdgktwzf() + size;
        zwcymdsi lineStart = current.zdgktwzf();
        canon.znbokkvx();
        zwcymdsj pendingBreaks = new zwcymdsj();
        // Each CR, LF or CRLF is held in pendingBreaks and written only when a non-break byte
        // follows. This drops trailing empty lines while keeping empty lines inside the body.
        while (current < bodyEnd) {
            if (current.zefshxgc == 13 || current.zefshxgc == 10) {
                if (lineStart != null && current - lineStart > 0) canon.znbokkwd(lineStart, current - lineStart);
                pendingBreaks.znbokkvw(wcymdtx.zgnkpfjh(48285));
                lineStart = null;
                if (current.zefshxgc == 13) {
                    current++;
                    if (current >= bodyEnd) break;
                    if (current.zefshxgc == 10) current++;
                    if (current >= bodyEnd) break;
                }
                else {
                    current++;
                    if (current >= bodyEnd) break;
                }

                if (current.zefshxgc != 13 && current.zefshxgc != 10) {
                    canon.znbokkwg(pendingBreaks);
                    pendingBreaks.znbokkvx();
                    lineStart = current.zdgktwzf();
                }

                continue;
            }

            current++;
        }

        if (lineStart != null) canon.znbokkwd(lineStart, current - lineStart);
        // A body that canonicalizes to nothing gets the same fixed hash and a length of 0 as a
        // missing body.
        if ((canon.zntwkebr == 0 ? 0 : 1) == 0) {
            if (algorithm == EASendMail.DkimHashAlgorithm.Sha1)
                hash = wcymdtx.zgnkpfjh(45284);
            else
                hash = wcymdtx.zgnkpfjh(45214);
            length = 0;
            return hash;
        }

        // Any run of trailing breaks becomes exactly one break. For example, x followed by three
        // CRLFs hashes as x plus one break. A body with no final break gets none.
        if (pendingBreaks.zntwkebr > 0) canon.znbokkvw(wcymdtx.zgnkpfjh(48285));
        byte[] canonBody = canon.znbokkvy();
        // A positive limit is capped at the body size. The cut is moved one byte later if it falls
        // between a CR and its LF. For example, limit 5 on abcd CR LF ef gives length 6. Only 0
        // and -1 are passed here, and 0 has already returned.
        if (limit != -1) {
            length = limit > canonBody.Length ? canonBody.Length : limit;
            if (canonBody[length - 1] == 13 && length < canonBody.Length && canonBody[length] == 10) length = length + 1;
        }
        else
            length = canonBody.Length;

        return ComputeHash(algorithm, canonBody, 0, length);
    }

    /// <summary>
    /// Walks the header block with zwcymdts.zwqfpnen, which gives each header's name, value and raw
    /// length. Every configured name that matches case-insensitively is added to signedHeaders as
    /// written, once per occurrence in the message and once per duplicate in the list.
    /// </summary>
    private static zwcymdsj CanonicalizeHeaders(EASendMail.DkimCanonMethod canonMethod, zwcymdsi source, string[] headers, ref string signedHeaders) {
        zwcymdsj result = new zwcymdsj(2048);
        System.Collections.ArrayList collected = new System.Collections.ArrayList();
        string name = "";
        string value = "";
        int length = 0;
        while (zwcymdts.zwqfpnen(source.zdgktwzf(), ref name, ref value, 0, ref length)) {
            int count = headers.Length;
            for (int i = 0; i < count; i++) {
                string lowerName = headers[i].ToLower();
                if (string.Compare(headers[i], name, true) != 0) continue;

                signedHeaders = signedHeaders + headers[i];
                signedHeaders = signedHeaders + wcymdtx.zgnkpfjh(48095);
                byte[] raw = new byte[length];
                // Copies the header's raw bytes, length bytes from the current position of source.
                // Simple mode signs these bytes unchanged.
                System.Buffer.BlockCopy(source.zefshxfy, source.zefshxgb, raw, 0, length);
                if (canonMethod == EASendMail.DkimCanonMethod.Simple) {
                    AddHeader(ref collected, lowerName, raw);
                    continue;
                }

                zwcymdsj unfolded = CanonicalizeRelaxedHeader(raw);
                zwcymdsj line = new zwcymdsj();
                line.znbokkvw(lowerName);
                line.znbokkvw(wcymdtx.zgnkpfjh(48095));
                zwcymdsi position = (zwcymdsi)unfolded.znbokkvy();
                // Steps past the lowercased name and then past the colon (58), spaces and tabs.
                // This relies on the raw header starting with its name.
                position = position + lowerName.Length;
                for (; position.zefshxgc == 58 || (position.zefshxgc == 32 || position.zefshxgc == 9); position++) {
                }
                unfolded = CollapseWhitespace(position.zdgktwzb());
                line.znbokkwg(unfolded);
                AddHeader(ref collected, lowerName, line.znbokkvy());
            }

            // Moves past this header's raw bytes. The walk stops when the next two bytes match the
            // end-of-block marker.
            source = source + length;
            if (zwcymdsi.zdgktwzx(source, wcymdtx.zgnkpfjh(42200), 2) == 0) break;
        }

        int total = collected.Count;
        result.znbokkvx();
        for (int i = 0; i < total; i++) {
            byte[] item = collected[i] as byte[];
            result.znbokkwb(item);
        }

        collected.Clear();
        // The collected entries are joined in list order, every line break is normalized to one
        // form, and the closing strings are appended.
        result = NormalizeLineBreaks(result.znbokkvy());
        result.znbokkvv(wcymdtx.zgnkpfjh(42004));
        result.znbokkvw(wcymdtx.zgnkpfjh(42200));
        return result;
    }
}
