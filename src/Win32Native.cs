/*
 * Declares the Win32 interop used for certificate stores, CMS signing and encryption, CryptoAPI
 * hashing and keys, and DNS lookups. It holds struct mirrors of native records, flag and OID
 * constants, and DllImport bindings to crypt32, advapi32 and Dnsapi. The structs follow native
 * layouts, so they can be marshalled into unmanaged memory, and pointers returned by native code
 * can be read with them. Every binding sets SetLastError, so GetLastError and a parameterless
 * Win32Exception report the failing call's code. EncodeObject wraps the two-call pattern that many
 * of these APIs share: first ask for the size, then fill a buffer of that size.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

internal class Win32Native
{
	/// <summary>
	/// Win32 DNS status codes are 9000 plus the DNS response code. FormatError is 9001 for RCODE 1,
	/// the following members count up to NotZone at 9010, and BadSig restarts at 9016, running
	/// through BadTime at 9018.
	/// </summary>
	private enum DnsStatus
	{
		Success,
		FormatError = 9001,
		ServerFailure,
		NameError,
		NotImplemented,
		Refused,
		YxDomain,
		YxRrSet,
		NxRrSet,
		NotAuth,
		NotZone,
		BadSig = 9016,
		BadKey,
		BadTime
	}

	/// <summary>
	/// Bit flags for the options argument of DnsQuery; they may be OR-ed together, and Standard (0)
	/// means none.
	/// </summary>
	private enum DnsQueryOptions
	{
		AcceptTruncatedResponse = 1,
		BypassCache = 8,
		DontResetTtlValues = 1048576,
		NoHostsFile = 0x40,
		NoLocalName = 0x20,
		NoNetbt = 0x80,
		NoRecursion = 4,
		NoWireQuery = 0x10,
		/// <summary>
		/// -16777216 is 0xFF000000 read as a signed int, which covers the top eight bits.
		/// </summary>
		Reserved = -16777216,
		ReturnMessage = 0x200,
		Standard = 0,
		TreatAsFqdn = 0x1000,
		UseTcpOnly = 2,
		WireOnly = 0x100
	}

	/// <summary>
	/// DNS resource record type numbers passed to DnsQuery: 15 is MX and 0x21 (33) is SRV.
	/// </summary>
	private enum DnsRecordType
	{
		A = 1,
		Cname = 5,
		Mx = 0xF,
		Srv = 0x21
	}

	/// <summary>
	/// The blob structs mirror native size-plus-pointer pairs. Data points to Size bytes of
	/// unmanaged memory, which the struct itself never frees.
	/// </summary>
	public struct CryptIntegerBlob
	{
		public uint Size;

		public IntPtr Data;
	}

	public struct CryptDataBlob
	{
		public uint Size;

		public IntPtr Data;
	}

	/// <summary>
	/// Has the same size-plus-pointer layout as the blobs above but a signed Size. It is the blob
	/// type used for names and serial numbers in CertInfo and CertIssuerSerialNumber.
	/// </summary>
	public struct CryptBlob
	{
		public int Size;

		public IntPtr Data;
	}

	public struct CryptAttribute
	{
		public IntPtr ObjectId;

		public uint ValueCount;

		public IntPtr Values;
	}

	public struct CryptAlgorithmIdentifier
	{
		/// <summary>
		/// A string field in a struct with the default CharSet marshals as an ANSI char pointer,
		/// which matches the native OID field; OIDs are plain dotted ASCII, such as OidSha256
		/// below.
		/// </summary>
		public string ObjectId;

		public CryptIntegerBlob Parameters;
	}

	public struct CryptSignMessagePara
	{
		/// <summary>
		/// Size must hold the marshalled size of this struct; the native side uses it to tell
		/// whether the trailing HashEncryptionAlgorithm and HashEncryptionAuxInfo fields are
		/// present.
		/// </summary>
		public uint Size;

		public uint MessageEncodingType;

		public IntPtr SigningCert;

		public CryptAlgorithmIdentifier HashAlgorithm;

		public IntPtr HashAuxInfo;

		public uint MessageCertCount;

		public IntPtr MessageCerts;

		public uint MessageCrlCount;

		public IntPtr MessageCrls;

		/// <summary>
		/// AuthAttrs and UnauthAttrs point to arrays of CryptAttribute, and each count must equal
		/// the number of entries in its array.
		/// </summary>
		public uint AuthAttrCount;

		public IntPtr AuthAttrs;

		public uint UnauthAttrCount;

		public IntPtr UnauthAttrs;

		public uint Flags;

		public uint InnerContentType;

		public CryptAlgorithmIdentifier HashEncryptionAlgorithm;

		public IntPtr HashEncryptionAuxInfo;
	}

	public struct CryptMaskGenAlgorithm
	{
		public string ObjectId;

		public CryptAlgorithmIdentifier HashAlgorithm;
	}

	public struct CryptPSourceAlgorithm
	{
		private string objectId;

		private CryptAlgorithmIdentifier encodingParameters;
	}

	public struct CryptRsaesOaepParameters
	{
		private CryptAlgorithmIdentifier hashAlgorithm;

		private CryptMaskGenAlgorithm maskGenAlgorithm;

		private CryptPSourceAlgorithm pSourceAlgorithm;
	}

	public struct CryptEncryptMessagePara
	{
		public uint Size;

		public uint MessageEncodingType;

		public IntPtr CryptProv;

		public CryptAlgorithmIdentifier ContentEncryptionAlgorithm;

		public IntPtr EncryptionAuxInfo;

		public uint Flags;

		public uint InnerContentType;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct CertIssuerSerialNumber
	{
		public CryptBlob Issuer;

		public CryptBlob SerialNumber;
	}

	/// <summary>
	/// The three members overlay one another at offset 0. CertId.IdChoice decides which of them the
	/// native side reads, so only the chosen member should be filled.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
	internal struct CertIdUnion
	{
		[FieldOffset(0)]
		internal CertIssuerSerialNumber IssuerSerialNumber;

		[FieldOffset(0)]
		internal CryptBlob KeyId;

		[FieldOffset(0)]
		internal CryptBlob HashId;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct CertId
	{
		public uint IdChoice;

		public CertIdUnion Value;
	}

	public struct CmsgEnvelopedEncodeInfo
	{
		public uint Size;

		public IntPtr CryptProv;

		public CryptAlgorithmIdentifier ContentEncryptionAlgorithm;

		public IntPtr EncryptionAuxInfo;

		/// <summary>
		/// Recipients and CmsRecipients are alternative recipient arrays. RecipientCount counts
		/// whichever one is set, and the other stays IntPtr.Zero.
		/// </summary>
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
	/// RecipientChoice selects which pointer in the union the native code follows.
	/// </summary>
	public struct CmsgRecipientEncodeInfo
	{
		public uint RecipientChoice;

		public CmsgRecipientUnion Recipient;
	}

	/// <summary>
	/// All three pointers share offset 0, so the union is one pointer wide.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct CmsgRecipientUnion
	{
		[FieldOffset(0)]
		public IntPtr KeyTrans;

		[FieldOffset(0)]
		public IntPtr KeyAgree;

		[FieldOffset(0)]
		public IntPtr MailList;
	}

	public struct CmsgKeyTransRecipientEncodeInfo
	{
		public uint Size;

		public CryptAlgorithmIdentifier KeyEncryptionAlgorithm;

		public IntPtr KeyEncryptionAuxInfo;

		public nuint CryptProv;

		public CryptBitBlob RecipientPublicKey;

		public CertId RecipientId;
	}

	/// <summary>
	/// Matches the native key-provider record. ContainerName and ProviderName are pointers to
	/// UTF-16 strings, not managed strings, so they are read with Marshal.PtrToStringUni.
	/// </summary>
	public struct CryptKeyProvInfo
	{
		public IntPtr ContainerName;

		public IntPtr ProviderName;

		public uint ProviderType;

		public uint Flags;

		public uint ProvParamCount;

		public IntPtr ProvParams;

		public uint KeySpec;
	}

	/// <summary>
	/// Mirrors the native certificate context that store and find functions return pointers to.
	/// CertInfo points to a record with the CertInfo layout, and CertEncoded holds CertEncodedSize
	/// bytes of the encoded certificate.
	/// </summary>
	public struct CertContext
	{
		public uint CertEncodingType;

		public IntPtr CertEncoded;

		public uint CertEncodedSize;

		public IntPtr CertInfo;

		public IntPtr CertStore;
	}

	public struct CertInfo
	{
		public uint Version;

		public CryptBlob SerialNumber;

		public CryptAlgorithmIdentifier SignatureAlgorithm;

		public CryptBlob Issuer;

		public FileTime NotBefore;

		public FileTime NotAfter;

		public CryptBlob Subject;

		public CertPublicKeyInfo SubjectPublicKeyInfo;

		public CryptBitBlob IssuerUniqueId;

		public CryptBitBlob SubjectUniqueId;

		public uint ExtensionCount;

		public IntPtr Extensions;
	}

	public struct CryptBitBlob
	{
		public int Size;

		public IntPtr Data;

		/// <summary>
		/// Count of unused low-order bits in the last byte of Data; it is 0 when the key fills
		/// whole bytes.
		/// </summary>
		public uint UnusedBits;
	}

	/// <summary>
	/// A FILETIME tick count split into halves: the value is (ulong)HighDateTime &lt;&lt; 32 |
	/// LowDateTime, which DateTime.FromFileTimeUtc converts.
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
	/// Holds only the leading fields common to every DNS record, laid out for 64-bit processes with
	/// 8-byte pointers: Next at 0, Name at 8, Type at 16. That is enough to walk the list and check
	/// each record's type.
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
	/// The 32-bit counterpart: 4-byte pointers move Name to 4 and Type to 8.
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
	/// Full 64-bit DNS record: Type 16, DataLength 18, Flags 20, Ttl 24, Reserved 28, then the data
	/// union at 32. The union members overlap there, so only read the ones that match Type.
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
		/// A record data: the IPv4 address as a 32-bit value in network byte order.
		/// </summary>
		[FieldOffset(32)]
		public uint IpAddress;

		[FieldOffset(32)]
		public IntPtr NameHost;

		[FieldOffset(32)]
		public uint StringCount;

		/// <summary>
		/// The string pointer array follows the 4-byte count but is aligned to 8 bytes, so it
		/// starts at 40, not 36.
		/// </summary>
		[FieldOffset(40)]
		public IntPtr StringArray;

		[FieldOffset(32)]
		public IntPtr NameExchange;

		/// <summary>
		/// MX preference comes right after the 8-byte exchange-name pointer, at 32 + 8 = 40.
		/// </summary>
		[FieldOffset(40)]
		public ushort Preference;

		[FieldOffset(42)]
		public ushort MxPad;

		[FieldOffset(32)]
		public IntPtr NameTarget;

		/// <summary>
		/// SRV fields follow the target pointer: Priority at 40, Weight at 42, Port at 44, then
		/// padding up to 48.
		/// </summary>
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
	/// 32-bit layout: Name at 4, Type 8, DataLength 10, Flags 12, Ttl 16, Reserved 20, and the data
	/// union at 24. Choose this struct or DnsRecord64 by IntPtr.Size.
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
		public IntPtr NameHost;

		[FieldOffset(24)]
		public uint StringCount;

		/// <summary>
		/// With 4-byte pointers no padding is needed, so the string array follows the count
		/// directly at 28.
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
	/// Blob type for CryptExportKey that exports the key pair including its private part.
	/// </summary>
	public static readonly uint PrivateKeyBlob = 7u;

	/// <summary>
	/// Flags for CryptAcquireContext and CryptImportKey; CryptExportable lets a key's private part
	/// be exported later.
	/// </summary>
	public static readonly uint CryptExportable = 1u;

	public static readonly uint CryptUserProtected = 2u;

	public static readonly uint CryptNewKeyset = 8u;

	public static readonly uint CryptMachineKeyset = 32u;

	public static readonly uint CryptUserKeyset = 4096u;

	/// <summary>
	/// 4026531840 is 0xF0000000, the verify-context flag, which gives a provider handle without a
	/// key container.
	/// </summary>
	public static readonly uint CryptVerifyContext = 4026531840u;

	/// <summary>
	/// Key specs name which key pair is meant: 1 for key exchange, 2 for signature.
	/// </summary>
	public static readonly uint AtKeyExchange = 1u;

	public static readonly uint AtSignature = 2u;

	public static readonly uint ProvRsaFull = 1u;

	public static readonly uint Pkcs7AsnEncoding = 65536u;

	/// <summary>
	/// 65537 is Pkcs7AsnEncoding (0x10000) OR-ed with X509AsnEncoding (1), so it covers both
	/// message and certificate encoding.
	/// </summary>
	public static readonly uint MessageEncoding = 65537u;

	public static readonly uint X509AsnEncoding = 1u;

	public static readonly string MsDefProv = "Microsoft Base Cryptographic Provider v1.0";

	public static readonly uint ProvRsaAes = 24u;

	public static readonly string MsEnhRsaAesProv = "Microsoft Enhanced RSA and AES Cryptographic Provider";

	public static readonly uint CertFindAny = 0u;

	/// <summary>
	/// Find types put a compare function in the high 16 bits and an info flag in the low bits.
	/// 524295 is 0x80007 (compare 8, subject 7), 131079 is 0x20007 (compare 2, subject 7), and
	/// 65536 is 0x10000 (compare 1, SHA-1).
	/// </summary>
	public static readonly uint CertFindSubjectStr = 524295u;

	public static readonly uint CertFindSha1Hash = 65536u;

	public static readonly uint CertFindSubjectName = 131079u;

	/// <summary>
	/// 0x4000 opens only a store that already exists, and 0x8000 opens it read-only.
	/// </summary>
	public static readonly int CertStoreOpenExistingFlag = 16384;

	public static readonly uint CertStoreReadOnlyFlag = 32768u;

	public static readonly uint CmsgContentParam = 2u;

	public static readonly uint CryptDeleteKeyset = 16u;

	/// <summary>
	/// 0x80092004, the HRESULT reported when a certificate or object is not found.
	/// </summary>
	public static readonly uint CryptErrorNotFound = 2148081668u;

	/// <summary>
	/// ALG_ID values are the hash class 0x8000 plus the algorithm number: 12 for SHA-256 and 3 for
	/// MD5.
	/// </summary>
	public static readonly uint CalgSha256 = 32780u;

	public static readonly uint CalgMd5 = 32771u;

	/// <summary>
	/// Dotted OIDs for content-encryption and hash algorithms, placed in
	/// CryptAlgorithmIdentifier.ObjectId.
	/// </summary>
	public static readonly string OidRc2Cbc = "1.2.840.113549.3.2";

	public static readonly string OidRc4 = "1.2.840.113549.3.4";

	public static readonly string OidDesCbc = "1.3.14.3.2.7";

	public static readonly string OidDesEde3Cbc = "1.2.840.113549.3.7";

	public static readonly string OidAes128Cbc = "2.16.840.1.101.3.4.1.2";

	public static readonly string OidAes192Cbc = "2.16.840.1.101.3.4.1.22";

	public static readonly string OidAes256Cbc = "2.16.840.1.101.3.4.1.42";

	public static readonly string OidMd5 = "1.2.840.113549.2.5";

	public static readonly string OidSha1 = "1.3.14.3.2.26";

	public static readonly string OidSha256 = "2.16.840.1.101.3.4.2.1";

	public static readonly string OidSha384 = "2.16.840.1.101.3.4.2.2";

	public static readonly string OidSha512 = "2.16.840.1.101.3.4.2.3";

	/// <summary>
	/// OIDs for RSAES-OAEP key transport, its MGF1 mask and pSpecified label source, and RSASSA-PSS
	/// signatures.
	/// </summary>
	public static readonly string OidRsaesOaep = "1.2.840.113549.1.1.7";

	public static readonly string OidMgf1 = "1.2.840.113549.1.1.8";

	public static readonly string OidPSpecified = "1.2.840.113549.1.1.9";

	public static readonly string OidRsaSsaPss = "1.2.840.113549.1.1.10";

	/// <summary>
	/// OID of the signing-time authenticated attribute.
	/// </summary>
	public static readonly string OidSigningTime = "1.2.840.113549.1.9.5";

	/// <summary>
	/// Predefined structure types for CryptEncodeObject and EncodeObject. The API accepts a small
	/// integer in place of a pointer to an OID string: 75 for PSS parameters and 76 for OAEP
	/// parameters.
	/// </summary>
	public static readonly IntPtr RsaSsaPssParameters = new IntPtr(75);

	public static readonly IntPtr RsaesOaepParameters = new IntPtr(76);

	/// <summary>
	/// String formats for CertNameToStr: 1 simple, 2 OID-keyed, 3 X.500 names.
	/// </summary>
	public static readonly uint CertOidNameStr = 2u;

	public static readonly uint CertX500NameStr = 3u;

	public static readonly uint CertSimpleNameStr = 1u;

	/// <summary>
	/// Find type for CertFindChainInStore that matches chains by issuer.
	/// </summary>
	public static readonly uint CertChainFindByIssuer = 1u;

	/// <summary>
	/// A CMS message is built in order: CryptMsgOpenToEncode, then CryptMsgUpdate with final set on
	/// the last chunk, then CryptMsgGetParam with CmsgContentParam, and finally CryptMsgClose to
	/// release it.
	/// </summary>
	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CryptMsgOpenToEncode(uint encodingType, uint flags, uint messageType, IntPtr messageEncodeInfo, IntPtr innerContentObjectId, IntPtr streamInfo);

	/// <summary>
	/// Returns an upper bound on the encoded size for dataSize bytes, or 0 on failure; it is used
	/// to size the output buffer.
	/// </summary>
	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern uint CryptMsgCalculateEncodedLength(uint encodingType, uint flags, uint messageType, IntPtr messageEncodeInfo, IntPtr innerContentObjectId, uint dataSize);

	[DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptMsgUpdate(IntPtr message, byte[] data, uint dataSize, bool final);

	/// <summary>
	/// Passing IntPtr.Zero for data returns the required size in dataSize; a second call with a
	/// buffer of that size copies the value.
	/// </summary>
	[DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptMsgGetParam(IntPtr message, uint paramType, uint index, IntPtr data, ref uint dataSize);

	[DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptMsgClose(IntPtr message);

	/// <summary>
	/// The returned store handle is released with CertCloseStore, and password points to a UTF-16
	/// string.
	/// </summary>
	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr PFXImportCertStore(ref CryptDataBlob pfx, IntPtr password, uint flags);

	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CertCloseStore(IntPtr certStore, uint flags);

	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertCreateCertificateContext(uint encodingType, IntPtr certEncoded, uint certEncodedSize);

	/// <summary>
	/// A non-zero prevCertContext resumes the search after that certificate and is freed by the
	/// call, while IntPtr.Zero starts from the first match. Each returned context is either freed
	/// with CertFreeCertificateContext or passed back in as prevCertContext.
	/// </summary>
	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertFindCertificateInStore(IntPtr certStore, uint encodingType, uint findFlags, uint findType, IntPtr findPara, IntPtr prevCertContext);

	/// <summary>
	/// Binds to the same native function as the overload above. This one passes a data blob by
	/// pointer as the find parameter.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertFindCertificateInStore(IntPtr certStore, uint encodingType, uint findFlags, uint findType, in CryptDataBlob findPara, IntPtr prevCertContext);

	/// <summary>
	/// prevChainContext works like prevCertContext: Zero starts the search, and a previous chain
	/// continues it.
	/// </summary>
	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertFindChainInStore(IntPtr certStore, uint encodingType, uint findFlags, uint findType, IntPtr findPara, IntPtr prevChainContext);

	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CertCompareCertificate(uint encodingType, IntPtr certInfo1, IntPtr certInfo2);

	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CertFreeCertificateContext(IntPtr certContext);

	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertDuplicateCertificateContext(IntPtr certContext);

	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertDuplicateStore(IntPtr certStore);

	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertOpenStore(IntPtr storeProvider, uint encodingType, IntPtr cryptProv, uint flags, IntPtr para);

	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CertGetCertificateContextProperty(IntPtr certContext, uint propertyId, IntPtr data, ref uint dataSize);

	[DllImport("crypt32.dll", EntryPoint = "CertOpenSystemStoreW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern IntPtr CertOpenSystemStore(IntPtr cryptProv, IntPtr subsystemProtocol);

	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertGetIssuerCertificateFromStore(IntPtr certStore, IntPtr subjectContext, IntPtr prevIssuerContext, ref uint flags);

	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptAcquireCertificatePrivateKey(IntPtr certContext, uint flags, IntPtr parameters, ref IntPtr cryptProv, ref uint keySpec, IntPtr callerFreeProv);

	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptEncodeObject(uint encodingType, IntPtr structType, IntPtr structInfo, IntPtr encoded, ref uint encodedSize);

	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptDecodeObject(uint encodingType, IntPtr structType, IntPtr encoded, uint encodedSize, uint flags, IntPtr structInfo, ref uint structInfoSize);

	[DllImport("crypt32.dll", EntryPoint = "CertNameToStrW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern uint CertNameToStr(uint encodingType, IntPtr name, uint strType, IntPtr result, uint resultSize);

	/// <summary>
	/// signedBlob may be null to get the required size in signedBlobSize. Call again with an array
	/// of that size; afterwards signedBlobSize holds the bytes written.
	/// </summary>
	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptSignMessage(ref CryptSignMessagePara signPara, bool detachedSignature, uint toBeSignedCount, IntPtr[] toBeSigned, uint[] toBeSignedSizes, [In][Out] byte[] signedBlob, ref uint signedBlobSize);

	/// <summary>
	/// Uses the same size-then-fill pattern as CryptSignMessage, with encryptedBlob and
	/// encryptedBlobSize.
	/// </summary>
	[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptEncryptMessage(ref CryptEncryptMessagePara encryptPara, uint recipientCount, IntPtr[] recipientCerts, byte[] toBeEncrypted, uint toBeEncryptedSize, [In][Out] byte[] encryptedBlob, ref uint encryptedBlobSize);

	/// <summary>
	/// Three bindings reach the same acquire operation. The A form takes ANSI strings, the W form
	/// takes pointers to UTF-16 strings, and the last maps the W entry point with CharSet.Auto,
	/// which marshals managed strings as UTF-16 on Windows.
	/// </summary>
	[DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
	public static extern bool CryptAcquireContextA(ref IntPtr cryptProv, string container, string provider, uint providerType, uint flags);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern bool CryptAcquireContextW(ref IntPtr cryptProv, IntPtr container, IntPtr provider, uint providerType, uint flags);

	[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptReleaseContext(IntPtr cryptProv, uint flags);

	[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptCreateHash(IntPtr cryptProv, uint algorithmId, IntPtr key, uint flags, ref IntPtr hash);

	[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptHashData(IntPtr hash, IntPtr data, uint dataSize, uint flags);

	[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptHashData(IntPtr hash, byte[] data, uint dataSize, uint flags);

	[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptSignHash(IntPtr hash, uint keySpec, IntPtr description, uint flags, IntPtr signature, ref uint signatureSize);

	[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptDestroyHash(IntPtr hash);

	[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptGetHashParam(IntPtr hash, uint paramType, byte[] data, ref uint dataSize, uint flags);

	/// <summary>
	/// Key handles in these imports are UIntPtr, unlike the IntPtr provider and hash handles, so
	/// they need variables of their own type.
	/// </summary>
	[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptDestroyKey(UIntPtr key);

	[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptImportKey(IntPtr cryptProv, byte[] data, uint dataSize, UIntPtr publicKey, uint flags, ref UIntPtr key);

	[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptGetUserKey(IntPtr cryptProv, uint keySpec, ref UIntPtr userKey);

	/// <summary>
	/// data may be null to get the size. Exporting a PrivateKeyBlob needs a key created or imported
	/// with CryptExportable.
	/// </summary>
	[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptExportKey(UIntPtr key, UIntPtr exportKey, uint blobType, uint flags, [In][Out] byte[] data, ref uint dataSize);

	[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptAcquireContext(ref IntPtr cryptProv, string container, string provider, uint providerType, uint flags);

	/// <summary>
	/// Returns 0 on success or an error code. On success, results points to a linked list of
	/// records that the caller releases with DnsRecordListFree.
	/// </summary>
	[DllImport("Dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int DnsQuery(IntPtr name, DnsRecordType type, DnsQueryOptions options, IntPtr extra, ref IntPtr results, IntPtr reserved);

	[DllImport("Dnsapi", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern void DnsRecordListFree(IntPtr recordList, int freeType);

	/// <summary>
	/// Encodes a native structure to ASN.1 bytes with the combined message encoding. The first call
	/// with no buffer reports the size, and the second writes into an unmanaged buffer of that
	/// size.
	/// </summary>
	public static byte[] EncodeObject(IntPtr structInfo, IntPtr structType)
	{
		IntPtr encoded = IntPtr.Zero;
		uint encodedSize = 0u;
		try
		{
			if (!CryptEncodeObject(MessageEncoding, structType, structInfo, encoded, ref encodedSize))
			{
				// The parameterless Win32Exception takes its code from Marshal.GetLastWin32Error,
				// which works because the binding sets SetLastError.
				throw new Win32Exception();
			}
			// One byte beyond the reported size is allocated, and the second call updates
			// encodedSize to the length actually written.
			encoded = Marshal.AllocHGlobal((int)encodedSize + 1);
			if (!CryptEncodeObject(MessageEncoding, structType, structInfo, encoded, ref encodedSize))
			{
				throw new Win32Exception();
			}
			// The copy uses encodedSize from the second call, which can be smaller than the first
			// estimate.
			byte[] result = new byte[(int)encodedSize];
			Marshal.Copy(encoded, result, 0, result.Length);
			return result;
		}
		finally
		{
			// Runs on success and on exceptions alike, so the unmanaged buffer is freed either
			// way.
			if (encoded != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(encoded);
				encoded = IntPtr.Zero;
			}
		}
	}

	/// <summary>
	/// Returns the code saved by the most recent P/Invoke on this thread that sets SetLastError.
	/// Call it right after the failing call, before any other such call overwrites it.
	/// </summary>
	public static int GetLastError()
	{
		return Marshal.GetLastWin32Error();
	}
}
