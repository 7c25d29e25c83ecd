/*
 * Declares Windows interop for DNS lookups through dnsapi, and for certificate stores, CMS
 * messages, hashing, signing, encryption and key containers through crypt32 and advapi32, along
 * with the numeric and string constants those calls take. The DNS structs come in 32-bit and
 * 64-bit layouts because pointer width moves every later field offset. EncodeObject is the only
 * method with a managed body; it wraps CryptEncodeObject in a size-query-then-fill pattern that
 * many of the other imports also need. Native handles returned here must be released with their
 * matching import: CertCloseStore, CertFreeCertificateContext, CryptMsgClose, CryptReleaseContext,
 * CryptDestroyHash, CryptDestroyKey or DnsRecordListFree.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
internal class NativeMethods
{

    #region dnsapi.dll
    /// <summary>
    /// Only the first three fields of a 64-bit record: Next at 0, Name at 8 and Type at 16. That is
    /// enough to walk the linked list and read each record's type without mapping the whole record.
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
    /// The 32-bit form of the header: with 4-byte pointers, Name moves to 4 and Type to 8.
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
    /// A full record with 8-byte pointers. After Next and Name (16 bytes) come Type at 0x10,
    /// DataLength at 0x12, Flags at 0x14, TimeToLive at 0x18 and Reserved at 0x1c. The data union
    /// starts at 0x20. Fields that share an offset are alternative views of the same bytes, and
    /// only the one that matches Type is meaningful: IpAddress for A, NameHost for CName,
    /// MailExchange for MX, Target for Srv.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DnsRecord64
    {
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
        public uint TimeToLive;
        [FieldOffset(0x1c)]
        public uint Reserved;
        /// <summary>
        /// The four address bytes read as one uint, so their order inside the integer depends on
        /// the machine's byte order.
        /// </summary>
        [FieldOffset(0x20)]
        public uint IpAddress;
        [FieldOffset(0x20)]
        public IntPtr NameHost;
        [FieldOffset(0x20)]
        public uint StringCount;
        /// <summary>
        /// For text data the 4-byte count sits at 0x20, and the pointer array is aligned to 8
        /// bytes, which puts it at 0x28. Only the first pointer is mapped; later strings follow it
        /// in memory.
        /// </summary>
        [FieldOffset(0x28)]
        public IntPtr StringArray;
        [FieldOffset(0x20)]
        public IntPtr MailExchange;
        /// <summary>
        /// Preference follows the 8-byte MailExchange pointer at 0x28, and MailExchangePad fills
        /// the next two bytes.
        /// </summary>
        [FieldOffset(40)]
        public ushort Preference;
        [FieldOffset(0x2a)]
        public ushort MailExchangePad;
        [FieldOffset(0x20)]
        public IntPtr Target;
        /// <summary>
        /// The service-record view: Target pointer at 0x20, then 16-bit Priority, Weight, Port and
        /// padding at 0x28, 0x2a, 0x2c and 0x2e.
        /// </summary>
        [FieldOffset(40)]
        public short Priority;
        [FieldOffset(0x2a)]
        public short Weight;
        [FieldOffset(0x2c)]
        public short Port;
        [FieldOffset(0x2e)]
        public short ServicePad;
    }
    /// <summary>
    /// The same record for 4-byte pointers. The header ends at 8, so Type is at 8, DataLength at
    /// 10, Flags at 12, TimeToLive at 0x10 and Reserved at 20, and the union starts at 0x18. The
    /// text array sits right after its count at 0x1c with no padding, and Port lands at 0x20, which
    /// is 0x18 plus a 4-byte Target plus two shorts.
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
        [FieldOffset(0x10)]
        public uint TimeToLive;
        [FieldOffset(20)]
        public uint Reserved;
        [FieldOffset(0x18)]
        public uint IpAddress;
        [FieldOffset(0x18)]
        public IntPtr NameHost;
        [FieldOffset(0x18)]
        public uint StringCount;
        [FieldOffset(0x1c)]
        public IntPtr StringArray;
        [FieldOffset(0x18)]
        public IntPtr MailExchange;
        [FieldOffset(0x1c)]
        public ushort Preference;
        [FieldOffset(30)]
        public ushort MailExchangePad;
        [FieldOffset(0x18)]
        public IntPtr Target;
        [FieldOffset(0x1c)]
        public short Priority;
        [FieldOffset(30)]
        public short Weight;
        [FieldOffset(0x20)]
        public short Port;
        [FieldOffset(0x22)]
        public short ServicePad;
    }
    /// <summary>
    /// Status values returned by DnsQuery. Zero means success, and 9001 to 9018 are DNS response
    /// codes plus 9000; for example, NameError 9003 is response code 3, a name that does not exist.
    /// Any other returned int has no member here.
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
    /// Standard DNS resource record type numbers: A is 1, CName 5, MX 15 and Srv 33 (0x21). The
    /// type passed to DnsQuery decides which union field of the returned records can be read.
    /// </summary>
    private enum DnsRecordType
    {
        A = 1,
        CName = 5,
        MX = 15,
        Srv = 0x21
    }
    /// <summary>
    /// Bit flags that can be combined with OR; Standard (0) sets none. Reserved is 0xFF000000, the
    /// top eight bits.
    /// </summary>
    private enum DnsQueryOptions
    {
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
        WireOnly = 0x100
    }

    /// <summary>
    /// The name is passed as a raw pointer, so the caller marshals it as a UTF-16 string and frees
    /// it afterwards. On success, results receives the head of a record list that must be released
    /// with DnsRecordListFree. The returned int matches a DnsStatus value.
    /// </summary>
    [DllImport("Dnsapi", EntryPoint = "DnsQuery_W", SetLastError = true, ExactSpelling = false, CharSet = CharSet.Unicode)]
    private static extern int DnsQuery(IntPtr name, NativeMethods.DnsRecordType type, NativeMethods.DnsQueryOptions options,
        IntPtr extra, ref IntPtr results, IntPtr reserved);

    /// <summary>
    /// For lists returned by DnsQuery, freeType is the record-list free type (1). This frees every
    /// record reachable through Next, so pointers into the list are invalid afterwards.
    /// </summary>
    [DllImport("Dnsapi", EntryPoint = "DnsRecordListFree", SetLastError = true, ExactSpelling = false, CharSet = CharSet.Auto)]
    private static extern void DnsRecordListFree(IntPtr recordList, int freeType);
    #endregion

    #region crypt32.dll / advapi32.dll

    /// <summary>
    /// A byte count and a pointer to that many bytes; the memory must stay valid and unmoved for
    /// the whole native call.
    /// </summary>
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    public struct DataBlob
    {
        public uint Size;
        public IntPtr Data;
    }

    /// <summary>
    /// Same layout as DataBlob, used for algorithm parameters; a zero Size with a null Data means
    /// no parameters.
    /// </summary>
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    public struct ObjectIdBlob
    {
        public uint Size;
        public IntPtr Data;
    }

    /// <summary>
    /// ObjectId is marshalled as an ANSI string holding a dotted OID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AlgorithmIdentifier
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string ObjectId;
        public ObjectIdBlob Parameters;
    }

    /// <summary>
    /// Size must be set to the marshalled size of this struct before CryptSignMessage, because the
    /// API reads Size to know which trailing fields are present. Each count field describes the
    /// array its following pointer refers to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SignMessageParameters
    {
        public uint Size;
        public uint MessageEncodingType;
        public IntPtr SigningCertificate;
        public AlgorithmIdentifier HashAlgorithm;
        public IntPtr HashAuxInfo;
        public uint MessageCertificateCount;
        public IntPtr MessageCertificates;
        public uint MessageCrlCount;
        public IntPtr MessageCrls;
        public uint AuthAttributeCount;
        public IntPtr AuthAttributes;
        public uint UnauthAttributeCount;
        public IntPtr UnauthAttributes;
        public uint Flags;
        public uint InnerContentType;
        public AlgorithmIdentifier HashEncryptionAlgorithm;
        public IntPtr HashEncryptionAuxInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ObjectIdAlgorithm
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string ObjectId;
        public AlgorithmIdentifier Algorithm;
    }

    /// <summary>
    /// Same layout as ObjectIdAlgorithm, but its fields are private, so managed code never sets
    /// them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PrivateObjectIdAlgorithm
    {
        [MarshalAs(UnmanagedType.LPStr)]
        private string objectId;
        private AlgorithmIdentifier algorithm;
    }

    /// <summary>
    /// Has no StructLayout attribute, but C# structs default to sequential layout, so the three
    /// members are laid out in order.
    /// </summary>
    public struct AlgorithmGroup
    {
        private AlgorithmIdentifier algorithm;
        private ObjectIdAlgorithm objectIdAlgorithm;
        private PrivateObjectIdAlgorithm privateObjectIdAlgorithm;
    }

    /// <summary>
    /// Size must hold the marshalled size of this struct before CryptEncryptMessage reads it.
    /// </summary>
    public struct EncryptMessageParameters
    {
        public uint Size;
        public uint MessageEncodingType;
        public IntPtr CryptProvider;
        public AlgorithmIdentifier ContentEncryptionAlgorithm;
        public IntPtr EncryptionAuxInfo;
        public uint Flags;
        public uint InnerContentType;
    }

    /// <summary>
    /// Issuer holds the encoded issuer name and SerialNumber holds the certificate's serial bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct IssuerSerialNumber
    {
        public IntegerBlob Issuer;
        public IntegerBlob SerialNumber;
    }

    /// <summary>
    /// A union at offset 0. Which view is valid depends on CertId.IdChoice: 1 is issuer and serial
    /// number, 2 is key identifier, and 3 is SHA-1 hash, matching the CertId constants at the end
    /// of the class.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    internal struct CertIdValue
    {
        [FieldOffset(0)]
        internal NativeMethods.IssuerSerialNumber IssuerSerialNumber;
        [FieldOffset(0)]
        internal NativeMethods.IntegerBlob KeyId;
        [FieldOffset(0)]
        internal NativeMethods.IntegerBlob HashId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CertId
    {
        public uint IdChoice;
        public NativeMethods.CertIdValue Value;
    }

    /// <summary>
    /// Another Size-prefixed structure; each count is paired with the pointer that follows it, and
    /// a zero count goes with a zero pointer.
    /// </summary>
    public struct SignedEncodeInfo
    {
        public uint Size;
        public IntPtr CertInfo;
        public AlgorithmIdentifier HashAlgorithm;
        public IntPtr HashAuxInfo;
        public uint SignerCount;
        public IntPtr Signers;
        public IntPtr CryptProvider;
        public uint CertificateCount;
        public IntPtr Certificates;
        public uint CrlCount;
        public IntPtr Crls;
        public uint AuthAttributeCount;
        public IntPtr AuthAttributes;
        public uint UnauthAttributeCount;
        public IntPtr UnauthAttributes;
    }

    /// <summary>
    /// RecipientChoice selects which pointer in RecipientValue is read; KeyTransportRecipient (1)
    /// selects KeyTransport.
    /// </summary>
    public struct RecipientEncodeInfo
    {
        public uint RecipientChoice;
        public RecipientValue Recipient;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct RecipientValue
    {
        [FieldOffset(0)]
        public IntPtr KeyTransport;
        [FieldOffset(0)]
        public IntPtr KeyAgreement;
        [FieldOffset(0)]
        public IntPtr MailList;
    }

    /// <summary>
    /// CryptProvider is UIntPtr here and IntPtr elsewhere; both are pointer-sized, so the layout is
    /// the same. RecipientId is a CertId whose IdChoice picks its union view.
    /// </summary>
    public struct KeyTransportRecipientEncodeInfo
    {
        public uint Size;
        public AlgorithmIdentifier KeyEncryptionAlgorithm;
        public IntPtr KeyEncryptionAuxInfo;
        public UIntPtr CryptProvider;
        public BitBlob RecipientPublicKey;
        public CertId RecipientId;
    }

    /// <summary>
    /// ContainerName and ProviderName point to UTF-16 strings. KeySpec takes KeySpecExchange (1) or
    /// KeySpecSignature (2).
    /// </summary>
    public struct KeyProviderInfo
    {
        public IntPtr ContainerName;
        public IntPtr ProviderName;
        public uint ProviderType;
        public uint Flags;
        public uint ParameterCount;
        public IntPtr Parameters;
        public uint KeySpec;
    }

    /// <summary>
    /// Size must be set before CertFindChainInStore reads this structure; a zero FindCallback means
    /// no filtering callback.
    /// </summary>
    public struct ChainFindParameters
    {
        public uint Size;
        public IntPtr UsageIdentifier;
        public uint IssuerCount;
        public IntPtr Issuers;
        public IntPtr FindCallback;
    }

    /// <summary>
    /// Mirrors the native certificate info layout. Issuer and Subject are encoded names that
    /// CertNameToStr can turn into text.
    /// </summary>
    public struct CertificateInfo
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
    /// UnusedBits counts the padding bits in the last byte, from 0 to 7.
    /// </summary>
    public struct BitBlob
    {
        public int Size;
        public IntPtr Data;
        public uint UnusedBits;
    }

    /// <summary>
    /// A count of 100-nanosecond ticks since 1601 UTC, split into two halves. Combine them as
    /// ((ulong)HighDateTime &lt;&lt; 32) | LowDateTime before passing the value to
    /// DateTime.FromFileTimeUtc.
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
    /// When this holds a certificate serial number, CryptoAPI stores the bytes least significant
    /// first, so they must be reversed to get the usual printed order.
    /// </summary>
    public struct IntegerBlob
    {
        [MarshalAs(UnmanagedType.I4)]
        public int Size;
        public IntPtr Data;
    }

    /// <summary>
    /// ObjectId points to an ANSI OID string, and Values points to ValueCount blobs.
    /// </summary>
    public struct CryptAttribute
    {
        public IntPtr ObjectId;
        public uint ValueCount;
        public IntPtr Values;
    }

    /// <summary>
    /// Returns a message handle, or zero on failure; a non-zero handle must be closed with
    /// CryptMsgClose. encodeInfo must point to the marshalled structure that messageType expects.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptMsgOpenToEncode", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern IntPtr CryptMsgOpenToEncode(uint encodingType, uint flags, uint messageType, IntPtr encodeInfo, IntPtr innerContentObjectId, IntPtr streamInfo);

    /// <summary>
    /// Returns the byte count needed for the encoded message, or zero on failure; use it to size
    /// the output buffer.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptMsgCalculateEncodedLength", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern uint CryptMsgCalculateEncodedLength(uint encodingType, uint flags, uint messageType, IntPtr encodeInfo, IntPtr innerContentObjectId, uint dataLength);

    /// <summary>
    /// Content may be fed in several chunks, and final must be true on the last one; only after
    /// that is the encoded output readable through CryptMsgGetParam.
    /// </summary>
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgUpdate", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptMsgUpdate(IntPtr message, byte[] data, uint dataLength, bool final);


    /// <summary>
    /// Call first with data set to zero so dataLength receives the needed size, then allocate that
    /// much and call again.
    /// </summary>
    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgGetParam", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptMsgGetParam(IntPtr message, uint parameterType, uint index, IntPtr data, ref uint dataLength);

    [DllImport("Crypt32.dll", EntryPoint = "CryptMsgClose", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptMsgClose(IntPtr message);

    /// <summary>
    /// password points to a UTF-16 string. The returned store handle is zero on failure and must be
    /// closed with CertCloseStore.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern IntPtr PFXImportCertStore(ref DataBlob pfx, IntPtr password, uint flags);
    

    [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern bool CertCloseStore(IntPtr store, uint flags);
    

    [DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern IntPtr CertCreateCertificateContext(uint encodingType, IntPtr encoded, uint encodedLength);
    

    /// <summary>
    /// To iterate, pass the previous result as previousContext: the API frees that context and
    /// returns the next match, or zero when there are none left.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern IntPtr CertFindCertificateInStore(IntPtr store, uint encodingType, uint findFlags, uint findType, IntPtr findParameter,
        IntPtr previousContext);


    /// <summary>
    /// Same entry point, but the find parameter is passed by read-only reference, for find types
    /// whose parameter is a blob, such as CertFindSha1Hash.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern IntPtr CertFindCertificateInStoreByBlob(IntPtr store, uint encodingType, uint findFlags, uint findType,
        in DataBlob findParameter, IntPtr previousContext);


    /// <summary>
    /// previousChainContext works like the previous context in CertFindCertificateInStore: passing
    /// it continues the search and releases it.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindChainInStore", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern IntPtr CertFindChainInStore(IntPtr store, uint encodingType, uint findFlags, uint findType, IntPtr findParameter,
        IntPtr previousChainContext);
    

    /// <summary>
    /// Compares two certificate info pointers by issuer and serial number.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertCompareCertificate", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern bool CertCompareCertificate(uint encodingType, IntPtr certificateInfo1, IntPtr certificateInfo2);
    

    [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern bool CertFreeCertificateContext(IntPtr certificateContext);
    

    /// <summary>
    /// Increments the context's reference count, so each duplicate needs its own
    /// CertFreeCertificateContext.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern IntPtr CertDuplicateCertificateContext(IntPtr certificateContext);
    

    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateStore", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern IntPtr CertDuplicateStore(IntPtr store);
    

    [DllImport("crypt32.dll", EntryPoint = "CertOpenStore", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern IntPtr CertOpenStore(IntPtr storeProvider, uint encodingType, IntPtr cryptProvider, uint flags, IntPtr parameter);


    /// <summary>
    /// Call with data set to zero to learn dataLength, then call again with a buffer of that size.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CertGetCertificateContextProperty(IntPtr certificateContext, uint propertyId, IntPtr data, ref uint dataLength);


    [DllImport("crypt32.dll", EntryPoint = "CertOpenSystemStoreW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr CertOpenSystemStore(IntPtr cryptProvider, IntPtr subsystemProtocol);


    /// <summary>
    /// flags is both input and output: the caller sets the checks to perform, and the API clears
    /// each flag whose check passed.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertGetIssuerCertificateFromStore", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern IntPtr CertGetIssuerCertificateFromStore(IntPtr store, IntPtr subjectContext, IntPtr previousIssuerContext, ref uint flags);
    

    /// <summary>
    /// On success, cryptProvider and keySpec receive the provider handle and whether the key is for
    /// exchange (1) or signature (2).
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireCertificatePrivateKey(IntPtr certificateContext, uint flags, IntPtr reserved, ref IntPtr cryptProvider,
    ref uint keySpec, IntPtr callerFreeProvider);

    /// <summary>
    /// structType is either a pointer to an OID string or a small integer identifier such as
    /// StructureTypeA or StructureTypeB.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern bool CryptEncodeObject(uint encodingType, IntPtr structType, IntPtr structInfo, IntPtr encoded,
        ref uint encodedLength);


    [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern bool CryptDecodeObject(uint encodingType, IntPtr structType, IntPtr encoded, uint encodedLength, uint flags,
        IntPtr structInfo, ref uint structInfoLength);
    
    /// <summary>
    /// Uses the two-call pattern with MessageEncoding (0x10001, X.509 plus PKCS#7). The first call,
    /// with a null buffer, stores the needed size in num. The method then allocates num + 1 bytes
    /// and calls again, which fills the buffer and sets num to the actual length. It returns the
    /// encoded bytes or throws Win32Exception; the finally block frees the native buffer on both
    /// paths.
    /// </summary>
    public static byte[] EncodeObject(IntPtr structInfo, IntPtr structType)
    {
        byte[] result = null;
        IntPtr intPtr = IntPtr.Zero;
        uint num = 0u;
        try
        {
            if (!CryptEncodeObject(NativeMethods.MessageEncoding, structType, structInfo, intPtr, ref num))
            {
                // The parameterless Win32Exception takes its code from the last Win32 error, which
                // is recorded because the import sets SetLastError.
                throw new Win32Exception();
            }
            intPtr = Marshal.AllocHGlobal((int)num + 1);
            if (!CryptEncodeObject(NativeMethods.MessageEncoding, structType, structInfo, intPtr, ref num))
            {
                throw new Win32Exception();
            }
            // num now holds the length written by the second call, which can be smaller than the
            // first estimate, so exactly that many bytes are copied.
            byte[] array = new byte[(int)num];
            Marshal.Copy(intPtr, array, 0, array.Length);
            result = array;
        }
        finally
        {
            if (intPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(intPtr);
                intPtr = IntPtr.Zero;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the number of UTF-16 characters including the terminating null. With buffer set to
    /// zero it returns the required length, so an empty name yields 1.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertNameToStrW", SetLastError=true, CharSet=CharSet.Unicode)]
    public static extern uint CertNameToStr(uint encodingType, IntPtr name, uint stringType, IntPtr buffer, uint bufferLength);



    /// <summary>
    /// Call with signedBlob set to null to get the needed length, then again with an array of that
    /// size; signedBlobLength then holds the bytes actually written. When detachedSignature is
    /// true, the content is left out of the blob.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptSignMessage", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptSignMessage(ref SignMessageParameters parameters, bool detachedSignature, uint toBeSignedCount,
        IntPtr[] toBeSigned, uint[] toBeSignedSizes,
        [In, Out] byte[] signedBlob, ref uint signedBlobLength);

    /// <summary>
    /// Uses the same two-call sizing as CryptSignMessage, through encryptedBlob and
    /// encryptedBlobLength.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptEncryptMessage", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern bool CryptEncryptMessage(ref EncryptMessageParameters parameters, uint recipientCount, IntPtr[] recipientCertificates,
        byte[] toBeEncrypted, uint toBeEncryptedLength, [In, Out] byte[] encryptedBlob, ref uint encryptedBlobLength);

    /// <summary>
    /// Strings are marshalled as ANSI for the A entry point; a null container selects the default
    /// container.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", SetLastError=true, CharSet=CharSet.Ansi)]
    public static extern bool CryptAcquireContextAnsi(ref IntPtr cryptProvider, string container, string provider, uint providerType, uint flags);
        
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError=true, CharSet=CharSet.Unicode)]
    public static extern bool CryptAcquireContextUnicode(ref IntPtr cryptProvider, IntPtr container, IntPtr provider, uint providerType, uint flags);
    
    [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern bool CryptReleaseContext(IntPtr cryptProvider, uint flags);


    /// <summary>
    /// The hash handle must be released with CryptDestroyHash. CalgSha256 needs a provider of type
    /// ProviderRsaAes (24); ProviderRsaFull does not support it.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptCreateHash(IntPtr cryptProvider, uint algorithmId, IntPtr key, uint flags, ref IntPtr hash);

    /// <summary>
    /// Two imports of the same entry point, one taking a native pointer and one taking a managed
    /// array; dataLength must not exceed the bytes available.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptHashData", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptHashDataPointer(IntPtr hash, IntPtr data, uint dataLength, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CryptHashData", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptHashData(IntPtr hash, byte[] data, uint dataLength, uint flags);


    /// <summary>
    /// Pass zero for signature to learn signatureLength, then call again with a buffer of that
    /// size.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptSignHash", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptSignHash(IntPtr hash, uint keySpec, IntPtr description, uint flags,
        IntPtr signature, ref uint signatureLength);


    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptDestroyHash(IntPtr hash);


    /// <summary>
    /// Pass a null data array to get the needed dataLength first.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern bool CryptGetHashParam(IntPtr hash, uint parameter, byte[] data, ref uint dataLength, uint flags);
    

    /// <summary>
    /// Key handles are UIntPtr throughout: CryptImportKey, CryptGetUserKey and CryptExportKey
    /// produce or take them, and they are released here.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern bool CryptDestroyKey(UIntPtr key);
    
    [DllImport("advapi32.dll", EntryPoint = "CryptImportKey", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool CryptImportKey(IntPtr cryptProvider, byte[] data, uint dataLength, UIntPtr publicKey, uint flags, ref UIntPtr key);
 
    [DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern bool CryptGetUserKey(IntPtr cryptProvider, uint keySpec, ref UIntPtr userKey);


    /// <summary>
    /// Pass a null data array to get dataLength, then call again with an array of that size.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptExportKey", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern bool CryptExportKey(UIntPtr key, UIntPtr exportKey, uint blobType, uint flags, [In, Out] byte[] data, ref uint dataLength);
    

    /// <summary>
    /// CharSet.Auto means Unicode on Windows, so the strings marshal as UTF-16 to match the W entry
    /// point.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern bool CryptAcquireContext(ref IntPtr cryptProvider, string container, string provider, uint providerType, uint flags);
    
    /// <summary>
    /// Returns the error saved by the most recent SetLastError import on this thread, so call it
    /// right after the failing call and before any other interop.
    /// </summary>
    public static int GetLastWin32Error()
    {
        return Marshal.GetLastWin32Error();
    }
    #endregion
    

    #region Crypt32
    public static readonly uint X509Name = 7u;

    /// <summary>
    /// Key flags that can be combined with OR: CryptExportable is 1 and CryptUserProtected is 2.
    /// </summary>
    public static readonly uint CryptExportable = 1u;

    public static readonly uint CryptUserProtected = 2u;

    /// <summary>
    /// Flags for CryptAcquireContext: CryptNewKeySet (8) creates a container, CryptDeleteKeySet
    /// (16) removes one, and CryptMachineKeySet (32) uses machine-wide rather than per-user
    /// storage.
    /// </summary>
    public static readonly uint CryptNewKeySet = 8u;

    public static readonly uint CryptMachineKeySet = 32u;

    public static readonly uint CryptUserKeySet = 4096u;

    /// <summary>
    /// 0xF0000000 requests a context with no persisted key container, so it is used with a null
    /// container name.
    /// </summary>
    public static readonly uint CryptVerifyContext = 4026531840u;

    public static readonly uint ProviderRsaFull = 1u;

    public static readonly uint KeySpecSignature = 2u;

    public static readonly uint KeySpecExchange = 1u;

    public static readonly uint Pkcs7AsnEncoding = 65536u;

    /// <summary>
    /// 65537 is Pkcs7AsnEncoding (0x10000) combined with X509AsnEncoding (1).
    /// </summary>
    public static readonly uint MessageEncoding = 65537u;

    public static readonly uint X509AsnEncoding = 1u;

    public static readonly string HashOid = dblabat.zxaaqwex(31755);

    public static readonly uint ProviderRsaAes = 24u;

    public static readonly string SecondHashOid = dblabat.zxaaqwex(31862);

    public static readonly uint CertFindAny = 0u;

    /// <summary>
    /// Find types built from a comparison code shifted left by 16 and combined with an info flag;
    /// for example, 524295 is 0x80007.
    /// </summary>
    public static readonly uint CertFindSubjectString = 524295u;

    public static readonly uint CertFindSha1Hash = 65536u;

    public static readonly uint CertFindSubjectName = 131079u;

    /// <summary>
    /// Declared as int, unlike the neighbouring uint flags, so it must be cast before being
    /// combined with them.
    /// </summary>
    public static readonly int CertStoreOpenExistingFlag = 16384;

    public static readonly uint CertStoreReadOnlyFlag = 32768u;

    public static readonly uint CertStoreProviderMemory = 2u;

    public static readonly uint CryptDeleteKeySet = 16u;

    /// <summary>
    /// 0x80090004 as an unsigned value; compare it with the last Win32 error cast to uint.
    /// </summary>
    public static readonly uint BadLengthError = 2148081668u;

    /// <summary>
    /// ALG_ID values for CryptCreateHash: 0x800C for SHA-256 and 0x8003 for MD5.
    /// </summary>
    public static readonly uint CalgSha256 = 32780u;

    public static readonly uint CalgMd5 = 32771u;

    /// <summary>
    /// These strings, like HashOid and SecondHashOid, are computed once during static
    /// initialization by calling dblabat.zxaaqwex with the given numbers. An exception there
    /// surfaces as a TypeInitializationException on first use of NativeMethods.
    /// </summary>
    public static readonly string Literal01 = dblabat.zxaaqwex(30566);

    public static readonly string Literal02 = dblabat.zxaaqwex(28807);

    public static readonly string Literal03 = dblabat.zxaaqwex(28826);

    public static readonly string Literal04 = dblabat.zxaaqwex(28906);

    public static readonly string Literal05 = dblabat.zxaaqwex(28685);

    public static readonly string Literal06 = dblabat.zxaaqwex(28772);

    public static readonly string Literal07 = dblabat.zxaaqwex(28754);

    public static readonly string Literal08 = dblabat.zxaaqwex(28925);

    public static readonly string Literal09 = dblabat.zxaaqwex(28880);

    public static readonly string Literal10 = dblabat.zxaaqwex(28894);

    public static readonly string Literal11 = dblabat.zxaaqwex(31901);

    public static readonly string Literal12 = dblabat.zxaaqwex(31993);

    public static readonly string Literal13 = dblabat.zxaaqwex(31952);

    public static readonly string Literal14 = dblabat.zxaaqwex(30535);

    public static readonly string Literal15 = dblabat.zxaaqwex(30556);

    public static readonly string Literal16 = dblabat.zxaaqwex(28849);

    public static readonly string Literal17 = dblabat.zxaaqwex(28728);

    /// <summary>
    /// Integer structure identifiers passed as the structType pointer; CryptoAPI treats pointer
    /// values below 0x10000 as predefined identifiers rather than string addresses.
    /// </summary>
    public static readonly IntPtr StructureTypeA = new IntPtr(75);

    public static readonly IntPtr StructureTypeB = new IntPtr(76);

    /// <summary>
    /// IdChoice values for CertId, which select the CertIdValue view.
    /// </summary>
    public static readonly uint CertIdKeyIdentifier = 2u;

    public static readonly uint CertIdSha1Hash = 3u;

    public static readonly uint CertIdIssuerSerialNumber = 1u;

    /// <summary>
    /// The RecipientChoice value that makes RecipientValue.KeyTransport the active field.
    /// </summary>
    public static readonly uint KeyTransportRecipient = 1u;
    #endregion
}
