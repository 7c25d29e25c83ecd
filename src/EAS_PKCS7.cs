/*
 * Declares Windows CryptoAPI bindings (crypt32.dll and advapi32.dll) for certificate stores,
 * certificate contexts, CMS/PKCS#7 messages, key containers and hashing, along with the native
 * struct layouts they need and DnsQuery bindings with their record layouts. Three members have C#
 * bodies: EncodeObject, which runs CryptEncodeObject twice (once for the size, once to fill a
 * buffer) and returns a managed copy; GetLastError; and a CertFindCertificateInStore overload that
 * passes a blob by reference. Struct field order and offsets must match the native C definitions,
 * because the marshaler copies them field by field. Handles and contexts returned by the externs
 * are owned by the caller and must be released with the matching close, free or destroy function.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

/// <summary>
/// Static holder for the constants, externs and layouts. Every static readonly field below is set
/// during type initialization, so the first use of any static member also runs every
/// StringTable.Get call listed here.
/// </summary>
class EAS_PKCS7
{    
    /// <summary>
    /// Predefined store-provider IDs for CertOpenStore. Its lpszStoreProvider parameter is an
    /// IntPtr, so a caller passes one of these values as new IntPtr(value) instead of a string
    /// pointer.
    /// </summary>
    public static readonly uint CERT_STORE_PROV_FILENAME_A = 7;
    public static readonly uint CERT_STORE_PROV_MSG = 1;
    public static readonly uint CERT_STORE_PROV_MEMORY = 2;
    public static readonly uint CERT_STORE_PROV_FILENAME_W = 8;
    /// <summary>
    /// Key-set flags for PFXImportCertStore and CryptAcquireContext. They are single bits that can
    /// be OR'ed together; for example, CRYPT_USER_KEYSET | CRYPT_EXPORTABLE gives 0x1001.
    /// </summary>
    public static readonly uint CRYPT_MACHINE_KEYSET = 32;
    public static readonly uint CRYPT_USER_KEYSET = 0x00001000;
    /// <summary>
    /// With this flag, CryptAcquireContext gives a context without a persisted key container, which
    /// is enough for hashing and public-key work; the container name must then be null.
    /// </summary>
    public static readonly uint CRYPT_VERIFYCONTEXT = 0xF0000000;
    public static readonly uint CRYPT_EXPORTABLE = 1;
    public static readonly uint CRYPT_USER_PROTECTED = 2;
    public static readonly uint PROV_RSA_FULL = 1;
    /// <summary>
    /// Encoding-type bits. CRYPT32_X509_ASN_OR_NDR_ENCODING is PKCS_7_ASN_ENCODING |
    /// X509_ASN_ENCODING (0x00010000 | 0x1 = 0x00010001). EncodeObject always passes this combined
    /// value.
    /// </summary>
    public static readonly uint PKCS_7_ASN_ENCODING = 0x00010000;
    public static readonly uint CRYPT32_X509_ASN_OR_NDR_ENCODING = 0x00010001;
    public static readonly uint X509_ASN_ENCODING = 1;
    public static readonly string BCRYPT_SHA1_ALGORITHM = "SHA1";
    public static readonly uint PROV_RSA_AES = 24;
    public static readonly string MS_PRIMITIVE_PROVIDER = "Microsoft Primitive Provider";
    public static readonly uint CERT_FIND_ANY = 0;
    /// <summary>
    /// Find types for CertFindCertificateInStore. CERT_FIND_SHA1_HASH takes a CRYPT_DATA_BLOB, so
    /// it goes through the blob overload below; the subject-string types take a pointer to a
    /// Unicode string through the IntPtr overload.
    /// </summary>
    public static readonly uint CERT_FIND_SUBJECT_STR = 0x00080007;
    public static readonly uint CERT_FIND_SHA1_HASH = 0x00010000;
    public static readonly uint CERT_FIND_SUBJECT_NAME = 0x00020007;
    public static readonly int CERT_STORE_OPEN_EXISTING_FLAG = 0x00004000;
    public static readonly uint CERT_STORE_READONLY_FLAG = 0x00008000;
    /// <summary>
    /// Key spec that selects the signature key pair of a container, for use with CryptGetUserKey
    /// and CryptSignHash.
    /// </summary>
    public static readonly uint AT_SIGNATURE = 2;
    /// <summary>
    /// When passed to CryptAcquireContext, this flag deletes the named container instead of opening
    /// it, and the returned provider handle is not usable afterwards.
    /// </summary>
    public static readonly uint CRYPT_DELETEKEYSET = 16;
    /// <summary>
    /// An HRESULT value. The uint type keeps the high bit without a negative sign, so compare it
    /// against error codes cast to uint.
    /// </summary>
    public static readonly uint CRYPT_E_INVALID_MSG_TYPE = 0x80091004;
    /// <summary>
    /// ALG_ID values for CryptCreateHash. A CALG_SHA_256 hash needs a provider of type PROV_RSA_AES
    /// (24); a PROV_RSA_FULL (1) provider does not support it.
    /// </summary>
    public static readonly uint CALG_SHA_256 = 0x0000800C;
    public static readonly uint CALG_MD5 = 0x00008003;
    /// <summary>
    /// Looked up once at type initialization. If StringTable.Get throws, the runtime wraps the
    /// exception in a TypeInitializationException, and every later use of this class fails.
    /// </summary>
    public static readonly string StringValue1 = StringTable.Get(12331);
    public static readonly string StringValue2 = StringTable.Get(12635);
    public static readonly string StringValue3 = StringTable.Get(12616);
    public static readonly string StringValue4 = StringTable.Get(12603);
    public static readonly string StringValue5 = StringTable.Get(12291);
    public static readonly string StringValue6 = StringTable.Get(12532);
    public static readonly string StringValue7 = StringTable.Get(12508);
    public static readonly string StringValue8 = StringTable.Get(14258);
    public static readonly string StringValue9 = StringTable.Get(14247);
    public static readonly string StringValue10 = StringTable.Get(14225);
    public static readonly string StringValue11 = StringTable.Get(14150);
    public static readonly string StringValue12 = StringTable.Get(14305);
    public static readonly string StringValue13 = StringTable.Get(14287);
    public static readonly string StringValue14 = StringTable.Get(12410);
    public static readonly string StringValue15 = StringTable.Get(12397);
    public static readonly string StringValue16 = StringTable.Get(12353);
    public static readonly string StringValue17 = StringTable.Get(12312);
    /// <summary>
    /// Predefined struct-type IDs for CryptEncodeObject and CryptDecodeObject. The native
    /// lpszStructType accepts either an OID string pointer or a small integer in pointer form,
    /// which is why these are IntPtr values rather than strings.
    /// </summary>
    public static readonly System.IntPtr PKCS_RSA_SSA_PSS_PARAMETERS = new System.IntPtr(75);
    public static readonly System.IntPtr PKCS_RSAES_OAEP_PARAMETERS = new System.IntPtr(76);
    /// <summary>
    /// Values for CERT_ID.dwIdChoice. 1 selects Value.IssuerSerialNumber, 2 selects Value.KeyId and
    /// 3 selects Value.HashId; the native side reads only the union member that this choice names.
    /// </summary>
    public static readonly uint CERT_ID_KEY_IDENTIFIER = 2;
    public static readonly uint CERT_ID_SHA1_HASH = 3;
    public static readonly uint CERT_ID_ISSUER_SERIAL_NUMBER = 1;
    /// <summary>
    /// Value for CMSG_RECIPIENT_ENCODE_INFO.dwRecipientChoice. It tells the native side that
    /// Value.pKeyTrans points to a CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO.
    /// </summary>
    public static readonly uint CMSG_KEY_TRANS_RECIPIENT = 1;

    /// <summary>
    /// Returns a message handle, or IntPtr.Zero on failure. The usual order is: open,
    /// CryptMsgUpdate with fFinal true on the last chunk, CryptMsgGetParam once with a zero buffer
    /// to learn the size and again to fill it, then CryptMsgClose.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern System.IntPtr CryptMsgOpenToEncode(uint dwMsgEncodingType, uint dwFlags, uint
dwMsgType,
        System.IntPtr pvMsgEncodeInfo, System.IntPtr pszInnerContentObjID, System.IntPtr
        pStreamInfo);


    // Declare CryptMsgCalculateEncodedLength
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern uint CryptMsgCalculateEncodedLength(uint dwMsgEncodingType, uint dwFlags, uint
        dwMsgType, System.IntPtr pvMsgEncodeInfo, System.IntPtr pszInnerContentObjID, uint
        cbData);

    // Declare CryptMsgUpdate.
    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptMsgUpdate([In] System.IntPtr hMsg, [In] byte[]
        pbData, [In] uint cbData, [In, MarshalAs(UnmanagedType.Bool)] bool fFinal);

    // Declare the CryptMsgGetParam wrapper.
    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptMsgGetParam(System.IntPtr hCryptMsg, uint dwParamType,
        uint dwIndex, System.IntPtr pvData, ref uint pcbData);

    /// <summary>
    /// Releases a handle from CryptMsgOpenToEncode. Close it after the last CryptMsgGetParam call,
    /// because the encoded output lives inside the message object.
    /// </summary>
    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptMsgClose(
        System.IntPtr hCryptMsg);

    /// <summary>
    /// A length-and-pointer pair. pbData must point to unmanaged or pinned memory that stays valid
    /// for the whole call, for example the PFX bytes given to PFXImportCertStore.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CRYPT_DATA_BLOB
    {
        public uint cbData;
        public System.IntPtr pbData;
    }

    // Declare the PfxImport wrapper.
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern System.IntPtr PFXImportCertStore(ref CRYPT_DATA_BLOB pPfx, System.IntPtr szPassword,
        uint dwFlags);

    /// <summary>
    /// Closes a store handle from CertOpenStore, PFXImportCertStore or CertDuplicateStore. Each of
    /// those handles needs its own close call.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertCloseStore(System.IntPtr storeHandle, uint flags);

    /// <summary>
    /// pbCertEncoded is a raw pointer, so the DER bytes must first be copied to unmanaged memory or
    /// pinned. Release the returned context with CertFreeCertificateContext.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern System.IntPtr CertCreateCertificateContext(uint dwCertEncodingType, System.IntPtr pbCertEncoded,
        uint dwCertEncodedLength);

    /// <summary>
    /// Overload for find types whose parameter is a pointer (or IntPtr.Zero with CERT_FIND_ANY). To
    /// enumerate, pass the last result back as pCertContextPrev; the native function frees that
    /// previous context.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern System.IntPtr CertFindCertificateInStore(System.IntPtr storeProvider, uint msgAndCertEncodingType,
        uint findFlags, uint findType, System.IntPtr pvFindPara, System.IntPtr pCertContextPrev);

    /// <summary>
    /// Lets callers pass a CRYPT_DATA_BLOB, such as a SHA-1 thumbprint for CERT_FIND_SHA1_HASH, by
    /// value. The parameter is a local copy that is handed on by reference, so only the memory that
    /// pbData points to has to stay valid during the call.
    /// </summary>
    public static System.IntPtr CertFindCertificateInStore(System.IntPtr storeProvider, uint msgAndCertEncodingType,
        uint findFlags, uint findType, CRYPT_DATA_BLOB pvFindPara, System.IntPtr pCertContextPrev)
    {
        return CertFindCertificateInStoreBlob(storeProvider, msgAndCertEncodingType, findFlags, findType, ref pvFindPara, pCertContextPrev);
    }

    /// <summary>
    /// Maps to the same native export as the IntPtr overload, with a by-ref blob signature. It is
    /// private, so callers reach it only through the wrapper above.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "CertFindCertificateInStore")]
    private static extern System.IntPtr CertFindCertificateInStoreBlob(System.IntPtr storeProvider, uint msgAndCertEncodingType,
        uint findFlags, uint findType, ref CRYPT_DATA_BLOB pvFindPara, System.IntPtr pCertContextPrev);

    /// <summary>
    /// Finds certificate chains that match dwFindType. A returned chain context is passed back as
    /// pPrevChainContext to get the next one.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern System.IntPtr CertFindChainInStore(System.IntPtr hCertStore,
                uint dwCertEncodingType,
                uint dwFindFlags,
                uint dwFindType,
                System.IntPtr pvFindPara,
                System.IntPtr pPrevChainContext);

    /// <summary>
    /// The native function compares the issuer name and serial number of the two certificate-info
    /// structures and returns true when both match.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertCompareCertificate(
        uint dwCertEncodingType,
        System.IntPtr pCertId1,
        System.IntPtr pCertId2);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertFreeCertificateContext(System.IntPtr pCertContext);

    /// <summary>
    /// Adds a reference to the context and returns it. Every duplicate needs its own
    /// CertFreeCertificateContext call.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern System.IntPtr CertDuplicateCertificateContext(System.IntPtr pCertContext);

    /// <summary>
    /// Adds a reference to an open store. Each returned handle needs its own CertCloseStore call.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern System.IntPtr CertDuplicateStore(System.IntPtr storeHandle);

    /// <summary>
    /// hCryptProv is normally IntPtr.Zero. The meaning of pvPara depends on the provider; for
    /// example, the file-name providers expect a pointer to a path string.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern System.IntPtr CertOpenStore(System.IntPtr lpszStoreProvider, uint
        dwEncodingType, System.IntPtr hCryptProv, uint dwFlags, System.IntPtr pvPara);

    // Declare CertGetCertificateContextProperty
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertGetCertificateContextProperty(
        System.IntPtr pCertContext,
        uint dwPropId,
        System.IntPtr pvData,
        ref uint pcbData);


    // Declare CertOpenSystemStore
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr CertOpenSystemStoreW(
        IntPtr hProv,
        IntPtr szSubsystemProtocol);

    // Declare CertGetIssuerCertificateFromStore
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertGetIssuerCertificateFromStore(
        IntPtr hCertStore,
        IntPtr pSubjectContext,
        IntPtr pPrevIssuerContext,
        ref uint pdwFlags);

    /// <summary>
    /// On success, phCryptProv receives the private key's provider handle and dwKeySpec receives
    /// its key spec, such as AT_SIGNATURE (2). The cert argument is a certificate context pointer.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireCertificatePrivateKey(IntPtr cert, uint dwFlags, IntPtr pvReserved, ref IntPtr phCryptProv, ref uint dwKeySpec, IntPtr pfCallerFree);

    // Declare CryptEncodeObject
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptEncodeObject(
        uint dwCertEncodingType,
        IntPtr pszStructType,
        IntPtr pvStructInfo,
        IntPtr pbEncoded,
        ref uint pcbEncoded);

    /// <summary>
    /// Uses the same two-call size pattern as EncodeObject: the first call with pvStructInfo zero
    /// returns the needed size in pcbStructInfo.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptDecodeObject(uint CertEncodingType
         , IntPtr lpszStructType, IntPtr pbEncoded, uint cbEncoded, uint flags, IntPtr pvStructInfo, ref uint pcbStructInfo);

    /// <summary>
    /// Returns a count of characters that includes the terminating null. Calling with psz zero and
    /// csz 0 gives the size needed, and the Unicode buffer needs twice that many bytes.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint CertNameToStrW(
        uint dwCertEncodingType,
        IntPtr pName,
        uint dwStrType,
        IntPtr psz,
        uint csz);

    /// <summary>
    /// A length-and-pointer pair, like CRYPT_DATA_BLOB. These blob structs all share the same
    /// native layout: a 32-bit length followed by a pointer.
    /// </summary>
    public struct CRYPT_INTEGER_BLOB
    {
        public uint cbData;
        public System.IntPtr pbData;
    }

    /// <summary>
    /// cbData is an int here. It has the same 4-byte layout as the uint lengths of the other blob
    /// types, so the marshaled struct is identical.
    /// </summary>
    public struct CRYPTOAPI_BLOB
    {
        public int cbData;
        public System.IntPtr pbData;
    }

    /// <summary>
    /// rgValue points to an unmanaged array of cValue blobs, each holding one encoded attribute
    /// value.
    /// </summary>
    public struct CRYPT_ATTRIBUTE
    {
        public System.IntPtr pszObjId;
        public uint cValue;
        public System.IntPtr rgValue;
    }

    /// <summary>
    /// Without a StructLayout CharSet, the string field marshals as an ANSI char pointer, which
    /// matches the native dotted OID string such as "1.2.840.113549.1.1.1". The marshaler allocates
    /// that copy for the duration of the call.
    /// </summary>
    public struct CRYPT_ALGORITHM_IDENTIFIER
    {
        public string pszObjId;
        public CRYPT_INTEGER_BLOB Parameters;
    }

    /// <summary>
    /// Input for CryptSignMessage, passed by reference. Set cbSize to Marshal.SizeOf of this struct
    /// so the native side reads the trailing HashEncryptionAlgorithm fields. rgpMsgCert points to
    /// cMsgCert certificate context pointers, and rgAuthAttr points to cAuthAttr CRYPT_ATTRIBUTE
    /// entries.
    /// </summary>
    public struct CRYPT_SIGN_MESSAGE_PARA
    {
        public uint cbSize;
        public uint dwMsgEncodingType;
        public System.IntPtr pSigningCert;
        public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
        public System.IntPtr pvHashAuxInfo;
        public uint cMsgCert;
        public System.IntPtr rgpMsgCert;
        public uint cMsgCrl;
        public System.IntPtr rgpMsgCrl;
        public uint cAuthAttr;
        public System.IntPtr rgAuthAttr;
        public uint cUnauthAttr;
        public System.IntPtr rgUnauthAttr;
        public uint dwFlags;
        public uint dwInnerContentType;
        public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
        public System.IntPtr pvHashEncryptionAuxInfo;
    }

    /// <summary>
    /// Mask-generation algorithm for OAEP. It nests the hash algorithm identifier that the mask
    /// function uses.
    /// </summary>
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

    /// <summary>
    /// Mirrors the native OAEP parameter layout that is encoded or decoded with
    /// PKCS_RSAES_OAEP_PARAMETERS (76).
    /// </summary>
    public struct CRYPT_RSAES_OAEP_PARAMETERS
    {
        private CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
        private CRYPT_MASK_GEN_ALGORITHM MaskGenAlgorithm;
        private CRYPT_PSOURCE_ALGORITHM PSourceAlgorithm;
    }

    /// <summary>
    /// Input for CryptEncryptMessage. ContentEncryptionAlgorithm.pszObjId picks the symmetric
    /// cipher, and cbSize must hold the marshaled size of this struct.
    /// </summary>
    public struct CRYPT_ENCRYPT_MESSAGE_PARA
    {
        public uint cbSize;
        public uint dwMsgEncodingType;
        public System.IntPtr hCryptProv;
        public CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
        public System.IntPtr pvEncryptionAuxInfo;
        public uint dwFlags;
        public uint dwInnerContentType;
    }

    /// <summary>
    /// Both blobs point to bytes taken from a CERT_INFO: the encoded issuer name and the serial
    /// number, which CryptoAPI keeps in little-endian order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CERT_ISSUER_SERIAL_NUMBER
    {
        public CRYPTOAPI_BLOB Issuer;
        public CRYPTOAPI_BLOB SerialNumber;
    }

    /// <summary>
    /// All three members start at offset 0, so the union is as large as its biggest member, the
    /// two-blob IssuerSerialNumber. That is 32 bytes on 64-bit (each blob is 4 + 4 padding + 8) and
    /// 16 bytes on 32-bit.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    internal struct CERT_ID_UNION
    {
        [FieldOffset(0)]
        internal CERT_ISSUER_SERIAL_NUMBER IssuerSerialNumber;
        [FieldOffset(0)]
        internal CRYPTOAPI_BLOB KeyId;
        [FieldOffset(0)]
        internal CRYPTOAPI_BLOB HashId;
    }

    /// <summary>
    /// dwIdChoice tells the native side which overlaid member of Value to read, using the CERT_ID_*
    /// constants above.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CERT_ID
    {
        public uint dwIdChoice;
        public CERT_ID_UNION Value;
    }

    /// <summary>
    /// Passed as pvMsgEncodeInfo to CryptMsgOpenToEncode for an enveloped message. Recipients go
    /// either in rgpRecipients (an array of cRecipients certificate-info pointers) or in
    /// rgCmsRecipients (an array of CMSG_RECIPIENT_ENCODE_INFO); the native API expects the other
    /// array to be zero. cbSize controls how many of the trailing fields it reads.
    /// </summary>
    public struct CMSG_ENVELOPED_ENCODE_INFO
    {
        public uint cbSize;
        public System.IntPtr hCryptProv;
        public CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
        public System.IntPtr pvEncryptionAuxInfo;
        public uint cRecipients;
        public System.IntPtr rgpRecipients;
        public System.IntPtr rgCmsRecipients;
        public uint cCertEncoded;
        public System.IntPtr rgCertEncoded;
        public uint cCrlEncoded;
        public System.IntPtr rgCrlEncoded;
        public uint cAttrCertEncoded;
        public System.IntPtr rgAttrCertEncoded;
        public uint cUnprotectedAttr;
        public System.IntPtr rgUnprotectedAttr;
    }

    /// <summary>
    /// With the default sequential layout, Value follows dwRecipientChoice at pointer alignment, so
    /// on 64-bit it sits at offset 8 and the struct is 16 bytes.
    /// </summary>
    public struct CMSG_RECIPIENT_ENCODE_INFO
    {
        public uint dwRecipientChoice;
        public CMSG_RECIPIENT_ENCODE_INFO_UNION Value;
    }

    /// <summary>
    /// Three pointer views at the same offset. Only the one named by dwRecipientChoice is
    /// meaningful, and it must point to unmanaged memory that lives until the message is encoded.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct CMSG_RECIPIENT_ENCODE_INFO_UNION
    {
        [FieldOffset(0)]
        public System.IntPtr pKeyTrans;
        [FieldOffset(0)]
        public System.IntPtr pKeyAgree;
        [FieldOffset(0)]
        public System.IntPtr pMailList;
    }

    /// <summary>
    /// Describes one key-transport recipient. RecipientPublicKey is usually copied from the
    /// recipient certificate's SubjectPublicKeyInfo.PublicKey, and RecipientId identifies that
    /// certificate. hCryptProv is pointer-sized, the same as the IntPtr handles elsewhere.
    /// </summary>
    public struct CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO
    {
        public uint cbSize;
        public CRYPT_ALGORITHM_IDENTIFIER KeyEncryptionAlgorithm;
        public System.IntPtr pvKeyEncryptionAuxInfo;
        public System.UIntPtr hCryptProv;
        public CRYPT_BIT_BLOB RecipientPublicKey;
        public CERT_ID RecipientId;
    }

    /// <summary>
    /// The layout of a certificate's key-provider property data. The container and provider names
    /// are pointers to Unicode strings inside the same buffer, so read them with
    /// Marshal.PtrToStringUni before freeing it.
    /// </summary>
    public struct CRYPT_KEY_PROV_INFO
    {
        public System.IntPtr pwszContainerName;
        public System.IntPtr pwszProvName;
        public uint dwProvType;
        public uint dwFlags;
        public uint cProvParam;
        public System.IntPtr rgProvParam;
        public uint dwKeySpec;
    }

    /// <summary>
    /// Read with Marshal.PtrToStructure from a context pointer. pbCertEncoded and pCertInfo point
    /// into memory owned by the context, which becomes invalid once the context is freed.
    /// </summary>
    public struct CERT_CONTEXT
    {
        public uint dwCertEncodingType;
        public System.IntPtr pbCertEncoded;
        public uint cbCertEncoded;
        public System.IntPtr pCertInfo;
        public System.IntPtr hCertStore;
    }

    /// <summary>
    /// The field order follows the native CERT_INFO exactly, because any shift would move every
    /// later field. rgExtension points to cExtension extension entries.
    /// </summary>
    public struct CERT_INFO
    {
        public uint dwVersion;
        public CRYPTOAPI_BLOB SerialNumber;
        public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
        public CRYPTOAPI_BLOB Issuer;
        public FILETIME NotBefore;
        public FILETIME NotAfter;
        public CRYPTOAPI_BLOB Subject;
        public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
        public CRYPT_BIT_BLOB IssuerUniqueId;
        public CRYPT_BIT_BLOB SubjectUniqueId;
        public uint cExtension;
        public System.IntPtr rgExtension;
    }

    /// <summary>
    /// cUnusedBits is the number of unused low bits in the last byte. For example, 3 means only the
    /// top 5 bits of the final byte are data.
    /// </summary>
    public struct CRYPT_BIT_BLOB
    {
        public int cbData;
        public System.IntPtr pbData;
        public uint cUnusedBits;
    }

    /// <summary>
    /// Two halves of a 64-bit count of 100-nanosecond ticks since 1601 UTC. Combine them as
    /// ((long)dwHighDateTime &lt;&lt; 32) | dwLowDateTime, then pass the result to
    /// DateTime.FromFileTimeUtc.
    /// </summary>
    public struct FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    /// <summary>
    /// Holds the key algorithm OID and the encoded public key bits. A
    /// CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO takes its RecipientPublicKey from the PublicKey field
    /// here.
    /// </summary>
    public struct CERT_PUBLIC_KEY_INFO
    {
        public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        public CRYPT_BIT_BLOB PublicKey;
    }
    
    // Declare CryptSignMessage
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptSignMessage(ref CRYPT_SIGN_MESSAGE_PARA pSignPara,
        bool fDetachedSignature, uint cToBeSigned, [In] IntPtr[] rgpbToBeSigned, [In] uint[] rgcbToBeSigned,
        [In, Out] byte[] pbSignedBlob, ref uint pcbSignedBlob);

    // Declare CryptEncryptMessage
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptEncryptMessage(ref CRYPT_ENCRYPT_MESSAGE_PARA pEncryptPara,
        uint cRecipientCert, [In] System.IntPtr[] rgpRecipientCert, [In] byte[] pbToBeEncrypted,
        uint cbToBeEncrypted, [In, Out] byte[] pbEncryptedBlob, ref uint pcbEncryptedBlob);

    /// <summary>
    /// The ANSI variant, where the container and provider names are marshaled as char pointers. A
    /// null container with CRYPT_VERIFYCONTEXT opens an ephemeral context.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern bool CryptAcquireContextA(
        ref System.IntPtr hProv,
        string pszContainer,
        string pszProvider,
        uint dwProvType,
        uint dwFlags);

    /// <summary>
    /// The Unicode variant with raw pointers. Callers pass IntPtr.Zero or a pointer from
    /// Marshal.StringToHGlobalUni, and free that pointer after the call.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CryptAcquireContextW(
        ref System.IntPtr hProv,
        IntPtr pszContainer,
        IntPtr pszProvider,
        uint dwProvType,
        uint dwFlags);

    /// <summary>
    /// Releases a provider handle from CryptAcquireContext. Destroy hashes and keys made from this
    /// provider first, and pass 0 for dwFlags.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptReleaseContext(
        System.IntPtr hProv,
        uint dwFlags);

    /// <summary>
    /// hKey is IntPtr.Zero for an ordinary, non-keyed hash. The provider must support hashAlg; for
    /// example, CALG_SHA_256 needs PROV_RSA_AES.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptCreateHash(
        System.IntPtr hProvider,
        uint hashAlg,
        System.IntPtr hKey,
        uint dwFlags,
        ref System.IntPtr hHash);

    /// <summary>
    /// Can be called repeatedly to hash data in pieces. Once the value has been read with
    /// CryptGetHashParam or signed with CryptSignHash, no more data can be added.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptHashData(
        System.IntPtr hHash,
        System.IntPtr pbData,
        uint dataLen,
        uint flags);

    /// <summary>
    /// Array overload of the same export, so managed bytes can be hashed without copying them to
    /// unmanaged memory first.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptHashData(
        System.IntPtr hHash,
        [In, Out] byte[] pbData,
        uint dataLen,
        uint flags);

    /// <summary>
    /// Call it once with pbSignature zero to get the length in pdwSigLen, then again with a buffer
    /// of that size. CryptoAPI returns the signature in little-endian byte order, so reverse it to
    /// get the standard big-endian form.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptSignHash(
        System.IntPtr hHash,
        uint keySpec,
        System.IntPtr sDescription,
        uint flags,
        System.IntPtr pbSignature,
        ref uint pdwSigLen);

    /// <summary>
    /// Destroy the hash before releasing the provider that created it.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptDestroyHash(
        System.IntPtr hHash);

    /// <summary>
    /// pdwDataLen is in and out: pass the buffer size and receive the bytes written. A hash value
    /// is 32 bytes for SHA-256 and 16 bytes for MD5.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptGetHashParam(
        System.IntPtr hHash,
        uint param,
        [Out] byte[] pbData,
        ref uint pdwDataLen,
        uint flags);

    /// <summary>
    /// Releases key handles from CryptImportKey or CryptGetUserKey. These handles use UIntPtr here,
    /// unlike the IntPtr hash and provider handles.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptDestroyKey(
        UIntPtr cryptKeyHandle);
    
    /// <summary>
    /// pbData holds a CryptoAPI key blob. hPubKey is UIntPtr.Zero when the blob is not encrypted
    /// with another key.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptImportKey(
       IntPtr hProv,
       [In] byte[] pbData,
       uint dataLength,
       UIntPtr hPubKey,
       uint flags,
       ref UIntPtr phKey);

    /// <summary>
    /// Gets the key pair stored in the provider's container for dwKeySpec, such as AT_SIGNATURE
    /// (2). A verify-only context has no such key.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptGetUserKey(
        IntPtr hProv, 
        uint dwKeySpec, 
        ref UIntPtr phUserKey);

    /// <summary>
    /// Call it first with pbData null to get the size, then again with a buffer of that size.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptExportKey(UIntPtr hKey,
        UIntPtr hExpKey, 
        uint dwBlobType, 
        uint dwFlags, 
        [In, Out] byte[] pbData, 
        ref uint pdwDataLen);

    /// <summary>
    /// Overload with string parameters. CharSet.Auto marshals them as UTF-16 on Windows, which
    /// matches the W export.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireContextW(
        ref System.IntPtr hProv,
        string pszContainer,
        string pszProvider,
        uint dwProvType,
        uint dwFlags);

    /// <summary>
    /// Encodes the unmanaged structure at pvStructInfo as the type named by lpszStructType (an OID
    /// string pointer or a predefined ID such as PKCS_RSA_SSA_PSS_PARAMETERS), always using
    /// encoding 0x00010001. It either throws Win32Exception or returns a non-null managed array.
    /// The unmanaged buffer is freed on every path.
    /// </summary>
    static public byte[] EncodeObject(System.IntPtr pvStructInfo, System.IntPtr lpszStructType)
    {
        // Stays null only if an exception is thrown; the successful path always replaces it.
        byte[] pbEncoded = null;
        IntPtr pInfo = System.IntPtr.Zero;

        bool retval = false;
        
        try
        {
            // The size query starts from 0 with a zero output pointer, so the first call only
            // writes the required byte count into cbInfo.
            uint cbInfo = 0;

            retval = CryptEncodeObject(
            CRYPT32_X509_ASN_OR_NDR_ENCODING,
                lpszStructType,
                pvStructInfo,
                pInfo,
                ref cbInfo);
            // The parameterless Win32Exception reads the error saved by the marshaler, which works
            // because the import sets SetLastError.
            if (retval == false)
                throw new Win32Exception();

            // One byte more than requested. The second call may then lower cbInfo to the length it
            // actually wrote.
            pInfo = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)cbInfo + 1);

            retval = CryptEncodeObject(
                CRYPT32_X509_ASN_OR_NDR_ENCODING,
                lpszStructType,
                pvStructInfo,
                pInfo,
                ref cbInfo);
            if (retval == false)
                throw new Win32Exception();

            // Sized from cbInfo after the second call, so the copy holds only the encoded bytes.
            // For example, with a 300-byte size query and a 298-byte result, 298 bytes are copied.
            byte[] bCert = new byte[cbInfo];
            System.Runtime.InteropServices.Marshal.Copy(pInfo, bCert, 0, bCert.Length);

            pbEncoded = bCert;
        }
        finally
        {
            // Runs whether or not an exception was thrown, and frees only when the allocation
            // happened. If the first call fails, pInfo is still zero and nothing is freed.
            if (pInfo != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pInfo);
                pInfo = System.IntPtr.Zero;
            }
        }

        return pbEncoded;
    }

    /// <summary>
    /// Returns the error code saved after the most recent SetLastError import call on this thread.
    /// Read it right after the failing call, before another such call overwrites it.
    /// </summary>
    public static int GetLastError()
    {
        return System.Runtime.InteropServices.Marshal.GetLastWin32Error();
    }

    #region DNS query

    /// <summary>
    /// Returns a status code (0 on success, otherwise values like DNS_RCODE) instead of using the
    /// last-error value. On success, ppQueryResultsSet points to a linked list of records that the
    /// caller frees with DnsRecordListFree. pszName is a pointer to a Unicode name.
    /// </summary>
    [DllImport("Dnsapi", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DnsQuery_W(
        IntPtr pszName,
        DNS_TYPE wType,
        DNS_QUERY_OPTIONS Options,
        IntPtr pExtra,
    ref IntPtr ppQueryResultsSet, IntPtr pReserved);

    /// <summary>
    /// Passing 1 as FreeType frees the whole record list that DnsQuery_W returned.
    /// </summary>
    [DllImport("Dnsapi", CharSet = CharSet.Auto, SetLastError = true)]
    static extern void DnsRecordListFree(IntPtr pRecordList, int FreeType);

    /// <summary>
    /// DNS response codes
    /// </summary>
    private enum DNS_RCODE
    {
        /// <summary>
        /// Each error value is 9000 plus the DNS response code. For example, NXDOMAIN (rcode 3)
        /// arrives as 9003, and BADSIG (16) as 9016.
        /// </summary>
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

    /// <summary>
    /// Resource record types
    /// </summary>
    private enum DNS_TYPE
    {
        /// <summary>
        /// Wire record-type numbers. SRV is 0x21 (33) and MX is 0x0f (15).
        /// </summary>
        A = 0x0001,
        CNAME = 0x0005,
        MX = 0x000f,
        SRV = 0x0021
    }

    /// <summary>
    /// Query options
    /// </summary>
    private enum DNS_QUERY_OPTIONS
    {
        /// <summary>
        /// Bit flags that callers OR together. DNS_QUERY_STANDARD (0) requests no options.
        /// </summary>
        DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 0x00000001,
        DNS_QUERY_BYPASS_CACHE = 0x00000008,
        DNS_QUERY_DONT_RESET_TTL_VALUES = 0x00100000,
        DNS_QUERY_NO_HOSTS_FILE = 0x00000040,
        DNS_QUERY_NO_LOCAL_NAME = 0x00000020,
        DNS_QUERY_NO_NETBT = 0x00000080,
        DNS_QUERY_NO_RECURSION = 0x00000004,
        DNS_QUERY_NO_WIRE_QUERY = 0x00000010,
        /// <summary>
        /// 0xff000000 does not fit in the enum's int base type, so unchecked stores it as its
        /// negative int bit pattern.
        /// </summary>
        DNS_QUERY_RESERVED = unchecked((int)0xff000000),
        DNS_QUERY_RETURN_MESSAGE = 0x00000200,
        DNS_QUERY_STANDARD = 0x00000000,
        DNS_QUERY_TREAT_AS_FQDN = 0x00001000,
        DNS_QUERY_USE_TCP_ONLY = 0x00000002,
        DNS_QUERY_WIRE_ONLY = 0x00000100,
    }

    /// <summary>
    /// Record header, 64-bit layout
    /// </summary>
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    struct DNS_RECORD_HEADER64
    {
        /// <summary>
        /// The 64-bit layout: two 8-byte pointers, so wType starts at offset 16. Choose between
        /// this and the 32-bit struct using IntPtr.Size.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(0)]
        public IntPtr pNext;
        [System.Runtime.InteropServices.FieldOffset(8)]
        public IntPtr pName;
        [System.Runtime.InteropServices.FieldOffset(16)]
        public short wType;
    }

    /// <summary>
    /// Record header, 32-bit layout
    /// </summary>
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    struct DNS_RECORD_HEADER32
    {

        /// <summary>
        /// The 32-bit layout: pointers are 4 bytes, so pName is at 4 and wType at 8.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(0)]
        public IntPtr pNext;
        [System.Runtime.InteropServices.FieldOffset(4)]
        public IntPtr pName;
        [System.Runtime.InteropServices.FieldOffset(8)]
        public short wType;
    }

    /// <summary>
    /// Record with A, PTR, TXT, MX and SRV data, 64-bit layout
    /// </summary>
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    struct DNS_RECORD64
    {
        /// <summary>
        /// The fixed header takes 32 bytes and the type-specific data starts at offset 32. Which
        /// overlaid fields are valid depends on wType: IpAddress for A, pNameHost for CNAME,
        /// pNameExchange with wPreference for MX, and pNameTarget with priority, weight and port
        /// for SRV. To walk the list, follow pNext until it is zero.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(0)]
        public IntPtr pNext;
        [System.Runtime.InteropServices.FieldOffset(8)]
        public IntPtr pName;
        [System.Runtime.InteropServices.FieldOffset(16)]
        public short wType;
        [System.Runtime.InteropServices.FieldOffset(18)]
        public short wDataLength;
        [System.Runtime.InteropServices.FieldOffset(20)]
        public uint Flags;
        [System.Runtime.InteropServices.FieldOffset(24)]
        public uint dwTtl;
        [System.Runtime.InteropServices.FieldOffset(28)]
        public uint dwReserved;
        /// <summary>
        /// The IPv4 address is in network byte order. On little-endian machines, new
        /// IPAddress((long)IpAddress) yields the correct dotted address.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(32)]
        public uint IpAddress;
        [System.Runtime.InteropServices.FieldOffset(32)]
        public IntPtr pNameHost;
        [System.Runtime.InteropServices.FieldOffset(32)]
        public uint dwStringCount;
        /// <summary>
        /// The first element of an inline array of string pointers for TXT records. It sits at 40
        /// rather than 36 because of pointer alignment, and further elements follow every 8 bytes.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(40)]
        public IntPtr pStringArray;
        [System.Runtime.InteropServices.FieldOffset(32)]
        public IntPtr pNameExchange;
        [System.Runtime.InteropServices.FieldOffset(40)]
        public ushort wPreference;
        [System.Runtime.InteropServices.FieldOffset(42)]
        public ushort MxPad;
        [System.Runtime.InteropServices.FieldOffset(32)]
        public IntPtr pNameTarget;
        [System.Runtime.InteropServices.FieldOffset(40)]
        public short wPriority;
        [System.Runtime.InteropServices.FieldOffset(42)]
        public short wWeight;
        [System.Runtime.InteropServices.FieldOffset(44)]
        public short wPort;
        [System.Runtime.InteropServices.FieldOffset(46)]
        public short SrvPad;
    }

    /// <summary>
    /// Record with A, PTR, TXT, MX and SRV data, 32-bit layout
    /// </summary>
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    struct DNS_RECORD32
    {
        /// <summary>
        /// The 32-bit header ends at 24, so the data starts at 24. Because pointers are 4 bytes,
        /// the second data word starts at offset 28.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(0)]
        public IntPtr pNext;
        [System.Runtime.InteropServices.FieldOffset(4)]
        public IntPtr pName;
        [System.Runtime.InteropServices.FieldOffset(8)]
        public short wType;
        [System.Runtime.InteropServices.FieldOffset(10)]
        public short wDataLength;
        [System.Runtime.InteropServices.FieldOffset(12)]
        public uint Flags;
        [System.Runtime.InteropServices.FieldOffset(16)]
        public uint dwTtl;
        [System.Runtime.InteropServices.FieldOffset(20)]
        public uint dwReserved;
        [System.Runtime.InteropServices.FieldOffset(24)]
        public uint IpAddress;
        [System.Runtime.InteropServices.FieldOffset(24)]
        public IntPtr pNameHost;
        [System.Runtime.InteropServices.FieldOffset(24)]
        public uint dwStringCount;
        /// <summary>
        /// With 4-byte pointers, the first TXT string pointer follows the count directly at 28, and
        /// further pointers follow every 4 bytes.
        /// </summary>
        [System.Runtime.InteropServices.FieldOffset(28)]
        public IntPtr pStringArray;
        [System.Runtime.InteropServices.FieldOffset(24)]
        public IntPtr pNameExchange;
        [System.Runtime.InteropServices.FieldOffset(28)]
        public ushort wPreference;
        [System.Runtime.InteropServices.FieldOffset(30)]
        public ushort MxPad;
        [System.Runtime.InteropServices.FieldOffset(24)]
        public IntPtr pNameTarget;
        [System.Runtime.InteropServices.FieldOffset(28)]
        public short wPriority;
        [System.Runtime.InteropServices.FieldOffset(30)]
        public short wWeight;
        [System.Runtime.InteropServices.FieldOffset(32)]
        public short wPort;
        [System.Runtime.InteropServices.FieldOffset(34)]
        public short SrvPad;
    }

    #endregion
}
