/*
 * Declares the Windows interop layer for certificate, message and key work in crypt32.dll and
 * advapi32.dll, plus DNS record queries in Dnsapi. The structs mirror native layouts so they can
 * be marshaled or read from native pointers. The constants are filled in by the static constructor
 * and passed as flags, encoding types, algorithm ids and object identifiers. Most native calls
 * follow a two-call pattern: first ask for the required length, then call again with a buffer of
 * that size, as EncodeObject shows. Every handle or context these imports return has to be
 * released with its matching close, free or release import.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

/// <summary>
/// Instances are never needed, because every member is static; the static constructor runs before
/// the first access to any member and sets all readonly values.
/// </summary>
internal class CryptoNativeMethods
{
    /// <summary>
    /// These are static readonly fields, not const, so callers read them at run time and they only
    /// hold values once the static constructor at the end of the class has run.
    /// </summary>
    public static readonly uint PrivateKeyBlob;
    public static readonly uint AtKeyExchange;
    public static readonly uint AtSignature;
    public static readonly uint CryptNewKeySet;
    public static readonly uint CryptMachineKeySet;
    public static readonly uint CryptUserKeySet;
    public static readonly uint CryptVerifyContext;
    public static readonly uint ProvRsaFull;
    public static readonly uint CertOidNameStr;
    public static readonly uint X509AsnEncoding;
    public static readonly uint Pkcs7AsnEncoding;
    /// <summary>
    /// Set to 65537, which is X509AsnEncoding (1) combined with Pkcs7AsnEncoding (65536). It is the
    /// encoding type EncodeObject passes to CryptEncodeObject.
    /// </summary>
    public static readonly uint MessageEncodingType;

    public static readonly uint DefaultProviderType;

    public static readonly string DefaultProviderName;

    public static readonly uint ProvRsaAes;

    public static readonly string EnhancedRsaAesProviderName;

    public static readonly uint NoFlags;

    public static readonly uint CertFindSubjectStr;

    public static readonly uint CertFindSha1Hash;

    public static readonly uint CertFindSubjectName;

    /// <summary>
    /// Declared as int while the neighbouring flags are uint, so it needs a cast before it can be
    /// combined with them in a uint flags argument.
    /// </summary>
    public static readonly int Pkcs12AllowOverwriteKey;

    public static readonly uint Pkcs12NoPersistKey;

    public static readonly uint CertKeyProvInfoPropId;

    public static readonly uint CryptDeleteKeySet;

    /// <summary>
    /// Compare this against GetLastError or a Win32Exception error code after a failed call; it is
    /// stored as uint, so a signed int error code needs a cast before the two are compared.
    /// </summary>
    public static readonly uint CryptNotFoundError;

    public static readonly uint CalgSha256;

    public static readonly uint CalgMd5;

    public static readonly string Rc2CbcOid;

    public static readonly string Rc4Oid;

    public static readonly string DesCbcOid;

    public static readonly string TripleDesCbcOid;

    public static readonly string Aes128CbcOid;

    public static readonly string Aes192CbcOid;

    public static readonly string Aes256CbcOid;

    public static readonly string Md5Oid;

    public static readonly string Sha1Oid;

    public static readonly string Sha256Oid;

    public static readonly string Sha384Oid;

    public static readonly string Sha512Oid;

    public static readonly string RsaesOaepOid;

    public static readonly string Mgf1Oid;

    public static readonly string PSpecifiedOid;

    public static readonly string RsassaPssOid;

    public static readonly string SigningTimeOid;

    /// <summary>
    /// Holds a small integer inside a pointer rather than a real address. It is meant for the
    /// structType argument of EncodeObject or CryptEncodeObject, which take a predefined structure
    /// type in that form.
    /// </summary>
    public static readonly IntPtr RsaSsaPssParameters;

    public static readonly IntPtr RsaesOaepParameters;

    /// <summary>
    /// Message type values for the messageType argument of CryptMsgOpenToEncode and
    /// CryptMsgCalculateEncodedLength.
    /// </summary>
    public static readonly uint CmsgSigned;

    public static readonly uint CmsgEnveloped;

    public static readonly uint CmsgData;

    /// <summary>
    /// Parameter type for CryptMsgGetParam.
    /// </summary>
    public static readonly uint CmsgTypeParam;

    /// <summary>
    /// CryptoBlob, DataBlob and SizedBlob share one layout, a byte count followed by a pointer to
    /// the bytes; they differ only in whether the count is signed.
    /// </summary>
    public struct CryptoBlob
    {
        public uint Size;
        public nint Data;
    }

    public struct DataBlob
    {
        public uint Size;
        public nint Data;
    }

    public struct SizedBlob
    {
        public int Size;
        public nint Data;
    }

    public struct BufferDescriptor
    {
        public nint Handle;
        public uint Size;
        public nint Data;
    }

    /// <summary>
    /// No CharSet is given here, so the ObjectId string is marshaled with the default ANSI char
    /// set. Parameters may carry encoded algorithm parameters, or a zero size and zero pointer when
    /// there are none.
    /// </summary>
    public struct AlgorithmIdentifier
    {
        public string ObjectId;
        public CryptoBlob Parameters;
    }

    public struct SignMessageParameters
    {
        /// <summary>
        /// The native API expects the byte size of this structure here, as given by Marshal.SizeOf;
        /// each count field further down pairs with the pointer field after it, which points to an
        /// array of that many entries.
        /// </summary>
        public uint Size;
        public uint MessageEncodingType;
        public nint SigningCertificate;
        public AlgorithmIdentifier HashAlgorithm;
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
        public AlgorithmIdentifier HashEncryptionAlgorithm;
        public nint HashEncryptionAuxInfo;
    }

    /// <summary>
    /// Nests an AlgorithmIdentifier by value, so marshaling it writes that struct's string pointer
    /// and blob inline.
    /// </summary>
    public struct MaskGenAlgorithm
    {
        public string ObjectId;
        public AlgorithmIdentifier HashAlgorithm;
    }

    public struct SourceAlgorithm
    {
        private string objectId;

        private AlgorithmIdentifier encodingParameters;
    }

    /// <summary>
    /// All three members are private and no constructor is declared, so from managed code an
    /// instance only ever holds default values.
    /// </summary>
    public struct OaepParameters
    {
        private AlgorithmIdentifier hashAlgorithm;

        private MaskGenAlgorithm maskGenAlgorithm;

        private SourceAlgorithm sourceAlgorithm;
    }

    /// <summary>
    /// Filled in for CryptEncryptMessage. ContentEncryptionAlgorithm normally takes one of the CBC
    /// object identifiers defined above.
    /// </summary>
    public struct EncryptMessageParameters
    {
        public uint Size;
        public uint MessageEncodingType;
        public nint CryptProvider;
        public AlgorithmIdentifier ContentEncryptionAlgorithm;
        public nint EncryptionAuxInfo;
        public uint Flags;
        public uint InnerContentType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct IssuerSerialNumber
    {
        public SizedBlob Issuer;
        public SizedBlob SerialNumber;
    }

    /// <summary>
    /// All three members start at offset 0, so they share memory and the union is as large as
    /// IssuerSerialNumber, its largest member. CertId.IdChoice tells which view holds valid data,
    /// and writing one view overwrites the others.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    internal struct CertIdUnion
    {
        [FieldOffset(0)]
        internal IssuerSerialNumber IssuerSerial;
        [FieldOffset(0)]
        internal SizedBlob KeyId;
        [FieldOffset(0)]
        internal SizedBlob HashId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CertId
    {
        /// <summary>
        /// Selects which member of Value is meaningful; reading a different member gives the same
        /// bytes read through the wrong layout.
        /// </summary>
        public uint IdChoice;
        public CertIdUnion Value;
    }

    /// <summary>
    /// Each count sits just before its array pointer. RecipientCount goes with Recipients, which
    /// points to certificate info structures, while CmsRecipients points to RecipientEncodeInfo
    /// entries.
    /// </summary>
    public struct EnvelopedEncodeInfo
    {
        public uint Size;
        public nint CryptProvider;
        public AlgorithmIdentifier ContentEncryptionAlgorithm;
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
        /// <summary>
        /// Tells which of the overlapping pointers in Recipient is valid.
        /// </summary>
        public uint RecipientChoice;
        public RecipientUnion Recipient;
    }

    /// <summary>
    /// Three pointers overlapping at offset 0, so the union is exactly one pointer wide.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct RecipientUnion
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
        public AlgorithmIdentifier KeyEncryptionAlgorithm;
        public nint KeyEncryptionAuxInfo;
        /// <summary>
        /// Declared as nuint where the other structs use nint for a provider handle, so a handle
        /// obtained as nint needs a conversion before it is stored here.
        /// </summary>
        public nuint CryptProvider;
        public BitBlob RecipientPublicKey;
        public CertId RecipientId;
    }

    public struct KeyProvInfo
    {
        /// <summary>
        /// ContainerName and ProviderName are pointers to native strings rather than managed
        /// strings, so the struct can be read straight from the buffer that
        /// CertGetCertificateContextProperty fills for CertKeyProvInfoPropId.
        /// </summary>
        public nint ContainerName;
        public nint ProviderName;
        public uint ProviderType;
        public uint Flags;
        public uint ProviderParameterCount;
        public nint ProviderParameters;
        public uint KeySpec;
    }

    /// <summary>
    /// Read from a certificate context pointer with Marshal.PtrToStructure. Encoded points to
    /// EncodedLength bytes of the encoded certificate, and CertificateInfo points to a structure
    /// laid out like CertInfo.
    /// </summary>
    public struct CertContext
    {
        public uint EncodingType;
        public nint Encoded;
        public uint EncodedLength;
        public nint CertificateInfo;
        public nint Store;
    }

    public struct CertInfo
    {
        public uint Version;
        public SizedBlob SerialNumber;
        public AlgorithmIdentifier SignatureAlgorithm;
        public SizedBlob Issuer;
        public FileTime NotBefore;
        public FileTime NotAfter;
        public SizedBlob Subject;
        public PublicKeyInfo SubjectPublicKeyInfo;
        public BitBlob IssuerUniqueId;
        public BitBlob SubjectUniqueId;
        /// <summary>
        /// The number of entries in the array that Extensions points to.
        /// </summary>
        public uint ExtensionCount;
        public nint Extensions;
    }

    public struct BitBlob
    {
        public int Size;
        public nint Data;
        /// <summary>
        /// Number of bits in the last byte of Data that are not part of the value, so the bit
        /// length is Size * 8 - UnusedBits; for example, 3 bytes with 4 unused bits hold 20 bits.
        /// </summary>
        public uint UnusedBits;
    }

    /// <summary>
    /// The two halves of one 64-bit time value, rebuilt as ((ulong)HighDateTime &lt;&lt; 32) |
    /// LowDateTime. For example, high 1 and low 2 give 4294967298.
    /// </summary>
    public struct FileTime
    {
        public uint LowDateTime;
        public uint HighDateTime;
    }

    public struct PublicKeyInfo
    {
        public AlgorithmIdentifier Algorithm;
        public BitBlob PublicKey;
    }

    /// <summary>
    /// Shows only the leading fields of a DNS record, enough to follow Next through the list and
    /// check Type. On 64-bit both pointers are 8 bytes wide, so Name is at 8 and Type at 16.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecordHeader64
    {
        [FieldOffset(0)]
        public IntPtr Next;

        [FieldOffset(8)]
        public IntPtr Name;

        [FieldOffset(16)]
        public short Type;
    }

    /// <summary>
    /// The 32-bit counterpart of the header, with pointers 4 bytes wide, so Name is at 4 and Type
    /// at 8.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecordHeader32
    {
        [FieldOffset(0)]
        public IntPtr Next;

        [FieldOffset(4)]
        public IntPtr Name;

        [FieldOffset(8)]
        public short Type;
    }

    /// <summary>
    /// The common header takes 8 + 8 + 2 + 2 + 4 + 4 + 4 = 32 bytes. From offset 32 on, the fields
    /// overlap like a union, and which ones are valid depends on Type.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecord64
    {
        [FieldOffset(0)]
        public IntPtr Next;

        [FieldOffset(8)]
        public IntPtr Name;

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
        /// For A records the address is read as a single 32-bit value.
        /// </summary>
        [FieldOffset(32)]
        public uint IpAddress;

        [FieldOffset(32)]
        public IntPtr HostName;

        [FieldOffset(32)]
        public uint StringCount;

        /// <summary>
        /// On 64-bit the string array starts at 40, because IntPtr is 8 bytes wide and the array is
        /// aligned to 8 after the 4-byte count.
        /// </summary>
        [FieldOffset(40)]
        public IntPtr StringArray;

        /// <summary>
        /// MX data: the exchange name pointer at 32, then Preference at 40, the first 8-byte
        /// boundary after the pointer.
        /// </summary>
        [FieldOffset(32)]
        public IntPtr NameExchange;

        [FieldOffset(40)]
        public ushort Preference;

        [FieldOffset(42)]
        public ushort MxPad;

        /// <summary>
        /// SRV data: the target name pointer at 32, then Priority, Weight and Port packed as 2-byte
        /// values from 40.
        /// </summary>
        [FieldOffset(32)]
        public IntPtr NameTarget;

        [FieldOffset(40)]
        public short Priority;

        [FieldOffset(42)]
        public short Weight;

        [FieldOffset(44)]
        public short Port;

        [FieldOffset(46)]
        public short SrvPad;
    }

    /// <summary>
    /// Here the header takes 4 + 4 + 2 + 2 + 4 + 4 + 4 = 24 bytes, so every per-type field sits 8
    /// bytes lower than in the 64-bit layout. Choosing the layout to match IntPtr.Size is what
    /// keeps the reads correct.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecord32
    {
        [FieldOffset(0)]
        public IntPtr Next;

        [FieldOffset(4)]
        public IntPtr Name;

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
        public uint IpAddress;

        [FieldOffset(24)]
        public IntPtr HostName;

        [FieldOffset(24)]
        public uint StringCount;

        /// <summary>
        /// With 4-byte pointers the array follows the 4-byte count at 28 with no padding.
        /// </summary>
        [FieldOffset(28)]
        public IntPtr StringArray;

        [FieldOffset(24)]
        public IntPtr NameExchange;

        [FieldOffset(28)]
        public ushort Preference;

        [FieldOffset(30)]
        public ushort MxPad;

        [FieldOffset(24)]
        public IntPtr NameTarget;

        [FieldOffset(28)]
        public short Priority;

        [FieldOffset(30)]
        public short Weight;

        [FieldOffset(32)]
        public short Port;

        [FieldOffset(34)]
        public short SrvPad;
    }

    /// <summary>
    /// Compared against the int that DnsQuery returns; zero means success, and the other values are
    /// DNS error codes.
    /// </summary>
    private enum DnsStatus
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
        NotAuthoritative = 9009,
        NotZone = 9010,
        BadSignature = 9016,
        BadKey = 9017,
        BadTime = 9018
    }

    /// <summary>
    /// Flag values that can be combined with bitwise OR; Standard is zero and adds no flag.
    /// </summary>
    private enum DnsQueryOptions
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
        WireOnly = 256
    }

    /// <summary>
    /// The record type asked for in DnsQuery, and the value compared with each record's Type when
    /// walking the result list.
    /// </summary>
    private enum DnsRecordType
    {
        A = 1,
        CName = 5,
        Mx = 15,
        Srv = 33
    }

    /// <summary>
    /// Returns a message handle, or zero on failure, in which case GetLastError gives the reason.
    /// Data is then fed in with CryptMsgUpdate, the result is read with CryptMsgGetParam, and the
    /// handle is released with CryptMsgClose.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptMsgOpenToEncode", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint CryptMsgOpenToEncode(uint encodingType, uint flags, uint messageType, nint encodeInfo, nint innerContentObjectId, nint streamInfo);

    /// <summary>
    /// Returns the size needed for the encoded message, so a buffer can be allocated before
    /// encoding.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptMsgCalculateEncodedLength", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern uint CryptMsgCalculateEncodedLength(uint encodingType, uint flags, uint messageType, nint encodeInfo, nint innerContentObjectId, uint dataLength);

    /// <summary>
    /// Pass final as true only on the last chunk; the message is only complete after that call.
    /// </summary>
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgUpdate", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptMsgUpdate(nint message, byte[] data, uint dataLength, bool final);

    /// <summary>
    /// Two-call pattern: pass zero for data to get the needed size in dataLength, allocate that
    /// many bytes, then call again.
    /// </summary>
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgGetParam", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptMsgGetParam(nint message, uint parameterType, uint index, nint data, ref uint dataLength);

    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgClose", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptMsgClose(nint message);

    /// <summary>
    /// Returns a handle to a temporary store holding the imported certificates, which has to be
    /// closed with CertCloseStore. The password is a pointer to a native wide string.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint PFXImportCertStore(ref DataBlob pfx, nint password, uint flags);

    [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertCloseStore(nint store, uint flags);

    [DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint CertCreateCertificateContext(uint encodingType, nint encoded, uint encodedLength);

    /// <summary>
    /// To enumerate every match, pass the last result back as previousContext; the function
    /// releases that context itself, so the caller frees only a result it keeps and does not pass
    /// back.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint CertFindCertificateInStore(nint store, uint encodingType, uint findFlags, uint findType, nint findParameter, nint previousContext);

    /// <summary>
    /// This overload passes the find parameter as a DataBlob by pointer, for search types that take
    /// a blob, such as a SHA-1 hash lookup.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint CertFindCertificateInStore(nint store, uint encodingType, uint findFlags, uint findType, in DataBlob findParameter, nint previousContext);

    /// <summary>
    /// Chain contexts are enumerated the same way, through previousChainContext.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindChainInStore", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint CertFindChainInStore(nint store, uint encodingType, uint findFlags, uint findType, nint findParameter, nint previousChainContext);

    [DllImport("crypt32.dll", EntryPoint = "CertCompareCertificate", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertCompareCertificate(uint encodingType, nint firstCertificateId, nint secondCertificateId);

    [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertFreeCertificateContext(nint certificateContext);

    /// <summary>
    /// Returns the same context with its reference count raised, so each duplicate needs its own
    /// CertFreeCertificateContext.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint CertDuplicateCertificateContext(nint certificateContext);

    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateStore", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint CertDuplicateStore(nint store);

    [DllImport("crypt32.dll", EntryPoint = "CertOpenStore", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint CertOpenStore(nint storeProvider, uint encodingType, nint cryptProvider, uint flags, nint parameter);

    /// <summary>
    /// Uses the same two-call sizing pattern through dataLength. With CertKeyProvInfoPropId the
    /// buffer can then be read as KeyProvInfo.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertGetCertificateContextProperty(nint certificateContext, uint propertyId, nint data, ref uint dataLength);

    /// <summary>
    /// subsystemProtocol is a pointer to a native wide string naming the system store.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertOpenSystemStoreW", PreserveSig = true, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CertOpenSystemStore(nint cryptProvider, nint subsystemProtocol);

    /// <summary>
    /// flags is in and out: it passes in the checks to run and comes back with the flags of any
    /// checks that failed.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertGetIssuerCertificateFromStore", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint CertGetIssuerCertificateFromStore(nint store, nint subjectContext, nint previousIssuerContext, ref uint flags);

    /// <summary>
    /// On success, cryptProvider and keySpec receive the key's provider handle and key type.
    /// callerFreeProvider is a pointer to a native BOOL telling whether the caller has to release
    /// the provider.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", PreserveSig = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptAcquireCertificatePrivateKey(nint certificateContext, uint flags, nint parameters, ref nint cryptProvider, ref uint keySpec, nint callerFreeProvider);

    [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptEncodeObject(uint encodingType, nint structType, nint structInfo, nint encoded, ref uint encodedLength);

    /// <summary>
    /// Uses the same two-call pattern as CryptEncodeObject: zero for structInfo returns the needed
    /// size in structInfoLength.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptDecodeObject(uint encodingType, nint structType, nint encoded, uint encodedLength, uint flags, nint structInfo, ref uint structInfoLength);

    /// <summary>
    /// Returns the number of characters written, including the terminating null; calling it with
    /// resultLength 0 returns the size the buffer needs.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertNameToStrW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint CertNameToStr(uint encodingType, nint name, uint stringType, nint result, uint resultLength);

    /// <summary>
    /// The signed blob array is marked In and Out so the output bytes are copied back. Passing null
    /// first returns the required length in signedBlobLength.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptSignMessage", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptSignMessage(ref SignMessageParameters signParameters, [MarshalAs(UnmanagedType.Bool)] bool detachedSignature, uint toBeSignedCount, nint[] toBeSigned, uint[] toBeSignedSizes, [In][Out] byte[] signedBlob, ref uint signedBlobLength);

    /// <summary>
    /// recipientCertificates holds certificate context pointers, recipientCount of them. Like
    /// signing, it sizes first with a null output array.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptEncryptMessage", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptEncryptMessage(ref EncryptMessageParameters encryptParameters, uint recipientCount, nint[] recipientCertificates, byte[] toBeEncrypted, uint toBeEncryptedLength, [In][Out] byte[] encryptedBlob, ref uint encryptedBlobLength);

    /// <summary>
    /// Both strings are marshaled as ANSI; a null container selects the default one.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern bool CryptAcquireContextAnsi(ref nint cryptProvider, [MarshalAs(UnmanagedType.LPStr)] string container, [MarshalAs(UnmanagedType.LPStr)] string provider, uint providerType, uint flags);

    /// <summary>
    /// Takes raw pointers for the strings, so the caller allocates native wide strings and frees
    /// them after the call.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptAcquireContextUnicode(ref nint cryptProvider, nint container, nint provider, uint providerType, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptReleaseContext(nint cryptProvider, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptCreateHash(nint cryptProvider, uint algorithmId, nint key, uint flags, ref nint hash);

    /// <summary>
    /// Two overloads: one hashes bytes already in native memory, the other a managed array that the
    /// marshaller pins or copies for the call.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptHashData(nint hash, nint data, uint dataLength, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptHashData(nint hash, byte[] data, uint dataLength, uint flags);

    /// <summary>
    /// Two-call pattern: zero for signature returns the needed length.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptSignHash", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptSignHash(nint hash, uint keySpec, nint description, uint flags, nint signature, ref uint signatureLength);

    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptDestroyHash(nint hash);

    [DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptGetHashParam(nint hash, uint parameterType, byte[] data, ref uint dataLength, uint flags);

    /// <summary>
    /// Key handles are nuint in these imports, while provider and hash handles are nint.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptDestroyKey(nuint key);

    /// <summary>
    /// The key handle written to key has to be released with CryptDestroyKey.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptImportKey", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptImportKey(nint cryptProvider, byte[] data, uint dataLength, nuint publicKey, uint flags, ref nuint key);

    [DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptGetUserKey(nint cryptProvider, uint keySpec, ref nuint userKey);

    /// <summary>
    /// blobType takes a value such as PrivateKeyBlob. Pass null for data first to get the required
    /// length.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptExportKey", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptExportKey(nuint key, nuint exportKey, uint blobType, uint flags, [In][Out] byte[] data, ref uint dataLength);

    /// <summary>
    /// CharSet.Auto resolves to Unicode on Windows, matching the W entry point, so the managed
    /// strings are passed as wide strings.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireContext(ref nint cryptProvider, string container, string provider, uint providerType, uint flags);

    /// <summary>
    /// On success queryResults points to the first record of a linked list, read through the
    /// DnsRecord layout that matches IntPtr.Size and released with DnsRecordListFree.
    /// </summary>
    [DllImport("Dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DnsQuery(nint name, DnsRecordType type, DnsQueryOptions options, nint extra, ref nint queryResults, nint reserved);

    [DllImport("Dnsapi", EntryPoint = "DnsRecordListFree", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern void DnsRecordListFree(nint recordList, int freeType);

    /// <summary>
    /// Turns a native structure into its encoded bytes using the encoding in MessageEncodingType.
    /// structType can be a predefined type id such as RsaSsaPssParameters. Throws Win32Exception
    /// with the last Win32 error if either native call fails.
    /// </summary>
    public static byte[] EncodeObject(nint structInfo, nint structType)
    {
        byte[] array = null;
        IntPtr intPtr = System.IntPtr.Zero;
        uint encodedLength = 0u;
        try
        {
            // First call with a zero buffer only fills encodedLength with the size needed.
            if (CryptEncodeObject(MessageEncodingType, structType, structInfo, intPtr, ref encodedLength) != true)
            {
                throw new Win32Exception();
            }
            // Allocates one byte more than reported; only encodedLength bytes are copied out
            // later.
            intPtr = Marshal.AllocHGlobal((int)encodedLength + 1);
            // The second call writes the bytes and sets encodedLength to the count actually
            // written, which can be smaller than the first estimate.
            if (CryptEncodeObject(MessageEncodingType, structType, structInfo, intPtr, ref encodedLength) != true)
            {
                throw new Win32Exception();
            }
            // Sized from the updated length, so with an estimate of 128 and 120 bytes written the
            // result holds exactly 120 bytes.
            byte[] array2 = new byte[(int)encodedLength];
            Marshal.Copy(intPtr, array2, 0, array2.Length);
            array = array2;
            return array;
        }
        finally
        {
            // Runs on both success and exception, so the native buffer is freed even when the
            // second call throws.
            if (intPtr != System.IntPtr.Zero)
            {
                Marshal.FreeHGlobal(intPtr);
                intPtr = System.IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// The value is only meaningful straight after an import declared with SetLastError = true,
    /// before any other such call replaces it.
    /// </summary>
    public static int GetLastError()
    {
        return Marshal.GetLastWin32Error();
    }

    /// <summary>
    /// Runs once, before the first use of any static member, and gives each readonly field its
    /// value; until then every field holds its default.
    /// </summary>
    static CryptoNativeMethods()
    {
        PrivateKeyBlob = 7u;
        AtKeyExchange = 1u;
        AtSignature = 2u;
        CryptNewKeySet = 8u;
        CryptMachineKeySet = 32u;
        CryptUserKeySet = 4096u;
        CryptVerifyContext = 4026531840u;
        ProvRsaFull = 1u;
        CertOidNameStr = 2u;
        X509AsnEncoding = 1u;
        Pkcs7AsnEncoding = 65536u;
        MessageEncodingType = 65537u;
        DefaultProviderType = 1u;
        DefaultProviderName = "Microsoft Base Cryptographic Provider v1.0";
        ProvRsaAes = 24u;
        EnhancedRsaAesProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
        NoFlags = 0u;
        CertFindSubjectStr = 524295u;
        CertFindSha1Hash = 65536u;
        CertFindSubjectName = 131079u;
        Pkcs12AllowOverwriteKey = 16384;
        Pkcs12NoPersistKey = 32768u;
        CertKeyProvInfoPropId = 2u;
        CryptDeleteKeySet = 16u;
        CryptNotFoundError = 2148081668u;
        CalgSha256 = 32780u;
        CalgMd5 = 32771u;
        Rc2CbcOid = "1.2.840.113549.3.2";
        Rc4Oid = "1.2.840.113549.3.4";
        DesCbcOid = "1.3.14.3.2.7";
        TripleDesCbcOid = "1.2.840.113549.3.7";
        Aes128CbcOid = "2.16.840.1.101.3.4.1.2";
        Aes192CbcOid = "2.16.840.1.101.3.4.1.22";
        Aes256CbcOid = "2.16.840.1.101.3.4.1.42";
        Md5Oid = "1.2.840.113549.2.5";
        Sha1Oid = "1.3.14.3.2.26";
        Sha256Oid = "2.16.840.1.101.3.4.2.1";
        Sha384Oid = "2.16.840.1.101.3.4.2.2";
        Sha512Oid = "2.16.840.1.101.3.4.2.3";
        RsaesOaepOid = "1.2.840.113549.1.1.7";
        Mgf1Oid = "1.2.840.113549.1.1.8";
        PSpecifiedOid = "1.2.840.113549.1.1.9";
        RsassaPssOid = "1.2.840.113549.1.1.10";
        SigningTimeOid = "1.2.840.113549.1.9.5";
        RsaSsaPssParameters = new System.IntPtr(75);
        RsaesOaepParameters = new System.IntPtr(76);
        CmsgSigned = 2u;
        CmsgEnveloped = 3u;
        CmsgData = 1u;
        CmsgTypeParam = 1u;
    }
}
