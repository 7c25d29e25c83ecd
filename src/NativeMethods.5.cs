/*
 * Declares managed mirrors of native Windows structures for DNS queries and for CryptoAPI
 * certificate, message, key and hash work. It also holds the constant values those calls take and
 * the P/Invoke entry points into Dnsapi, crypt32 and advapi32. Callers fill the structs and pass
 * them by reference or as pointers to the extern methods. Handles and buffers the native side
 * returns stay the caller's to release through the matching close, free, destroy or release
 * import. EncodeObject is the one managed helper: it wraps CryptEncodeObject's size-then-fill
 * protocol and returns a managed byte array. The static constructor sets the readonly constants
 * once, before the class is first used.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

internal class NativeMethods
{
    /// <summary>
    /// Repeats the first three fields of DnsRecord64 at the same offsets (0, 8, 16). A record in
    /// the list DnsQuery returns can then be followed through Next and its Type read without
    /// touching the type-specific data. Name at offset 8 means Next occupies 8 bytes, so this
    /// layout only matches when pointers are 8 bytes wide.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecordHeader64
    {
        // Fields
        [FieldOffset(0)]
        public IntPtr Next;
        [FieldOffset(8)]
        public IntPtr Name;
        [FieldOffset(16)]
        public short Type;
    }

    /// <summary>
    /// Counterpart for 4-byte pointers. Name sits at 4 and Type at 8, exactly matching the first
    /// fields of DnsRecord32.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecordHeader32
    {
        // Fields
        [FieldOffset(0)]
        public IntPtr Next;
        [FieldOffset(4)]
        public IntPtr Name;
        [FieldOffset(8)]
        public short Type;
    }

    /// <summary>
    /// Parameter block passed by reference to CryptEncryptMessage. No layout attribute overrides
    /// the sequential default, so fields lie in declaration order, and that order must match the
    /// native structure.
    /// </summary>
    public struct EncryptMessagePara
    {
        /// <summary>
        /// Byte length of this structure as the native side reads it, normally taken from
        /// Marshal.SizeOf of the struct.
        /// </summary>
        public uint Size;
        /// <summary>
        /// Encoding flags. The MessageEncodingType constant below is 0x10001, which is
        /// X509AsnEncoding (1) ORed with Pkcs7AsnEncoding (0x10000).
        /// </summary>
        public uint MessageEncodingType;
        public IntPtr CryptProvider;
        /// <summary>
        /// Embedded by value, so its string pointer and parameter blob are laid out inline inside
        /// this struct rather than behind a pointer.
        /// </summary>
        public AlgorithmIdentifier ContentEncryptionAlgorithm;
        public IntPtr EncryptionAuxInfo;
        public uint Flags;
        public uint InnerContentType;
    }

    /// <summary>
    /// The struct keeps the default ANSI character set, so ObjectId marshals as a pointer to an
    /// ANSI string. Dotted OIDs such as OidSha256 are plain ASCII digits and dots, so the
    /// conversion loses nothing.
    /// </summary>
    public struct AlgorithmIdentifier
    {
        public string ObjectId;
        public ObjectIdBlob Parameters;
    }

    public struct ObjectIdBlob
    {
        public uint Size;
        public IntPtr Data;
    }

    /// <summary>
    /// ObjectId is a raw pointer here, unlike the string in AlgorithmIdentifier, so the caller
    /// allocates and frees that text itself. ValueCount gives how many entries Values addresses.
    /// </summary>
    public struct CryptAttribute
    {
        public IntPtr ObjectId;
        public uint ValueCount;
        public IntPtr Values;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct IssuerSerialNumber
    {
        public IntegerBlob Issuer;
        public IntegerBlob SerialNumber;
    }

    /// <summary>
    /// All three members start at offset 0, so only one is meaningful at a time, and
    /// CertId.IdChoice says which. The struct's size is that of its largest member,
    /// IssuerSerialNumber, which holds two IntegerBlob values.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    internal struct CertIdUnion
    {
        [FieldOffset(0)]
        internal IssuerSerialNumber IssuerSerialNumber;
        [FieldOffset(0)]
        internal IntegerBlob KeyId;
        [FieldOffset(0)]
        internal IntegerBlob HashId;
    }

    public struct DataBlob
    {
        public uint Size;
        public IntPtr Data;
    }

    public struct IntegerBlob
    {
        public int Size;
        public IntPtr Data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CertId
    {
        /// <summary>
        /// Selects which member of Value the native side reads. Writing one union member but
        /// setting a different choice makes the same bytes be reinterpreted as another member.
        /// </summary>
        public uint IdChoice;
        public CertIdUnion Value;
    }

    /// <summary>
    /// Three pointers overlaid at offset 0. RecipientEncodeInfo.RecipientChoice tells which kind of
    /// recipient description the single pointer refers to.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct RecipientEncodeInfoUnion
    {
        // Fields
        [FieldOffset(0)]
        public IntPtr KeyTrans;
        [FieldOffset(0)]
        public IntPtr KeyAgree;
        [FieldOffset(0)]
        public IntPtr MailList;
    }

    public struct RecipientEncodeInfo
    {
        public uint RecipientChoice;
        public RecipientEncodeInfoUnion Value;
    }

    /// <summary>
    /// Recipient description reached through RecipientEncodeInfoUnion.KeyTrans. RecipientId embeds
    /// the CertId union by value, so its size includes the full IssuerSerialNumber.
    /// </summary>
    public struct KeyTransRecipientEncodeInfo
    {
        public uint Size;
        public AlgorithmIdentifier KeyEncryptionAlgorithm;
        public IntPtr KeyEncryptionAuxInfo;
        public UIntPtr CryptProvider;
        public BitBlob RecipientPublicKey;
        public CertId RecipientId;
    }

    /// <summary>
    /// ContainerName and ProviderName are raw pointers, so this struct can be overlaid on native
    /// memory that already holds the strings. ProviderParamCount counts the entries at
    /// ProviderParams.
    /// </summary>
    public struct KeyProvInfo
    {
        public IntPtr ContainerName;
        public IntPtr ProviderName;
        public uint ProviderType;
        public uint Flags;
        public uint ProviderParamCount;
        public IntPtr ProviderParams;
        public uint KeySpec;
    }

    /// <summary>
    /// Count is the number of entries at Items. Context and Extra are carried through as raw
    /// pointers.
    /// </summary>
    public struct MessageEncodeInfo
    {
        public uint Size;
        public IntPtr Context;
        public uint Count;
        public IntPtr Items;
        public IntPtr Extra;
    }

    /// <summary>
    /// Each Count field pairs with the pointer that follows it and gives the length of that native
    /// array. Examples are RecipientCount with Recipients and CrlEncodedCount with CrlEncoded.
    /// </summary>
    public struct EnvelopedEncodeInfo
    {
        public uint Size;
        public IntPtr CryptProvider;
        public AlgorithmIdentifier ContentEncryptionAlgorithm;
        public IntPtr EncryptionAuxInfo;
        public uint RecipientCount;
        public IntPtr Recipients;
        public IntPtr CmsRecipients;
        public uint CertEncodedCount;
        public IntPtr CertEncoded;
        public uint CrlEncodedCount;
        public IntPtr CrlEncoded;
        public uint AttrCertEncodedCount;
        public IntPtr AttrCertEncoded;
        public uint UnprotectedAttrCount;
        public IntPtr UnprotectedAttrs;
    }

    /// <summary>
    /// Full record layout for 8-byte pointers: Next at 0, Name at 8, Type at 16, DataLength at 18,
    /// Flags at 20, Ttl at 24 and Reserved at 28. The type-specific data starts at 32 (0x20).
    /// Several fields share 0x20, so only the group that fits the record's Type holds meaningful
    /// data. Reading another group gives the same bytes reinterpreted.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecord64
    {
        // Fields
        [FieldOffset(0)]
        public IntPtr Next;
        [FieldOffset(8)]
        public IntPtr Name;
        [FieldOffset(0x10)]
        public short Type;
        [FieldOffset(0x12)]
        public short DataLength;
        [FieldOffset(20)]
        public uint Flags;
        [FieldOffset(0x18)]
        public uint Ttl;
        [FieldOffset(0x1c)]
        public uint Reserved;
        [FieldOffset(0x20)]
        public uint IpAddress;
        [FieldOffset(0x20)]
        public IntPtr NameHost;
        [FieldOffset(0x20)]
        public uint StringCount;
        /// <summary>
        /// At 0x28, one 8-byte slot past the data start, which leaves the pointer-sized slot at
        /// 0x20 for StringCount or the name pointers.
        /// </summary>
        [FieldOffset(0x28)]
        public IntPtr StringArray;
        [FieldOffset(0x20)]
        public IntPtr MxNameExchange;
        /// <summary>
        /// Decimal 40 equals 0x28, directly after the 8-byte exchange-name pointer at 0x20; the pad
        /// at 0x2a fills the next two bytes.
        /// </summary>
        [FieldOffset(40)]
        public ushort MxPreference;
        [FieldOffset(0x2a)]
        public ushort MxPad;
        [FieldOffset(0x20)]
        public IntPtr SrvNameTarget;
        /// <summary>
        /// SRV numbers follow the 8-byte target pointer in two-byte steps: priority at 0x28, weight
        /// at 0x2a, port at 0x2c, pad at 0x2e.
        /// </summary>
        [FieldOffset(0x28)]
        public short SrvPriority;
        [FieldOffset(0x2a)]
        public short SrvWeight;
        [FieldOffset(0x2c)]
        public short SrvPort;
        [FieldOffset(0x2e)]
        public short SrvPad;
    }

    /// <summary>
    /// Parameter block passed by reference to CryptSignMessage. Each Count field gives the element
    /// count of the pointer right after it. SigningCert takes a certificate context pointer of the
    /// kind CertFindCertificateInStore returns.
    /// </summary>
    public struct SignMessagePara
    {
        public uint Size;
        public uint MessageEncodingType;
        public IntPtr SigningCert;
        public AlgorithmIdentifier HashAlgorithm;
        public IntPtr HashAuxInfo;
        public uint MessageCertCount;
        public IntPtr MessageCerts;
        public uint MessageCrlCount;
        public IntPtr MessageCrls;
        public uint AuthAttrCount;
        public IntPtr AuthAttrs;
        public uint UnauthAttrCount;
        public IntPtr UnauthAttrs;
        public uint Flags;
        public uint InnerContentType;
        /// <summary>
        /// A second AlgorithmIdentifier embedded by value, so the struct carries two inline ANSI
        /// string pointers that must stay valid for the duration of the call.
        /// </summary>
        public AlgorithmIdentifier HashEncryptionAlgorithm;
        public IntPtr HashEncryptionAuxInfo;
    }

    public struct MaskGenAlgorithm
    {
        public string ObjectId;
        public AlgorithmIdentifier HashAlgorithm;
    }

    public struct PSourceAlgorithm
    {
        private string objectId;
        private AlgorithmIdentifier encodingParameters;
    }

    /// <summary>
    /// Nests AlgorithmIdentifier, MaskGenAlgorithm and PSourceAlgorithm by value, so their string
    /// pointers and blobs follow one another inline in declaration order.
    /// </summary>
    public struct RsaesOaepParameters
    {
        private AlgorithmIdentifier hashAlgorithm;
        private MaskGenAlgorithm maskGenAlgorithm;
        private PSourceAlgorithm pSourceAlgorithm;
    }

    /// <summary>
    /// Same fields as DnsRecord64, laid out for 4-byte pointers. Name moves back by 4 bytes, and
    /// everything from Type on moves back by 8. Type is at 8, DataLength at 10, Flags at 12, Ttl at
    /// 16 and Reserved at 20. The overlapping data starts at 24 (0x18).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecord32
    {
        // Fields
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
        [FieldOffset(0x10)]
        public uint Ttl;
        [FieldOffset(20)]
        public uint Reserved;
        [FieldOffset(0x18)]
        public uint IpAddress;
        [FieldOffset(0x18)]
        public IntPtr NameHost;
        [FieldOffset(0x18)]
        public uint StringCount;
        /// <summary>
        /// At 0x1c, 4 bytes past the data start, because StringCount or a name pointer fills only 4
        /// bytes in this layout.
        /// </summary>
        [FieldOffset(0x1c)]
        public IntPtr StringArray;
        [FieldOffset(0x18)]
        public IntPtr MxNameExchange;
        [FieldOffset(0x1c)]
        public ushort MxPreference;
        [FieldOffset(30)]
        public ushort MxPad;
        [FieldOffset(0x18)]
        public IntPtr SrvNameTarget;
        [FieldOffset(0x1c)]
        public short SrvPriority;
        [FieldOffset(30)]
        public short SrvWeight;
        /// <summary>
        /// SRV fields pack after the 4-byte target pointer: priority at 0x1c, weight at 30 (0x1e),
        /// port at 0x20, pad at 0x22.
        /// </summary>
        [FieldOffset(0x20)]
        public short SrvPort;
        [FieldOffset(0x22)]
        public short SrvPad;
    }

    public struct BitBlob
    {
        public int Size;
        public IntPtr Data;
        public uint UnusedBits;
    }

    /// <summary>
    /// Two 32-bit halves of one 64-bit count; rebuild it as ((ulong)HighDateTime &lt;&lt; 32) |
    /// LowDateTime.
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
    /// Issuer and Subject use IntegerBlob's size-and-pointer shape for encoded bytes.
    /// ExtensionCount counts the entries at Extensions.
    /// </summary>
    public struct CertInfo
    {
        public uint Version;
        public IntegerBlob SerialNumber;
        public AlgorithmIdentifier SignatureAlgorithm;
        public IntegerBlob Issuer;
        public FileTime NotBefore;
        public FileTime NotAfter;
        public IntegerBlob Subject;
        public PublicKeyInfo SubjectPublicKeyInfo;
        public BitBlob IssuerUniqueId;
        public BitBlob SubjectUniqueId;
        public uint ExtensionCount;
        public IntPtr Extensions;
    }

    /// <summary>
    /// Success is 0. The other values run consecutively from 0x2329 (FormatError) to 0x2332
    /// (NotZone), skip five values, and resume at 0x2338 (BadSig).
    /// </summary>
    private enum DnsResponseCode : int
    {
        // Fields
        Success = 0,
        FormatError = 0x2329,
        ServerFailure = 0x232a,
        NameError = 0x232b,
        NotImplemented = 0x232c,
        Refused = 0x232d,
        YxDomain = 0x232e,
        YxRrSet = 0x232f,
        NxRrSet = 0x2330,
        NotAuth = 0x2331,
        NotZone = 0x2332,
        BadSig = 0x2338,
        BadKey = 0x2339,
        BadTime = 0x233a,
    }

    /// <summary>
    /// Single-bit flags meant to be ORed together. For example, BypassCache | NoHostsFile is 8 |
    /// 0x40 = 0x48. Standard is 0, and Reserved (-16777216) is 0xFF000000 as a 32-bit pattern,
    /// covering the top byte.
    /// </summary>
    private enum DnsQueryOptions : int
    {
        // Fields
        AcceptTruncatedResponse = 1,
        BypassCache = 8,
        DontResetTtlValues = 0x100000,
        NoHostsFile = 0x40,
        NoLocalName = 0x20,
        NoNetbt = 0x80,
        NoRecursion = 4,
        NoWireQuery = 0x10,
        Reserved = -16777216,
        ReturnMessage = 0x200,
        Standard = 0,
        TreatAsFqdn = 0x1000,
        UseTcpOnly = 2,
        WireOnly = 0x100,
    }

    /// <summary>
    /// Only four record types are declared; the value goes unchanged into DnsQuery's type argument.
    /// </summary>
    private enum DnsRecordType : int
    {
        A = 1,
        CName = 5,
        Mx = 15,
        Srv = 33,
    }

    /// <summary>
    /// Set by its initializer, which runs before the static constructor body assigns the remaining
    /// readonly fields.
    /// </summary>
    public static readonly uint PrivateKeyBlob = 7;
    public static readonly uint CryptExportable;
    public static readonly uint CryptUserProtected;
    public static readonly uint CryptNewKeySet;
    public static readonly uint CryptMachineKeySet;
    public static readonly uint CryptUserKeySet;
    public static readonly uint CryptVerifyContext;
    public static readonly uint AtKeyExchange;
    public static readonly uint AtSignature;
    public static readonly uint X509AsnEncoding;
    public static readonly uint Pkcs7AsnEncoding;
    public static readonly uint MessageEncodingType;
    public static readonly uint ProvRsaFull;
    public static readonly string BaseProviderName;
    public static readonly uint ProvRsaAes;
    public static readonly string EnhancedAesProviderName;
    public static readonly uint CertFindAny;
    public static readonly uint CertFindSubjectString;
    public static readonly uint CertFindSha1Hash;
    public static readonly uint CertFindSubjectName;
    public static readonly int CertStoreOpenExistingFlag;
    public static readonly uint CertStoreReadOnlyFlag;
    public static readonly uint CertCloseStoreCheckFlag;
    public static readonly uint CryptDeleteKeySet;
    public static readonly uint CryptErrorNotFound;
    public static readonly uint CalgSha256;
    public static readonly uint CalgMd5;
    public static readonly string OidRc2Cbc;
    public static readonly string OidRc4;
    public static readonly string OidDesCbc;
    public static readonly string OidDes3Cbc;
    public static readonly string OidAes128Cbc;
    public static readonly string OidAes192Cbc;
    public static readonly string OidAes256Cbc;
    public static readonly string OidMd5;
    public static readonly string OidSha1;
    public static readonly string OidSha256;
    public static readonly string OidSha384;
    public static readonly string OidSha512;
    public static readonly string OidRsaesOaep;
    public static readonly string OidMgf1;
    public static readonly string OidPSpecified;
    public static readonly string OidRsaSsaPss;
    public static readonly string OidSigningTime;
    public static readonly IntPtr RsaSsaPssParametersStructType;
    public static readonly IntPtr RsaesOaepParametersStructType;
    public static readonly uint MessageTypeSigned;
    public static readonly uint MessageTypeEnveloped;
    public static readonly uint MessageTypeData;
    public static readonly uint BareContentFlag;

    /// <summary>
    /// Encodes structInfo, read according to structType, into a new managed array with encoding
    /// 0x10001, the same value as MessageEncodingType. The first CryptEncodeObject call passes a
    /// zero buffer, so the native side only reports the needed size in num. The second call fills
    /// an unmanaged buffer of that size and rewrites num with the bytes written. Any failure throws
    /// a Win32Exception carrying the thread's last Win32 error, so a successful call never returns
    /// null.
    /// </summary>
    public static byte[] EncodeObject(IntPtr structInfo, IntPtr structType)
    {
        byte[] numArray = null;
        IntPtr ptr = IntPtr.Zero;
        uint num = 0;
        try
        {
            if (!CryptEncodeObject(0x10001, structType, structInfo, ptr, ref num))
            {
                throw new Win32Exception();
            }
            // Allocates one byte beyond the size the first call reported.
            ptr = Marshal.AllocHGlobal((int)num + 1);
            if (!CryptEncodeObject(0x10001, structType, structInfo, ptr, ref num))
            {
                throw new Win32Exception();
            }
            // Sized from num after the second call, which holds the written length rather than the
            // first estimate.
            byte[] buffer = new byte[num];
            Marshal.Copy(ptr, buffer, 0, buffer.Length);
            numArray = buffer;
        }
        finally
        {
            // Runs whether the method returns or throws, so the unmanaged buffer is released
            // either way. If the first call fails, ptr is still zero and nothing is freed.
            if (ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptr);
                ptr = IntPtr.Zero;
            }
            
        }
        
        return numArray;
    }

    /// <summary>
    /// Reads the error saved by the most recent P/Invoke on this thread declared with SetLastError
    /// = true, as every import here is. Call it right after the failing call, before other interop
    /// can overwrite the value.
    /// </summary>
    public static int GetLastError()
    {
        return Marshal.GetLastWin32Error();
    }

    /// <summary>
    /// Runs once, before the first use of the class. CryptVerifyContext (0xf0000000) and
    /// CryptErrorNotFound (0x80092004) both exceed int.MaxValue, and they fit only because those
    /// fields are uint.
    /// </summary>
    static NativeMethods()
    {
        CryptExportable = 1;
        CryptUserProtected = 2;
        CryptNewKeySet = 8;
        CryptMachineKeySet = 0x20;
        CryptUserKeySet = 0x1000;
        CryptVerifyContext = 0xf0000000;
        AtKeyExchange = 1;
        AtSignature = 2;
        X509AsnEncoding = 1;
        Pkcs7AsnEncoding = 0x10000;
        // Equals X509AsnEncoding | Pkcs7AsnEncoding, that is 1 | 0x10000, the same literal
        // EncodeObject passes.
        MessageEncodingType = 0x10001;
        ProvRsaFull = 1;
        BaseProviderName = "Microsoft Base Cryptographic Provider v1.0";
        ProvRsaAes = 0x18;
        EnhancedAesProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
        CertFindAny = 0;
        CertFindSubjectString = 0x80007;
        CertFindSha1Hash = 0x10000;
        CertFindSubjectName = 0x20007;
        CertStoreOpenExistingFlag = 0x4000;
        CertStoreReadOnlyFlag = 0x8000;
        CertCloseStoreCheckFlag = 2;
        CryptDeleteKeySet = 0x10;
        CryptErrorNotFound = 0x80092004;
        CalgSha256 = 0x800c;
        CalgMd5 = 0x8003;
        OidRc2Cbc = "1.2.840.113549.3.2";
        OidRc4 = "1.2.840.113549.3.4";
        OidDesCbc = "1.3.14.3.2.7";
        OidDes3Cbc = "1.2.840.113549.3.7";
        OidAes128Cbc = "2.16.840.1.101.3.4.1.2";
        OidAes192Cbc = "2.16.840.1.101.3.4.1.22";
        OidAes256Cbc = "2.16.840.1.101.3.4.1.42";
        OidMd5 = "1.2.840.113549.2.5";
        OidSha1 = "1.3.14.3.2.26";
        OidSha256 = "2.16.840.1.101.3.4.2.1";
        OidSha384 = "2.16.840.1.101.3.4.2.2";
        OidSha512 = "2.16.840.1.101.3.4.2.3";
        OidRsaesOaep = "1.2.840.113549.1.1.7";
        OidMgf1 = "1.2.840.113549.1.1.8";
        OidPSpecified = "1.2.840.113549.1.1.9";
        OidRsaSsaPss = "1.2.840.113549.1.1.10";
        OidSigningTime = "1.2.840.113549.1.9.5";
        // Numeric structure-type identifiers wrapped in IntPtr, so they can be passed as
        // EncodeObject's structType or as CryptDecodeObject's lpszStructType.
        RsaSsaPssParametersStructType = new IntPtr(0x4b);
        RsaesOaepParametersStructType = new IntPtr(0x4c);
        MessageTypeSigned = 2;
        MessageTypeEnveloped = 3;
        MessageTypeData = 1;
        BareContentFlag = 1;
    }

    /// <summary>
    /// name is an IntPtr, so the caller supplies a pointer to a null-terminated UTF-16 string it
    /// allocated, as the W entry point reads. On success, queryResults receives the head of a
    /// record list linked through Next. That list is later handed to DnsRecordListFree.
    /// </summary>
    [DllImport("Dnsapi", EntryPoint = "DnsQuery_W", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int DnsQuery(IntPtr name, NativeMethods.DnsRecordType type, NativeMethods.DnsQueryOptions options, IntPtr servers, ref IntPtr queryResults, IntPtr reserved);
    [DllImport("Dnsapi", EntryPoint = "DnsRecordListFree", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern void DnsRecordListFree(IntPtr recordList, int freeType);
    /// <summary>
    /// Overload taking managed strings; CharSet.Auto marshals them as UTF-16 on Windows, matching
    /// the W entry point. The IntPtr overload further down lets callers pass IntPtr.Zero for a
    /// container or provider.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireContextW(ref IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);
    [DllImport("crypt32.dll", EntryPoint = "CryptMsgOpenToEncode", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CryptMsgOpenToEncode(uint dwMsgEncodingType, uint dwFlags, uint dwMsgType, IntPtr pvMsgEncodeInfo, IntPtr pszInnerContentObjID, IntPtr pStreamInfo);
    [DllImport("crypt32.dll", EntryPoint = "CryptMsgCalculateEncodedLength", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern uint CryptMsgCalculateEncodedLength(uint dwMsgEncodingType, uint dwFlags, uint dwMsgType, IntPtr pvMsgEncodeInfo, IntPtr pszInnerContentObjID, uint cbData);
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgUpdate", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptMsgUpdate(IntPtr cryptMsgHandle, byte[] pbData, uint cbData, bool fFinal);
    /// <summary>
    /// pcbData is passed by ref so the callee can write back the needed or written length. With
    /// pvData as IntPtr, a first call can pass IntPtr.Zero to learn the size, the two-step pattern
    /// EncodeObject also follows.
    /// </summary>
    [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptMsgGetParam(IntPtr cryptMsgHandle, uint dwParamType, uint dwIndex, IntPtr pvData, ref uint pcbData);
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgClose", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptMsgClose(IntPtr cryptMsgHandle);
    [DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr PFXImportCertStore(ref NativeMethods.DataBlob pPFX, IntPtr szPassword, uint dwFlags);
    [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertCloseStore(IntPtr certStore, uint dwFlags);
    [DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertCreateCertificateContext(uint dwCertEncodingType, IntPtr pbCertEncoded, uint cbCertEncoded);
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertFindCertificateInStore(IntPtr certStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, IntPtr pvFindPara, IntPtr pPrevCertContext);
    /// <summary>
    /// This overload's in parameter passes the address of a DataBlob for find types that take a
    /// blob, such as CertFindSha1Hash.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertFindCertificateInStore(IntPtr certStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, in NativeMethods.DataBlob pvFindPara, IntPtr pPrevCertContext);
    [DllImport("crypt32.dll", EntryPoint = "CertFindChainInStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertFindChainInStore(IntPtr hCertStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, IntPtr pvFindPara, IntPtr pPrevChainContext);
    [DllImport("crypt32.dll", EntryPoint = "CertCompareCertificate", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertCompareCertificate(uint dwCertEncodingType, IntPtr certId1, IntPtr certId2);
    [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertFreeCertificateContext(IntPtr certContext);
    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertDuplicateCertificateContext(IntPtr certContext);
    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertDuplicateStore(IntPtr hCertStore);
    [DllImport("crypt32.dll", EntryPoint = "CertOpenStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertOpenStore(IntPtr storeProvider, uint dwMsgAndCertEncodingType, IntPtr cryptProvider, uint dwFlags, IntPtr pvPara);
    [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertGetCertificateContextProperty(IntPtr certContext, uint dwPropId, IntPtr pvData, ref uint cbData);
    [DllImport("crypt32.dll", EntryPoint = "CertOpenSystemStoreW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CertOpenSystemStoreW(IntPtr hProv, IntPtr szSubsystemProtocol);
    [DllImport("crypt32.dll", EntryPoint = "CertGetIssuerCertificateFromStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertGetIssuerCertificateFromStore(IntPtr certStore, IntPtr subjectCert, IntPtr prevIssuerCert, ref uint flags);
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptAcquireCertificatePrivateKey(IntPtr certcontext, uint dwFlags, IntPtr pvparameters, ref IntPtr phCryptProv, ref uint pdwKeySpec, IntPtr bFreeprovider);
    [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptEncodeObject(uint dwCertEncodingType, IntPtr lpszStructType, IntPtr pvStructInfo, IntPtr pbEncoded, ref uint pcbEncoded);
    [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptDecodeObject(uint dwCertEncodingType, IntPtr lpszStructType, IntPtr pbEncoded, uint cbEncoded, uint dwFlags, IntPtr pvStructInfo, ref uint pcbStructInfo);
    [DllImport("crypt32.dll", EntryPoint = "CertNameToStrW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint CertNameToStrW(uint dwCertEncodingType, IntPtr pName, uint dwStrType, IntPtr psz, uint csz);
    /// <summary>
    /// pbSignedBlob is [In, Out], so native writes reach the managed array. pcbSignedBlob carries
    /// the array capacity in and the signed length out.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptSignMessage", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptSignMessage(ref NativeMethods.SignMessagePara pSignPara, bool fDetachedSignature, uint cToBeSigned, IntPtr[] rgpbToBeSigned, uint[] rgcbToBeSigned, [In, Out] byte[] pbSignedBlob, ref uint pcbSignedBlob);
    /// <summary>
    /// Same buffer handling as CryptSignMessage: the array is copied back, and pcbEncryptedBlob
    /// returns the produced length.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptEncryptMessage", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptEncryptMessage(ref NativeMethods.EncryptMessagePara pEncryptPara, uint cRecipientCert, IntPtr[] rgpRecipientCert, byte[] pbToBeEncrypted, uint cbToBeEncrypted, [In, Out] byte[] pbEncryptedBlob, ref uint pcbEncryptedBlob);
    [DllImport("advapi32.dll", EntryPoint="CryptDestroyKey", SetLastError=true, CharSet = CharSet.Auto)]
    public static extern bool CryptDestroyKey(UIntPtr hKey);
    /// <summary>
    /// Key handles here are UIntPtr, the same type CryptDestroyKey and CryptExportKey take, so a
    /// key imported here can be passed to them directly.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptImportKey", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptImportKey(IntPtr hProv, byte[] pbData, uint dwDataLen, UIntPtr hPubKey, uint dwFlags, ref UIntPtr phKey);
    [DllImport("advapi32.dll", EntryPoint="CryptGetUserKey", SetLastError=true, CharSet = CharSet.Auto)]
    public static extern bool CryptGetUserKey(IntPtr hProv, uint dwKeySpec, ref UIntPtr HCRYPTKEY);
    [DllImport("advapi32.dll", EntryPoint="CryptExportKey", SetLastError=true, CharSet = CharSet.Auto)]
    public static extern bool CryptExportKey(UIntPtr hKey, UIntPtr hExpKey, uint dwBlobType, uint dwFlags, [In, Out] byte[] pbData, ref uint dwDataLen);
    [DllImport("advapi32.dll", EntryPoint="CryptAcquireContextW", SetLastError=true, CharSet = CharSet.Unicode)]
    public static extern bool CryptAcquireContextW(ref IntPtr phProv, IntPtr pszContainer, IntPtr pszProvider, uint dwProvType, uint dwFlags);
    /// <summary>
    /// ANSI variant, whose strings are converted with the system code page before the call.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint="CryptAcquireContextA", SetLastError=true, CharSet = CharSet.Ansi)]
    public static extern bool CryptAcquireContextA(ref IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);
    [DllImport("advapi32.dll", EntryPoint="CryptReleaseContext", CharSet = CharSet.Auto, SetLastError=true)]
    public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

    [DllImport("advapi32.dll", EntryPoint="CryptCreateHash", SetLastError=true, CharSet = CharSet.Auto)]
    public static extern bool CryptCreateHash(IntPtr hProv, uint Algid, IntPtr hKey, uint dwFlags, ref IntPtr phHash);
    /// <summary>
    /// Two overloads share this entry point: this one hashes from an unmanaged pointer and the next
    /// from a managed array. In both, dataLen must not exceed the bytes actually present.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint="CryptHashData", SetLastError=true, CharSet = CharSet.Auto)]
    public static extern bool CryptHashData(IntPtr hHash, IntPtr pbData, uint dataLen, uint flags);
    [DllImport("advapi32.dll", EntryPoint="CryptHashData", SetLastError=true, CharSet = CharSet.Auto)]
    public static extern bool CryptHashData(IntPtr hHash, byte[] pbData, uint dataLen, uint flags);
    /// <summary>
    /// Because pbSignature is an IntPtr, a first call with IntPtr.Zero can return the signature
    /// length in pdwSigLen before the caller allocates a buffer.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint="CryptSignHash", SetLastError=true, CharSet = CharSet.Auto)]
    public static extern bool CryptSignHash(IntPtr hashHandle, uint dwKeySpec, IntPtr sDescription, uint dwFlags, IntPtr pbSignature, ref uint pdwSigLen);
    [DllImport("advapi32.dll", EntryPoint="CryptDestroyHash", SetLastError=true, CharSet = CharSet.Auto)]
    public static extern bool CryptDestroyHash(IntPtr hashHandle);
    [DllImport("advapi32.dll", EntryPoint="CryptGetHashParam", SetLastError=true, CharSet = CharSet.Auto)]
    public static extern bool CryptGetHashParam(IntPtr hHash, uint dwParam, byte[] pbData, ref uint pdwDataLen, uint dwFlags);
}
