/// <summary>
/// Declares the Windows interop surface for certificate, message-encoding, CryptoAPI key and DNS
/// calls. Sequential structs mirror native layouts so they can be marshalled or overlaid on native
/// memory, and explicit-layout structs overlay native unions at fixed byte offsets. Static readonly
/// fields hold the numeric flags and strings passed into these calls, and the static constructor
/// sets every one of them before any member of the class is first used. The DllImport declarations
/// record the last Win32 error, which GetLastError or a parameterless Win32Exception then reads.
/// EncodeObject wraps CryptEncodeObject in the size-query, allocate, fill pattern and frees the
/// native buffer on every path.
/// </summary>
internal class NativeMethods
{
		/// <summary>
		/// Length and pointer to native bytes: Size counts the bytes at Data, and the struct owns
		/// nothing, so whoever allocated Data must free it.
		/// </summary>
		public struct CryptBlob
		{
			public uint Size;
			public nint Data;
		}
		/// <summary>
		/// Same two-field shape as CryptBlob; PFXImportCertStore takes it by ref and the blob
		/// overload of CertFindCertificateInStore takes it with in, so native code receives the
		/// struct's address.
		/// </summary>
		public struct DataBlob
		{
			public uint Size;
			public nint Data;
		}
		/// <summary>
		/// Byte count and pointer like the blobs above, but with a signed int Size; CertInfo and
		/// the certificate identifier structs embed it for names, serial numbers and key
		/// identifiers.
		/// </summary>
		public struct SizedBuffer
		{
			public int Size;
			public nint Data;
		}
		/// <summary>
		/// ObjectId points to a native string and Values to ValueCount native entries, which must
		/// stay allocated while native code reads the attribute.
		/// </summary>
		public struct CryptAttribute
		{
			public nint ObjectId;
			public uint ValueCount;
			public nint Values;
		}
		/// <summary>
		/// With no StructLayout attribute the struct is sequential with the default ANSI character
		/// set, so ObjectId is marshalled as a pointer to a single-byte string; Parameters carries
		/// any encoded algorithm parameters.
		/// </summary>
		public struct AlgorithmIdentifier
		{
			public string ObjectId;
			public CryptBlob Parameters;
		}
		/// <summary>
		/// Field order must match the native signing parameter block exactly; Size should hold the
		/// marshalled size of this struct so native code can tell whether the trailing
		/// HashEncryptionAlgorithm fields are present, and each count sits just before the pointer
		/// it sizes.
		/// </summary>
		public struct SignMessageParameters
		{
			public uint Size;
			public uint MessageEncodingType;
			/// <summary>
			/// A native certificate context such as one returned by CertFindCertificateInStore; it
			/// must stay open until CryptSignMessage returns.
			/// </summary>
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
		/// Its own ObjectId followed by the hash that the mask generator uses, in native order.
		/// </summary>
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
		/// Nested in native order: hash, then mask generation, then source algorithm; this is the
		/// layout that RsaOaepParametersType identifies to CryptEncodeObject and CryptDecodeObject.
		/// </summary>
		public struct RsaesOaepParameters
		{
			private AlgorithmIdentifier hashAlgorithm;
			private MaskGenAlgorithm maskGenAlgorithm;
			private PSourceAlgorithm pSourceAlgorithm;
		}
		/// <summary>
		/// Passed by ref to CryptEncryptMessage; Size is set to the marshalled struct size, and
		/// ContentEncryptionAlgorithm names the bulk cipher by object identifier.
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
		/// <summary>
		/// Issuer name and serial number together identify one certificate; CharSet.Auto has no
		/// effect here because the struct holds no strings.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout (System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		public struct IssuerSerialNumber
		{
			public SizedBuffer Issuer;
			public SizedBuffer SerialNumber;
		}
		/// <summary>
		/// All three members start at byte 0, so the union is as large as IssuerSerialNumber and
		/// writing one member overwrites the others; CertId.IdChoice tells native code which view
		/// to read.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout (System.Runtime.InteropServices.LayoutKind.Explicit, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		internal struct CertIdUnion
		{
			[System.Runtime.InteropServices.FieldOffset (0)]
			internal IssuerSerialNumber IssuerSerialNumber;
			[System.Runtime.InteropServices.FieldOffset (0)]
			internal SizedBuffer KeyId;
			[System.Runtime.InteropServices.FieldOffset (0)]
			internal SizedBuffer HashId;
		}
		/// <summary>
		/// Tagged union: IdChoice must match the member written into Value, or native code reads
		/// the overlaid bytes as the wrong kind of identifier.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout (System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		public struct CertId
		{
			public uint IdChoice;
			public CertIdUnion Value;
		}
		/// <summary>
		/// Input to CryptMsgOpenToEncode for an enveloped message; each count sits before its
		/// pointer, and RecipientCount gives the number of entries in whichever recipient array is
		/// filled.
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
		/// <summary>
		/// RecipientChoice selects which pointer in Value is meaningful; each pointer addresses a
		/// separate native recipient struct, such as a KeyTransRecipientEncodeInfo.
		/// </summary>
		public struct RecipientEncodeInfo
		{
			public uint RecipientChoice;
			public RecipientEncodeInfoUnion Value;
		}
		/// <summary>
		/// The three pointers share offset 0, so the union is one pointer wide and only the member
		/// named by RecipientChoice is read.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout (System.Runtime.InteropServices.LayoutKind.Explicit)]
		public struct RecipientEncodeInfoUnion
		{
			[System.Runtime.InteropServices.FieldOffset (0)]
			public nint KeyTransport;
			[System.Runtime.InteropServices.FieldOffset (0)]
			public nint KeyAgreement;
			[System.Runtime.InteropServices.FieldOffset (0)]
			public nint MailList;
		}
		/// <summary>
		/// RecipientPublicKey with KeyEncryptionAlgorithm encrypts the content key for this
		/// recipient, and RecipientId lets the receiver find the matching certificate.
		/// </summary>
		public struct KeyTransRecipientEncodeInfo
		{
			public uint Size;
			public AlgorithmIdentifier KeyEncryptionAlgorithm;
			public nint KeyEncryptionAuxInfo;
			public nuint CryptProvider;
			public BitBlob RecipientPublicKey;
			public CertId RecipientId;
		}
		/// <summary>
		/// Matches the data CertGetCertificateContextProperty returns for KeyProvInfoPropId;
		/// ContainerName and ProviderName are pointers to UTF-16 strings, so read them while that
		/// returned buffer is still allocated, and KeySpec holds KeyExchange or SignatureKey.
		/// </summary>
		public struct KeyProviderInfo
		{
			public nint ContainerName;
			public nint ProviderName;
			public uint ProviderType;
			public uint Flags;
			public uint ProviderParameterCount;
			public nint ProviderParameters;
			public uint KeySpec;
		}
		/// <summary>
		/// Count gives how many entries Items addresses; Size comes first, as in the other
		/// parameter blocks.
		/// </summary>
		public struct ParameterBlock
		{
			public uint Size;
			public nint Handle;
			public uint Count;
			public nint Items;
			public nint Extra;
		}
		/// <summary>
		/// Mirrors a decoded certificate body: version, serial, signature algorithm, issuer,
		/// validity window, subject, public key, unique ids, then ExtensionCount entries at
		/// Extensions.
		/// </summary>
		public struct CertInfo
		{
			public uint Version;
			public SizedBuffer SerialNumber;
			public AlgorithmIdentifier SignatureAlgorithm;
			public SizedBuffer Issuer;
			public FileTime NotBefore;
			public FileTime NotAfter;
			public SizedBuffer Subject;
			public PublicKeyInfo SubjectPublicKeyInfo;
			public BitBlob IssuerUniqueId;
			public BitBlob SubjectUniqueId;
			public uint ExtensionCount;
			public nint Extensions;
		}
		/// <summary>
		/// Size counts bytes at Data and UnusedBits gives the padding bits in the last byte, so a
		/// 2-byte blob with UnusedBits 3 carries 13 significant bits.
		/// </summary>
		public struct BitBlob
		{
			public int Size;
			public nint Data;
			public uint UnusedBits;
		}
		/// <summary>
		/// A 64-bit count of 100-nanosecond intervals since 1601 split into halves; rebuild it as
		/// ((ulong)High &lt;&lt; 32) | Low, so High 1 and Low 0 give 4294967296.
		/// </summary>
		public struct FileTime
		{
			public uint Low;
			public uint High;
		}
		/// <summary>
		/// Algorithm names the key type and PublicKey holds the encoded key bits;
		/// CertInfo.SubjectPublicKeyInfo uses this type.
		/// </summary>
		public struct PublicKeyInfo
		{
			public AlgorithmIdentifier Algorithm;
			public BitBlob PublicKey;
		}
		/// <summary>
		/// Only the first three fields of a DNS record for 8-byte pointers, enough to follow Next
		/// and check Name and Type; the offsets match DnsRecord64.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout (System.Runtime.InteropServices.LayoutKind.Explicit)]
		private struct DnsRecordHeader64
		{
			[System.Runtime.InteropServices.FieldOffset (0)]
			public nint Next;
			[System.Runtime.InteropServices.FieldOffset (8)]
			public nint Name;
			[System.Runtime.InteropServices.FieldOffset (16)]
			public short Type;
		}
		/// <summary>
		/// Same prefix for 4-byte pointers: Next at 0, Name at 4 and Type at 8, matching
		/// DnsRecord32.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout (System.Runtime.InteropServices.LayoutKind.Explicit)]
		private struct DnsRecordHeader32
		{
			[System.Runtime.InteropServices.FieldOffset (0)]
			public nint Next;
			[System.Runtime.InteropServices.FieldOffset (4)]
			public nint Name;
			[System.Runtime.InteropServices.FieldOffset (8)]
			public short Type;
		}
		/// <summary>
		/// Full record for 8-byte pointers: a 32-byte header of two pointers, Type, DataLength,
		/// Flags, Ttl and Reserved, then a data area at 32 read according to Type, so Address,
		/// NameHost, StringCount, MailExchange and Target share that offset and only one view is
		/// valid per record.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout (System.Runtime.InteropServices.LayoutKind.Explicit)]
		private struct DnsRecord64
		{
			[System.Runtime.InteropServices.FieldOffset (0)]
			public nint Next;
			[System.Runtime.InteropServices.FieldOffset (8)]
			public nint Name;
			[System.Runtime.InteropServices.FieldOffset (16)]
			public short Type;
			/// <summary>
			/// Size in bytes of the type-specific data that starts at offset 32.
			/// </summary>
			[System.Runtime.InteropServices.FieldOffset (18)]
			public short DataLength;
			[System.Runtime.InteropServices.FieldOffset (20)]
			public uint Flags;
			[System.Runtime.InteropServices.FieldOffset (24)]
			public uint Ttl;
			[System.Runtime.InteropServices.FieldOffset (28)]
			public uint Reserved;
			/// <summary>
			/// A record: the IPv4 address packed into four bytes.
			/// </summary>
			[System.Runtime.InteropServices.FieldOffset (32)]
			public uint Address;
			/// <summary>
			/// CName record: pointer to the UTF-16 name the alias points at.
			/// </summary>
			[System.Runtime.InteropServices.FieldOffset (32)]
			public nint NameHost;
			[System.Runtime.InteropServices.FieldOffset (32)]
			public uint StringCount;
			/// <summary>
			/// Strings is at 40, after the 4-byte count and 4 bytes of padding, 8-aligned on 64-bit.
			/// </summary>
			[System.Runtime.InteropServices.FieldOffset (40)]
			public nint Strings;
			/// <summary>
			/// MX record: pointer to the exchanger host name, with its preference and two padding
			/// bytes at 40 and 42.
			/// </summary>
			[System.Runtime.InteropServices.FieldOffset (32)]
			public nint MailExchange;
			[System.Runtime.InteropServices.FieldOffset (40)]
			public ushort MailPreference;
			[System.Runtime.InteropServices.FieldOffset (42)]
			public ushort MailPad;
			/// <summary>
			/// Srv record: pointer to the target host, then Priority, Weight and Port at 40, 42 and
			/// 44; a port above 32767 reads negative from the signed short unless cast to ushort.
			/// </summary>
			[System.Runtime.InteropServices.FieldOffset (32)]
			public nint Target;
			[System.Runtime.InteropServices.FieldOffset (40)]
			public short Priority;
			[System.Runtime.InteropServices.FieldOffset (42)]
			public short Weight;
			[System.Runtime.InteropServices.FieldOffset (44)]
			public short Port;
			[System.Runtime.InteropServices.FieldOffset (46)]
			public short ServicePad;
		}
		/// <summary>
		/// Same record for 4-byte pointers: the header shrinks to 24 bytes, so every data view
		/// starts at 24.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout (System.Runtime.InteropServices.LayoutKind.Explicit)]
		private struct DnsRecord32
		{
			[System.Runtime.InteropServices.FieldOffset (0)]
			public nint Next;
			[System.Runtime.InteropServices.FieldOffset (4)]
			public nint Name;
			[System.Runtime.InteropServices.FieldOffset (8)]
			public short Type;
			[System.Runtime.InteropServices.FieldOffset (10)]
			public short DataLength;
			[System.Runtime.InteropServices.FieldOffset (12)]
			public uint Flags;
			[System.Runtime.InteropServices.FieldOffset (16)]
			public uint Ttl;
			[System.Runtime.InteropServices.FieldOffset (20)]
			public uint Reserved;
			[System.Runtime.InteropServices.FieldOffset (24)]
			public uint Address;
			[System.Runtime.InteropServices.FieldOffset (24)]
			public nint NameHost;
			[System.Runtime.InteropServices.FieldOffset (24)]
			public uint StringCount;
			/// <summary>
			/// Pointers need only 4-byte alignment here, so Strings follows the 4-byte StringCount
			/// directly at 28 with no padding.
			/// </summary>
			[System.Runtime.InteropServices.FieldOffset (28)]
			public nint Strings;
			[System.Runtime.InteropServices.FieldOffset (24)]
			public nint MailExchange;
			[System.Runtime.InteropServices.FieldOffset (28)]
			public ushort MailPreference;
			[System.Runtime.InteropServices.FieldOffset (30)]
			public ushort MailPad;
			[System.Runtime.InteropServices.FieldOffset (24)]
			public nint Target;
			/// <summary>
			/// Srv fields follow the 4-byte Target pointer at 28, 30 and 32, with ServicePad at 34.
			/// </summary>
			[System.Runtime.InteropServices.FieldOffset (28)]
			public short Priority;
			[System.Runtime.InteropServices.FieldOffset (30)]
			public short Weight;
			[System.Runtime.InteropServices.FieldOffset (32)]
			public short Port;
			[System.Runtime.InteropServices.FieldOffset (34)]
			public short ServicePad;
		}
		/// <summary>
		/// Return codes of DnsQuery_W: Success is 0 and each error is 9000 plus the DNS response
		/// code of the same name, so a name-error reply, code 3, arrives as 9003.
		/// </summary>
		private enum DnsStatus
		{
			Success,
			FormatError = 9001,
			ServerFailure = 9002,
			NameError = 9003,
			NotImplemented = 9004,
			Refused = 9005,
			DomainExists = 9006,
			RecordSetExists = 9007,
			RecordSetMissing = 9008,
			NotAuthoritative = 9009,
			NotZone = 9010,
			BadSignature = 9016,
			BadKey = 9017,
			BadTime = 9018,
		}
		/// <summary>
		/// Bit flags combined with | for DnsQuery_W; Standard sets none, and Reserved covers the
		/// top byte, -16777216 being 0xFF000000 as a signed int.
		/// </summary>
		private enum DnsQueryOptions
		{
			AcceptTruncatedResponse = 1,
			BypassCache = 8,
			DontResetTtlValues = 1048576,
			NoHostsFile = 64,
			NoLocalName = 32,
			NoNetBios = 128,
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
		/// Query types for DnsQuery_W, also compared with the Type field of returned records; the
		/// values are the DNS wire type codes.
		/// </summary>
		private enum DnsRecordType
		{
			A = 1,
			CName = 5,
			MX = 15,
			Srv = 33,
		}
		public static readonly uint AcquireKeyFlags;
		public static readonly uint Exportable;
		public static readonly uint UserProtected;
		public static readonly uint NewKeySet;
		public static readonly uint MachineKeySet;
		public static readonly uint UserKeySet;
		public static readonly uint VerifyContext;
		public static readonly uint KeyExchange;
		public static readonly uint SignatureKey;
		public static readonly uint ProviderRsaFull;
		public static readonly uint Pkcs7Encoding;
		public static readonly uint MessageEncoding;
		public static readonly uint X509Encoding;
		public static readonly string ProviderName;
		public static readonly uint ProviderRsaAes;
		public static readonly string AesProviderName;
		public static readonly uint FindAny;
		public static readonly uint FindSubjectString;
		public static readonly uint FindSha1Hash;
		public static readonly uint FindSubjectName;
		public static readonly int OpenExistingFlag;
		public static readonly uint ReadOnlyFlag;
		public static readonly uint KeyProvInfoPropId;
		public static readonly uint DeleteKeySet;
		public static readonly uint ErrorNotFound;
		public static readonly uint HashSha256;
		public static readonly uint HashMd5;
		public static readonly string Identifier01;
		public static readonly string Identifier02;
		public static readonly string Identifier03;
		public static readonly string Identifier04;
		public static readonly string Identifier05;
		public static readonly string Identifier06;
		public static readonly string Identifier07;
		public static readonly string Identifier08;
		public static readonly string Identifier09;
		public static readonly string Identifier10;
		public static readonly string Identifier11;
		public static readonly string Identifier12;
		public static readonly string Identifier13;
		public static readonly string Identifier14;
		public static readonly string Identifier15;
		public static readonly string Identifier16;
		public static readonly string Identifier17;
		public static readonly nint RsaPssParametersType;
		public static readonly nint RsaOaepParametersType;
		public static readonly uint OidNameString;
		public static readonly uint X500NameString;
		public static readonly uint SimpleNameString;
		public static readonly uint FreeRecordList;
		/// <summary>
		/// Runs once before the first use of any static member, so every field is set before an
		/// import relies on it; the numbers are Windows CryptoAPI constants and the strings come
		/// from kfkkeru.zkqothuf.
		/// </summary>
		static NativeMethods ()
		{
			// 7 is the low three bits, 1, 2 and 4, so this one value stands for three flags at
			// once.
			AcquireKeyFlags = 7u;
			Exportable = 1u;
			UserProtected = 2u;
			NewKeySet = 8u;
			MachineKeySet = 32u;
			UserKeySet = 4096u;
			// 4026531840 is 0xF0000000, the top four bits of the flags word.
			VerifyContext = 4026531840u;
			KeyExchange = 1u;
			SignatureKey = 2u;
			ProviderRsaFull = 1u;
			Pkcs7Encoding = 65536u;
			// 65537 is Pkcs7Encoding | X509Encoding, 65536 + 1, so one value requests both
			// encodings, as EncodeObject does.
			MessageEncoding = 65537u;
			X509Encoding = 1u;
			// Provider names are produced at run time by kfkkeru.zkqothuf from the given number,
			// not written as literals.
			ProviderName = kfkkeru.zkqothuf(39747);
			ProviderRsaAes = 24u;
			AesProviderName = kfkkeru.zkqothuf(39788);
			FindAny = 0u;
			// Find types put a compare kind in the upper 16 bits and an info field in the lower:
			// 524295 is 0x80007 and 131079 is 0x20007, sharing low part 7.
			FindSubjectString = 524295u;
			// 65536 is 0x10000, with no info field; with this type pvPara is a DataBlob holding
			// the hash, passed through the in overload.
			FindSha1Hash = 65536u;
			FindSubjectName = 131079u;
			// OpenExistingFlag is int while its neighbours are uint, so combining it with them
			// needs a cast.
			OpenExistingFlag = 16384;
			ReadOnlyFlag = 32768u;
			KeyProvInfoPropId = 2u;
			DeleteKeySet = 16u;
			// 2148081668 is 0x80092004; compare it with the unsigned error value, since as an int
			// it would be negative.
			ErrorNotFound = 2148081668u;
			// Algorithm identifiers for CryptCreateHash: 32780 is 0x800C and 32771 is 0x8003.
			HashSha256 = 32780u;
			HashMd5 = 32771u;
			// Seventeen strings, each produced at run time by kfkkeru.zkqothuf from its own
			// number.
			Identifier01 = kfkkeru.zkqothuf(40186);
			Identifier02 = kfkkeru.zkqothuf(37252);
			Identifier03 = kfkkeru.zkqothuf(37273);
			Identifier04 = kfkkeru.zkqothuf(40146);
			Identifier05 = kfkkeru.zkqothuf(36917);
			Identifier06 = kfkkeru.zkqothuf(36948);
			Identifier07 = kfkkeru.zkqothuf(36972);
			Identifier08 = kfkkeru.zkqothuf(37027);
			Identifier09 = kfkkeru.zkqothuf(37073);
			Identifier10 = kfkkeru.zkqothuf(37048);
			Identifier11 = kfkkeru.zkqothuf(39473);
			Identifier12 = kfkkeru.zkqothuf(39703);
			Identifier13 = kfkkeru.zkqothuf(39724);
			Identifier14 = kfkkeru.zkqothuf(37088);
			Identifier15 = kfkkeru.zkqothuf(37115);
			Identifier16 = kfkkeru.zkqothuf(36878);
			Identifier17 = kfkkeru.zkqothuf(34037);
			// Predefined structure types passed as small integers in pointer form, which is why
			// the structType parameters of CryptEncodeObject and CryptDecodeObject are nint rather
			// than string.
			RsaPssParametersType = new System.IntPtr(75);
			RsaOaepParametersType = new System.IntPtr(76);
			// dwStrType values for CertNameToStrW choosing the output format of a name: simple 1,
			// OID 2, X.500 3.
			OidNameString = 2u;
			X500NameString = 3u;
			SimpleNameString = 1u;
			// FreeType for DnsRecordListFree; 1 frees the whole list returned by DnsQuery_W.
			FreeRecordList = 1u;
		}
		/// <summary>
		/// The returned handle takes content through CryptMsgUpdate with fFinal set on the last
		/// piece, yields results through CryptMsgGetParam, and is released with CryptMsgClose.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern nint CryptMsgOpenToEncode(uint dwMsgEncodingType, uint dwFlags, uint dwMsgType, nint pvMsgEncodeInfo, nint pszInnerContentObjID, nint pStreamInfo);
		/// <summary>
		/// Predicts the encoded size for the same arguments as CryptMsgOpenToEncode, so an output
		/// buffer can be sized before encoding.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern uint CryptMsgCalculateEncodedLength(uint dwMsgEncodingType, uint dwFlags, uint dwMsgType, nint pvMsgEncodeInfo, nint pszInnerContentObjID, uint cbData);
		[System.Runtime.InteropServices.DllImport("Crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptMsgUpdate(nint hCryptMsg, byte[] pbData, uint cbData, bool fFinal);
		/// <summary>
		/// Two-call sizing: pass zero pvData to learn the size in pcbData, allocate that much, then
		/// call again to fill; pcbData then holds the bytes written.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("Crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptMsgGetParam(nint hCryptMsg, uint dwParamType, uint dwIndex, nint pvData, ref uint pcbData);
		[System.Runtime.InteropServices.DllImport("Crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptMsgClose(nint hCryptMsg);
		/// <summary>
		/// szPassword points to a UTF-16 password and dwFlags may carry UserKeySet, MachineKeySet
		/// or Exportable; the returned store must be closed with CertCloseStore.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern nint PFXImportCertStore(ref NativeMethods.DataBlob pPFX, nint szPassword, uint dwFlags);
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CertCloseStore(nint hCertStore, uint dwFlags);
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern nint CertCreateCertificateContext(uint dwCertEncodingType, nint pbCertEncoded, uint cbCertEncoded);
		/// <summary>
		/// Searching resumes after pPrevCertContext, and passing a previous result also frees it,
		/// so loop by feeding each result back until zero is returned.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern nint CertFindCertificateInStore(nint hCertStore, uint dwCertEncodingType, uint dwFlags, uint dwType, nint pvPara, nint pPrevCertContext);
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern nint CertFindCertificateInStore(nint hCertStore, uint dwCertEncodingType, uint dwFlags, uint dwType, in NativeMethods.DataBlob pvPara, nint pPrevCertContext);
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern nint CertFindChainInStore(nint hCertStore, uint dwCertEncodingType, uint dwFlags, uint dwType, nint pvPara, nint pPrevChainContext);
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CertCompareCertificate(uint dwCertEncodingType, nint pCertId1, nint pCertId2);
		/// <summary>
		/// Each context from a find, create or duplicate call needs one matching free; duplicating
		/// adds a reference rather than copying the certificate.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CertFreeCertificateContext(nint pCertContext);
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern nint CertDuplicateCertificateContext(nint pCertContext);
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern nint CertDuplicateStore(nint hCertStore);
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern nint CertOpenStore(nint lpszStoreProvider, uint dwMsgAndCertEncodingType, nint hCryptProv, uint dwFlags, nint pvPara);
		/// <summary>
		/// Same two-call sizing as CryptMsgGetParam; with KeyProvInfoPropId the filled buffer can
		/// be read as KeyProviderInfo.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CertGetCertificateContextProperty(nint pCertContext, uint dwPropId, nint pvData, ref uint pcbData);
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
		public static extern nint CertOpenSystemStoreW(nint hProv, nint szSubSystemProtocol);
		/// <summary>
		/// pdwFlags is in and out: verification flags go in, and bits for checks that failed come
		/// back.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern nint CertGetIssuerCertificateFromStore(nint hCertStore, nint pSubjectContext, nint pPrevIssuerContext, ref uint pdwFlags);
		/// <summary>
		/// Returns the provider or key handle and its key spec; the last argument, when non-zero,
		/// points to a flag that receives whether the caller must release that handle.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptAcquireCertificatePrivateKey(nint pCert, uint dwFlags, nint pvReserved, ref nint phCryptProvOrNCryptKey, ref uint pdwKeySpec, nint pfCallerFreeProvOrNCryptKey);
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptEncodeObject(uint dwCertEncodingType, nint lpszStructType, nint pvStructInfo, nint pbEncoded, ref uint pcbEncoded);
		/// <summary>
		/// Uses the same size-then-fill pattern; the output buffer also holds data the decoded
		/// struct points into, so it must outlive any reads through those pointers.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptDecodeObject(uint dwCertEncodingType, nint lpszStructType, nint pbEncoded, uint cbEncoded, uint dwFlags, nint pvStructInfo, ref uint pcbStructInfo);
		/// <summary>
		/// Returns the character count including the terminating null; call first with psz zero and
		/// csz 0 for the count, then with a buffer of that many UTF-16 characters.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
		public static extern uint CertNameToStrW(uint dwCertEncodingType, nint pName, uint dwStrType, nint psz, uint csz);
		/// <summary>
		/// Called once with a null pbSignedBlob to get the size in pcbSignedBlob, then with an
		/// array of that size; In and Out make the marshaller copy native writes back into the
		/// managed array.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptSignMessage(ref NativeMethods.SignMessageParameters pSignPara, bool fDetachedSignature, uint cToBeSigned, nint[] rgpbToBeSigned, uint[] rgcbToBeSigned, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.Out] byte[] pbSignedBlob, ref uint pcbSignedBlob);
		[System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptEncryptMessage(ref NativeMethods.EncryptMessageParameters pEncryptPara, uint cRecipientCert, nint[] rgpRecipientCert, byte[] pbToBeEncrypted, uint cbToBeEncrypted, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.Out] byte[] pbEncryptedBlob, ref uint pcbEncryptedBlob);
		/// <summary>
		/// Three CryptAcquireContext declarations differ only in string handling: ANSI strings
		/// here, caller-built UTF-16 pointers below, and managed strings that CharSet.Auto marshals
		/// as UTF-16 in the last one.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
		public static extern bool CryptAcquireContextA(ref nint hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
		public static extern bool CryptAcquireContextW(ref nint hProv, nint szContainer, nint szProvider, uint dwProvType, uint dwFlags);
		/// <summary>
		/// Releases a handle from any CryptAcquireContext overload; hashes and keys made from it
		/// are destroyed first.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptReleaseContext(nint hProv, uint dwFlags);
		/// <summary>
		/// Creates a hash object for an algorithm such as HashSha256 or HashMd5, released with
		/// CryptDestroyHash.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptCreateHash(nint hProv, uint Algid, nint hKey, uint dwFlags, ref nint phHash);
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptHashData(nint hHash, nint pbData, uint dwDataLen, uint dwFlags);
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptHashData(nint hHash, byte[] pbData, uint dwDataLen, uint dwFlags);
		/// <summary>
		/// With pbSignature zero the call reports the length in pdwSigLen; a second call with a
		/// buffer of that size writes the signature, and dwKeySpec picks KeyExchange or
		/// SignatureKey.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptSignHash(nint hHash, uint dwKeySpec, nint sDescription, uint dwFlags, nint pbSignature, ref uint pdwSigLen);
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptDestroyHash(nint hHash);
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptGetHashParam(nint hHash, uint dwParam, byte[] pbData, ref uint pdwDataLen, uint dwFlags);
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptDestroyKey(nuint hKey);
		/// <summary>
		/// hPubKey decrypts an encrypted blob and is zero for a plain one; the new key is released
		/// with CryptDestroyKey.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptImportKey(nint hProv, byte[] pbData, uint dwDataLen, nuint hPubKey, uint dwFlags, ref nuint hKey);
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptGetUserKey(nint hProv, uint dwKeySpec, ref nuint phUserKey);
		/// <summary>
		/// Exports hKey as a blob of type dwBlobType, encrypted with hExpKey when that is non-zero,
		/// using the null-then-sized call pattern through pdwDataLen.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptExportKey(nuint hKey, nuint hExpKey, uint dwBlobType, uint dwFlags, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.Out] byte[] pbData, ref uint pdwDataLen);
		[System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		public static extern bool CryptAcquireContextW(ref nint hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);
		/// <summary>
		/// lpStr points to a UTF-16 name; on Success ppQueryResultsSet receives the head of a list
		/// linked through Next, read with DnsRecord64 or DnsRecord32 by pointer size and freed with
		/// DnsRecordListFree and FreeRecordList.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("Dnsapi", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
		private static extern int DnsQuery_W(nint lpStr, NativeMethods.DnsRecordType wType, NativeMethods.DnsQueryOptions Options, nint aipServers, ref nint ppQueryResultsSet, nint pReserved);
		[System.Runtime.InteropServices.DllImport("Dnsapi", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
		private static extern void DnsRecordListFree(nint pRecordList, int FreeType);
		/// <summary>
		/// Encodes structInfo as the structure type given by structType, asking for both encodings,
		/// and returns a managed copy; a failure in either CryptEncodeObject call becomes a
		/// Win32Exception built from the last error.
		/// </summary>
		public static byte[] EncodeObject(nint structInfo, nint structType)
		{
			nint buffer = System.IntPtr.Zero;
			uint size = 0u;
			try
			{
				// A zero buffer makes CryptEncodeObject write only the required length into size.
				if (!NativeMethods.CryptEncodeObject(NativeMethods.MessageEncoding, structType, structInfo, buffer, ref size))
				{
					throw new System.ComponentModel.Win32Exception();
				}
				// One spare byte past the reported length: a reported 300 allocates 301, while the
				// copy below still uses size.
				buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)size + 1);
				// The fill call may lower size to the exact length written, so the managed array
				// is sized from the updated value.
				if (!NativeMethods.CryptEncodeObject(NativeMethods.MessageEncoding, structType, structInfo, buffer, ref size))
				{
					throw new System.ComponentModel.Win32Exception();
				}
				// For 300 bytes written the array is 300 long; copying out lets finally free the
				// native buffer while the caller keeps the bytes.
				byte[] encoded = new byte[(int)size];
				System.Runtime.InteropServices.Marshal.Copy(buffer, encoded, 0, encoded.Length);
				return encoded;
			}
			finally
			{
				// Runs on success and on exceptions; if the first call throws, buffer is still
				// zero and nothing is freed.
				if (buffer != System.IntPtr.Zero)
				{
					System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
					buffer = System.IntPtr.Zero;
				}
			}
		}
		/// <summary>
		/// Returns the error the runtime saved after the last SetLastError import on this thread;
		/// read it straight after the failing call, before another import replaces it.
		/// </summary>
		public static int GetLastError()
		{
			return System.Runtime.InteropServices.Marshal.GetLastWin32Error();
		}
}
