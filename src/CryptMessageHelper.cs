/*
 * Builds PKCS#7 messages through the Windows CryptoAPI. The Encrypt overloads produce enveloped
 * data for a set of recipient certificates, and Sign produces a signed message from one signing
 * certificate plus its chain. The X509Certificate2 overload only gathers native certificate
 * context handles and passes them to the IntPtr overload. That overload either calls
 * CryptEncryptMessage directly or, for the later algorithm values combined with an OAEP hash,
 * builds the message step by step in EncryptWithOaep. Each path acquires a temporary provider
 * through AcquireContext, copies managed structures into HGlobal memory and releases it in a
 * finally block; output sizes come from a first native call that only reports the length.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting;
using System.Resources;
using System.Diagnostics.CodeAnalysis;
using EASendMail;
using System.Runtime.CompilerServices;

/// <summary>
/// Stateless static helper; the only shared state is the three OAEP parameter arrays, which are
/// read but never written after the static constructor.
/// </summary>
internal class CryptMessageHelper
{
    private static byte[] oaepSha256Parameters;   //RSAES-OAEP parameters for SHA256
    private static byte[] oaepSha384Parameters;   //RSAES-OAEP parameters for SHA384
    private static byte[] oaepSha512Parameters;   //RSAES-OAEP parameters for SHA512

    /// <summary>
    /// The arrays stay managed; GetOaepParameters copies one of them into fresh unmanaged memory on
    /// every call, so concurrent encryptions never share a native buffer.
    /// </summary>
    static CryptMessageHelper()
    {
        oaepSha256Parameters = new byte[] { 0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00 };
        oaepSha384Parameters = new byte[] { 0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00 };
        oaepSha512Parameters = new byte[] { 0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00 };
    }

    /// <summary>
    /// Returns a blob whose pbData is a new HGlobal allocation that the caller must free. For NONE
    /// or any unlisted value no case matches, and the blob comes back with cbData 0 and pbData
    /// IntPtr.Zero, which the cleanup in EncryptWithOaep skips.
    /// </summary>
    private static NativeMethods.CryptObjIdBlob GetOaepParameters(OaepHashAlgorithmType hashAlgorithm)
    {
        NativeMethods.CryptObjIdBlob parameters = new NativeMethods.CryptObjIdBlob();
        switch (hashAlgorithm)
        {
            case OaepHashAlgorithmType.SHA256:
                parameters.cbData = (uint)oaepSha256Parameters.Length;
                // One spare byte is allocated, but cbData reports only the exact array length, so
                // the native side reads just the parameter bytes.
                parameters.pbData = Marshal.AllocHGlobal(oaepSha256Parameters.Length + 1);
                Marshal.Copy(oaepSha256Parameters, 0, parameters.pbData, oaepSha256Parameters.Length);
                break;

            case OaepHashAlgorithmType.SHA384:
                parameters.cbData = (uint)oaepSha384Parameters.Length;
                parameters.pbData = Marshal.AllocHGlobal(oaepSha384Parameters.Length + 1);
                Marshal.Copy(oaepSha384Parameters, 0, parameters.pbData, oaepSha384Parameters.Length);
                break;

            case OaepHashAlgorithmType.SHA512:
                parameters.cbData = (uint)oaepSha512Parameters.Length;
                parameters.pbData = Marshal.AllocHGlobal(oaepSha512Parameters.Length + 1);
                Marshal.Copy(oaepSha512Parameters, 0, parameters.pbData, oaepSha512Parameters.Length);
                break;
        }

        return parameters;
    }


    /// <summary>
    /// Opens a temporary provider handle that the caller must release with CryptReleaseContext. It
    /// tries the flag sets in order and returns the first one that succeeds.
    /// </summary>
    private static IntPtr AcquireContext(uint providerType, string providerName)
    {
        // Every combination keeps CRYPT_VERIFYCONTEXT; the later entries add silent mode, the
        // machine key set, or both, as fallbacks when an earlier combination is refused.
        uint[] flags = { NativeMethods.CRYPT_VERIFYCONTEXT, NativeMethods.CRYPT_VERIFYCONTEXT | NativeMethods.CRYPT_SILENT, NativeMethods.CRYPT_VERIFYCONTEXT | NativeMethods.CRYPT_MACHINE_KEYSET, NativeMethods.CRYPT_VERIFYCONTEXT | NativeMethods.CRYPT_MACHINE_KEYSET | NativeMethods.CRYPT_SILENT };
        IntPtr provider = new IntPtr();
        int flagIndex = 0;
        while (flagIndex < flags.Length)
        {
            if (NativeMethods.CryptAcquireContext(ref provider, null, providerName, providerType, flags[flagIndex]) == true)
            {
                return provider;
            }
            flagIndex++;
        }

        // Reached only after all four attempts fail; the parameterless Win32Exception reports the
        // last Win32 error, which is the one from the final attempt.
        throw new Win32Exception();
    }

    /// <summary>
    /// Fills a contiguous native array of recipient structures, one per certificate, and returns it
    /// for the caller to free. Each certificate also needs two separate allocations, which are
    /// recorded in allocations so the caller can free them. With 3 certificates, allocations must
    /// hold 6 entries, and the recipient for index 2 starts at byte offset 2 * recipientSize.
    /// </summary>
    private static IntPtr BuildRecipientEncodeInfos(NativeMethods.CertInfo[] certInfos, NativeMethods.CryptObjIdBlob oaepParameters, IntPtr[] allocations)
    {
        int recipientSize = Marshal.SizeOf(typeof(NativeMethods.CmsgRecipientEncodeInfo));
        // The array is sized recipientSize * count plus one spare byte; an empty certInfos still
        // yields a valid one-byte allocation.
        IntPtr recipients = Marshal.AllocHGlobal(((recipientSize * certInfos.Length) + 1));
        int allocationIndex = 0;
        int certIndex = 0;
        while (certIndex < certInfos.Length)
        {
            NativeMethods.CertInfo certInfo = certInfos[certIndex];
            NativeMethods.CmsgRecipientEncodeInfo recipient = new NativeMethods.CmsgRecipientEncodeInfo();
            recipient.dwRecipientChoice = NativeMethods.CMSG_KEY_TRANS_RECIPIENT;
            NativeMethods.CmsgKeyTransRecipientEncodeInfo keyTrans = new NativeMethods.CmsgKeyTransRecipientEncodeInfo();
            // cbSize must carry the marshaled size of the structure itself so the native API can
            // recognise which layout it has been given.
            keyTrans.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.CmsgKeyTransRecipientEncodeInfo));
            keyTrans.KeyEncryptionAlgorithm.pszObjId = NativeMethods.szOID_RSAES_OAEP;
            // All recipients point at the same OAEP parameter memory, so it is freed once by
            // EncryptWithOaep rather than once per recipient.
            keyTrans.KeyEncryptionAlgorithm.Parameters.cbData = oaepParameters.cbData;
            keyTrans.KeyEncryptionAlgorithm.Parameters.pbData = oaepParameters.pbData;
            keyTrans.pvKeyEncryptionAuxInfo = IntPtr.Zero;
            keyTrans.hCryptProv = UIntPtr.Zero;
            // Only pointers are copied here, not key bytes: public key, issuer and serial number
            // point into the native CERT_INFO memory. The certificate contexts must therefore stay
            // alive until the message is encoded.
            keyTrans.RecipientPublicKey.cbData = certInfo.SubjectPublicKeyInfo.PublicKey.cbData;
            keyTrans.RecipientPublicKey.pbData = certInfo.SubjectPublicKeyInfo.PublicKey.pbData;
            keyTrans.RecipientPublicKey.cUnusedBits = certInfo.SubjectPublicKeyInfo.PublicKey.cUnusedBits;
            // Recipients are identified by issuer name plus serial number, both taken from the
            // certificate.
            keyTrans.RecipientId.dwIdChoice = NativeMethods.CERT_ID_ISSUER_SERIAL_NUMBER;
            keyTrans.RecipientId.Value.IssuerSerialNumber.Issuer.cbData = certInfo.Issuer.cbData;
            keyTrans.RecipientId.Value.IssuerSerialNumber.Issuer.pbData = certInfo.Issuer.pbData;
            keyTrans.RecipientId.Value.IssuerSerialNumber.SerialNumber.cbData = certInfo.SerialNumber.cbData;
            keyTrans.RecipientId.Value.IssuerSerialNumber.SerialNumber.pbData = certInfo.SerialNumber.pbData;

            // The key-transport structure gets its own allocation because the recipient structure
            // holds only a pointer to it, and that pointer must stay valid until the message is
            // encoded.
            IntPtr keyTransPtr = Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.CmsgKeyTransRecipientEncodeInfo)) + 1);
            allocations[allocationIndex] = keyTransPtr;
            allocationIndex++;
            Marshal.StructureToPtr(keyTrans, keyTransPtr, false);
            recipient.RecipientInfo.pKeyTrans = keyTransPtr;

            // The recipient is first marshaled into a scratch allocation to obtain its native byte
            // image; the scratch block is tracked in allocations and freed later.
            IntPtr recipientPtr = Marshal.AllocHGlobal(recipientSize + 1);
            allocations[allocationIndex] = recipientPtr;
            allocationIndex++;
            Marshal.StructureToPtr(recipient, recipientPtr, false);

            byte[] recipientBytes = new byte[recipientSize];
            Marshal.Copy(recipientPtr, recipientBytes, 0, recipientBytes.Length);
            // Places the copied bytes at slot certIndex of the contiguous array; for certIndex 1
            // that is recipients plus recipientSize bytes.
            IntPtr target = new IntPtr(recipients.ToInt64() + recipientSize * certIndex);
            Marshal.Copy(recipientBytes, 0, target, recipientSize);
            certIndex++;
        }

        return recipients;
    }

    /// <summary>
    /// Produces CMS enveloped data with RSAES-OAEP key transport. It reads each certificate's
    /// native CERT_CONTEXT and CERT_INFO, builds the recipient array, then opens an encode message,
    /// feeds all data in a single final update and reads back the encoded content. All unmanaged
    /// memory, the provider and the message handle are released in the finally block, including
    /// after a failure.
    /// </summary>
    private static byte[] EncryptWithOaep(IntPtr[] certContexts, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
    {
        string providerName = NativeMethods.MS_ENH_RSA_AES_PROV;
        IntPtr provider = IntPtr.Zero;
        IntPtr content = IntPtr.Zero;
        IntPtr message = IntPtr.Zero;
        IntPtr encodeInfoPtr = IntPtr.Zero;
        // The OAEP blob is allocated before the try block, so the finally block frees it even when
        // AcquireContext throws.
        NativeMethods.CryptObjIdBlob oaepParameters = GetOaepParameters(oaepHash);
        uint providerType = NativeMethods.PROV_RSA_AES;

        // Two tracked allocations per certificate, matching the two that BuildRecipientEncodeInfos
        // makes per recipient; entries that are never filled stay IntPtr.Zero and are skipped
        // during cleanup.
        IntPtr[] allocations = new IntPtr[certContexts.Length * 2];
        NativeMethods.CmsgEnvelopedEncodeInfo encodeInfo = new NativeMethods.CmsgEnvelopedEncodeInfo();
        try
        {
            provider = AcquireContext(providerType, providerName);
            encodeInfo.cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.CmsgEnvelopedEncodeInfo));
            encodeInfo.hCryptProv = provider;
            NativeMethods.CertContext[] certContextInfos = new NativeMethods.CertContext[certContexts.Length];
            int contextIndex = 0;
            while (contextIndex < certContexts.Length)
            {
                // Each handle is read as a CERT_CONTEXT to reach its pCertInfo pointer; the
                // handles must point at valid native certificate contexts.
                NativeMethods.CertContext certContext = System.Runtime.InteropServices.Marshal.PtrToStructure<NativeMethods.CertContext>(certContexts[contextIndex]);
                certContextInfos[contextIndex] = certContext;
                contextIndex++;
            }

            // The content cipher OID comes from OidHelper for the chosen algorithm, while key
            // transport is fixed to RSAES-OAEP for each recipient.
            encodeInfo.ContentEncryptionAlgorithm.pszObjId = OidHelper.GetEncryptionAlgorithmOid(algorithm);
            NativeMethods.CertInfo[] certInfos = new NativeMethods.CertInfo[certContexts.Length];
            int infoIndex = 0;
            while (infoIndex < certContextInfos.Length)
            {
                NativeMethods.CertInfo certInfo = Marshal.PtrToStructure<NativeMethods.CertInfo>(certContextInfos[infoIndex].pCertInfo);
                certInfos[infoIndex] = certInfo;
                infoIndex++;
            }

            encodeInfo.cRecipients = (uint)certContexts.Length;
            // The recipient count and array must agree: cRecipients is the certificate count and
            // the array holds exactly that many entries.
            encodeInfo.rgCmsRecipients = BuildRecipientEncodeInfos(certInfos, oaepParameters, allocations);
            encodeInfoPtr = Marshal.AllocHGlobal((System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.CmsgEnvelopedEncodeInfo)) + 1));
            Marshal.StructureToPtr(encodeInfo, encodeInfoPtr, false);
            // The encode info is marshaled to unmanaged memory because CryptMsgOpenToEncode takes
            // it by pointer.
            message = NativeMethods.CryptMsgOpenToEncode(NativeMethods.MSG_ENCODING_TYPE, 0, NativeMethods.CMSG_ENVELOPED, encodeInfoPtr, IntPtr.Zero, IntPtr.Zero);
            if (message == IntPtr.Zero)
            {
                throw new Win32Exception();
            }

            // The calculated length only sizes the output buffer; a zero return means the length
            // could not be determined.
            uint encodedLength = NativeMethods.CryptMsgCalculateEncodedLength(NativeMethods.MSG_ENCODING_TYPE, 0, NativeMethods.CMSG_ENVELOPED, encodeInfoPtr, IntPtr.Zero, (uint)data.Length);
            if (encodedLength == 0)
            {
                throw new Win32Exception();
            }

            // Passing true marks this as the final and only update, so all data must be supplied
            // in this one call.
            if (NativeMethods.CryptMsgUpdate(message, data, (uint)data.Length, true) == false)
            {
                throw new Win32Exception();
            }

            content = Marshal.AllocHGlobal(((int)encodedLength + 1));
            // CryptMsgGetParam writes the actual content length back into encodedLength, which can
            // be smaller than the calculated bound, so the result array uses the updated value.
            if (NativeMethods.CryptMsgGetParam(message, NativeMethods.CMSG_CONTENT_PARAM, 0, content, ref encodedLength) == false)
            {
                throw new Win32Exception();
            }

            byte[] encrypted = new byte[encodedLength];
            Marshal.Copy(content, encrypted, 0, encrypted.Length);
            return encrypted;
        }
        finally
        {
            // Frees every per-recipient allocation made by BuildRecipientEncodeInfos, including
            // those from a partially completed build.
            int allocationIndex = 0;
            while (allocationIndex < allocations.Length)
            {
                IntPtr allocation = allocations[allocationIndex];
                if (allocation != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(allocation);
                }

                allocationIndex++;
            }

            // The contiguous recipient array is reached through encodeInfo, so it is freed only if
            // BuildRecipientEncodeInfos returned and the field was set.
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

            if (content != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(content);
                content = IntPtr.Zero;
            }

            // The provider was acquired by AcquireContext and is released here, whether the
            // encoding succeeded or threw.
            if (provider != IntPtr.Zero)
            {
                NativeMethods.CryptReleaseContext(provider, 0);
            }

            if (message != IntPtr.Zero)
            {
                NativeMethods.CryptMsgClose(message);
                message = IntPtr.Zero;
            }
        }

    }

    /// <summary>
    /// Convenience overload: each certificate's Handle is its native certificate context. The
    /// certificates must not be disposed before the call returns, or the handles become invalid.
    /// </summary>
    public static byte[] Encrypt(X509Certificate2[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
    {
        IntPtr[] certContexts = new IntPtr[certificates.Length];
        int certIndex = 0;
        while (certIndex < certificates.Length)
        {
            certContexts[certIndex] = certificates[certIndex].Handle;
            certIndex++;
        }

        return CryptMessageHelper.Encrypt(certContexts, data, algorithm, oaepHash);
    }

    /// <summary>
    /// Chooses the encryption route by the order in which the enum values are declared, so changing
    /// that order changes which native path runs.
    /// </summary>
    public static byte[] Encrypt(IntPtr[] certContexts, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
    {
        // Values at or after AES128_GCM go to the OAEP path only when an OAEP hash is set; with
        // NONE they fall through to CryptEncryptMessage.
        if (algorithm >= EncryptionAlgorithmType.AES128_GCM && oaepHash != OaepHashAlgorithmType.NONE)
        {
            return EncryptWithOaep(certContexts, data, algorithm, oaepHash);
        }
        // Older algorithms use the full RSA provider type with the default provider (null name).
        uint providerType = NativeMethods.PROV_RSA_FULL;
        string providerName = null;
        string algorithmOid = OidHelper.GetEncryptionAlgorithmOid(algorithm);
        // Values at or after AES128 need the AES-capable provider type and its enhanced provider
        // name.
        if (algorithm >= EncryptionAlgorithmType.AES128)
        {
            providerType = NativeMethods.PROV_RSA_AES;
            providerName = NativeMethods.MS_ENH_RSA_AES_PROV;
        }

        IntPtr provider = IntPtr.Zero;
        try
        {
            provider = AcquireContext(providerType, providerName);
            NativeMethods.CryptEncryptMessagePara encryptPara = new NativeMethods.CryptEncryptMessagePara();
            encryptPara.dwMsgEncodingType = NativeMethods.PKCS_7_ASN_ENCODING | NativeMethods.X509_ASN_ENCODING;
            encryptPara.hCryptProv = provider;
            encryptPara.ContentEncryptionAlgorithm.pszObjId = algorithmOid;
            // No content-algorithm parameters are supplied, so CryptEncryptMessage is left to
            // produce them itself.
            encryptPara.ContentEncryptionAlgorithm.Parameters.cbData = 0;
            encryptPara.ContentEncryptionAlgorithm.Parameters.pbData = IntPtr.Zero;
            encryptPara.cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.CryptEncryptMessagePara));
            encryptPara.dwFlags = 0;
            encryptPara.dwInnerContentType = 0;
            encryptPara.pvEncryptionAuxInfo = IntPtr.Zero;

            byte[] encrypted = null;
            uint encryptedLength = 0;
            // The first call passes a null buffer and only fills encryptedLength with the required
            // size.
            if (NativeMethods.CryptEncryptMessage(ref encryptPara, (uint)(certContexts.Length), certContexts, data, (uint)(data.Length), encrypted, ref encryptedLength) == false)
            {
                throw new Win32Exception();
            }
            // The second call fills the buffer and may report a smaller length than the first.
            encrypted = new byte[encryptedLength];
            if (NativeMethods.CryptEncryptMessage(ref encryptPara, (uint)(certContexts.Length), certContexts, data, (uint)(data.Length), encrypted, ref encryptedLength) == false)
            {
                throw new Win32Exception();
            }

            // Trims the array to the length reported by the second call; for example, a 600-byte
            // estimate with 590 bytes written yields 590.
            Array.Resize(ref encrypted, (int)encryptedLength);
            return encrypted;
        }
        finally
        {
            if (provider != IntPtr.Zero)
            {
                NativeMethods.CryptReleaseContext(provider, 0);
            }
            
        }

    }

    /// <summary>
    /// Encodes the current UTC time as a signing-time attribute value. The returned blob's pbData
    /// is a new HGlobal block that the caller must free.
    /// </summary>
    private static NativeMethods.CryptBlob EncodeSigningTime(IntPtr signingTimeOid)
    {
        NativeMethods.CryptBlob encoded = new NativeMethods.CryptBlob();

        // ToFileTime gives the 64-bit count of 100-nanosecond ticks since 1601, which
        // CryptEncodeObject reads from this 8-byte native block.
        IntPtr fileTime = Marshal.AllocHGlobal(8);
        Marshal.WriteInt64(fileTime, DateTime.UtcNow.ToFileTime());

        try
        {
            uint encodedSize = 0;
            // Size query: with a null output buffer, CryptEncodeObject only writes the required
            // size into encodedSize.
            if (NativeMethods.CryptEncodeObject(NativeMethods.MSG_ENCODING_TYPE, signingTimeOid, fileTime, IntPtr.Zero, ref encodedSize) == false)
            {
                throw new Win32Exception();
            }

            // If the encoding call below fails, this buffer is never handed back, and only
            // fileTime is freed in the finally block.
            IntPtr buffer = Marshal.AllocHGlobal((int)encodedSize + 1);
            if (NativeMethods.CryptEncodeObject(NativeMethods.MSG_ENCODING_TYPE, signingTimeOid, fileTime, buffer, ref encodedSize) == false)
            {
                throw new Win32Exception();
            }
            else
            {
                // encodedSize now holds the actual encoded length written by the second call.
                encoded.cbData = (int)encodedSize;
                encoded.pbData = buffer;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(fileTime);
        }

        return encoded;
    }

    /// <summary>
    /// Signs data with the signer's certificate and includes the signer certificate plus its chain
    /// in the message. Optionally adds a signing-time authenticated attribute and selects RSA-PSS.
    /// When detached is true, the signature is produced without embedding the content. Uses the
    /// usual two CryptSignMessage calls: first for the size, then for the bytes.
    /// </summary>
    public static byte[] Sign(SignerSettings signer, byte[] data, bool detached)
    {
        NativeMethods.CryptSignMessagePara signPara = new NativeMethods.CryptSignMessagePara();
        signPara.dwMsgEncodingType = NativeMethods.MSG_ENCODING_TYPE;

        // Room for one pointer per certificate: the signing certificate plus each chain entry.
        // With 2 chain certificates on a 64-bit process that is 3 slots, 24 bytes.
        IntPtr certArray = System.Runtime.InteropServices.Marshal.AllocHGlobal((1 + signer.ChainCertContexts.Length) * System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)));

        signPara.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.CryptSignMessagePara));
        signPara.pSigningCert = signer.SigningCertContext;
        signPara.cMsgCert = (uint)(1 + signer.ChainCertContexts.Length);
        signPara.rgpMsgCert = certArray;

        int certIndex = 0;
        while (certIndex < signer.ChainCertContexts.Length)
        {
            // Chain entries start at slot 1 because slot 0 is reserved for the signing
            // certificate; chain index 0 lands at byte offset IntPtr.Size.
            System.Runtime.InteropServices.Marshal.WriteIntPtr(certArray, (IntPtr.Size * (certIndex + 1)), signer.ChainCertContexts[certIndex]);
            certIndex++;
        }

        // Writes the signing certificate into slot 0, completing the array of cMsgCert entries.
        System.Runtime.InteropServices.Marshal.WriteIntPtr(certArray, signer.SigningCertContext);

        // Defaults to no attributes; the signing-time branch below overrides cAuthAttr and
        // rgAuthAttr.
        signPara.cAuthAttr = 0;
        signPara.rgAuthAttr = IntPtr.Zero;
        signPara.cUnauthAttr = 0;
        signPara.rgUnauthAttr = IntPtr.Zero;


        signPara.HashAlgorithm.pszObjId = OidHelper.GetHashAlgorithmOid(signer.HashAlgorithm);
        signPara.HashAlgorithm.Parameters.cbData = 0U;
        signPara.HashAlgorithm.Parameters.pbData = IntPtr.Zero;
        signPara.dwInnerContentType = 0;
        signPara.cMsgCrl = 0;
        signPara.dwFlags = 0;

        signPara.pvHashAuxInfo = IntPtr.Zero;

        IntPtr dataPtr = IntPtr.Zero;
        IntPtr pssParametersPtr = IntPtr.Zero;
        uint pssParametersSize = 2;
        IntPtr attributePtr = IntPtr.Zero;
        IntPtr signingTimePtr = IntPtr.Zero;
        // The OID string goes into unmanaged ANSI memory because both CryptEncodeObject and the
        // attribute structure take it as a raw pointer.
        IntPtr signingTimeOid = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(NativeMethods.szOID_RSA_signingTime);
        NativeMethods.CryptBlob signingTime = new NativeMethods.CryptBlob();
        try
        {
            if (signer.IncludeSigningTime == true)
            {
                signPara.cAuthAttr = 1;
                // The encoded blob is also kept in signingTime so that its pbData can be freed in
                // the finally block.
                NativeMethods.CryptBlob encodedTime = EncodeSigningTime(signingTimeOid);
                signingTime = encodedTime;
                signingTimePtr = Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.CryptBlob)));
                Marshal.StructureToPtr(encodedTime, signingTimePtr, false);

                NativeMethods.CryptAttribute attribute = new NativeMethods.CryptAttribute();
                attribute.cValue = 1;
                // The attribute chains three native blocks: the attribute points to the blob
                // structure, which points to the encoded time, while pszObjId points to the ANSI
                // OID. All of them must stay allocated until CryptSignMessage returns.
                attribute.rgValue = signingTimePtr;
                attribute.pszObjId = signingTimeOid;
                attributePtr = Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.CryptAttribute)));
                Marshal.StructureToPtr(attribute, attributePtr, false);
                signPara.rgAuthAttr = attributePtr;
            }

            // Any value other than RSA selects RSA-PSS; only the WITH_PARAMETER variant also
            // attaches an explicit parameter blob.
            if (signer.SignatureHashEncryption != SignatureHashEncryptionType.RSA)
            {
                signPara.HashEncryptionAlgorithm.pszObjId = NativeMethods.szOID_RSA_SSA_PSS;
                if (signer.SignatureHashEncryption == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                {
                    // pssParametersSize is 2, matching this array's length, so all of its bytes
                    // are copied and declared.
                    byte[] pssParameters = new byte[] { 0x30, 0x0 };
                    pssParametersPtr = Marshal.AllocHGlobal((int)(pssParametersSize + 1));
                    Marshal.Copy(pssParameters, 0, pssParametersPtr, (int)pssParametersSize);
                    signPara.HashEncryptionAlgorithm.Parameters.cbData = pssParametersSize;
                    signPara.HashEncryptionAlgorithm.Parameters.pbData = pssParametersPtr;
                }
            }

            // The content is copied into unmanaged memory because CryptSignMessage takes an array
            // of data pointers, here with a single entry.
            dataPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
            IntPtr[] dataPointers = new IntPtr[] { dataPtr };
            uint[] dataSizes = new uint[] { (uint)data.Length };
            System.Runtime.InteropServices.Marshal.Copy(data, 0, dataPtr, data.Length);
            byte[] signature = null;
            uint signatureLength = 0;
            // First call with a null buffer only reports the required signature length.
            if (NativeMethods.CryptSignMessage(ref signPara, detached, 1, dataPointers, dataSizes, signature, ref signatureLength) == false)
            {
                throw new Win32Exception();
            }
            // The second call writes the signature and updates signatureLength to the bytes
            // actually written.
            signature = new byte[signatureLength];
            if (NativeMethods.CryptSignMessage(ref signPara, detached, 1, dataPointers, dataSizes, signature, ref signatureLength) == false)
            {
                throw new Win32Exception();
            }

            // Trims the array to the length reported by the second call.
            Array.Resize(ref signature, (int)signatureLength);
            return signature;
        }
        finally
        {
            // Releases every unmanaged block allocated above; each one is checked, so branches
            // that never allocated are skipped.
            if (dataPtr != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(dataPtr);
                dataPtr = IntPtr.Zero;
            }

            if (certArray != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(certArray);
                certArray = IntPtr.Zero;
            }

            if (pssParametersPtr != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pssParametersPtr);
                pssParametersPtr = IntPtr.Zero;
            }

            if (attributePtr != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(attributePtr);
                attributePtr = IntPtr.Zero;
            }

            if (signingTimePtr != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(signingTimePtr);
                signingTimePtr = IntPtr.Zero;
            }

            if (signingTimeOid != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(signingTimeOid);
                signingTimeOid = IntPtr.Zero;
            }

            // Frees the encoded time returned by EncodeSigningTime, which only exists when
            // IncludeSigningTime was true.
            if (signingTime.pbData != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(signingTime.pbData);
                signingTime.pbData = IntPtr.Zero;
            }
        }

    }

}
