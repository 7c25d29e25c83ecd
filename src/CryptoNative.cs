/*
 * Declares P/Invoke bindings for Windows CryptoAPI functions in crypt32 and advapi32 and for DNS
 * queries in dnsapi, along with the constants and structures those calls read and write. Callers
 * fill structures or unmanaged buffers, pass pointers or refs to the extern methods, and read the
 * results back. Many of these calls work in two steps: first a null buffer to learn the size, then
 * a buffer of that size. EncodeObject wraps that two-step pattern for CryptEncodeObject, and
 * GetLastError reads the error code the runtime saves for imports marked SetLastError. Handles and
 * contexts these calls return must be released through the matching close, free, release or
 * destroy import.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.ComponentModel;

internal partial class CryptoNative
{
    /// <summary>
    /// Blob type value for the dwBlobType argument of CryptExportKey.
    /// </summary>
    public static readonly uint PRIVATEKEYBLOB = 7;

    #region CryptAcquireContext
    /// <summary>
    /// Provider types and flags passed as dwProvType and dwFlags to the CryptAcquireContext
    /// imports. They are declared static readonly rather than const, so they cannot be used where a
    /// compile-time constant is required, such as a case label.
    /// </summary>
    public readonly static uint PROV_RSA_FULL = 0x00000001;
    public readonly static uint PROV_RSA_SIG = 0x00000002;
    public readonly static uint CRYPT_NEWKEYSET = 0x00000008;
    public readonly static uint CRYPT_MACHINE_KEYSET = 0x00000020;
    public readonly static uint CRYPT_USER_KEYSET = 0x00001000;
    /// <summary>
    /// With this flag, CryptAcquireContext opens a provider without a key container, so the
    /// container name can be null.
    /// </summary>
    public readonly static uint CRYPT_VERIFYCONTEXT = 0xF0000000;
    #endregion


    #region CryptGenKey
    /// <summary>
    /// Flags for key generation, plus certificate and message encoding types.
    /// </summary>
    public readonly static uint CRYPT_EXPORTABLE = 0x00000001;
    public readonly static uint CRYPT_USER_PROTECTED = 0x00000002;
    public readonly static uint AT_KEYEXCHANGE = 0x00000001;
    public readonly static uint PKCS_7_ASN_ENCODING = 0x00010000;
    /// <summary>
    /// This value is the bitwise OR of PKCS_7_ASN_ENCODING and X509_ASN_ENCODING: 0x00010000 |
    /// 0x00000001 = 0x00010001. EncodeObject uses it, so every object it encodes is handled as an
    /// ASN.1 structure.
    /// </summary>
    public readonly static uint MY_ENCODING_TYPE = 0x00010001;
    public readonly static uint X509_ASN_ENCODING = 0x00000001;
    #endregion


    #region crypt32 dll imp
    /// <summary>
    /// Provider names are passed as szProvider to the CryptAcquireContext imports. PROV_RSA_AES is
    /// the provider type that pairs with MS_ENH_RSA_AES_PROV.
    /// </summary>
    public readonly static string MS_DEF_PROV = "Microsoft Base Cryptographic Provider v1.0";
    public readonly static uint PROV_RSA_AES = 24;
    public readonly static string MS_ENH_RSA_AES_PROV = "Microsoft Enhanced RSA and AES Cryptographic Provider";
    /// <summary>
    /// Values for the dwFindType argument of CertFindCertificateInStore. The type that is chosen
    /// decides what pvFindPara must point to, such as a hash blob or a subject string.
    /// </summary>
    public readonly static uint CERT_FIND_ANY = 0x00000000;
    public readonly static uint CERT_FIND_SUBJECT_STR = 0x00080007;
    public readonly static uint CERT_FIND_SHA1_HASH = 0x00010000;
    public readonly static uint CERT_FIND_SUBJECT_NAME = 0x00020007;
    public readonly static int MAX_BUFFER_SIZE = 16384;
    public readonly static uint CERT_STORE_READONLY_FLAG = 0x8000;
    public readonly static uint CERT_KEY_PROV_INFO_PROP_ID = 2;
    /// <summary>
    /// An MD5 digest is 16 bytes long, so a buffer of this size holds the whole hash value.
    /// </summary>
    public readonly static uint HASH_MD5_SIZE = 16;
    /// <summary>
    /// An HRESULT-style code, compared against error values returned by crypt32 calls.
    /// </summary>
    public readonly static uint CRYPT_E_NOT_FOUND = 0x80092004;
    public readonly static uint CALG_SHA_256 = 32780;
    public readonly static uint CALG_MD5 = 32771;
    /// <summary>
    /// Dotted object identifiers are stored as managed strings. They are meant for
    /// CRYPT_ALGORITHM_IDENTIFIER.pszObjId and similar fields, which marshal them to native
    /// strings.
    /// </summary>
    public readonly static string szOID_RSA_RC2CBC = "1.2.840.113549.3.2";
    public readonly static string szOID_RSA_RC4 = "1.2.840.113549.3.4";
    public readonly static string szOID_OIWSEC_desCBC = "1.3.14.3.2.7";
    public readonly static string szOID_RSA_DES_EDE3_CBC = "1.2.840.113549.3.7";
    public readonly static string szOID_NIST_AES128_CBC = "2.16.840.1.101.3.4.1.2";
    public readonly static string szOID_NIST_AES192_CBC = "2.16.840.1.101.3.4.1.22";
    public readonly static string szOID_NIST_AES256_CBC = "2.16.840.1.101.3.4.1.42";
    public readonly static string szOID_RSA_MD5 = "1.2.840.113549.2.5";
    public readonly static string szOID_OIWSEC_sha1 = "1.3.14.3.2.26";
    public readonly static string szOID_NIST_sha256 = "2.16.840.1.101.3.4.2.1";
    public readonly static string szOID_NIST_sha384 = "2.16.840.1.101.3.4.2.2";
    public readonly static string szOID_NIST_sha512 = "2.16.840.1.101.3.4.2.3";
    public readonly static string szOID_RSAES_OAEP = "1.2.840.113549.1.1.7";
    public readonly static string szOID_RSA_MGF1 = "1.2.840.113549.1.1.8";
    public readonly static string szOID_RSA_PSPECIFIED = "1.2.840.113549.1.1.9";
    public readonly static string szOID_RSA_SSA_PSS = "1.2.840.113549.1.1.10";
    public readonly static string szOID_RSA_signingTime = "1.2.840.113549.1.9.5";
    // wincrypt.h values for the CryptMsg and CryptEncryptMessage calls in CmsMessageCrypto.
    public readonly static uint CRYPT_SILENT = 0x00000040;
    /// <summary>
    /// This has the same value as MY_ENCODING_TYPE: PKCS #7 and X.509 ASN.1 encoding combined.
    /// </summary>
    public readonly static uint ENCODING_TYPE = 0x00010001;
    /// <summary>
    /// CMSG_ENVELOPED is the message type passed to CryptMsgOpenToEncode. CMSG_CONTENT_PARAM is the
    /// dwParamType passed to CryptMsgGetParam to read back the encoded message.
    /// </summary>
    public readonly static uint CMSG_ENVELOPED = 3;
    public readonly static uint CMSG_CONTENT_PARAM = 2;
    /// <summary>
    /// These values select which arm of a union is valid. CMSG_KEY_TRANS_RECIPIENT selects
    /// CMSG_RECIPIENT_UNION.pKeyTrans. CERT_ID_ISSUER_SERIAL_NUMBER selects
    /// CERT_ID_UNION.IssuerSerialNumber.
    /// </summary>
    public readonly static uint CMSG_KEY_TRANS_RECIPIENT = 1;
    public readonly static uint CERT_ID_ISSUER_SERIAL_NUMBER = 1;
    /// <summary>
    /// These are typed IntPtr because CryptEncodeObject and CryptDecodeObject take lpszStructType
    /// as a pointer. A small integer in that slot names a predefined structure type instead of
    /// pointing to a string.
    /// </summary>
    public readonly static IntPtr PKCS_RSA_SSA_PSS_PARAMETERS = new IntPtr(75);
    public readonly static IntPtr PKCS_RSAES_OAEP_PARAMETERS = new IntPtr(76);
    /// <summary>
    /// Values for dwStrType of CertNameToStr, which set how a name blob is rendered as text.
    /// </summary>
    public readonly static uint CERT_OID_NAME_STR = 0x00000002;
    public readonly static uint CERT_X500_NAME_STR = 0x00000003;
    public readonly static uint CERT_SIMPLE_NAME_STR = 0x00000001;
    /// <summary>
    /// Passed to CertCloseStore to force the store closed even while contexts taken from it are
    /// still in use.
    /// </summary>
    public readonly static uint CERT_CLOSE_STORE_FORCE_FLAG = 1;


    /// <summary>
    /// Opens a message handle for encoding. It returns IntPtr.Zero on failure, with the error in
    /// GetLastError. pvMsgEncodeInfo points to an encode-info structure such as
    /// CMSG_ENVELOPED_ENCODE_INFO, which must stay valid until the handle is closed. The handle
    /// must end in CryptMsgClose.
    /// </summary>
    [DllImportAttribute("crypt32.dll", EntryPoint = "CryptMsgOpenToEncode", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    public extern static IntPtr CryptMsgOpenToEncode(uint dwMsgEncodingType,
    uint dwFlags,
    uint dwMsgType,
    IntPtr pvMsgEncodeInfo,
    IntPtr pszInnerContentObjID,
    IntPtr pStreamInfo);

    /// <summary>
    /// Returns the encoded size for the given content length without encoding anything. Callers use
    /// it to size an output buffer in advance.
    /// </summary>
    [DllImportAttribute("crypt32.dll", EntryPoint = "CryptMsgCalculateEncodedLength", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    public extern static uint CryptMsgCalculateEncodedLength(uint dwMsgEncodingType,
    uint dwFlags,
    uint dwMsgType,
    IntPtr pvMsgEncodeInfo,
    IntPtr pszInnerContentObjID,
    uint cbData);

    /// <summary>
    /// Passes content into an open message. fFinal must be true on the last, or only, call so that
    /// the message is completed before CryptMsgGetParam reads it.
    /// </summary>
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgUpdate",
    CharSet = CharSet.Auto,
    SetLastError = true)]
    public extern static bool CryptMsgUpdate(IntPtr hCryptMsg,
    byte[] pbData,
    uint cbData,
    bool fFinal);

    /// <summary>
    /// Reads a message parameter using the two-call pattern. With pvData set to IntPtr.Zero,
    /// pcbData receives the required size. A second call with a buffer of that size fills it, and
    /// pcbData is updated to the bytes written.
    /// </summary>
    [DllImport(
        "Crypt32.dll",
        EntryPoint = "CryptMsgGetParam",
        CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptMsgGetParam(IntPtr hCryptMsg,
    uint dwParamType,
    uint dwIndex,
    IntPtr pvData,
    ref uint pcbData);

    /// <summary>
    /// Releases a handle from CryptMsgOpenToEncode. Call it even after a failed update or get, or
    /// the handle stays allocated.
    /// </summary>
    [DllImport(
    "Crypt32.dll",
    EntryPoint = "CryptMsgClose",
    CharSet = CharSet.Auto,
    SetLastError = true)]
    public extern static bool CryptMsgClose(IntPtr hCryptMsg);

    /// <summary>
    /// Imports PKCS #12 data held in a CRYPTOAPI_BLOB into a temporary store. szPassword is a
    /// pointer to a Unicode string. The returned store handle must be closed with CertCloseStore.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr PFXImportCertStore(ref CRYPTOAPI_BLOB pPFX,
    IntPtr szPassword,
    uint dwFlags);

    /// <summary>
    /// Closes a store handle. dwFlags can be CERT_CLOSE_STORE_FORCE_FLAG.
    /// </summary>
    [DllImportAttribute("crypt32.dll", EntryPoint = "CertCloseStore", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CertCloseStore(IntPtr hCertStore,
    uint dwFlags);

    /// <summary>
    /// Builds a certificate context from encoded bytes held in unmanaged memory. The result is
    /// freed with CertFreeCertificateContext.
    /// </summary>
    [DllImportAttribute("crypt32.dll", EntryPoint = "CertCreateCertificateContext", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr CertCreateCertificateContext(uint dwCertEncodingType,
    IntPtr pbCertEncoded,
    uint cbCertEncoded);

    /// <summary>
    /// Searches a store for a certificate. Pass the previous result as pPrevCertContext to continue
    /// the search; the native call frees that previous context. It returns IntPtr.Zero when there
    /// are no more matches.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr CertFindCertificateInStore(IntPtr hCertStore,
    uint dwCertEncodingType,
    uint dwFindFlags,
    uint dwFindType,
    IntPtr pvFindPara,
    IntPtr pPrevCertContext);

    /// <summary>
    /// This overload takes the find parameter as a blob, which is passed to the native function by
    /// pointer. It reaches the same native entry point as the overload above.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr CertFindCertificateInStore(IntPtr hCertStore,
    uint dwCertEncodingType,
    uint dwFindFlags,
    uint dwFindType,
    in CRYPTOAPI_BLOB pvFindPara,
    IntPtr pPrevCertContext);

    /// <summary>
    /// Finds certificate chains in a store. pPrevChainContext follows the same continuation pattern
    /// as CertFindCertificateInStore.
    /// </summary>
    [DllImport(
    "crypt32.dll",
    EntryPoint = "CertFindChainInStore",
    SetLastError = true,
    CharSet = CharSet.Auto)]
    public extern static IntPtr CertFindChainInStore(IntPtr hCertStore,
    uint dwCertEncodingType,
    uint dwFindFlags,
    uint dwFindType,
    IntPtr pvFindPara,
    IntPtr pPrevChainContext);

    /// <summary>
    /// Returns true when the issuer and serial number of the two CERT_INFO structures match.
    /// </summary>
    [DllImport(
    "crypt32.dll",
    EntryPoint = "CertCompareCertificate",
    CharSet = CharSet.Auto,
    SetLastError = true)]
    public extern static bool CertCompareCertificate(uint dwCertEncodingType,
    IntPtr pCertId1,
    IntPtr pCertId2);

    /// <summary>
    /// Releases one reference to a certificate context. Each context obtained from a find, create
    /// or duplicate call needs exactly one matching free.
    /// </summary>
    [DllImport(
    "crypt32.dll",
    EntryPoint = "CertFreeCertificateContext",
    CharSet = CharSet.Auto,
    SetLastError = true)]
    public extern static bool CertFreeCertificateContext(IntPtr pCertContext);

    /// <summary>
    /// Adds a reference to a context and returns the same pointer. The caller must then free it one
    /// more time.
    /// </summary>
    [DllImport(
    "crypt32.dll",
    EntryPoint = "CertDuplicateCertificateContext",
    CharSet = CharSet.Auto,
    SetLastError = true)]
    public extern static IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

    /// <summary>
    /// Adds a reference to a store handle. Each duplicate needs its own CertCloseStore.
    /// </summary>
    [DllImport(
        "crypt32.dll",
        EntryPoint = "CertDuplicateStore",
        CharSet = CharSet.Auto,
        SetLastError = true)]
    public extern static IntPtr CertDuplicateStore(IntPtr hCertStore);

    /// <summary>
    /// Opens a store. lpszStoreProvider and pvPara are raw pointers, so the caller marshals any
    /// provider name or parameter string and frees it afterwards.
    /// </summary>
    [DllImport(
        "crypt32.dll",
        EntryPoint = "CertOpenStore",
        CharSet = CharSet.Auto,
        SetLastError = true)]
    public extern static IntPtr CertOpenStore(IntPtr lpszStoreProvider,
    uint dwMsgAndCertEncodingType,
    IntPtr hCryptProv,
    uint dwFlags,
    IntPtr pvPara);

    /// <summary>
    /// Reads a certificate property such as CERT_KEY_PROV_INFO_PROP_ID using the same
    /// size-then-data pattern as CryptMsgGetParam. For the key provider property, the returned
    /// buffer holds a CRYPT_KEY_PROV_INFO.
    /// </summary>
    [DllImport(
        "crypt32.dll",
        EntryPoint = "CertGetCertificateContextProperty",
        CharSet = CharSet.Auto,
        SetLastError = true)]
    public extern static bool CertGetCertificateContextProperty(IntPtr pCertContext,
    uint dwPropId,
    IntPtr pvData,
    ref uint pcbData);

    /// <summary>
    /// The W entry point is bound explicitly, so szSubsystemProtocol must point to a Unicode store
    /// name, for example one made with Marshal.StringToHGlobalUni.
    /// </summary>
    [DllImport(
        "crypt32.dll",
        EntryPoint = "CertOpenSystemStoreW",
        CharSet = CharSet.Unicode,
        SetLastError = true)]
    public extern static IntPtr CertOpenSystemStore(IntPtr hProv,
    IntPtr szSubsystemProtocol);

    /// <summary>
    /// Finds an issuer of the subject certificate in the store. pdwFlags carries verification flags
    /// in, and the result of those checks out.
    /// </summary>
    [DllImport(
        "crypt32.dll",
        EntryPoint = "CertGetIssuerCertificateFromStore",
        CharSet = CharSet.Auto,
        SetLastError = true)]
    public extern static IntPtr CertGetIssuerCertificateFromStore(IntPtr hCertStore,
    IntPtr pSubjectContext,
    IntPtr pPrevIssuerContext,
    ref uint pdwFlags);

    /// <summary>
    /// Gets the CSP handle and key spec for a certificate's private key. The handle comes back in
    /// phCryptProv and the key spec in pdwKeySpec. pfCallerFreeProv points to a BOOL that tells the
    /// caller whether it must release the handle.
    /// </summary>
    [DllImport(
        "crypt32.dll",
        EntryPoint = "CryptAcquireCertificatePrivateKey",
        CharSet = CharSet.Auto,
        SetLastError = true)]
    public extern static bool CryptAcquireCertificatePrivateKey(IntPtr pCert,
    uint dwFlags,
    IntPtr pvParameters,
    ref IntPtr phCryptProv,
    ref uint pdwKeySpec,
    IntPtr pfCallerFreeProv);

    /// <summary>
    /// Encodes a structure into ASN.1. With pbEncoded set to IntPtr.Zero, only the size is
    /// reported. EncodeObject below wraps both calls.
    /// </summary>
    [DllImport(
        "crypt32.dll",
        EntryPoint = "CryptEncodeObject",
        CharSet = CharSet.Auto,
        SetLastError = true)]
    public extern static bool CryptEncodeObject(uint dwCertEncodingType,
    IntPtr lpszStructType,
    IntPtr pvStructInfo,
    IntPtr pbEncoded,
    ref uint pcbEncoded);

    /// <summary>
    /// Decodes an ASN.1 blob into a native structure using the same size-then-data pattern.
    /// pvStructInfo must be large enough for the structure and any data it points to.
    /// </summary>
    [DllImport(
        "crypt32.dll",
        EntryPoint = "CryptDecodeObject",
        CharSet = CharSet.Auto,
        SetLastError = true)]
    public extern static bool CryptDecodeObject(uint dwCertEncodingType,
    IntPtr lpszStructType,
    IntPtr pbEncoded,
    uint cbEncoded,
    uint dwFlags,
    IntPtr pvStructInfo,
    ref uint pcbStructInfo);

    /// <summary>
    /// Bound to the W entry point. The return value counts characters, including the terminating
    /// null. Calling it with psz set to IntPtr.Zero and csz set to 0 returns the buffer length to
    /// allocate.
    /// </summary>
    [DllImport("crypt32.dll",
    EntryPoint = "CertNameToStrW",
    CharSet = CharSet.Unicode,
    SetLastError = true)]
    public extern static uint CertNameToStr(uint dwCertEncodingType,
    IntPtr pName,
    uint dwStrType,
    IntPtr psz,
    uint csz);

    /// <summary>
    /// Signs one or more buffers in a single call. With pbSignedBlob null, pcbSignedBlob receives
    /// the needed size, and a second call fills an array of that size.
    /// CRYPT_SIGN_MESSAGE_PARA.cbSize must be set to the struct's marshaled size.
    /// </summary>
    [DllImport("crypt32.dll",
    EntryPoint = "CryptSignMessage",
    CharSet = CharSet.Auto,
    SetLastError = true)]
    public extern static bool CryptSignMessage(ref CRYPT_SIGN_MESSAGE_PARA pSignPara,
    bool fDetachedSignature,
    uint cToBeSigned,
    IntPtr[] rgpbToBeSigned,
    uint[] rgcbToBeSigned,
    [In, Out] byte[] pbSignedBlob,
    ref uint pcbSignedBlob);

    /// <summary>
    /// Encrypts one buffer for the given recipient certificate contexts, using the same null-buffer
    /// sizing call first. CRYPT_ENCRYPT_MESSAGE_PARA.cbSize must be set before the call.
    /// </summary>
    [DllImport("crypt32.dll",
    EntryPoint = "CryptEncryptMessage",
    CharSet = CharSet.Auto,
    SetLastError = true)]
    public extern static bool CryptEncryptMessage(ref CRYPT_ENCRYPT_MESSAGE_PARA pEncryptPara,
    uint cRecipientCert,
    IntPtr[] rgpRecipientCert,
    byte[] pbToBeEncrypted,
    uint cbToBeEncrypted,
    [In, Out] byte[] pbEncryptedBlob,
    ref uint pcbEncryptedBlob);
    #endregion


    #region advapi32.dll imp
    /// <summary>
    /// The ANSI entry point. Container and provider names are marshaled as ANSI strings.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
    public extern static bool CryptAcquireContextA(ref IntPtr phProv,
    string szContainer,
    string szProvider,
    uint dwProvType,
    uint dwFlags);

    /// <summary>
    /// The Unicode entry point with raw pointers, so the caller can pass IntPtr.Zero for a null
    /// container or provider and must free any strings it allocates.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public extern static bool CryptAcquireContextPtr(ref IntPtr phProv,
    IntPtr szContainer,
    IntPtr szProvider,
    uint dwProvType,
    uint dwFlags);

    /// <summary>
    /// Releases a provider handle obtained from any of the CryptAcquireContext imports. dwFlags
    /// must be 0.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptReleaseContext(IntPtr hProv,
    uint dwFlags);

    /// <summary>
    /// Creates a hash object for an algorithm such as CALG_SHA_256 or CALG_MD5. Pass IntPtr.Zero as
    /// hKey for a plain, non-keyed hash. The handle must end in CryptDestroyHash.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptCreateHash(IntPtr hProv,
    uint algId,
    IntPtr hKey,
    uint dwFlags,
    ref IntPtr phHash);

    /// <summary>
    /// Adds data to a hash from unmanaged memory. It can be called repeatedly before the value is
    /// read or signed.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptHashData(IntPtr hHash,
    IntPtr pbData,
    uint dwDataLen,
    uint dwFlags);

    /// <summary>
    /// Same entry point as the overload above, taking a managed array instead of a raw pointer.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptHashData(IntPtr hHash,
    byte[] pbData,
    uint dwDataLen,
    uint dwFlags);

    /// <summary>
    /// Signs the current hash value with the key selected by dwKeySpec. Call it with pbSignature
    /// set to IntPtr.Zero to learn the signature length first.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptSignHash", CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptSignHash(IntPtr hHash,
    uint dwKeySpec,
    IntPtr szDescription,
    uint dwFlags,
    IntPtr pbSignature,
    ref uint pdwSigLen);

    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptDestroyHash(IntPtr hHash);

    /// <summary>
    /// Reads a hash property. pdwDataLen gives the buffer size in and the bytes written out.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptGetHashParam(IntPtr hHash,
    uint dwParam,
    byte[] pbData,
    ref uint pdwDataLen,
    uint dwFlags);

    /// <summary>
    /// Key handles in these imports are UIntPtr, while provider handles are IntPtr. The key-related
    /// calls below keep that split.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptDestroyKey(UIntPtr hKey);

    /// <summary>
    /// Imports a key blob into the provider. The new key handle is written to phKey and must be
    /// released with CryptDestroyKey.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptImportKey", CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptImportKey(IntPtr hProv,
    byte[] pbData,
    uint dwDataLen,
    UIntPtr hPubKey,
    uint dwFlags,
    ref UIntPtr phKey);

    /// <summary>
    /// Gets the key pair for dwKeySpec, for example AT_KEYEXCHANGE, from the open container.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptGetUserKey(IntPtr hProv,
    uint dwKeySpec,
    ref UIntPtr phUserKey);

    /// <summary>
    /// Exports a key as a blob of type dwBlobType, such as PRIVATEKEYBLOB. Call it first with
    /// pbData null to get the length, then with an array of that size. The key must have been
    /// created with CRYPT_EXPORTABLE.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptExportKey", CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptExportKey(UIntPtr hKey,
    UIntPtr hExpKey,
    uint dwBlobType,
    uint dwFlags,
    [In, Out] byte[] pbData,
    ref uint pdwDataLen);

    /// <summary>
    /// Binds the same CryptAcquireContextW entry point as CryptAcquireContextPtr, but takes managed
    /// strings. CharSet.Auto marshals them as Unicode on Windows.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Auto, SetLastError = true)]
    public extern static bool CryptAcquireContextW(ref IntPtr phProv,
    string szContainer,
    string szProvider,
    uint dwProvType,
    uint dwFlags);
    #endregion


    #region dnsapi import
    /// <summary>
    /// Queries DNS for a name and record type. It returns a status code that matches a DnsStatus
    /// value, where 0 means success. On success, ppQueryResults receives a linked list of records
    /// that must be released with DnsRecordListFree.
    /// </summary>
    [DllImport("Dnsapi",
    EntryPoint = "DnsQuery_W",
    CharSet = CharSet.Unicode,
    SetLastError = true)]
    private extern static int DnsQuery(IntPtr pszName,
    DnsQueryType wType,
    DnsQueryOptions options,
    IntPtr pExtra,
    ref IntPtr ppQueryResults,
    IntPtr pReserved);

    /// <summary>
    /// Frees a record list returned by DnsQuery. freeType tells the native side how the list was
    /// allocated.
    /// </summary>
    [DllImport("Dnsapi",
    EntryPoint = "DnsRecordListFree",
    CharSet = CharSet.Auto,
    SetLastError = true)]
    private extern static void DnsRecordListFree(IntPtr pRecordList,
    int freeType);

    /// <summary>
    /// Status codes returned by DnsQuery, with 0 meaning success.
    /// </summary>
    private enum DnsStatus : int
    {
        DNS_ERROR_RCODE_NO_ERROR = 0,
        DNS_ERROR_RECORD_FORMAT = 9001,
        DNS_ERROR_UNKNOWN_RECORD_TYPE = 9002,
        DNS_ERROR_BAD_PACKET = 9003,
        DNS_ERROR_NO_MEMORY = 9004,
        DNS_ERROR_RECORD_TIMED_OUT = 9005,
        DNS_ERROR_NAME_TOO_LONG = 9006,
        DNS_ERROR_INVALID_NAME = 9007,
        DNS_ERROR_INVALID_DATA = 9008,
        DNS_ERROR_RECORD_TOO_LONG = 9009,
        DNS_ERROR_NO_TCPIP = 9010,
        DNS_ERROR_DNS_TIMEOUT = 9016,
        DNS_ERROR_RECORD_OFFSET = 9017,
        DNS_ERROR_BAD_KEY = 9018
    }

    /// <summary>
    /// Bit flags, combined with OR, for the options argument of DnsQuery.
    /// </summary>
    private enum DnsQueryOptions : int
    {
        DNS_QUERY_STANDARD = 0x00000000,
        DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 0x00000001,
        DNS_QUERY_USE_TCP_ONLY = 0x00000002,
        DNS_QUERY_NO_RECURSION = 0x00000004,
        DNS_QUERY_BYPASS_CACHE = 0x00000008,
        DNS_QUERY_NO_WIRE_QUERY = 0x00000010,
        DNS_QUERY_NO_LOCAL_NAME = 0x00000020,
        DNS_QUERY_NO_HOSTS_FILE = 0x00000040,
        DNS_QUERY_NO_NETBT = 0x00000080,
        DNS_QUERY_WIRE_ONLY = 0x00000100,
        DNS_QUERY_RETURN_MESSAGE = 0x00000200,
        DNS_QUERY_TREAT_AS_FQDN = 0x00001000,
        DNS_QUERY_DONT_RESET_TTL_VALUES = 0x00100000,
        DNS_QUERY_RESERVED = unchecked((int)0xFF000000)
    }

    /// <summary>
    /// Record types for DnsQuery. The wType of each returned record decides which overlapping data
    /// fields in the record structs are valid.
    /// </summary>
    private enum DnsQueryType : int
    {
        DNS_TYPE_A = 0x0001,     //  1 a host address
        DNS_TYPE_CNAME = 0x0005,     //  5 the canonical name for an alias
        DNS_TYPE_MX = 0x000f,     //  15 mail exchange
        DNS_TYPE_SRV = 0x0021      //  33 service location
    }
    #endregion


    #region crypt structures
    /// <summary>
    /// Counted byte buffers. cbData gives the length and pbData points to memory that the structure
    /// does not own. The int and uint count variants have the same size.
    /// </summary>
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

    public struct CRYPT_INTEGER_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    public struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// pszObjId points to an OID string, and rgValue points to an array of cValue blobs.
    /// </summary>
    public struct CRYPT_ATTRIBUTE
    {
        public IntPtr pszObjId;
        public uint cValue;
        public IntPtr rgValue;
    }

    /// <summary>
    /// The string field has no CharSet attribute on the struct, so it marshals as an ANSI pointer.
    /// That matches the narrow-string OIDs declared above. Parameters may be empty when the
    /// algorithm takes none.
    /// </summary>
    public struct CRYPT_ALGORITHM_IDENTIFIER
    {
        public string pszObjId;
        public CRYPT_OBJID_BLOB Parameters;
    }

    /// <summary>
    /// Field order must follow the native parameter structure exactly, because the whole struct is
    /// passed by ref to CryptSignMessage. cbSize tells the native side how many of the trailing
    /// fields it may read.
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
    /// Holds a mask generation function OID with its hash. It appears inside
    /// CRYPT_RSAES_OAEP_PARAMETERS.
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

    public struct CRYPT_RSAES_OAEP_PARAMETERS
    {
        private CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
        private CRYPT_MASK_GEN_ALGORITHM MaskGenAlgorithm;
        private CRYPT_PSOURCE_ALGORITHM PSourceAlgorithm;
    }

    /// <summary>
    /// Passed by ref to CryptEncryptMessage. ContentEncryptionAlgorithm takes one of the content
    /// cipher OIDs, such as the AES CBC strings.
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
    /// Identifies a certificate by issuer name blob and serial number blob.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public struct CERT_ISSUER_SERIAL_NUMBER
    {
        public CRYPT_INTEGER_BLOB Issuer;
        public CRYPT_INTEGER_BLOB SerialNumber;
    }

    /// <summary>
    /// All three fields start at offset 0, so only the one named by CERT_ID.dwIdChoice holds
    /// meaningful data. Writing one field overwrites the others.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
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
    /// dwIdChoice must be set to match the union field that is filled, for example
    /// CERT_ID_ISSUER_SERIAL_NUMBER with Value.IssuerSerialNumber.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public struct CERT_ID
    {
        public uint dwIdChoice;
        public CERT_ID_UNION Value;
    }

    /// <summary>
    /// Used by CryptMsgOpenToEncode for CMSG_ENVELOPED. rgpRecipients and rgCmsRecipients point to
    /// unmanaged recipient arrays, and cRecipients gives their length. The caller keeps that memory
    /// alive until the message is closed.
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
    /// dwRecipientChoice selects which pointer in Value is valid. CMSG_KEY_TRANS_RECIPIENT pairs
    /// with pKeyTrans.
    /// </summary>
    public struct CMSG_RECIPIENT_ENCODE_INFO
    {
        public uint dwRecipientChoice;
        public CMSG_RECIPIENT_UNION Value;
    }

    /// <summary>
    /// The three recipient pointers overlap at offset 0. Only the one selected by dwRecipientChoice
    /// should be read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct CMSG_RECIPIENT_UNION
    {
        [FieldOffset(0)]
        public IntPtr pKeyTrans;
        [FieldOffset(0)]
        public IntPtr pKeyAgree;
        [FieldOffset(0)]
        public IntPtr pMailList;
    }

    /// <summary>
    /// Describes a key transport recipient. RecipientPublicKey holds the recipient's public key
    /// bits, and RecipientId says how the recipient is matched. cbSize must be set to the marshaled
    /// size.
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
    /// This layout is found at the start of the CERT_KEY_PROV_INFO_PROP_ID property data. The name
    /// pointers refer to Unicode strings inside that same property buffer.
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

    // The CERT_CONTEXT structure contains both the encoded and decoded representation of a certificate
    public struct CERT_CONTEXT
    {
        /// <summary>
        /// pbCertEncoded and cbCertEncoded give the DER bytes. pCertInfo can be read as CERT_INFO
        /// with Marshal.PtrToStructure.
        /// </summary>
        public uint dwCertEncodingType;
        public IntPtr pbCertEncoded;
        public uint cbCertEncoded;
        public IntPtr pCertInfo;
        public IntPtr hCertStore;
    }

    /// <summary>
    /// The issuer and subject fields are encoded name blobs that CertNameToStr can render as text.
    /// rgExtension points to cExtension native extension entries.
    /// </summary>
    public struct CERT_INFO
    {
        public uint                         dwVersion;
        public CRYPT_INTEGER_BLOB           SerialNumber;
        public CRYPT_ALGORITHM_IDENTIFIER   SignatureAlgorithm;
        public CRYPT_INTEGER_BLOB           Issuer;
        public FILETIME                     NotBefore;
        public FILETIME                     NotAfter;
        public CRYPT_INTEGER_BLOB           Subject;
        public CERT_PUBLIC_KEY_INFO         SubjectPublicKeyInfo;
        public CRYPT_BIT_BLOB               IssuerUniqueId;
        public CRYPT_BIT_BLOB               SubjectUniqueId;
        public uint                         cExtension;
        public IntPtr                       rgExtension;
    }

    /// <summary>
    /// cUnusedBits counts the padding bits in the last byte, so the bit length is cbData * 8 -
    /// cUnusedBits. For example, 3 bytes with 4 unused bits give 20 bits.
    /// </summary>
    public struct CRYPT_BIT_BLOB
    {
        public int cbData;
        public IntPtr pbData;
        public uint cUnusedBits;
    }

    /// <summary>
    /// The two halves form one 64-bit count of 100-nanosecond ticks: ((ulong)dwHighDateTime
    /// &lt;&lt; 32) | dwLowDateTime.
    /// </summary>
    public struct FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    /// <summary>
    /// Pairs the key algorithm OID with the encoded public key bits.
    /// </summary>
    public struct CERT_PUBLIC_KEY_INFO
    {
        public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        public CRYPT_BIT_BLOB PublicKey;
    }
    #endregion


    #region  DNS UnManaged Structures

    /// <summary>
    /// This layout fits 8-byte pointers, so pNameTarget sits at offset 8. DNS_SRV_DATA_PRIVATE32 is
    /// the same layout with 4-byte pointers.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DNS_SRV_DATA_PRIVATE
    {
        [FieldOffset(0)]
        public IntPtr pNext;
        [FieldOffset(8)]
        public IntPtr pNameTarget;
        [FieldOffset(16)]
        public short wPriority;
    }

    /// <summary>
    /// The 4-byte-pointer counterpart, with each field moved up by 4 bytes per pointer before it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DNS_SRV_DATA_PRIVATE32
    {
        [FieldOffset(0)]
        public IntPtr pNext;
        [FieldOffset(4)]
        public IntPtr pNameTarget;
        [FieldOffset(8)]
        public short wPriority;
    }

    /// <summary>
    /// Explicit offsets for a process with 8-byte pointers. The header ends at 32, and every
    /// record-type field starts there. For example, an MX record reads MX_pNameExchange at 32 and
    /// MX_wPreference at 40, after that 8-byte pointer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DNS_RECORD_DATA_PRIVATE
    {
        [FieldOffset(0)]
        public IntPtr pNext;            // Next entry in the list
        [FieldOffset(8)]
        public IntPtr pName;            // record owner
        [FieldOffset(16)]
        public short wType;
        [FieldOffset(18)]
        public short wDataLength;       // length of Data[]
        [FieldOffset(20)]
        public uint Flags;
        [FieldOffset(24)]
        public uint dwTtl;              // time to live of this record
        [FieldOffset(28)]
        public uint dwReserved;
        [FieldOffset(32)]
        public uint A_IpAddress;
        [FieldOffset(32)]
        public IntPtr PTR_pNameHost;
        [FieldOffset(32)]
        public uint TXT_dwStringCount;
        /// <summary>
        /// The string array pointer sits at 40, after the 4-byte count at 32 and 4 bytes of
        /// padding, matching the 64-bit pointer alignment used elsewhere in this struct.
        /// </summary>
        [FieldOffset(40)]
        public IntPtr TXT_pStringArray;
        [FieldOffset(32)]
        public IntPtr MX_pNameExchange;
        [FieldOffset(40)]
        public ushort MX_wPreference;
        [FieldOffset(42)]
        public ushort MX_Pad;
        [FieldOffset(32)]
        public IntPtr SRV_pNameTarget;
        /// <summary>
        /// For an SRV record, the three shorts follow the 8-byte target pointer at 32: priority at
        /// 40, weight at 42 and port at 44.
        /// </summary>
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
    /// The same record with 4-byte pointers. pName moves to 4, the header ends at 24, and the data
    /// fields start there. It only matches a process where IntPtr.Size is 4.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DNS_RECORD_DATA_PRIVATE32
    {
        [FieldOffset(0)]
        public IntPtr pNext;            // Next entry in the list
        [FieldOffset(4)]
        public IntPtr pName;            // record owner
        [FieldOffset(8)]
        public short wType;
        [FieldOffset(10)]
        public short wDataLength;       // length of Data[]
        [FieldOffset(12)]
        public uint Flags;
        [FieldOffset(16)]
        public uint dwTtl;              // time to live of this record
        [FieldOffset(20)]
        public uint dwReserved;
        [FieldOffset(24)]
        public uint A_IpAddress;
        [FieldOffset(24)]
        public IntPtr PTR_pNameHost;
        [FieldOffset(24)]
        public uint TXT_dwStringCount;
        [FieldOffset(28)]
        public IntPtr TXT_pStringArray;
        [FieldOffset(24)]
        public IntPtr MX_pNameExchange;
        [FieldOffset(28)]
        public ushort MX_wPreference;
        [FieldOffset(30)]
        public ushort MX_Pad;
        [FieldOffset(24)]
        public IntPtr SRV_pNameTarget;
        /// <summary>
        /// For an SRV record, the shorts follow the 4-byte target pointer at 24: priority at 28,
        /// weight at 30 and port at 32.
        /// </summary>
        [FieldOffset(28)]
        public short SRV_wPriority;
        [FieldOffset(30)]
        public short SRV_wWeight;
        [FieldOffset(32)]
        public short SRV_wPort;
        [FieldOffset(34)]
        public short SRV_Pad;
    }

    #endregion

    #region EncodeObject
    /// <summary>
    /// Makes two CryptEncodeObject calls. The first, with a null buffer, writes the required size
    /// to pcbEncoded. The second fills an unmanaged buffer and rewrites pcbEncoded with the bytes
    /// actually written. For example, if the first call reports 300, 301 bytes are allocated; if
    /// the second call reports 298, a 298-byte array is returned. Either failure throws
    /// Win32Exception, built from the saved last error, and the finally block still frees the
    /// buffer.
    /// </summary>
    public static byte[] EncodeObject(IntPtr structInfo, IntPtr structType)
    {
        byte[] pbEncoded = null;
        IntPtr nativeBuffer = IntPtr.Zero;
        uint pcbEncoded = 0;

        try
        {

            if (!CryptEncodeObject(
            CryptoNative.MY_ENCODING_TYPE,
            structType,
            structInfo,
            nativeBuffer,
            ref pcbEncoded))
            {
                throw new Win32Exception();
            }

            // One extra byte is added on top of the size reported by the first call.
            nativeBuffer = Marshal.AllocHGlobal((int)pcbEncoded + 1);

            if (!CryptEncodeObject(
            CryptoNative.MY_ENCODING_TYPE,
            structType,
            structInfo,
            nativeBuffer,
            ref pcbEncoded))
            {
                throw new Win32Exception();
            }

            // The array is sized from the count after the second call, so it holds only the bytes
            // that were written.
            pbEncoded = new byte[pcbEncoded];
            Marshal.Copy(nativeBuffer, pbEncoded, 0, pbEncoded.Length);
        }
        finally
        {
            if (nativeBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(nativeBuffer);
                nativeBuffer = IntPtr.Zero;
            }
        }

        return pbEncoded;
    }

    /// <summary>
    /// Returns the error code the runtime saved after the most recent import marked SetLastError =
    /// true. Call it right after the failing import, before any other such call replaces the value.
    /// </summary>
    public static int GetLastError()
    {
        return Marshal.GetLastWin32Error();
    }
    #endregion

}
