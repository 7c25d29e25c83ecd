using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

internal class CryptoNative
    {
        public struct CryptObjectIdBlob
        {
            public uint Length;
            public nint Data;
        }

        public struct CryptDataBlob
        {
            public uint Length;
            public nint Data;
        }

        /// <summary>
        /// CharSet.Auto marshals string fields as Unicode on Windows NT-family systems. Native
        /// structures that take an OID expect an ANSI pointer, so a string field that is marshalled
        /// directly must be checked for this.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CryptIntegerBlob
        {
            /// <summary>
            /// A signed length here, while the other blobs use uint. Values above int.MaxValue
            /// would read as negative.
            /// </summary>
            public int Length;
            public nint Data;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct HandleBuffer
        {
            public nint Handle;
            public uint Length;
            public nint Data;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CryptAlgorithmIdentifier
        {
            /// <summary>
            /// Marshalled as a pointer to an ANSI string, as the native structure expects.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string ObjectId;
            public CryptObjectIdBlob Parameters;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CryptSignMessageParameters
        {
            public uint Size;
            public uint MessageEncodingType;
            public nint SigningCertificate;
            public CryptAlgorithmIdentifier HashAlgorithm;
            public nint HashAuxInfo;
            public uint MessageCertificateCount;
            public nint MessageCertificates;
            public uint MessageCrlCount;
            public nint MessageCrls;
            public uint AuthenticatedAttributeCount;
            public nint AuthenticatedAttributes;
            public uint UnauthenticatedAttributeCount;
            public nint UnauthenticatedAttributes;
            public uint Flags;
            public uint InnerContentType;
            public CryptAlgorithmIdentifier HashEncryptionAlgorithm;
            public nint HashEncryptionAuxInfo;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct ObjectIdAlgorithm
        {
            public string ObjectId;
            public CryptAlgorithmIdentifier Algorithm;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PrivateObjectIdAlgorithm
        {
            private string objectId;
            private CryptAlgorithmIdentifier algorithm;
        }

        public struct AlgorithmSet
        {
            private CryptAlgorithmIdentifier algorithm;
            private ObjectIdAlgorithm objectIdAlgorithm;
            private PrivateObjectIdAlgorithm privateObjectIdAlgorithm;
        }

        public struct CryptEncryptMessageParameters
        {
            public uint Size;
            public uint MessageEncodingType;
            public nint CryptProvider;
            public CryptAlgorithmIdentifier ContentEncryptionAlgorithm;
            public nint EncryptionAuxInfo;
            public uint Flags;
            public uint InnerContentType;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CertIssuerSerialNumber
        {
            public CryptIntegerBlob Issuer;
            public CryptIntegerBlob SerialNumber;
        }

        /// <summary>
        /// The three members overlap at offset zero, so only the one picked by CertId.IdChoice is
        /// meaningful. The issuer-and-serial form is the largest member and so sets the union's
        /// size; writing KeyId or HashId overwrites the start of it.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
        internal struct CertIdValue
        {
            /// <summary>
            /// The field order and widths of these structures must match the native layouts
            /// exactly, because they are passed to crypt32 by pointer or by ref. Reordering,
            /// removing or retyping a field shifts every field after it.
            /// </summary>
            [FieldOffset(0)]
            internal CertIssuerSerialNumber IssuerSerialNumber;
            [FieldOffset(0)]
            internal CryptIntegerBlob KeyId;
            [FieldOffset(0)]
            internal CryptIntegerBlob HashId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CertId
        {
            /// <summary>
            /// Selects which member of Value is read. IssuerSerialNumberId (1) means
            /// IssuerSerialNumber is the valid member.
            /// </summary>
            public uint IdChoice;
            public CertIdValue Value;
        }

        public struct EnvelopedEncodeInfo
        {
            public uint Size;
            public nint CryptProvider;
            public CryptAlgorithmIdentifier ContentEncryptionAlgorithm;
            public nint EncryptionAuxInfo;
            public uint RecipientCount;
            public nint Recipients;
            public nint CmsRecipients;
            public uint CertificateCount;
            public nint Certificates;
            public uint CrlCount;
            public nint Crls;
            public uint AttributeCertificateCount;
            public nint AttributeCertificates;
            public uint UnprotectedAttributeCount;
            public nint UnprotectedAttributes;
        }

        public struct RecipientEncodeInfo
        {
            public uint RecipientChoice;
            public RecipientEncodeValue Recipient;
        }

        /// <summary>
        /// A pointer-sized union whose members share offset zero;
        /// RecipientEncodeInfo.RecipientChoice decides which one is read. KeyTransRecipient (1)
        /// pairs with KeyTransport.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct RecipientEncodeValue
        {
            [FieldOffset(0)]
            public nint KeyTransport;
            [FieldOffset(0)]
            public nint KeyAgreement;
            [FieldOffset(0)]
            public nint MailList;
        }

        public struct KeyTransRecipientEncodeInfo
        {
            public uint Size;
            public CryptAlgorithmIdentifier KeyEncryptionAlgorithm;
            public nint KeyEncryptionAuxInfo;
            /// <summary>
            /// Pointer-sized so that it tracks the process bitness, like the nint handles.
            /// </summary>
            public nuint CryptProvider;
            public CryptBitBlob RecipientPublicKey;
            public CertId RecipientId;
        }

        public struct NativeParameterBlock
        {
            public nint FirstPointer;
            public nint SecondPointer;
            public uint FirstValue;
            public uint SecondValue;
            public uint ThirdValue;
            public nint ThirdPointer;
            public uint FourthValue;
        }

        public struct CertContext
        {
            public uint CertificateEncodingType;
            public nint EncodedCertificate;
            public uint EncodedCertificateLength;
            public nint CertificateInfo;
            public nint CertificateStore;
        }

        public struct CertInfo
        {
            public uint Version;
            public CryptIntegerBlob SerialNumber;
            public CryptAlgorithmIdentifier SignatureAlgorithm;
            public CryptIntegerBlob Issuer;
            public FileTime NotBefore;
            public FileTime NotAfter;
            public CryptIntegerBlob Subject;
            public CertPublicKeyInfo SubjectPublicKeyInfo;
            public CryptBitBlob IssuerUniqueId;
            public CryptBitBlob SubjectUniqueId;
            public uint ExtensionCount;
            public nint Extensions;
        }

        public struct CryptBitBlob
        {
            /// <summary>
            /// UnusedBits counts the padding bits in the last byte. For example, a 2-byte blob with
            /// UnusedBits 4 carries 12 meaningful bits.
            /// </summary>
            public int Length;
            public nint Data;
            public uint UnusedBits;
        }

        /// <summary>
        /// A 64-bit time split into two 32-bit halves. The full value is HighDateTime * 2^32 +
        /// LowDateTime.
        /// </summary>
        public struct FileTime
        {
            public uint LowDateTime;
            public uint HighDateTime;
        }

        public struct CertPublicKeyInfo
        {
            public CryptAlgorithmIdentifier Algorithm;
            public CryptBitBlob PublicKey;
        }

#region Common Crypto  
        [DllImport("crypt32.dll", EntryPoint = "CryptMsgOpenToEncode", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint CryptMsgOpenToEncode
            (
            uint messageEncodingType,     // [in] Encoding type.
            uint flags,                   // [in] Flags.
            uint messageType,             // [in] Requested message type.
            nint messageEncodeInfo,       // [in] Pointer to parameters as appropriate for the message type.
            nint innerContentObjectId,    // [in] Optional inner content object identifier.
            nint streamInfo               // [in] Optional stream information.
            );

        [DllImport("crypt32.dll", EntryPoint = "CryptMsgCalculateEncodedLength", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint CryptMsgCalculateEncodedLength
            (
            uint messageEncodingType,  // [in] Encoding type.
            uint flags,                // [in] Flags.
            uint messageType,          // [in] Requested message type.
            nint messageEncodeInfo,    // [in] Pointer to parameters specific to 
                                       //      the message type.
            nint innerContentObjectId, // [in] Optional inner content object identifier.
            uint dataLength            // [in] Size of the content.
            );

        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgUpdate", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgUpdate
            (
            nint         message,      // [in] Cryptographic message handle.
            [In] byte[]  data,         // [in] Array of bytes to be added to the message.
            uint         dataLength,   // [in] Number of bytes to be added.
            bool         final         // [in] TRUE for the last update, FALSE otherwise.
            );

        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgGetParam", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgGetParam
            (
            nint         message,      // [in] Cryptographic message handle.
            uint parameterType,        // [in] Parameter type to be retrieved.
            uint              index,   // [in] Index of the parameter being retrieved.
            nint                 data, // [in] Pointer to the data. Its type depends 
                                       //      on the specified parameter.
            ref uint dataLength        // [in, out] Count of bytes stored in pvData.
            );

        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgClose", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgClose
            (
            nint         message       // [in] Cryptographic message handle.
            );

        [DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint PFXImportCertStore
            (
            ref CryptDataBlob pfx,  // [in] Pointer to a CRYPT_DATA_BLOB containing 
                                    //      the PKCS #12 packet.
            nint password,          // [in] Password used to decrypt the packet.
            uint flags              // [in] 0 or a combination of the available 
                                    //      PKCS #12 Flags
            );

        [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertCloseStore
            (
            nint certificateStore,     // [in] Store handle that is released.
            uint flags                 // [in] Close flags.
            );

        [DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint CertCreateCertificateContext
            (
            uint certificateEncodingType,    // [in] Certificate encoding type.
            nint encodedCertificate,         // [in] Pointer to the encoded certificate.
            uint encodedCertificateLength    // [in] Size of the encoded certificate.
            );

        [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint CertFindCertificateInStore
            (
            nint certificateStore,          // [in] Handle of the store to be searched.
            uint encodingType,     // [in] Bit-wise OR'ed set of message and encoding types.
            uint findFlags,   // [in] Find flags.
            uint findType,           // [in] Type of find operation to be performed.
            nint        findParameter,     // [in] Pointer to the data to be used for the search.
            nint previousCertificate  // [in] Handle of a previous certificate context.
            );

        /// <summary>
        /// This overload passes the blob by pointer, as the native parameter expects. It has the
        /// same entry point as the nint overload above, which takes a pointer the caller has
        /// already marshalled.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint CertFindCertificateInStore(
            nint certificateStore,
            uint encodingType,
            uint findFlags,
            uint findType,
            in CryptDataBlob findParameter,
            nint previousCertificate);

        [DllImport("crypt32.dll", EntryPoint = "CertFindChainInStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint CertFindChainInStore
            (
            nint certificateStore,   // [in] Handle of the store to be searched.
            uint encodingType,  // [in] Bit-wise OR'ed set of message and encoding types.
            uint findFlags,  // [in] Find flags.
            uint findType,    // [in] Type of find operation to be performed.
            nint findParameter,  // [in] Pointer to the data to be used for the search.
            nint previousChain  // [in] Handle of a previous chain context.
            );

        [DllImport("crypt32.dll", EntryPoint = "CertCompareCertificate", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertCompareCertificate
            (
            uint encodingType,     // [in] CertEncodingType Of Both Certificates
            nint firstCertificate,      // [in] Pointer to the first certificate information.
            nint secondCertificate        // [in] Pointer to the second certificate information.
            );

        [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertFreeCertificateContext
            (
            nint certificate
            );

        [DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint CertDuplicateCertificateContext
            (
            nint certificate
            );

        [DllImport("crypt32.dll", EntryPoint = "CertDuplicateStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint CertDuplicateStore
            (
            nint certificateStore     // [in] Handle of the store to be duplicated.
            );

        [DllImport("crypt32.dll", EntryPoint = "CertOpenStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint CertOpenStore
            (
            nint storeProvider,          // [in] Store provider to use.
            uint encodingType,   // [in] Message encoding type.
            nint cryptProvider,  // [in] Cryptographic provider handle.
            uint flags,   // [in] Flags that specify store's type and
            // attributes.
            nint parameter          // [in] Provider specific parameter.
            );

        [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertGetCertificateContextProperty
            (
            nint certificate,          // [in] Pointer to a certificate context.
            uint          propertyId,   // [in] Identifies the type of property to retrieve.
            nint                 data,      // [out] Pointer to a buffer to receive the property.
            ref uint dataLength  // [in, out] Indicates the size of the buffer, in bytes,
            // pointed to by pvData. If pvData is NULL, then, on
            // return, *pcbData contains the size, in bytes, of the
            // buffer required to receive the data.
            );

        /// <summary>
        /// Bound explicitly to the wide entry point, so storeName must point to a UTF-16 string.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertOpenSystemStoreW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint CertOpenSystemStore(
            nint cryptProvider,  // [in] Cryptographic provider handle.
            nint storeName  // [in] Pointer to a unicode string containing the store name.
            );

        [DllImport("crypt32.dll", EntryPoint = "CertGetIssuerCertificateFromStore", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint CertGetIssuerCertificateFromStore(
            nint certificateStore,          // [in] HCERTSTORE
            nint subjectCertificate,   // [in] pointer to a certificate context
            nint previousIssuer,
            ref uint flags // [in, out] verification flags
            );

        [DllImport("crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptAcquireCertificatePrivateKey
            (
            nint                 certificate,      // [in] Pointer to a certificate context for which to get 
                                              //the private key.
            uint                 flags,       // [in] Flags.
            nint                 reserved,      // [in] Reserved and must be 
                                              // NULL.
            ref nint cryptProviderOrKey, // [out] Pointer to where to return the HCRYPTPROV or HCRYPTKEY. 
                                              //This parameter is required and must be non-NULL.
            ref uint keySpec,      // [out] Pointer to a DWORD that receives the type of key.
            nint callerFreeProvider   // [out] Pointer to a flag that indicates if the returned HCRYPTPROV or HCRYPTKEY
                                              // needs to be freed.
            );

        [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptEncodeObject(
            uint encodingType,
            nint structType,
            nint structInfo,
            nint encoded,
            ref uint encodedLength
            );

        [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptDecodeObject(
            uint encodingType,
            nint structType,
            nint encoded,
            uint encodedLength,
            uint flags,
            nint structInfo,
            ref uint structInfoLength
            );


        /// <summary>
        /// Returns the number of characters written, including the terminator. Passing a zero text
        /// pointer with length 0 returns the required size.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertNameToStrW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint CertNameToStr
            (
             uint encodingType,
             nint name,
             uint stringType,
             nint text,
             uint textLength
            );

        /// <summary>
        /// signedBlob may be null with signedBlobLength 0 on a first call to get the required size,
        /// and then a buffer of that size is passed. The two arrays must each hold toBeSignedCount
        /// entries.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptSignMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptSignMessage(
            ref CryptSignMessageParameters signParameters,
            bool detachedSignature,
            uint toBeSignedCount,
            nint[] toBeSigned,
            uint[] toBeSignedLengths,
            [In, Out] byte[] signedBlob,
            ref uint signedBlobLength
            );

        /// <summary>
        /// Follows the same two-call sizing pattern as CryptSignMessage. recipientCertificates must
        /// hold recipientCount certificate context pointers.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptEncryptMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptEncryptMessage(
            ref CryptEncryptMessageParameters encryptParameters,
            uint recipientCount,
            nint[] recipientCertificates,
            byte[] toBeEncrypted,
            uint toBeEncryptedLength,
            [In, Out] byte[] encryptedBlob,
            ref uint encryptedBlobLength
            );
#endregion

#region Advapi32
        /// <summary>
        /// The A and W imports reach the same function with different string widths.
        /// CryptAcquireContextUnicode relies on CharSet.Auto resolving to Unicode to match the W
        /// entry point it names.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool CryptAcquireContextAnsi(
            ref nint cryptProvider,
            string container,
            string providerName,
            uint providerType,
            uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CryptAcquireContext(
            ref nint cryptProvider,
            nint container,
            nint providerName,
            uint providerType,
            uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptReleaseContext(
                nint cryptProvider,
                uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptCreateHash(
            nint cryptProvider,
            uint algorithmId,
            nint key,
            uint flags,
            ref nint hash
            );

        /// <summary>
        /// Two overloads bind the same export, one for unmanaged memory and one for a managed
        /// array. dataLength must not exceed the bytes that are actually available.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptHashData(
            nint hash,
            nint data,
            uint dataLength,
            uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptHashData(
            nint hash,
            byte[] data,
            uint dataLength,
            uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CryptSignHash", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptSignHash(
            nint hash,
            uint keySpec,
            nint description,
            uint flags,
            nint signature,
            ref uint signatureLength
            );

        [DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptDestroyHash(
            nint hash);

        [DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptGetHashParam(
            nint hash,
            uint parameter,
            byte[] data,
            ref uint dataLength,
            uint flags);
        /// <summary>
        /// Key handles are declared nuint here and in the import, export and user-key calls, while
        /// provider and hash handles are nint. They need casting when mixed.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptDestroyKey(
                nuint key);

        [DllImport("advapi32.dll", EntryPoint = "CryptImportKey", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptImportKey(
                nint cryptProvider,
                byte[] data,
                uint dataLength,
                nuint publicKey,
                uint flags,
                ref nuint key);

        [DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptGetUserKey(
            nint cryptProvider,
            uint keySpec,
            ref nuint userKey);

        [DllImport("advapi32.dll", EntryPoint = "CryptExportKey", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptExportKey(
            nuint key,
            nuint exportKey,
            uint blobType,
            uint flags,
            [In, Out] byte[] data,
            ref uint dataLength
            );

        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptAcquireContextUnicode(
            ref nint cryptProvider,
            string container,
            string providerName,
            uint providerType,
            uint flags);

        public static readonly uint PrivateKeyBlob = 7;
        public static readonly uint Exportable = 1;
        public static readonly uint UserProtected = 2;
        public static readonly uint NewKeySet = 8;
        public static readonly uint MachineKeySet = 32;
        public static readonly uint UserKeySet = 4096;
        /// <summary>
        /// Above int.MaxValue, so it fits only in the uint type used here.
        /// </summary>
        public static readonly uint VerifyContext = 0xF0000000;
        public static readonly uint KeySpecExchange = 1;
        public static readonly uint KeySpecSignature = 2;
        public static readonly uint X509Encoding = 1;
        public static readonly uint Pkcs7Encoding = 65536;
        /// <summary>
        /// Equal to X509Encoding | Pkcs7Encoding (1 + 65536).
        /// </summary>
        public static readonly uint MessageAndCertificateEncoding = 65537;
        public static readonly uint ProviderRsaFull = 1;
        public static readonly string BaseProviderName = "Microsoft Base Cryptographic Provider v1.0";
        public static readonly uint ProviderRsaAes = 24;
        public static readonly string EnhancedAesProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
        public static readonly uint FindAny = 0;
        public static readonly uint FindSubjectString = 524295;
        public static readonly uint FindSha1Hash = 65536;
        public static readonly uint FindSubjectName = 131079;
        /// <summary>
        /// Declared int, unlike the other flags, so it needs a cast before being combined with
        /// them.
        /// </summary>
        public static readonly int StoreOpenExisting = 16384;
        public static readonly uint StoreReadOnly = 32768;
        public static readonly uint OptionFlagA = 2;
        public static readonly uint OptionFlagB = 16;
        public static readonly uint StatusCodeA = 0x80020004;
        public static readonly uint AlgorithmSha256 = 32780;
        public static readonly uint AlgorithmMd5 = 32771;

        public static readonly string OidRc2Cbc = "1.2.840.113549.3.2";
        public static readonly string OidRc4 = "1.2.840.113549.3.4";
        public static readonly string OidDesCbc = "1.3.14.3.2.7";
        public static readonly string OidTripleDesCbc = "1.2.840.113549.3.7";
        public static readonly string OidAes128Cbc = "2.16.840.1.101.3.4.1.2";
        public static readonly string OidAes192Cbc = "2.16.840.1.101.3.4.1.22";
        public static readonly string OidAes256Cbc = "2.16.840.1.101.3.4.1.42";
        public static readonly string OidMd5 = "1.2.840.113549.2.5";
        public static readonly string OidSha1 = "1.3.14.3.2.26";
        public static readonly string OidSha256 = "2.16.840.1.101.3.4.2.1";
        public static readonly string OidSha384 = "2.16.840.1.101.3.4.2.2";
        public static readonly string OidSha512 = "2.16.840.1.101.3.4.2.3";
        public static readonly string OidRsaesOaep = "1.2.840.113549.1.1.7";
        public static readonly string OidMgf1 = "1.2.840.113549.1.1.8";
        public static readonly string OidPSpecified = "1.2.840.113549.1.1.9";
        public static readonly string OidRsassaPss = "1.2.840.113549.1.1.10";
        public static readonly string OidSigningTime = "1.2.840.113549.1.9.5";
        
        /// <summary>
        /// These are predefined structure ids, not pointers. They are passed where the native API
        /// takes either a structure id or an OID string pointer.
        /// </summary>
        public static readonly nint RsaSsaPssParameters = new IntPtr(75);
        public static readonly nint RsaesOaepParameters = new IntPtr(76);
        public static readonly uint SignedMessage = 2;

        public static readonly uint EnvelopedMessage = 3;
        public static readonly uint KeyTransRecipient = 1;

        public static readonly uint IssuerSerialNumberId = 1;

        /// <summary>
        /// Encodes a native structure into a new managed byte array using the combined X.509 and
        /// PKCS #7 encoding. structType is either a predefined structure id such as
        /// RsaSsaPssParameters or a pointer to an OID string; structInfo must point to unmanaged
        /// memory that matches it. Throws Win32Exception if either encoder call fails.
        /// </summary>
        public static byte[] EncodeObject(           nint                      structInfo,              nint structType)
				{
            // Zero on the first call makes the encoder report the size instead of writing any
            // data.
            nint buffer = System.IntPtr.Zero;
            uint size = 0;

            try
            {
                if (!CryptoNative.CryptEncodeObject(MessageAndCertificateEncoding, structType, structInfo, buffer, ref size))
                {
                    // Win32Exception with no arguments reads the last Win32 error, which is
                    // available because the import sets SetLastError; any managed call that
                    // touches the error code between the failure and this line would replace it.
                    throw new Win32Exception();
                }

                // The first call only measures: with a null output pointer CryptEncodeObject
                // writes the needed byte count into size. The second call fills the buffer and may
                // lower size, so only that final count is copied out.
                buffer = Marshal.AllocHGlobal((int)size + 1);
                if (!CryptoNative.CryptEncodeObject(MessageAndCertificateEncoding, structType, structInfo, buffer, ref size))
                {
                    throw new Win32Exception();
                }
                // The result is sized from the count returned by the second call, not the first,
                // because the encoder may report a smaller length once it has actually written the
                // data.
                byte[] result = new byte[(int)size];
                Marshal.Copy(buffer, result, 0, result.Length);
                return result;
            }
            finally
            {
                // The buffer stays unallocated if the sizing call fails, so it is freed only when
                // it was allocated; the finally block also runs when the second call throws, which
                // keeps the native memory from leaking on failure.
                if (buffer != System.IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                    buffer = System.IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// This returns the error saved by the runtime after the last P/Invoke marked SetLastError.
        /// Read it right after the failing call, before any other interop call changes the value.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }
    
#endregion
    }
