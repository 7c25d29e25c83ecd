/*
 * Declares the Windows CryptoAPI (crypt32, advapi32) and DNS API (Dnsapi) entry points, with the
 * constants and marshaling structs they need, plus one helper that runs CryptEncodeObject and one
 * that reads the last Win32 error. Callers get native handles from the acquire, open, create or
 * find functions, pass them to the message, hash, key and store functions, and must release each
 * one with its matching close, release, free or destroy call. Many native calls here take an
 * in/out length and are called twice: first with a null buffer to learn the size, then with a
 * buffer of that size. The only shared state is the static readonly constants, set once when the
 * class is first used. Because every import sets SetLastError, failure details must be read
 * through GetLastError right after the failing call.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using EASendMail;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;


/// <summary>
/// Static holder of interop signatures and constants; it keeps no handles of its own, so each
/// caller owns whatever handles and unmanaged buffers it obtains through these calls.
/// </summary>
class CryptApi
{
    #region from wincrypt.h

    // msg param

    public static readonly uint SignerCertInfoParam = 0x00000007;

    // key and context flags
    public static readonly uint KeyExportable = 0x00000001;
    public static readonly uint KeyUserProtected = 0x00000002;
    public static readonly uint NewKeySet = 0x00000008;
    public static readonly uint MachineKeySet = 0x00000020;
    public static readonly uint UserKeySet = 0x00001000;
    /// <summary>
    /// Context flags are combined with bitwise OR. VerifyContext asks for a provider handle with no
    /// key container, which suits hashing and public-key work but not private-key operations.
    /// </summary>
    public static readonly uint VerifyContext = 0xf0000000;

    // provider types and key spec
    public static readonly uint ProvRsaFull = 0x00000001;
    public static readonly uint ProvRsaSig = 0x00000002;
    public static readonly uint KeyExchangeSpec = 0x00000001;

    // CRYPT_OBJID_BLOB
    public struct CRYPT_OBJID_BLOB
    {
        /// <summary>
        /// Byte count of the block at pbData; the struct only points at that memory and does not
        /// own it.
        /// </summary>
        public uint cbData;
        public IntPtr pbData;       // unsigned byte *pbData;
    };

    /// <summary>
    /// All three fields start at offset 0, so they overlay the same bytes and only one view is
    /// meaningful at a time; writing one overwrites the others.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    internal struct BlobUnion
    {
        [FieldOffset(0)]
        internal EncodedAlgorithmIdentifier AlgorithmValue;
        [FieldOffset(0)]
        internal CRYPT_INTEGER_BLOB IntegerValue;
        [FieldOffset(0)]
        internal CRYPT_INTEGER_BLOB NameValue;
    }

    /// <summary>
    /// Choice is laid out before the overlapping Value, and code that reads Value must know which
    /// of BlobUnion's views holds data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct ChoiceValue
    {
        public uint Choice;
        public BlobUnion Value;
    }

    // CRYPT_DATA_BLOB
    public struct CRYPT_DATA_BLOB
    {
        public uint cbData;
        public IntPtr pbData;       // byte *pbData;
    }

    // CRYPT_INTEGER_BLOB
    public struct CRYPT_INTEGER_BLOB
    {
        /// <summary>
        /// Declared as int, unlike the uint counts of the other blob structs; values above
        /// int.MaxValue cannot be represented here.
        /// </summary>
        public int cbData;
        public IntPtr pbData;       // byte *pbData;
    }

    public struct MsgEnvelopeInfo
    {
        public IntPtr ContentEncryptionAlgorithm;
        public uint UnprotectedAttributes;
        public IntPtr AuxInfo;
    };

    public struct CRYPT_ALGORITHM_IDENTIFIER
    {
        /// <summary>
        /// With no CharSet on this struct, the string marshals as an ANSI pointer, which matches
        /// the native char pointer for an object identifier; marking the struct Unicode would hand
        /// native code a wide string instead.
        /// </summary>
        public string pszObjId;
        public CRYPT_OBJID_BLOB Parameters;
    }

    public struct CRYPT_SIGN_MESSAGE_PARA
    {
        /// <summary>
        /// Must hold the marshaled size of this struct, for example
        /// Marshal.SizeOf(typeof(CRYPT_SIGN_MESSAGE_PARA)), before CryptSignMessage is called,
        /// because native code uses it to tell which fields are present.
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
        /// <summary>
        /// These trailing fields are counted in cbSize when it is taken from Marshal.SizeOf, so
        /// native code reads them too; they should stay zeroed unless a hash encryption algorithm
        /// is actually supplied.
        /// </summary>
        public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
        public IntPtr pvHashEncryptionAuxInfo;
    }

    public struct ObjIdAlgorithm
    {
        public string ObjId;
        public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
    }

    public struct OidAlgorithmEntry
    {
        string ObjId;    // LPCSTR               pszObjId;
        CRYPT_ALGORITHM_IDENTIFIER Algorithm;
    };

    public struct AlgorithmSet
    {
        CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        ObjIdAlgorithm ObjIdAlgorithm;
        OidAlgorithmEntry Entry;
    }

    public struct CRYPT_ENCRYPT_MESSAGE_PARA
    {
        public uint cbSize;
        public uint dwMsgEncodingType;     // DWORD                                dwMsgEncodingType;
        /// <summary>
        /// IntPtr.Zero here lets CryptEncryptMessage choose a default provider; a non-zero handle
        /// must stay valid until the call returns.
        /// </summary>
        public IntPtr hCryptProv;
        public CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
        public IntPtr pvEncryptionAuxInfo;
        public uint dwFlags;
        public uint dwInnerContentType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct EncodedAlgorithmIdentifier
    {
        public CRYPT_INTEGER_BLOB ObjId;
        public CRYPT_INTEGER_BLOB Parameters;
    }



    public struct CertDetails
    {
        public uint Version;             // dwVersion;
        public IntPtr Issuer;               // pIssuer;
        public CRYPT_ALGORITHM_IDENTIFIER SerialNumber;          // SerialNumber
        public IntPtr Subject;               // pSubject
        public uint NotBefore;              // NotBefore
        public IntPtr Filler1;
        public IntPtr Filler2;
        public uint NotAfter;              // NotAfter
        public IntPtr Filler3;
        public uint HashUsed;             // HashUSED
        public IntPtr SignatureAlgorithm;               // sig alg
        public uint SignatureParam;              // other param for sa
        public IntPtr Reserved;
        public uint HashBitSize;               // bitsize of pbhash
        public IntPtr Hash;               // pbhash
    }

    public struct AttributeEntry
    {
        public uint AttributeId;                                       /* Attribute oid.                      */
        public AlgIdPointer Value;                                   /* One value of attribute.             */
    }

    /// <summary>
    /// Three overlapping views of one pointer; whether it points at ANSI text, Unicode text or
    /// another structure depends on the caller, as the struct itself records no choice.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct AlgIdPointer
    {
        [FieldOffset(0)]
        public IntPtr AnsiAlgId;         // LPSTR    pszAlgId       
        [FieldOffset(0)]
        public IntPtr UnicodeAlgId;        // LPWSTR    pwszAlgId
        [FieldOffset(0)]
        public IntPtr AltName;
    }

    public struct EncodedNameInfo
    {
        public uint Version;
        public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        public IntPtr DisplayFormat;
        public UIntPtr AttributeCount;           // cAttributes;
        public AttributeList Attributes;
        public ChoiceValue Value;
    };

    public struct RevocationInfo
    {
        public IntPtr CertInfo;               // pCertInfo;
        public IntPtr CertStore;               // hCertStore;
        public uint FreshnessTime;               // dwRevocationFreshnessTime
        public uint FinalError;               // dwFinalError
        public uint TrustInfoCount;                       // cRevTrustInfo
        public IntPtr TrustInfo;
        public uint ResolvedVerified;               // fResolvedRevocationInfoVerified
    }

    public struct RevocationChainPara
    {
        public uint Size;
        public IntPtr Engine;
        public uint Flags;
        public IntPtr Para;
        public IntPtr Extra;
    }

    public struct SignerInfo
    {
        public uint IdChoice;                      // SignerId.dwIdChoice
        public CRYPT_INTEGER_BLOB Issuer; // SignerId.Issuer
        public CRYPT_ALGORITHM_IDENTIFIER SerialNumber;// SignerId.SerialNumber
        public CRYPT_INTEGER_BLOB KeyId;        // SignerId.KeyId;
        public AlgorithmCodes HashAlgorithm;                      // HashAlgorithm;
        public AlgorithmCodes HashEncryptionAlgorithm;                      // HashEncryptionAlgorithm;
        public CRYPT_INTEGER_BLOB EncryptedHash; // EncryptedHash
        public AlgorithmAttributes Extra;
        public AttributeList AuthAttrs;                      // AuthAttrs
        public AttributeList UnauthAttrs;
        public uint DstDataCount;                      // cDstData
        public IntPtr DstData;
    }

    public struct AttributeList
    {
        public int Count;
        public IntPtr Attributes;         // CRYPT_ATTRIBUTE*  rgAttr;
        public uint Flags;
    }


    public struct AlgorithmCodes
    {
        public uint AlgId;
        public uint Params;
    }

    public struct AlgorithmAttributes
    {
        public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        public AttributeList Attributes;
    }

    #endregion

    // dwCertEncodingType
    public static readonly uint Pkcs7AsnEncoding = 0x00010000;
    /// <summary>
    /// Combines the PKCS #7 flag with the X.509 flag by OR: 0x00010000 | 0x00000001 = 0x00010001.
    /// EncodeObject passes this value to CryptEncodeObject.
    /// </summary>
    public static readonly uint MsgAndCertEncoding = 0x00010001;

    // dwFlags values for CryptAcquireCertificatePrivateKey()

    public static readonly uint AcquireCacheFlag = 0x00000001;

    /// <summary>
    /// Set once at type initialization from kquxusl.zteftmvp(21796); as a readonly static field it
    /// cannot be reassigned later.
    /// </summary>
    public static readonly string ProviderName = kquxusl.zteftmvp(21796);
    /// <summary>
    /// The provider type for ProvRsaAes supports SHA-256 hashing (CalgSha256), while a ProvRsaFull
    /// context does not; a CryptCreateHash call with CalgSha256 needs a context of this type.
    /// </summary>
    public static readonly uint ProvRsaAes = 24;
    public static readonly string AesProviderName = kquxusl.zteftmvp(21847);

    // CertFindCertificateInStore find types
    public static readonly uint FindAny = 0;
    /// <summary>
    /// Find types keep the compare function in the high 16 bits and the certificate field flag in
    /// the low bits: (8 &lt;&lt; 16) | 7 = 0x00080007, so this matches a Unicode substring of the
    /// subject, with findPara pointing to a wide string.
    /// </summary>
    public static readonly uint FindSubjectString = 0x00080007;
    public static readonly uint FindSha1Hash = 0x00010000;
    /// <summary>
    /// (2 &lt;&lt; 16) | 7 = 0x00020007 compares the whole encoded subject name, so findPara must
    /// point to a name blob rather than to text.
    /// </summary>
    public static readonly uint FindSubjectName = 0x00020007;

    // store flags
    public static readonly int StoreOpenExistingFlag = 0x00004000;
    public static readonly uint StoreReadOnlyFlag = 0x00008000;

    public static readonly uint KeyProvInfoPropId = 2;
    public static readonly uint DeleteKeySet = 0x00000010;
    /// <summary>
    /// GetLastError returns an int, so this code shows up there as the negative number -2146885628,
    /// which is 0x80092004 minus 2^32; compare it after an unchecked cast of one side.
    /// </summary>
    public static readonly uint NotFoundError = 0x80092004;

    // hash algorithms
    public static readonly uint CalgSha256 = 0x0000800C;
    /// <summary>
    /// Both are ALG_ID values that CryptCreateHash takes as algId.
    /// </summary>
    public static readonly uint CalgMd5 = 0x00008003;

    /// <summary>
    /// Each string is produced once, at type initialization, by kquxusl.zteftmvp from the number
    /// given; their order of initialization follows the order of declaration.
    /// </summary>
    public static readonly string Identifier01 = kquxusl.zteftmvp(23705);
    public static readonly string Identifier02 = kquxusl.zteftmvp(23621);
    public static readonly string Identifier03 = kquxusl.zteftmvp(23638);
    public static readonly string Identifier04 = kquxusl.zteftmvp(23653);
    public static readonly string Identifier05 = kquxusl.zteftmvp(23766);
    public static readonly string Identifier06 = kquxusl.zteftmvp(23583);
    public static readonly string Identifier07 = kquxusl.zteftmvp(23613);
    public static readonly string Identifier08 = kquxusl.zteftmvp(23047);
    public static readonly string Identifier09 = kquxusl.zteftmvp(23091);
    public static readonly string Identifier10 = kquxusl.zteftmvp(23866);
    public static readonly string Identifier11 = kquxusl.zteftmvp(24459);
    public static readonly string Identifier12 = kquxusl.zteftmvp(24469);
    public static readonly string Identifier13 = kquxusl.zteftmvp(24506);
    public static readonly string Identifier14 = kquxusl.zteftmvp(23876);
    public static readonly string Identifier15 = kquxusl.zteftmvp(23915);
    public static readonly string Identifier16 = kquxusl.zteftmvp(23934);
    public static readonly string Identifier17 = kquxusl.zteftmvp(21777);

    // structure types for CryptEncodeObject / CryptDecodeObject
    public static readonly IntPtr RsaSsaPssParameters = new IntPtr(75);
    /// <summary>
    /// CryptEncodeObject and CryptDecodeObject accept either a pointer to an object identifier
    /// string or a small predefined number in the structType slot; these IntPtr values are such
    /// numbers, not addresses, and must never be dereferenced or freed.
    /// </summary>
    public static readonly IntPtr RsaesOaepParameters = new IntPtr(76);

    /// <summary>
    /// Parameter types for CryptMsgGetParam: ContentParam returns the full encoded message,
    /// BareContentParam returns the content without the outer ContentInfo wrapper, and TypeParam
    /// returns the message type.
    /// </summary>
    public static readonly uint ContentParam = 2;
    public static readonly uint BareContentParam = 3;
    public static readonly uint TypeParam = 1;
    /// <summary>
    /// Passing this to CertCloseStore forces every context from the store to be freed, so any
    /// certificate context still held from that store becomes invalid.
    /// </summary>
    public static readonly uint CloseStoreForceFlag = 1;


    //CryptMsgOpenToEncode
    [DllImport("crypt32.dll", EntryPoint = "CryptMsgOpenToEncode", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CryptMsgOpenToEncode(
        uint msgEncodingType,  // in
        uint flags,  // in
        uint msgType,  // in
        IntPtr msgEncodeInfo,// in
        IntPtr innerContentObjId,// in
        IntPtr streamInfo // in
        );

    // CryptMsgCalculateEncodedLength
    [DllImport("crypt32.dll", EntryPoint = "CryptMsgCalculateEncodedLength", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern uint CryptMsgCalculateEncodedLength(
        uint msgEncodingType,  // in
        uint flags,  // in
        uint msgType,  // in
        IntPtr msgEncodeInfo,// in
        IntPtr innerContentObjId,// in
        uint dataLength   // in
        );

    // CryptMsgUpdate
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgUpdate", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptMsgUpdate(
        IntPtr msg, // in
        byte[] data, // in
        uint dataLength,   // in
        bool final    // in
        );

    // CryptMsgGetParam
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgGetParam", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptMsgGetParam(
        IntPtr msg,    // in
        uint paramType,      // in
        uint index,      // in
        IntPtr data,    // out
        ref uint dataLength   // in, out
        );

    // CryptMsgClose
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgClose", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptMsgClose(
        IntPtr msg         // in
        );

    // PFXImportCertStore
    [DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr PFXImportCertStore(
        ref CRYPT_DATA_BLOB pfx,  // in
        IntPtr password,        // in
        uint flags          // in
        );

    /// <summary>
    /// Each store handle from CertOpenStore, CertOpenSystemStoreW, PFXImportCertStore or
    /// CertDuplicateStore needs its own call here.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertCloseStore(
        IntPtr store,     // in
        uint flags    // in
        );


    [DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertCreateCertificateContext(
        uint certEncodingType,
        IntPtr certEncoded,
        uint certEncodedLength);

    /// <summary>
    /// Passing the previous result as prevCertContext continues the search, and the function frees
    /// that previous context itself; freeing it again afterward would release it twice.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertFindCertificateInStore(
        IntPtr store, // in
        uint certEncodingType,  // in
        uint findFlags,  // in
        uint findType,  // in
        IntPtr findPara,// in
        IntPtr prevCertContext // in
        );

    /// <summary>
    /// Same entry point, but the blob is passed by reference, so native code receives a pointer to
    /// it; this fits FindSha1Hash, whose findPara is a hash blob.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertFindCertificateInStore(
        IntPtr store, // in
        uint certEncodingType,  // in
        uint findFlags,  // in
        uint findType,  // in
        in CRYPT_DATA_BLOB findPara,   // in
        IntPtr prevCertContext // in
        );

    [DllImport("crypt32.dll", EntryPoint = "CertFindChainInStore", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertFindChainInStore(
        IntPtr store,                 // in
        uint certEncodingType,                  // in
        uint findFlags,                  // in
        uint findType,                  // in
        IntPtr findPara, // in
        IntPtr prevChainContext    // in
        );

    [DllImport("crypt32.dll", EntryPoint = "CertCompareCertificate", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertCompareCertificate(
        uint certEncodingType, // in
        IntPtr certId1, // in
        IntPtr certId2 // in
        );

    /// <summary>
    /// Releases one reference; contexts made by CertCreateCertificateContext, returned by the find
    /// functions or copied by CertDuplicateCertificateContext each need their own release.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertFreeCertificateContext(
        IntPtr certContext // in
        );

    /// <summary>
    /// Returns the same context with one more reference, so the result must also be freed with
    /// CertFreeCertificateContext.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertDuplicateCertificateContext(
        IntPtr certContext  // in
        );


    /// <summary>
    /// Adds a reference to the store; each duplicate must also be closed with CertCloseStore.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateStore", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertDuplicateStore(
        IntPtr store   // in
        );

    [DllImport("crypt32.dll", EntryPoint = "CertOpenStore", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertOpenStore(
        IntPtr storeProvider, // in
        uint encodingType, // in
        IntPtr cryptProv, // in
        uint flags, // in
        IntPtr para // in
        );

    [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertGetCertificateContextProperty(
        IntPtr certContext,                // in
        uint propId,                  // in
        IntPtr data, // out
        ref uint dataLength // in, out
        );

    /// <summary>
    /// subsystemProtocol must point to a null-terminated UTF-16 store name, for example one
    /// allocated with Marshal.StringToHGlobalUni and freed after the call.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertOpenSystemStoreW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr CertOpenSystemStoreW(
        IntPtr cryptProv,      // in
        IntPtr subsystemProtocol // in
        );

    /// <summary>
    /// flags goes in as the checks to perform and comes back with the checks that failed, so it
    /// must be re-initialized before each call.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertGetIssuerCertificateFromStore", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CertGetIssuerCertificateFromStore(
        IntPtr store,  // in
        IntPtr subjectContext,  // in
        IntPtr prevIssuerContext,  // in, optional
       ref uint flags // in, out
        );

    /// <summary>
    /// With AcquireCacheFlag, the returned handle is cached with the certificate context, so the
    /// caller must not release it.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireCertificatePrivateKey(
        IntPtr certContext, // in
        uint flags,  // in
        IntPtr reserved, // in, optional
        ref IntPtr cryptProvOrKey,// out
        ref uint keySpec,  // out
        IntPtr callerFreeProvOrKey    // in, optional
        );

    // CryptEncodeObject
    [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptEncodeObject(
        uint certEncodingType,                  // in
        IntPtr structType, // in
        IntPtr structInfo,       // in
        IntPtr encoded,// out
        ref uint encodedLength               // in, out
        );

    // CryptDecodeObject

    [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptDecodeObject(
        uint certEncodingType, //in
        IntPtr structType, //in
        IntPtr encoded, // in
        uint encodedLength,  //in
        uint flags,  // in
        IntPtr structInfo, //in, optional
        ref uint structInfoLength //in, out
        );

    /// <summary>
    /// With result set to IntPtr.Zero and resultLength 0, the return value is the number of
    /// characters needed, including the terminating null; allocate that many UTF-16 characters
    /// (twice as many bytes) for the second call.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertNameToStrW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint CertNameToStrW(
        uint certEncodingType,
        IntPtr name, 
        uint strType,
        IntPtr result,
        uint resultLength
        );

    /// <summary>
    /// Pass null for signedBlob to learn the needed size in signedBlobLength, then call again with
    /// an array of that size; the second call sets the length to the bytes actually written.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptSignMessage", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptSignMessage(
        ref CRYPT_SIGN_MESSAGE_PARA signPara,                  // in
        bool detachedSignature,                   // in
        uint toBeSignedCount,                        // in
        [In] IntPtr[] toBeSigned, // in
        [In] uint[] toBeSignedLengths,        // in
        [In, Out] byte[] signedBlob, // out
        ref uint signedBlobLength                    // in, out
        );

    /// <summary>
    /// Uses the same size-then-fill pattern: a null encryptedBlob returns the required length, and
    /// each entry of recipientCerts is a certificate context pointer.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptEncryptMessage", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptEncryptMessage( 
        ref CRYPT_ENCRYPT_MESSAGE_PARA encryptPara,                // in
        uint recipientCertCount,                        // in
        [In]IntPtr[] recipientCerts,    // in
        byte[] toBeEncrypted,                       // in
        uint toBeEncryptedLength,                        // in
        [In, Out] byte[] encryptedBlob, //out
        ref uint encryptedBlobLength                     // in, out
        );

    // advapi32.dll
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern bool CryptAcquireContextA(
         ref IntPtr cryptProv,
         string container,
         string provider,
         uint provType,
         uint flags);


    /// <summary>
    /// Container and provider are raw pointers here, so IntPtr.Zero can be passed for either, and
    /// any non-zero pointer must point to UTF-16 text.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptAcquireContextW(
         ref IntPtr cryptProv,
         IntPtr container,
         IntPtr provider,
         uint provType,
         uint flags);

    /// <summary>
    /// Every handle obtained from any CryptAcquireContext overload needs one release; handles
    /// obtained with AcquireCacheFlag are the exception.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptReleaseContext(
        IntPtr cryptProv,
        uint flags
    );

    /// <summary>
    /// The hash handle returned here depends on cryptProv, so it should be destroyed with
    /// CryptDestroyHash before the provider is released.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptCreateHash(
        IntPtr cryptProv,                 // in
        uint algId,                  // in
        IntPtr key,         // in
        uint flags,                  // in
        ref IntPtr hash // out
        );

    [DllImport("advapi32.dll", EntryPoint = "CryptHashData", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptHashData(
        IntPtr hash,                  // in
        IntPtr data,                        // in
        uint dataLength,                     // in
        uint flags                    // in
        );

    /// <summary>
    /// Overload for managed arrays; the IntPtr overload above is for data already in unmanaged
    /// memory.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptHashData", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptHashData(
        IntPtr hash,                  // in
        byte[] data,                        // in
        uint dataLength,                     // in
        uint flags                    // in
        );

    /// <summary>
    /// Signing uses the private key named by keySpec in the hash's provider; call once with
    /// signature IntPtr.Zero to get the length, then again with a buffer of that size.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptSignHash", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptSignHash(
        IntPtr hash,                 // in
        uint keySpec,                  // in
        IntPtr description,  // in
        uint flags,                  // in
        IntPtr signature,  // out
        ref uint signatureLength                    // in, out
        );

    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptDestroyHash(
        IntPtr hash
        );


    /// <summary>
    /// A null data array returns the needed size in dataLength; after the second call, dataLength
    /// holds the bytes written.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptGetHashParam(
        IntPtr hash,               // in
        uint param,                  // in
        [In,Out] byte[] data,  // in, out
        ref uint dataLength,                   // in, out
        uint flags                        // in
        );

    /// <summary>
    /// Key handles are typed UIntPtr here, matching CryptImportKey, CryptGetUserKey and
    /// CryptExportKey, so a handle from those calls can be passed as is.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptDestroyKey(
        UIntPtr key
        );
   
    [DllImport("advapi32.dll", EntryPoint = "CryptImportKey", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptImportKey(
        IntPtr cryptProv,                // in
        byte[] data,                       // in
        uint dataLength,                     // in
        UIntPtr pubKey,  // in
        uint flags,                        // in
        ref UIntPtr key // in, out
        );

    /// <summary>
    /// keySpec selects the key pair, for example KeyExchangeSpec; the returned key must be
    /// destroyed with CryptDestroyKey.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptGetUserKey(
         IntPtr cryptProv,                         // in
         uint keySpec,                        // in
         ref UIntPtr userKey                       // in, out
       );


    [DllImport("advapi32.dll", EntryPoint = "CryptExportKey", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptExportKey(
         UIntPtr key,                       // in
         UIntPtr expKey,                       // in
         uint blobType,                        // in
         uint flags,                      // in
         [In,Out] byte[] data,    // in, out
         ref uint dataLength                   // in, out
        );

    /// <summary>
    /// CharSet.Auto marshals the strings as UTF-16 on Windows, which matches the wide entry point;
    /// unlike CryptAcquireContextW above, null strings are passed directly.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireContext(
         ref IntPtr cryptProv,
         string container,
         string provider,
         uint provType,
         uint flags);


	/// <summary>
	/// The fixed offsets 0, 8 and 16 place the fields after two 8-byte pointers, as laid out in a
	/// 64-bit process.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	private struct BitBlobLayout
	{
		[FieldOffset(0)]
		public IntPtr Data;
		[FieldOffset(8)]
		public IntPtr DataLength;
		[FieldOffset(16)]
		public short UnusedBits;
	}

	[StructLayout(LayoutKind.Explicit)]
	private struct WordLayout
	{
		[FieldOffset(0)]
		public IntPtr ByteLength;
		[FieldOffset(4)]
		public IntPtr WordPointer;
		[FieldOffset(8)]
		public short ShortValue;
	}
	/// <summary>
	/// Fields that share an offset are alternative views of the same bytes, so only the view
	/// matching the data written there is meaningful.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	private struct AuthorizationInfo
	{
		[FieldOffset(0)]
		public IntPtr Value;
		[FieldOffset(8)]
		public IntPtr AltNameInfo;
		[FieldOffset(16)]
		public short Version;

		[FieldOffset(18)]
		public short CapabilityCount;

		[FieldOffset(20)]
		public uint OtherInfoSize;
		[FieldOffset(24)]
		public uint OtherInfoChoice;
		[FieldOffset(28)]
		public uint InfoVariant;
		[FieldOffset(32)]
		public uint OtherSafe;
		/// <summary>
		/// OtherSafe, OtherSafeAltName, InfoChoice, InfoText and ObjId all start at offset 32;
		/// writing any of them changes what the others read.
		/// </summary>
		[FieldOffset(32)]
		public IntPtr OtherSafeAltName;
		[FieldOffset(32)]
		public uint InfoChoice;
		[FieldOffset(36)]
		public IntPtr Info;
		[FieldOffset(32)]
		public IntPtr InfoText;

		[FieldOffset(40)]
		public UInt16 Minor;
		[FieldOffset(42)]
		public UInt16 Major;
		[FieldOffset(32)]
		public IntPtr ObjId;
		[FieldOffset(40)]
		public short KeyIdCount;
		[FieldOffset(42)]
		public short CertThumbprintCount;
		[FieldOffset(44)]
		public short CrlThumbprintCount;
		[FieldOffset(46)]
		public short ObjectIdThumbprintCount;
	}

	[StructLayout(LayoutKind.Explicit)]
	private struct ManifestInfo
	{
		[FieldOffset(0)]
		public IntPtr Value;
		[FieldOffset(4)]
		public IntPtr ValueCount;
		[FieldOffset(8)]
		public short Version;
		[FieldOffset(10)]
		public short HashId;
		[FieldOffset(12)]
		public uint IntegrityFlags;
		[FieldOffset(16)]
		public uint ChainingDataCount;
		[FieldOffset(20)]
		public uint ChainingDataSize;
		[FieldOffset(24)]
		public uint InfoVariant;
		[FieldOffset(24)]
		public IntPtr OtherSafeAltName;
		[FieldOffset(24)]
		public uint InfoChoice;
		[FieldOffset(28)]
		public IntPtr Info;
		[FieldOffset(24)]
		public IntPtr CertInfo;
		[FieldOffset(28)]
		public UInt16 Minor;
		[FieldOffset(30)]
		public UInt16 Major;
		[FieldOffset(24)]
		public IntPtr ObjId;
		[FieldOffset(28)]
		public short KeyIdCount;
		[FieldOffset(30)]
		public short CertThumbprintCount;
		[FieldOffset(32)]
		public short CrlThumbprintCount;
		[FieldOffset(34)]
		public short ObjectIdThumbprintCount;
	}

	/// <summary>
	/// Each value is 9000 plus a DNS response code, so FormatError is 9000 + 1 and BadSig is 9000 +
	/// 16; DnsQuery returns 0 (Success) or a status such as these.
	/// </summary>
	private enum DnsStatus
	{
		Success = 0,
		FormatError = 0x00002329,    // 9001
		ServerFailure = 0x0000232A,
		NameError = 0x0000232B,
		NotImplemented = 0x0000232C,
		Refused = 0x0000232D,
		YxDomain = 0x0000232E,
		YxRrSet = 0x0000232F,
		NxRrSet = 0x00002330,
		NotAuth = 0x00002331,
		NotZone = 0x00002332,    // 9010
		BadSig = 0x00002338,    // 9016
		BadKey = 0x00002339,
		BadTime = 0x0000233A
	}

	/// <summary>
	/// The name is passed as a raw pointer and must point to a UTF-16 string; on success, results
	/// receives a native record list that the caller must release with DnsRecordListFree.
	/// </summary>
	[DllImport("Dnsapi", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "DnsQuery_W")]
	private static extern int DnsQuery(
		IntPtr name,
		DnsRecordType type,
		DnsQueryOptions options,
		IntPtr extra,
		ref IntPtr results,
		IntPtr reserved
	);

    /// <summary>
    /// freeType chooses how the list is freed; 1 frees the whole list, including the strings its
    /// records point to.
    /// </summary>
    [DllImport("Dnsapi", EntryPoint = "DnsRecordListFree", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern void DnsRecordListFree(IntPtr recordList, int freeType);
	/// <summary>
	/// Options are bit flags that can be combined with OR; Standard (0) asks for default behavior.
	/// </summary>
	private enum DnsQueryOptions
	{
		AcceptTruncatedResponse = 0x00000001,
		BypassCache = 0x00000008,
		DontResetTtlValues = 0x00100000,
		NoHostsFile = 0x00000040,
		NoLocalName = 0x00000020,
		NoNetbt = 0x00000080,
		NoRecursion = 0x00000004,
		NoWireQuery = 0x00000010,
		Reserved = -16777216, // unchecked((int)0xFF000000)
		ReturnMessage = 0x00000200,
		Standard = 0x00000000,
		TreatAsFqdn = 0x00001000,
		UseTcpOnly = 0x00000002,
		WireOnly = 0x00000100
	}

	/// <summary>
	/// Values match the DNS wire record types, for example 15 for MX.
	/// </summary>
	private enum DnsRecordType
	{
		A = 1,     // DNS_TYPE_A
		CName = 5,     // DNS_TYPE_CNAME
		Mx = 15,    // DNS_TYPE_MX
		Srv = 33     // DNS_TYPE_SRV
	}

    // Encodes the structure with CryptEncodeObject and returns the encoded bytes.
	public static byte[] EncodeObject(IntPtr structInfo,IntPtr structType)
	{
		byte[] encoded;
		// Starting from IntPtr.Zero makes the first call a size query, and it lets the finally
		// block skip freeing when that first call fails.
		IntPtr buffer = IntPtr.Zero;
		uint size = 0;

		// First, determine the size of the output buffer by calling
		// CryptEncodeObject with a nullpointer.

		try
		{
            // On success size holds the required byte count; on failure Win32Exception picks up
            // the last error recorded by the SetLastError import.
            if (CryptEncodeObject(MsgAndCertEncoding, structType, structInfo, buffer, ref size) == false)
			{
				throw new Win32Exception();
			}

			// Allocate memory for the output buffer.
			buffer = Marshal.AllocHGlobal((int)size + 1);

			// Encode the object.
            if (CryptEncodeObject(MsgAndCertEncoding, structType, structInfo, buffer, ref size) == false)
			{
				throw new Win32Exception();
			}

			// The second call updates size to the bytes actually written, so the array takes that
			// count and not the allocated one, which is one byte larger.
			encoded = new byte[size];

			Marshal.Copy(buffer, encoded, 0, encoded.Length);
		}
		finally
		{
			// Runs on both success and exception, so the unmanaged buffer is freed even when
			// encoding fails.
			if (buffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(buffer);
				buffer = IntPtr.Zero;
			}
		}

		return encoded;
	}

	/// <summary>
	/// Returns the error saved by the most recent import declared with SetLastError; read it right
	/// after the failing call, because any later such call overwrites it.
	/// </summary>
	public static int GetLastError()
	{
		return Marshal.GetLastWin32Error();
	}
}
