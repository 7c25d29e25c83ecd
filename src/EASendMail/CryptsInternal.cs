/*
 * Encrypts content for recipient certificates as enveloped PKCS #7 messages, and signs content as
 * PKCS #7 signed messages, through Windows CryptoAPI functions declared in NativeMethods. The
 * public EncryptContent overloads take certificate context handles and choose between two paths.
 * One path is a single CryptEncryptMessage call with a provider from GetCspProvider. The other is
 * EncryptContent2, which builds OAEP key-transport recipients with GetHashAlg and GetBlobs and
 * drives the CryptMsg encode functions itself. Sign builds its signing parameters from a
 * CryptSigner and can add a signing-time attribute made by EncodeSigningTime. Unmanaged buffers
 * come from Marshal.AllocHGlobal, are freed in finally blocks, and each result is copied into a
 * managed byte array.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace EASendMail
{
    internal class CryptsInternal
    {
        /// <summary>
        /// Byte table that GetHashAlg selects for SHA256. It is copied into unmanaged memory and
        /// becomes each recipient's key-encryption algorithm parameters in GetBlobs.
        /// </summary>
        private static byte[] SHA256CryptoSign = {0x30, 0x2f, 0xa0, 0x0f, 0x30, 0x0d, 0x06, 0x09,
                                                  0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02,
                                                  0x01, 0x05, 0x00, 0xa1, 0x1c, 0x30, 0x1a, 0x06,
                                                  0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01,
                                                  0x01, 0x08, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86,
                                                  0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05,
                                                  0x00};

        /// <summary>
        /// Same role as the SHA256 table, selected for SHA384.
        /// </summary>
        private static byte[] SHA384CryptoSign = {0x30, 0x2f, 0xa0, 0x0f, 0x30, 0x0d, 0x06, 0x09,
                                                  0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02,
                                                  0x02, 0x05, 0x00, 0xa1, 0x1c, 0x30, 0x1a, 0x06,
                                                  0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01,
                                                  0x01, 0x08, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86,
                                                  0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05,
                                                  0x00};

        /// <summary>
        /// Same role as the SHA256 table, selected for SHA512.
        /// </summary>
        private static byte[] SHA512CryptoSign = {0x30, 0x2f, 0xa0, 0x0f, 0x30, 0x0d, 0x06, 0x09,
                                                  0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02,
                                                  0x03, 0x05, 0x00, 0xa1, 0x1c, 0x30, 0x1a, 0x06,
                                                  0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01,
                                                  0x01, 0x08, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86,
                                                  0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05,
                                                  0x00};

        /// <summary>
        /// Returns a blob whose pbData is a new HGlobal copy of the matching table, which the
        /// caller owns and must free (EncryptContent2 does so in its finally). For None or any
        /// other value, no case matches and the blob keeps zero length and a zero pointer, so the
        /// caller's free check skips it.
        /// </summary>
        private static NativeMethods.CRYPT_DATA_BLOB GetHashAlg(OaepHashAlgorithmType hasType)
        {
            NativeMethods.CRYPT_DATA_BLOB hashAlg = new NativeMethods.CRYPT_DATA_BLOB();
            switch (hasType)
            {

                case OaepHashAlgorithmType.SHA256:

                    hashAlg.cbData = (uint)SHA256CryptoSign.Length;
                    // One byte more than the table is allocated, but cbData reports only the table
                    // length, so CryptoAPI reads exactly the copied bytes.
                    hashAlg.pbData = Marshal.AllocHGlobal(SHA256CryptoSign.Length + 1);
                    Marshal.Copy(SHA256CryptoSign, 0, hashAlg.pbData, SHA256CryptoSign.Length);
                    break;

                case OaepHashAlgorithmType.SHA384:

                    hashAlg.cbData = (uint)SHA384CryptoSign.Length;
                    hashAlg.pbData = Marshal.AllocHGlobal(SHA384CryptoSign.Length + 1);
                    Marshal.Copy(SHA384CryptoSign, 0, hashAlg.pbData, SHA384CryptoSign.Length);
                    break;

                case OaepHashAlgorithmType.SHA512:

                    hashAlg.cbData = (uint)SHA512CryptoSign.Length;
                    hashAlg.pbData = Marshal.AllocHGlobal(SHA512CryptoSign.Length + 1);
                    Marshal.Copy(SHA512CryptoSign, 0, hashAlg.pbData, SHA512CryptoSign.Length);
                    break;
            }


            return hashAlg;
        }

        /// <summary>
        /// Tries four flag combinations in order: the base flag alone, then with CRYPT_NEWKEYSET,
        /// then with CRYPT_MACHINE_KEYSET, then with both. The first handle acquired is returned,
        /// and the caller must release it with CryptReleaseContext. A null mimeStr asks for the
        /// default provider of the given type, and the container name is always null.
        /// </summary>
        private static IntPtr GetCspProvider(uint mimeType, string mimeStr)
        {
            IntPtr hProv = new IntPtr(0);
            uint[] vips = new uint[] { NativeMethods.CRYPT_ENHRSA_SYSTEM_PROV_FLAG, 
                                        NativeMethods.CRYPT_ENHRSA_SYSTEM_PROV_FLAG | NativeMethods.CRYPT_NEWKEYSET, 
                                        NativeMethods.CRYPT_ENHRSA_SYSTEM_PROV_FLAG | NativeMethods.CRYPT_MACHINE_KEYSET, 
                                        NativeMethods.CRYPT_ENHRSA_SYSTEM_PROV_FLAG | NativeMethods.CRYPT_MACHINE_KEYSET | NativeMethods.CRYPT_NEWKEYSET 
                                        };

            for (int i = 0; i < vips.Length; i++)
            {
                if (NativeMethods.CryptAcquireContext(ref hProv, null, mimeStr, mimeType, vips[i]))
                    return hProv;
            }

            // Reached only when all four attempts fail; the parameterless Win32Exception takes its
            // code from the last Win32 error, i.e. the one left by the final attempt.
            throw new System.ComponentModel.Win32Exception();
        }

        /// <summary>
        /// Builds a contiguous unmanaged array of CMSG_RECIPIENT_ENCODE_INFO entries, one per
        /// certificate, each pointing to its own key-transport struct. Issuer, serial number,
        /// public key and OAEP parameter pointers are copied as pointers, not as data, so the
        /// certificate contexts and oaepParam must stay alive until encoding finishes. Two
        /// allocations per certificate are recorded in blobptr for the caller to free, so blobptr
        /// needs at least 2 * certInfos.Length slots. The returned array is also owned by the
        /// caller.
        /// </summary>
        private static IntPtr GetBlobs(NativeMethods.CERT_INFO[] certInfos,
                            NativeMethods.CRYPT_DATA_BLOB oaepParam,
                            IntPtr[] blobptr)
        {
            IntPtr pInfo;  // array of recipient encode infos
            int n = 0;
            // sz is the size of one recipient entry; entry i lives at byte offset sz * i in pInfo.
            int sz = Marshal.SizeOf(typeof(NativeMethods.CMSG_RECIPIENT_ENCODE_INFO));
            pInfo = Marshal.AllocHGlobal(sz * certInfos.Length + 1);
            for (int i = 0; i < certInfos.Length; i++)
            {
                NativeMethods.CERT_INFO certInfo = certInfos[i];

                NativeMethods.CMSG_RECIPIENT_ENCODE_INFO recipient = new NativeMethods.CMSG_RECIPIENT_ENCODE_INFO();
                // Every recipient uses key transport, identified by issuer and serial number and
                // encrypted with RSAES-OAEP.
                recipient.dwRecipientChoice = NativeMethods.CMSG_KEY_TRANS_RECIPIENT;

                NativeMethods.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO keyTrans = new NativeMethods.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO();
                keyTrans.cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO));
                keyTrans.hCryptProv = UIntPtr.Zero;
                keyTrans.pvKeyEncryptionAuxInfo = IntPtr.Zero;
                keyTrans.RecipientId.dwIdChoice = NativeMethods.CERT_ID_ISSUER_SERIAL_NUMBER;
                keyTrans.RecipientId.Value.IssuerSerialNumber.Issuer.cbData = certInfo.Issuer.cbData;
                keyTrans.RecipientId.Value.IssuerSerialNumber.Issuer.pbData = certInfo.Issuer.pbData;
                keyTrans.RecipientId.Value.IssuerSerialNumber.SerialNumber.pbData = certInfo.SerialNumber.pbData;
                keyTrans.RecipientId.Value.IssuerSerialNumber.SerialNumber.cbData = certInfo.SerialNumber.cbData;
                keyTrans.RecipientPublicKey.cbData = certInfo.SubjectPublicKeyInfo.PublicKey.cbData;
                keyTrans.RecipientPublicKey.pbData = certInfo.SubjectPublicKeyInfo.PublicKey.pbData;
                keyTrans.RecipientPublicKey.cUnusedBits = certInfo.SubjectPublicKeyInfo.PublicKey.cUnusedBits;
                keyTrans.KeyEncryptionAlgorithm.pszObjId = NativeMethods.szOID_RSAES_OAEP;
                keyTrans.KeyEncryptionAlgorithm.Parameters.cbData = oaepParam.cbData;
                keyTrans.KeyEncryptionAlgorithm.Parameters.pbData = oaepParam.pbData;

                // The key-transport struct must sit in unmanaged memory because the recipient
                // entry holds only a pointer to it. It is kept in blobptr so it outlives this
                // method until the message is encoded.
                IntPtr pKeyTrans = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO)) + 1);
                blobptr[n] = pKeyTrans;
                n++;
                Marshal.StructureToPtr(keyTrans, pKeyTrans, false);
                recipient.Value.pKeyTrans = pKeyTrans;

                // The recipient is marshalled into a staging block first, then its raw bytes are
                // copied into slot i of pInfo. For example, with sz of 16 and i = 2, bytes 32 to
                // 47 are written.
                IntPtr pBlob = Marshal.AllocHGlobal(sz + 1);
                blobptr[n] = pBlob;
                n++;
                Marshal.StructureToPtr(recipient, pBlob, false);

                byte[] rawRecipient = new byte[sz];
                Marshal.Copy(pBlob, rawRecipient, 0, rawRecipient.Length);
                IntPtr attrPtr = new IntPtr(pInfo.ToInt64() + sz * i);
                Marshal.Copy(rawRecipient, 0, attrPtr, sz);
            }

            return pInfo;
        }

        /// <summary>
        /// Takes CERT_CONTEXT pointers. When encAlg is at or after RSA_PKCS1 in
        /// EncryptionAlgorithmType and an OAEP hash is given, the work goes to EncryptContent2.
        /// Otherwise CryptEncryptMessage is used with default recipient parameters. The test
        /// depends on the declaration order of that enum, so reordering its members changes which
        /// path runs.
        /// </summary>
        public static byte[] EncryptContent(IntPtr[] rghCert,
                            byte[] bytesToBeEncrypted,
                            EncryptionAlgorithmType encAlg,
                            OaepHashAlgorithmType hashAlg)
        {
            if (encAlg >= EncryptionAlgorithmType.RSA_PKCS1
                && hashAlg != OaepHashAlgorithmType.None)
            {
                return EncryptContent2(rghCert,
                            bytesToBeEncrypted,
                            encAlg,
                            hashAlg);
            }

            // PROV_RSA_FULL with a null provider name is the default. Algorithms declared at or
            // after AES128 switch to the AES-capable provider.
            uint DefaultMimeType = NativeMethods.PROV_RSA_FULL;
            string DefaultMimeStr = null;
            string encAlgOid = CryptAlgorithms.GetEncryptionAlgorithmOid(encAlg);
            if (encAlg >= EncryptionAlgorithmType.AES128)
            {
                DefaultMimeType = NativeMethods.PROV_RSA_AES;
                DefaultMimeStr = NativeMethods.MS_ENH_RSA_AES_PROV_W;
            }

            IntPtr hProv = IntPtr.Zero;

            try
            {
                hProv = CryptsInternal.GetCspProvider(DefaultMimeType, DefaultMimeStr);

                NativeMethods.CRYPT_ENCRYPT_MESSAGE_PARA encParam = new NativeMethods.CRYPT_ENCRYPT_MESSAGE_PARA();
                encParam.cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.CRYPT_ENCRYPT_MESSAGE_PARA));
                encParam.dwMsgEncodingType = NativeMethods.PKCS_7_ASN_ENCODING | NativeMethods.X509_ASN_ENCODING;
                encParam.hCryptProv = hProv;
                encParam.ContentEncryptionAlgorithm.pszObjId = encAlgOid;
                encParam.ContentEncryptionAlgorithm.Parameters.cbData = 0;
                encParam.ContentEncryptionAlgorithm.Parameters.pbData = IntPtr.Zero;
                encParam.dwFlags = 0;
                encParam.dwInnerContentType = 0;
                encParam.pvEncryptionAuxInfo = IntPtr.Zero;

                byte[] entPass = null;
                // CryptEncryptMessage is called twice. With a null output buffer it only writes
                // the required size into vips; the second call fills the buffer and sets vips to
                // the bytes actually written.
                uint vips = 0u;

                if (!NativeMethods.CryptEncryptMessage(ref encParam, (uint)rghCert.Length, rghCert, bytesToBeEncrypted, (uint)bytesToBeEncrypted.Length, entPass, ref vips))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                entPass = new byte[(int)vips];
                if (!NativeMethods.CryptEncryptMessage(ref encParam, (uint)rghCert.Length, rghCert, bytesToBeEncrypted, (uint)bytesToBeEncrypted.Length, entPass, ref vips))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                // The written length can be smaller than the size first reported, so the array is
                // trimmed to it.
                Array.Resize(ref entPass, (int)vips);
                return entPass;
            }
            finally
            {
                // The provider is released on success and on any exception, but only if
                // GetCspProvider returned a handle.
                if (hProv != IntPtr.Zero)
                {
                    NativeMethods.CryptReleaseContext(hProv, 0);
                }
            }
        }

        /// <summary>
        /// Passes each certificate's Handle, which is its CERT_CONTEXT pointer, to the handle-based
        /// overload. The certificates must not be disposed while the call runs.
        /// </summary>
        public static byte[] EncryptContent(X509Certificate2[] rghCert,
                            byte[] bytesToBeEncrypted,
                            EncryptionAlgorithmType encAlg,
                            OaepHashAlgorithmType hashAlg)
        {
            IntPtr[] CertArry = new IntPtr[rghCert.Length];
            for(int i = 0; i < rghCert.Length; i++)
            {
                CertArry[i] = rghCert[i].Handle;
            }

            return EncryptContent(CertArry,
                            bytesToBeEncrypted,
                            encAlg,
                            hashAlg);
        }

        /// <summary>
        /// Writes the current UTC time as an 8-byte FILETIME and encodes it with CryptEncodeObject,
        /// using structType as the struct type. As elsewhere, the size-query call comes before the
        /// filling call. The returned blob's pbData is an HGlobal the caller must free; Sign does
        /// this in its finally. The FILETIME buffer itself is always freed here.
        /// </summary>
        private static NativeMethods.CRYPTOAPI_BLOB EncodeSigningTime(IntPtr structType)
        {
            NativeMethods.CRYPTOAPI_BLOB encoded = new NativeMethods.CRYPTOAPI_BLOB();
            IntPtr pFtUtc = Marshal.AllocHGlobal(8);
            DateTime dt = DateTime.UtcNow;
            Marshal.WriteInt64(pFtUtc, dt.ToFileTime());

            try
            {
                uint bufferLength = 0;
                if (!NativeMethods.CryptEncodeObject(NativeMethods.MESSAGE_TYPE_FLAG,
                            structType,
                            pFtUtc,
                            IntPtr.Zero,
                            ref bufferLength)
                )
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                // One byte more than the reported length is allocated, and cbData is then taken
                // from the length the second call reports.
                IntPtr buffer = Marshal.AllocHGlobal((int)bufferLength + 1);
                if (!NativeMethods.CryptEncodeObject(NativeMethods.MESSAGE_TYPE_FLAG,
                            structType,
                            pFtUtc,
                            buffer,
                            ref bufferLength)
                )
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                encoded.cbData = (int)bufferLength;
                encoded.pbData = buffer;
            }
            finally
            {
                Marshal.FreeHGlobal(pFtUtc);
            }

            return encoded;
        }

        /// <summary>
        /// Signs bytesToBeSigned as one content block, with the signer's certificate and chain
        /// embedded. When detached is true the output holds the signature without the content. An
        /// optional signing-time authenticated attribute and an optional RSA-PSS signature
        /// algorithm are added from the signer's settings. The finally frees each unmanaged
        /// allocation that was made, so a failure at any step leaves nothing allocated by this
        /// method except what EncodeSigningTime handed back.
        /// </summary>
        public static byte[] Sign(CryptSigner signer,
                                    byte[] bytesToBeSigned,
                                    bool detached)
        {
            NativeMethods.CRYPT_SIGN_MESSAGE_PARA entSignedMessageParams = new NativeMethods.CRYPT_SIGN_MESSAGE_PARA();

            entSignedMessageParams.cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.CRYPT_SIGN_MESSAGE_PARA));
            entSignedMessageParams.dwMsgEncodingType = NativeMethods.MESSAGE_TYPE_FLAG;
            entSignedMessageParams.pSigningCert = signer.CertContext;
            entSignedMessageParams.HashAlgorithm.pszObjId = CryptAlgorithms.GetHashAlgorithmOid(signer.HashAlgorithm);
            entSignedMessageParams.HashAlgorithm.Parameters.cbData = 0;
            entSignedMessageParams.HashAlgorithm.Parameters.pbData = IntPtr.Zero;

            // the signer's cert followed by its chain
            entSignedMessageParams.cMsgCert = (uint)(1 + signer.ChainCertContexts.Length);
            // Array of pointer-sized slots: slot 0 holds the signer certificate and slot i + 1
            // holds chain certificate i. For example, with two chain certificates on 64-bit there
            // are 3 slots, written at offsets 0, 8 and 16.
            IntPtr entRgpMsgCert = Marshal.AllocHGlobal((1 + signer.ChainCertContexts.Length) * Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(entRgpMsgCert, signer.CertContext);
            for (int i = 0; i < signer.ChainCertContexts.Length; i++)
            {
                Marshal.WriteIntPtr(entRgpMsgCert, IntPtr.Size * (i + 1), signer.ChainCertContexts[i]);
            }

            entSignedMessageParams.rgpMsgCert = entRgpMsgCert;
            entSignedMessageParams.cAuthAttr = 0;
            entSignedMessageParams.rgAuthAttr = IntPtr.Zero;
            entSignedMessageParams.cUnauthAttr = 0;
            entSignedMessageParams.rgUnauthAttr = IntPtr.Zero;

            IntPtr entInfoBufor = IntPtr.Zero;
            IntPtr pssParamPtr = IntPtr.Zero;
            // Two is the length of the pssParam array built below; it serves as both the
            // allocation size and cbData.
            uint pssParamLength = 2u;
            IntPtr attrPtr = IntPtr.Zero;
            IntPtr attrValuePtr = IntPtr.Zero;
            // The signing-time OID is needed as an ANSI pointer because the attribute's pszObjId
            // is an IntPtr here. The same pointer is passed to EncodeSigningTime as its struct
            // type. It is allocated before the try and freed in the finally.
            IntPtr signingTimeOid = Marshal.StringToHGlobalAnsi(NativeMethods.szOID_RSA_signingTime);
            NativeMethods.CRYPTOAPI_BLOB signingTime = new NativeMethods.CRYPTOAPI_BLOB();

            try
            {
                // One authenticated attribute with one value: attrValuePtr holds the encoded time
                // blob and attrPtr holds the attribute that points to it. Both must stay allocated
                // until CryptSignMessage returns.
                if (signer.IncludeSigningTime)
                {
                    entSignedMessageParams.cAuthAttr = 1u;

                    signingTime = CryptsInternal.EncodeSigningTime(signingTimeOid);
                    attrValuePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.CRYPTOAPI_BLOB)));
                    Marshal.StructureToPtr(signingTime, attrValuePtr, false);

                    NativeMethods.CRYPT_ATTRIBUTE attr = new NativeMethods.CRYPT_ATTRIBUTE();
                    attr.pszObjId = signingTimeOid;
                    attr.cValue = 1u;
                    attr.rgValue = attrValuePtr;
                    attrPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.CRYPT_ATTRIBUTE)));
                    Marshal.StructureToPtr(attr, attrPtr, false);

                    entSignedMessageParams.rgAuthAttr = attrPtr;
                }

                entSignedMessageParams.dwInnerContentType = 0;
                entSignedMessageParams.cMsgCrl = 0;
                entSignedMessageParams.dwFlags = 0;
                entSignedMessageParams.pvHashAuxInfo = IntPtr.Zero;

                // Any non-default SignatureType selects the RSA-PSS OID. Only
                // RSA_SSA_PSS_WITH_PARAMETER supplies explicit parameters; otherwise Parameters
                // keeps the zero length and null pointer from construction.
                if (signer.SignatureType != default(SignatureHashEncryptionType))
                {
                    entSignedMessageParams.HashEncryptionAlgorithm.pszObjId = NativeMethods.szOID_RSA_SSA_PSS;
                    if (signer.SignatureType == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                    {
                        byte[] pssParam = new byte[] { 0x30, 0x00 };
                        pssParamPtr = Marshal.AllocHGlobal((int)pssParamLength + 1);
                        Marshal.Copy(pssParam, 0, pssParamPtr, (int)pssParamLength);
                        entSignedMessageParams.HashEncryptionAlgorithm.Parameters.cbData = pssParamLength;
                        entSignedMessageParams.HashEncryptionAlgorithm.Parameters.pbData = pssParamPtr;
                    }
                }

                // The content is copied into unmanaged memory and passed as one-element arrays of
                // block pointers and block lengths, matching the block count of 1.
                entInfoBufor = Marshal.AllocHGlobal(bytesToBeSigned.Length);
                Marshal.Copy(bytesToBeSigned, 0, entInfoBufor, bytesToBeSigned.Length);

                IntPtr[] entRgchainSingerBlock = new IntPtr[] { entInfoBufor };
                uint[] entRgchainSingerCount = new uint[] { (uint)bytesToBeSigned.Length };

                byte[] tmpMsg = null;
                uint ctlen = 0u;
                // As in EncryptContent, the first call with a null buffer only reports the
                // required size in ctlen, and the second writes the message and updates ctlen.
                if (!NativeMethods.CryptSignMessage(ref entSignedMessageParams, detached,
                                                1u,
                                                entRgchainSingerBlock, entRgchainSingerCount,
                                                tmpMsg, ref ctlen))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                tmpMsg = new byte[(int)ctlen];
                if (!NativeMethods.CryptSignMessage(ref entSignedMessageParams, detached,
                                                1u,
                                                entRgchainSingerBlock, entRgchainSingerCount,
                                                tmpMsg, ref ctlen))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                Array.Resize(ref tmpMsg, (int)ctlen);
                return tmpMsg;
            }
            finally
            {
                // Every pointer starts as IntPtr.Zero and is checked before freeing, so this
                // cleanup is correct whether the try finished or failed partway. When
                // IncludeSigningTime is false, signingTime keeps a zero pbData and is skipped.
                if (entInfoBufor != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(entInfoBufor);
                    entInfoBufor = IntPtr.Zero;
                }

                if (entRgpMsgCert != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(entRgpMsgCert);
                    entRgpMsgCert = IntPtr.Zero;
                }

                if (pssParamPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pssParamPtr);
                    pssParamPtr = IntPtr.Zero;
                }

                if (attrPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(attrPtr);
                    attrPtr = IntPtr.Zero;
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

        /// <summary>
        /// Encrypts through the low-level message API so that each recipient can use RSAES-OAEP key
        /// transport. It always acquires the AES-capable provider and reads CERT_INFO through each
        /// handle's CERT_CONTEXT. It then builds the recipient array, marshals the enveloped encode
        /// info, opens a message, computes its size, feeds the content once and reads the encoded
        /// message back.
        /// </summary>
        private static byte[] EncryptContent2(IntPtr[] rghCert,
                            byte[] bytesToBeEncrypted,
                            EncryptionAlgorithmType encAlg,
                            OaepHashAlgorithmType hashType)
        {
            uint enhMimeType = NativeMethods.PROV_RSA_AES;
            string enhMimeStr = NativeMethods.MS_ENH_RSA_AES_PROV_W;

            IntPtr hProv = IntPtr.Zero;
            IntPtr hMsg = IntPtr.Zero;
            IntPtr encodeInfoPtr = IntPtr.Zero;
            IntPtr contentPtr = IntPtr.Zero;
            IntPtr recipientsPtr = IntPtr.Zero;
            NativeMethods.CRYPT_DATA_BLOB hashAlg = CryptsInternal.GetHashAlg(hashType);
            // Two slots per certificate, matching the two allocations GetBlobs records for each
            // recipient.
            IntPtr[] blobptr = new IntPtr[rghCert.Length * 2];

            try
            {
                hProv = CryptsInternal.GetCspProvider(enhMimeType, enhMimeStr);

                NativeMethods.CMSG_ENVELOPED_ENCODE_INFO encParam = new NativeMethods.CMSG_ENVELOPED_ENCODE_INFO();
                encParam.cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.CMSG_ENVELOPED_ENCODE_INFO));
                encParam.hCryptProv = hProv;
                encParam.ContentEncryptionAlgorithm.pszObjId = CryptAlgorithms.GetEncryptionAlgorithmOid(encAlg);
                encParam.cRecipients = (uint)rghCert.Length;

                NativeMethods.CERT_CONTEXT[] certContexts = new NativeMethods.CERT_CONTEXT[rghCert.Length];
                NativeMethods.CERT_INFO[] certInfos = new NativeMethods.CERT_INFO[rghCert.Length];
                for (int i = 0; i < certContexts.Length; i++)
                {
                    // Each handle is read as a CERT_CONTEXT, and its pCertInfo is read as
                    // CERT_INFO. The recipients built from these point into the certificate's own
                    // memory, so the handles must stay valid until the message is encoded.
                    NativeMethods.CERT_CONTEXT certContext = Marshal.PtrToStructure<NativeMethods.CERT_CONTEXT>(rghCert[i]);
                    NativeMethods.CERT_INFO certInfo = Marshal.PtrToStructure<NativeMethods.CERT_INFO>(certContext.pCertInfo);
                    certContexts[i] = certContext;
                    certInfos[i] = certInfo;
                }

                recipientsPtr = CryptsInternal.GetBlobs(certInfos, hashAlg, blobptr);
                encParam.rgCmsRecipients = recipientsPtr;

                // CryptMsgOpenToEncode takes the encode info by pointer. The same pointer is later
                // passed to CryptMsgCalculateEncodedLength so both see identical settings.
                encodeInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.CMSG_ENVELOPED_ENCODE_INFO)) + 1);
                Marshal.StructureToPtr(encParam, encodeInfoPtr, false);

                hMsg = NativeMethods.CryptMsgOpenToEncode(NativeMethods.MESSAGE_TYPE_FLAG, 0u, NativeMethods.CMSG_ENVELOPED, encodeInfoPtr, IntPtr.Zero, IntPtr.Zero);
                if (hMsg == IntPtr.Zero)
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                uint vips = 0u;
                // A zero length is treated as failure. Otherwise vips becomes the capacity passed
                // to CryptMsgGetParam, which lowers it to the size actually written.
                vips = NativeMethods.CryptMsgCalculateEncodedLength(NativeMethods.MESSAGE_TYPE_FLAG, 0u, NativeMethods.CMSG_ENVELOPED, encodeInfoPtr, IntPtr.Zero, (uint)bytesToBeEncrypted.Length);
                if (vips == 0u)
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                // The whole content goes in one update with fFinal true. This completes the
                // encoding, so CMSG_CONTENT_PARAM can be read next.
                if (!NativeMethods.CryptMsgUpdate(hMsg, bytesToBeEncrypted, (uint)bytesToBeEncrypted.Length, true))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                contentPtr = Marshal.AllocHGlobal((int)vips + 1);
                if (!NativeMethods.CryptMsgGetParam(hMsg, NativeMethods.CMSG_CONTENT_PARAM, 0u, contentPtr, ref vips))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                // vips now holds the size reported by CryptMsgGetParam, so exactly the encoded
                // message is copied out.
                byte[] entPass = new byte[(int)vips];
                Marshal.Copy(contentPtr, entPass, 0, entPass.Length);
                return entPass;
            }
            finally
            {
                // Frees the key-transport and staging blocks GetBlobs recorded; slots still zero,
                // from a failure before or during GetBlobs, are skipped.
                foreach (IntPtr tmpCb in blobptr)
                {
                    if (tmpCb != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(tmpCb);
                    }
                }

                if (hashAlg.pbData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hashAlg.pbData);
                    hashAlg.pbData = IntPtr.Zero;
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
                    NativeMethods.CryptReleaseContext(hProv, 0);
                }

                if (hMsg != IntPtr.Zero)
                {
                    NativeMethods.CryptMsgClose(hMsg);
                    hMsg = IntPtr.Zero;
                }

                // The recipient array itself is freed last. The blocks its entries pointed to were
                // already released at the top of this finally.
                if (recipientsPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(recipientsPtr);
                    recipientsPtr = IntPtr.Zero;
                }
            }
        }
    }
}
