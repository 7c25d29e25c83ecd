/*
 * Declares P/Invoke bindings to the Windows crypt32, advapi32 and Dnsapi libraries. It also
 * declares managed mirrors of the native structs those calls take, plus flag, algorithm and
 * structure-type constants that callers combine into arguments. Many of the native calls follow a
 * size-then-fill pattern: call once with a null output to learn the byte count, allocate, then
 * call again. EncodeObject is the helper here that performs that sequence itself and copies the
 * result into a managed array. Handles and contexts returned by open, find, acquire, duplicate and
 * create calls belong to the caller and must be released with the matching close, free, destroy or
 * release import.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;



internal class CryptoNativeMethods
{
    /// <summary>
    /// These are static readonly rather than const, so each gets its value in the static
    /// constructor at the end of the class, which the runtime runs before first access; they cannot
    /// appear in switch labels or attribute arguments.
    /// </summary>
    public static readonly uint CMSG_SIGNER_CERT_INFO_PARAM;
    public static readonly uint PROV_RSA_FULL;
    public static readonly uint AT_SIGNATURE;
    public static readonly uint CRYPT_NEWKEYSET;
    public static readonly uint CRYPT_MACHINE_KEYSET;
    public static readonly uint CRYPT_USER_KEYSET;
    public static readonly uint CRYPT_VERIFYCONTEXT;
    public static readonly uint CERT_CLOSE_STORE_FORCE_FLAG;
    public static readonly uint CERT_CLOSE_STORE_CHECK_FLAG;
    public static readonly uint X509_ASN_ENCODING;
    public static readonly uint PKCS_7_ASN_ENCODING;
    public static readonly uint MY_ENCODING_TYPE;
    public static readonly uint CMSG_DATA;
    public static readonly string ProviderName;
    public static readonly uint PROV_RSA_AES;
    public static readonly string AesProviderName;
    public static readonly uint CERT_FIND_ANY;
    public static readonly uint CERT_FIND_SUBJECT_STR_W;
    public static readonly uint CERT_FIND_SHA1_HASH;
    public static readonly uint CERT_FIND_SUBJECT_NAME;
    /// <summary>
    /// This flag is int while the others are uint, and in C# int | uint yields long, so a
    /// combination such as CERT_STORE_OPEN_EXISTING_FLAG | CERT_STORE_READONLY_FLAG must be cast
    /// back to uint before being passed as dwFlags.
    /// </summary>
    public static readonly int CERT_STORE_OPEN_EXISTING_FLAG;
    public static readonly uint CERT_STORE_READONLY_FLAG;
    public static readonly uint CERT_KEY_PROV_INFO_PROP_ID;
    public static readonly uint CRYPT_DELETEKEYSET;
    /// <summary>
    /// Held as uint while GetLastWin32Error returns int, so a comparison needs a cast, as in
    /// (uint)GetLastWin32Error() == CRYPT_E_NOT_FOUND.
    /// </summary>
    public static readonly uint CRYPT_E_NOT_FOUND;
    public static readonly uint CALG_SHA_256;
    public static readonly uint CALG_MD5;
    public static readonly string ObjectId01;
    public static readonly string ObjectId02;
    public static readonly string ObjectId03;
    public static readonly string ObjectId04;
    public static readonly string ObjectId05;
    public static readonly string ObjectId06;
    public static readonly string ObjectId07;
    public static readonly string ObjectId08;
    public static readonly string ObjectId09;
    public static readonly string ObjectId10;
    public static readonly string ObjectId11;
    public static readonly string ObjectId12;
    public static readonly string ObjectId13;
    public static readonly string ObjectId14;
    public static readonly string ObjectId15;
    public static readonly string ObjectId16;
    public static readonly string ObjectId17;
    /// <summary>
    /// These are IntPtr rather than strings because CryptoAPI accepts a small integer in place of
    /// an lpszStructType string pointer; they go directly into CryptEncodeObject, CryptDecodeObject
    /// or EncodeObject.
    /// </summary>
    public static readonly IntPtr PKCS_RSA_SSA_PSS_PARAMETERS;
    public static readonly IntPtr PKCS_RSAES_OAEP_PARAMETERS;
    /// <summary>
    /// Values for the dwStrType argument of CertNameToStrW.
    /// </summary>
    public static readonly uint CERT_OID_NAME_STR;
    public static readonly uint CERT_X500_NAME_STR;
    public static readonly uint CERT_SIMPLE_NAME_STR;
    public static readonly uint CRYPT_ACQUIRE_CACHE_FLAG;

    /// <summary>
    /// Returns a message handle, or IntPtr.Zero on failure with the reason in GetLastWin32Error;
    /// content goes in through CryptMsgUpdate, output is read with CryptMsgGetParam, and the handle
    /// must be released with CryptMsgClose.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CryptMsgOpenToEncode(uint dwMsgEncodingType, uint dwFlags, uint dwMsgType, IntPtr pvMsgEncodeInfo, IntPtr pszInnerContentObjID, IntPtr pStreamInfo);

    /// <summary>
    /// Takes the same encoding type, flags, message type and encode info as CryptMsgOpenToEncode
    /// and returns the buffer size needed for cbData bytes of content; zero signals failure.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern uint CryptMsgCalculateEncodedLength(uint dwMsgEncodingType, uint dwFlags, uint dwMsgType, IntPtr pvMsgEncodeInfo, IntPtr pszInnerContentObjID, uint cbData);

    /// <summary>
    /// Pass fFinal = false for every chunk except the last; once a final chunk has been given, the
    /// handle accepts no more data.
    /// </summary>
    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptMsgUpdate(IntPtr hCryptMsg, byte[] pbData, uint cbData, bool fFinal);

    /// <summary>
    /// Call first with pvData = IntPtr.Zero to get the required size in pcbData, allocate that many
    /// bytes, then call again; with CMSG_SIGNER_CERT_INFO_PARAM, dwIndex selects the signer and the
    /// buffer receives a CERT_INFO.
    /// </summary>
    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, uint dwParamType, uint dwIndex, IntPtr pvData, ref uint pcbData);

    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptMsgClose(IntPtr hCryptMsg);

    /// <summary>
    /// Counted byte buffer of cbData bytes at pbData; the struct carries only the pointer, so the
    /// memory it names belongs to the caller and must stay allocated while native code reads it.
    /// </summary>
    public struct CRYPTOAPI_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
    };

    /// <summary>
    /// Parses the PFX bytes described by pPFX into an in-memory store; szPassword is a pointer to a
    /// null-terminated UTF-16 string, and the returned store, zero on failure, must be closed with
    /// CertCloseStore.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr PFXImportCertStore(
        ref CRYPTOAPI_BLOB pPFX,
        IntPtr szPassword,
        uint dwFlags
        );

    /// <summary>
    /// With CERT_CLOSE_STORE_CHECK_FLAG the call returns false if contexts from the store are still
    /// referenced; CERT_CLOSE_STORE_FORCE_FLAG frees them regardless, invalidating any pointers
    /// into them.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertCloseStore(
        IntPtr hCertStore,
        uint dwFlags
        );

    /// <summary>
    /// The returned context must be released with CertFreeCertificateContext.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertCreateCertificateContext(
        uint dwCertEncodingType,    // Encoding type of the certificate
        IntPtr pbCertEncoded,       // Pointer to an encoded certificate
        uint cbCertEncoded          // Size of the encoded certificate
        );

    /// <summary>
    /// To enumerate all matches, pass IntPtr.Zero first and then each previous result as
    /// pPrevCertContext; the native function frees that previous context, so it must not be freed
    /// again unless duplicated first. Zero means no further match.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertFindCertificateInStore(
        IntPtr hCertStore,           // Handle to a certificate store
        uint dwCertEncodingType,      // Encoding type of the certificate
        uint dwFindFlags,
        uint dwFindType,              // Type of search 
        IntPtr pvFindPara,           // Pointer to search criteria
        IntPtr pPrevCertContext
        );

    /// <summary>
    /// Overload for find types whose criteria are a blob, such as a hash: the blob arrives by value
    /// and its address goes to the private binding, so native code sees this parameter copy while
    /// pbData still points at the caller's bytes, which must remain allocated during the call.
    /// </summary>
    public static IntPtr CertFindCertificateInStore(
        IntPtr hCertStore,           // Handle to a certificate store
        uint dwCertEncodingType,      // Encoding type of the certificate
        uint dwFindFlags,
        uint dwFindType,              // Type of search 
        CRYPTOAPI_BLOB pvFindPara,           // Search criteria, passed on by pointer
        IntPtr pPrevCertContext
        )
    {
        return CertFindCertificateInStoreByBlob(hCertStore, dwCertEncodingType, dwFindFlags,
            dwFindType, ref pvFindPara, pPrevCertContext);
    }

    /// <summary>
    /// EntryPoint maps this differently named method onto the same native export, letting a
    /// ref-struct signature exist beside the IntPtr one while being reached only through the public
    /// wrapper above.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern IntPtr CertFindCertificateInStoreByBlob(
        IntPtr hCertStore,
        uint dwCertEncodingType,
        uint dwFindFlags,
        uint dwFindType,
        ref CRYPTOAPI_BLOB pvFindPara,
        IntPtr pPrevCertContext
        );

    /// <summary>
    /// Follows the same enumeration convention as certificate find: the previous chain context
    /// passed in is released by the call.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertFindChainInStore(
        IntPtr hCertStore,           // Handle to a certificate store
        uint dwCertEncodingType,      // Encoding type of the certificate
        uint dwFindFlags,
        uint dwFindType,              // Type of search 
        IntPtr pvFindPara,           // Pointer to search criteria
        IntPtr pPrevChainContext
        );

    /// <summary>
    /// Takes two CERT_INFO pointers (the pCertInfo field of CERT_CONTEXT), not context pointers,
    /// and compares their issuer and serial number.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertCompareCertificate(
        uint dwCertEncodingType,    // Encoding type of the certificate
        IntPtr pCert1Info,          // Pointer to certificate information
        IntPtr pCert2Info           // Pointer to certificate information
        );

    /// <summary>
    /// Each context obtained from create, find, duplicate or issuer lookup needs exactly one
    /// matching call here.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertFreeCertificateContext(
        IntPtr pCertContext
        );

    /// <summary>
    /// Returns the same pointer with its reference count raised, so each holder frees it once.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertDuplicateCertificateContext(
        IntPtr pCertContext
        );

    /// <summary>
    /// Raises the store's reference count; every duplicate needs its own CertCloseStore.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertDuplicateStore(
        IntPtr hCertStore
        );

    /// <summary>
    /// lpszStoreProvider is an IntPtr so either a predefined small-integer provider or a pointer to
    /// a provider name can be passed; the meaning of pvPara depends on that provider. Returns zero
    /// on failure.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertOpenStore(
        IntPtr lpszStoreProvider,
        uint dwMsgAndCertEncodingType,
        IntPtr hCryptProv,
        uint dwFlags,
        IntPtr pvPara
        );

    /// <summary>
    /// Call with pvData zero to learn pcbData, then with a buffer of that size. For
    /// CERT_KEY_PROV_INFO_PROP_ID the buffer begins with a CRYPT_KEY_PROV_INFO whose string
    /// pointers refer into the same buffer, so it must outlive any reads of them.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertGetCertificateContextProperty(
        IntPtr pCertContext,
        uint dwPropId,
        IntPtr pvData,
        ref uint pcbData
        );


    /// <summary>
    /// szSubSystemProtocol is a raw pointer to a UTF-16 store name, so the caller allocates and
    /// frees that string itself.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr CertOpenSystemStoreW(
        IntPtr hProv,
        IntPtr szSubSystemProtocol);

    /// <summary>
    /// pdwFlags is in and out: the checks requested on input come back with bits set for those that
    /// failed; pPrevIssuerContext lets several issuers be enumerated and is freed by the call, like
    /// pPrevCertContext in the find functions.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertGetIssuerCertificateFromStore(
        IntPtr hCertStore,
        IntPtr pSubjectContext,
        IntPtr pPrevIssuerContext,
        ref uint pdwFlags);

    /// <summary>
    /// phCryptProvOrNCryptKey and pdwKeySpec receive the key handle and its spec; the last argument
    /// is a raw pointer to the native BOOL that reports whether the caller must release that
    /// handle.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireCertificatePrivateKey(
        IntPtr pCert,
        uint dwFlags,
        IntPtr pvReserved,
        ref IntPtr phCryptProvOrNCryptKey,
        ref uint pdwKeySpec,
        IntPtr pfCallerFreeProvOrNCryptKey
        );

    /// <summary>
    /// With pbEncoded zero the call only writes the needed size into pcbEncoded; EncodeObject
    /// relies on this for its first call.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptEncodeObject(
        uint dwCertEncodingType,
        IntPtr lpszStructType,
        IntPtr pvStructInfo,
        IntPtr pbEncoded,
        ref uint pcbEncoded);

    /// <summary>
    /// Same sizing convention: pvStructInfo zero returns the required size; pointers inside the
    /// decoded struct refer into the output buffer, so it must stay allocated while they are read.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptDecodeObject(
        uint dwCertEncodingType,
        IntPtr lpszStructType,
        IntPtr pbEncoded,
        uint cbEncoded,
        uint dwFlags,
        IntPtr pvStructInfo,
        ref uint pcbStructInfo);

    /// <summary>
    /// Returns the character count including the terminating null; called with psz zero and csz
    /// zero it reports the required length, and since output is UTF-16 the buffer then needs csz *
    /// 2 bytes.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint CertNameToStrW(
        uint dwCertEncodingType,
        IntPtr pName,
        uint dwStrType,
        IntPtr psz,
        uint csz);

    /// <summary>
    /// Fields mirror the native layout in order; cbSize must be set to Marshal.SizeOf of this
    /// struct, which includes HashEncryptionAlgorithm and pvHashEncryptionAuxInfo.
    /// </summary>
    public struct CRYPT_SIGN_MESSAGE_PARA
    {
        public uint cbSize;
        public uint dwMsgEncodingType;
        public IntPtr pSigningCert;
        public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
        public IntPtr pvHashAuxInfo;
        public uint cMsgCert;
        public IntPtr rgpMsgCert;
        public uint cMsgCrl;
        public IntPtr rgpMsgCrl;
        public uint cAuthAttr;
        public IntPtr rgAuthAttr;
        public uint cUnauthAttr;
        public IntPtr rgUnauthAttr;
        public uint dwFlags;
        public uint dwInnerContentType;
        public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
        public IntPtr pvHashEncryptionAuxInfo;
    }

    /// <summary>
    /// Called twice: first with pbSignedBlob null to get the size in pcbSignedBlob, then with an
    /// array of that length, after which pcbSignedBlob holds the actual length, possibly smaller.
    /// rgpbToBeSigned and rgcbToBeSigned each need cToBeSigned entries.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptSignMessage(
        ref CRYPT_SIGN_MESSAGE_PARA pSignPara,
        bool fDetachedSignature,
        uint cToBeSigned,
        IntPtr[] rgpbToBeSigned,
        uint[] rgcbToBeSigned,
        [In][Out] byte[] pbSignedBlob,
        ref uint pcbSignedBlob);

    /// <summary>
    /// cbSize must equal Marshal.SizeOf of this struct before the call.
    /// </summary>
    public struct CRYPT_ENCRYPT_MESSAGE_PARA
    {
        public uint cbSize;
        public uint dwMsgEncodingType;
        public IntPtr hCryptProv;
        public CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
        public IntPtr pvEncryptionAuxInfo;
        public uint dwFlags;
        public uint dwInnerContentType;
    }

    /// <summary>
    /// Uses the same two-call sizing as CryptSignMessage; rgpRecipientCert holds cRecipientCert
    /// certificate context pointers.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptEncryptMessage(
        ref CRYPT_ENCRYPT_MESSAGE_PARA pEncryptPara,
        uint cRecipientCert,
        IntPtr[] rgpRecipientCert,
        byte[] pbToBeEncrypted,
        uint cbToBeEncrypted,
        [In][Out] byte[] pbEncryptedBlob,
        ref uint pcbEncryptedBlob);

    /// <summary>
    /// The three CryptAcquireContext bindings reach the same native function and differ only in how
    /// container and provider names are marshaled; this one sends managed strings as ANSI.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern bool CryptAcquireContextA(ref IntPtr phProv, string pszContainer,
            string pszProvider, uint dwProvType, uint dwFlags);

    /// <summary>
    /// Raw-pointer form: the caller passes IntPtr.Zero for an absent name or a UTF-16 pointer it
    /// allocated and later frees.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptAcquireContext(ref IntPtr phProv, IntPtr pszContainer,
            IntPtr pszProvider, uint dwProvType, uint dwFlags);

    /// <summary>
    /// Releases a context from any of the CryptAcquireContext bindings.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern Boolean CryptReleaseContext(IntPtr hProv, uint dwFlags);

    /// <summary>
    /// The hash handle written to phHash must be released with CryptDestroyHash; Algid takes values
    /// such as CALG_SHA_256.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern Boolean CryptCreateHash(IntPtr hProv, uint Algid, IntPtr hKey, uint dwFlags, ref IntPtr phHash);

    /// <summary>
    /// Two overloads of one native call: the IntPtr form hashes unmanaged memory, the byte[] form a
    /// managed array; repeated calls on the same handle extend the same hash.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern Boolean CryptHashData(IntPtr hHash, IntPtr pbData, uint dwDataLen, uint dwFlags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern Boolean CryptHashData(IntPtr hHash, byte[] pbData, uint dwDataLen, uint dwFlags);

    /// <summary>
    /// Size-then-fill: pbSignature zero returns the signature length in pdwSigLen; the key used is
    /// the one at dwKeySpec, such as AT_SIGNATURE, in the context the hash was created in.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern Boolean CryptSignHash(IntPtr hHash, uint dwKeySpec, IntPtr szDescription, uint dwFlags, IntPtr pbSignature, ref uint pdwSigLen);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern Boolean CryptDestroyHash(IntPtr hHash);

    /// <summary>
    /// pdwDataLen carries the array size in and the number of bytes written out.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto) ]
    public static extern Boolean CryptGetHashParam(IntPtr hHash, uint dwParam, byte[] pbData, ref uint pdwDataLen, uint dwFlags);

    /// <summary>
    /// Key handles are typed UIntPtr throughout these bindings, so a handle from CryptImportKey or
    /// CryptGetUserKey passes straight to CryptDestroyKey and CryptExportKey.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern Boolean CryptDestroyKey(UIntPtr hKey);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern Boolean CryptImportKey( IntPtr hProv, byte[] pbData,  uint dwDataLen,  UIntPtr hPubKey,  uint dwFlags, ref UIntPtr phKey);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern Boolean CryptGetUserKey(IntPtr hProv, uint dwKeySpec, ref UIntPtr phUserKey);

    /// <summary>
    /// Size-then-fill: pbData null returns the blob size; [In][Out] makes the marshaler copy the
    /// bytes native code wrote back into the array.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern Boolean CryptExportKey(UIntPtr hKey, UIntPtr hExpKey, uint dwBlobType, uint dwFlags, [In][Out] byte[] pbData, ref uint pdwDataLen);

    /// <summary>
    /// Wide form taking managed strings; a null literal for a name selects this overload over the
    /// IntPtr one, because null does not convert to IntPtr.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptAcquireContext(ref IntPtr phProv, string pszContainer,
            string pszProvider, uint dwProvType, uint dwFlags);

    /// <summary>
    /// Holds parameters already in encoded form, such as the output of EncodeObject.
    /// </summary>
    public struct CRYPT_OBJID_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// Same layout as CRYPTOAPI_BLOB (a 32-bit count then a pointer); CERT_INFO uses it for the
    /// serial number and for the encoded Issuer and Subject names.
    /// </summary>
    public struct CRYPT_INTEGER_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// rgValue points to cValue consecutive blobs holding encoded values; pszObjId is a raw pointer
    /// to an ANSI string.
    /// </summary>
    public struct CRYPT_ATTRIBUTE
    {
        public IntPtr pszObjId;
        public uint cValue;
        public IntPtr rgValue;
    }

    /// <summary>
    /// pszObjId is a managed string, so marshaling this struct makes a native copy; the struct
    /// declares no CharSet, so that copy uses the default ANSI encoding.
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

    public struct CRYPT_RSAES_OAEP_PARA
    {
        private CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
        private CRYPT_MASK_GEN_ALGORITHM MaskGenAlgorithm;
        private CRYPT_PSOURCE_ALGORITHM PSourceAlgorithm;
    }

    /// <summary>
    /// The issuer-and-serial form of a certificate identifier: an encoded issuer name plus the
    /// serial bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CERT_ISSUER_SERIAL_NUMBER
    {
        public CRYPT_INTEGER_BLOB Issuer;
        public CRYPT_INTEGER_BLOB SerialNumber;
    }

    /// <summary>
    /// All three members sit at offset 0, reproducing a native union: only the member selected by
    /// CERT_ID.dwIdChoice is meaningful, writing one overwrites the others, and the size is that of
    /// the largest member.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    internal struct CERT_ID_UNION
    {
        [FieldOffset(0)]
        internal CERT_ISSUER_SERIAL_NUMBER IssuerSerialNumber;
        [FieldOffset(0)]
        internal CRYPT_INTEGER_BLOB KeyId;
        [FieldOffset(0)]
        internal CRYPT_INTEGER_BLOB HashId;
    }

    /// <summary>
    /// dwIdChoice determines which member of Value the native side reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CERT_ID
    {
        public uint dwIdChoice;
        internal CERT_ID_UNION Value;
    }

    /// <summary>
    /// cbSize must be Marshal.SizeOf of this struct; rgpRecipients and rgCmsRecipients are
    /// alternative recipient lists, and the unused one stays zero.
    /// </summary>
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

    /// <summary>
    /// dwRecipientChoice determines which pointer in Value native code follows; for key transport
    /// it reads pKeyTrans as a CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO.
    /// </summary>
    public struct CMSG_RECIPIENT_ENCODE_INFO
    {
        public uint dwRecipientChoice;
        public CMSG_RECIPIENT_ENCODE_INFO_UNION Value;
    }

    /// <summary>
    /// Three pointers overlaid at offset 0, so the union is one pointer wide and holds one of them
    /// at a time.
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

    /// <summary>
    /// cbSize must be Marshal.SizeOf of this struct; RecipientPublicKey and RecipientId describe
    /// the recipient's certificate.
    /// </summary>
    public struct CMSG_KEY_TRANS_RECIPIENT_ENCODE_INFO
    {
        public uint cbSize;
        public CRYPT_ALGORITHM_IDENTIFIER KeyEncryptionAlgorithm;
        public IntPtr pvKeyEncryptionAuxInfo;
        public UIntPtr hCryptProv;
        public CRYPT_BIT_BLOB RecipientPublicKey;
        public CERT_ID RecipientId;
    }

    /// <summary>
    /// Read from the buffer CertGetCertificateContextProperty returns for
    /// CERT_KEY_PROV_INFO_PROP_ID; the two name fields are raw UTF-16 pointers into that buffer,
    /// readable with Marshal.PtrToStringUni.
    /// </summary>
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

    /// <summary>
    /// A copy read from a context pointer with Marshal.PtrToStructure: pbCertEncoded and
    /// cbCertEncoded give the encoded certificate, pCertInfo the parsed CERT_INFO; freeing the
    /// context invalidates every pointer in the copy.
    /// </summary>
    public struct CERT_CONTEXT
    {
        public uint dwCertEncodingType;
        public IntPtr pbCertEncoded;
        public uint cbCertEncoded;
        public IntPtr pCertInfo;
        public IntPtr hCertStore;
    }

    /// <summary>
    /// Issuer and Subject are encoded names whose addresses can be passed as pName to
    /// CertNameToStrW; rgExtension points to cExtension entries.
    /// </summary>
    public struct CERT_INFO
    {
        public uint dwVersion;
        public CRYPT_INTEGER_BLOB SerialNumber;
        public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
        public CRYPT_INTEGER_BLOB Issuer;
        public FILETIME NotBefore;
        public FILETIME NotAfter;
        public CRYPT_INTEGER_BLOB Subject;
        public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
        public CRYPT_BIT_BLOB IssuerUniqueId;
        public CRYPT_BIT_BLOB SubjectUniqueId;
        public uint cExtension;
        public IntPtr rgExtension;
    }

    /// <summary>
    /// cUnusedBits counts padding bits in the last byte: cbData 3 with cUnusedBits 4 carries 20
    /// significant bits.
    /// </summary>
    public struct CRYPT_BIT_BLOB
    {
        public int cbData;
        public IntPtr pbData;
        public uint cUnusedBits;
    }

    /// <summary>
    /// Two halves of one 64-bit count: ((long)dwHighDateTime &lt;&lt; 32) | dwLowDateTime gives the
    /// value DateTime.FromFileTimeUtc accepts.
    /// </summary>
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
    /// Offsets 0, 8 and 16 space the fields for 8-byte pointers.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct CERT_RDN_ATTR_2
    {
        [FieldOffset(0)]
        public IntPtr pszObjId;
        [FieldOffset(8)]
        public IntPtr pbData;
        [FieldOffset(16)]
        public Int16 cbData;
    }

    /// <summary>
    /// Offsets 0, 4 and 8 space the fields for 4-byte pointers.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct CERT_NAME_VALUE
    {
        [FieldOffset(0)]
        public IntPtr pbData;
        [FieldOffset(4)]
        public IntPtr pAltData;
        [FieldOffset(8)]
        public Int16 cbData;
    }

    /// <summary>
    /// Uses 8-byte pointer spacing; Subject, SubjectName, cRDN, SubjectData and rgRDN2 all sit at
    /// offset 32, so they are alternative views of the same bytes, and writing any one changes the
    /// others.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct CERT_NAME_INFO_64
    {
        [FieldOffset(0)]
        public IntPtr pPubKeyAlgorithm;
        [FieldOffset(8)]
        public IntPtr pPubKey;
        [FieldOffset(16)]
        public Int16 SignatureAlgorithm;
        [FieldOffset(18)]
        public Int16 Signature;
        [FieldOffset(20)]
        public UInt32 SerialNumber;
        [FieldOffset(24)]
        public UInt32 NotBefore;
        [FieldOffset(28)]
        public UInt32 NotAfter;
        [FieldOffset(32)]
        public UInt32 Subject;
        [FieldOffset(32)]
        public IntPtr SubjectName;
        [FieldOffset(32)]
        public UInt32 cRDN;
        [FieldOffset(36)]
        public IntPtr rgRDN;
        [FieldOffset(32)]
        public IntPtr SubjectData;
        [FieldOffset(40)]
        public UInt16 Subject2;
        [FieldOffset(42)]
        public UInt16 Subject3;
        [FieldOffset(32)]
        public IntPtr rgRDN2;
        [FieldOffset(40)]
        public Int16 RDN1;
        [FieldOffset(42)]
        public Int16 RDN2;
        [FieldOffset(44)]
        public Int16 RDN3;
        [FieldOffset(46)]
        public Int16 RDN4;
    }

    /// <summary>
    /// Same member order as CERT_NAME_INFO_64 with 4-byte pointer spacing; here the overlaid group
    /// shares offset 24 instead of 32.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct CERT_NAME_INFO
    {
        [FieldOffset(0)]
        public IntPtr pPubKeyAlgorithm;
        [FieldOffset(4)]
        public IntPtr pPubKey;
        [FieldOffset(8)]
        public Int16 SignatureAlgorithm;
        [FieldOffset(10)]
        public Int16 Signature;
        [FieldOffset(12)]
        public UInt32 SerialNumber;
        [FieldOffset(16)]
        public UInt32 NotBefore;
        [FieldOffset(20)]
        public UInt32 NotAfter;
        [FieldOffset(24)]
        public UInt32 Subject;
        [FieldOffset(24)]
        public IntPtr SubjectName;
        [FieldOffset(24)]
        public UInt32 cRDN;
        [FieldOffset(28)]
        public IntPtr rgRDN;
        [FieldOffset(24)]
        public IntPtr SubjectData;
        [FieldOffset(28)]
        public UInt16 Subject2;
        [FieldOffset(30)]
        public UInt16 Subject3;
        [FieldOffset(24)]
        public IntPtr rgRDN2;
        [FieldOffset(28)]
        public Int16 RDN1;
        [FieldOffset(30)]
        public Int16 RDN2;
        [FieldOffset(32)]
        public Int16 RDN3;
        [FieldOffset(34)]
        public Int16 RDN4;
    }

    /// <summary>
    /// Status values DnsQuery_W can return: 0 is success and 9001 to 9018 report server response
    /// codes; the int base lets a cast compare them with the Int32 result.
    /// </summary>
    private enum DnsResponseCode : int
    {
        DNS_ERROR_RCODE_NO_ERROR = 0,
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
        DNS_ERROR_RCODE_BADTIME = 9018,
    }

    /// <summary>
    /// Bit flags OR-ed into the options argument; DNS_QUERY_STANDARD is 0, meaning none set, and
    /// DNS_QUERY_RESERVED, -16777216, is 0xFF000000 as a signed int, covering the top byte.
    /// </summary>
    private enum DnsQueryOption : int
    {
        DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 1,
        DNS_QUERY_BYPASS_CACHE = 8,
        DNS_QUERY_DONT_RESET_TTL_VALUES = 0x100000,
        DNS_QUERY_NO_HOSTS_FILE = 0x40,
        DNS_QUERY_NO_LOCAL_NAME = 0x20,
        DNS_QUERY_NO_NETBT = 0x80,
        DNS_QUERY_NO_RECURSION = 4,
        DNS_QUERY_NO_WIRE_QUERY = 0x10,
        DNS_QUERY_RESERVED = (-16777216),
        DNS_QUERY_RETURN_MESSAGE = 0x200,
        DNS_QUERY_STANDARD = 0,
        DNS_QUERY_TREAT_AS_FQDN = 0x1000,
        DNS_QUERY_USE_TCP_ONLY = 2,
        DNS_QUERY_WIRE_ONLY = 0x100,
    }

    /// <summary>
    /// Record type codes for wType; each trailing comment gives the decimal form of the same value.
    /// </summary>
    private enum DnsRecordType : int
    {
        DNS_TYPE_A = 0x0001, /* 1 */
        DNS_TYPE_CNAME = 0x0005, /* 5 */
        DNS_TYPE_MX = 0x000f, /* 15 */
        DNS_TYPE_SRV = 0x0021, /* 33 */
    }

    /// <summary>
    /// Returns its status directly rather than through GetLastWin32Error; on success ppQueryResults
    /// receives a record list that must be released with DnsRecordListFree, and pszName is a raw
    /// UTF-16 pointer.
    /// </summary>
    [DllImport("Dnsapi", CharSet = CharSet.Unicode, SetLastError=true)]
    private static extern Int32 DnsQuery_W(
        IntPtr pszName,
        DnsRecordType wType,
        DnsQueryOption options,
        IntPtr aipServers,
        ref IntPtr ppQueryResults,
        IntPtr pReserved);

    [DllImport("Dnsapi", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern void DnsRecordListFree(
        IntPtr pRecordList,
        Int32 FreeType);

    
    /// <summary>
    /// Encodes the native struct at pvStructInfo with MY_ENCODING_TYPE and the given structure
    /// type, either a string pointer or a small integer such as PKCS_RSAES_OAEP_PARAMETERS; throws
    /// Win32Exception carrying the last Win32 error if either native call fails.
    /// </summary>
    public static byte[] EncodeObject(IntPtr pvStructInfo, IntPtr lpszStructType)
    {
        byte[] result = null;
        uint cbEncodedBlob = 0;
        IntPtr pbEncodedBlob = IntPtr.Zero;
        try
        {
            // get encoded length
            bool bResult = CryptEncodeObject(CryptoNativeMethods.MY_ENCODING_TYPE,
                lpszStructType, pvStructInfo, pbEncodedBlob, ref cbEncodedBlob);
            if (!bResult)
            {
                throw new Win32Exception();
            }

            // One byte more than reported is allocated, and the second call may lower
            // cbEncodedBlob to what it wrote: a size of 10 allocates 11 bytes, and if 9 are
            // written only 9 are copied.
            pbEncodedBlob = Marshal.AllocHGlobal((int)(cbEncodedBlob + 1));
         
            // encode object
            bResult = CryptEncodeObject(CryptoNativeMethods.MY_ENCODING_TYPE,
                lpszStructType, pvStructInfo, pbEncodedBlob, ref cbEncodedBlob);
            if (!bResult)
            {
                throw new Win32Exception();
            }

            // Sized from the count after the second call, so the array holds exactly the written
            // bytes.
            byte[] encodedBlob = new byte[cbEncodedBlob];

            Marshal.Copy(pbEncodedBlob, encodedBlob, 0, encodedBlob.Length);
            result = encodedBlob;
        }
        finally
        {
            // Runs on success and on exception; if the first call threw, the pointer is still zero
            // and nothing is freed.
            if (pbEncodedBlob != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pbEncodedBlob);
                pbEncodedBlob = IntPtr.Zero;
            }
        }

        return result;
    }

    /// <summary>
    /// Marshal.GetLastWin32Error reports the error saved after the most recent SetLastError = true
    /// import on this thread, so read it right after the failing call, before another such call
    /// overwrites it.
    /// </summary>
    public static int GetLastWin32Error()
    {
        return Marshal.GetLastWin32Error();
    }

    /// <summary>
    /// Runs once before first use of any static member; the string fields come from
    /// bbyqmos.zjpcvcwr, and an exception there surfaces as TypeInitializationException, leaving
    /// the class unusable for the rest of the process.
    /// </summary>
    static CryptoNativeMethods()
    {
        CMSG_SIGNER_CERT_INFO_PARAM = 7u;
        PROV_RSA_FULL = 1u;
        AT_SIGNATURE = 2u;
        CRYPT_NEWKEYSET = 8u;
        CRYPT_MACHINE_KEYSET = 0x00000020;
        CRYPT_USER_KEYSET = 0x00001000;
        CRYPT_VERIFYCONTEXT = 0xF0000000;
        CERT_CLOSE_STORE_FORCE_FLAG = 1u;
        CERT_CLOSE_STORE_CHECK_FLAG = 2u;
        X509_ASN_ENCODING = 1u;
        PKCS_7_ASN_ENCODING = 0x00010000;
        // Both encodings combined: X509_ASN_ENCODING 0x1 | PKCS_7_ASN_ENCODING 0x10000 = 0x10001,
        // the value EncodeObject passes on both of its calls.
        MY_ENCODING_TYPE = 0x00010001;
        CMSG_DATA = 1u;
        ProviderName = bbyqmos.zjpcvcwr(22023);
        PROV_RSA_AES = 24u;
        AesProviderName = bbyqmos.zjpcvcwr(21231);
        CERT_FIND_ANY = 0u;
        CERT_FIND_SUBJECT_STR_W = 0x00080007;
        CERT_FIND_SHA1_HASH = 0x00010000;
        CERT_FIND_SUBJECT_NAME = 0x00020007;
        CERT_STORE_OPEN_EXISTING_FLAG = 0x4000;
        CERT_STORE_READONLY_FLAG = 0x8000;
        CERT_KEY_PROV_INFO_PROP_ID = 2u;
        CRYPT_DELETEKEYSET = 0x00000010;
        CRYPT_E_NOT_FOUND = 0x80092004;
        // Decimal forms of ALG_ID values for CryptCreateHash: 32780 is 0x800C and 32771 is 0x8003.
        CALG_SHA_256 = 32780u;
        CALG_MD5 = 32771u;
        ObjectId01 = bbyqmos.zjpcvcwr(22239);
        ObjectId02 = bbyqmos.zjpcvcwr(22220);
        ObjectId03 = bbyqmos.zjpcvcwr(22073);
        ObjectId04 = bbyqmos.zjpcvcwr(22060);
        ObjectId05 = bbyqmos.zjpcvcwr(17827);
        ObjectId06 = bbyqmos.zjpcvcwr(17820);
        ObjectId07 = bbyqmos.zjpcvcwr(17908);
        ObjectId08 = bbyqmos.zjpcvcwr(17571);
        ObjectId09 = bbyqmos.zjpcvcwr(17552);
        ObjectId10 = bbyqmos.zjpcvcwr(17551);
        ObjectId11 = bbyqmos.zjpcvcwr(17883);
        ObjectId12 = bbyqmos.zjpcvcwr(17720);
        ObjectId13 = bbyqmos.zjpcvcwr(17672);
        ObjectId14 = bbyqmos.zjpcvcwr(17763);
        ObjectId15 = bbyqmos.zjpcvcwr(17758);
        ObjectId16 = bbyqmos.zjpcvcwr(17737);
        ObjectId17 = bbyqmos.zjpcvcwr(17656);
        // CryptoAPI treats an lpszStructType whose high word is zero as a predefined structure ID
        // rather than a string pointer, which is why these are built from plain integers.
        PKCS_RSA_SSA_PSS_PARAMETERS = new IntPtr(75);
        PKCS_RSAES_OAEP_PARAMETERS = new IntPtr(76);
        CERT_OID_NAME_STR = 2u;
        CERT_X500_NAME_STR = 3u;
        CERT_SIMPLE_NAME_STR = 1u;
        CRYPT_ACQUIRE_CACHE_FLAG = 1u;
    }
}
