/// <summary>
/// Declares Secur32 SSPI entry points, the structs whose field order mirrors the native records
/// they are marshaled to, and the flags, status codes and buffer types exchanged with those calls.
/// The numeric values are readonly statics set once in the static constructor rather than
/// constants. The declarations follow the usual SSPI flow: credentials are acquired into a
/// SecHandle, and InitializeSecurityContext is called repeatedly, passing token buffers through
/// descriptor pointers. The finished context then protects data with EncryptMessage and
/// DecryptMessage, sized by the stream sizes queried from it.
/// </summary>
internal class SspiNative
{
	/// <summary>
	/// Field order and widths mirror the native package-info record, with the two ushorts packed
	/// between the uints. Name and Comment point at native strings, and the block
	/// QuerySecurityPackageInfo returns is released with FreeContextBuffer.
	/// </summary>
	public struct SecPkgInfo
	{
		public uint Capabilities;

		public ushort Version;

		public ushort RpcId;

		public uint MaxToken;

		public nint Name;

		public nint Comment;
	}

	/// <summary>
	/// Holds the same two fields as CryptBlob but in the opposite order, so the two are not
	/// interchangeable. On 64-bit this one puts the pointer at offset 0, while CryptBlob puts it at
	/// offset 8, after the uint and its padding.
	/// </summary>
	public struct NativeBlobReference
	{
		public nint Data;

		public uint Size;
	}

	public struct CryptBlob
	{
		public uint Size;

		public nint Data;
	}

	public struct NativeContextInfo
	{
		public uint Size;

		public uint Type;

		public uint Flags;

		public nint Data;

		public uint Count;

		public nint Reserved1;

		public nint Reserved2;

		public nint Reserved3;

		public nint Reserved4;

		public nint Reserved5;
	}

	/// <summary>
	/// Filled by QueryContextAttributes with AttributeStreamSizes. Header and Trailer give the
	/// bytes to reserve in the StreamHeader and StreamTrailer buffers around the data, and
	/// MaximumMessage caps the data a single EncryptMessage call may carry.
	/// </summary>
	public struct StreamSizes
	{
		public uint Header;

		public uint Trailer;

		public uint MaximumMessage;

		public uint Buffers;

		public uint BlockSize;
	}

	/// <summary>
	/// Passed by address to the matching AcquireCredentialsHandle overload, which expects Version
	/// to be SchannelCredVersion. EnabledProtocols takes masks such as Tls1, and Flags takes values
	/// such as NoDefaultCredentials.
	/// </summary>
	public struct SchannelCred
	{
		public uint Version;

		public uint CredentialCount;

		public nint Credentials;

		public nint RootStore;

		public uint MapperCount;

		public nint Mappers;

		public uint SupportedAlgorithmCount;

		public nint SupportedAlgorithms;

		public uint EnabledProtocols;

		public uint MinimumCipherStrength;

		public uint MaximumCipherStrength;

		public uint SessionLifespan;

		public uint Flags;

		public uint CredentialFormat;
	}

	/// <summary>
	/// Has CredentialFormat directly after Version and no EnabledProtocols or cipher-strength
	/// fields, so it cannot stand in for SchannelCred. It pairs with SchCredentialsVersion.
	/// </summary>
	public struct SchCredentials
	{
		public uint Version;

		public uint CredentialFormat;

		public uint CredentialCount;

		public nint Credentials;

		public nint RootStore;

		public uint MapperCount;

		public nint Mappers;

		public uint SessionLifespan;

		public uint Flags;

		public uint TlsParameterCount;

		public nint TlsParameters;
	}

	public struct NativeListRecord
	{
		public nint FirstList;

		public uint FirstCount;

		public nint SecondList;

		public uint SecondCount;

		public nint ThirdList;

		public uint ThirdCount;

		public uint Flags;
	}

	/// <summary>
	/// Size is the byte length, Type is one of the Buffer values, and Buffer points at the bytes.
	/// With RequestAllocateMemory the package fills Buffer itself, and that memory is released with
	/// FreeContextBuffer.
	/// </summary>
	public struct SecBuffer
	{
		public uint Size;

		public uint Type;

		public nint Buffer;
	}

	public struct SecBufferDesc
	{
		public uint Version;

		public uint Count;

		public nint Buffers;
	}

	/// <summary>
	/// An opaque pair of pointer-sized values that native calls fill through ref. A credential
	/// handle is released with FreeCredentialsHandle and a context handle with
	/// DeleteSecurityContext.
	/// </summary>
	public struct SecHandle
	{
		public nint Lower;

		public nint Upper;
	}

	public struct ReservedRecord
	{
		private uint value;

		private int count;

		private nint pointer;
	}

	public static readonly string SecurityPackageName;

	public static readonly uint RsaKeyExchangeAlgorithm;

	public static readonly uint CredentialsInbound;

	public static readonly uint CredentialsOutbound;

	public static readonly uint CredentialsBoth;

	public static readonly uint SchannelCredVersion;

	public static readonly uint BufferAttributeMask;

	public static readonly uint NoDefaultCredentials;

	public static readonly uint ManualCredentialValidation;

	public static readonly uint Ssl3Server;

	public static readonly uint Ssl3Client;

	public static readonly uint Ssl3;

	public static readonly uint ProtocolFlag4;

	public static readonly uint SchCredentialsVersion;

	public static readonly uint Tls1Server;

	public static readonly uint Tls1Client;

	public static readonly uint Tls1;

	public static readonly uint Ssl2Server;

	public static readonly uint Ssl2Client;

	public static readonly uint Ssl2;

	public static readonly uint SecOk;

	public static readonly uint SecUnknownCredentials;

	public static readonly uint SecContinueNeeded;

	public static readonly uint SecCompleteNeeded;

	public static readonly uint SecCompleteAndContinue;

	public static readonly uint SecIncompleteMessage;

	public static readonly uint SecIncompleteCredentials;

	public static readonly uint SecRenegotiate;

	public static readonly uint SecContextExpired;

	public static readonly uint AttributeStreamSizes;

	public static readonly uint AttributeLifespan;

	public static readonly uint RequestSequenceDetect;

	public static readonly uint RequestReplayDetect;

	public static readonly uint RequestConfidentiality;

	public static readonly uint RequestAllocateMemory;

	public static readonly uint RequestExtendedError;

	public static readonly uint RequestStream;

	public static readonly uint SecurityNativeDataRepresentation;

	public static readonly uint SecBufferVersion;

	public static readonly uint BufferEmpty;

	public static readonly uint BufferData;

	public static readonly uint BufferToken;

	public static readonly uint BufferExtra;

	public static readonly uint BufferStreamTrailer;

	public static readonly uint BufferStreamHeader;

	public static readonly uint AttributeIssuerListEx;

	public static readonly int TokenBufferCount;

	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "QuerySecurityPackageInfoW")]
	public static extern int QuerySecurityPackageInfo(string packageName, ref nint packageInfo);

	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, EntryPoint = "FreeContextBuffer")]
	public static extern int FreeContextBuffer(nint buffer);

	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "AcquireCredentialsHandleW")]
	public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, nint logonId, nint authData, nint getKeyFunction, nint getKeyArgument, ref SspiNative.SecHandle credential, nint expiry);

	/// <summary>
	/// The three AcquireCredentialsHandle overloads share one entry point and differ only in
	/// authData: a raw pointer, or a SchannelCred or SchCredentials passed by address through ref.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "AcquireCredentialsHandleW")]
	public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, nint logonId, ref SspiNative.SchannelCred authData, nint getKeyFunction, nint getKeyArgument, ref SspiNative.SecHandle credential, nint expiry);

	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "AcquireCredentialsHandleW")]
	public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, nint logonId, ref SspiNative.SchCredentials authData, nint getKeyFunction, nint getKeyArgument, ref SspiNative.SecHandle credential, nint expiry);

	/// <summary>
	/// Input and output take pointers to a SecBufferDesc, such as the one ToNativeDescriptor
	/// returns. The overloads cover a first call with no context (pass zero) and later calls that
	/// pass the context handle by ref, with the target name given as a string or a raw pointer.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "InitializeSecurityContextW")]
	public static extern int InitializeSecurityContext(ref SspiNative.SecHandle credential, nint context, string targetName, uint contextRequest, uint reserved1, uint targetDataRepresentation, nint input, uint reserved2, ref SspiNative.SecHandle newContext, nint output, ref uint contextAttributes, nint expiry);

	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "InitializeSecurityContextW")]
	public static extern int InitializeSecurityContext(ref SspiNative.SecHandle credential, nint context, nint targetName, uint contextRequest, uint reserved1, uint targetDataRepresentation, nint input, uint reserved2, ref SspiNative.SecHandle newContext, nint output, ref uint contextAttributes, nint expiry);

	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "InitializeSecurityContextW")]
	public static extern int InitializeSecurityContext(ref SspiNative.SecHandle credential, ref SspiNative.SecHandle context, nint targetName, uint contextRequest, uint reserved1, uint targetDataRepresentation, nint input, uint reserved2, ref SspiNative.SecHandle newContext, nint output, ref uint contextAttributes, nint expiry);

	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "CompleteAuthToken")]
	public static extern int CompleteAuthToken(ref SspiNative.SecHandle context, nint token);

	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "DeleteSecurityContext")]
	public static extern int DeleteSecurityContext(ref SspiNative.SecHandle context);

	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "FreeCredentialsHandle")]
	public static extern int FreeCredentialsHandle(ref SspiNative.SecHandle credential);

	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "QueryContextAttributes")]
	public static extern int QueryContextAttributes(ref SspiNative.SecHandle context, uint attribute, ref SspiNative.StreamSizes buffer);

	/// <summary>
	/// The message descriptor is updated in place. EncryptMessage fills the header, data and
	/// trailer buffers it is given, while DecryptMessage retypes buffers, marking plaintext as
	/// BufferData and unconsumed input as BufferExtra.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "EncryptMessage")]
	public static extern int EncryptMessage(ref SspiNative.SecHandle context, uint qualityOfProtection, nint message, uint sequenceNumber);

	[System.Runtime.InteropServices.DllImport("Secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, EntryPoint = "DecryptMessage")]
	public static extern int DecryptMessage(ref SspiNative.SecHandle context, nint message, uint sequenceNumber, ref uint qualityOfProtection);

	/// <summary>
	/// Composite masks read fields set earlier in this constructor, so line order matters. Ssl3
	/// becomes 16 | 32 = 48, Tls1 becomes 64 | 128 = 192 and Ssl2 becomes 4 | 8 = 12, and moving
	/// one of these lines above its parts would leave it at 0.
	/// </summary>
	static SspiNative()
	{
		SecurityPackageName = EncodedStrings.Decode(10437);
		RsaKeyExchangeAlgorithm = 41984u;
		CredentialsInbound = 1u;
		CredentialsOutbound = 2u;
		CredentialsBoth = 3u;
		SchannelCredVersion = 4u;
		BufferAttributeMask = 4026531840u;
		// These values go in a credential record's Flags, a field separate from EnabledProtocols,
		// so NoDefaultCredentials sharing the value 16 with Ssl3Server causes no clash.
		NoDefaultCredentials = 16u;
		ManualCredentialValidation = 8u;
		Ssl3Server = 16u;
		Ssl3Client = 32u;
		Ssl3 = Ssl3Server | Ssl3Client;
		ProtocolFlag4 = 4u;
		SchCredentialsVersion = 5u;
		Tls1Server = 64u;
		Tls1Client = 128u;
		Tls1 = Tls1Server | Tls1Client;
		Ssl2Server = 4u;
		Ssl2Client = 8u;
		Ssl2 = Ssl2Server | Ssl2Client;
		SecOk = 0u;
		// The native calls return int, but failure codes such as this one exceed int.MaxValue, so
		// compare against the status cast to uint. For example, 2148074253 arrives as the int
		// -2146893043.
		SecUnknownCredentials = 2148074253u;
		// These informational codes fit in a positive int. After InitializeSecurityContext,
		// SecContinueNeeded means another token round trip is needed, and SecCompleteNeeded or
		// SecCompleteAndContinue mean CompleteAuthToken must be called.
		SecContinueNeeded = 590610u;
		SecCompleteNeeded = 590611u;
		SecCompleteAndContinue = 590612u;
		// DecryptMessage returns SecIncompleteMessage when the input holds only part of a record,
		// so more bytes must be read and the call repeated.
		SecIncompleteMessage = 2148074264u;
		SecIncompleteCredentials = 590624u;
		SecRenegotiate = 590625u;
		SecContextExpired = 590615u;
		AttributeStreamSizes = 4u;
		AttributeLifespan = 2u;
		// Request flags are ORed into contextRequest. For example, SequenceDetect | ReplayDetect |
		// Confidentiality | AllocateMemory | Stream gives 8 + 4 + 16 + 256 + 32768 = 33052.
		RequestSequenceDetect = 8u;
		RequestReplayDetect = 4u;
		RequestConfidentiality = 16u;
		RequestAllocateMemory = 256u;
		RequestExtendedError = 16384u;
		RequestStream = 32768u;
		SecurityNativeDataRepresentation = 16u;
		SecBufferVersion = 0u;
		BufferEmpty = 0u;
		BufferData = 1u;
		BufferToken = 2u;
		BufferExtra = 5u;
		BufferStreamTrailer = 6u;
		BufferStreamHeader = 7u;
		AttributeIssuerListEx = 89u;
		TokenBufferCount = 2;
	}
}
