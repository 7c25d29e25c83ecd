/*
 * Declares the Win32 interop used for certificates, CMS signing and encryption, CryptoAPI hashing
 * and keys, and DNS record queries. The constants and struct layouts mirror native definitions so
 * they can be marshaled straight into these calls. Most of these functions follow a two-call
 * pattern: the first call passes a null buffer to learn the size, and the second fills a buffer of
 * that size. EncodeObject is the managed helper that runs this pattern for CryptEncodeObject.
 * Handles and contexts returned here have no managed owner, so each one must be released with its
 * matching close, free or destroy call.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;

namespace EASendMail
{
    /// <summary>
    /// Holds only static members, so no instance state is shared; every member is a constant, a
    /// struct layout, a P/Invoke declaration or a thin helper over one.
    /// </summary>
    internal class NativeMethods
    {
        #region crypt32.dll

        /// <summary>
        /// 32768 is 0x8000 and is OR'd into CertOpenStore flags; with StoreOpenExistingFlag it
        /// gives 16384 | 32768 = 49152, but that field is an int, so it needs a cast to uint before
        /// combining.
        /// </summary>
        public static readonly uint StoreReadOnlyFlag = 32768;

        /// <summary>
        /// Value 2 is passed to CryptMsgGetParam to read the encoded message, which is only
        /// complete after the final CryptMsgUpdate.
        /// </summary>
        public static readonly uint ContentParam = 2;

        public static readonly uint SecondaryFlag = 16;

        /// <summary>
        /// 0x80092004 written in decimal; GetLastError yields it when CertFindCertificateInStore
        /// returns zero because no more matches exist, which marks the normal end of a search
        /// rather than a failure.
        /// </summary>
        public static readonly uint CryptNotFound = 2148081668;

        /// <summary>
        /// 32780 is 0x800C and CalgMd5's 32771 is 0x8003; either is passed as algId to
        /// CryptCreateHash.
        /// </summary>
        public static readonly uint CalgSha256 = 32780;

        public static readonly uint CalgMd5 = 32771;

        /// <summary>
        /// Like every string field here, the value comes from calling hdrvvqk.zowyhdpz with a
        /// number, and it is fixed once the type initializer runs.
        /// </summary>
        public static readonly string HashOid1 = hdrvvqk.zowyhdpz(24194);

        public static readonly string HashOid2 = hdrvvqk.zowyhdpz(24137);

        public static readonly string HashOid3 = hdrvvqk.zowyhdpz(24226);

        public static readonly string HashOid4 = hdrvvqk.zowyhdpz(24213);

        /// <summary>
        /// Blob type for CryptExportKey and CryptImportKey; a buffer exported with this type
        /// contains the private key in plain form.
        /// </summary>
        public static readonly uint PrivateKeyBlob = 7;

        public static readonly string AesProviderName = hdrvvqk.zowyhdpz(24313);

        /// <summary>
        /// Provider type passed as provType to CryptAcquireContext, as are ProvRsaFull (1) and
        /// ProvRsaSig (2) below.
        /// </summary>
        public static readonly uint ProvRsaAes = 24;

        public static readonly string AesProviderNameAlternate = hdrvvqk.zowyhdpz(24442);

        public static readonly string AlgorithmOid1 = hdrvvqk.zowyhdpz(21008);

        public static readonly string AlgorithmOid2 = hdrvvqk.zowyhdpz(21111);

        public static readonly string AlgorithmOid3 = hdrvvqk.zowyhdpz(21103);

        public static readonly string AlgorithmOid4 = hdrvvqk.zowyhdpz(21360);

        public static readonly string AlgorithmOid5 = hdrvvqk.zowyhdpz(21357);

        public static readonly string AlgorithmOid6 = hdrvvqk.zowyhdpz(21343);

        public static readonly string AlgorithmOid7 = hdrvvqk.zowyhdpz(21063);

        public static readonly string AlgorithmOid8 = hdrvvqk.zowyhdpz(21150);

        public static readonly string AlgorithmOid9 = hdrvvqk.zowyhdpz(21239);

        public static readonly string AlgorithmOid10 = hdrvvqk.zowyhdpz(21195);

        public static readonly string AlgorithmOid11 = hdrvvqk.zowyhdpz(21293);

        public static readonly string AlgorithmOid12 = hdrvvqk.zowyhdpz(21254);

        /// <summary>
        /// Declared as nint because CryptEncodeObject's struct-type argument is a string pointer
        /// that also accepts small predefined integers; 75 selects the RSA-PSS parameter encoder
        /// when passed to EncodeObject.
        /// </summary>
        public static readonly nint RsaSsaPssParametersType = new System.IntPtr(75);

        /// <summary>
        /// 76 selects the RSAES-OAEP parameter encoder; its input has the shape of
        /// RsaesOaepParameters below.
        /// </summary>
        public static readonly nint RsaesOaepParametersType = new System.IntPtr(76);

        public static readonly uint ProvRsaFull = 1;

        public static readonly uint ProvRsaSig = 2;

        /// <summary>
        /// CryptAcquireContext flag that creates the named key container instead of opening an
        /// existing one.
        /// </summary>
        public static readonly uint NewKeySet = 8;

        public static readonly string ExtraOid = hdrvvqk.zowyhdpz(21029);

        /// <summary>
        /// Key specs 1 and 2 are what CryptAcquireCertificatePrivateKey reports through keySpec and
        /// what CryptGetUserKey and CryptSignHash expect.
        /// </summary>
        public static readonly uint KeyExchangeKeySpec = 1;

        public static readonly uint SignatureKeySpec = 2;

        public static readonly uint X509AsnEncoding = 1;

        public static readonly uint Pkcs7AsnEncoding = 65536;

        /// <summary>
        /// 65537 is Pkcs7AsnEncoding | X509AsnEncoding (65536 | 1); crypt32 calls that handle both
        /// certificates and messages take this combined value.
        /// </summary>
        public static readonly uint MessageEncoding = 65537;

        /// <summary>
        /// Passed as msgType or InnerContentType to mark plain data content.
        /// </summary>
        public static readonly uint DataContentType = 1;

        /// <summary>
        /// Key-set flags shared by CryptAcquireContext and PFXImportCertStore: 32 puts keys in the
        /// machine store, 4096 in the current user's store.
        /// </summary>
        public static readonly uint MachineKeySet = 32;

        public static readonly uint UserKeySet = 4096;

        /// <summary>
        /// 0xF0000000; asks CryptAcquireContext for a context with no key container, suitable for
        /// hashing or public-key work where no private key is needed.
        /// </summary>
        public static readonly uint VerifyContext = 4026531840;

        public static readonly uint FindAny = 0;

        /// <summary>
        /// Built as (8 &lt;&lt; 16) | 7: compare by wide subject string against the subject field,
        /// so findPara must point to a null-terminated UTF-16 string.
        /// </summary>
        public static readonly uint FindSubjectString = 524295;

        /// <summary>
        /// 1 &lt;&lt; 16; the parameter is a hash blob, so this find type uses the CryptDataBlob
        /// overload of CertFindCertificateInStore.
        /// </summary>
        public static readonly uint FindSha1Hash = 65536;

        /// <summary>
        /// (2 &lt;&lt; 16) | 7: exact match on the encoded subject name, with findPara pointing to
        /// a name blob.
        /// </summary>
        public static readonly uint FindSubjectName = 131079;

        public static readonly int StoreOpenExistingFlag = 16384;

        /// <summary>
        /// Format choices for CertNameToStr's strType: 1 gives values only, 2 prefixes OIDs, 3 uses
        /// attribute names such as CN.
        /// </summary>
        public static readonly uint OidNameString = 2;

        public static readonly uint X500NameString = 3;

        public static readonly uint SimpleNameString = 1;

        public static readonly uint NameStringOption = 1;

        /// <summary>
        /// Size then pointer, the native data blob; Data must stay valid and pinned or unmanaged
        /// for as long as the call that reads it runs.
        /// </summary>
        public struct CryptDataBlob
        {
            public uint Size;

            public nint Data;
        }

        /// <summary>
        /// Returns a message handle, or zero on failure; the sequence is open, CryptMsgUpdate with
        /// final set on the last chunk, CryptMsgGetParam, then CryptMsgClose.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptMsgOpenToEncode", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern nint CryptMsgOpenToEncode(uint encodingType, uint flags, uint msgType, nint msgEncodeInfo, nint innerContentObjId, nint streamInfo);

        /// <summary>
        /// Gives an upper bound for the encoded size, so a buffer sized from it may be longer than
        /// what is finally produced.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptMsgCalculateEncodedLength", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern uint CryptMsgCalculateEncodedLength(uint encodingType, uint flags, uint msgType, nint msgEncodeInfo, nint innerContentObjId, uint dataLength);

        /// <summary>
        /// Each call feeds dataLength bytes; after a call with final true, further updates are
        /// rejected.
        /// </summary>
        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgUpdate", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptMsgUpdate(nint msg, byte[] data, uint dataLength, bool final);

        /// <summary>
        /// Called with data zero to get dataLength, then again with a buffer of that size; the
        /// second call can lower dataLength to the actual size.
        /// </summary>
        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgGetParam", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptMsgGetParam(nint msg, uint paramType, uint index, nint data, ref uint dataLength);

        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgClose", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptMsgClose(nint msg);

        /// <summary>
        /// password is a pointer to a UTF-16 string; the returned store handle must be closed with
        /// CertCloseStore, and flags may carry MachineKeySet or UserKeySet.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern nint PFXImportCertStore(ref CryptDataBlob pfx, nint password, uint flags);

        [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertCloseStore(nint store, uint flags);

        [DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern nint CertCreateCertificateContext(uint encodingType, nint certEncoded, uint certEncodedLength);

        /// <summary>
        /// Passing the previous result as prevContext continues the search, and the native side
        /// frees that context, so only the last context returned, if nonzero, needs
        /// CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern nint CertFindCertificateInStore(nint store, uint encodingType, uint findFlags, uint findType, nint findPara, nint prevContext);

        /// <summary>
        /// Overload that passes the blob by pointer, for find types whose parameter is a data blob.
        /// The other overload takes a native pointer instead.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern nint CertFindCertificateInStore(nint store, uint encodingType, uint findFlags, uint findType, in CryptDataBlob findPara, nint prevContext);

        /// <summary>
        /// Chain search with the same continuation rule as the certificate search: prevChainContext
        /// resumes from the last chain returned.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertFindChainInStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern nint CertFindChainInStore(nint store, uint encodingType, uint findFlags, uint findType, nint findPara, nint prevChainContext);

        /// <summary>
        /// Takes two CertInfo pointers and compares issuer and serial number, not the whole
        /// certificate.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertCompareCertificate", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertCompareCertificate(uint encodingType, nint certId1, nint certId2);

        [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertFreeCertificateContext(nint certContext);

        /// <summary>
        /// Adds a reference to the same context; each duplicate needs its own
        /// CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern nint CertDuplicateCertificateContext(nint certContext);

        [DllImport("crypt32.dll", EntryPoint = "CertDuplicateStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern nint CertDuplicateStore(nint store);

        /// <summary>
        /// storeProvider is nint because the native argument may be a predefined small integer
        /// instead of a string pointer.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertOpenStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern nint CertOpenStore(nint storeProvider, uint encodingType, nint cryptProv, uint flags, nint para);

        /// <summary>
        /// Two-call pattern: data zero returns the required dataLength, then a buffer of that size
        /// receives the property.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertGetCertificateContextProperty(nint certContext, uint propId, nint data, ref uint dataLength);

        /// <summary>
        /// subsystemProtocol is a pointer to a UTF-16 store name; the handle is closed with
        /// CertCloseStore.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertOpenSystemStoreW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern nint CertOpenSystemStore(nint cryptProv, nint subsystemProtocol);

        /// <summary>
        /// flags is in and out: the bits requested for verification stay set on return for checks
        /// that failed.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertGetIssuerCertificateFromStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern nint CertGetIssuerCertificateFromStore(nint store, nint subjectContext, nint prevIssuerContext, ref uint flags);

        /// <summary>
        /// On success cryptProv receives a provider handle and keySpec the key type matching
        /// KeyExchangeKeySpec or SignatureKeySpec.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptAcquireCertificatePrivateKey(nint certContext, uint flags, nint reserved, ref nint cryptProv, ref uint keySpec, nint callerFreeProv);

        /// <summary>
        /// With encoded zero the call only reports encodedLength; EncodeObject wraps this two-call
        /// use.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptEncodeObject(uint encodingType, nint structType, nint structInfo, nint encoded, ref uint encodedLength);

        /// <summary>
        /// Same size-query pattern as encoding: structInfo zero reports the needed length, then a
        /// buffer that long receives the decoded struct.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptDecodeObject(uint encodingType, nint structType, nint encoded, uint encodedLength, uint flags, nint structInfo, ref uint structInfoLength);

        /// <summary>
        /// Returns the length in characters including the terminator; calling with psz zero gives
        /// the buffer size to allocate.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertNameToStrW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint CertNameToStr(uint encodingType, nint name, uint strType, nint psz, uint pszLength);

        public struct CryptObjIdBlob
        {
            public uint Size;

            public nint Data;
        }

        /// <summary>
        /// Same size-and-pointer layout as a name blob, which is why Issuer and Subject fields
        /// elsewhere reuse this type.
        /// </summary>
        public struct CryptIntegerBlob
        {
            public int Size;

            public nint Data;
        }

        public struct CryptAttribute
        {
            public nint ObjectId;

            public uint ValueCount;

            public nint Values;
        }

        /// <summary>
        /// With no CharSet given the string field marshals as a narrow char pointer, which fits the
        /// ANSI OID string the native struct holds.
        /// </summary>
        public struct CryptAlgorithmIdentifier
        {
            public string ObjectId;

            public CryptObjIdBlob Parameters;
        }

        /// <summary>
        /// Native signing parameters; Size must equal the marshaled size of this struct, since the
        /// API reads it to know which trailing fields exist.
        /// </summary>
        public struct SignMessagePara
        {
            public uint Size;

            public uint MsgEncodingType;

            public nint SigningCert;

            public CryptAlgorithmIdentifier HashAlgorithm;

            public nint HashAuxInfo;

            public uint MsgCertCount;

            public nint MsgCerts;

            public uint MsgCrlCount;

            public nint MsgCrls;

            public uint AuthAttrCount;

            public nint AuthAttrs;

            public uint UnauthAttrCount;

            public nint UnauthAttrs;

            public uint Flags;

            public uint InnerContentType;

            /// <summary>
            /// Trailing fields that only count when Size covers them.
            /// </summary>
            public CryptAlgorithmIdentifier HashEncryptionAlgorithm;

            public nint HashEncryptionAuxInfo;
        }

        public struct MaskGenAlgorithm
        {
            public string ObjectId;

            public CryptAlgorithmIdentifier HashAlgorithm;
        }

        public struct PSourceAlgorithm
        {
            private string ObjectId;

            private CryptAlgorithmIdentifier EncodingParameters;
        }

        /// <summary>
        /// Layout of the OAEP parameters encoded with struct type 76; field order must match the
        /// native struct.
        /// </summary>
        public struct RsaesOaepParameters
        {
            private CryptAlgorithmIdentifier HashAlgorithm;

            private MaskGenAlgorithm MaskGen;

            private PSourceAlgorithm PSource;
        }

        /// <summary>
        /// Size must equal the marshaled struct size; ContentEncryptionAlgorithm chooses the
        /// symmetric cipher by OID.
        /// </summary>
        public struct EncryptMessagePara
        {
            public uint Size;

            public uint MsgEncodingType;

            public nint CryptProv;

            public CryptAlgorithmIdentifier ContentEncryptionAlgorithm;

            public nint EncryptionAuxInfo;

            public uint Flags;

            public uint InnerContentType;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct IssuerSerialNumber
        {
            public CryptIntegerBlob Issuer;

            public CryptIntegerBlob SerialNumber;
        }

        /// <summary>
        /// All three members sit at offset 0 and overlay one another; CertId.IdChoice decides which
        /// one is meaningful.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
        internal struct CertIdUnion
        {
            [FieldOffset(0)]
            internal IssuerSerialNumber IssuerSerial;

            [FieldOffset(0)]
            internal CryptIntegerBlob KeyId;

            [FieldOffset(0)]
            internal CryptIntegerBlob HashId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CertId
        {
            /// <summary>
            /// 1 selects IssuerSerial, 2 KeyId, 3 HashId; reading another member returns the same
            /// bytes misinterpreted.
            /// </summary>
            public uint IdChoice;

            public CertIdUnion Id;
        }

        /// <summary>
        /// Enveloped-message settings; RecipientCount counts the entries of whichever of Recipients
        /// or CmsRecipients is filled, and Size must be the marshaled size.
        /// </summary>
        public struct EnvelopedEncodeInfo
        {
            public uint Size;

            public nint CryptProv;

            public CryptAlgorithmIdentifier ContentEncryptionAlgorithm;

            public nint EncryptionAuxInfo;

            public uint RecipientCount;

            public nint Recipients;

            public nint CmsRecipients;

            public uint CertEncodedCount;

            public nint CertEncoded;

            public uint CrlEncodedCount;

            public nint CrlEncoded;

            public uint AttrCertEncodedCount;

            public nint AttrCertEncoded;

            public uint UnprotectedAttrCount;

            public nint UnprotectedAttrs;
        }

        public struct RecipientEncodeInfo
        {
            /// <summary>
            /// 1, 2 or 3 selects which pointer in Info is used: key transport, key agreement or
            /// mail list.
            /// </summary>
            public uint RecipientChoice;

            public RecipientInfoUnion Info;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct RecipientInfoUnion
        {
            [FieldOffset(0)]
            public nint KeyTrans;

            [FieldOffset(0)]
            public nint KeyAgree;

            [FieldOffset(0)]
            public nint MailList;
        }

        /// <summary>
        /// Key-transport recipient data; RecipientId identifies the recipient certificate, normally
        /// by issuer and serial.
        /// </summary>
        public struct KeyTransRecipientEncodeInfo
        {
            public uint Size;

            public CryptAlgorithmIdentifier KeyEncryptionAlgorithm;

            public nint KeyEncryptionAuxInfo;

            /// <summary>
            /// nuint because the native field is a pointer-sized unsigned handle.
            /// </summary>
            public nuint CryptProv;

            public CryptBitBlob RecipientPublicKey;

            public CertId RecipientId;
        }

        /// <summary>
        /// ContainerName and ProvName are raw pointers to UTF-16 strings inside the buffer that
        /// received this struct, so they are valid only while that buffer lives.
        /// </summary>
        public struct KeyProvInfo
        {
            public nint ContainerName;

            public nint ProvName;

            public uint ProvType;

            public uint Flags;

            public uint ProvParamCount;

            public nint ProvParams;

            public uint KeySpec;
        }

        /// <summary>
        /// Read from a context pointer with Marshal.PtrToStructure; its pointers stay valid only
        /// until the context is freed.
        /// </summary>
        public struct CertContext
        {
            public uint CertEncodingType;

            public nint CertEncoded;

            public uint CertEncodedLength;

            public nint CertInfo;

            public nint CertStore;
        }

        public struct CertInfo
        {
            /// <summary>
            /// 0 means a v1 certificate and 2 a v3 certificate.
            /// </summary>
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

        /// <summary>
        /// UnusedBits counts the trailing bits, 0 to 7, of the last byte that are not part of the
        /// value.
        /// </summary>
        public struct CryptBitBlob
        {
            public int Size;

            public nint Data;

            public uint UnusedBits;
        }

        /// <summary>
        /// Two halves of one 64-bit count: (High &lt;&lt; 32) | Low gives the value that
        /// DateTime.FromFileTimeUtc accepts.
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

        /// <summary>
        /// signedBlob null with signedBlobLength reports the needed size; toBeSigned and
        /// toBeSignedSizes are parallel arrays of length toBeSignedCount, and detachedSignature
        /// true leaves the content out of the blob.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptSignMessage", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptSignMessage(ref SignMessagePara signPara, bool detachedSignature, uint toBeSignedCount, nint[] toBeSigned, uint[] toBeSignedSizes, [In, Out] byte[] signedBlob, ref uint signedBlobLength);

        /// <summary>
        /// Same size-query pattern; recipientCerts holds recipientCount certificate context
        /// pointers.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptEncryptMessage", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptEncryptMessage(ref EncryptMessagePara encryptPara, uint recipientCount, nint[] recipientCerts, byte[] toBeEncrypted, uint toBeEncryptedLength, [In, Out] byte[] encryptedBlob, ref uint encryptedBlobLength);

        #endregion

        #region advapi32.dll

        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool CryptAcquireContextA(ref nint cryptProv, string container, string provider, uint provType, uint flags);

        /// <summary>
        /// Pointer overload, so the caller passes zero or a pointer to a UTF-16 string it allocated
        /// and frees.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CryptAcquireContext(ref nint cryptProv, nint container, nint provider, uint provType, uint flags);

        /// <summary>
        /// Every handle from CryptAcquireContext or CryptAcquireCertificatePrivateKey, where the
        /// caller owns it, ends here.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptReleaseContext(nint cryptProv, uint flags);

        /// <summary>
        /// Creates a hash object on cryptProv for algId, such as CalgSha256; release it with
        /// CryptDestroyHash before releasing the provider.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptCreateHash(nint cryptProv, uint algId, nint key, uint flags, ref nint hash);

        /// <summary>
        /// Can be called repeatedly to hash data in pieces; both overloads reach the same entry
        /// point.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptHashData", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptHashData(nint hash, nint data, uint dataLength, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CryptHashData", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptHashData(nint hash, byte[] data, uint dataLength, uint flags);

        /// <summary>
        /// Two-call: signature zero gives signatureLength; CryptoAPI returns the signature in
        /// little-endian byte order, reversed from the big-endian form that PKCS#1 and CMS carry.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptSignHash", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptSignHash(nint hash, uint keySpec, nint description, uint flags, nint signature, ref uint signatureLength);

        [DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptDestroyHash(nint hash);

        /// <summary>
        /// Two-call pattern; a null data array reports the length of the requested value.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptGetHashParam(nint hash, uint param, byte[] data, ref uint dataLength, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptDestroyKey(nuint key);

        /// <summary>
        /// Key handles are nuint and each one imported here must be released with CryptDestroyKey.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptImportKey", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptImportKey(nint cryptProv, byte[] data, uint dataLength, nuint pubKey, uint flags, ref nuint key);

        [DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptGetUserKey(nint cryptProv, uint keySpec, ref nuint userKey);

        /// <summary>
        /// data null reports dataLength; blobType such as PrivateKeyBlob selects the export format.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptExportKey", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptExportKey(nuint key, nuint expKey, uint blobType, uint flags, [In, Out] byte[] data, ref uint dataLength);

        /// <summary>
        /// String overload of the wide entry point; CharSet.Auto marshals as UTF-16 on Windows,
        /// matching CryptAcquireContextW.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptAcquireContext(ref nint cryptProv, string container, string provider, uint provType, uint flags);

        #endregion

        #region dnsapi.dll

        /// <summary>
        /// Status codes DnsQuery returns: 9000 plus the DNS response code, so 9003 is response code
        /// 3, a name that does not exist.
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

            /// <summary>
            /// 9016 to 9018 are response codes 16 to 18 from the signature and key extensions.
            /// </summary>
            BadSig = 9016,

            BadKey = 9017,

            BadTime = 9018,
        }

        /// <summary>
        /// Bit flags OR'd together for DnsQuery's options; Standard (0) uses cache, hosts file and
        /// the network normally.
        /// </summary>
        private enum DnsQueryOptions : int
        {
            AcceptTruncatedResponse = 1,

            BypassCache = 8,

            DontResetTtlValues = 0x00100000,

            NoHostsFile = 64,

            NoLocalName = 32,

            NoNetbt = 128,

            NoRecursion = 4,

            NoWireQuery = 16,

            /// <summary>
            /// The bit pattern 0xFF000000 expressed as a signed int.
            /// </summary>
            Reserved = unchecked((int)-16777216),

            ReturnMessage = 512,

            Standard = 0x00000000,

            TreatAsFqdn = 4096,

            UseTcpOnly = 2,

            WireOnly = 256
        }

        /// <summary>
        /// Standard DNS record type numbers, passed to DnsQuery to pick which records come back.
        /// </summary>
        private enum DnsRecordType : int
        {
            A = 1,

            Cname = 5,

            Mx = 15,

            Srv = 33
        }

        /// <summary>
        /// Only the common prefix of a 64-bit record, enough to follow Next and check Type before
        /// reading type-specific data.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DnsRecordHeader64
        {
            [FieldOffset(0)]
            public nint Next;

            [FieldOffset(8)]
            public nint Name;

            [FieldOffset(16)]
            public short Type;
        }

        /// <summary>
        /// Same prefix for a process where nint is 4 bytes; with 8-byte nint, Next at offset 0
        /// would overlap Name at offset 4.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DnsRecordHeader32
        {
            [FieldOffset(0)]
            public nint Next;

            [FieldOffset(4)]
            public nint Name;

            [FieldOffset(8)]
            public short Type;
        }

        /// <summary>
        /// Record layout for a 64-bit process; everything from offset 32 is a union, and Type
        /// decides which field there holds data.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DnsRecord64
        {
            [FieldOffset(0)]
            public nint Next;

            [FieldOffset(8)]
            public nint Name;

            [FieldOffset(16)]
            public short Type;

            [FieldOffset(18)]
            public short DataLength;

            [FieldOffset(20)]
            public uint Flags;

            [FieldOffset(24)]
            public uint Ttl;

            [FieldOffset(28)]
            public uint Reserved;

            /// <summary>
            /// Address, PtrHost, StringCount, MxExchange and SrvTarget all start at 32; reading one
            /// that does not match Type yields meaningless bytes.
            /// </summary>
            [FieldOffset(32)]
            public uint Address;

            [FieldOffset(32)]
            public nint PtrHost;

            [FieldOffset(32)]
            public uint StringCount;

            /// <summary>
            /// StringArray starts at 40 rather than 36 because a pointer in a 64-bit process is
            /// 8-byte aligned.
            /// </summary>
            [FieldOffset(40)]
            public nint StringArray;

            [FieldOffset(32)]
            public nint MxExchange;

            /// <summary>
            /// For Mx records, a lower preference is tried first.
            /// </summary>
            [FieldOffset(40)]
            public ushort MxPreference;

            [FieldOffset(42)]
            public ushort MxPad;

            [FieldOffset(32)]
            public nint SrvTarget;

            [FieldOffset(40)]
            public short SrvPriority;

            [FieldOffset(42)]
            public short SrvWeight;

            [FieldOffset(44)]
            public short SrvPort;

            [FieldOffset(46)]
            public short SrvPad;
        }

        /// <summary>
        /// Record layout for a 32-bit process, with the union starting at offset 24 and pointers 4
        /// bytes wide.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DnsRecord32
        {
            [FieldOffset(0)]
            public nint Next;

            [FieldOffset(4)]
            public nint Name;

            [FieldOffset(8)]
            public short Type;

            [FieldOffset(10)]
            public short DataLength;

            [FieldOffset(12)]
            public uint Flags;

            [FieldOffset(16)]
            public uint Ttl;

            [FieldOffset(20)]
            public uint Reserved;

            [FieldOffset(24)]
            public uint Address;

            [FieldOffset(24)]
            public nint PtrHost;

            [FieldOffset(24)]
            public uint StringCount;

            [FieldOffset(28)]
            public nint StringArray;

            [FieldOffset(24)]
            public nint MxExchange;

            [FieldOffset(28)]
            public ushort MxPreference;

            [FieldOffset(30)]
            public ushort MxPad;

            [FieldOffset(24)]
            public nint SrvTarget;

            [FieldOffset(28)]
            public short SrvPriority;

            [FieldOffset(30)]
            public short SrvWeight;

            [FieldOffset(32)]
            public short SrvPort;

            [FieldOffset(34)]
            public short SrvPad;
        }

        /// <summary>
        /// name is a pointer to a null-terminated UTF-16 string; results receives the head of a
        /// record list linked through Next, and the return value compares to DnsStatus.
        /// </summary>
        [DllImport("Dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true)]
        private extern static int DnsQuery(
            nint name,
            DnsRecordType type,
            DnsQueryOptions options,
            nint extra,
            ref nint results,
            nint reserved);

        /// <summary>
        /// Releases the list that DnsQuery placed in results.
        /// </summary>
        [DllImport("Dnsapi", EntryPoint = "DnsRecordListFree", CharSet = CharSet.Auto, SetLastError = true)]
        private extern static void DnsRecordListFree(
            nint recordList,
            int freeType);

        #endregion

        /// <summary>
        /// Encodes the native struct at structInfo as the kind named by structType, for example
        /// RsaSsaPssParametersType, and returns the DER bytes.
        /// </summary>
        public static byte[] EncodeObject(nint structInfo, nint structType)
        {
            nint msgencoded = IntPtr.Zero;
            uint msgencodedsize = 0;

            try
            {
                // First pass with no buffer only sets msgencodedsize to the space needed.
                if (!CryptEncodeObject(NativeMethods.MessageEncoding, structType, structInfo, IntPtr.Zero, ref msgencodedsize))
                {
                    // The parameterless Win32Exception takes its code from the last error that
                    // SetLastError = true preserved.
                    throw new Win32Exception();
                }

                // Allocates one byte beyond the reported size; a size of 300 gives a 301-byte
                // buffer.
                msgencoded = Marshal.AllocHGlobal((int)msgencodedsize + 1);

                // Second pass writes the encoding and may lower msgencodedsize to the actual
                // length.
                if (!CryptEncodeObject(NativeMethods.MessageEncoding, structType, structInfo, msgencoded, ref msgencodedsize))
                {
                    throw new Win32Exception();
                }

                // Sized from the value the second call left, so no padding bytes are copied.
                var encodedmsg = new byte[msgencodedsize];

                Marshal.Copy(msgencoded, encodedmsg, 0, encodedmsg.Length);

                return encodedmsg;

            }
            finally
            {
                // Runs on both success and failure, so the unmanaged buffer never outlives the
                // call.
                if (msgencoded != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(msgencoded);
                    msgencoded = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Returns the error saved by the last P/Invoke with SetLastError = true on this thread, so
        /// call it right after the failing call and before any other interop.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
