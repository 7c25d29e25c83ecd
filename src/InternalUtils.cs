/*
 * Encrypts and signs byte buffers as CMS/PKCS #7 messages through CryptoAPI calls wrapped by
 * SystemNative. EncryptMessage picks a path: for algorithm values that allow OAEP with a
 * non-default hash, it goes to EncryptEnveloped, which builds per-recipient key-transport
 * structures in unmanaged memory through AllocRecipients and GetOaepHashAlgorithmInfo. For all
 * other cases it uses a single CryptEncryptMessage call. SignMessage builds the signer parameters
 * and can add a signing-time attribute from EncodeSigningTime. The native calls use the
 * query-size-then-fill pattern, and each method frees the unmanaged memory it allocated in its
 * finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using EASendMail;


internal class InternalUtils
{
    /// <summary>
    /// EncryptionAlgorithmType values at or above this switch the provider from the default
    /// PROV_RSA_FULL one to the AES provider (see EncryptMessage).
    /// </summary>
    private const int AesAlgorithmStart = 4;
    /// <summary>
    /// EncryptionAlgorithmType values at or above this may take the OAEP enveloped path, but only
    /// when an OAEP hash other than the default is also given.
    /// </summary>
    private const int OaepCapableAlgorithmStart = 10;

    /// <summary>
    /// Fixed blob copied verbatim into unmanaged memory and passed as the key-encryption parameters
    /// for each recipient when OaepHashAlgorithmType.SHA256 is chosen.
    /// </summary>
    static byte[] sha256rootinfo = new byte[] {                  
            0x30,0x2f,
                0xa0,0x0F,
                0x30,0x0D,
                0x6,0x9,0x60,0x86,0x48,0x1,0x65,0x3,0x4,0x2,0x1,0x5,0x00,
               0xA1,0x1C,
                  0x30,0x1A,
                0x06,0x09,
                0x2A,0x86,
                0x48,0x86,
                0xf7,0x0d,
                0x01,0x01,
                0x08,0x30,
                0x0d,0x06,
                0x09,0x60,
                0x86,0x48,
                0x01,0x65,
                0x03,0x04,
                0x02,0x01,
                0x05,0x00
    };

    /// <summary>
    /// Same use as sha256rootinfo, selected for OaepHashAlgorithmType.SHA384.
    /// </summary>
    static byte[] sha384rootinfo = new byte[] {                   
            0x30,0x2f,
                0xa0,0x0F,
                0x30,0x0D,
                0x6,0x9,0x60,0x86,0x48,0x1,0x65,0x3,0x4,0x2,0x2,0x5,0x00,
               0xA1,0x1C,
                  0x30,0x1A,
                0x06,0x09,
                0x2A,0x86,
                0x48,0x86,
                0xf7,0x0d,
                0x01,0x01,
                0x08,0x30,
                0x0d,0x06,
                0x09,0x60,
                0x86,0x48,
                0x01,0x65,
                0x03,0x04,
                0x02,0x02,
                0x05,0x00
    };


    /// <summary>
    /// Same use as sha256rootinfo, selected for OaepHashAlgorithmType.SHA512.
    /// </summary>
    static byte[] sha512rootinfo = new byte[] {
           0x30,0x2f,
                0xa0,0x0F,
                0x30,0x0D,
                0x6,0x9,0x60,0x86,0x48,0x1,0x65,0x3,0x4,0x2,0x3,0x5,0x00,
               0xA1,0x1C,
                  0x30,0x1A,
                0x06,0x09,
                0x2A,0x86,
                0x48,0x86,
                0xf7,0x0d,
                0x01,0x01,
                0x08,0x30,
                0x0d,0x06,
                0x09,0x60,
                0x86,0x48,
                0x01,0x65,
                0x03,0x04,
                0x02,0x03,
                0x05,0x00
    };

    public InternalUtils()
    {
    }

    /// <summary>
    /// Copies the blob for the chosen hash into fresh HGlobal memory and returns it with its
    /// length, and the caller must free pbData. For any enum value not listed in the switch, the
    /// blob stays zeroed (cbData 0, pbData zero), so the caller's free check skips it.
    /// </summary>
    private static SystemNative.CRYPT_OBJID_BLOB GetOaepHashAlgorithmInfo(OaepHashAlgorithmType hashAlgorithm)
    {
        SystemNative.CRYPT_OBJID_BLOB alg_info = new SystemNative.CRYPT_OBJID_BLOB();
        switch (hashAlgorithm)
        {
            case OaepHashAlgorithmType.SHA256:
                {
                    alg_info.cbData = (uint)sha256rootinfo.Length;
                    // cbData records only the table length; the extra allocated byte is not
                    // counted or copied.
                    alg_info.pbData = Marshal.AllocHGlobal(sha256rootinfo.Length + 1);
                    Marshal.Copy(sha256rootinfo, 0, alg_info.pbData, sha256rootinfo.Length);
                }
                break;
            case OaepHashAlgorithmType.SHA384:
                {
                    alg_info.cbData = (uint)sha384rootinfo.Length;
                    alg_info.pbData = Marshal.AllocHGlobal(sha384rootinfo.Length + 1);
                    Marshal.Copy(sha384rootinfo, 0, alg_info.pbData, sha384rootinfo.Length);
                }
                break;
            case OaepHashAlgorithmType.SHA512:
                {
                    alg_info.cbData = (uint)sha512rootinfo.Length;
                    alg_info.pbData = Marshal.AllocHGlobal(sha512rootinfo.Length + 1);
                    Marshal.Copy(sha512rootinfo, 0, alg_info.pbData, sha512rootinfo.Length);
                }
                break;
        }
        return alg_info;
    }

    /// <summary>
    /// Opens a verify-only CryptoAPI context for the given provider. It tries four flag sets in
    /// order (plain, new keyset, machine keyset, machine plus new keyset) and returns the first
    /// handle that succeeds. The caller owns that handle and must release it with
    /// CryptReleaseContext.
    /// </summary>
    private static IntPtr AcquireContext(uint providerType, string providerName)
    {
        IntPtr retval = new IntPtr(0);
        uint[] flagsList = { 
            SystemNative.CRYPT_VERIFYCONTEXT, 
            SystemNative.CRYPT_VERIFYCONTEXT | SystemNative.CRYPT_NEWKEYSET,
            SystemNative.CRYPT_VERIFYCONTEXT | SystemNative.CRYPT_MACHINE_KEYSET,
            SystemNative.CRYPT_VERIFYCONTEXT | SystemNative.CRYPT_MACHINE_KEYSET | SystemNative.CRYPT_NEWKEYSET
        };

        for (int i = 0; i < flagsList.Length; i++)
        {
            if (!SystemNative.CryptAcquireContext(
                ref retval,
                null,
                providerName,
                providerType,
                flagsList[i]))
            {
                continue;
            }
            return retval;
        }
        // Reached only when all four attempts fail; the parameterless Win32Exception reads the
        // last Win32 error, which here comes from the final attempt.
        throw new Win32Exception();
    }

    /// <summary>
    /// Builds a contiguous unmanaged array of CMSG_RECIPIENT_ENCODE_INFO entries, one per
    /// certificate, and returns it; the caller frees it. Each entry points to its own marshaled
    /// key-transport struct. Both per-certificate allocations go into ptrList, two per certificate,
    /// so ptrList must hold at least 2 × certInfoList.Length slots. With 3 certificates, for
    /// example, indexes 0 to 5 are filled.
    /// </summary>
    private static IntPtr AllocRecipients(SystemNative.CERT_INFO[] certInfoList, SystemNative.CRYPT_OBJID_BLOB oaepParameters, IntPtr[] ptrList)
    {
        int size = Marshal.SizeOf(typeof(SystemNative.CMSG_RECIPIENT_ENCODE_INFO));
        // The array is sized for all recipients up front, so entry i lives at byte offset size ×
        // i.
        IntPtr recipientsPtr = Marshal.AllocHGlobal(size * certInfoList.Length + 1);
        int index = 0;
        for (int i = 0; i < certInfoList.Length; i++)
        {
            SystemNative.CERT_INFO certInfo = certInfoList[i];

            SystemNative.CMSG_RECIPIENT_ENCODE_INFO recipient = new SystemNative.CMSG_RECIPIENT_ENCODE_INFO();
            recipient.dwRecipientChoice = SystemNative.CMSG_KEY_TRANS_RECIPIENT;

            SystemNative.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO keyTrans = new SystemNative.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO();
            keyTrans.cbSize = (uint)Marshal.SizeOf(typeof(SystemNative.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO));
            keyTrans.hCryptProv = UIntPtr.Zero;
            keyTrans.pvKeyEncryptionAuxInfo = IntPtr.Zero;

            // Recipients are identified by issuer and serial number. Only the pointers are copied,
            // so the CERT_INFO blobs must stay valid until the message is encoded.
            keyTrans.RecipientId.dwIdChoice = SystemNative.CERT_ID_ISSUER_SERIAL_NUMBER;
            keyTrans.RecipientId.Value.IssuerSerialNumber.Issuer.cbData = certInfo.Issuer.cbData;
            keyTrans.RecipientId.Value.IssuerSerialNumber.Issuer.pbData = certInfo.Issuer.pbData;
            keyTrans.RecipientId.Value.IssuerSerialNumber.SerialNumber.cbData = certInfo.SerialNumber.cbData;
            keyTrans.RecipientId.Value.IssuerSerialNumber.SerialNumber.pbData = certInfo.SerialNumber.pbData;

            // The public key blob also points into the certificate's own memory rather than into a
            // copy.
            keyTrans.RecipientPublicKey.cbData = certInfo.SubjectPublicKeyInfo.PublicKey.cbData;
            keyTrans.RecipientPublicKey.pbData = certInfo.SubjectPublicKeyInfo.PublicKey.pbData;
            keyTrans.RecipientPublicKey.cUnusedBits = certInfo.SubjectPublicKeyInfo.PublicKey.cUnusedBits;

            // Every recipient shares the same OAEP parameter pointer, so the caller frees it
            // exactly once, after encoding.
            keyTrans.KeyEncryptionAlgorithm.pszObjId = SystemNative.szOID_RSAES_OAEP;
            keyTrans.KeyEncryptionAlgorithm.Parameters.cbData = oaepParameters.cbData;
            keyTrans.KeyEncryptionAlgorithm.Parameters.pbData = oaepParameters.pbData;

            // The key-transport struct must live in unmanaged memory because the recipient entry
            // stores only its address in pKeyTrans.
            IntPtr keyTransPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SystemNative.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO)) + 1);
            ptrList[index] = keyTransPtr;
            index++;
            Marshal.StructureToPtr(keyTrans, keyTransPtr, false);
            recipient.Recipient.pKeyTrans = keyTransPtr;

            IntPtr recipientPtr = Marshal.AllocHGlobal(size + 1);
            ptrList[index] = recipientPtr;
            index++;
            Marshal.StructureToPtr(recipient, recipientPtr, false);

            // The recipient struct is marshaled to a scratch buffer first and then copied byte for
            // byte into slot i of the contiguous array. For example, with size 24, entry 2 starts
            // at offset 48.
            byte[] serialized = new byte[size];
            Marshal.Copy(recipientPtr, serialized, 0, serialized.Length);
            IntPtr slot = new IntPtr(recipientsPtr.ToInt64() + size * i);
            Marshal.Copy(serialized, 0, slot, size);
        }
        return recipientsPtr;
    }

    /// <summary>
    /// Produces an enveloped CMS message with RSAES-OAEP key transport, using the low-level
    /// CryptMsg* encoding API. It acquires the AES provider, reads each CERT_CONTEXT's CERT_INFO,
    /// and builds the recipient array. It then opens an encode handle, feeds the whole buffer in
    /// one final update, and reads the encoded content back out.
    /// </summary>
    private static byte[] EncryptEnveloped(IntPtr[] certificateList, byte[] buffer, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHashType)
    {
        uint providerType = SystemNative.PROV_RSA_AES;
        string providerName = SystemNative.MS_ENH_RSA_AES_PROV;
        IntPtr hProv = IntPtr.Zero;
        IntPtr hMsg = IntPtr.Zero;
        IntPtr encodeInfoPtr = IntPtr.Zero;
        IntPtr contentPtr = IntPtr.Zero;

        SystemNative.CRYPT_OBJID_BLOB oaepParameters = GetOaepHashAlgorithmInfo(oaepHashType);
        SystemNative.CMSG_ENVELOPED_ENCODE_INFO encodeInfo = new SystemNative.CMSG_ENVELOPED_ENCODE_INFO();

        // Two slots per certificate, filled by AllocRecipients and freed in the finally block.
        IntPtr[] ptrList = new IntPtr[certificateList.Length * 2];

        try
        {
            hProv = AcquireContext(providerType, providerName);

            encodeInfo.cbSize = (uint)Marshal.SizeOf(typeof(SystemNative.CMSG_ENVELOPED_ENCODE_INFO));
            encodeInfo.hCryptProv = hProv;
            encodeInfo.ContentEncryptionAlgorithm.pszObjId = CryptoAlgorithmHelper.GetEncryptionAlgorithmOid(algorithm);
            encodeInfo.cRecipients = (uint)certificateList.Length;

            SystemNative.CERT_INFO[] certInfoList = new SystemNative.CERT_INFO[certificateList.Length];
            for (int i = 0; i < certificateList.Length; i++)
            {
                // Each IntPtr must be a valid CERT_CONTEXT pointer; the CERT_INFO struct is read
                // from the address it holds.
                SystemNative.CERT_CONTEXT context = Marshal.PtrToStructure<SystemNative.CERT_CONTEXT>(certificateList[i]);
                certInfoList[i] = Marshal.PtrToStructure<SystemNative.CERT_INFO>(context.pCertInfo);
            }

            // The returned array is stored on encodeInfo so the finally block can free it even if
            // a later step throws.
            encodeInfo.rgCmsRecipients = AllocRecipients(certInfoList, oaepParameters, ptrList);

            encodeInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SystemNative.CMSG_ENVELOPED_ENCODE_INFO)) + 1);
            Marshal.StructureToPtr(encodeInfo, encodeInfoPtr, false);

            // The encode info is passed by pointer, so it is marshaled to unmanaged memory first;
            // a zero handle means the open failed.
            hMsg = SystemNative.CryptMsgOpenToEncode(
                SystemNative.MSG_ENCODING_TYPE,
                0,
                SystemNative.CMSG_ENVELOPED,
                encodeInfoPtr,
                IntPtr.Zero,
                IntPtr.Zero);
            if (hMsg == IntPtr.Zero)
            {
                throw new Win32Exception();
            }

            // Gives an upper bound for the output size from the input length, before any data is
            // processed; the result is used as the buffer size below.
            uint cbEncoded = SystemNative.CryptMsgCalculateEncodedLength(
                SystemNative.MSG_ENCODING_TYPE,
                0,
                SystemNative.CMSG_ENVELOPED,
                encodeInfoPtr,
                IntPtr.Zero,
                (uint)buffer.Length);
            if (cbEncoded == 0)
            {
                throw new Win32Exception();
            }

            // The final flag is true because the whole buffer goes in a single update.
            if (!SystemNative.CryptMsgUpdate(hMsg, buffer, (uint)buffer.Length, true))
            {
                throw new Win32Exception();
            }

            // On success, CryptMsgGetParam overwrites cbEncoded with the real content length,
            // which may be smaller than the estimate.
            contentPtr = Marshal.AllocHGlobal((int)cbEncoded + 1);
            if (!SystemNative.CryptMsgGetParam(hMsg, SystemNative.CMSG_CONTENT_PARAM, 0, contentPtr, ref cbEncoded))
            {
                throw new Win32Exception();
            }

            // Only the bytes actually written are copied out, using the updated cbEncoded.
            byte[] encoded = new byte[(int)cbEncoded];
            Marshal.Copy(contentPtr, encoded, 0, encoded.Length);
            return encoded;
        }
        finally
        {
            // Unfilled ptrList slots stay zero, so a failure part-way through AllocRecipients
            // frees only what was allocated.
            for (int i = 0; i < ptrList.Length; i++)
            {
                if (ptrList[i] == IntPtr.Zero)
                {
                    continue;
                }
                Marshal.FreeHGlobal(ptrList[i]);
            }
            if (encodeInfo.rgCmsRecipients != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(encodeInfo.rgCmsRecipients);
                encodeInfo.rgCmsRecipients = IntPtr.Zero;
            }
            if (oaepParameters.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(oaepParameters.pbData);
                oaepParameters.pbData = IntPtr.Zero;
            }
            if (encodeInfoPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(encodeInfoPtr);
                encodeInfoPtr = IntPtr.Zero;
            }
            if (contentPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(contentPtr);
                contentPtr = IntPtr.Zero;
            }
            if (hProv != IntPtr.Zero)
            { 
                SystemNative.CryptReleaseContext(hProv, 0);
            }
            if (hMsg != IntPtr.Zero)
            {
                SystemNative.CryptMsgClose(hMsg);
                hMsg = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Converts each X509Certificate2 to its native certificate-context handle and delegates. The
    /// certificate objects must stay alive for the whole call, because the handles belong to them.
    /// </summary>
    public static byte[] EncryptMessage(X509Certificate2[] certificateList, byte[] buffer, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHashType)
    {
        IntPtr[] certContextList = new IntPtr[certificateList.Length];

        for (int i = 0; i < certificateList.Length; i++)
        {
            certContextList[i] = certificateList[i].Handle;
        }
        return EncryptMessage(certContextList, buffer, algorithm, oaepHashType);
    }

    /// <summary>
    /// Chooses the encryption path. For example, algorithm value 12 with a SHA256 OAEP hash goes to
    /// EncryptEnveloped. Value 12 with the default hash, or value 5 with any hash, falls through to
    /// CryptEncryptMessage on the AES provider. Value 2 uses PROV_RSA_FULL with a null provider
    /// name.
    /// </summary>
    public static byte[] EncryptMessage(IntPtr[] certificateList, byte[] buffer, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHashType)
    {
        if ((int)algorithm >= OaepCapableAlgorithmStart)
        {
            if (oaepHashType != default(OaepHashAlgorithmType))
            {
                return EncryptEnveloped(certificateList, buffer, algorithm, oaepHashType);
            }
        }

        // A null provider name lets CryptAcquireContext pick the default provider for the type.
        uint providerType = SystemNative.PROV_RSA_FULL;
        string providerName = null;
        string algorithmId = CryptoAlgorithmHelper.GetEncryptionAlgorithmOid(algorithm);
        if ((int)algorithm >= AesAlgorithmStart)
        {
            providerType = SystemNative.PROV_RSA_AES;
            providerName = SystemNative.MS_ENH_RSA_AES_PROV;
        }

        IntPtr hProv = IntPtr.Zero;
        try
        {
            hProv = AcquireContext(providerType, providerName);

            SystemNative.CRYPT_ENCRYPT_MESSAGE_PARA para = new SystemNative.CRYPT_ENCRYPT_MESSAGE_PARA();
            para.cbSize = (uint)Marshal.SizeOf(typeof(SystemNative.CRYPT_ENCRYPT_MESSAGE_PARA));
            para.dwMsgEncodingType = SystemNative.PKCS_7_ASN_ENCODING | SystemNative.X509_ASN_ENCODING;
            para.hCryptProv = hProv;
            para.ContentEncryptionAlgorithm.pszObjId = algorithmId;
            para.ContentEncryptionAlgorithm.Parameters.cbData = 0;
            para.ContentEncryptionAlgorithm.Parameters.pbData = IntPtr.Zero;
            para.dwFlags = 0;
            para.dwInnerContentType = 0;
            para.pvEncryptionAuxInfo = IntPtr.Zero;

            byte[] encrypted = null;
            uint cbEncrypted = 0;
            // The first call passes a null output buffer, so it only reports the needed size in
            // cbEncrypted.
            if (!SystemNative.CryptEncryptMessage(ref para, (uint)certificateList.Length, certificateList, buffer, (uint)buffer.Length, encrypted, ref cbEncrypted))
            {
                throw new Win32Exception();
            }

            // The second call fills the buffer and sets cbEncrypted to the bytes actually written.
            encrypted = new byte[(int)cbEncrypted];
            if (!SystemNative.CryptEncryptMessage(ref para, (uint)certificateList.Length, certificateList, buffer, (uint)buffer.Length, encrypted, ref cbEncrypted))
            {
                throw new Win32Exception();
            }
            // Trims the array if the real length is shorter than the size first reported.
            Array.Resize(ref encrypted, (int)cbEncrypted);
            return encrypted;
        }
        finally
        {
            if (hProv != IntPtr.Zero)
            {
                SystemNative.CryptReleaseContext(hProv, 0);
            }
        }
    }

    /// <summary>
    /// Encodes the current UTC time as a FILETIME through CryptEncodeObject, using structType as
    /// the struct-type identifier. SignMessage passes the signing-time OID string pointer here. The
    /// returned blob owns an HGlobal buffer that the caller must free.
    /// </summary>
    private static SystemNative.CRYPTOAPI_BLOB EncodeSigningTime(IntPtr structType)
    {
        // A FILETIME is 8 bytes, written as one Int64 from DateTime.UtcNow.ToFileTime().
        IntPtr fileTimePtr = Marshal.AllocHGlobal(8);
        Marshal.WriteInt64(fileTimePtr, DateTime.UtcNow.ToFileTime());
        
        try
        {
            uint cbEncoded = 0;
            // Size query with a zero output pointer; the second call below writes the encoding
            // into a buffer of that size.
            if (!SystemNative.CryptEncodeObject(SystemNative.MSG_ENCODING_TYPE, structType, fileTimePtr, IntPtr.Zero, ref cbEncoded))
            {
                throw new Win32Exception();
            }
            IntPtr pbEncoded = Marshal.AllocHGlobal((int)cbEncoded + 1);
            if (!SystemNative.CryptEncodeObject(SystemNative.MSG_ENCODING_TYPE, structType, fileTimePtr, pbEncoded, ref cbEncoded))
            {
                throw new Win32Exception();
            }
            // cbData takes the length from the second call, which may be smaller than the queried
            // size.
            SystemNative.CRYPTOAPI_BLOB blob = new SystemNative.CRYPTOAPI_BLOB();
            blob.cbData = (int)cbEncoded;
            blob.pbData = pbEncoded;
            return blob;
        }
        finally
        {
            Marshal.FreeHGlobal(fileTimePtr);
        }
    }

    /// <summary>
    /// Signs buffer with the signer's certificate and hash algorithm through CryptSignMessage. When
    /// detachedSignature is true, the output is a signature without the content embedded. The
    /// signing certificate plus signer.Certificates are included in the message, and a signing-time
    /// authenticated attribute is added when requested. Any non-default SignatureHashEncryption
    /// switches the signature to RSA-PSS.
    /// </summary>
    public static byte[] SignMessage(SignerParameters signer, byte[] buffer, bool detachedSignature)
    {
        SystemNative.CRYPT_SIGN_MESSAGE_PARA para = new SystemNative.CRYPT_SIGN_MESSAGE_PARA();
        para.cbSize = (uint)Marshal.SizeOf(typeof(SystemNative.CRYPT_SIGN_MESSAGE_PARA));
        para.dwMsgEncodingType = SystemNative.MSG_ENCODING_TYPE;
        para.pSigningCert = signer.SigningCertificate;
        para.HashAlgorithm.pszObjId = CryptoAlgorithmHelper.GetHashAlgorithmOid(signer.HashAlgorithm);
        para.HashAlgorithm.Parameters.cbData = 0;
        para.HashAlgorithm.Parameters.pbData = IntPtr.Zero;
        // The signing certificate is always included as well, so the count is one more than
        // signer.Certificates.Length.
        para.cMsgCert = (uint)(1 + signer.Certificates.Length);

        // Array of certificate-context pointers: the signing certificate at offset 0, then the
        // others. With two extra certificates on a 64-bit process, they sit at offsets 8 and 16.
        IntPtr certListPtr = Marshal.AllocHGlobal((1 + signer.Certificates.Length) * Marshal.SizeOf(typeof(IntPtr)));
        Marshal.WriteIntPtr(certListPtr, signer.SigningCertificate);
        for (int i = 0; i < signer.Certificates.Length; i++)
        {
            Marshal.WriteIntPtr(certListPtr, IntPtr.Size * (i + 1), signer.Certificates[i]);
        }

        para.rgpMsgCert = certListPtr;
        para.cAuthAttr = 0;
        para.rgAuthAttr = IntPtr.Zero;
        para.cUnauthAttr = 0;
        para.rgUnauthAttr = IntPtr.Zero;

        IntPtr contentPtr = IntPtr.Zero;
        IntPtr pssParamsPtr = IntPtr.Zero;
        uint pssParamsSize = 2;
        IntPtr attributePtr = IntPtr.Zero;
        IntPtr attrValuePtr = IntPtr.Zero;
        // This OID string serves both as the struct type passed to EncodeSigningTime and as the
        // attribute's pszObjId, so it is freed only after signing.
        IntPtr signingTimeOid = Marshal.StringToHGlobalAnsi(SystemNative.szOID_RSA_signingTime);
        SystemNative.CRYPTOAPI_BLOB signingTime = new SystemNative.CRYPTOAPI_BLOB();

        try
        {
            // The attribute and its value blob are marshaled to unmanaged memory because para
            // holds only pointers to them.
            if (signer.IncludeSigningTime)
            {
                para.cAuthAttr = 1;

                // signingTime owns the encoded bytes; the finally block frees them through
                // signingTime.pbData.
                signingTime = EncodeSigningTime(signingTimeOid);
                attrValuePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SystemNative.CRYPTOAPI_BLOB)));
                Marshal.StructureToPtr(signingTime, attrValuePtr, false);

                SystemNative.CRYPT_ATTRIBUTE attribute = new SystemNative.CRYPT_ATTRIBUTE();
                attribute.pszObjId = signingTimeOid;
                attribute.cValue = 1;
                attribute.rgValue = attrValuePtr;

                attributePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SystemNative.CRYPT_ATTRIBUTE)));
                Marshal.StructureToPtr(attribute, attributePtr, false);
                para.rgAuthAttr = attributePtr;
            }

            para.dwInnerContentType = 0;
            para.cMsgCrl = 0;
            para.dwFlags = 0;
            para.pvHashAuxInfo = IntPtr.Zero;

            // Any non-default value selects the PSS OID. Only RSA_SSA_PSS_WITH_PARAMETER also
            // attaches the two-byte parameter blob, whose length matches pssParamsSize.
            if (signer.SignatureHashEncryption != default(SignatureHashEncryptionType))
            {
                para.HashEncryptionAlgorithm.pszObjId = SystemNative.szOID_RSA_SSA_PSS;
                if (signer.SignatureHashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                {
                    byte[] emptySequence = new byte[] { 0x30, 0x0 };
                    pssParamsPtr = Marshal.AllocHGlobal((int)pssParamsSize + 1);
                    Marshal.Copy(emptySequence, 0, pssParamsPtr, (int)pssParamsSize);
                    para.HashEncryptionAlgorithm.Parameters.cbData = pssParamsSize;
                    para.HashEncryptionAlgorithm.Parameters.pbData = pssParamsPtr;
                }
            }

            // CryptSignMessage takes the content as an array of pointers and sizes, so the buffer
            // is copied into one unmanaged block and passed as a single element.
            contentPtr = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, contentPtr, buffer.Length);

            IntPtr[] contentList = new IntPtr[] { contentPtr };
            uint[] contentSizeList = new uint[] { (uint)buffer.Length };

            byte[] signedBlob = null;
            uint cbSignedBlob = 0;
            // Size query: with a null output array, cbSignedBlob receives the required length.
            if (!SystemNative.CryptSignMessage(ref para, detachedSignature, 1, contentList, contentSizeList, signedBlob, ref cbSignedBlob))
            {
                throw new Win32Exception();
            }

            signedBlob = new byte[(int)cbSignedBlob];
            // Second call writes the signature and updates cbSignedBlob to the actual length,
            // which Array.Resize then applies.
            if (!SystemNative.CryptSignMessage(ref para, detachedSignature, 1, contentList, contentSizeList, signedBlob, ref cbSignedBlob))
            {
                throw new Win32Exception();
            }
            Array.Resize(ref signedBlob, (int)cbSignedBlob);
            return signedBlob;
        }
        finally
        {
            // Each pointer is freed only if it was allocated. This matters when signing time or
            // PSS parameters were not requested, or when an earlier step threw.
            if (contentPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(contentPtr);
                contentPtr = IntPtr.Zero;
            }
            if (certListPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(certListPtr);
                certListPtr = IntPtr.Zero;
            }
            if (pssParamsPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pssParamsPtr);
                pssParamsPtr = IntPtr.Zero;
            }
            if (attributePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(attributePtr);
                attributePtr = IntPtr.Zero;
            }
            if (attrValuePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(attrValuePtr);
                attrValuePtr = IntPtr.Zero;
            }
            if (signingTimeOid != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(signingTimeOid);
                signingTimeOid = IntPtr.Zero;
            }
            if (signingTime.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(signingTime.pbData);
                signingTime.pbData = IntPtr.Zero;
            }
        }
    }
}
