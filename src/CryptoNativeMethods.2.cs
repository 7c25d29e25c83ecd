/*
 * Declares Windows CryptoAPI and DNS API entry points for managed code, along with their flag
 * values and the native struct layouts they read and write. Many of these native functions share
 * one contract: call once with a null buffer to learn a size, allocate, call again to fill, then
 * release each returned handle or context with its matching function. EncodeObject is the managed
 * helper that runs that two-call pattern itself, for CryptEncodeObject. Every import sets
 * SetLastError, so read a failure code through GetLastError or Win32Exception right after the
 * failing call, before another P/Invoke overwrites it. The private DNS declarations come in 32-
 * and 64-bit layouts that differ because pointers take 4 or 8 bytes.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;


internal class CryptoNativeMethods
{

    // Fields
    public static readonly uint PrivateKeyBlob = 7u;
    /// <summary>
    /// Key specs: CryptAcquireCertificatePrivateKey reports one of these two in dwKeySpec, and that
    /// same value must be passed back to CryptSignHash or CryptGetUserKey to reach the key.
    /// </summary>
    public static readonly uint AtKeyExchange = 1u;
    public static readonly uint AtSignature = 2u;
    /// <summary>
    /// CryptAcquireContext flags; CryptNewKeyset creates the named container and fails if it
    /// already exists, and CryptMachineKeyset looks in the machine's containers instead of the
    /// user's.
    /// </summary>
    public static readonly uint CryptNewKeyset = 8u;
    public static readonly uint CryptMachineKeyset = 0x20;
    public static readonly uint CryptUserKeyset = 0x1000;
    /// <summary>
    /// For a context that needs no stored key, such as one used only for hashing; the container
    /// argument is then passed as null.
    /// </summary>
    public static readonly uint CryptVerifyContext = 0xf0000000; // -268435456 | 4026531840
    /// <summary>
    /// Key flags for CryptImportKey: CryptExportable lets the key leave the provider again through
    /// CryptExportKey, and CryptUserProtected makes the provider ask the user before the key is
    /// used.
    /// </summary>
    public static readonly uint CryptExportable = 1;
    public static readonly uint CryptUserProtected = 2;
    public static readonly uint ProvRsaFull = 1;
    public static readonly uint Pkcs7AsnEncoding = 0x10000;
    /// <summary>
    /// Both encodings combined, 0x10000 | 0x1 = 0x10001, for calls that need both the PKCS #7 and
    /// the X.509 encoding type.
    /// </summary>
    public static readonly uint MessageEncodingType = 0x10001;
    public static readonly uint X509AsnEncoding = 1;
    public static readonly string EnhancedProviderName = dbwwhdx.zwpxxbil(0x661f);
    /// <summary>
    /// CalgSha256 hashes need a context of this provider type; a ProvRsaFull context does not offer
    /// that algorithm.
    /// </summary>
    public static readonly uint ProvRsaAes = 0x18;
    public static readonly string AesProviderName = dbwwhdx.zwpxxbil(0x67de);
    /// <summary>
    /// CertFindCertificateInStore find types: with CertFindAny pvFindPara is ignored and each call
    /// returns the next certificate, CertFindSubjectStr takes a pointer to a Unicode string,
    /// CertFindSha1Hash a blob of the 20 hash bytes, and CertFindSubjectName an encoded name blob
    /// such as CERT_INFO.Subject.
    /// </summary>
    public static readonly uint CertFindAny = 0u;
    /// <summary>
    /// The compare kind sits in the upper 16 bits and the subject selector 7 in the lower, so
    /// 0x80007 and 0x20007 differ only in how the subject is compared.
    /// </summary>
    public static readonly uint CertFindSubjectStr = 524295u; // 0x80007
    public static readonly uint CertFindSha1Hash = 0x10000;
    public static readonly uint CertFindSubjectName = 131079u; // (0x20000 | 7)
    /// <summary>
    /// CertOpenStore flags: 16384 (0x4000) makes opening fail when the store does not exist rather
    /// than creating it, and 0x8000 opens it read-only.
    /// </summary>
    public static readonly int CertStoreOpenExistingFlag = 16384;
    public static readonly uint CertStoreReadOnlyFlag = 0x8000;
    /// <summary>
    /// Message type for CryptMsgOpenToEncode and CryptMsgCalculateEncodedLength when building a
    /// signed message.
    /// </summary>
    public static readonly uint CmsgSigned = 2u;
    /// <summary>
    /// Passed to CryptAcquireContext to remove a key container; the provider handle from such a
    /// call is not a usable context and is not released.
    /// </summary>
    public static readonly uint CryptDeleteKeyset = 0x10;
    /// <summary>
    /// The value GetLastError reports when a supplied output buffer is smaller than the result
    /// needs.
    /// </summary>
    public static readonly uint NteBadLen = 2148081668u; // 0x80090004
    /// <summary>
    /// 32768 marks the hash class and the low bits select the algorithm; either value is passed to
    /// CryptCreateHash as Algid.
    /// </summary>
    public static readonly uint CalgSha256 = 32780u; // 32768 | 12
    public static readonly uint CalgMd5 = 32771u; // 32768 | 3
    /// <summary>
    /// Computed by dbwwhdx.zwpxxbil while the class initializes, together with the other static
    /// readonly fields, so the first access to any member of this class runs all of these calls,
    /// and an exception in one of them makes the whole class unusable from then on.
    /// </summary>
    public static readonly string ObjectIdentifier01 = dbwwhdx.zwpxxbil(0x669f);
    public static readonly string ObjectIdentifier02 = dbwwhdx.zwpxxbil(0x67ab);
    public static readonly string ObjectIdentifier03 = dbwwhdx.zwpxxbil(0x67b8);
    public static readonly string ObjectIdentifier04 = dbwwhdx.zwpxxbil(0x674b);
    public static readonly string ObjectIdentifier05 = dbwwhdx.zwpxxbil(0x66a6);
    public static readonly string ObjectIdentifier06 = dbwwhdx.zwpxxbil(0x6645);
    public static readonly string ObjectIdentifier07 = dbwwhdx.zwpxxbil(0x666d);
    public static readonly string ObjectIdentifier08 = dbwwhdx.zwpxxbil(0x64eb);
    public static readonly string ObjectIdentifier09 = dbwwhdx.zwpxxbil(0x64fe);
    public static readonly string ObjectIdentifier10 = dbwwhdx.zwpxxbil(0x6488);
    public static readonly string ObjectIdentifier11 = dbwwhdx.zwpxxbil(0x6716);
    public static readonly string ObjectIdentifier12 = dbwwhdx.zwpxxbil(0x673f);
    public static readonly string ObjectIdentifier13 = dbwwhdx.zwpxxbil(0x64c0);
    public static readonly string ObjectIdentifier14 = dbwwhdx.zwpxxbil(0x6753);
    public static readonly string ObjectIdentifier15 = dbwwhdx.zwpxxbil(0x6779);
    public static readonly string ObjectIdentifier16 = dbwwhdx.zwpxxbil(0x670c);
    public static readonly string ObjectIdentifier17 = dbwwhdx.zwpxxbil(0x6780);
    /// <summary>
    /// Predefined structure types passed as the lpszStructType pointer of CryptEncodeObject and
    /// CryptDecodeObject; the native API accepts small integers cast to pointers in place of a type
    /// name string, so these are never dereferenced or freed.
    /// </summary>
    public static readonly IntPtr PkcsRsaSsaPssParameters = new IntPtr(75);
    public static readonly IntPtr PkcsRsaesOaepParameters = new IntPtr(76);
    /// <summary>
    /// dwStrType values for CertNameToStrW: 1 gives only the attribute values, 2 prefixes each with
    /// its dotted OID, and 3 uses X.500 short names such as CN=.
    /// </summary>
    public static readonly uint CertOidNameStr = 2u;
    public static readonly uint CertX500NameStr = 3u;
    public static readonly uint CertSimpleNameStr = 1u;
    /// <summary>
    /// Trailer field value for RSA-PSS parameters, selecting the standard 0xBC trailer.
    /// </summary>
    public static readonly uint PssTrailerFieldBc = 1u;

    // Methods
    public static byte[] EncodeObject(IntPtr structInfo, IntPtr structType)
    {
        // Runs CryptEncodeObject twice, with structType passed as the native lpszStructType: the
        // first call uses a null output pointer and only stores the needed byte count in pcbData,
        // and the second fills an unmanaged buffer of that size. For example,
        // EncodeObject(paramsPtr, PkcsRsaSsaPssParameters) returns the DER bytes of an RSA-PSS
        // parameter struct.
        byte[] buffer3;
        IntPtr zero = IntPtr.Zero;
        uint pcbData = 0u;
        try
        {
            // Sizing call: with pbEncoded null nothing is written, and a false result means the
            // struct itself could not be encoded.
            if (!CryptEncodeObject(MessageEncodingType, structType, structInfo, zero, ref pcbData))
            {
                // The parameterless Win32Exception picks up the code saved by SetLastError on the
                // failing import, so nothing that would overwrite it may run between the call and
                // this throw.
                throw new Win32Exception();
            }
            // One byte beyond the reported size; if the first call reported 48 bytes, 49 are
            // allocated and at most 48 are copied out below.
            zero = Marshal.AllocHGlobal((int)pcbData + 1);
            // pcbData now tells the native function the buffer size and comes back holding the
            // real encoded length, which can be smaller than the first estimate.
            if (!CryptEncodeObject(MessageEncodingType, structType, structInfo, zero, ref pcbData))
            {
                throw new Win32Exception();
            }
            // Sized from the second call's count, so only encoded bytes are returned and the extra
            // allocated byte is never copied.
            byte[] destination = new byte[(int)pcbData];
            Marshal.Copy(zero, destination, 0, destination.Length);
            buffer3 = destination;
        }
        finally
        {
            // Runs on success and after either throw; when the first call fails no memory was
            // allocated and zero is still IntPtr.Zero, so nothing is freed.
            if (zero != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(zero);
                zero = IntPtr.Zero;
            }
        }
        return buffer3;
    }

    /// <summary>
    /// Returns the code saved by the most recent import declared with SetLastError; it only means
    /// something right after a call that reported failure, since later P/Invokes overwrite it.
    /// </summary>
    public static int GetLastError()
    {
        return Marshal.GetLastWin32Error();
    }

    #region CryptMsg API
    /// <summary>
    /// Opens a handle for building a message; pvMsgEncodeInfo points to the encode-info struct
    /// matching dwMsgType, a zero return means failure, and the handle must later go to
    /// CryptMsgClose.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptMsgOpenToEncode", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CryptMsgOpenToEncode(
        uint dwMsgEncodingType,
        uint dwFlags,
        uint dwMsgType,
        IntPtr pvMsgEncodeInfo,
        IntPtr pszInnerContentObjID,
        IntPtr pStreamInfo);

    //Returns the calculated encoded message length. CryptMsgCalculateEncodedLength creates the cryptographic message without doing a full encoding.
    [DllImport("crypt32.dll", EntryPoint = "CryptMsgCalculateEncodedLength", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern uint CryptMsgCalculateEncodedLength(
        uint dwMsgEncodingType,
        uint dwFlags,
        uint dwMsgType,
        IntPtr pvMsgEncodeInfo,
        IntPtr inner,
        uint cbData);

    //Adds the encoded content to the cryptographic message
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgUpdate", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptMsgUpdate(
        IntPtr hCryptMsg,
        byte[] pbData,
        uint cbData,
        bool fFinal);


    /// <summary>
    /// Pass pbData as IntPtr.Zero first to get the size in pcbData, then allocate and call again;
    /// for a message being encoded, the finished bytes are only available after CryptMsgUpdate was
    /// called with fFinal true.
    /// </summary>
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgGetParam", CharSet = CharSet.Auto, SetLastError = true)]
    //Retrieves parameters associated with a cryptographic message. To retrieve a parameter, the message must already be decode
    public static extern bool CryptMsgGetParam(
        IntPtr hCryptMsg,
        uint dwParamType,
        uint dwIndex,
        IntPtr pbData,
        ref uint pcbData);

    /// <summary>
    /// Each handle from CryptMsgOpenToEncode needs exactly one close, including on error paths, or
    /// its native memory stays allocated.
    /// </summary>
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgClose", CharSet = CharSet.Auto, SetLastError = true)]
    //Closes a cryptographic message that was opened previously by calling the CryptMsgOpenToDecode or the CryptMsgOpenToEncode function
    public static extern bool CryptMsgClose(IntPtr hCryptMsg);
    #endregion

    /// <summary>
    /// Imports a PFX blob into an in-memory store; password points to a Unicode string, and the
    /// returned store handle is closed with CertCloseStore.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr PFXImportCertStore(
        ref CRYPTOAPI_BLOB pPFX,
        IntPtr password,
        uint dwFlags);

    /// <summary>
    /// With dwFlags 0 the store is only released once every certificate context obtained from it
    /// has also been freed.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

    /// <summary>
    /// Builds a context from DER bytes in unmanaged memory, with X509AsnEncoding as the encoding
    /// type; the result is freed with CertFreeCertificateContext.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertCreateCertificateContext(
        uint dwCertEncodingType,
        IntPtr pbCertEncoded,
        uint cbCertEncoded);

    /// <summary>
    /// Pass IntPtr.Zero as pPrevCertContext to start and the last result to continue; the call
    /// frees the context passed in, so a result kept past the next call needs
    /// CertDuplicateCertificateContext, and a zero return ends the search.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertFindCertificateInStore(
        IntPtr hCertStore,
        uint dwCertEncodingType,
        uint dwFindFlags,
        uint dwFindType,
        IntPtr pvFindPara,
        IntPtr pPrevCertContext);

    /// <summary>
    /// This overload passes the blob by pointer, as the native function expects for pvFindPara,
    /// so callers with a blob argument such as a SHA-1 hash can use it directly.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertFindCertificateInStore(
        IntPtr hCertStore,
        uint dwCertEncodingType,
        uint dwFindFlags,
        uint dwFindType,
        in CRYPTOAPI_BLOB pvFindPara,
        IntPtr pPrevCertContext);


    /// <summary>
    /// Same continuation rule as the certificate search: the previous chain context passed back is
    /// freed by the call.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindChainInStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertFindChainInStore(
        IntPtr hCertStore,
        uint dwCertEncodingType,
        uint dwFindFlags,
        uint dwFindType,
        IntPtr pvFindPara,
        IntPtr pPrevChainContext);

    /// <summary>
    /// Compares issuer and serial number of two certificates; the arguments are
    /// CERT_CONTEXT.pCertInfo pointers, not the contexts themselves.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertCompareCertificate", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertCompareCertificate(
        uint dwCertEncodingType,
        IntPtr pCertInfo1,
        IntPtr pCertInfo2);

    /// <summary>
    /// Releases one reference; each context from a create, find, duplicate or issuer call needs its
    /// own free unless it was handed back to a find call as the previous context.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertFreeCertificateContext(IntPtr pCertContext);

    /// <summary>
    /// Returns the same pointer with its reference count raised, so the duplicate and the original
    /// must each be freed.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

    /// <summary>
    /// Adds a reference to the store; each duplicate needs its own CertCloseStore.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertDuplicateStore(IntPtr hCertStore);

    /// <summary>
    /// lpszStoreProvider takes either a pointer to an ANSI provider name or a small provider number
    /// cast to a pointer, which is why it is an IntPtr.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertOpenStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertOpenStore(IntPtr lpszStoreProvider,
        uint dwEncodingType,
        IntPtr hCryptProv,
        uint dwFlags,
        IntPtr pvParam);

    /// <summary>
    /// Call with pvData zero to learn the size in pcbData, then again with a buffer of that size;
    /// for the key provider property the buffer holds a CRYPT_KEY_PROV_INFO.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext,
        uint dwPropID,
        IntPtr pvData,
        ref uint pcbData);

    /// <summary>
    /// szSubSystemProtocol must point to a Unicode store name such as MY; as an IntPtr it is
    /// allocated and freed by the caller.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertOpenSystemStoreW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr CertOpenSystemStoreW(
        IntPtr hProv,
        IntPtr szSubSystemProtocol);

    /// <summary>
    /// pdwFlags goes in with the checks to run on the issuer and comes back with the bits of any
    /// check that failed; pPrevIssuerContext continues the search as in CertFindCertificateInStore.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertGetIssuerCertificateFromStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertGetIssuerCertificateFromStore(
        IntPtr hCertStore,
        IntPtr pSubjectContext,
        IntPtr pPrevIssuerContext,
        ref uint pdwFlags);

    /// <summary>
    /// On success phCryptProv holds a provider handle and dwKeySpec says which key, AtKeyExchange
    /// or AtSignature, it belongs to; pfCallerFreeProv, when not zero, points to a BOOL telling
    /// whether the caller must release that handle.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptAcquireCertificatePrivateKey(
        IntPtr pCert,
        uint dwFlags,
        IntPtr pvReserved,
        ref IntPtr phCryptProv,
        ref uint dwKeySpec,
        IntPtr pfCallerFreeProv);

    /// <summary>
    /// With pbEncoded zero only the size is returned; otherwise the bytes are written and
    /// pcbEncoded is updated to the written length.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptEncodeObject(
        uint CertEncodingType,
        IntPtr lpszStructType,
        IntPtr pvStructInfo,
        IntPtr pbEncoded,
        ref uint pcbEncoded);

    /// <summary>
    /// Mirror of CryptEncodeObject: call with pvStructInfo zero to size, then again with a buffer
    /// that receives the struct plus the data it points to, so the buffer must outlive every
    /// pointer read from it.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptDecodeObject(
        uint CertEncodingType,
        IntPtr lpszStructType,
        IntPtr pbEncoded,
        uint cbEncoded,
        uint flags,
        IntPtr pvStructInfo,
        ref uint pcbStrucInfo);

    /// <summary>
    /// Returns the characters written, terminating null included; with psz zero and csz 0 it
    /// returns the size needed, csz counts UTF-16 characters so the buffer takes twice as many
    /// bytes, and a return of 1 means an empty string.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertNameToStrW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint CertNameToStrW(uint dwCertEncodingType,
      IntPtr pName,
      uint dwStrType,
      IntPtr psz,
      uint csz);


    /// <summary>
    /// rgpbToBeSigned and rgcbToBeSigned are parallel arrays of cToBeSigned entries; pbSignedBlob
    /// null gives the size in pcbSignedBlob first, and fDetachedSignature true leaves the content
    /// itself out of the blob.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptSignMessage", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptSignMessage(
        ref CRYPT_SIGN_MESSAGE_PARA pSignPara,
        bool fDetachedSignature,
        uint cToBeSigned,
        IntPtr[] rgpbToBeSigned,
        uint[] rgcbToBeSigned,
        [In, Out] byte[] pbSignedBlob,
        ref uint pcbSignedBlob);

    /// <summary>
    /// Same sizing pattern with pbEncryptedBlob null; rgpRecipientCert holds cRecipientCert
    /// CERT_CONTEXT pointers whose public keys protect the content key.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptEncryptMessage", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptEncryptMessage(
    ref CRYPT_ENCRYPT_MESSAGE_PARA pEncryptPara,
    uint cRecipientCert,
    IntPtr[] rgpRecipientCert,
    byte[] pbToBeEncrypted,
    uint cbToBeEncrypted,
    [In, Out] byte[] pbEncryptedBlob,
    ref uint pcbEncryptedBlob);

    /// <summary>
    /// ANSI entry point: both strings are converted to the system code page, so names outside it
    /// cannot be passed here.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern bool CryptAcquireContextA(
        ref IntPtr phProv,
        string pszContainer,
        string pszProvider,
        uint dwProvType,
        uint dwFlags);

    /// <summary>
    /// Taking the names as IntPtr allows passing IntPtr.Zero, which the native API reads as the
    /// default container or provider, as a CryptVerifyContext call needs.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptAcquireContext(
        ref IntPtr phProv,
        IntPtr pszContainer,
        IntPtr pszProvider,
        uint dwProvType,
        uint dwFlags);


    /// <summary>
    /// Release only after every hash and key made from this provider has been destroyed.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptReleaseContext(
        IntPtr hProv,
        uint dwFlags);

    /// <summary>
    /// hKey stays zero for plain hashes such as CalgSha256 or CalgMd5; the new handle is freed with
    /// CryptDestroyHash.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptCreateHash(
        IntPtr hProv,
        uint Algid,
        IntPtr hKey,
        uint dwFlags,
        ref IntPtr phHash);

    /// <summary>
    /// Two overloads of one entry point: this one hashes unmanaged memory, the next a managed
    /// array; dataLen is the byte count and may be less than the array length.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptHashData(
        IntPtr hHash,
        IntPtr pbData,
        uint dataLen,
        uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptHashData(
        IntPtr hHash,
        byte[] pbData,
        uint dataLen,
        uint flags);

    /// <summary>
    /// Signs with the key chosen by dwKeySpec in the hash's provider; pass pbSignature zero first
    /// to learn pdwSigLen, and note the signature comes back little-endian, reversed from the
    /// big-endian form PKCS #1 verifiers expect.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptSignHash", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptSignHash(
        IntPtr hHash,
        uint dwKeySpec,
        IntPtr psDescription,
        uint dwFlags,
         IntPtr pbSignature,
        ref uint pdwSigLen);

    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptDestroyHash(
        IntPtr hHash);


    /// <summary>
    /// pbData null returns the size; once the hash value has been read, CryptHashData can no longer
    /// be called on that handle.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptGetHashParam(
        IntPtr hHash,
        uint dwParam,
        byte[] pbData,
        ref uint pdwDataLen,
        uint flags);

    /// <summary>
    /// Key handles here are UIntPtr, matching CryptImportKey, CryptGetUserKey and CryptExportKey,
    /// while provider and hash handles stay IntPtr.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptDestroyKey(
        UIntPtr hKey);

    /// <summary>
    /// hPubKey zero imports an unencrypted blob; dwFlags may include CryptExportable or
    /// CryptUserProtected.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptImportKey", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptImportKey(
        IntPtr hProv,
        byte[] pbData,
        uint dwDataLen,
        UIntPtr hPubKey,
        uint dwFlags,
        ref UIntPtr phKey);

    /// <summary>
    /// Fetches the stored key for AtKeyExchange or AtSignature, and fails when the container holds
    /// no key of that spec.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptGetUserKey(
        IntPtr hProv,
        uint dwKeySpec,
        ref UIntPtr phUserKey);


    /// <summary>
    /// hExpKey zero exports without wrapping; call with pbData null to size first, and exporting
    /// PrivateKeyBlob fails unless the key was marked exportable.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptExportKey", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptExportKey(
        UIntPtr hKey,
        UIntPtr hExpKey,
        uint dwBlobType,
        uint dwFlags,
        [In, Out] byte[] pbData,
        ref uint pdwDataLen);

    /// <summary>
    /// Overload with managed strings on the W entry point; CharSet.Auto marshals them as UTF-16 on
    /// Windows, and a null string passes a null pointer.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptAcquireContext(
    ref IntPtr phProv,
    String pszContainer,
    string pszProvider,
    uint dwProvType,
    uint dwFlags);

    #region DNS API

    /// <summary>
    /// pszName must point to a Unicode host name; a return of 0 leaves a linked list of records in
    /// ppQueryResults that must be released with DnsRecordListFree, and nonzero returns include the
    /// DNS_RESPONSE_CODE values.
    /// </summary>
    [DllImport("Dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DnsQuery_W(
        IntPtr pszName,
        DNS_TYPE wType,
        DNS_QUERY_OPTIONS options,
        IntPtr aipServers,
        ref IntPtr ppQueryResults,
        IntPtr pReserved);

    /// <summary>
    /// Releases the whole list from DnsQuery_W; no record pointer from that list may be read
    /// afterwards.
    /// </summary>
    [DllImport("Dnsapi", EntryPoint = "DnsRecordListFree", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern void DnsRecordListFree(IntPtr pRecordList, int FreeType);
    #endregion

    /// <summary>
    /// Count-plus-pointer pair; CRYPTOAPI_BLOB and CRYPT_DER_BLOB share this layout, since Int32
    /// and uint both take 4 bytes.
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

    public struct CRYPT_DER_BLOB
    {
        public Int32 cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// pszObjId points to an ANSI OID string and rgValue to an array of cValue blobs.
    /// </summary>
    public struct CRYPT_ATTRIBUTE
    {
        public IntPtr pszObjId;
        public uint cValue;
        public IntPtr rgValue;
    }

    /// <summary>
    /// With no StructLayout attribute the struct is sequential and marshals strings as ANSI,
    /// matching the native char pointer for the OID; Parameters stays empty when the algorithm
    /// takes none.
    /// </summary>
    public struct CRYPT_ALGORITHM_IDENTIFIER
    {
        public string pszObjId;
        public CRYPT_OBJID_BLOB Parameters;
    }

    /// <summary>
    /// cbSize must be set to Marshal.SizeOf of this struct; the native side reads the trailing
    /// HashEncryptionAlgorithm and pvHashEncryptionAuxInfo only when cbSize is large enough to
    /// include them.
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
    /// Mask generation function for RSA-PSS or OAEP: its OID plus the hash it uses.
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
    /// cbSize is set the same way as in the sign struct, and ContentEncryptionAlgorithm names the
    /// symmetric cipher by OID.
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

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CERT_ISSUER_SERIAL_NUMBER
    {
        public CRYPT_DER_BLOB Issuer;
        public CRYPT_DER_BLOB SerialNumber;
    }

    /// <summary>
    /// All three members start at offset 0, so only the one named by CERT_ID.dwIdChoice holds data:
    /// 1 for issuer and serial number, 2 for key identifier, 3 for hash.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    internal struct CERT_ID_UNION
    {
        [FieldOffset(0)]
        internal CERT_ISSUER_SERIAL_NUMBER IssuerSerialNumber;

        [FieldOffset(0)]
        internal CRYPT_DER_BLOB KeyId;

        [FieldOffset(0)]
        internal CRYPT_DER_BLOB HashId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CERT_ID
    {
        public uint dwIdChoice;
        public CERT_ID_UNION Value;
    }

    /// <summary>
    /// cbSize decides whether the native side reads the fields after rgpRecipients; recipients go
    /// either in rgpRecipients or in rgCmsRecipients, an array of CMSG_RECIPIENT_ENCODE_INFO.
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
    /// dwRecipientChoice picks the union pointer: 1 for pKeyTrans, 2 for pKeyAgree, 3 for
    /// pMailList.
    /// </summary>
    public struct CMSG_RECIPIENT_ENCODE_INFO
    {
        public uint dwRecipientChoice;
        public CMSG_RECIPIENT_ENCODE_INFO_UNION Value;
    }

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
    /// Key-transport recipient: the content key is encrypted with RecipientPublicKey, and
    /// RecipientId names the recipient in the message.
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
    /// Layout of the key provider property; both name pointers point into the property buffer, so
    /// read them as Unicode strings before that buffer is freed.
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
    /// Read with Marshal.PtrToStructure from a context pointer; the encoded bytes and the CERT_INFO
    /// it points to belong to the context and are valid only until it is freed.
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
    /// Issuer and Subject are encoded name blobs whose address can be passed to CertNameToStrW.
    /// </summary>
    public struct CERT_INFO
    {
        public uint dwVersion;
        public CRYPT_DER_BLOB SerialNumber;
        public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
        public CRYPT_DER_BLOB Issuer;
        /// <summary>
        /// Windows file time in 100-nanosecond ticks, high * 2^32 + low; high 1 and low 5 give
        /// 4294967301 ticks.
        /// </summary>
        public FILETIME NotBefore;
        public FILETIME NotAfter;
        public CRYPT_DER_BLOB Subject;
        public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
        public CRYPT_BIT_BLOB IssuerUniqueId;
        public CRYPT_BIT_BLOB SubjectUniqueId;
        public uint cExtension;
        public IntPtr rgExtension;
    }

    /// <summary>
    /// cUnusedBits counts unused bits in the last byte, and is 0 when the data fills whole bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CRYPT_BIT_BLOB
    {
        public Int32 cbData;
        public IntPtr pbData;
        public UInt32 cUnusedBits;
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

    #region DNS API
    /// <summary>
    /// Only the leading fields all records share, enough to follow pNext and check wType before
    /// reading a full record.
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

    /// <summary>
    /// 32-bit form: each pointer takes 4 bytes, so pName moves to 4 and wType to 8.
    /// </summary>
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
    /// 16 bytes of pointers, then wType 2, wDataLength 2, flags 4, dwTtl 4 and dwReserved 4, put
    /// the data union at 16 + 16 = 32; the members there overlap, and only the one matching wType
    /// holds data: IpAddress for A, pNameHost for CNAME, pNameExchange for MX, pNameTarget for SRV.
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
        [FieldOffset(32)]
        public uint IpAddress;
        [FieldOffset(32)]
        public IntPtr pNameHost;
        [FieldOffset(32)]
        public uint dwStringCount;
        /// <summary>
        /// With 8-byte pointers in front, the TXT string array follows the 4-byte count at 32 and 4
        /// bytes of padding, at 40.
        /// </summary>
        [FieldOffset(40)]
        public IntPtr pStringArray;
        [FieldOffset(32)]
        public IntPtr pNameExchange;
        /// <summary>
        /// MX preference follows the 8-byte exchange pointer at 32 + 8 = 40.
        /// </summary>
        [FieldOffset(40)]
        public ushort wPreference;
        [FieldOffset(42)]
        public ushort MxPad;
        [FieldOffset(32)]
        public IntPtr pNameTarget;
        /// <summary>
        /// SRV numbers follow the 8-byte target pointer: priority at 40, weight at 42, port at 44.
        /// </summary>
        [FieldOffset(40)]
        public short wPriority;
        [FieldOffset(42)]
        public short wWeight;
        [FieldOffset(44)]
        public short wPort;
        [FieldOffset(46)]
        public short SrvPad;
    }

    /// <summary>
    /// The header ends at 24 (8 bytes of pointers plus the same 16 bytes of fields), so the union
    /// starts at 24 and members after a pointer move 4 bytes instead of 8, e.g. wPriority at 28.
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
        public uint IpAddress;
        [FieldOffset(24)]
        public IntPtr pNameHost;
        [FieldOffset(24)]
        public uint dwStringCount;
        /// <summary>
        /// Follows the 4-byte count directly, since a 4-byte pointer needs no padding here.
        /// </summary>
        [FieldOffset(28)]
        public IntPtr pStringArray;
        [FieldOffset(24)]
        public IntPtr pNameExchange;
        [FieldOffset(28)]
        public ushort wPreference;
        [FieldOffset(30)]
        public ushort MxPad;
        [FieldOffset(24)]
        public IntPtr pNameTarget;
        [FieldOffset(28)]
        public short wPriority;
        [FieldOffset(30)]
        public short wWeight;
        [FieldOffset(32)]
        public short wPort;
        [FieldOffset(34)]
        public short SrvPad;
    }

    /// <summary>
    /// Failure codes for server replies are 9000 plus the DNS rcode; NXDOMAIN, rcode 3, arrives as
    /// 9003, and BADSIG, rcode 16, as 9016.
    /// </summary>
    private enum DNS_RESPONSE_CODE : int
    {
        DNS_RCODE_NOERROR = 0,
        DNS_RCODE_FORMERR = 9001,
        DNS_RCODE_SERVFAIL = 9002,
        DNS_RCODE_NXDOMAIN = 9003,
        DNS_RCODE_NOTIMPL = 9004,
        DNS_RCODE_REFUSED = 9005,
        DNS_RCODE_YXDOMAIN = 9006,
        DNS_RCODE_YXRRSET = 9007,
        DNS_RCODE_NXRRSET = 9008,
        DNS_RCODE_NOTAUTH = 9009,
        DNS_RCODE_NOTZONE = 9010,
        DNS_RCODE_BADSIG = 9016,
        DNS_RCODE_BADKEY = 9017,
        DNS_RCODE_BADTIME = 9018
    }

    /// <summary>
    /// Bit flags that can be combined; DNS_QUERY_STANDARD, 0, keeps the default behaviour.
    /// </summary>
    private enum DNS_QUERY_OPTIONS : int
    {
        DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 0x1,
        DNS_QUERY_BYPASS_CACHE = 0x8,
        DNS_QUERY_DONT_RESET_TTL_VALUES = 0x100000,
        DNS_QUERY_NO_HOSTS_FILE = 0x40,
        DNS_QUERY_NO_LOCAL_NAME = 0x20,
        DNS_QUERY_NO_NETBT = 0x80,
        DNS_QUERY_NO_RECURSION = 0x4,
        DNS_QUERY_NO_WIRE_QUERY = 0x10,
        DNS_QUERY_RESERVED = unchecked((int)0xFF000000),
        DNS_QUERY_RETURN_MESSAGE = 0x200,
        DNS_QUERY_STANDARD = 0x0,
        DNS_QUERY_TREAT_AS_FQDN = 0x1000,
        DNS_QUERY_USE_TCP_ONLY = 0x2,
        DNS_QUERY_WIRE_ONLY = 0x100
    }

    /// <summary>
    /// Values equal the record type numbers used on the wire: A is 1, CNAME 5, MX 15, SRV 33.
    /// </summary>
    private enum DNS_TYPE : int
    {
        DNS_TYPE_A = 0x0001,
        DNS_TYPE_CNAME = 0x0005,
        DNS_TYPE_MX = 0x000f,
        DNS_TYPE_SRV = 0x0021
    }
    #endregion
}
