/*
 * Builds encrypted (CMS enveloped) and signed messages by calling native CryptoAPI functions
 * through NativeCrypt, marshalling managed data into unmanaged structures by hand. Encryption
 * enters through either EncryptOaepSmimeKeyAgreeMsg overload. The X509Certificate2 form reduces
 * certificates to native context handles and passes them to the handle form. The handle form
 * either calls CryptEncryptMessage directly or hands off to a low-level CryptMsg path, which
 * builds per-recipient OAEP key-transport entries from GetAlgorithmIdentifier and
 * GetRecipientEncryptedKey. SignatureRsaesPss fills signing parameters, optionally adds a
 * signing-time attribute from GetSigningTime, and chooses a PKCS#1 or PSS signature algorithm.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

internal class SmimeCrypt
{
    /// <summary>
    /// Fixed parameter blobs for the OAEP key-encryption algorithm identifier, one per hash choice,
    /// built once in the static constructor and copied into unmanaged memory on each use.
    /// </summary>
    private static byte[] OAEP_PARAMS_SHA256;
    private static byte[] OAEP_PARAMS_SHA384;
    private static byte[] OAEP_PARAMS_SHA512;

    static SmimeCrypt()
    {
        OAEP_PARAMS_SHA256 = new byte[] {
            0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02,
            0x01, 0x05, 0x00, 0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01,
            0x01, 0x08, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05,
            0x00 };
        OAEP_PARAMS_SHA384 = new byte[] {
            0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02,
            0x02, 0x05, 0x00, 0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01,
            0x01, 0x08, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05,
            0x00 };
        OAEP_PARAMS_SHA512 = new byte[] {
            0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02,
            0x03, 0x05, 0x00, 0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01,
            0x01, 0x08, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05,
            0x00 };
    }

    /// <summary>
    /// Copies the parameter blob matching en_hash into fresh unmanaged memory and returns it as a
    /// CRYPTOAPI_BLOB. The caller owns pbData and must free it. For any value other than the three
    /// listed, such as Default, the blob stays zeroed, with cbData 0 and pbData IntPtr.Zero, and
    /// nothing is allocated.
    /// </summary>
    static private NativeCrypt.CRYPTOAPI_BLOB GetAlgorithmIdentifier(EASendMail.OaepHashAlgorithmType en_hash)
    {
        NativeCrypt.CRYPTOAPI_BLOB hashalg = new NativeCrypt.CRYPTOAPI_BLOB();
        switch (en_hash)
        {
            case EASendMail.OaepHashAlgorithmType.SHA256:
                hashalg.cbData = (uint) OAEP_PARAMS_SHA256.Length;
                hashalg.pbData = Marshal.AllocHGlobal(OAEP_PARAMS_SHA256.Length + 1);
                Marshal.Copy(OAEP_PARAMS_SHA256, 0, hashalg.pbData, OAEP_PARAMS_SHA256.Length);
                break;
            case EASendMail.OaepHashAlgorithmType.SHA384:
                hashalg.cbData = (uint) OAEP_PARAMS_SHA384.Length;
                hashalg.pbData = Marshal.AllocHGlobal(OAEP_PARAMS_SHA384.Length + 1);
                Marshal.Copy(OAEP_PARAMS_SHA384, 0, hashalg.pbData, OAEP_PARAMS_SHA384.Length);
                break;
            case EASendMail.OaepHashAlgorithmType.SHA512:
                hashalg.cbData = (uint) OAEP_PARAMS_SHA512.Length;
                hashalg.pbData = Marshal.AllocHGlobal(OAEP_PARAMS_SHA512.Length + 1);
                Marshal.Copy(OAEP_PARAMS_SHA512, 0, hashalg.pbData, OAEP_PARAMS_SHA512.Length);
                break;
        }
        return hashalg;
    }

    /// <summary>
    /// Acquires a key-less (verify-context) provider handle of the given type and name, and returns
    /// the first handle that succeeds. The caller must release it with CryptReleaseContext.
    /// </summary>
    static private IntPtr GetCipherAlgorithm(uint dwProvType, string pszProvider)
    {
        // Flag sets tried in this order: plain, then machine keyset, then silent, then silent with
        // machine keyset.
        uint[] algCiphers = {NativeCrypt.CRYPT_VERIFYCONTEXT, 
        NativeCrypt.CRYPT_VERIFYCONTEXT | NativeCrypt.CRYPT_MACHINE_KEYSET, 
        NativeCrypt.CRYPT_VERIFYCONTEXT | NativeCrypt.CRYPT_SILENT, 
        NativeCrypt.CRYPT_VERIFYCONTEXT | NativeCrypt.CRYPT_SILENT | NativeCrypt.CRYPT_MACHINE_KEYSET};

        IntPtr hProv = new System.IntPtr(0);

        for (int i = 0; i < algCiphers.Length; i++)
        {
            if (NativeCrypt.CryptAcquireContext(ref hProv, null, pszProvider, dwProvType, algCiphers[i]))
            {
                return hProv;
            }
        }

        // Reached only when all four attempts fail. The exception carries the last Win32 error,
        // which comes from the final attempt.
        throw new Win32Exception();
    }

    /// <summary>
    /// Builds a contiguous unmanaged array of CMSG_RECIPIENT_ENCODE_INFO, one entry per
    /// certificate, each describing OAEP key transport to that recipient. Every entry also
    /// allocates two blocks, which are recorded in ptr so the caller can free them. ptr must
    /// therefore hold at least 2 * certInfos.Length slots.
    /// </summary>
    static private IntPtr GetRecipientEncryptedKey(NativeCrypt.CERT_INFO[] certInfos, NativeCrypt.CRYPTOAPI_BLOB hashalg, IntPtr[] ptr)
    {
        int nSize = Marshal.SizeOf(typeof(NativeCrypt.CMSG_RECIPIENT_ENCODE_INFO));
        // The returned array holds nSize bytes per recipient. With three recipients, entries start
        // at offsets 0, nSize and 2*nSize.
        IntPtr ptrEncKeys = Marshal.AllocHGlobal(nSize * certInfos.Length + 1);
        int k = 0;
        for (int i = 0; i < certInfos.Length; i++)
        {
            NativeCrypt.CERT_INFO certInfo = certInfos[i];

            NativeCrypt.CMSG_RECIPIENT_ENCODE_INFO recipient = new NativeCrypt.CMSG_RECIPIENT_ENCODE_INFO();
            recipient.dwRecipientChoice = NativeCrypt.CMSG_KEY_TRANS_RECIPIENT;

            NativeCrypt.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO keyTrans = new NativeCrypt.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO();
            keyTrans.cbSize = (uint)Marshal.SizeOf(typeof(NativeCrypt.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO));
            keyTrans.hCryptProv = UIntPtr.Zero;
            keyTrans.pvKeyEncryptionAuxInfo = IntPtr.Zero;
            keyTrans.RecipientId.dwIdChoice = NativeCrypt.CERT_ID_ISSUER_SERIAL_NUMBER;
            // The issuer, serial number and public key pointers are borrowed from the CERT_INFO,
            // which points into the certificate context's memory. Those certificates must stay
            // alive until the message has been encoded.
            keyTrans.RecipientId.u.IssuerSerialNumber.Issuer.cbData = certInfo.Issuer.cbData;
            keyTrans.RecipientId.u.IssuerSerialNumber.Issuer.pbData = certInfo.Issuer.pbData;
            keyTrans.RecipientId.u.IssuerSerialNumber.SerialNumber.cbData = certInfo.SerialNumber.cbData;
            keyTrans.RecipientId.u.IssuerSerialNumber.SerialNumber.pbData = certInfo.SerialNumber.pbData;
            keyTrans.RecipientPublicKey.cbData = certInfo.SubjectPublicKeyInfo.PublicKey.cbData;
            keyTrans.RecipientPublicKey.pbData = certInfo.SubjectPublicKeyInfo.PublicKey.pbData;
            keyTrans.RecipientPublicKey.cUnusedBits = certInfo.SubjectPublicKeyInfo.PublicKey.cUnusedBits;
            // Every recipient shares the same hashalg.pbData buffer, so the caller frees it once,
            // and only after encoding is complete.
            keyTrans.KeyEncryptionAlgorithm.pszObjId = NativeCrypt.OID_RSAES_OAEP;
            keyTrans.KeyEncryptionAlgorithm.Parameters.cbData = hashalg.cbData;
            keyTrans.KeyEncryptionAlgorithm.Parameters.pbData = hashalg.pbData;

            // The key-transport struct must live in unmanaged memory because the recipient union
            // refers to it by pointer. Its slot in ptr is 2*i.
            IntPtr ptrKeyTrans = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeCrypt.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO)) + 1);
            ptr[k] = ptrKeyTrans;
            k++;
            Marshal.StructureToPtr(keyTrans, ptrKeyTrans, false);
            recipient.u.pKeyTrans = ptrKeyTrans;

            // This staging copy of the recipient struct goes in slot 2*i+1 of ptr. It is used only
            // as a source for the byte copy below.
            IntPtr ptrRecipient = Marshal.AllocHGlobal(nSize + 1);
            ptr[k] = ptrRecipient;
            k++;
            Marshal.StructureToPtr(recipient, ptrRecipient, false);

            // StructureToPtr cannot target an element inside an array, so the marshalled bytes are
            // staged through a managed buffer. They are then written into slot i of the contiguous
            // array.
            byte[] buffer = new byte[nSize];
            Marshal.Copy(ptrRecipient, buffer, 0, buffer.Length);
            IntPtr ptrEncKey = new IntPtr(ptrEncKeys.ToInt64() + nSize * i);
            Marshal.Copy(buffer, 0, ptrEncKey, nSize);
        }
        return ptrEncKeys;
    }

    /// <summary>
    /// Low-level enveloping path. It builds CMSG_ENVELOPED_ENCODE_INFO with explicit OAEP
    /// recipients, encodes szMsg in a single final update, and returns the encoded message bytes.
    /// </summary>
    static private byte[] EncryptOaepSmimeKeyAgreeMsgInner(IntPtr[] certs, byte[] szMsg, EASendMail.EncryptionAlgorithmType en_euckey_alg, EASendMail.OaepHashAlgorithmType en_hash)
    {
        // Always uses the AES-capable provider, because this path only runs for content algorithms
        // at or past AES128_GCM in enum order.
        uint dwProvType = NativeCrypt.PROV_RSA_AES;
        string pszProvider = NativeCrypt.MS_ENH_RSA_AES_PROV;

        IntPtr hProv = IntPtr.Zero;
        IntPtr hMsg = IntPtr.Zero;
        IntPtr ptrEnvelopedInfo = IntPtr.Zero;
        IntPtr pbContent = IntPtr.Zero;
        IntPtr ptrEncKeys = IntPtr.Zero;

        // Allocated before the try block. The finally block frees it even if provider acquisition
        // fails.
        NativeCrypt.CRYPTOAPI_BLOB hashalg = GetAlgorithmIdentifier(en_hash);

        // Two entries per certificate, matching the two allocations GetRecipientEncryptedKey
        // records for each recipient.
        IntPtr[] ptrs = new IntPtr[certs.Length * 2];
        try
        {
            hProv = GetCipherAlgorithm(dwProvType, pszProvider);

            NativeCrypt.CMSG_ENVELOPED_ENCODE_INFO envelopedInfo = new NativeCrypt.CMSG_ENVELOPED_ENCODE_INFO();
            envelopedInfo.cbSize = (uint)Marshal.SizeOf(typeof(NativeCrypt.CMSG_ENVELOPED_ENCODE_INFO));
            envelopedInfo.hCryptProv = hProv;
            envelopedInfo.ContentEncryptionAlgorithm.pszObjId = OidHelper.GetEncryptionAlgorithmOid(en_euckey_alg);
            envelopedInfo.cRecipients = (uint)certs.Length;

            NativeCrypt.CERT_INFO[] certInfos = new NativeCrypt.CERT_INFO[certs.Length];
            // Each handle is read as a CERT_CONTEXT, then its pCertInfo is dereferenced to reach
            // the issuer, serial number and public key.
            for (int i = 0; i < certs.Length; i++)
            {
                NativeCrypt.CERT_CONTEXT certContext = (NativeCrypt.CERT_CONTEXT)Marshal.PtrToStructure(certs[i], typeof(NativeCrypt.CERT_CONTEXT));
                certInfos[i] = (NativeCrypt.CERT_INFO)Marshal.PtrToStructure(certContext.pCertInfo, typeof(NativeCrypt.CERT_INFO));
            }

            ptrEncKeys = GetRecipientEncryptedKey(certInfos, hashalg, ptrs);
            envelopedInfo.rgCmsRecipients = ptrEncKeys;

            ptrEnvelopedInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeCrypt.CMSG_ENVELOPED_ENCODE_INFO)) + 1);
            Marshal.StructureToPtr(envelopedInfo, ptrEnvelopedInfo, false);

            // Opening the message reads the recipient and algorithm data through ptrEnvelopedInfo.
            // All buffers it points to must remain allocated until hMsg is closed.
            hMsg = NativeCrypt.CryptMsgOpenToEncode(NativeCrypt.ENCODING_TYPE, 0, NativeCrypt.CMSG_ENVELOPED,
                ptrEnvelopedInfo, IntPtr.Zero, IntPtr.Zero);
            if (hMsg == IntPtr.Zero)
            {
                throw new Win32Exception();
            }

            // Gives a size large enough for the output. CryptMsgGetParam later lowers cbContent to
            // the actual length.
            uint cbContent = NativeCrypt.CryptMsgCalculateEncodedLength(NativeCrypt.ENCODING_TYPE, 0, NativeCrypt.CMSG_ENVELOPED,
                ptrEnvelopedInfo, IntPtr.Zero, (uint)szMsg.Length);
            if (cbContent == 0)
            {
                throw new Win32Exception();
            }

            // The whole message is passed in one call with the final flag set, so the encoded
            // content is complete afterwards.
            if (!NativeCrypt.CryptMsgUpdate(hMsg, szMsg, (uint)szMsg.Length, true))
            {
                throw new Win32Exception();
            }

            pbContent = Marshal.AllocHGlobal((int)cbContent + 1);
            if (!NativeCrypt.CryptMsgGetParam(hMsg, NativeCrypt.CMSG_CONTENT_PARAM, 0, pbContent, ref cbContent))
            {
                throw new Win32Exception();
            }

            // Sized by the updated cbContent, so any slack from the length estimate is dropped.
            byte[] bOutData = new byte[(int)cbContent];
            Marshal.Copy(pbContent, bOutData, 0, bOutData.Length);
            return bOutData;
        }
        finally
        {
            // Slots never filled, for example after an early exception, are still IntPtr.Zero and
            // are skipped.
            for (int i = 0; i < ptrs.Length; i++)
            {
                if (ptrs[i] != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrs[i]);
                }
            }

            if (hashalg.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(hashalg.pbData);
                hashalg.pbData = IntPtr.Zero;
            }

            if (ptrEnvelopedInfo != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrEnvelopedInfo);
                ptrEnvelopedInfo = IntPtr.Zero;
            }

            if (ptrEncKeys != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrEncKeys);
                ptrEncKeys = IntPtr.Zero;
            }

            if (pbContent != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pbContent);
                pbContent = IntPtr.Zero;
            }

            // The provider handle is released whenever it was acquired, whether encoding succeeded
            // or failed.
            if (hProv != IntPtr.Zero)
            {
                NativeCrypt.CryptReleaseContext(hProv, 0);
            }

            if (hMsg != IntPtr.Zero)
            {
                NativeCrypt.CryptMsgClose(hMsg);
                hMsg = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Each X509Certificate2.Handle is the native certificate context pointer that both encryption
    /// paths read. The certificate objects must not be disposed before this call returns.
    /// </summary>
    public static byte[] EncryptOaepSmimeKeyAgreeMsg(X509Certificate2[] certs, byte[] szMsg, EASendMail.EncryptionAlgorithmType en_euckey_alg, EASendMail.OaepHashAlgorithmType en_hash)
    {
        IntPtr[] certsPtr = new IntPtr[certs.Length];
        for(int i=0; i<certs.Length; i++)
        {            
            certsPtr[i] = certs[i].Handle;
        }

        return EncryptOaepSmimeKeyAgreeMsg(certsPtr, szMsg, en_euckey_alg, en_hash);
    }

    /// <summary>
    /// Chooses the encryption route and returns the encoded enveloped message.
    /// </summary>
    public static byte[] EncryptOaepSmimeKeyAgreeMsg(IntPtr[] certs, byte[] szMsg, EASendMail.EncryptionAlgorithmType en_euckey_alg, EASendMail.OaepHashAlgorithmType en_hash)
    {
        // Example: AES128_GCM with SHA256 takes the OAEP path. AES128_GCM with Default, or any
        // algorithm before AES128_GCM, falls through to CryptEncryptMessage.
        if(en_euckey_alg >= EASendMail.EncryptionAlgorithmType.AES128_GCM &&
            en_hash != EASendMail.OaepHashAlgorithmType.Default)
        {
            return EncryptOaepSmimeKeyAgreeMsgInner(certs, szMsg, en_euckey_alg, en_hash);
        }

        // The base provider type with the default provider name is kept for algorithms ordered
        // before AES128_CBC. Those from AES128_CBC on switch to the AES provider.
        uint dwProvType = NativeCrypt.PROV_RSA_FULL;
        string pszProvider = null;
        string pszEncryptionOid = OidHelper.GetEncryptionAlgorithmOid(en_euckey_alg);
        if (en_euckey_alg >= EASendMail.EncryptionAlgorithmType.AES128_CBC)
        {
            dwProvType = NativeCrypt.PROV_RSA_AES;
            pszProvider = NativeCrypt.MS_ENH_RSA_AES_PROV;
        }

        IntPtr hProv = IntPtr.Zero;
        try
        {
            hProv = GetCipherAlgorithm(dwProvType, pszProvider);

            NativeCrypt.CRYPT_ENCRYPT_MESSAGE_PARA encryptPara = new NativeCrypt.CRYPT_ENCRYPT_MESSAGE_PARA();
            encryptPara.cbSize = (uint)Marshal.SizeOf(typeof(NativeCrypt.CRYPT_ENCRYPT_MESSAGE_PARA));
            encryptPara.dwMsgEncodingType = NativeCrypt.X509_ASN_ENCODING | NativeCrypt.PKCS_7_ASN_ENCODING;
            encryptPara.hCryptProv = hProv;
            encryptPara.ContentEncryptionAlgorithm.pszObjId = pszEncryptionOid;
            // Empty parameters and an empty aux-info pointer leave any further algorithm settings
            // to CryptEncryptMessage.
            encryptPara.ContentEncryptionAlgorithm.Parameters.cbData = 0;
            encryptPara.ContentEncryptionAlgorithm.Parameters.pbData = IntPtr.Zero;
            encryptPara.dwFlags = 0;
            encryptPara.dwInnerContentType = 0;
            encryptPara.pvEncryptionAuxInfo = IntPtr.Zero;

            byte[] bOutData = null;
            uint pcbEncryptedBlob = 0;

            // First pass with a null output buffer only reports the required size in
            // pcbEncryptedBlob.
            if (!NativeCrypt.CryptEncryptMessage(ref encryptPara,
                (uint) certs.Length, certs, szMsg, (uint) szMsg.Length, bOutData,
                ref pcbEncryptedBlob))
            {
                throw new Win32Exception();
            }

            // Second pass fills the buffer and may lower pcbEncryptedBlob to the bytes actually
            // written.
            bOutData = new byte[(int) pcbEncryptedBlob];

            if (!NativeCrypt.CryptEncryptMessage(ref encryptPara,
                (uint) certs.Length, certs, szMsg, (uint) szMsg.Length, bOutData,
                ref pcbEncryptedBlob))
            {
                throw new Win32Exception();
            }
            // Trims the array to the length reported by the second call.
            Array.Resize(ref bOutData, (int)pcbEncryptedBlob);
            return bOutData;
        }
        finally
        {
            if (hProv != IntPtr.Zero)
            {
                NativeCrypt.CryptReleaseContext(hProv, 0);
            }
        }
    }   

    /// <summary>
    /// Encodes the current UTC time as a FILETIME, using the structure type given by
    /// lpszStructType, and returns the encoded bytes in a newly allocated blob. The caller owns
    /// pbData and must free it.
    /// </summary>
    static private NativeCrypt.DATA_BLOB GetSigningTime(IntPtr lpszStructType)
    {
        // Eight bytes hold the 64-bit FILETIME value that CryptEncodeObject reads.
        IntPtr ptrTime = Marshal.AllocHGlobal(8);
        Marshal.WriteInt64(ptrTime, DateTime.UtcNow.ToFileTime());
        try
        {
            uint cbEncoded = 0;
            // Size query: a zero output pointer makes cbEncoded receive the needed length.
            if (!NativeCrypt.CryptEncodeObject(NativeCrypt.ENCODING_TYPE, lpszStructType, ptrTime, IntPtr.Zero, ref cbEncoded))
            {
                throw new Win32Exception();
            }

            // The returned blob uses the length reported by the second call, not the size
            // allocated here.
            IntPtr pbEncoded = Marshal.AllocHGlobal((int)cbEncoded + 1);
            if (!NativeCrypt.CryptEncodeObject(NativeCrypt.ENCODING_TYPE, lpszStructType, ptrTime, pbEncoded, ref cbEncoded))
            {
                throw new Win32Exception();
            }

            NativeCrypt.DATA_BLOB signingTime = new NativeCrypt.DATA_BLOB();
            signingTime.cbData = (int)cbEncoded;
            signingTime.pbData = pbEncoded;
            return signingTime;
        }
        finally
        {
            // Only the input FILETIME is freed here. The encoded buffer passes to the caller.
            Marshal.FreeHGlobal(ptrTime);
        }
    }

    /// <summary>
    /// Signs szData with the signer's certificate and returns the encoded signed message. When
    /// bDetached is true, the signature is produced without embedding the content.
    /// </summary>
    static public byte[] SignatureRsaesPss(SmimeSigner signer, byte[] szData, bool bDetached)
    {
        NativeCrypt.CRYPT_SIGN_MESSAGE_PARA signPara = new NativeCrypt.CRYPT_SIGN_MESSAGE_PARA();
        signPara.cbSize = (uint)Marshal.SizeOf(typeof(NativeCrypt.CRYPT_SIGN_MESSAGE_PARA));
        signPara.dwMsgEncodingType = NativeCrypt.ENCODING_TYPE;
        signPara.pSigningCert = signer.SigningCert;
        signPara.HashAlgorithm.pszObjId = OidHelper.GetHashAlgorithmOid(signer.HashAlgorithm);
        signPara.HashAlgorithm.Parameters.cbData = 0;
        signPara.HashAlgorithm.Parameters.pbData = IntPtr.Zero;
        // The message carries the signing certificate plus every chain certificate. Two chain
        // certs give cMsgCert = 3.
        signPara.cMsgCert = (uint)(1 + signer.ChainCerts.Length);

        // Pointer array laid out as the signing cert at offset 0, then chain cert i at offset
        // (i+1) * IntPtr.Size.
        IntPtr rgpMsgCert = Marshal.AllocHGlobal((1 + signer.ChainCerts.Length) * Marshal.SizeOf(typeof(IntPtr)));
        Marshal.WriteIntPtr(rgpMsgCert, signer.SigningCert);
        for (int i = 0; i < signer.ChainCerts.Length; i++)
        {
            Marshal.WriteIntPtr(rgpMsgCert, IntPtr.Size * (i + 1), signer.ChainCerts[i]);
        }

        signPara.rgpMsgCert = rgpMsgCert;
        signPara.cAuthAttr = 0;
        signPara.rgAuthAttr = IntPtr.Zero;
        signPara.cUnauthAttr = 0;
        signPara.rgUnauthAttr = IntPtr.Zero;

        IntPtr certPtr = IntPtr.Zero;
        IntPtr ptrSeqHeader = IntPtr.Zero;
        // Length of the two-byte parameter blob used for the parameterised PSS variant.
        uint cbSeqHeader = 2;
        IntPtr ptrAttr = IntPtr.Zero;
        IntPtr ptrAttrValue = IntPtr.Zero;
        // Allocated before the try block and freed in finally. The same ANSI string serves as both
        // the encoding structure type and the attribute OID.
        IntPtr ptrTimeOid = Marshal.StringToHGlobalAnsi(NativeCrypt.OID_RSA_SIGNING_TIME);
        NativeCrypt.DATA_BLOB signingTime = new NativeCrypt.DATA_BLOB();

        try
        {
            // Adds exactly one authenticated attribute holding one value, which is the encoded
            // signing time.
            if (signer.IncludeSigningTime)
            {
                signPara.cAuthAttr = 1;

                signingTime = GetSigningTime(ptrTimeOid);
                // rgValue must point to an unmanaged DATA_BLOB, so the blob struct itself is
                // marshalled. Its pbData is freed separately through signingTime in finally.
                ptrAttrValue = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeCrypt.DATA_BLOB)));
                Marshal.StructureToPtr(signingTime, ptrAttrValue, false);

                NativeCrypt.CRYPT_ATTRIBUTE attr = new NativeCrypt.CRYPT_ATTRIBUTE();
                attr.pszObjId = ptrTimeOid;
                attr.cValue = 1;
                attr.rgValue = ptrAttrValue;

                ptrAttr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeCrypt.CRYPT_ATTRIBUTE)));
                Marshal.StructureToPtr(attr, ptrAttr, false);
                signPara.rgAuthAttr = ptrAttr;
            }

            signPara.dwInnerContentType = 0;
            signPara.cMsgCrl = 0;
            signPara.dwFlags = 0;
            signPara.pvHashAuxInfo = IntPtr.Zero;

            // Any choice other than RSA_PKCS1 selects the PSS signature OID. Only the
            // WITH_PARAMETER choice also attaches an explicit parameter blob; otherwise the
            // parameters stay empty.
            if (signer.SignatureHashEncryption != EASendMail.SignatureHashEncryptionType.RSA_PKCS1)
            {
                signPara.HashEncryptionAlgorithm.pszObjId = NativeCrypt.OID_RSA_SSA_PSS;
                if (signer.SignatureHashEncryption == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                {
                    // empty SEQUENCE as RSASSA-PSS-params
                    byte[] seqHeader = new byte[] { 0x30, 0x00 };
                    ptrSeqHeader = Marshal.AllocHGlobal((int)cbSeqHeader + 1);
                    Marshal.Copy(seqHeader, 0, ptrSeqHeader, (int)cbSeqHeader);

                    signPara.HashEncryptionAlgorithm.Parameters.cbData = cbSeqHeader;
                    signPara.HashEncryptionAlgorithm.Parameters.pbData = ptrSeqHeader;
                }
            }

            // The data is copied to unmanaged memory because CryptSignMessage takes an array of
            // content pointers, here with a single entry.
            certPtr = Marshal.AllocHGlobal(szData.Length);
            Marshal.Copy(szData, 0, certPtr, szData.Length);

            IntPtr[] rgpbToBeSigned = new IntPtr[] { certPtr };
            uint[] rgcbToBeSigned = new uint[] { (uint)szData.Length };

            byte[] blob = null;
            uint pnLen = 0;
            // First pass with a null output buffer only reports the required size in pnLen.
            if (!NativeCrypt.CryptSignMessage(ref signPara, bDetached, 1, rgpbToBeSigned, rgcbToBeSigned, blob, ref pnLen))
            {
                throw new Win32Exception();
            }

            blob = new byte[pnLen];
            // Second pass writes the signature. pnLen may come back smaller than the first
            // estimate, so the array is trimmed next.
            if (!NativeCrypt.CryptSignMessage(ref signPara, bDetached, 1, rgpbToBeSigned, rgcbToBeSigned, blob, ref pnLen))
            {
                throw new Win32Exception();
            }
            Array.Resize(ref blob, (int)pnLen);
            return blob;
        }
        finally
        {
            if (certPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(certPtr);
                certPtr = IntPtr.Zero;
            }

            if (rgpMsgCert != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(rgpMsgCert);
                rgpMsgCert = IntPtr.Zero;
            }

            if (ptrSeqHeader != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrSeqHeader);
                ptrSeqHeader = IntPtr.Zero;
            }

            if (ptrAttr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrAttr);
                ptrAttr = IntPtr.Zero;
            }

            if (ptrAttrValue != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrAttrValue);
                ptrAttrValue = IntPtr.Zero;
            }

            if (ptrTimeOid != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrTimeOid);
                ptrTimeOid = IntPtr.Zero;
            }

            // Frees the encoded signing time that GetSigningTime handed over. It is only set when
            // IncludeSigningTime was true and encoding succeeded.
            if (signingTime.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(signingTime.pbData);
                signingTime.pbData = IntPtr.Zero;
            }
        }
    }
}
