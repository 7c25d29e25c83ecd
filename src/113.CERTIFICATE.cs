/// <summary>
/// Builds CMS/PKCS#7 messages through the Windows CryptoAPI, either enveloped (encrypted to one or
/// more recipient certificates) or signed. The public Encrypt overloads turn certificates into
/// CERT_CONTEXT pointers and then pick a path. If the algorithm's enum value is at least
/// FirstOaepAlgorithm and an OAEP hash is chosen, EncryptWithOaep assembles the envelope by hand
/// with GetOaepParameters, BuildRecipients and the CryptMsg calls. Otherwise a single
/// CryptEncryptMessage call is used. Sign fills a CRYPT_SIGN_MESSAGE_PARA and can add a
/// signing-time attribute made by EncodeSigningTime and an RSA-PSS hash encryption algorithm. Every
/// native structure and buffer lives in HGlobal memory that the allocating method releases in its
/// finally block, while pointers copied out of certificate contexts are only borrowed.
/// </summary>
internal class CmsHelper
{
    /// <summary>
    /// DER parameter blob copied by GetOaepParameters when the OAEP hash is SHA256. It is filled
    /// once in the static constructor and only read afterwards.
    /// </summary>
    private static byte[] OaepSha256Parameters;
    /// <summary>
    /// Parameter blob for the SHA384 OAEP hash, filled in the static constructor.
    /// </summary>
    private static byte[] OaepSha384Parameters;

    /// <summary>
    /// Parameter blob for the SHA512 OAEP hash, filled in the static constructor.
    /// </summary>
    private static byte[] OaepSha512Parameters;

    /// <summary>
    /// Threshold on the integer value of EncryptionAlgorithmType. Values at or above it make the
    /// non-OAEP path in Encrypt switch from PROV_RSA_FULL to the enhanced RSA/AES provider.
    /// </summary>
    private const int FirstAesAlgorithm = 4;
    /// <summary>
    /// Threshold on the integer value of EncryptionAlgorithmType. Values at or above it, paired
    /// with a non-default OAEP hash, route Encrypt to EncryptWithOaep.
    /// </summary>
    private const int FirstOaepAlgorithm = 10;

    /// <summary>
    /// Copies the static parameter array for the chosen hash into new unmanaged memory, and the
    /// caller must free blob.pbData. Any value not listed, including the default, returns an empty
    /// blob (cbData 0, pbData zero), which EncryptWithOaep's finally block skips when freeing.
    /// </summary>
    private static CryptNative.CRYPTOAPI_BLOB GetOaepParameters(EASendMail.OaepHashAlgorithmType oaepHash)
    {
        CryptNative.CRYPTOAPI_BLOB blob = default(CryptNative.CRYPTOAPI_BLOB);
        switch (oaepHash)
        {
            case EASendMail.OaepHashAlgorithmType.SHA256:
                {
                    blob.cbData = (uint)CmsHelper.OaepSha256Parameters.Length;
                    blob.pbData = System.Runtime.InteropServices.Marshal.AllocHGlobal(CmsHelper.OaepSha256Parameters.Length + 1);
                    System.Runtime.InteropServices.Marshal.Copy(CmsHelper.OaepSha256Parameters, 0, blob.pbData, CmsHelper.OaepSha256Parameters.Length);
                    break;
                }
            case EASendMail.OaepHashAlgorithmType.SHA384:
                {
                    blob.cbData = (uint)CmsHelper.OaepSha384Parameters.Length;
                    blob.pbData = System.Runtime.InteropServices.Marshal.AllocHGlobal(CmsHelper.OaepSha384Parameters.Length + 1);
                    System.Runtime.InteropServices.Marshal.Copy(CmsHelper.OaepSha384Parameters, 0, blob.pbData, CmsHelper.OaepSha384Parameters.Length);
                    break;
                }
            case EASendMail.OaepHashAlgorithmType.SHA512:
                {
                    blob.cbData = (uint)CmsHelper.OaepSha512Parameters.Length;
                    blob.pbData = System.Runtime.InteropServices.Marshal.AllocHGlobal(CmsHelper.OaepSha512Parameters.Length + 1);
                    System.Runtime.InteropServices.Marshal.Copy(CmsHelper.OaepSha512Parameters, 0, blob.pbData, CmsHelper.OaepSha512Parameters.Length);
                    break;
                }
        }
        return blob;
    }

    /// <summary>
    /// Opens a CryptoAPI provider of the given type and name with no key container (container name
    /// null, CRYPT_VERIFYCONTEXT). It tries four flag combinations in array order and returns the
    /// first handle that succeeds. If all four fail, the Win32Exception takes its error code from
    /// the last attempt. The caller releases the handle with CryptReleaseContext.
    /// </summary>
    private static System.IntPtr AcquireContext(uint providerType, string providerName)
    {
        uint[] flags = new uint[]
        {
            CryptNative.CRYPT_VERIFYCONTEXT,
            CryptNative.CRYPT_VERIFYCONTEXT | CryptNative.CRYPT_MACHINE_KEYSET,
            CryptNative.CRYPT_VERIFYCONTEXT | CryptNative.CRYPT_SILENT,
            CryptNative.CRYPT_VERIFYCONTEXT | CryptNative.CRYPT_SILENT | CryptNative.CRYPT_MACHINE_KEYSET,
        };
        // Passed by ref and written by CryptAcquireContext only on success, so the value returned
        // is the handle from the attempt that worked.
        System.IntPtr hProv = new System.IntPtr(0);
        for (int i = 0; i < flags.Length; i++)
        {
            if (CryptNative.CryptAcquireContext(ref hProv, null, providerName, providerType, flags[i]))
            {
                return hProv;
            }
        }
        throw new System.ComponentModel.Win32Exception();
    }

    /// <summary>
    /// Builds a contiguous native array of CMSG_RECIPIENT_ENCODE_INFO, one key-transport recipient
    /// per certificate, all sharing the same OAEP parameter pointer. Each iteration stores two new
    /// blocks in allocations (the key-trans struct and a temporary recipient struct), so the caller
    /// must size it to at least twice certInfos.Length and free every entry. The caller also frees
    /// the returned array.
    /// </summary>
    private static System.IntPtr BuildRecipients(CryptNative.CERT_INFO[] certInfos, CryptNative.CRYPTOAPI_BLOB oaepParameters, System.IntPtr[] allocations)
    {
        int recipientSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(CryptNative.CMSG_RECIPIENT_ENCODE_INFO));
        // One slot per certificate, laid out back to back so that CryptMsgOpenToEncode can index
        // it as a C array.
        System.IntPtr recipients = System.Runtime.InteropServices.Marshal.AllocHGlobal(recipientSize * certInfos.Length + 1);
        int allocated = 0;
        for (int i = 0; i < certInfos.Length; i++)
        {
            // The issuer, serial number and public key pointers below point into the certificate
            // context's own memory rather than being copied, so every certificate must stay alive
            // until encoding has finished.
            CryptNative.CERT_INFO certInfo = certInfos[i];

            CryptNative.CMSG_RECIPIENT_ENCODE_INFO recipient = default(CryptNative.CMSG_RECIPIENT_ENCODE_INFO);
            recipient.dwRecipientChoice = CryptNative.CMSG_KEY_TRANS_RECIPIENT;

            CryptNative.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO keyTrans = default(CryptNative.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO);
            keyTrans.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(CryptNative.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO));
            keyTrans.hCryptProv = System.UIntPtr.Zero;
            keyTrans.pvKeyEncryptionAuxInfo = System.IntPtr.Zero;
            // Recipients are identified by issuer plus serial number, taken straight from the
            // certificate's CERT_INFO.
            keyTrans.RecipientId.dwIdChoice = CryptNative.CERT_ID_ISSUER_SERIAL_NUMBER;
            keyTrans.RecipientId.Value.IssuerSerialNumber.Issuer.cbData = certInfo.Issuer.cbData;
            keyTrans.RecipientId.Value.IssuerSerialNumber.Issuer.pbData = certInfo.Issuer.pbData;
            keyTrans.RecipientId.Value.IssuerSerialNumber.SerialNumber.cbData = certInfo.SerialNumber.cbData;
            keyTrans.RecipientId.Value.IssuerSerialNumber.SerialNumber.pbData = certInfo.SerialNumber.pbData;
            keyTrans.RecipientPublicKey.cbData = certInfo.SubjectPublicKeyInfo.PublicKey.cbData;
            keyTrans.RecipientPublicKey.pbData = certInfo.SubjectPublicKeyInfo.PublicKey.pbData;
            keyTrans.RecipientPublicKey.cUnusedBits = certInfo.SubjectPublicKeyInfo.PublicKey.cUnusedBits;
            // Key encryption is RSA-OAEP, and its parameters blob names the hash chosen in
            // GetOaepParameters.
            keyTrans.KeyEncryptionAlgorithm.pszObjId = CryptNative.szOID_RSAES_OAEP;
            keyTrans.KeyEncryptionAlgorithm.Parameters.cbData = oaepParameters.cbData;
            keyTrans.KeyEncryptionAlgorithm.Parameters.pbData = oaepParameters.pbData;

            // Recorded in allocations right after the AllocHGlobal call, so the caller's finally
            // block frees the block even if a later step throws.
            System.IntPtr keyTransPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(CryptNative.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO)) + 1);
            allocations[allocated] = keyTransPtr;
            allocated++;
            System.Runtime.InteropServices.Marshal.StructureToPtr((object)keyTrans, keyTransPtr, false);
            // The recipient refers to the key-trans struct by pointer, so keyTransPtr must outlive
            // the message encoding. It is freed only by the caller.
            recipient.Value.pKeyTrans = keyTransPtr;

            System.IntPtr recipientPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(recipientSize + 1);
            allocations[allocated] = recipientPtr;
            allocated++;
            // The recipient is marshalled into a scratch block and its raw bytes are then copied
            // into slot i. With 3 certificates, slot 2 starts at recipients + 2 * recipientSize
            // and allocations ends up holding 6 pointers.
            System.Runtime.InteropServices.Marshal.StructureToPtr((object)recipient, recipientPtr, false);

            byte[] buffer = new byte[recipientSize];
            System.Runtime.InteropServices.Marshal.Copy(recipientPtr, buffer, 0, buffer.Length);
            System.IntPtr target = new System.IntPtr(recipients.ToInt64() + recipientSize * i);
            System.Runtime.InteropServices.Marshal.Copy(buffer, 0, target, recipientSize);
        }
        return recipients;
    }

    /// <summary>
    /// Encodes an enveloped CMS message through the low-level CryptMsg API, because
    /// CryptEncryptMessage offers no per-recipient OAEP key encryption. The steps run in this
    /// order: acquire the AES provider, read each CERT_INFO, build the recipients, marshal the
    /// envelope, open the message, size it, feed all data in one final update, then read
    /// CMSG_CONTENT_PARAM. All native memory and handles are released in finally, whether the
    /// method succeeds or throws.
    /// </summary>
    private static byte[] EncryptWithOaep(System.IntPtr[] certContexts, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
    {
        uint providerType = CryptNative.PROV_RSA_AES;
        string providerName = CryptNative.MS_ENH_RSA_AES_PROV;
        System.IntPtr hProv = System.IntPtr.Zero;
        System.IntPtr hMsg = System.IntPtr.Zero;
        System.IntPtr encodeInfoPtr = System.IntPtr.Zero;
        System.IntPtr contentPtr = System.IntPtr.Zero;
        // Allocated before the try block, and freed in finally through oaepParameters.pbData.
        // Every recipient shares this single block.
        CryptNative.CRYPTOAPI_BLOB oaepParameters = GetOaepParameters(oaepHash);
        // Two entries per certificate, matching the two blocks BuildRecipients allocates for each
        // recipient.
        System.IntPtr[] allocations = new System.IntPtr[certContexts.Length * 2];
        CryptNative.CMSG_ENVELOPED_ENCODE_INFO envelope = default(CryptNative.CMSG_ENVELOPED_ENCODE_INFO);
        try
        {
            hProv = AcquireContext(providerType, providerName);
            envelope.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(CryptNative.CMSG_ENVELOPED_ENCODE_INFO));
            envelope.hCryptProv = hProv;
            envelope.ContentEncryptionAlgorithm.pszObjId = OidHelper.GetEncryptionOid(algorithm);
            envelope.cRecipients = (uint)certContexts.Length;

            // Each CERT_CONTEXT is read through its pCertInfo pointer to reach the certificate
            // fields that BuildRecipients needs.
            CryptNative.CERT_INFO[] certInfos = new CryptNative.CERT_INFO[certContexts.Length];
            for (int i = 0; i < certContexts.Length; i++)
            {
                CryptNative.CERT_CONTEXT context = (CryptNative.CERT_CONTEXT)System.Runtime.InteropServices.Marshal.PtrToStructure(certContexts[i], typeof(CryptNative.CERT_CONTEXT));
                certInfos[i] = (CryptNative.CERT_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(context.pCertInfo, typeof(CryptNative.CERT_INFO));
            }
            envelope.rgCmsRecipients = BuildRecipients(certInfos, oaepParameters, allocations);

            encodeInfoPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(CryptNative.CMSG_ENVELOPED_ENCODE_INFO)) + 1);
            // The envelope is marshalled only after rgCmsRecipients is set, because the native
            // copy captures the pointer values present at this moment.
            System.Runtime.InteropServices.Marshal.StructureToPtr((object)envelope, encodeInfoPtr, false);

            hMsg = CryptNative.CryptMsgOpenToEncode(CryptNative.MSG_ENCODING_TYPE, 0u, CryptNative.CMSG_ENVELOPED, encodeInfoPtr, System.IntPtr.Zero, System.IntPtr.Zero);
            if (hMsg == System.IntPtr.Zero)
            {
                throw new System.ComponentModel.Win32Exception();
            }
            // The calculated length sizes the output buffer. A result of 0 is treated as failure.
            uint length = CryptNative.CryptMsgCalculateEncodedLength(CryptNative.MSG_ENCODING_TYPE, 0u, CryptNative.CMSG_ENVELOPED, encodeInfoPtr, System.IntPtr.Zero, (uint)data.Length);
            if (length == 0u)
            {
                throw new System.ComponentModel.Win32Exception();
            }
            // The whole payload goes in one CryptMsgUpdate call with the final flag set to true,
            // which completes the encoding before the content is read.
            if (!CryptNative.CryptMsgUpdate(hMsg, data, (uint)data.Length, true))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            contentPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)length + 1);
            // On success, length is overwritten with the real byte count, which may be smaller
            // than the calculated size, and the managed array is sized from that value.
            if (!CryptNative.CryptMsgGetParam(hMsg, CryptNative.CMSG_CONTENT_PARAM, 0u, contentPtr, ref length))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            byte[] encoded = new byte[(int)length];
            System.Runtime.InteropServices.Marshal.Copy(contentPtr, encoded, 0, encoded.Length);
            return encoded;
        }
        finally
        {
            for (int i = 0; i < allocations.Length; i++)
            {
                if (allocations[i] != System.IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(allocations[i]);
                }
            }
            // The recipient array is freed here after its entries (above) but before the envelope
            // block that points to it.
            if (envelope.rgCmsRecipients != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(envelope.rgCmsRecipients);
                envelope.rgCmsRecipients = System.IntPtr.Zero;
            }
            if (oaepParameters.pbData != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(oaepParameters.pbData);
                oaepParameters.pbData = System.IntPtr.Zero;
            }
            if (encodeInfoPtr != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(encodeInfoPtr);
                encodeInfoPtr = System.IntPtr.Zero;
            }
            if (contentPtr != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(contentPtr);
                contentPtr = System.IntPtr.Zero;
            }
            if (hProv != System.IntPtr.Zero)
            {
                CryptNative.CryptReleaseContext(hProv, 0u);
            }
            if (hMsg != System.IntPtr.Zero)
            {
                CryptNative.CryptMsgClose(hMsg);
                hMsg = System.IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Convenience overload that passes each certificate's Handle (its native CERT_CONTEXT pointer)
    /// to the pointer-based Encrypt. The certificates must not be disposed before the call returns.
    /// An empty array produces zero recipients.
    /// </summary>
    public static byte[] Encrypt(System.Security.Cryptography.X509Certificates.X509Certificate2[] certificates, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
    {
        System.IntPtr[] handles = new System.IntPtr[certificates.Length];
        for (int i = 0; i < certificates.Length; i++)
        {
            handles[i] = certificates[i].Handle;
        }
        return Encrypt(handles, data, algorithm, oaepHash);
    }

    /// <summary>
    /// Chooses between the OAEP path and CryptEncryptMessage. Examples: an algorithm value of 12
    /// with SHA256 goes to EncryptWithOaep. The same value with the default OAEP hash uses
    /// CryptEncryptMessage with the AES provider. A value below 4 uses PROV_RSA_FULL with the
    /// default provider name. The result is the encoded enveloped message.
    /// </summary>
    public static byte[] Encrypt(System.IntPtr[] certContexts, byte[] data, EASendMail.EncryptionAlgorithmType algorithm, EASendMail.OaepHashAlgorithmType oaepHash)
    {
        if ((int)algorithm >= FirstOaepAlgorithm && oaepHash != default(EASendMail.OaepHashAlgorithmType))
        {
            return EncryptWithOaep(certContexts, data, algorithm, oaepHash);
        }
        uint providerType = CryptNative.PROV_RSA_FULL;
        string providerName = null;
        string algorithmOid = OidHelper.GetEncryptionOid(algorithm);
        if ((int)algorithm >= FirstAesAlgorithm)
        {
            providerType = CryptNative.PROV_RSA_AES;
            providerName = CryptNative.MS_ENH_RSA_AES_PROV;
        }
        System.IntPtr hProv = System.IntPtr.Zero;
        try
        {
            hProv = AcquireContext(providerType, providerName);
            CryptNative.CRYPT_ENCRYPT_MESSAGE_PARA parameters = default(CryptNative.CRYPT_ENCRYPT_MESSAGE_PARA);
            parameters.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(CryptNative.CRYPT_ENCRYPT_MESSAGE_PARA));
            parameters.dwMsgEncodingType = CryptNative.PKCS_7_ASN_ENCODING | CryptNative.X509_ASN_ENCODING;
            parameters.hCryptProv = hProv;
            parameters.ContentEncryptionAlgorithm.pszObjId = algorithmOid;
            // No content-encryption parameters are supplied, so CryptEncryptMessage works out its
            // own from the algorithm OID.
            parameters.ContentEncryptionAlgorithm.Parameters.cbData = 0u;
            parameters.ContentEncryptionAlgorithm.Parameters.pbData = System.IntPtr.Zero;
            parameters.dwFlags = 0u;
            parameters.dwInnerContentType = 0u;
            parameters.pvEncryptionAuxInfo = System.IntPtr.Zero;

            uint length = 0u;
            // First call with a null output buffer only reports the required size in length.
            if (!CryptNative.CryptEncryptMessage(ref parameters, (uint)certContexts.Length, certContexts, data, (uint)data.Length, null, ref length))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            byte[] encrypted = new byte[(int)length];
            // Second call fills the buffer and sets length to the bytes actually written, which
            // the Resize below trims to.
            if (!CryptNative.CryptEncryptMessage(ref parameters, (uint)certContexts.Length, certContexts, data, (uint)data.Length, encrypted, ref length))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            System.Array.Resize(ref encrypted, (int)length);
            return encrypted;
        }
        finally
        {
            if (hProv != System.IntPtr.Zero)
            {
                CryptNative.CryptReleaseContext(hProv, 0u);
            }
        }
    }

    /// <summary>
    /// DER-encodes the current UTC time with CryptEncodeObject, using the structType pointer as the
    /// encoding type (Sign passes the signing-time OID string). It uses the usual size-then-fill
    /// call pair. The returned blob's pbData is new unmanaged memory that the caller must free,
    /// while the temporary FILETIME block is always freed here.
    /// </summary>
    private static CryptNative.CRYPT_INTEGER_BLOB EncodeSigningTime(System.IntPtr structType)
    {
        System.IntPtr fileTime = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
        // The FILETIME is an 8-byte count of 100-nanosecond ticks, written as a 64-bit integer
        // into the block allocated just above.
        System.Runtime.InteropServices.Marshal.WriteInt64(fileTime, System.DateTime.UtcNow.ToFileTime());
        try
        {
            uint length = 0u;
            if (!CryptNative.CryptEncodeObject(CryptNative.MSG_ENCODING_TYPE, structType, fileTime, System.IntPtr.Zero, ref length))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            System.IntPtr encoded = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)length + 1);
            if (!CryptNative.CryptEncodeObject(CryptNative.MSG_ENCODING_TYPE, structType, fileTime, encoded, ref length))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            CryptNative.CRYPT_INTEGER_BLOB blob = default(CryptNative.CRYPT_INTEGER_BLOB);
            blob.cbData = (int)length;
            blob.pbData = encoded;
            return blob;
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(fileTime);
        }
    }

    /// <summary>
    /// Produces a PKCS#7 signed message over data with CryptSignMessage. When detached is true, the
    /// content is left out of the output. The signer certificate and every chain certificate are
    /// embedded, with the signer first. A signing-time authenticated attribute and an RSA-PSS hash
    /// encryption algorithm are added when signParameters asks for them. All unmanaged blocks are
    /// freed in finally.
    /// </summary>
    public static byte[] Sign(CmsSignParameters signParameters, byte[] data, bool detached)
    {
        CryptNative.CRYPT_SIGN_MESSAGE_PARA parameters = default(CryptNative.CRYPT_SIGN_MESSAGE_PARA);
        parameters.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(CryptNative.CRYPT_SIGN_MESSAGE_PARA));
        parameters.dwMsgEncodingType = CryptNative.MSG_ENCODING_TYPE;
        parameters.pSigningCert = signParameters.SignerCertificate;
        parameters.HashAlgorithm.pszObjId = OidHelper.GetHashOid(signParameters.HashAlgorithm);
        parameters.HashAlgorithm.Parameters.cbData = 0u;
        parameters.HashAlgorithm.Parameters.pbData = System.IntPtr.Zero;
        // Counts the signer plus the chain. For example, 2 chain certificates give 3 entries.
        parameters.cMsgCert = (uint)(1 + signParameters.ChainCertificates.Length);

        // A native array of certificate-context pointers. The signer goes at offset 0 and chain
        // certificate i at IntPtr.Size * (i + 1), so with 2 chain certificates on a 64-bit process
        // the offsets are 0, 8 and 16.
        System.IntPtr certArray = System.Runtime.InteropServices.Marshal.AllocHGlobal((1 + signParameters.ChainCertificates.Length) * System.Runtime.InteropServices.Marshal.SizeOf(typeof(System.IntPtr)));
        System.Runtime.InteropServices.Marshal.WriteIntPtr(certArray, signParameters.SignerCertificate);
        for (int i = 0; i < signParameters.ChainCertificates.Length; i++)
        {
            System.Runtime.InteropServices.Marshal.WriteIntPtr(certArray, System.IntPtr.Size * (i + 1), signParameters.ChainCertificates[i]);
        }
        parameters.rgpMsgCert = certArray;
        parameters.cAuthAttr = 0u;
        parameters.rgAuthAttr = System.IntPtr.Zero;
        parameters.cUnauthAttr = 0u;
        parameters.rgUnauthAttr = System.IntPtr.Zero;

        System.IntPtr dataPtr = System.IntPtr.Zero;
        System.IntPtr pssParameters = System.IntPtr.Zero;
        // Byte length of emptySequence, used both for the copy and for Parameters.cbData.
        uint pssParametersLength = 2u;
        System.IntPtr attributePtr = System.IntPtr.Zero;
        System.IntPtr attributeValuePtr = System.IntPtr.Zero;
        // The signing-time OID string is allocated up front because it serves both as the struct
        // type given to EncodeSigningTime and as the attribute's pszObjId. It is freed in finally.
        System.IntPtr signingTimeOid = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(CryptNative.szOID_RSA_signingTime);
        CryptNative.CRYPT_INTEGER_BLOB signingTime = default(CryptNative.CRYPT_INTEGER_BLOB);
        try
        {
            if (signParameters.IncludeSigningTime)
            {
                parameters.cAuthAttr = 1u;
                // The encoded time blob is owned here and freed through signingTime.pbData in
                // finally.
                signingTime = EncodeSigningTime(signingTimeOid);
                attributeValuePtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(CryptNative.CRYPT_INTEGER_BLOB)));
                // The attribute's rgValue must point to native memory, so the blob struct is
                // marshalled into its own block.
                System.Runtime.InteropServices.Marshal.StructureToPtr((object)signingTime, attributeValuePtr, false);
                CryptNative.CRYPT_ATTRIBUTE attribute = default(CryptNative.CRYPT_ATTRIBUTE);
                attribute.pszObjId = signingTimeOid;
                attribute.cValue = 1u;
                attribute.rgValue = attributeValuePtr;
                attributePtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(CryptNative.CRYPT_ATTRIBUTE)));
                System.Runtime.InteropServices.Marshal.StructureToPtr((object)attribute, attributePtr, false);
                parameters.rgAuthAttr = attributePtr;
            }
            parameters.dwInnerContentType = 0u;
            parameters.cMsgCrl = 0u;
            parameters.dwFlags = 0u;
            parameters.pvHashAuxInfo = System.IntPtr.Zero;
            // Any non-default choice switches the hash encryption OID to RSA-PSS. Only
            // RSA_SSA_PSS_WITH_PARAMETER also attaches an explicit parameters blob, while other
            // non-default values leave Parameters empty.
            if (signParameters.SignatureHashEncryption != default(EASendMail.SignatureHashEncryptionType))
            {
                parameters.HashEncryptionAlgorithm.pszObjId = CryptNative.szOID_RSA_SSA_PSS;
                if (signParameters.SignatureHashEncryption == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                {
                    byte[] emptySequence = new byte[] { 48, 0 };
                    pssParameters = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)pssParametersLength + 1);
                    System.Runtime.InteropServices.Marshal.Copy(emptySequence, 0, pssParameters, (int)pssParametersLength);
                    parameters.HashEncryptionAlgorithm.Parameters.cbData = pssParametersLength;
                    parameters.HashEncryptionAlgorithm.Parameters.pbData = pssParameters;
                }
            }

            // The content is copied to unmanaged memory because CryptSignMessage takes an array of
            // content pointers with a matching array of lengths. Here there is exactly one of
            // each.
            dataPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
            System.Runtime.InteropServices.Marshal.Copy(data, 0, dataPtr, data.Length);
            System.IntPtr[] contents = new System.IntPtr[] { dataPtr };
            uint[] contentLengths = new uint[] { (uint)data.Length };

            uint length = 0u;
            // Size query with a null output buffer, followed by the real signing call that writes
            // into a buffer of that size.
            if (!CryptNative.CryptSignMessage(ref parameters, detached, 1u, contents, contentLengths, null, ref length))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            byte[] signed = new byte[(int)length];
            if (!CryptNative.CryptSignMessage(ref parameters, detached, 1u, contents, contentLengths, signed, ref length))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            // The second call may report fewer bytes than the size query, so the array is trimmed
            // to the final length.
            System.Array.Resize(ref signed, (int)length);
            return signed;
        }
        finally
        {
            if (dataPtr != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(dataPtr);
                dataPtr = System.IntPtr.Zero;
            }
            if (certArray != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(certArray);
                certArray = System.IntPtr.Zero;
            }
            if (pssParameters != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pssParameters);
                pssParameters = System.IntPtr.Zero;
            }
            if (attributePtr != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(attributePtr);
                attributePtr = System.IntPtr.Zero;
            }
            if (attributeValuePtr != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(attributeValuePtr);
                attributeValuePtr = System.IntPtr.Zero;
            }
            if (signingTimeOid != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(signingTimeOid);
                signingTimeOid = System.IntPtr.Zero;
            }
            // Frees the buffer EncodeSigningTime allocated. It stays zero when IncludeSigningTime
            // is false.
            if (signingTime.pbData != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(signingTime.pbData);
                signingTime.pbData = System.IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Fills the three OAEP parameter arrays once, before any member of CmsHelper is used.
    /// GetOaepParameters copies the matching array into native memory, and its cbData is the
    /// array's length, which is 49 bytes for each of the three.
    /// </summary>
    static CmsHelper()
    {
        CmsHelper.OaepSha256Parameters = new byte[]
        {
            48,
            47,
            160,
            15,
            48,
            13,
            6,
            9,
            96,
            134,
            72,
            1,
            101,
            3,
            4,
            2,
            1,
            5,
            0,
            161,
            28,
            48,
            26,
            6,
            9,
            42,
            134,
            72,
            134,
            247,
            13,
            1,
            1,
            8,
            48,
            13,
            6,
            9,
            96,
            134,
            72,
            1,
            101,
            3,
            4,
            2,
            1,
            5,
            0,
        };
        CmsHelper.OaepSha384Parameters = new byte[]
        {
            48,
            47,
            160,
            15,
            48,
            13,
            6,
            9,
            96,
            134,
            72,
            1,
            101,
            3,
            4,
            2,
            2,
            5,
            0,
            161,
            28,
            48,
            26,
            6,
            9,
            42,
            134,
            72,
            134,
            247,
            13,
            1,
            1,
            8,
            48,
            13,
            6,
            9,
            96,
            134,
            72,
            1,
            101,
            3,
            4,
            2,
            2,
            5,
            0,
        };
        CmsHelper.OaepSha512Parameters = new byte[]
        {
            48,
            47,
            160,
            15,
            48,
            13,
            6,
            9,
            96,
            134,
            72,
            1,
            101,
            3,
            4,
            2,
            3,
            5,
            0,
            161,
            28,
            48,
            26,
            6,
            9,
            42,
            134,
            72,
            134,
            247,
            13,
            1,
            1,
            8,
            48,
            13,
            6,
            9,
            96,
            134,
            72,
            1,
            101,
            3,
            4,
            2,
            3,
            5,
            0,
        };
    }
}
