/*
 * Declares Win32 interop for CryptoAPI certificate stores, keys, hashes and PKCS #7 messages, plus
 * the DnsQuery record layouts. Callers take numeric flags and algorithm IDs from the static
 * readonly fields, fill the structs that mirror native layouts, and pass them through the
 * DllImport methods. Handles returned by open, acquire and create calls (stores, contexts,
 * providers, hashes, keys, messages) belong to the caller and go back through the matching close,
 * free, destroy or release import. Many calls use a two-step size query: call with a null buffer
 * to learn the length, allocate, then call again. Failures show up as false or IntPtr.Zero, with
 * details from GetLastWin32Error.
 */
using System;
using System.Timers;

using System.Runtime.InteropServices;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Authentication;

/// <summary>
/// Holds no instance state; every member is static, and each readonly field is assigned once in the
/// static constructor, so the values are fixed after type initialization.
/// </summary>
internal class NativeMethods
{
	/// <summary>
	/// Set to 7; CertOpenStore takes its provider as an IntPtr, so this value is wrapped as new
	/// IntPtr(StoreProviderFileName) when passed.
	/// </summary>
	public static readonly uint StoreProviderFileName;

	/// <summary>
	/// KeyExportable, UserProtected, NewKeySet, MachineKeySet and UserKeySet are bit flags (1, 2,
	/// 8, 32, 4096) meant to be OR-ed; for example MachineKeySet | KeyExportable gives 33.
	/// </summary>
	public static readonly uint KeyExportable;

	public static readonly uint UserProtected;

	public static readonly uint NewKeySet;

	public static readonly uint MachineKeySet;

	public static readonly uint UserKeySet;

	/// <summary>
	/// Equals 0xF0000000; it exceeds int.MaxValue, so it has to stay uint, and it combines with
	/// other flags by OR like the rest.
	/// </summary>
	public static readonly uint VerifyContext;

	/// <summary>
	/// KeyExchangeSpec (1) and SignatureKeySpec (2) are keySpec values for
	/// CryptAcquireCertificatePrivateKey, CryptGetUserKey and CryptSignHash.
	/// </summary>
	public static readonly uint KeyExchangeSpec;

	public static readonly uint SignatureKeySpec;

	public static readonly uint X509Encoding;

	public static readonly uint Pkcs7Encoding;

	/// <summary>
	/// Equals X509Encoding | Pkcs7Encoding, that is 1 | 65536 = 65537, for arguments that accept
	/// both certificate and message encodings at once.
	/// </summary>
	public static readonly uint X509AndPkcs7Encoding;

	/// <summary>
	/// Provider type and provider name are used as a pair in CryptAcquireContext calls; the names
	/// are resolved at type initialization and are not compile-time constants.
	/// </summary>
	public static readonly uint RsaFullProviderType;

	public static readonly string RsaFullProviderName;

	public static readonly uint RsaAesProviderType;

	public static readonly string RsaAesProviderName;

	/// <summary>
	/// In hex, FindSubjectString is 0x80007 and FindSubjectName is 0x20007, sharing the low word 7;
	/// FindSha1Hash takes a blob as its search parameter, which the in-blob overload of
	/// CertFindCertificateInStore supplies.
	/// </summary>
	public static readonly uint FindAny;

	public static readonly uint FindSubjectString;

	public static readonly uint FindSha1Hash;

	public static readonly uint FindSubjectName;

	/// <summary>
	/// OpenExistingStore (0x4000) and ReadOnlyStore (0x8000) can be OR-ed; OpenExistingStore is
	/// declared int, so it needs a cast to uint when combined with the uint flags.
	/// </summary>
	public static readonly int OpenExistingStore;

	public static readonly uint ReadOnlyStore;

	/// <summary>
	/// Passed as paramType to CryptGetHashParam to read the finished hash value; after that read
	/// the hash object accepts no more data.
	/// </summary>
	public static readonly uint HashValueParam;

	public static readonly uint DeleteKeySet;

	/// <summary>
	/// Equals 0x80092004. GetLastWin32Error returns int, so cast that result to uint before
	/// comparing: the int -2146885628 becomes 2148081668.
	/// </summary>
	public static readonly uint NotFoundError;

	/// <summary>
	/// Algorithm IDs for CryptCreateHash, 0x800C and 0x8003 in hex.
	/// </summary>
	public static readonly uint Sha256Algorithm;

	public static readonly uint Md5Algorithm;

	/// <summary>
	/// Identifier01 through Identifier17 are strings assigned in the static constructor and, like
	/// the provider names, read-only afterward.
	/// </summary>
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

	/// <summary>
	/// Passed as the structType argument of CryptEncodeObject or CryptDecodeObject; a small integer
	/// in a pointer-sized value selects a predefined structure instead of pointing to an OID
	/// string.
	/// </summary>
	public static readonly IntPtr RsaPssParametersType;

	public static readonly IntPtr RsaOaepParametersType;

	/// <summary>
	/// ContentParam (2), BareContentParam (3) and TypeParam (1) are paramType values for
	/// CryptMsgGetParam; MessageDataType (1) is a messageType value for opening or sizing a
	/// message.
	/// </summary>
	public static readonly uint ContentParam;

	public static readonly uint BareContentParam;

	public static readonly uint TypeParam;

	public static readonly uint MessageDataType;

	/// <summary>
	/// Length counts the bytes at Data; the struct owns nothing, so the memory behind Data must
	/// stay allocated or pinned until the native call that reads it returns.
	/// </summary>
	public struct DataBlob
	{
		public uint Length;

		public IntPtr Data;
	}

	public struct CryptDataBlob
	{
		public uint Length;

		public IntPtr Data;
	}

	/// <summary>
	/// Same layout as DataBlob but with a signed length; CertInfo and IssuerSerialNumber use it for
	/// data read back from native memory.
	/// </summary>
	public struct IntBlob
	{
		public int Length;

		public IntPtr Data;
	}

	/// <summary>
	/// ValueCount gives the number of blobs in the array that Values points to.
	/// </summary>
	public struct CryptAttribute
	{
		public IntPtr ObjectId;

		public uint ValueCount;

		public IntPtr Values;
	}

	/// <summary>
	/// ObjectId is a string field, so the marshaller turns it into a native string pointer when the
	/// struct is passed and back into a managed string when the struct is read from native memory.
	/// </summary>
	public struct AlgorithmIdentifier
	{
		public string ObjectId;

		public NativeMethods.DataBlob Parameters;
	}

	/// <summary>
	/// Size has to hold Marshal.SizeOf of this struct before CryptSignMessage; each count field
	/// gives the element count of the pointer array beside it, and a zero count with IntPtr.Zero is
	/// the empty case.
	/// </summary>
	public struct SignMessageParams
	{
		public uint Size;

		public uint MessageEncodingType;

		public IntPtr SigningCert;

		public NativeMethods.AlgorithmIdentifier HashAlgorithm;

		public IntPtr HashAuxInfo;

		public uint MessageCertCount;

		public IntPtr MessageCerts;

		public uint MessageCrlCount;

		public IntPtr MessageCrls;

		public uint AuthAttributeCount;

		public IntPtr AuthAttributes;

		public uint UnauthAttributeCount;

		public IntPtr UnauthAttributes;

		public uint Flags;

		public uint InnerContentType;

		public NativeMethods.AlgorithmIdentifier HashEncryptionAlgorithm;

		public IntPtr HashEncryptionAuxInfo;
	}

	public struct MaskGenAlgorithm
	{
		public string ObjectId;

		public NativeMethods.AlgorithmIdentifier HashAlgorithm;
	}

	/// <summary>
	/// SourceAlgorithm and OaepParameters keep private fields, so code outside them cannot set
	/// those fields; instances come from default initialization or from marshalling native memory
	/// into them.
	/// </summary>
	public struct SourceAlgorithm
	{
		private string objectId;

		private NativeMethods.AlgorithmIdentifier encodingParameters;
	}

	public struct OaepParameters
	{
		private NativeMethods.AlgorithmIdentifier hashAlgorithm;

		private NativeMethods.MaskGenAlgorithm maskGenAlgorithm;

		private NativeMethods.SourceAlgorithm sourceAlgorithm;
	}

	/// <summary>
	/// Size follows the same rule as SignMessageParams and has to hold Marshal.SizeOf of this
	/// struct before CryptEncryptMessage.
	/// </summary>
	public struct EncryptMessageParams
	{
		public uint Size;

		public uint MessageEncodingType;

		public IntPtr CryptProvider;

		public NativeMethods.AlgorithmIdentifier ContentEncryptionAlgorithm;

		public IntPtr EncryptionAuxInfo;

		public uint Flags;

		public uint InnerContentType;
	}

	/// <summary>
	/// Issuer holds the encoded issuer name and SerialNumber the serial bytes, which CryptoAPI
	/// stores least significant byte first.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct IssuerSerialNumber
	{
		public NativeMethods.IntBlob Issuer;

		public NativeMethods.IntBlob SerialNumber;
	}

	/// <summary>
	/// All three members start at offset 0, so they overlay one another and only the one named by
	/// CertId.IdChoice holds meaningful data; the union is as large as IssuerSerialNumber, its
	/// largest member.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
	internal struct CertIdValue
	{
		[FieldOffset(0)]
		internal NativeMethods.IssuerSerialNumber IssuerSerialNumber;

		[FieldOffset(0)]
		internal NativeMethods.IntBlob KeyId;

		[FieldOffset(0)]
		internal NativeMethods.IntBlob HashId;
	}

	/// <summary>
	/// IdChoice must name the member of Value that was filled; writing one member and tagging
	/// another makes native code read the overlapping bytes with the wrong layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct CertId
	{
		public uint IdChoice;

		public NativeMethods.CertIdValue Value;
	}

	/// <summary>
	/// Each count field pairs with the pointer after it to describe one native array;
	/// RecipientCount gives the length of whichever recipient array is supplied.
	/// </summary>
	public struct EnvelopedEncodeInfo
	{
		public uint Size;

		public IntPtr CryptProvider;

		public NativeMethods.AlgorithmIdentifier ContentEncryptionAlgorithm;

		public IntPtr EncryptionAuxInfo;

		public uint RecipientCount;

		public IntPtr RecipientCerts;

		public IntPtr CmsRecipients;

		public uint CertEncodedCount;

		public IntPtr CertsEncoded;

		public uint CrlEncodedCount;

		public IntPtr CrlsEncoded;

		public uint AttrCertEncodedCount;

		public IntPtr AttrCertsEncoded;

		public uint UnprotectedAttributeCount;

		public IntPtr UnprotectedAttributes;
	}

	/// <summary>
	/// RecipientChoice picks which pointer in Info is valid; the struct it points to must stay
	/// alive for the whole native call.
	/// </summary>
	public struct RecipientEncodeInfo
	{
		public uint RecipientChoice;

		public NativeMethods.RecipientInfoPointer Info;
	}

	/// <summary>
	/// The three pointers share offset 0, so the union is exactly one pointer wide.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct RecipientInfoPointer
	{
		[FieldOffset(0)]
		public IntPtr KeyTransport;

		[FieldOffset(0)]
		public IntPtr KeyAgreement;

		[FieldOffset(0)]
		public IntPtr MailList;
	}

	/// <summary>
	/// CryptProvider is UIntPtr here while other provider handles in this class are IntPtr; both
	/// are pointer-sized, so either holds a handle value unchanged.
	/// </summary>
	public struct KeyTransRecipientEncodeInfo
	{
		public uint Size;

		public NativeMethods.AlgorithmIdentifier KeyEncryptionAlgorithm;

		public IntPtr KeyEncryptionAuxInfo;

		public UIntPtr CryptProvider;

		public NativeMethods.BitBlob RecipientPublicKey;

		public NativeMethods.CertId RecipientId;
	}

	/// <summary>
	/// ContainerName and ProviderName are native pointers to UTF-16 strings; read them with
	/// Marshal.PtrToStringUni after the struct has been copied out of native memory.
	/// </summary>
	public struct KeyProviderInfo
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
	/// CertEncoded points to CertEncodedLength bytes of the encoded certificate and CertInfo to a
	/// structure readable as CertInfo; that memory belongs to the context and is valid only until
	/// CertFreeCertificateContext.
	/// </summary>
	public struct CertContext
	{
		public uint CertEncodingType;

		public IntPtr CertEncoded;

		public uint CertEncodedLength;

		public IntPtr CertInfo;

		public IntPtr CertStore;
	}

	public struct CertInfo
	{
		public uint Version;

		public NativeMethods.IntBlob SerialNumber;

		public NativeMethods.AlgorithmIdentifier SignatureAlgorithm;

		public NativeMethods.IntBlob Issuer;

		public NativeMethods.FileTime NotBefore;

		public NativeMethods.FileTime NotAfter;

		public NativeMethods.IntBlob Subject;

		public NativeMethods.PublicKeyInfo SubjectPublicKeyInfo;

		public NativeMethods.BitBlob IssuerUniqueId;

		public NativeMethods.BitBlob SubjectUniqueId;

		public uint ExtensionCount;

		public IntPtr Extensions;
	}

	/// <summary>
	/// UnusedBits counts the low bits of the last byte that are not part of the value; a 12-bit
	/// value takes 2 bytes with UnusedBits 4.
	/// </summary>
	public struct BitBlob
	{
		public int Length;

		public IntPtr Data;

		public uint UnusedBits;
	}

	/// <summary>
	/// The two halves of a 64-bit count of 100-nanosecond intervals; combine as ((long)HighDateTime
	/// &lt;&lt; 32) | LowDateTime before DateTime.FromFileTimeUtc. For example, High 1 and Low 0
	/// give 4294967296 intervals, about 429 seconds.
	/// </summary>
	public struct FileTime
	{
		public uint LowDateTime;

		public uint HighDateTime;
	}

	public struct PublicKeyInfo
	{
		public NativeMethods.AlgorithmIdentifier Algorithm;

		public NativeMethods.BitBlob PublicKey;
	}

	/// <summary>
	/// Only the leading fields of a DNS record, laid out for 8-byte pointers, so Name sits at 8 and
	/// Type at 16.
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
	/// Counterpart for 4-byte pointers, putting Name at 4 and Type at 8; use the struct whose
	/// offsets match IntPtr.Size of the running process.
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
	/// The fixed fields end at 32, where a per-type data union begins: IpAddress for A, HostName
	/// for CName, MailExchange with Preference for MX, TargetHost with Priority, Weight and Port
	/// for Srv, and StringCount with StringArray. Read only the members that match Type.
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

		[FieldOffset(32)]
		public uint IpAddress;

		[FieldOffset(32)]
		public IntPtr HostName;

		[FieldOffset(32)]
		public uint StringCount;

		/// <summary>
		/// Placed at 40, not 36, because the 4-byte count is followed by padding up to the 8-byte
		/// pointer alignment.
		/// </summary>
		[FieldOffset(40)]
		public IntPtr StringArray;

		[FieldOffset(32)]
		public IntPtr MailExchange;

		[FieldOffset(40)]
		public ushort Preference;

		[FieldOffset(42)]
		public ushort MailExchangePad;

		[FieldOffset(32)]
		public IntPtr TargetHost;

		[FieldOffset(40)]
		public short Priority;

		[FieldOffset(42)]
		public short Weight;

		[FieldOffset(44)]
		public short Port;

		[FieldOffset(46)]
		public short ServicePad;
	}

	/// <summary>
	/// Same fields with 4-byte pointers, so the data union starts at 24 instead of 32 and later
	/// members shift too, for example Port at 32 rather than 44.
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

		[FieldOffset(28)]
		public IntPtr StringArray;

		[FieldOffset(24)]
		public IntPtr MailExchange;

		[FieldOffset(28)]
		public ushort Preference;

		[FieldOffset(30)]
		public ushort MailExchangePad;

		[FieldOffset(24)]
		public IntPtr TargetHost;

		[FieldOffset(28)]
		public short Priority;

		[FieldOffset(30)]
		public short Weight;

		[FieldOffset(32)]
		public short Port;

		[FieldOffset(34)]
		public short ServicePad;
	}

	/// <summary>
	/// Success is 0 and the rest count up from 9001: ServerFailure is 9002 through NotInZone at
	/// 9010, then a gap to BadSignature 9016, BadKey 9017 and BadTime 9018. These compare against
	/// DnsQuery's int return.
	/// </summary>
	private enum DnsStatus
	{
		Success = 0,
		FormatError = 9001,
		ServerFailure,
		NameError,
		NotImplemented,
		Refused,
		DomainExists,
		RecordSetExists,
		RecordSetMissing,
		NotAuthoritative,
		NotInZone,
		BadSignature = 9016,
		BadKey,
		BadTime
	}

	/// <summary>
	/// Powers of two meant to be OR-ed, for example BypassCache | NoHostsFile gives 72; Standard
	/// (0) sets nothing, and Reserved is 0xFF000000, the top byte.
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
	/// Record type codes passed to DnsQuery and compared against the Type field of the returned
	/// records.
	/// </summary>
	private enum DnsRecordType
	{
		A = 1,
		CName = 5,
		MX = 15,
		Srv = 33
	}

	/// <summary>
	/// Returns a message handle or IntPtr.Zero. Feed data with CryptMsgUpdate, passing isFinal true
	/// on the last chunk, read the result with CryptMsgGetParam, and release with CryptMsgClose
	/// even when a step in between fails.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CryptMsgOpenToEncode", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CryptMsgOpenToEncode(uint encodingType, uint flags, uint messageType, IntPtr encodeInfo, IntPtr innerContentObjectId, IntPtr streamInfo);

	/// <summary>
	/// Returns an upper bound on the encoded size for the given data length, or 0 on failure, so a
	/// buffer can be sized before encoding.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CryptMsgCalculateEncodedLength", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern uint CryptMsgCalculateEncodedLength(uint encodingType, uint flags, uint messageType, IntPtr encodeInfo, IntPtr innerContentObjectId, uint dataLength);

	[DllImport("Crypt32.dll", EntryPoint = "CryptMsgUpdate", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptMsgUpdate(IntPtr message, byte[] data, uint dataLength, bool isFinal);

	/// <summary>
	/// Two-step: pass IntPtr.Zero for data to get the required size in dataLength, allocate that
	/// many bytes, then call again; dataLength then holds the bytes actually written.
	/// </summary>
	[DllImport("Crypt32.dll", EntryPoint = "CryptMsgGetParam", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptMsgGetParam(IntPtr message, uint paramType, uint index, IntPtr data, ref uint dataLength);

	[DllImport("Crypt32.dll", EntryPoint = "CryptMsgClose", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptMsgClose(IntPtr message);

	/// <summary>
	/// The blob must describe PFX bytes held in unmanaged or pinned memory, and password is a
	/// pointer to a UTF-16 string; the returned store is closed with CertCloseStore.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr PFXImportCertStore(ref NativeMethods.CryptDataBlob pfx, IntPtr password, uint flags);

	[DllImport("crypt32.dll", EntryPoint = "CertCloseStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertCloseStore(IntPtr store, uint flags);

	[DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertCreateCertificateContext(uint encodingType, IntPtr encoded, uint encodedLength);

	/// <summary>
	/// Pass IntPtr.Zero as previousContext to start and the last result to continue; the call
	/// releases the previous context it receives and returns IntPtr.Zero once nothing more matches.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertFindCertificateInStore(IntPtr store, uint encodingType, uint findFlags, uint findType, IntPtr findParam, IntPtr previousContext);

	/// <summary>
	/// This overload passes the blob by pointer, which is what the native side expects.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertFindCertificateInStore(IntPtr store, uint encodingType, uint findFlags, uint findType, in NativeMethods.CryptDataBlob findParam, IntPtr previousContext);

	[DllImport("crypt32.dll", EntryPoint = "CertFindChainInStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertFindChainInStore(IntPtr store, uint encodingType, uint findFlags, uint findType, IntPtr findParam, IntPtr previousChain);

	[DllImport("crypt32.dll", EntryPoint = "CertCompareCertificate", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertCompareCertificate(uint encodingType, IntPtr first, IntPtr second);

	[DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertFreeCertificateContext(IntPtr context);

	/// <summary>
	/// Each duplicate adds a reference, so every handle it returns needs its own
	/// CertFreeCertificateContext.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertDuplicateCertificateContext(IntPtr context);

	[DllImport("crypt32.dll", EntryPoint = "CertDuplicateStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertDuplicateStore(IntPtr store);

	/// <summary>
	/// storeProvider takes a small integer such as StoreProviderFileName wrapped in an IntPtr, and
	/// how parameter is read depends on that provider.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertOpenStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertOpenStore(IntPtr storeProvider, uint encodingType, IntPtr cryptProvider, uint flags, IntPtr parameter);

	/// <summary>
	/// Uses the same two-step sizing as CryptMsgGetParam: IntPtr.Zero for data first, then a buffer
	/// of the reported length.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CertGetCertificateContextProperty(IntPtr context, uint propertyId, IntPtr data, ref uint dataLength);

	[DllImport("crypt32.dll", EntryPoint = "CertOpenSystemStoreW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CertOpenSystemStore(IntPtr cryptProvider, IntPtr subsystemName);

	/// <summary>
	/// flags is in and out: the caller sets the checks to run, and the call clears the bit of each
	/// check that passed.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertGetIssuerCertificateFromStore", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CertGetIssuerCertificateFromStore(IntPtr store, IntPtr subjectContext, IntPtr previousIssuer, ref uint flags);

	/// <summary>
	/// keyHandle and keySpec are outputs; callerFreeProvider is a raw pointer, so the flag telling
	/// the caller whether to release the handle is readable only if it points to memory the caller
	/// allocated.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptAcquireCertificatePrivateKey(IntPtr context, uint flags, IntPtr reserved, ref IntPtr keyHandle, ref uint keySpec, IntPtr callerFreeProvider);

	/// <summary>
	/// Two-step sizing: IntPtr.Zero for encoded returns the length, then a second call fills the
	/// buffer.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptEncodeObject(uint encodingType, IntPtr structType, IntPtr structInfo, IntPtr encoded, ref uint encodedLength);

	[DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptDecodeObject(uint encodingType, IntPtr structType, IntPtr encoded, uint encodedLength, uint flags, IntPtr structInfo, ref uint structInfoLength);

	/// <summary>
	/// Returns the character count including the terminating null; bufferLength 0 returns the size
	/// to allocate, in UTF-16 characters, so a byte buffer needs twice that.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertNameToStrW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint CertNameToStr(uint encodingType, IntPtr name, uint stringType, IntPtr buffer, uint bufferLength);

	/// <summary>
	/// Call first with signedBlob null to get the size in signedBlobLength, then with an array of
	/// that size; rgpbToBeSigned and rgcbToBeSigned are parallel arrays of cToBeSigned pointers and
	/// lengths. [In][Out] makes the bytes written into signedBlob visible in the managed array.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CryptSignMessage", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptSignMessage(ref SignMessageParams pParams, [MarshalAs(UnmanagedType.Bool)] bool fDetachedSignature, uint cToBeSigned, IntPtr[] rgpbToBeSigned, uint[] rgcbToBeSigned, [In][Out] byte[] signedBlob, ref uint signedBlobLength);

	/// <summary>
	/// Follows the same two-call sizing as CryptSignMessage, with encryptedBlob null first and
	/// rgpRecipientCert holding cRecipientCert context pointers.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CryptEncryptMessage", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptEncryptMessage(ref EncryptMessageParams pParams, uint cRecipientCert, IntPtr[] rgpRecipientCert, byte[] toBeEncrypted, uint toBeEncryptedLength, [In][Out] byte[] encryptedBlob, ref uint encryptedBlobLength);

	/// <summary>
	/// The A entry marshals container and providerName as ANSI strings.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern bool CryptAcquireContextA(ref IntPtr provider, string container, string providerName, uint providerType, uint flags);

	/// <summary>
	/// This overload takes already-marshalled UTF-16 pointers, so IntPtr.Zero can be passed for
	/// either name; the string overload further down reaches the same entry point.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptAcquireContextW(ref IntPtr provider, IntPtr container, IntPtr providerName, uint providerType, uint flags);

	[DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptReleaseContext(IntPtr provider, uint flags);

	/// <summary>
	/// The returned hash handle is released with CryptDestroyHash.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptCreateHash(IntPtr provider, uint algorithmId, IntPtr key, uint flags, ref IntPtr hash);

	/// <summary>
	/// Two overloads share one entry point: the IntPtr form hashes unmanaged memory and the byte[]
	/// form a managed array, where dataLength may cover only the start of the array.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptHashData(IntPtr hash, IntPtr data, uint dataLength, uint flags);

	[DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptHashData(IntPtr hash, byte[] data, uint dataLength, uint flags);

	/// <summary>
	/// Two-step: IntPtr.Zero for signature yields signatureLength, then a buffer of that size
	/// receives the signature, which CryptoAPI writes least significant byte first.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptSignHash", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptSignHash(IntPtr hash, uint keySpec, IntPtr description, uint flags, IntPtr signature, ref uint signatureLength);

	[DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptDestroyHash(IntPtr hash);

	/// <summary>
	/// With HashValueParam, 32 bytes fit a Sha256Algorithm hash and 16 bytes an Md5Algorithm hash;
	/// dataLength comes back as the bytes written.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptGetHashParam(IntPtr hash, uint paramType, byte[] data, ref uint dataLength, uint flags);

	/// <summary>
	/// Key handles in this class are UIntPtr; each handle from CryptImportKey or CryptGetUserKey is
	/// released here.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptDestroyKey(UIntPtr key);

	[DllImport("advapi32.dll", EntryPoint = "CryptImportKey", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptImportKey(IntPtr provider, byte[] data, uint dataLength, UIntPtr publicKey, uint flags, ref UIntPtr key);

	[DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptGetUserKey(IntPtr provider, uint keySpec, ref UIntPtr key);

	/// <summary>
	/// Two-step sizing: null data returns the blob size in dataLength; exportKey UIntPtr.Zero
	/// exports without wrapping the blob in another key.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptExportKey", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptExportKey(UIntPtr key, UIntPtr exportKey, uint blobType, uint flags, [In][Out] byte[] data, ref uint dataLength);

	/// <summary>
	/// CharSet.Auto marshals the strings as UTF-16 on Windows, which matches the W entry point.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptAcquireContextW(ref IntPtr provider, string container, string providerName, uint providerType, uint flags);

	/// <summary>
	/// results receives the head of a linked list of records; walk it through each record's Next
	/// until IntPtr.Zero, then free the whole list with DnsRecordListFree. The int return is a
	/// DnsStatus value, 0 on success.
	/// </summary>
	[DllImport("Dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int DnsQuery(IntPtr name, NativeMethods.DnsRecordType type, NativeMethods.DnsQueryOptions options, IntPtr servers, ref IntPtr results, IntPtr reserved);

	[DllImport("Dnsapi", EntryPoint = "DnsRecordListFree", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern void DnsRecordListFree(IntPtr records, int freeType);

	/// <summary>
	/// Runs once before the class is first used; since the fields are static readonly rather than
	/// const, their values cannot appear in switch case labels or attribute arguments.
	/// </summary>
	static NativeMethods()
	{
		NativeMethods.StoreProviderFileName = 7u;
        NativeMethods.KeyExportable = 1u;
        NativeMethods.UserProtected = 2u;
        NativeMethods.NewKeySet = 8u;
        NativeMethods.MachineKeySet = 32u;
        NativeMethods.UserKeySet = 4096u;
        NativeMethods.VerifyContext = 4026531840u;
        NativeMethods.KeyExchangeSpec = 1u;
        NativeMethods.SignatureKeySpec = 2u;
        NativeMethods.X509Encoding = 1u;
        NativeMethods.Pkcs7Encoding = 65536u;
        NativeMethods.X509AndPkcs7Encoding = 65537u;
        NativeMethods.RsaFullProviderType = 1u;
        // Provider names and Identifier strings come from pceythk.zvovwjul with numeric arguments;
        // an exception there surfaces as a TypeInitializationException on first use of any member.
        NativeMethods.RsaFullProviderName = pceythk.zvovwjul(11513);
        NativeMethods.RsaAesProviderType = 24u;
        NativeMethods.RsaAesProviderName = pceythk.zvovwjul(11474);
        NativeMethods.FindAny = 0u;
        NativeMethods.FindSubjectString = 524295u;
        NativeMethods.FindSha1Hash = 65536u;
        NativeMethods.FindSubjectName = 131079u;
        NativeMethods.OpenExistingStore = 16384;
        NativeMethods.ReadOnlyStore = 32768u;
        NativeMethods.HashValueParam = 2u;
        NativeMethods.DeleteKeySet = 16u;
        NativeMethods.NotFoundError = 2148081668u;
        NativeMethods.Sha256Algorithm = 32780u;
        NativeMethods.Md5Algorithm = 32771u;
        NativeMethods.Identifier01 = pceythk.zvovwjul(11768);
        NativeMethods.Identifier02 = pceythk.zvovwjul(11444);
        NativeMethods.Identifier03 = pceythk.zvovwjul(11417);
        NativeMethods.Identifier04 = pceythk.zvovwjul(11412);
        NativeMethods.Identifier05 = pceythk.zvovwjul(11328);
        NativeMethods.Identifier06 = pceythk.zvovwjul(12201);
        NativeMethods.Identifier07 = pceythk.zvovwjul(12209);
        NativeMethods.Identifier08 = pceythk.zvovwjul(11288);
        NativeMethods.Identifier09 = pceythk.zvovwjul(11373);
        NativeMethods.Identifier10 = pceythk.zvovwjul(11387);
        NativeMethods.Identifier11 = pceythk.zvovwjul(11713);
        NativeMethods.Identifier12 = pceythk.zvovwjul(11564);
        NativeMethods.Identifier13 = pceythk.zvovwjul(11574);
        NativeMethods.Identifier14 = pceythk.zvovwjul(11549);
        NativeMethods.Identifier15 = pceythk.zvovwjul(11616);
        NativeMethods.Identifier16 = pceythk.zvovwjul(11639);
        NativeMethods.Identifier17 = pceythk.zvovwjul(11613);
        NativeMethods.RsaPssParametersType = new IntPtr(75);
        NativeMethods.RsaOaepParametersType = new IntPtr(76);
        NativeMethods.ContentParam = 2u;
        NativeMethods.BareContentParam = 3u;
        NativeMethods.TypeParam = 1u;
        NativeMethods.MessageDataType = 1u;
	}

	/// <summary>
	/// Read this immediately after a failed import: each import sets SetLastError = true, so the
	/// runtime saves the code, but another interop call in between can overwrite it.
	/// </summary>
	public static int GetLastWin32Error()
	{
		return Marshal.GetLastWin32Error();
	}
}
