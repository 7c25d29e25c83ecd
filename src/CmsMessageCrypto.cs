/*
 * Builds CMS (PKCS #7) enveloped and signed messages by calling Windows CryptoAPI through the
 * CryptoNative declarations, with certificates passed as raw certificate-context handles. Encrypt
 * routes to one of two paths. The RAES_OAEP types with a non-SHA1 OAEP hash build per-recipient
 * key-transport structures by hand and run the low-level CryptMsgOpenToEncode, CryptMsgUpdate and
 * CryptMsgGetParam sequence. Every other combination makes a single CryptEncryptMessage call. Sign
 * fills a CRYPT_SIGN_MESSAGE_PARA with the signer and extra certificates, an optional signing-time
 * attribute and optional RSA-PSS, then calls CryptSignMessage. Native memory comes from
 * AllocHGlobal and is released in finally blocks, and the one-shot calls query the output size
 * first and then fill a buffer.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

internal class CmsMessageCrypto
{

    /// <summary>
    /// Encoded parameter bytes for the OAEP key-encryption algorithm, one array per supported hash.
    /// They are filled once by the static constructor and only read afterwards, copied into fresh
    /// unmanaged memory on each call.
    /// </summary>
    static byte[] OaepSha256Parameters;
    static byte[] OaepSha384Parameters;
    static byte[] OaepSha512Parameters;

    /// <summary>
    /// Runs before the first use of the class, so CreateOaepParameters never sees a null array.
    /// </summary>
    static CmsMessageCrypto()
    {
        OaepSha256Parameters = new byte[] { 48, 47, 160, 15, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 1, 5, 0, 161, 28, 48, 26, 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 8, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 1, 5, 0 };
        OaepSha384Parameters = new byte[] { 48, 47, 160, 15, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 2, 5, 0, 161, 28, 48, 26, 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 8, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 2, 5, 0 };
        OaepSha512Parameters = new byte[] { 48, 47, 160, 15, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 3, 5, 0, 161, 28, 48, 26, 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 8, 48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 3, 5, 0 };
    }

    /// <summary>
    /// Returns a blob whose pbData points at a new unmanaged copy of the matching array, and the
    /// caller owns and must free it (EncryptWithOaep does so in its finally block). A hash with no
    /// case here leaves cbData at 0 and pbData at IntPtr.Zero, so the caller's free is skipped.
    /// </summary>
    static CryptoNative.CRYPT_OBJID_BLOB CreateOaepParameters(EASendMail.OaepHashAlgorithmType hashAlgorithm)
    {
        CryptoNative.CRYPT_OBJID_BLOB parameters = new CryptoNative.CRYPT_OBJID_BLOB();

        switch (hashAlgorithm)
        {

            case EASendMail.OaepHashAlgorithmType.SHA256:

                // cbData is the array length, not the allocated size, so the native side reads
                // only the copied bytes.
                parameters.cbData = (uint)OaepSha256Parameters.Length;
                parameters.pbData = Marshal.AllocHGlobal(OaepSha256Parameters.Length + 1);
                Marshal.Copy(OaepSha256Parameters, 0, parameters.pbData, OaepSha256Parameters.Length);
                break;

            case EASendMail.OaepHashAlgorithmType.SHA384:

                parameters.cbData = (uint)OaepSha384Parameters.Length;
                parameters.pbData = Marshal.AllocHGlobal(OaepSha384Parameters.Length + 1);
                Marshal.Copy(OaepSha384Parameters, 0, parameters.pbData, OaepSha384Parameters.Length);
                break;

            case EASendMail.OaepHashAlgorithmType.SHA512:

                parameters.cbData = (uint)OaepSha512Parameters.Length;
                parameters.pbData = Marshal.AllocHGlobal(OaepSha512Parameters.Length + 1);
                Marshal.Copy(OaepSha512Parameters, 0, parameters.pbData, OaepSha512Parameters.Length);
                break;
        }

        return parameters;
    }

    /// <summary>
    /// Tries each flag combination in order and returns the first context acquired. Every attempt
    /// uses CRYPT_VERIFYCONTEXT with a null container, so no stored key container is opened. If all
    /// four attempts fail, the Win32Exception takes the last Win32 error, which comes from the
    /// final attempt. The caller must release the returned handle with CryptReleaseContext.
    /// </summary>
    static IntPtr AcquireContext(uint providerType, string providerName)
    {
        uint[] flags = new uint[] { CryptoNative.CRYPT_VERIFYCONTEXT,
                            CryptoNative.CRYPT_VERIFYCONTEXT | CryptoNative.CRYPT_MACHINE_KEYSET,
                            CryptoNative.CRYPT_VERIFYCONTEXT | CryptoNative.CRYPT_SILENT,
                            CryptoNative.CRYPT_VERIFYCONTEXT | CryptoNative.CRYPT_SILENT | CryptoNative.CRYPT_MACHINE_KEYSET };
        IntPtr  context = IntPtr.Zero;

        for (int i = 0; i < flags.Length; ++i)
        {
            // A null providerName asks for the default provider of providerType.
            if (CryptoNative.CryptAcquireContextW(ref context, null, providerName, providerType, flags[i]))
                return context;
        }

        throw new Win32Exception();
    }

    /// <summary>
    /// Builds one contiguous native array of CMSG_RECIPIENT_ENCODE_INFO, one key-transport entry
    /// per certificate, each identified by issuer and serial number. The entries hold pointers into
    /// the certificates' own memory and into the shared oaepParameters blob rather than copies, so
    /// both must stay alive until encoding ends. allocations needs two free slots per certificate.
    /// The returned array is not recorded there, so the caller frees it separately.
    /// </summary>
    static IntPtr BuildRecipients(CryptoNative.CERT_INFO[] certInfos, CryptoNative.CRYPT_OBJID_BLOB oaepParameters, IntPtr[] allocations)
    {
        int     recipientSize   = Marshal.SizeOf(typeof(CryptoNative.CMSG_RECIPIENT_ENCODE_INFO));
        IntPtr  recipients      = Marshal.AllocHGlobal(recipientSize * certInfos.Length + 1);
        int     allocationIndex = 0;

        for (int i = 0; i < certInfos.Length; ++i)
        {
            CryptoNative.CERT_INFO certInfo = certInfos[i];

            CryptoNative.CMSG_RECIPIENT_ENCODE_INFO recipient = new CryptoNative.CMSG_RECIPIENT_ENCODE_INFO();
            recipient.dwRecipientChoice = CryptoNative.CMSG_KEY_TRANS_RECIPIENT;

            CryptoNative.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO keyTrans = new CryptoNative.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO();
            keyTrans.cbSize = (uint)Marshal.SizeOf(typeof(CryptoNative.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO));
            keyTrans.hCryptProv = UIntPtr.Zero;
            keyTrans.pvKeyEncryptionAuxInfo = IntPtr.Zero;

            keyTrans.RecipientId.dwIdChoice = CryptoNative.CERT_ID_ISSUER_SERIAL_NUMBER;
            keyTrans.RecipientId.Value.IssuerSerialNumber.Issuer.cbData = certInfo.Issuer.cbData;
            keyTrans.RecipientId.Value.IssuerSerialNumber.Issuer.pbData = certInfo.Issuer.pbData;
            keyTrans.RecipientId.Value.IssuerSerialNumber.SerialNumber.cbData = certInfo.SerialNumber.cbData;
            keyTrans.RecipientId.Value.IssuerSerialNumber.SerialNumber.pbData = certInfo.SerialNumber.pbData;

            keyTrans.RecipientPublicKey.cbData = certInfo.SubjectPublicKeyInfo.PublicKey.cbData;
            keyTrans.RecipientPublicKey.pbData = certInfo.SubjectPublicKeyInfo.PublicKey.pbData;
            keyTrans.RecipientPublicKey.cUnusedBits = certInfo.SubjectPublicKeyInfo.PublicKey.cUnusedBits;

            // Every recipient uses RSAES-OAEP, and all of them point at the same parameter blob.
            keyTrans.KeyEncryptionAlgorithm.pszObjId = CryptoNative.szOID_RSAES_OAEP;
            keyTrans.KeyEncryptionAlgorithm.Parameters.cbData = oaepParameters.cbData;
            keyTrans.KeyEncryptionAlgorithm.Parameters.pbData = oaepParameters.pbData;

            // The recipient union holds only a pointer, so keyTrans gets its own block. It must
            // outlive this method, which is why it is recorded in allocations instead of being
            // freed here.
            IntPtr keyTransPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptoNative.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO)) + 1);
            allocations[allocationIndex] = keyTransPtr;
            allocationIndex++;
            Marshal.StructureToPtr(keyTrans, keyTransPtr, false);
            recipient.Value.pKeyTrans = keyTransPtr;

            // The recipient goes through a scratch block and a byte array before landing in slot i
            // of the result. This scratch block is also tracked in allocations and freed by the
            // caller.
            IntPtr recipientPtr = Marshal.AllocHGlobal(recipientSize + 1);
            allocations[allocationIndex] = recipientPtr;
            allocationIndex++;
            Marshal.StructureToPtr(recipient, recipientPtr, false);

            byte[] recipientBytes = new byte[recipientSize];
            Marshal.Copy(recipientPtr, recipientBytes, 0, recipientBytes.Length);

            // Slot i begins at recipientSize * i bytes, so with a 40-byte entry the third
            // recipient (i = 2) starts 80 bytes in. ToInt64 keeps the address arithmetic in 64
            // bits.
            IntPtr target = new IntPtr(recipients.ToInt64() + recipientSize * i);
            Marshal.Copy(recipientBytes, 0, target, recipientSize);
        }

        return recipients;
    }

    /// <summary>
    /// The order matters. It acquires the provider, reads each certificate's CERT_INFO, builds the
    /// recipients, marshals the enveloped info, then opens, sizes, updates and reads the message.
    /// Every native block and handle created along the way is released in the finally block,
    /// whether or not an exception was thrown.
    /// </summary>
    static byte[] EncryptWithOaep(IntPtr[] certificates, byte[] content, EASendMail.EncryptionAlgorithmType encryptionAlgorithm, EASendMail.OaepHashAlgorithmType oaepHashAlgorithm)
    {
        uint providerType = CryptoNative.PROV_RSA_AES;
        string providerName = CryptoNative.MS_ENH_RSA_AES_PROV;
        IntPtr context = IntPtr.Zero;
        IntPtr message = IntPtr.Zero;
        IntPtr envelopedInfoPtr = IntPtr.Zero;
        IntPtr encoded = IntPtr.Zero;
        CryptoNative.CRYPT_OBJID_BLOB oaepParameters = CreateOaepParameters(oaepHashAlgorithm);
        // Two slots per certificate, matching the two blocks BuildRecipients allocates for each
        // recipient. Slots left as IntPtr.Zero are skipped when freeing.
        IntPtr[] allocations = new IntPtr[certificates.Length * 2];
        CryptoNative.CMSG_ENVELOPED_ENCODE_INFO envelopedInfo = new CryptoNative.CMSG_ENVELOPED_ENCODE_INFO();

        try
        {
            context = AcquireContext(providerType, providerName);

            envelopedInfo.cbSize = (uint)Marshal.SizeOf(typeof(CryptoNative.CMSG_ENVELOPED_ENCODE_INFO));
            envelopedInfo.hCryptProv = context;
            // Only the content-encryption OID is set. Its parameters stay zeroed from the default
            // struct.
            envelopedInfo.ContentEncryptionAlgorithm.pszObjId = SmimeOid.AlgorithmOID(encryptionAlgorithm);
            envelopedInfo.cRecipients = (uint)certificates.Length;

            CryptoNative.CERT_INFO[] certInfos = new CryptoNative.CERT_INFO[certificates.Length];

            for (int i = 0; i < certificates.Length; ++i)
            {
                // Each handle must point at a CERT_CONTEXT, as X509Certificate2.Handle does. The
                // copied CERT_INFO still points into that certificate's memory.
                CryptoNative.CERT_CONTEXT certContext = Marshal.PtrToStructure<CryptoNative.CERT_CONTEXT>(certificates[i]);
                certInfos[i] = Marshal.PtrToStructure<CryptoNative.CERT_INFO>(certContext.pCertInfo);
            }

            envelopedInfo.rgCmsRecipients = BuildRecipients(certInfos, oaepParameters, allocations);

            envelopedInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptoNative.CMSG_ENVELOPED_ENCODE_INFO)) + 1);
            Marshal.StructureToPtr(envelopedInfo, envelopedInfoPtr, false);

            // The enveloped info is read from its marshaled copy, and the managed struct is kept
            // only to free rgCmsRecipients later.
            message = CryptoNative.CryptMsgOpenToEncode(CryptoNative.ENCODING_TYPE, 0, CryptoNative.CMSG_ENVELOPED, envelopedInfoPtr, IntPtr.Zero, IntPtr.Zero);
            if (message == IntPtr.Zero)
                throw new Win32Exception();

            // Computes the output size from the same encode info and content length before any
            // data is processed. A zero result is treated as failure.
            uint encodedLength = CryptoNative.CryptMsgCalculateEncodedLength(CryptoNative.ENCODING_TYPE, 0, CryptoNative.CMSG_ENVELOPED, envelopedInfoPtr, IntPtr.Zero, (uint)content.Length);
            if (encodedLength == 0)
                throw new Win32Exception();

            // Passing true for the final flag means the whole content goes in one update.
            if (!CryptoNative.CryptMsgUpdate(message, content, (uint)content.Length, true))
                throw new Win32Exception();

            encoded = Marshal.AllocHGlobal((int)encodedLength + 1);

            // Writes the encoded message into the buffer and sets encodedLength to the bytes
            // actually written, which can be less than the computed size.
            if (!CryptoNative.CryptMsgGetParam(message, CryptoNative.CMSG_CONTENT_PARAM, 0, encoded, ref encodedLength))
                throw new Win32Exception();

            // Sized from the updated length, so no trailing unused bytes are returned.
            byte[] result = new byte[encodedLength];
            Marshal.Copy(encoded, result, 0, result.Length);
            return result;
        }
        finally
        {
            // Frees the per-recipient blocks, then the parameter blob, recipient array, enveloped
            // info and output buffer, then the provider and message handles.
            for (int i = 0; i < allocations.Length; ++i)
            {
                if (allocations[i] != IntPtr.Zero)
                    Marshal.FreeHGlobal(allocations[i]);
            }

            if (oaepParameters.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(oaepParameters.pbData);
                oaepParameters.pbData = IntPtr.Zero;
            }

            if (envelopedInfo.rgCmsRecipients != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(envelopedInfo.rgCmsRecipients);
                envelopedInfo.rgCmsRecipients = IntPtr.Zero;
            }

            if (envelopedInfoPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(envelopedInfoPtr);
                envelopedInfoPtr = IntPtr.Zero;
            }

            if (encoded != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(encoded);
                encoded = IntPtr.Zero;
            }

            if (context != IntPtr.Zero)
                CryptoNative.CryptReleaseContext(context, 0);

            if (message != IntPtr.Zero)
            {
                CryptoNative.CryptMsgClose(message);
                message = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Passes each certificate's Handle to the handle overload. Only raw pointers cross over, so
    /// the certificates must not be disposed before this returns.
    /// </summary>
    public static byte[] Encrypt(X509Certificate2[] certificates, byte[] content, EASendMail.EncryptionAlgorithmType encryptionAlgorithm, EASendMail.OaepHashAlgorithmType oaepHashAlgorithm)
    {
        IntPtr[] handles = new IntPtr[certificates.Length];

        for (int i = 0; i < certificates.Length; ++i)
        {
            handles[i] = certificates[i].Handle;
        }

        return Encrypt(handles, content, encryptionAlgorithm, oaepHashAlgorithm);
    }

    public static byte[] Encrypt(IntPtr[] certificates, byte[] content, EASendMail.EncryptionAlgorithmType encryptionAlgorithm, EASendMail.OaepHashAlgorithmType oaepHashAlgorithm)
    {
        // The OAEP path is taken only for the RAES_OAEP types combined with a non-SHA1 OAEP hash.
        // Every other combination uses CryptEncryptMessage with default key transport.
        if (encryptionAlgorithm >= EASendMail.EncryptionAlgorithmType.RAES_OAEP_128 && oaepHashAlgorithm != EASendMail.OaepHashAlgorithmType.SHA1)
            return EncryptWithOaep(certificates, content, encryptionAlgorithm, oaepHashAlgorithm);

        // Defaults apply to the types that sort below AES128: the full RSA provider type with its
        // default provider.
        uint providerType = CryptoNative.PROV_RSA_FULL;
        string providerName = null;
        string algorithmOid = SmimeOid.AlgorithmOID(encryptionAlgorithm);

        // AES128 and every type after it need the AES-capable provider. The earlier types use the
        // default full RSA provider.
        if (encryptionAlgorithm >= EASendMail.EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128)
        {
            providerType = CryptoNative.PROV_RSA_AES;
            providerName = CryptoNative.MS_ENH_RSA_AES_PROV;
        }

        IntPtr context = IntPtr.Zero;

        try
        {
            context = AcquireContext(providerType, providerName);

            // No flags, no inner content type and empty algorithm parameters, so
            // CryptEncryptMessage applies its default key transport for each recipient
            // certificate.
            CryptoNative.CRYPT_ENCRYPT_MESSAGE_PARA parameters = new CryptoNative.CRYPT_ENCRYPT_MESSAGE_PARA();
            parameters.cbSize = (uint)Marshal.SizeOf(typeof(CryptoNative.CRYPT_ENCRYPT_MESSAGE_PARA));
            parameters.dwMsgEncodingType = CryptoNative.PKCS_7_ASN_ENCODING | CryptoNative.X509_ASN_ENCODING;
            parameters.hCryptProv = context;
            parameters.ContentEncryptionAlgorithm.pszObjId = algorithmOid;
            parameters.ContentEncryptionAlgorithm.Parameters.cbData = 0;
            parameters.ContentEncryptionAlgorithm.Parameters.pbData = IntPtr.Zero;
            parameters.dwFlags = 0;
            parameters.dwInnerContentType = 0;
            parameters.pvEncryptionAuxInfo = IntPtr.Zero;

            byte[] encrypted = null;
            uint encryptedLength = 0;

            // The first call passes a null buffer so that only the required size is written to
            // encryptedLength.
            if (!CryptoNative.CryptEncryptMessage(ref parameters, (uint)certificates.Length, certificates, content, (uint)content.Length, encrypted, ref encryptedLength))
                throw new Win32Exception();

            encrypted = new byte[encryptedLength];

            // The second call fills the buffer and updates encryptedLength to the actual size.
            if (!CryptoNative.CryptEncryptMessage(ref parameters, (uint)certificates.Length, certificates, content, (uint)content.Length, encrypted, ref encryptedLength))
                throw new Win32Exception();

            // Trims to the length from the second call. For example, a reported size of 1200
            // followed by 1184 written bytes yields a 1184-byte array.
            Array.Resize(ref encrypted, (int)encryptedLength);
            return encrypted;
        }
        finally
        {
            if (context != IntPtr.Zero)
                CryptoNative.CryptReleaseContext(context, 0);
        }
    }

    /// <summary>
    /// Writes the current UTC time as a 64-bit FILETIME into an 8-byte block, then encodes it with
    /// two CryptEncodeObject calls, first for the size and then for the bytes. Sign passes the
    /// signing-time OID pointer as structType. The returned blob's pbData is unmanaged and owned by
    /// the caller, while the FILETIME block is always freed here.
    /// </summary>
    static CryptoNative.DATA_BLOB EncodeSigningTime(IntPtr structType)
    {
        IntPtr fileTime = Marshal.AllocHGlobal(8);
        DateTime now = DateTime.UtcNow;
        Marshal.WriteInt64(fileTime, now.ToFileTime());

        try
        {
            uint encodedLength = 0;

            if (!CryptoNative.CryptEncodeObject(CryptoNative.ENCODING_TYPE, structType, fileTime, IntPtr.Zero, ref encodedLength))
                throw new Win32Exception();

            // Allocated from the length the first call reported. The second call then sets the
            // actual encoded length.
            IntPtr encoded = Marshal.AllocHGlobal((int)encodedLength + 1);

            if (!CryptoNative.CryptEncodeObject(CryptoNative.ENCODING_TYPE, structType, fileTime, encoded, ref encodedLength))
                throw new Win32Exception();

            CryptoNative.DATA_BLOB blob = new CryptoNative.DATA_BLOB();
            blob.cbData = (int)encodedLength;
            blob.pbData = encoded;
            return blob;
        }
        finally
        {
            Marshal.FreeHGlobal(fileTime);
        }
    }

    /// <summary>
    /// Produces a signed message over content, returned in one byte array; detached is passed
    /// straight to CryptSignMessage. The signer handle's certificate is the signing certificate,
    /// and it is also embedded together with SignatureCertificates.
    /// </summary>
    public static byte[] Sign(SmimeSignerHandle signer, byte[] content, bool detached)
    {
        CryptoNative.CRYPT_SIGN_MESSAGE_PARA parameters = new CryptoNative.CRYPT_SIGN_MESSAGE_PARA();
        parameters.cbSize = (uint)Marshal.SizeOf(typeof(CryptoNative.CRYPT_SIGN_MESSAGE_PARA));
        parameters.dwMsgEncodingType = CryptoNative.ENCODING_TYPE;
        parameters.pSigningCert = signer.Certificate;
        parameters.HashAlgorithm.pszObjId = SmimeOid.DigestOID(signer.SignatureHashAlgorithm);
        parameters.HashAlgorithm.Parameters.cbData = 0;
        parameters.HashAlgorithm.Parameters.pbData = IntPtr.Zero;
        // The count covers the signer certificate plus each extra certificate, and it must match
        // the pointer array built below.
        parameters.cMsgCert = (uint)(1 + signer.SignatureCertificates.Length);

        // Pointer array with the signer in slot 0 and the extras after it. On a 64-bit process the
        // first extra (i = 0) goes at byte offset 8.
        IntPtr certificates = Marshal.AllocHGlobal((1 + signer.SignatureCertificates.Length) * Marshal.SizeOf(typeof(IntPtr)));
        Marshal.WriteIntPtr(certificates, signer.Certificate);

        for (int i = 0; i < signer.SignatureCertificates.Length; ++i)
        {
            Marshal.WriteIntPtr(certificates, IntPtr.Size * (i + 1), signer.SignatureCertificates[i]);
        }

        parameters.rgpMsgCert = certificates;
        parameters.cAuthAttr = 0;
        parameters.rgAuthAttr = IntPtr.Zero;
        parameters.cUnauthAttr = 0;
        parameters.rgUnauthAttr = IntPtr.Zero;

        IntPtr contentPtr = IntPtr.Zero;
        IntPtr pssParameters = IntPtr.Zero;
        // 2 is the length of the emptySequence array copied below.
        uint pssParametersLength = 2;
        IntPtr attributePtr = IntPtr.Zero;
        IntPtr attributeValuePtr = IntPtr.Zero;
        // Marshaled as ANSI because the native object-identifier fields are narrow strings. The
        // same pointer serves as the attribute OID and as the struct type for EncodeSigningTime,
        // and it is freed in finally.
        IntPtr signingTimeOid = Marshal.StringToHGlobalAnsi(CryptoNative.szOID_RSA_signingTime);
        CryptoNative.DATA_BLOB signingTime = new CryptoNative.DATA_BLOB();

        try
        {
            // Adds exactly one authenticated attribute with one value: the encoded current time.
            if (signer.IncludeSigningTime)
            {
                parameters.cAuthAttr = 1;

                signingTime = EncodeSigningTime(signingTimeOid);
                // rgValue must point at an array of DATA_BLOB, so the single blob is marshaled
                // into its own block.
                attributeValuePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptoNative.DATA_BLOB)));
                Marshal.StructureToPtr(signingTime, attributeValuePtr, false);

                CryptoNative.CRYPT_ATTRIBUTE attribute = new CryptoNative.CRYPT_ATTRIBUTE();
                attribute.pszObjId = signingTimeOid;
                attribute.cValue = 1;
                attribute.rgValue = attributeValuePtr;

                attributePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CryptoNative.CRYPT_ATTRIBUTE)));
                Marshal.StructureToPtr(attribute, attributePtr, false);
                parameters.rgAuthAttr = attributePtr;
            }

            parameters.dwInnerContentType = 0;
            parameters.cMsgCrl = 0;
            parameters.dwFlags = 0;
            parameters.pvHashAuxInfo = IntPtr.Zero;

            // Any HashEncryption other than Default selects RSA-PSS. Only RSA_SSA_PSS_WITH_PARAMETER
            // attaches an explicit parameter blob; otherwise the parameters stay empty.
            if (signer.SignatureHashEncryption != EASendMail.SignatureHashEncryptionType.Default)
            {
                // The Default case leaves HashEncryptionAlgorithm zeroed for CryptSignMessage to
                // choose.
                parameters.HashEncryptionAlgorithm.pszObjId = CryptoNative.szOID_RSA_SSA_PSS;

                if (signer.SignatureHashEncryption == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                {
                    byte[] emptySequence = new byte[] { 48, 0 };
                    pssParameters = Marshal.AllocHGlobal((int)pssParametersLength + 1);
                    Marshal.Copy(emptySequence, 0, pssParameters, (int)pssParametersLength);
                    parameters.HashEncryptionAlgorithm.Parameters.cbData = pssParametersLength;
                    parameters.HashEncryptionAlgorithm.Parameters.pbData = pssParameters;
                }
            }

            // The content is copied into unmanaged memory because CryptSignMessage takes an array
            // of pointers, here holding a single entry.
            contentPtr = Marshal.AllocHGlobal(content.Length);
            Marshal.Copy(content, 0, contentPtr, content.Length);

            IntPtr[] contents = new IntPtr[] { contentPtr };
            uint[] contentLengths = new uint[] { (uint)content.Length };
            byte[] signature = null;
            uint signatureLength = 0;

            // The size query uses a null output buffer. The second call fills the signature, and
            // Array.Resize trims it to the reported length.
            if (!CryptoNative.CryptSignMessage(ref parameters, detached, 1, contents, contentLengths, signature, ref signatureLength))
                throw new Win32Exception();

            signature = new byte[signatureLength];

            if (!CryptoNative.CryptSignMessage(ref parameters, detached, 1, contents, contentLengths, signature, ref signatureLength))
                throw new Win32Exception();

            Array.Resize(ref signature, (int)signatureLength);
            return signature;
        }
        finally
        {
            // Releases every block this method allocated, along with the encoded signing-time
            // bytes from EncodeSigningTime. Each release is guarded by a zero check, so an
            // exception partway through frees only what was created.
            if (contentPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(contentPtr);
                contentPtr = IntPtr.Zero;
            }

            if (certificates != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(certificates);
                certificates = IntPtr.Zero;
            }

            if (pssParameters != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pssParameters);
                pssParameters = IntPtr.Zero;
            }

            if (attributePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(attributePtr);
                attributePtr = IntPtr.Zero;
            }

            if (attributeValuePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(attributeValuePtr);
                attributeValuePtr = IntPtr.Zero;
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
