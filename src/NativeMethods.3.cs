/*
 * Declares Windows interop for crypt32 (certificate stores and contexts, ASN.1 encoding, CMS
 * messages), advapi32 (CryptoAPI providers, hashes and keys) and DnsQuery_W, together with the
 * numeric and string values and the marshalling structures those calls take. Every native handle a
 * call returns, whether a message, store, certificate context, provider, hash, key or DNS record
 * list, comes back as a raw pointer and has a matching close, free, release or destroy entry here
 * that must be called once. Most variable-size outputs use a two-step size query: call once with a
 * null buffer to learn the length, allocate, then call again. EncodeObject wraps that pattern for
 * CryptEncodeObject and throws Win32Exception on failure. All shared values are static readonly
 * fields that the static constructor sets before any member of the class is used.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

internal class NativeMethods
{
	/// <summary>
	/// encodeInfo is a raw pointer, so the caller must copy SignedEncodeInfo or EnvelopedEncodeInfo
	/// into unmanaged memory (for example with Marshal.StructureToPtr) and keep it allocated for
	/// the call.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CryptMsgOpenToEncode", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CryptMsgOpenToEncode(uint encodingType, uint flags, uint messageType, IntPtr encodeInfo, IntPtr innerContentObjId, IntPtr streamInfo);

	/// <summary>
	/// Returns the byte count the encoded message will need, or 0 on failure, in which case
	/// GetLastError holds the reason.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CryptMsgCalculateEncodedLength", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern uint CryptMsgCalculateEncodedLength(uint encodingType, uint flags, uint messageType, IntPtr encodeInfo, IntPtr innerContentObjId, uint dataLength);

	/// <summary>
	/// Feeds content into an open message handle. Pass final as true on the last chunk so the
	/// message can complete before CryptMsgGetParam reads it.
	/// </summary>
	[DllImport("Crypt32.dll", EntryPoint = "CryptMsgUpdate", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptMsgUpdate(IntPtr message, byte[] data, uint dataLength, bool final);

	/// <summary>
	/// Pass IntPtr.Zero as data first to get the required size in dataLength, then allocate that
	/// many bytes and call again.
	/// </summary>
	[DllImport("Crypt32.dll", EntryPoint = "CryptMsgGetParam", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptMsgGetParam(IntPtr message, uint paramType, uint index, IntPtr data, ref uint dataLength);

	/// <summary>
	/// Releases a handle from CryptMsgOpenToEncode. Each opened message needs exactly one close.
	/// </summary>
	[DllImport("Crypt32.dll", EntryPoint = "CryptMsgClose", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptMsgClose(IntPtr message);

	/// <summary>
	/// password is a pointer to a UTF-16 string or IntPtr.Zero. The returned store must be released
	/// with CertCloseStore.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr PFXImportCertStore(ref NativeMethods.DataBlob pfx, IntPtr password, uint flags);

	[DllImport("crypt32.dll", EntryPoint = "CertCloseStore", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CertCloseStore(IntPtr store, uint flags);

	/// <summary>
	/// The returned context must be released with CertFreeCertificateContext.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertCreateCertificateContext(uint encodingType, IntPtr encoded, uint encodedLength);

	/// <summary>
	/// The previous context passed in is freed by this call, so duplicate a found context with
	/// CertDuplicateCertificateContext before searching again if it must stay valid.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertFindCertificateInStore(IntPtr store, uint encodingType, uint findFlags, uint findType, IntPtr findPara, IntPtr previousContext);

	/// <summary>
	/// An overload of the same entry point that passes a DataBlob by pointer. It must only be used
	/// with find types that expect a pointer to a blob at that position.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertFindCertificateInStore(IntPtr store, uint encodingType, uint findFlags, uint findType, in NativeMethods.DataBlob findPara, IntPtr previousContext);

	/// <summary>
	/// Like CertFindCertificateInStore, the chain passed as previousChain is consumed by the next
	/// search.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertFindChainInStore", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertFindChainInStore(IntPtr store, uint encodingType, uint findFlags, uint findType, IntPtr findPara, IntPtr previousChain);

	/// <summary>
	/// Compares two CertInfo structures by issuer and serial number, so first and second point to
	/// CertInfo data rather than to contexts.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertCompareCertificate", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CertCompareCertificate(uint encodingType, IntPtr first, IntPtr second);

	[DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CertFreeCertificateContext(IntPtr context);

	/// <summary>
	/// Adds a reference to the same context, and each duplicate needs its own
	/// CertFreeCertificateContext call.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertDuplicateCertificateContext(IntPtr context);

	[DllImport("crypt32.dll", EntryPoint = "CertDuplicateStore", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertDuplicateStore(IntPtr store);

	/// <summary>
	/// provider is an IntPtr because predefined store providers are small integer identifiers
	/// passed where a string pointer is expected. The meaning of para depends on that provider, and
	/// flags combine values such as StoreOpenExistingFlag and StoreReadOnlyFlag.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertOpenStore", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertOpenStore(IntPtr provider, uint encodingType, IntPtr cryptProvider, uint flags, IntPtr para);

	/// <summary>
	/// Uses the same size-query pattern as CryptMsgGetParam, for example with CertKeyProvInfoPropId
	/// as propertyId.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CertGetCertificateContextProperty(IntPtr context, uint propertyId, IntPtr data, ref uint dataLength);

	/// <summary>
	/// Bound to the W entry point, so storeName must point to a null-terminated UTF-16 string.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertOpenSystemStoreW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern IntPtr CertOpenSystemStore(IntPtr cryptProvider, IntPtr storeName);

	/// <summary>
	/// flags is in and out: the caller sets which checks to run, and on return set bits report the
	/// checks that failed.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertGetIssuerCertificateFromStore", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern IntPtr CertGetIssuerCertificateFromStore(IntPtr store, IntPtr subjectContext, IntPtr previousIssuer, ref uint flags);

	[DllImport("crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptAcquireCertificatePrivateKey(IntPtr context, uint flags, IntPtr reserved, ref IntPtr cryptProvider, ref uint keySpec, IntPtr callerFreeProvider);

	/// <summary>
	/// structType is either a pointer to an ANSI OID string or a small integer identifier such as
	/// EncodeStructTypeA or EncodeStructTypeB.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptEncodeObject(uint encodingType, IntPtr structType, IntPtr structInfo, IntPtr encoded, ref uint encodedLength);

	[DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptDecodeObject(uint encodingType, IntPtr structType, IntPtr encoded, uint encodedLength, uint flags, IntPtr structInfo, ref uint structInfoLength);

	/// <summary>
	/// The W entry point measures bufferLength and the return value in characters, including the
	/// terminating null. Passing IntPtr.Zero and 0 returns the size needed.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CertNameToStrW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern uint CertNameToStr(uint encodingType, IntPtr name, uint strType, IntPtr buffer, uint bufferLength);

	/// <summary>
	/// toBeSigned and toBeSignedLengths are parallel arrays with toBeSignedCount entries each.
	/// Passing null for signedBlob returns only the size in signedBlobLength.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CryptSignMessage", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptSignMessage(ref NativeMethods.SignMessagePara signPara, bool detachedSignature, uint toBeSignedCount, IntPtr[] toBeSigned, uint[] toBeSignedLengths, [In] [Out] byte[] signedBlob, ref uint signedBlobLength);

	/// <summary>
	/// recipients holds certificate context pointers, recipientCount of them. As with signing, a
	/// null encryptedBlob queries the output size.
	/// </summary>
	[DllImport("crypt32.dll", EntryPoint = "CryptEncryptMessage", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptEncryptMessage(ref NativeMethods.EncryptMessagePara encryptPara, uint recipientCount, IntPtr[] recipients, byte[] toBeEncrypted, uint toBeEncryptedLength, [In] [Out] byte[] encryptedBlob, ref uint encryptedBlobLength);

	[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
	public static extern bool CryptAcquireContextA(ref IntPtr provider, string container, string providerName, uint providerType, uint flags);

	/// <summary>
	/// Unlike CryptAcquireContextA and CryptAcquireContext, this overload takes raw pointers, so
	/// container and providerName must be UTF-16 strings in unmanaged memory, or IntPtr.Zero.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern bool CryptAcquireContextW(ref IntPtr provider, IntPtr container, IntPtr providerName, uint providerType, uint flags);

	/// <summary>
	/// flags is reserved and passed as zero.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptReleaseContext(IntPtr provider, uint flags);

	[DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptCreateHash(IntPtr provider, uint algorithmId, IntPtr key, uint flags, ref IntPtr hash);

	/// <summary>
	/// data must stay valid for the call. CryptHashBytes below binds the same entry point to a
	/// managed array instead.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptHashData(IntPtr hash, IntPtr data, uint dataLength, uint flags);

	[DllImport("advapi32.dll", EntryPoint = "CryptHashData", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptHashBytes(IntPtr hash, byte[] data, uint dataLength, uint flags);

	/// <summary>
	/// Pass IntPtr.Zero as signature to get its size first. The signature comes out in
	/// little-endian byte order, reversed from the big-endian form most other libraries produce.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptSignHash", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptSignHash(IntPtr hash, uint keySpec, IntPtr description, uint flags, IntPtr signature, ref uint signatureLength);

	[DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptDestroyHash(IntPtr hash);

	/// <summary>
	/// A null data array with dataLength 0 returns the needed size, for example 32 bytes for a
	/// SHA-256 value.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptGetHashParam(IntPtr hash, uint paramType, byte[] data, ref uint dataLength, uint flags);

	/// <summary>
	/// Key handles here are typed UIntPtr, matching CryptImportKey, CryptGetUserKey and
	/// CryptExportKey, so a handle from any of them passes straight to this call.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptDestroyKey(UIntPtr key);

	[DllImport("advapi32.dll", EntryPoint = "CryptImportKey", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptImportKey(IntPtr provider, byte[] data, uint dataLength, UIntPtr publicKey, uint flags, ref UIntPtr key);

	[DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptGetUserKey(IntPtr provider, uint keySpec, ref UIntPtr key);

	/// <summary>
	/// Pass a null data array first to get the blob size, then call again with an array of that
	/// length.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptExportKey", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptExportKey(UIntPtr key, UIntPtr exportKey, uint blobType, uint flags, [In] [Out] byte[] data, ref uint dataLength);

	/// <summary>
	/// On Windows, CharSet.Auto marshals the strings as UTF-16, which matches the W entry point
	/// named here.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern bool CryptAcquireContext(ref IntPtr provider, string container, string providerName, uint providerType, uint flags);

	/// <summary>
	/// Returns 0 on success or an error status, and on success writes the head of a record list
	/// into results. That list must be released with DnsRecordListFree.
	/// </summary>
	[DllImport("Dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int DnsQuery(IntPtr name, NativeMethods.DnsRecordType type, NativeMethods.DnsQueryOptions options, IntPtr extra, ref IntPtr results, IntPtr reserved);

	[DllImport("Dnsapi", EntryPoint = "DnsRecordListFree", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern void DnsRecordListFree(IntPtr records, int freeType);

	/// <summary>
	/// Runs CryptEncodeObject twice, first to size the output and then to fill an unmanaged buffer,
	/// and returns a managed copy. It throws Win32Exception on either failure, so on success the
	/// result is never null.
	/// </summary>
	public static byte[] EncodeObject(IntPtr structInfo, IntPtr structType)
	{
		byte[] result = null;
		IntPtr hglobal = IntPtr.Zero;
		try
		{
			// Starts at 0 with a null output pointer, so the first call only reports the required
			// length in num.
			uint num = 0U;
			if (NativeMethods.CryptEncodeObject(NativeMethods.MessageEncoding, structType, structInfo, hglobal, ref num) == false)
			{
				throw new Win32Exception();
			}
			// Allocates one byte beyond the reported size. If num is 120, this reserves 121 bytes.
			hglobal = Marshal.AllocHGlobal((IntPtr)((int)(num + 1U)));
			// The second call writes the encoding and may lower num to the exact length, for
			// example from 120 to 118.
			if (NativeMethods.CryptEncodeObject(NativeMethods.MessageEncoding, structType, structInfo, hglobal, ref num) == false)
			{
				throw new Win32Exception();
			}
			// Sized from the updated num, so only the bytes actually written are copied.
			byte[] array = new byte[num];
			Marshal.Copy(hglobal, array, 0, array.Length);
			result = array;
		}
		finally
		{
			// The finally block frees the buffer on success and when either call throws.
			if (hglobal != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(hglobal);
				hglobal = IntPtr.Zero;
			}
		}
		return result;
	}

	/// <summary>
	/// Only meaningful straight after a call declared with SetLastError = true. Any later interop
	/// call can overwrite the value.
	/// </summary>
	public static int GetLastError()
	{
		return Marshal.GetLastWin32Error();
	}

	/// <summary>
	/// These are static readonly rather than const, so they can't appear in attribute arguments or
	/// case labels. Their values are assigned in the static constructor.
	/// </summary>
	public static readonly uint X509Name;

	public static readonly uint ProvRsaFull;

	public static readonly uint ProvRsaSig;

	public static readonly uint CryptNewKeySet;

	public static readonly uint CryptMachineKeySet;

	public static readonly uint CryptUserKeySet;

	public static readonly uint CryptVerifyContext;

	public static readonly uint AtKeyExchange;

	public static readonly uint AtSignature;

	public static readonly uint CryptExportable;

	public static readonly uint Pkcs7AsnEncoding;

	public static readonly uint MessageEncoding;

	public static readonly uint X509AsnEncoding;

	public static readonly string EnhancedProviderName;

	public static readonly uint ProvRsaAes;

	public static readonly string AesProviderName;

	public static readonly uint CertFindAny;

	public static readonly uint CertFindSubjectString;

	public static readonly uint CertFindSha1Hash;

	public static readonly uint CertFindSubjectName;

	public static readonly int StoreOpenExistingFlag;

	public static readonly uint StoreReadOnlyFlag;

	public static readonly uint CertKeyProvInfoPropId;

	public static readonly uint CryptDeleteKeySet;

	public static readonly uint CryptErrorNotFound;

	public static readonly uint CalgSha256;

	public static readonly uint CalgMd5;

	public static readonly string ObjectIdentifier01;

	public static readonly string ObjectIdentifier02;

	public static readonly string ObjectIdentifier03;

	public static readonly string ObjectIdentifier04;

	public static readonly string ObjectIdentifier05;

	public static readonly string ObjectIdentifier06;

	public static readonly string ObjectIdentifier07;

	public static readonly string ObjectIdentifier08;

	public static readonly string ObjectIdentifier09;

	public static readonly string ObjectIdentifier10;

	public static readonly string ObjectIdentifier11;

	public static readonly string ObjectIdentifier12;

	public static readonly string ObjectIdentifier13;

	public static readonly string ObjectIdentifier14;

	public static readonly string ObjectIdentifier15;

	public static readonly string ObjectIdentifier16;

	public static readonly string ObjectIdentifier17;

	public static readonly IntPtr EncodeStructTypeA;

	public static readonly IntPtr EncodeStructTypeB;

	public static readonly uint MessageTypeSigned;

	public static readonly uint MessageTypeEnveloped;

	public static readonly uint MessageTypeData;

	public static readonly uint MessageTypeParam;

	/// <summary>
	/// Because this is an explicit static constructor, it runs before the first use of any member,
	/// including the extern methods. If any assignment throws, the whole type becomes unusable.
	/// </summary>
	static NativeMethods()
	{
		NativeMethods.X509Name = 7U;
		NativeMethods.ProvRsaFull = 1U;
		NativeMethods.ProvRsaSig = 2U;
		NativeMethods.CryptNewKeySet = 8U;
		NativeMethods.CryptMachineKeySet = 32U;
		NativeMethods.CryptUserKeySet = 4096U;
		// 4026531840 is 0xF0000000, the top four bits only.
		NativeMethods.CryptVerifyContext = 4026531840U;
		NativeMethods.AtKeyExchange = 1U;
		NativeMethods.AtSignature = 2U;
		NativeMethods.CryptExportable = 1U;
		NativeMethods.Pkcs7AsnEncoding = 65536U;
		// 65537 is 65536 | 1, that is Pkcs7AsnEncoding combined with X509AsnEncoding. EncodeObject
		// uses it.
		NativeMethods.MessageEncoding = 65537U;
		NativeMethods.X509AsnEncoding = 1U;
		// The string values here are fetched from xwdievd.zyxyxwot at type initialization, which
		// is why they can't be constants.
		NativeMethods.EnhancedProviderName = xwdievd.zyxyxwot(28892);
		NativeMethods.ProvRsaAes = 24U;
		NativeMethods.AesProviderName = xwdievd.zyxyxwot(28607);
		NativeMethods.CertFindAny = 0U;
		// 524295 is 8 × 65536 + 7. The high 16 bits and the low bits are two separate fields of
		// the find type.
		NativeMethods.CertFindSubjectString = 524295U;
		NativeMethods.CertFindSha1Hash = 65536U;
		// 131079 is 2 × 65536 + 7, so it shares its low part with CertFindSubjectString and
		// differs only in the high half.
		NativeMethods.CertFindSubjectName = 131079U;
		NativeMethods.StoreOpenExistingFlag = 16384;
		NativeMethods.StoreReadOnlyFlag = 32768U;
		NativeMethods.CertKeyProvInfoPropId = 2U;
		NativeMethods.CryptDeleteKeySet = 16U;
		// 2148081668 is 0x80092004, an HRESULT-style failure code with the top bit set.
		NativeMethods.CryptErrorNotFound = 2148081668U;
		NativeMethods.CalgSha256 = 32780U;
		NativeMethods.CalgMd5 = 32771U;
		NativeMethods.ObjectIdentifier01 = xwdievd.zyxyxwot(29551);
		NativeMethods.ObjectIdentifier02 = xwdievd.zyxyxwot(32573);
		NativeMethods.ObjectIdentifier03 = xwdievd.zyxyxwot(32550);
		NativeMethods.ObjectIdentifier04 = xwdievd.zyxyxwot(32531);
		NativeMethods.ObjectIdentifier05 = xwdievd.zyxyxwot(32518);
		NativeMethods.ObjectIdentifier06 = xwdievd.zyxyxwot(31981);
		NativeMethods.ObjectIdentifier07 = xwdievd.zyxyxwot(31957);
		NativeMethods.ObjectIdentifier08 = xwdievd.zyxyxwot(32482);
		NativeMethods.ObjectIdentifier09 = xwdievd.zyxyxwot(32445);
		NativeMethods.ObjectIdentifier10 = xwdievd.zyxyxwot(32427);
		NativeMethods.ObjectIdentifier11 = xwdievd.zyxyxwot(31924);
		NativeMethods.ObjectIdentifier12 = xwdievd.zyxyxwot(31888);
		NativeMethods.ObjectIdentifier13 = xwdievd.zyxyxwot(29269);
		NativeMethods.ObjectIdentifier14 = xwdievd.zyxyxwot(32641);
		NativeMethods.ObjectIdentifier15 = xwdievd.zyxyxwot(32630);
		NativeMethods.ObjectIdentifier16 = xwdievd.zyxyxwot(32603);
		NativeMethods.ObjectIdentifier17 = xwdievd.zyxyxwot(32668);
		// These small integers are passed where CryptEncodeObject and CryptDecodeObject expect a
		// type pointer, which those APIs read as predefined type identifiers.
		NativeMethods.EncodeStructTypeA = new IntPtr(75);
		NativeMethods.EncodeStructTypeB = new IntPtr(76);
		NativeMethods.MessageTypeSigned = 2U;
		NativeMethods.MessageTypeEnveloped = 3U;
		// MessageTypeData and MessageTypeParam both hold 1.
		NativeMethods.MessageTypeData = 1U;
		NativeMethods.MessageTypeParam = 1U;
	}

	/// <summary>
	/// The blob types below are a byte count followed by a pointer to that many bytes in unmanaged
	/// memory. The struct doesn't own that memory.
	/// </summary>
	public struct ObjectIdBlob
	{
		public uint Size;

		public IntPtr Data;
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

	/// <summary>
	/// Values points to ValueCount consecutive blobs, and ObjectId points to an ANSI OID string.
	/// </summary>
	public struct CryptAttribute
	{
		public IntPtr ObjectId;

		public uint ValueCount;

		public IntPtr Values;
	}

	public struct AlgorithmIdentifier
	{
		/// <summary>
		/// A string field in a struct with default layout marshals as a pointer to an ANSI string,
		/// which matches the native char pointer OID.
		/// </summary>
		public string ObjectId;

		public NativeMethods.ObjectIdBlob Parameters;
	}

	public struct SignMessagePara
	{
		/// <summary>
		/// Holds the structure's byte size, normally Marshal.SizeOf of this struct, so the native
		/// side knows which trailing fields such as HashEncryptionAlgorithm are present.
		/// </summary>
		public uint Size;

		public uint MessageEncodingType;

		public IntPtr SigningCert;

		public NativeMethods.AlgorithmIdentifier HashAlgorithm;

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

		public NativeMethods.AlgorithmIdentifier HashEncryptionAlgorithm;

		public IntPtr HashEncryptionAuxInfo;
	}

	public struct NamedAlgorithm
	{
		public string Name;

		public NativeMethods.AlgorithmIdentifier Algorithm;
	}

	public struct ProviderAlgorithm
	{
		private string name;

		private NativeMethods.AlgorithmIdentifier algorithm;
	}

	/// <summary>
	/// Fields here are sequential, so the three members sit one after another rather than
	/// overlapping.
	/// </summary>
	public struct AlgorithmSet
	{
		private NativeMethods.AlgorithmIdentifier algorithm;

		private NativeMethods.NamedAlgorithm namedAlgorithm;

		private NativeMethods.ProviderAlgorithm providerAlgorithm;
	}

	/// <summary>
	/// Passed by ref to CryptEncryptMessage, with Size set the same way as in SignMessagePara.
	/// </summary>
	public struct EncryptMessagePara
	{
		public uint Size;

		public uint MessageEncodingType;

		public IntPtr CryptProvider;

		public NativeMethods.AlgorithmIdentifier ContentEncryptionAlgorithm;

		public IntPtr EncryptionAuxInfo;

		public uint Flags;

		public uint InnerContentType;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct IssuerSerialNumber
	{
		public NativeMethods.IntegerBlob Issuer;

		public NativeMethods.IntegerBlob SerialNumber;
	}

	/// <summary>
	/// All three members start at offset 0. CertId.IdChoice says which one holds valid data, and
	/// KeyId or HashId overlays the first blob of IssuerSerialNumber.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
	internal struct CertIdUnion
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

		internal NativeMethods.CertIdUnion Value;
	}

	public struct SignerEncodeInfo
	{
		public uint Size;

		public IntPtr Handle;

		public NativeMethods.AlgorithmIdentifier Algorithm;

		public IntPtr AuxInfo;

		public uint KeySpec;

		public IntPtr CryptProvider;

		public IntPtr CertInfo;

		public uint AuthAttrCount;

		public IntPtr AuthAttrs;

		public uint UnauthAttrCount;

		public IntPtr UnauthAttrs;

		public uint CertCount;

		public IntPtr Certs;

		public uint CrlCount;

		public IntPtr Crls;
	}

	/// <summary>
	/// RecipientChoice decides which pointer in Info is read, because all three share one slot.
	/// </summary>
	public struct RecipientEncodeInfo
	{
		public uint RecipientChoice;

		public NativeMethods.RecipientInfoUnion Info;
	}

	[StructLayout(LayoutKind.Explicit)]
	public struct RecipientInfoUnion
	{
		[FieldOffset(0)]
		public IntPtr KeyTrans;

		[FieldOffset(0)]
		public IntPtr KeyAgree;

		[FieldOffset(0)]
		public IntPtr MailList;
	}

	/// <summary>
	/// RecipientId is embedded by value, so its union is part of this struct's own layout.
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
	/// Passed as the encodeInfo pointer of CryptMsgOpenToEncode, so it must be marshalled to
	/// unmanaged memory first.
	/// </summary>
	public struct EnvelopedEncodeInfo
	{
		public IntPtr ProviderHandle;

		public IntPtr AlgorithmPointer;

		public uint Flags;

		public uint Count;

		public uint Size;

		public IntPtr Data;

		public uint Reserved;
	}

	/// <summary>
	/// Signers and Certs point to unmanaged arrays that the caller allocates and keeps alive for
	/// the encode call.
	/// </summary>
	public struct SignedEncodeInfo
	{
		public uint Size;

		public IntPtr Signers;

		public uint CertCount;

		public IntPtr Certs;

		public IntPtr Crls;
	}

	public struct CertInfo
	{
		public uint Version;

		public NativeMethods.IntegerBlob SerialNumber;

		public NativeMethods.AlgorithmIdentifier SignatureAlgorithm;

		/// <summary>
		/// Issuer and Subject hold encoded names. A pointer to either one is what CertNameToStr
		/// takes as name.
		/// </summary>
		public NativeMethods.IntegerBlob Issuer;

		public NativeMethods.FileTime NotBefore;

		public NativeMethods.FileTime NotAfter;

		public NativeMethods.IntegerBlob Subject;

		public NativeMethods.PublicKeyInfo SubjectPublicKeyInfo;

		public NativeMethods.BitBlob IssuerUniqueId;

		public NativeMethods.BitBlob SubjectUniqueId;

		public uint ExtensionCount;

		public IntPtr Extensions;
	}

	public struct BitBlob
	{
		public int Size;

		public IntPtr Data;

		/// <summary>
		/// Counts the unused low-order bits in the last byte of Data.
		/// </summary>
		public uint UnusedBits;
	}

	/// <summary>
	/// The two halves of one 64-bit count of 100-nanosecond ticks. With High 1 and Low 0, the value
	/// is ((ulong)1 &lt;&lt; 32) | 0 = 4294967296 ticks.
	/// </summary>
	public struct FileTime
	{
		public uint Low;

		public uint High;
	}

	public struct PublicKeyInfo
	{
		public NativeMethods.AlgorithmIdentifier Algorithm;

		public NativeMethods.BitBlob PublicKey;
	}

	/// <summary>
	/// Offsets assume 8-byte pointers, so this view only matches 64-bit processes.
	/// DnsRecordHeader32 is the 4-byte pointer equivalent.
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
	/// Fixed header in bytes 0–31 with the data union from 32. Only the overlapping fields that
	/// match Type are meaningful for a given record.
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
		/// An A record reads IpAddress, a name record reads NameHost, TXT reads StringCount, MX
		/// reads NameExchange and SRV reads NameTarget, all at the same offset.
		/// </summary>
		[FieldOffset(32)]
		public uint IpAddress;

		[FieldOffset(32)]
		public IntPtr NameHost;

		[FieldOffset(32)]
		public uint StringCount;

		/// <summary>
		/// With 8-byte pointers, the slot after the 4-byte count is aligned to 40, the same offset
		/// MX and SRV use for their numeric fields.
		/// </summary>
		[FieldOffset(40)]
		public IntPtr Strings;

		[FieldOffset(32)]
		public IntPtr NameExchange;

		[FieldOffset(40)]
		public ushort Preference;

		[FieldOffset(42)]
		public ushort MxPad;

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
	/// The same layout as DnsRecord64 with 4-byte pointers, so the header ends at 24 and the second
	/// data slot starts at 28.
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

		[FieldOffset(28)]
		public IntPtr Strings;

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
	/// Apart from NoError, each value is 9000 plus the DNS response code: FormatError 9001 is code
	/// 1, and the implicit ServerFailure is 9002, code 2.
	/// </summary>
	private enum DnsResponseCode
	{
		NoError,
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
		/// <summary>
		/// Jumps to 9016 because codes 11 to 15 aren't listed. The implicit BadKey becomes 9017.
		/// </summary>
		BadSig = 9016,
		BadKey,
		BadTime = 9018
	}

	/// <summary>
	/// Values are bit flags that can be ORed for the options argument. Standard is 0, meaning no
	/// flags.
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
		/// <summary>
		/// -16777216 is 0xFF000000, the whole top byte.
		/// </summary>
		Reserved = -16777216,
		ReturnMessage = 512,
		Standard = 0,
		TreatAsFqdn = 4096,
		UseTcpOnly = 2,
		WireOnly = 256
	}

	/// <summary>
	/// Values are the standard DNS record type numbers and are passed directly as DnsQuery's type.
	/// </summary>
	private enum DnsRecordType
	{
		A = 1,
		Cname = 5,
		Mx = 15,
		Srv = 33
	}
}
