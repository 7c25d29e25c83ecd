using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ComponentModel;

namespace EASendMail
{
    /// <summary>
    /// Holds the P/Invoke declarations and marshalling structs for CryptoAPI and the DNS API, plus
    /// one encoding helper; every member is static.
    /// </summary>
    internal class CUnmanagedCrypt
    {
        /// <summary>
        /// Tells CryptStringToBinary-style decoders to accept any supported string format.
        /// </summary>
        internal static readonly uint CRYPT_STRING_ANY = 7u;

        // defines for dwFlags
        internal static readonly uint CRYPT_EXPORTABLE = 1u;
        internal static readonly uint CRYPT_USER_PROTECTED = 2u;
        internal static readonly uint CRYPT_NEWKEYSET = 8u;
        internal static readonly uint CRYPT_MACHINE_KEYSET = 32u;
        internal static readonly uint CRYPT_USER_KEYSET = 4096u;
        /// <summary>
        /// Acquires a context without a key container, for hashing and public-key work only.
        /// </summary>
        internal static readonly uint CRYPT_VERIFYCONTEXT = 0xF0000000u;

        internal static readonly uint AT_KEYEXCHANGE = 1u;
        internal static readonly uint AT_SIGNATURE = 2u;
        internal static readonly uint PROV_RSA_FULL = 1u;

        // X509 and PKCS #7 ASN.1 encode type indicators
        internal static readonly uint PKCS_7_ASN_ENCODING = 0x00010000;
        internal static readonly uint X509_PKCS_7_ASN_ENCODING = 0x00010001;
        internal static readonly uint X509_ASN_ENCODING = 0x00000001;

        internal static readonly string MS_ENHANCED_PROV = StringTable.Get(6876);
        internal static readonly uint PROV_RSA_AES = 24u;
        internal static readonly string MS_ENH_RSA_AES_PROV = StringTable.Get(6830);

        internal static readonly uint CERT_FIND_ANY = 0u;
        internal static readonly uint CERT_FIND_SUBJECT_STR = 0x00080007;
        internal static readonly uint CERT_SYSTEM_STORE_CURRENT_USER = 0x00010000;
        internal static readonly uint CERT_FIND_SUBJECT_NAME = 0x00020007;
        internal static readonly int CERT_STORE_OPEN_EXISTING_FLAG = 0x00004000;
        internal static readonly uint CERT_STORE_READONLY_FLAG = 0x00008000;
        internal static readonly uint CERT_CLOSE_STORE_CHECK_FLAG = 2u;
        internal static readonly uint CRYPT_DELETEKEYSET = 16u;
        internal static readonly uint CRYPT_E_NOT_FOUND = 0x80092004;
        internal static readonly uint CALG_SHA_256 = 0x0000800C;
        internal static readonly uint CALG_MD5 = 0x00008003;

        internal static readonly string szOID_1 = StringTable.Get(6929);
        internal static readonly string szOID_2 = StringTable.Get(7672);
        internal static readonly string szOID_3 = StringTable.Get(7650);
        internal static readonly string szOID_4 = StringTable.Get(7645);
        internal static readonly string szOID_5 = StringTable.Get(6683);
        internal static readonly string szOID_6 = StringTable.Get(6668);
        internal static readonly string szOID_7 = StringTable.Get(6900);
        internal static readonly string szOID_8 = StringTable.Get(7536);
        internal static readonly string szOID_9 = StringTable.Get(7525);
        internal static readonly string szOID_10 = StringTable.Get(7511);
        internal static readonly string szOID_11 = StringTable.Get(7605);
        internal static readonly string szOID_12 = StringTable.Get(7582);
        internal static readonly string szOID_13 = StringTable.Get(7559);
        internal static readonly string szOID_14 = StringTable.Get(7480);
        internal static readonly string szOID_15 = StringTable.Get(7459);
        internal static readonly string szOID_16 = StringTable.Get(7446);
        internal static readonly string szOID_17 = StringTable.Get(7618);

        /// <summary>
        /// Small integers cast to IntPtr identify predefined structure types for CryptEncodeObject,
        /// in place of a string pointer.
        /// </summary>
        internal static readonly IntPtr PKCS_RSA_SSA_PSS_PARAMETERS = new IntPtr(75);
        internal static readonly IntPtr PKCS_RSAES_OAEP_PARAMETERS = new IntPtr(76);

        internal static readonly uint CMSG_SIGNED = 2u;
        internal static readonly uint CMSG_ENVELOPED = 3u;
        internal static readonly uint CMSG_DATA = 1u;
        internal static readonly uint CMSG_TYPE_PARAM = 1u;

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CryptMsgOpenToEncode(
             UInt32 dwMsgEncodingType,
             UInt32 dwFlags,
             UInt32 dwMsgType,
             IntPtr pvMsgEncodeInfo,
             IntPtr pszInnerContentObjID,
             IntPtr pStreamInfo);

        /// <summary>
        /// Returns the encoded length, and zero on failure; read the last Win32 error in that case.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern UInt32 CryptMsgCalculateEncodedLength(
            UInt32 dwMsgEncodingType,
            UInt32 dwFlags,
            UInt32 dwMsgType,
            IntPtr pvMsgEncodeInfo,
            IntPtr pszInnerContentObjID,
            UInt32 cbData);


        /// <summary>
        /// fFinal must be true on the last update call. Results of CryptMsgGetParam are complete
        /// only after that call.
        /// </summary>
        [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptMsgUpdate(
            IntPtr hCryptMsg,
            byte[] pbData,
            UInt32 cbData,
            bool fFinal);

        /// <summary>
        /// Same two-call pattern: pass IntPtr.Zero for pvData to get the size in pcbData, then call
        /// again with a buffer of that size.
        /// </summary>
        [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptMsgGetParam(
            IntPtr hCryptMsg,
            uint dwParamType,
            uint dwIndex,
            IntPtr pvData,
            ref uint pcbData
            );

        [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptMsgClose(IntPtr hCryptMsg);

        /// <summary>
        /// szPassword is a pointer to a wide string. The returned store handle must be closed with
        /// CertCloseStore.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr PFXImportCertStore(ref CRYPTOAPI_BLOB pfx, IntPtr szPassword, UInt32 dwFlags);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CertCloseStore(IntPtr hCertStore, UInt32 dwFlags);

        /// <summary>
        /// The returned context must be released with CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CertCreateCertificateContext(uint dwCertEncodingType, IntPtr pbCertEncoded, uint cbCertEncoded);

        /// <summary>
        /// When iterating, pass the previous result as pPrevCertContext. The API frees that
        /// context, so the caller must not free it as well.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CertFindCertificateInStore(
            IntPtr hCertStore,
            uint dwCertEncodingType,
            uint dwFindFlags,
            uint dwFindType,
            IntPtr pvFindPara,
            IntPtr pPrevCertContext);

        /// <summary>
        /// This overload passes the blob by pointer. The other overload takes a pointer that the
        /// caller prepares.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CertFindCertificateInStore(
            IntPtr hCertStore,
            uint dwCertEncodingType,
            uint dwFindFlags,
            uint dwFindType,
            in CRYPTOAPI_BLOB pvFindPara,
            IntPtr pPrevCertContext);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CertFindChainInStore(
            IntPtr hCertStore,
            uint dwCertEncodingType,
            uint dwFindFlags,
            uint dwFindType,
            IntPtr FindPara,
            IntPtr pPrevChainContext);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CertCompareCertificate(
            uint dwCertEncodingType,
            IntPtr pCertInfo1,
            IntPtr pCertInfo2);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        /// <summary>
        /// Each duplicated context adds a reference, which needs a matching
        /// CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CertDuplicateStore(IntPtr hCertStore);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CertOpenStore(
            IntPtr lpszStoreProvider,
            UInt32 dwMsgAndCertEncodingType,
            IntPtr hCryptProv,
            UInt32 dwFlags,
            IntPtr pvPara);


        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CertGetCertificateContextProperty(IntPtr pCertContext,
            UInt32 dwPropId,
            IntPtr pvData,
            ref UInt32 pcbData);

        /// <summary>
        /// The wide-char variant, declared with CharSet.Unicode, so szSubSystemProtocol must point
        /// to a UTF-16 string.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CertOpenSystemStoreW(
            IntPtr hProv,
            IntPtr szSubSystemProtocol);

        /// <summary>
        /// pdwFlags is both input and output: verification flags go in, and the flags that failed
        /// come back.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CertGetIssuerCertificateFromStore(
            IntPtr hCertStore,
            IntPtr pSubjectContext,
            IntPtr pPrevIssuerContext,
            ref uint pdwFlags);


        /// <summary>
        /// pfCallerFreeProv is passed as IntPtr. When it is IntPtr.Zero, the caller gets no report
        /// of whether it must release phCryptProv.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptAcquireCertificatePrivateKey(
            IntPtr pCert,
            UInt32 dwFlags,
            IntPtr pvParameters,
            ref IntPtr phCryptProv,
            ref UInt32 pdwKeySpec,
            IntPtr pfCallerFreeProv);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptEncodeObject(
            UInt32 dwCertEncodingType,
            IntPtr lpszStructType,
            IntPtr pvStructInfo,
            IntPtr pbEncoded,
            ref UInt32 pcbEncoded);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptDecodeObject(
            UInt32 dwCertEncodingType,
            IntPtr lpszStructType,
            IntPtr pbEncoded,
            UInt32 cbEncoded,
            UInt32 dwFlags,
            IntPtr pvStructInfo,
            ref UInt32 pcbStructInfo);

        /// <summary>
        /// csz counts characters, not bytes. Call with psz set to IntPtr.Zero to get the required
        /// length, which includes the terminating null.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern UInt32 CertNameToStrW(
            uint dwCertEncodingType,
            IntPtr pName,
            UInt32 dwStrType,
            IntPtr psz,
            uint csz);

        /// <summary>
        /// Field order and types must match the native CRYPT_SIGN_MESSAGE_PARA exactly, because it
        /// is passed by ref with default sequential layout. Set cbSize to Marshal.SizeOf of this
        /// struct before the call.
        /// </summary>
        internal struct CRYPT_SIGN_MESSAGE_PARA
        {
            internal UInt32 cbSize;
            internal UInt32 dwMsgEncodingType;
            internal IntPtr pSigningCert;
            internal CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            internal IntPtr pvHashAuxInfo;
            internal UInt32 cMsgCert;
            internal IntPtr rgpMsgCert;
            internal UInt32 cMsgCrl;
            internal IntPtr rgpMsgCrl;
            internal UInt32 cAuthAttr;
            internal IntPtr rgAuthAttr;
            internal UInt32 cUnauthAttr;
            internal IntPtr rgUnauthAttr;
            internal UInt32 dwFlags;
            internal UInt32 dwInnerContentType;
            internal CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
            internal IntPtr pvHashEncryptionAuxInfo;
        }

        /// <summary>
        /// For a size query, pass null for pbSignedBlob. The required size comes back in
        /// pcbSignedBlob; then call again with a buffer of that size.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptSignMessage(
            ref CRYPT_SIGN_MESSAGE_PARA pSignPara,
            bool fDetachedSignature,
            UInt32 cToBeSigned,
            IntPtr[] rgpbToBeSigned,
            UInt32[] rgcbToBeSigned,
            [In, Out] byte[] pbSignedBlob,
            ref uint pcbSignedBlob);

        //
        //  S/MIME enveloped-data encoding.
        //
        internal struct CRYPT_ENCRYPT_MESSAGE_PARA
        {
            internal UInt32 cbSize;
            internal UInt32 dwMsgEncodingType;
            internal IntPtr hCryptProv;
            internal CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
            internal IntPtr pvEncryptionAuxInfo;
            internal UInt32 dwFlags;
            internal UInt32 dwInnerContentType;
        }

        /// <summary>
        /// Uses the same null-buffer size query as CryptSignMessage. rgpRecipientCert holds
        /// CERT_CONTEXT pointers, and cRecipientCert must equal the array length.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptEncryptMessage(
            ref CRYPT_ENCRYPT_MESSAGE_PARA Encryptparam,
            UInt32 cRecipientCert,
            IntPtr[] rgpRecipientCert,
            byte[] pbToBeEncrypted,
            UInt32 cbToBeEncrypted,
            [In, Out] byte[] pbEncryptedBlob,
            ref UInt32 pcbEncryptedBlob);


        /*
            These are the CryptAcquireContext(W/A) Function.
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        internal static extern bool CryptAcquireContextA(
            ref IntPtr phProv, // Reference to handle of a Cryptographic Service Provider (CSP)
                               // [out] crypt32.dll will create space in memory while loading hProv with the handle of a Cryptographic Service Provider.
            string pszContainer, // Name of Key Container
                                 // [in] The pszContainer parameter can be NULL (or point to an empty string) to use the default
                                 // container name.
            string pszProvider,  // Name of Cryptographic Service Provider.
                                 // [in] The pszProvider parameter can be NULL (or point to an empty string) to use
                                 // a default provider.
            uint dwProvType, // Type of Provider to acquire
            // [in] Specifies the type of cryptographic service provider (CSP) to be acquired
            uint dwFlags
            // [in] Flags values.
        );

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CryptAcquireContextW(
            ref IntPtr phProv, // Reference to handle of a Cryptographic Service Provider (CSP)
                               // [out] crypt32.dll will create space in memory while loading hProv with the handle of a Cryptographic Service Provider.
            IntPtr pszContainer, // Name of Key Container
                                 // [in] The pszContainer parameter can be NULL (or point to an empty string) to use the default
                                 // container name.
            IntPtr pszProvider,  // Name of Cryptographic Service Provider.
                                 // [in] The pszProvider parameter can be NULL (or point to an empty string) to use
                                 // a default provider.
            uint dwProvType, // Type of Provider to acquire
            // [in] Specifies the type of cryptographic service provider (CSP) to be acquired
            uint dwFlags
            // [in] Flags values.
        );

        /*
            This is the CryptReleaseContext Function.

            The CryptReleaseContext function releases the handle of a 
            cryptographic service provider (CSP) and a key container.
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptReleaseContext(
            IntPtr hProv,
            // [in] Handle of the cryptographic service provider (CSP) to be released. 
            uint dwFlags
            // [in] Reserved for future use. Must be zero.
        );

        /*
            the CryptCreateHash Function.

            The CryptCreateHash function initiates the hashing of a stream of data. 
            This function creates and returns to the calling application a handle to a 
            Cryptography API (CryptoAPI) hash object.
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptCreateHash(
            IntPtr hProv,
            // [in] Handle of the cryptographic service provider (CSP).
            uint Algid,
            // [in] Identifier of the hash algorithm to use.
            IntPtr hKey,
            // Handle of an optional key to use for a keyed hash algorithm.
            // This key must have been a session key, generated by
            // using the CryptGenKey function, imported by using the CryptImportKey function,
            // or derived by using the CryptDeriveKey function.
            // Set this variable to 0 if the function is not being used with
            // hash algorithms that require a session key.
            uint dwFlags,
            // [in] Flag values. 
            ref IntPtr phHash
            // Handle to the new hash object. This handle is used in calls to
            // CryptHashData, CryptHashSessionKey,
            // CryptSignHash, CryptVerifySignature, and
            // CryptDestroyHash.
        );

        /*
            the CryptHashData Function.

            The "CryptHashData" function adds data to a specified hash object.
            This function can be called repeatedly to hash data from several 
            buffers. It is equivalent to concatenating the buffers into a 
            single buffer and then hashing the content of that buffer.
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptHashData(
            IntPtr hHash,
            IntPtr pbData,
            // Pointer to a byte buffer containing the data to be added to the hash object.
            uint dwDataLen,
            // Number of bytes of data to be added.
            uint dwFlags
            // Flags values.
        );

        /*
            the CryptHashData Function.

            The "CryptHashData" function adds data to a specified hash object.
            This function can be called repeatedly to hash data from several 
            buffers. It is equivalent to concatenating the buffers into a 
            single buffer and then hashing the content of that buffer.
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptHashData(
            IntPtr hHash,
            byte[] pbData,
            // byte array containing the data to be added to the hash object.
            uint dwDataLen,
            // Number of bytes of data to be added.
            uint dwFlags
            // Flags values.
        );

        /*
            the CryptSignHash Function.

            This function retrieves a signature generated with a hash object.
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptSignHash(
            IntPtr hHash,
            // [in] Handle of the hash object for which to retrieve a signature.
            uint dwKeySpec,
            // [in] Private key that is used to sign the content identified by hHash.
            // This parameter can be one of the following values.
            // ---------------------------------------------------------------
            // Value				Meaning
            // AT_KEYEXCHANGE		Key pair is a key exchange key.
            // AT_SIGNATURE			Key pair is a signature key. 
            // ---------------------------------------------------------------
            // AT_KEYEXCHANGE is typically used for key exchange and encrypting
            // session keys, while AT_SIGNATURE is used only for signing messages.
            // The types of key exchange keys and signature keys that can be used
            // are determined by the cryptographic service provider (CSP)
            // in use.
            IntPtr hPubKey,
            // This parameter should be NULL.
            uint dwFlags,
            // [in] Flags values. Use one of these provided flags.
            IntPtr pbSignature,
            // [in] The location to store the signature. This parameter is
            // set to NULL to determine the length of data when setting the
            // value for pdwSigLen in a call to this function in order to obtain a data buffer.
            ref uint pdwSigLen
        /*
            [in, out] The size, in bytes, of the data buffer pointed to by the
            pbSignature parameter. When the function returns, the word is
            set to the number of bytes of data actually stored in the buffer. If
            pbSignature is NULL, this parameter is set when the function returns to the
            size of the buffer required to hold the signature. This parameter's
            value can then be used in a call to this function in order to obtain a data buffer.
        */
        );

        /*
            the CryptDestroyHash Function.

            The CryptDestroyHash function destroys the hash object referenced by the hash parameter.
            After a hash object has been destroyed, it can no longer be used.
            In addition, all subsequent attempts to use this handle fail.
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptDestroyHash(IntPtr hHash);

        /*
            the CryptGetHashParam Function.

            Call the CryptGetHashParam function to retrieve the value from
            a hash object. 
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptGetHashParam(
            IntPtr hHash,
            uint dwParam,
            byte[] pbData,
            ref uint pdwDataLen,
            uint dwFlags
        // Note: For all hash values except HP_ALGID , dwFlags must be 0. For HP_ALGID, dwFlags should be set to the byte order of the caller.
        );

        /*
            the CryptDestroyKey Function.

            This function releases the handle referenced by the hKey parameter.
            After a handle has been released, it can no longer be used.
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptDestroyKey(nuint hKey);

        /*
            the CryptImportKey Function.

            This function transfers a cryptographic key from a key BLOB into a 
            cryptographic service provider (CSP).
            Depending on the value specified for the dwBlobType parameter, 
            this function can be used to import the key from:
            1. a PLAINTEXTKEYBLOB structure, 
            2. public key BLOB,
            3. simple BLOB, 
            4. a Microsoft Software Key BLOB.
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptImportKey(
            IntPtr hProv,
            byte[] pbData,
            uint dwDataLen,
            nuint hPubKey,
            uint dwFlags,
            ref nuint phKey
        );

        /*
            the CryptGetUserKey Function.

            Call CryptGetUserKey to retrieve a handle to one of the two 
            permanent user key-pairs: the key-exchange key or the signature key.
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptGetUserKey(
            IntPtr hProv,
            uint dwKeySpec,
            ref nuint phUserKey
        );

        /*
            the CryptExportKey Function.

            The CryptExportKey function exports a cryptographic key or 
            a key pair from a cryptographic service provider (CSP) in a secure manner.
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptExportKey(
            nuint hKey,
            nuint hExpKey,
            uint dwBlobType,
            uint dwFlags,
            [In, Out] byte[] pbData,
            ref uint pdwDataLen);

        /// <summary>
        /// Overload that takes managed strings. The marshaller passes null for a null string, which
        /// selects the default container or provider.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptAcquireContextW(
            ref IntPtr phProv,
            string pszContainer,
            string pszProvider,
            uint dwProvType,
            uint dwFlags);

        /// <summary>
        /// Returns zero on success, otherwise an error code such as a DNS_ERROR value. Release a
        /// non-zero ppQueryResults with DnsRecordListFree.
        /// </summary>
        [DllImport("Dnsapi", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int DnsQuery_W(
                                    IntPtr pszName,  // pointer to name to query
                                    DNS_TYPE wType,     // type of the query
                                    DNS_QUERY_OPTIONS fOptions, // options
                                    IntPtr pExtra, // contains DNS server IP address
                                    ref IntPtr ppQueryResults,  // resulting records
                                    IntPtr pReserved   // reserved for future use
            );

        // Frees a list of DNS records.
        // VOID WINAPI DnsRecordListFree( IN OUT PDNS_RECORD pRecordList, IN DNS_FREE_TYPE FreeType );
        [DllImport("Dnsapi", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void DnsRecordListFree(
                                    IntPtr pRecordList,
                                    int freetype
            );

        /// <summary>
        /// Runs CryptEncodeObject twice: the first call passes a null buffer so the API reports the
        /// size it needs in cbSize, and the second call fills a buffer of that size. Throws
        /// Win32Exception built from the last Win32 error if either call fails.
        /// </summary>
        internal static byte[] EncodeObject(IntPtr StructInfo, IntPtr StructType)
        {
            byte[] retbyte = null;
            IntPtr param = IntPtr.Zero;
            uint cbSize = 0;
            try
            {
                bool flag1 = CryptEncodeObject(X509_PKCS_7_ASN_ENCODING, StructType, StructInfo, param, ref cbSize);
                if (!flag1)
                {
                    throw new Win32Exception();
                }

                // Allocates one byte more than the reported size. The second call may write back a
                // smaller cbSize than the first, so the copy below uses the final cbSize and not
                // the allocation size.
                param = Marshal.AllocHGlobal((int)cbSize + 1);

                flag1 = CryptEncodeObject(X509_PKCS_7_ASN_ENCODING, StructType, StructInfo, param, ref cbSize);
                if (!flag1)
                {
                    throw new Win32Exception();
                }

                // The result array is sized from cbSize as updated by the second call, so it holds
                // exactly the encoded bytes. If the reported size is zero the method returns an
                // empty array.
                byte[] encoded = new byte[cbSize];
                Marshal.Copy(param, encoded, 0, encoded.Length);
                retbyte = encoded;
            }
            finally
            {
                // The unmanaged buffer is freed on both the success path and the throw path. Every
                // exception leaves through here before the caller sees it.
                if (param != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(param);
                    param = IntPtr.Zero;
                }
            }

            // The method can only reach this line with a filled array, because both failure paths
            // throw, so the return value is never null.
            return retbyte;
        }

        // Win32 function to get the last error
        internal static int GetLastWin32Error()
        {
            return Marshal.GetLastWin32Error();
        }

        public struct CRYPT_OBJID_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

        public struct CRYPTOAPI_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// cbData is int here but uint in CRYPTOAPI_BLOB. Both are 32-bit, so the native layout is
        /// the same; only the sign differs on the managed side.
        /// </summary>
        public struct CRYPT_DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        public struct CRYPT_ATTRIBUTE
        {
            public IntPtr pszObjId;
            public uint cValue;
            public IntPtr rgValue;
        }

        /// <summary>
        /// pszObjId is marshalled as a string, so the struct is not blittable. Copies made with
        /// Marshal.StructureToPtr allocate native strings that must be released with
        /// Marshal.DestroyStructure.
        /// </summary>
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            public string pszObjId;
            public CRYPT_OBJID_BLOB Parameters;
        }

        public struct CRYPT_MASK_GEN_ALGORITHM
        {
            public string pszObjId;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
        }

        public struct CRYPT_PSOURCE_ALGORITHM
        {
            private string pszObjId;
            private CRYPT_ALGORITHM_IDENTIFIER EncodingParameters;
        }

        public struct CRYPT_RSAES_OAEP_PARAMETERS
        {
            private CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            private CRYPT_MASK_GEN_ALGORITHM MaskGenAlgorithm;
            private CRYPT_PSOURCE_ALGORITHM PSourceAlgorithm;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CERT_ISSUER_SERIAL_NUMBER
        {
            public CRYPT_DATA_BLOB Issuer;
            public CRYPT_DATA_BLOB SerialNumber;
        }

        /// <summary>
        /// All three members share offset 0, so writing one overwrites the others.
        /// CERT_ID.dwIdChoice says which member the native side will read.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
        internal struct CERT_ID_UNION
        {
            [FieldOffset(0)]
            internal CERT_ISSUER_SERIAL_NUMBER IssuerSerialNumber;
            [FieldOffset(0)]
            internal CRYPT_DATA_BLOB KeyId;
            [FieldOffset(0)]
            internal CRYPT_DATA_BLOB HashId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CERT_ID
        {
            public uint dwIdChoice;
            public CERT_ID_UNION Value;
        }

        public struct CMSG_ENVELOPED_ENCODE_INFO
        {
            public uint cbSize;
            public IntPtr hCryptProv;
            public CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
            public IntPtr pvEncryptionAuxInfo;
            public uint cRecipients;
            public IntPtr rgpRecipients;
            public IntPtr rgCmsRecipients;
            public uint cCertEncoded;
            public IntPtr rgCertEncoded;
            public uint cCrlEncoded;
            public IntPtr rgCrlEncoded;
            public uint cAttrCertEncoded;
            public IntPtr rgAttrCertEncoded;
            public uint cUnprotectedAttr;
            public IntPtr rgUnprotectedAttr;
        }

        public struct CMSG_RECIPIENT_ENCODE_INFO
        {
            public uint dwRecipientChoice;
            public CMSG_RECIPIENT_ENCODE_INFO_UNION Value;
        }

        /// <summary>
        /// The recipient union holds a single pointer; dwRecipientChoice in the outer struct says
        /// which kind of recipient info that pointer refers to.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct CMSG_RECIPIENT_ENCODE_INFO_UNION
        {
            [FieldOffset(0)]
            public IntPtr pKeyTrans;
            [FieldOffset(0)]
            public IntPtr pKeyAgree;
            [FieldOffset(0)]
            public IntPtr pMailList;
        }

        public struct CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO
        {
            public uint cbSize;
            public CRYPT_ALGORITHM_IDENTIFIER KeyEncryptionAlgorithm;
            public IntPtr pvKeyEncryptionAuxInfo;
            public nuint hCryptProv;
            public CRYPT_BIT_BLOB RecipientPublicKey;
            public CERT_ID RecipientId;
        }

        public struct CRYPT_KEY_PROV_INFO
        {
            public IntPtr pwszContainerName;
            public IntPtr pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        public struct CERT_CONTEXT
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        public struct CERT_INFO
        {
            public uint dwVersion;
            public CRYPT_DATA_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPT_DATA_BLOB Issuer;
            public FILETIME NotBefore;
            public FILETIME NotAfter;
            public CRYPT_DATA_BLOB Subject;
            public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
            public CRYPT_BIT_BLOB IssuerUniqueId;
            public CRYPT_BIT_BLOB SubjectUniqueId;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        /// <summary>
        /// The native field is a DWORD length; int has the same size, so the layout still matches.
        /// </summary>
        public struct CRYPT_BIT_BLOB
        {
            public int cbData;
            public IntPtr pbData;
            public uint cUnusedBits;
        }

        public struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }

        public struct CERT_PUBLIC_KEY_INFO
        {
            public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            public CRYPT_BIT_BLOB PublicKey;
        }

        /// <summary>
        /// The DNS record layouts come in 64-bit and 32-bit forms because pointer width moves every
        /// field after pNext and pName. A reader must pick the form that matches IntPtr.Size, or
        /// the fields will be misread.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DNS_RECORD_HEADER64
        {
            [FieldOffset(0)]
            public IntPtr pNext;
            [FieldOffset(8)]
            public IntPtr pName;
            [FieldOffset(16)]
            public short wType;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct DNS_RECORD_HEADER32
        {
            [FieldOffset(0)]
            public IntPtr pNext;
            [FieldOffset(4)]
            public IntPtr pName;
            [FieldOffset(8)]
            public short wType;
        }

        /// <summary>
        /// Full 64-bit record with explicit offsets. The A, CNAME, TXT, MX and SRV members overlap
        /// at offset 32 because they are alternative views of the same data area, and wType decides
        /// which view is valid.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DNS_RECORD64
        {
            [FieldOffset(0)]
            public IntPtr pNext;
            [FieldOffset(8)]
            public IntPtr pName;
            [FieldOffset(16)]
            public short wType;
            [FieldOffset(18)]
            public short wDataLength;
            [FieldOffset(20)]
            public uint flags;
            [FieldOffset(24)]
            public uint dwTtl;
            [FieldOffset(28)]
            public uint dwReserved;
            /// <summary>
            /// Per-type data starts at 32: two 8-byte pointers, then wType and wDataLength (2 bytes
            /// each), then flags, dwTtl and dwReserved (4 bytes each), giving 16 + 4 + 12 = 32.
            /// </summary>
            [FieldOffset(32)]
            public uint A_IpAddress;
            [FieldOffset(32)]
            public IntPtr CNAME_pNameHost;
            [FieldOffset(32)]
            public uint TXT_dwStringCount;
            /// <summary>
            /// TXT_pStringArray starts at 40, the 8-byte aligned offset after the 4-byte string
            /// count.
            /// </summary>
            [FieldOffset(40)]
            public IntPtr TXT_pStringArray;
            [FieldOffset(32)]
            public IntPtr MX_pNameExchange;
            /// <summary>
            /// MX_wPreference sits at 40, after the 8-byte MX_pNameExchange pointer at 32.
            /// </summary>
            [FieldOffset(40)]
            public ushort MX_wPreference;
            [FieldOffset(42)]
            public ushort MX_Pad;
            [FieldOffset(32)]
            public IntPtr SRV_pNameTarget;
            [FieldOffset(40)]
            public short SRV_wPriority;
            [FieldOffset(42)]
            public short SRV_wWeight;
            [FieldOffset(44)]
            public short SRV_wPort;
            [FieldOffset(46)]
            public short SRV_Pad;
        }

        /// <summary>
        /// Full 32-bit record with the same field order as DNS_RECORD64, but with 4-byte pointers.
        /// Per-type data therefore starts at 24: 8 + 4 + 12 = 24.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DNS_RECORD32
        {
            [FieldOffset(0)]
            public IntPtr pNext;
            [FieldOffset(4)]
            public IntPtr pName;
            [FieldOffset(8)]
            public short wType;
            [FieldOffset(10)]
            public short wDataLength;
            [FieldOffset(12)]
            public uint flags;
            [FieldOffset(16)]
            public uint dwTtl;
            [FieldOffset(20)]
            public uint dwReserved;
            [FieldOffset(24)]
            public uint A_IpAddress;
            [FieldOffset(24)]
            public IntPtr CNAME_pNameHost;
            [FieldOffset(24)]
            public uint TXT_dwStringCount;
            [FieldOffset(28)]
            public IntPtr TXT_pStringArray;
            [FieldOffset(24)]
            public IntPtr MX_pNameExchange;
            /// <summary>
            /// On 32-bit builds MX_wPreference and the SRV numbers follow a 4-byte pointer, so they
            /// start at 28 instead of 40.
            /// </summary>
            [FieldOffset(28)]
            public ushort MX_wPreference;
            [FieldOffset(30)]
            public ushort MX_Pad;
            [FieldOffset(24)]
            public IntPtr SRV_pNameTarget;
            [FieldOffset(28)]
            public short SRV_wPriority;
            [FieldOffset(30)]
            public short SRV_wWeight;
            [FieldOffset(32)]
            public short SRV_wPort;
            [FieldOffset(34)]
            public short SRV_Pad;
        }

        /// <summary>
        /// Results in the 9001–9018 range are server response codes reported through DnsQuery_W's
        /// return value.
        /// </summary>
        private enum DNS_ERROR : int
        {
            ERROR_SUCCESS = 0,
            DNS_ERROR_RCODE_FORMAT_ERROR = 9001,
            DNS_ERROR_RCODE_SERVER_FAILURE = 9002,
            DNS_ERROR_RCODE_NAME_ERROR = 9003,
            DNS_ERROR_RCODE_NOT_IMPLEMENTED = 9004,
            DNS_ERROR_RCODE_REFUSED = 9005,
            DNS_ERROR_RCODE_YXDOMAIN = 9006,
            DNS_ERROR_RCODE_YXRRSET = 9007,
            DNS_ERROR_RCODE_NXRRSET = 9008,
            DNS_ERROR_RCODE_NOTAUTH = 9009,
            DNS_ERROR_RCODE_NOTZONE = 9010,
            DNS_ERROR_RCODE_BADSIG = 9016,
            DNS_ERROR_RCODE_BADKEY = 9017,
            DNS_ERROR_RCODE_BADTIME = 9018
        }

        private enum DNS_TYPE
        {
            DNS_TYPE_A = 0x0001,
            DNS_TYPE_CNAME = 0x0005,
            DNS_TYPE_MX = 0x000f,
            DNS_TYPE_SRV = 0x0021
        };

        /// <summary>
        /// Specifies the allowable character sets and string types for the query.
        /// </summary>
        private enum DNS_QUERY_OPTIONS
        {
            DNS_QUERY_STANDARD = 0x00000000,  /// Standard Query.
            DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 0x00000001,  /// Accepts truncated response.
            DNS_QUERY_USE_TCP_ONLY = 0x00000002,  /// When sending the query to a DNS server, use TCP only.
            DNS_QUERY_NO_RECURSION = 0x00000004,  /// Unacceptable response is a reference.
            DNS_QUERY_NO_LOCAL_NAME = 0x00000020,  /// Do not attempt a name in the local domain  for single-term.
            DNS_QUERY_NO_HOSTS_FILE = 0x00000040,  /// Do not search or connect to the HOSTS file.
            DNS_QUERY_NO_NETBT = 0x00000080,  /// Do not send a name connection service to Netbios.
            DNS_QUERY_NO_WIRE_QUERY = 0x00000010,  /// Query Response Using Cache Only (Resolver mode).
            DNS_QUERY_WIRE_ONLY = 0x00000100,  /// Do not Response Cache lookup before Query.
            DNS_QUERY_BYPASS_CACHE = 0x00000008,  /// No Cache Everytime Checks or Updates.
            DNS_QUERY_RETURN_MESSAGE = 0x00000200,  /// Requests the entire response message.
            DNS_QUERY_TREAT_AS_FQDN = 0x00001000,  /// Do not attach the search list.
            DNS_QUERY_DONT_RESET_TTL_VALUES = 0x00100000,  /// No Reset for PTR Record TTLs
            /// <summary>
            /// The unchecked cast is needed because 0xFF000000 exceeds int.MaxValue, and this
            /// enum's underlying type is int.
            /// </summary>
            DNS_QUERY_RESERVED = unchecked((int)0xFF000000)   /// Reserved.
        };
    }
}
