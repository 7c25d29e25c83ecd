/*
 * Declares P/Invoke bindings and matching native struct layouts for Windows CryptoAPI certificate,
 * store, message, provider, key and hashing calls. It also declares private DnsQuery bindings with
 * separate DNS record layouts for 32-bit and 64-bit pointers. Many of these calls use a two-call
 * size pattern: call once with a null or zero buffer to learn the byte count, allocate that much,
 * then call again. EncodeObject wraps that pattern for CryptEncodeObject and frees its unmanaged
 * buffer even when a call fails. Every import sets SetLastError, so GetLastError right after a
 * failed call returns that call's Win32 error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
#pragma warning disable 0649
#pragma warning disable 0169

/// <summary>
/// Holds only static members and no instance state. The constants are static readonly fields rather
/// than const, so they cannot appear in switch case labels or attribute arguments.
/// </summary>
internal class Win32Crypt
{
    #region Constants
    /// <summary>
    /// Blob type for CryptExportKey. The key being exported must have been created or imported with
    /// CRYPT_EXPORTABLE.
    /// </summary>
    public readonly static uint PRIVATEKEYBLOB = 7;
    public readonly static uint PROV_RSA_FULL = 1;
    public readonly static uint PROV_RSA_SIG = 2;
    public readonly static uint CRYPT_NEWKEYSET = 0x00000008;
    public readonly static uint CRYPT_MACHINE_KEYSET = 0x00000020;
    public readonly static uint CRYPT_USER_KEYSET = 0x00001000;
    /// <summary>
    /// Acquires a provider context with no key container. It suits hashing and verifying, but not
    /// operations that need a stored private key.
    /// </summary>
    public readonly static uint CRYPT_VERIFYCONTEXT = 0xF0000000;
    public readonly static uint AT_KEYEXCHANGE = 1;
    public readonly static uint AT_SIGNATURE = 2;
    public readonly static uint X509_ASN_ENCODING = 1;
    public readonly static uint PKCS_7_ASN_ENCODING = 65536;
    /// <summary>
    /// Equals X509_ASN_ENCODING | PKCS_7_ASN_ENCODING (1 + 65536 = 65537), so one value covers both
    /// certificate and message encodings. EncodeObject passes it to CryptEncodeObject.
    /// </summary>
    public readonly static uint ENCODING_TYPE = 65537;
    public readonly static uint CRYPT_EXPORTABLE = 1;
    public readonly static string MS_BASE_PROV = "Microsoft Base Cryptographic Provider v1.0";
    /// <summary>
    /// Provider type needed with MS_ENHANCED_PROV for SHA-2 hashing such as CALG_SHA_256. The base
    /// provider (MS_BASE_PROV) does not offer SHA-256.
    /// </summary>
    public readonly static uint PROV_RSA_AES = 24;
    public readonly static string MS_ENHANCED_PROV = "Microsoft Enhanced RSA and AES Cryptographic Provider";
    public readonly static uint CERT_FIND_ANY = 0;
    public readonly static uint CERT_FIND_SUBJECT_STR = 0x00080007;
    public readonly static uint CERT_FIND_SHA1_HASH = 0x00010000;
    public readonly static uint CERT_FIND_SUBJECT_NAME=0x00020007;
    /// <summary>
    /// Declared as int while the other store flags are uint, so it needs a cast before being OR-ed
    /// with them into a dwFlags argument.
    /// </summary>
    public readonly static int CERT_STORE_OPEN_EXISTING_FLAG = 0x00004000;
    public readonly static uint CERT_STORE_READONLY_FLAG = 0x00008000;
    public readonly static uint CERT_KEY_PROV_INFO_PROP_ID = 2;
    public readonly static uint CRYPT_DELETEKEYSET = 16; //0x00000010
    /// <summary>
    /// HRESULT left as the last error when CertFindCertificateInStore finds no match. GetLastError
    /// returns an int, so compare with (uint)GetLastError() == CRYPT_E_NOT_FOUND.
    /// </summary>
    public readonly static uint CRYPT_E_NOT_FOUND = 0x80092004;
    public readonly static uint CALG_SHA_256 = 32780;
    public readonly static uint CALG_MD5 = 32771;
    /// <summary>
    /// Dotted object identifiers go into CRYPT_ALGORITHM_IDENTIFIER.pszObjId to pick
    /// content-encryption and hash algorithms for the message APIs.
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
    /// <summary>
    /// RSAES-OAEP padding encryption
    /// </summary>
    public readonly static string szOID_RSAES_OAEP = "1.2.840.113549.1.1.7";
    /// <summary>
    /// MGF1 and pSpecified are the mask-generation and label-source identifiers carried inside
    /// CRYPT_RSAES_OAEP_PARAMETERS.
    /// </summary>
    public readonly static string szOID_RSA_MGF1 = "1.2.840.113549.1.1.8";
    public readonly static string szOID_RSA_PSPECIFIED = "1.2.840.113549.1.1.9";
    public readonly static string szOID_RSA_SSA_PSS = "1.2.840.113549.1.1.10";
    public readonly static string szOID_RSA_signingTime = "1.2.840.113549.1.9.5";
    /// <summary>
    /// Predefined structure-type identifiers are passed as small integers in the lpszStructType
    /// pointer argument of EncodeObject or CryptDecodeObject, instead of a pointer to an OID
    /// string.
    /// </summary>
    public readonly static IntPtr PKCS_RSA_SSA_PSS_PARAMETERS = new IntPtr(75);
    public readonly static IntPtr PKCS_RSAES_OAEP_PARAMETERS = new IntPtr(76);
    /// <summary>
    /// Values for CERT_ID.dwIdChoice. They select which member of CERT_ID_CHOICE is valid.
    /// </summary>
    public readonly static uint CERT_ID_KEY_IDENTIFIER = 2;
    public readonly static uint CERT_ID_SHA1_HASH = 3;
    public readonly static uint CERT_ID_ISSUER_SERIAL_NUMBER = 1;
    public readonly static uint CMSG_KEY_TRANS_RECIPIENT = 1;
    #endregion

    #region CAPI APIs

    /// <summary>
    /// Returns a message handle, or zero on failure. The handle must be released with
    /// CryptMsgClose.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr CryptMsgOpenToEncode(uint dwMsgEncodingType, uint dwFlags, uint dwMsgType, IntPtr pvMsgEncodeInfo, IntPtr pszInnerContentObjID, IntPtr pStreamInfo);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static uint CryptMsgCalculateEncodedLength(uint dwMsgEncodingType, uint dwFlags, uint dwMsgType, IntPtr pvMsgEncodeInfo, IntPtr pszInnerContentObjID, uint cbData);

    /// <summary>
    /// Feeds message content in chunks. Pass fFinal true only on the last chunk, or the message is
    /// never completed.
    /// </summary>
    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptMsgUpdate(IntPtr hCryptMsg, [In]Byte[] pbData, uint cbData, bool fFinal);

    /// <summary>
    /// Pass pvData as IntPtr.Zero first so pcbData receives the needed size, then allocate and call
    /// again.
    /// </summary>
    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptMsgGetParam(IntPtr hCryptMsg, uint dwParamType, uint dwIndex, IntPtr pvData, ref uint pcbData);

    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptMsgClose(IntPtr hCryptMsg);

    /// <summary>
    /// pfx describes the PFX bytes and szPassword points to a Unicode string. Returns a store
    /// handle, or zero on failure; close it with CertCloseStore.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr PFXImportCertStore(ref CRYPTOAPI_BLOB pfx, IntPtr szPassword, uint dwFlags);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr CertCreateCertificateContext(uint dwCertEncodingType, IntPtr pbCertEncoded, uint cbCertEncoded);

    /// <summary>
    /// Returns a certificate context or zero. Passing the previous result as pPrevCertContext
    /// continues the search, and CryptoAPI frees that previous context itself, so the caller must
    /// not free it again.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr CertFindCertificateInStore(IntPtr hCertStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, IntPtr pvFindPara, IntPtr pPrevCertContext);

    /// <summary>
    /// Overload that passes the search blob by pointer, for find types such as CERT_FIND_SHA1_HASH
    /// whose parameter points to a blob.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr CertFindCertificateInStore(IntPtr hCertStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, in CRYPTOAPI_BLOB pvFindPara, IntPtr pPrevCertContext);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr CertFindChainInStore(IntPtr hCertStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, IntPtr pvFindPara, IntPtr pPrevChainContext);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CertCompareCertificate(uint dwCertEncodingType, IntPtr pCertId1, IntPtr pCertId2);

    /// <summary>
    /// Every certificate context obtained from the find, create, duplicate or issuer calls here
    /// needs one matching call to this function.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CertFreeCertificateContext(IntPtr pCertContext);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr CertDuplicateStore(IntPtr hCertStore);

    /// <summary>
    /// lpszStoreProvider is an IntPtr because predefined store providers are passed as small
    /// integer values rather than string pointers.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr CertOpenStore(IntPtr lpszStoreProvider, uint dwMsgAndCertEncodingType, IntPtr hCryptProv, uint dwFlags, IntPtr pvPara);

    /// <summary>
    /// Size-query pattern: call with pvData zero to get pcbData, then allocate and repeat. With
    /// CERT_KEY_PROV_INFO_PROP_ID the data is laid out as CRYPT_KEY_PROV_INFO.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public extern static IntPtr CertOpenSystemStoreW(IntPtr hProv, IntPtr szSubSystemProtocol);

    /// <summary>
    /// pdwFlags is in/out: it carries the verification checks to run and comes back with the bits
    /// of the checks that failed.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static IntPtr CertGetIssuerCertificateFromStore(IntPtr hCertStore, IntPtr pSubjectContext, IntPtr pPrevIssuerContext, ref uint pdwFlags);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptAcquireCertificatePrivateKey(IntPtr pCert, uint dwFlags, IntPtr pvReserved, ref IntPtr phCryptProv, ref uint pdwKeySpec, IntPtr pfCallerFreeProv);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptEncodeObject(uint dwCertEncodingType, IntPtr lpszStructType, IntPtr pvStructInfo, IntPtr pbEncoded, ref uint pcbEncoded);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptDecodeObject(uint dwCertEncodingType, IntPtr lpszStructType, IntPtr pbEncoded, uint cbEncoded, uint dwFlags, IntPtr pvStructInfo, ref uint pcbStructInfo);

    /// <summary>
    /// Returns the character count including the terminator. Calling it with psz zero and dwLen 0
    /// yields the buffer length to allocate.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public extern static uint CertNameToStrW(uint dwCertEncodingType, IntPtr pName, uint dwStrType, IntPtr psz, uint dwLen);

    /// <summary>
    /// Pass pbSignedBlob as null first to get pcbSignedBlob, then call again with an array of that
    /// size. Each rgpbToBeSigned entry must point to memory that stays fixed during the call.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptSignMessage(ref CRYPT_SIGN_MESSAGE_PARA pSignPara, bool fDetachedSignature, uint cToBeSigned, IntPtr[] rgpbToBeSigned, uint[] rgcbToBeSigned, [In, Out] byte[] pbSignedBlob, ref uint pcbSignedBlob);

    /// <summary>
    /// rgpRecipientCert holds CERT_CONTEXT pointers. Sizing works as for CryptSignMessage.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptEncryptMessage(ref CRYPT_ENCRYPT_MESSAGE_PARA pEncryptPara, uint cRecipientCert, IntPtr[] rgpRecipientCert, byte[] pbToBeEncrypted, uint cbToBeEncrypted, [In, Out] byte[] pbEncryptedBlob, ref uint pcbEncryptedBlob);
    #endregion

    #region Cryptographic Provider APIs
    /// <summary>
    /// The ANSI entry point: container and provider strings are marshaled as single-byte strings.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public extern static bool CryptAcquireContextA(ref IntPtr phProv, string szContainer, string szProvider, uint dwProvType, uint dwFlags);

    /// <summary>
    /// Unicode overload taking raw string pointers, so null can be passed as IntPtr.Zero. The
    /// overload at 190 binds the same entry point with managed strings; CharSet.Auto marshals those
    /// as UTF-16 on Windows.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public extern static bool CryptAcquireContextW(ref IntPtr phProv, IntPtr szContainer, IntPtr szProvider, uint dwProvType, uint dwFlags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptCreateHash(IntPtr hProv, uint Algid, IntPtr hKey, uint dwFlags, ref IntPtr phHash);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptHashData(IntPtr hHash, IntPtr pbData, uint dwDataLen, uint dwFlags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptHashData(IntPtr hHash, byte[] pbData, uint dwDataLen, uint dwFlags);

    /// <summary>
    /// Call with pbSignature zero to get pdwSigLen, then again with a buffer of that size.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptSignHash(IntPtr hHash, uint dwKeySpec, IntPtr szDescription, uint dwFlags, IntPtr pbSignature, ref uint pdwSigLen);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptDestroyHash(IntPtr hHash);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptGetHashParam(IntPtr hHash, uint dwParam, byte[] pbData, ref uint pdwDataLen, uint dwFlags);

    /// <summary>
    /// Key handles are UIntPtr here and in CryptImportKey, CryptGetUserKey and CryptExportKey,
    /// while provider and hash handles are IntPtr, so values cannot be passed between the two
    /// groups without conversion.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptDestroyKey(UIntPtr hKey);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptImportKey(IntPtr hProv, byte[] pbData, uint dwDataLen, UIntPtr hPubKey, uint dwFlags, ref UIntPtr phKey);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptGetUserKey(IntPtr hProv, uint dwKeySpec, ref UIntPtr phUserKey);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptExportKey(UIntPtr hKey, UIntPtr hExpKey, uint dwBlobType, uint dwFlags, [In, Out] byte[] pbData, ref uint pdwDataLen);

    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true, CharSet = CharSet.Auto)]
    public extern static bool CryptAcquireContextW(ref IntPtr phProv, string szContainer, string szProvider, uint dwProvType, uint dwFlags);
    #endregion

    #region DNS APIs
    /// <summary>
    /// pszName must point to a UTF-16 string because the entry point is DnsQuery_W. The int result
    /// is a DnsStatus value. On success ppQueryResults gets a linked record list that must be
    /// released with DnsRecordListFree.
    /// </summary>
    [DllImport("Dnsapi", EntryPoint = "DnsQuery_W", SetLastError = true, CharSet = CharSet.Unicode)]
    private extern static int DnsQuery(IntPtr pszName, DnsRecordType wType, DnsQueryOptions options, IntPtr pExtra, ref IntPtr ppQueryResults, IntPtr pReserved);

    [DllImport("Dnsapi", SetLastError = true, CharSet = CharSet.Auto)]
    private extern static void DnsRecordListFree(IntPtr pRecordList, int freeType);
    #endregion

    /// <summary>
    /// Returns the ASN.1 encoding of structInfo using ENCODING_TYPE. structType is either a
    /// predefined small-integer identifier such as PKCS_RSA_SSA_PSS_PARAMETERS or a pointer to an
    /// OID string. Any failure throws Win32Exception with the last Win32 error, so the method never
    /// returns null.
    /// </summary>
    public static byte[] EncodeObject(IntPtr structInfo, IntPtr structType)
    {
        byte[] result = null;
        IntPtr buffer = IntPtr.Zero;
        uint size = 0;
        try
        {
            // First pass: the buffer is still IntPtr.Zero, so the call only writes the required
            // byte count into size.
            if (!CryptEncodeObject(ENCODING_TYPE, structType, structInfo, buffer, ref size))
            {
                throw new Win32Exception();
            }

            // One extra byte beyond the reported size is allocated. For example, a reported 34
            // gives a 35-byte buffer.
            buffer = Marshal.AllocHGlobal((int)size + 1);
            // Second pass encodes into the buffer and may lower size to the bytes actually
            // written.
            if (!CryptEncodeObject(ENCODING_TYPE, structType, structInfo, buffer, ref size))
            {
                throw new Win32Exception();
            }

            // The array is sized from the size left by the second call, so the extra allocated
            // byte is never copied.
            byte[] data = new byte[(int)size];
            Marshal.Copy(buffer, data, 0, data.Length);
            result = data;
        }
        finally
        {
            // Runs on success and on both throw paths, so the unmanaged buffer is released exactly
            // once.
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
            }
        }
        return result;
    }

    public static int GetLastError()
    {
        // Meaningful only immediately after a failing import declared with SetLastError = true,
        // before any other interop call overwrites the stored code.
        return Marshal.GetLastWin32Error();
    }

    #region CryptSignedMessage
    /// <summary>
    /// Same layout as CRYPTOAPI_BLOB: a byte count followed by a pointer to the bytes.
    /// </summary>
    public struct CRYPT_OBJID_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CRYPTOAPI_BLOB
    {
        public UInt32 cbData;
        public IntPtr pbData;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CERT_NAME_BLOB
    {
        /// <summary>
        /// A signed int count here versus UInt32 in CRYPTOAPI_BLOB. Both are 4 bytes, so the native
        /// layout is the same.
        /// </summary>
        public int cbData;
        public IntPtr pbData;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CRYPT_ATTRIBUTE
    {
        public IntPtr pszObjId;
        public uint cValue;
        public IntPtr rgValue;
    }

    /// <summary>
    /// No CharSet is set, so pszObjId is marshaled as a pointer to a single-byte string, which
    /// matches the native OID field. Adding CharSet.Auto would send UTF-16 instead.
    /// </summary>
    public struct CRYPT_ALGORITHM_IDENTIFIER
    {
        public string pszObjId;
        public CRYPT_OBJID_BLOB Parameters;
    }

    public struct CRYPT_SIGN_MESSAGE_PARA
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf of this struct before the call. The native side uses it to
        /// decide which members, including the trailing HashEncryptionAlgorithm fields, are
        /// present.
        /// </summary>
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
    /// Member order in the OAEP parameter structs below must stay as declared, because the native
    /// decoder reads them sequentially.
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
    /// The fields are private, so values get in only by copying memory into the struct, for example
    /// with Marshal.PtrToStructure.
    /// </summary>
    public struct CRYPT_RSAES_OAEP_PARAMETERS
    {
        private CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
        private CRYPT_MASK_GEN_ALGORITHM MaskGenAlgorithm;
        private CRYPT_PSOURCE_ALGORITHM PSourceAlgorithm;
    }

    public struct CRYPT_ENCRYPT_MESSAGE_PARA
    {
        /// <summary>
        /// Set to Marshal.SizeOf of this struct before calling CryptEncryptMessage.
        /// </summary>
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
        public CERT_NAME_BLOB Issuer;
        public CERT_NAME_BLOB SerialNumber;
    }

    /// <summary>
    /// A union: all three members start at offset 0, so only the one named by CERT_ID.dwIdChoice
    /// holds meaningful data. The struct's size is that of CERT_ISSUER_SERIAL_NUMBER, its largest
    /// member.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    internal struct CERT_ID_CHOICE
    {
        [FieldOffset(0)]
        internal CERT_ISSUER_SERIAL_NUMBER IssuerSerialNumber;
        [FieldOffset(0)]
        internal CERT_NAME_BLOB KeyId;
        [FieldOffset(0)]
        internal CERT_NAME_BLOB HashId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CERT_ID
    {
        public uint dwIdChoice;                     // identifier choice
        /// <summary>
        /// Despite its name, this field holds the whole CERT_ID_CHOICE union, not only the
        /// issuer/serial member.
        /// </summary>
        public CERT_ID_CHOICE IssuerSerialNumber;
    }

    /// <summary>
    /// cRecipients counts the entries behind rgpRecipients, and each count/array pair below follows
    /// the same rule.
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

    public struct CMSG_RECIPIENT_ENCODE_INFO
    {
        /// <summary>
        /// Choice code for the pointer union below; CMSG_KEY_TRANS_RECIPIENT (1) selects
        /// key-transport recipient info.
        /// </summary>
        public uint dwRecipientChoice;
        public CMSG_RECIPIENT_ENCODE_INFOR pRecipient;
    }

    /// <summary>
    /// All three pointers share offset 0, so writing one overwrites the others.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct CMSG_RECIPIENT_ENCODE_INFOR {
        [FieldOffset(0)]
        public IntPtr pRecipientInfo;
        [FieldOffset(0)]
        public IntPtr RecipientInfo;
        [FieldOffset(0)]
        public IntPtr pCertInfo;
    }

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
    /// The container and provider names are pointers to Unicode strings inside the property buffer.
    /// They stay valid only while that buffer is allocated.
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
    /// Layout of the native certificate context returned by the certificate imports, read from a
    /// context pointer with Marshal.PtrToStructure. pCertInfo points to a CERT_INFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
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
        public CERT_NAME_BLOB SerialNumber;
        public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
        public CERT_NAME_BLOB Issuer;
        public FILETIME NotBefore;
        public FILETIME NotAfter;
        public CERT_NAME_BLOB Subject;
        public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
        public CRYPT_BIT_BLOB IssuerUniqueId;
        public CRYPT_BIT_BLOB SubjectUniqueId;
        public uint cExtension;
        public IntPtr rgExtension;
    }

    /// <summary>
    /// cUnusedBits gives the padding bits in the last byte. For example, a 17-bit value takes
    /// cbData 3 with cUnusedBits 7.
    /// </summary>
    public struct CRYPT_BIT_BLOB
    {
        public int cbData;
        public IntPtr pbData;
        public uint cUnusedBits;
    }

    /// <summary>
    /// The two halves form a 64-bit count of 100-nanosecond intervals since 1601 UTC:
    /// ((ulong)dwHighDateTime &lt;&lt; 32) | dwLowDateTime, which DateTime.FromFileTimeUtc accepts.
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
    #endregion

    #region DNS records
    /// <summary>
    /// Just the leading fields of a record, enough to follow pNext through the list and read wType
    /// before reading the full record. The 64 variant matches 8-byte pointers and the 32 variant
    /// matches 4-byte pointers.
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
    /// Fixed header of 32 bytes (pointers 0 and 8, type and length 16 and 18, flags 20, TTL 24,
    /// reserved 28), then a union at offset 32 whose valid members depend on wType.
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
        /// For A records, the IPv4 address as four bytes in network order.
        /// </summary>
        [FieldOffset(32)]
        public uint IpAddress;
        [FieldOffset(32)]
        public IntPtr pNameHost;
        /// <summary>
        /// For text records the string count is at 32, and the array pointer sits at 40 so it is
        /// 8-byte aligned.
        /// </summary>
        [FieldOffset(32)]
        public uint dwStringCount;
        [FieldOffset(40)]
        public IntPtr pStringArray;
        /// <summary>
        /// MX members overlay the same union: host pointer at 32, then preference at 40.
        /// </summary>
        [FieldOffset(32)]
        public IntPtr pNameExchange;
        [FieldOffset(40)]
        public ushort wPreference;
        [FieldOffset(42)]
        public ushort MxPad;
        /// <summary>
        /// SRV members: target pointer at 32, then priority, weight and port at 40, 42 and 44.
        /// </summary>
        [FieldOffset(32)]
        public IntPtr pNameTarget;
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
    /// Same records with 4-byte pointers: the header ends at 24, so the union starts at 24 and each
    /// second union slot is at 28.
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
    /// Each error value is 9000 plus the DNS response code. For example, NameError is 9000 + 3 =
    /// 9003.
    /// </summary>
    private enum DnsStatus : int
    {
        Success = 0,
        FormatError = 9001,
        ServerFailure = 9002,
        NameError = 9003,
        NotImplemented = 9004,
        Refused = 9005,
        YxDomain = 9006,
        YxRrSet = 9007,
        NxRrSet = 9008,
        NotAuth = 9009,
        NotZone = 9010,
        BadSig = 9016,
        BadKey = 9017,
        BadTime = 9018,
    }

    /// <summary>
    /// Values are bit flags meant to be OR-ed together. For example, BypassCache | NoHostsFile = 8
    /// | 64 = 72. Reserved is the top byte, 0xFF000000 as a signed int.
    /// </summary>
    private enum DnsQueryOptions : int
    {
        AcceptTruncatedResponse = 1,
        BypassCache = 8,
        DontResetTtlValues = 1048576,
        NoHostsFile = 64,
        NoLocalName = 32,
        NoNetbt = 128,
        NoRecursion = 4,
        NoWireQuery = 16,
        Reserved = -16777216,
        ReturnMessage = 512,
        Standard = 0,
        TreatAsFqdn = 4096,
        UseTcpOnly = 2,
        WireOnly = 256,
    }

    /// <summary>
    /// Record type codes passed to DnsQuery and compared with wType to choose the union member: A
    /// uses IpAddress, CNAME uses pNameHost, MX uses pNameExchange and SRV uses pNameTarget.
    /// </summary>
    private enum DnsRecordType : int
    {
        A = 1,
        CNAME = 5,
        MX = 15,
        SRV = 33,
    }
    #endregion
}
