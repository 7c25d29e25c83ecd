/*
 * Declares Secur32 constants, entry points and struct layouts for building Schannel credentials,
 * running a client handshake, and encrypting or decrypting messages through SecBufferDesc
 * descriptors. Managed callers fill these structs and pass them by reference or as unmanaged
 * pointers. Status results come back as int and are tested by sign.
 */
using System.Runtime.InteropServices;
#pragma warning disable CS0169

internal class SspiNative
{
	/// <summary>
	/// Read from StringTable during type initialization, so a failed lookup makes the whole class
	/// unusable.
	/// </summary>
	public static readonly string PackageName = StringTable.Get(28570);
	public static readonly uint RsaKeyExchangeAlgorithm = 41984u;
	/// <summary>
	/// Credential-use values: Inbound 1 and Outbound 2 combine into Both 3.
	/// </summary>
	public static readonly uint CredentialsInbound = 1u;
	public static readonly uint CredentialsOutbound = 2u;
	public static readonly uint CredentialsBoth = 3u;
	public static readonly uint CredentialsDefault = 4u;
	/// <summary>
	/// 0xF0000000 covers the top four bits of a 32-bit value.
	/// </summary>
	public static readonly uint ProtocolHighMask = 4026531840u;
	public static readonly uint NoDefaultCredentials = 16u;
	public static readonly uint ManualCredentialValidation = 8u;
	/// <summary>
	/// Each protocol pairs a server bit with the client bit just above it, and the combined names
	/// OR the two. For example, Ssl3 = 16 | 32 = 48, Tls1 = 64 | 128 = 192 and Ssl2 = 4 | 8 = 12.
	/// </summary>
	public static readonly uint Ssl3Server = 16u;
	public static readonly uint Ssl3Client = 32u;
	public static readonly uint Ssl3 = Ssl3Server | Ssl3Client;
	/// <summary>
	/// Version values named after the two credential structures declared below: 4 for SchannelCred
	/// and 5 for SchCredentials.
	/// </summary>
	public static readonly uint SchannelCredVersion = 4u;
	public static readonly uint SchCredentialsVersion = 5u;
	public static readonly uint Tls1Server = 64u;
	public static readonly uint Tls1Client = 128u;
	public static readonly uint Tls1 = Tls1Server | Tls1Client;
	public static readonly uint Ssl2Server = 4u;
	public static readonly uint Ssl2Client = 8u;
	public static readonly uint Ssl2 = Ssl2Server | Ssl2Client;
	/// <summary>
	/// Read as an int, codes with the top bit set turn negative, such as UnknownCredentials
	/// 0x8009030D and IncompleteMessage 0x80090318. Informational codes such as ContinueNeeded
	/// 0x00090312 stay positive, so a sign test tells failure apart from success-with-information.
	/// </summary>
	public static readonly uint StatusOk = 0u;
	public static readonly uint UnknownCredentials = 2148074253u;
	public static readonly uint ContinueNeeded = 590610u;
	public static readonly uint CompleteAndContinue = 590612u;
	public static readonly uint CompleteNeeded = 590611u;
	public static readonly uint IncompleteMessage = 2148074264u;
	public static readonly uint IncompleteCredentials = 590624u;
	public static readonly uint Renegotiate = 590625u;
	public static readonly uint ContextExpired = 590615u;
	public static readonly uint StreamSizesAttribute = 4u;
	/// <summary>
	/// Request bits are distinct powers of two that are ORed together. For example, MutualAuth 2 |
	/// ReplayDetect 4 | SequenceDetect 8 | Confidentiality 16 = 30. With AllocateMemory 256 set,
	/// the package allocates the output tokens, and they must be released with FreeContextBuffer.
	/// </summary>
	public static readonly uint MutualAuthRequest = 2u;
	public static readonly uint SequenceDetectRequest = 8u;
	public static readonly uint ReplayDetectRequest = 4u;
	public static readonly uint ConfidentialityRequest = 16u;
	public static readonly uint AllocateMemoryRequest = 256u;
	public static readonly uint ExtendedErrorRequest = 16384u;
	public static readonly uint StreamRequest = 32768u;
	public static readonly uint NativeDataRepresentation = 16u;
	/// <summary>
	/// SecBufferVersion 0 is the value ToNativePointer writes into SecBufferDesc.Version. The
	/// Buffer* codes go in SecBuffer.BufferType.
	/// </summary>
	public static readonly uint SecBufferVersion = 0u;
	public static readonly uint BufferEmpty = 0u;
	public static readonly uint BufferData = 1u;
	public static readonly uint BufferToken = 2u;
	public static readonly uint BufferExtra = 5u;
	public static readonly uint BufferStreamTrailer = 6u;
	public static readonly uint BufferStreamHeader = 7u;
	public static readonly uint IssuerListExAttribute = 89u;
	public static readonly int IntegerOption = 2;
	/// <summary>
	/// The package allocates the SecPkgInfo that packageInfo points to. Read it with PtrToStructure
	/// and release it with FreeContextBuffer.
	/// </summary>
	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "QuerySecurityPackageInfoW", SetLastError = true)]
	public static extern int QuerySecurityPackageInfo([MarshalAs(UnmanagedType.LPWStr)] string packageName, ref nint packageInfo);

	[DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", SetLastError = true)]
	public static extern int FreeContextBuffer(nint buffer);

	/// <summary>
	/// Three declarations bind AcquireCredentialsHandleW with different authData parameters: a raw
	/// pointer, a SchannelCred by reference, or a SchCredentials by reference. The struct chosen
	/// should match the Version value set inside it.
	/// </summary>
	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW", SetLastError = true)]
	public static extern int AcquireCredentialsHandle([MarshalAs(UnmanagedType.LPWStr)] string principal, [MarshalAs(UnmanagedType.LPWStr)] string package, uint credentialUse, nint logonId, nint authData, nint getKeyFunction, nint getKeyArgument, ref SecHandle credential, nint expiry);

	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW", SetLastError = true)]
	public static extern int AcquireSchannelCredentials([MarshalAs(UnmanagedType.LPWStr)] string principal, [MarshalAs(UnmanagedType.LPWStr)] string package, uint credentialUse, nint logonId, ref SchannelCred authData, nint getKeyFunction, nint getKeyArgument, ref SecHandle credential, nint expiry);

	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW", SetLastError = true)]
	public static extern int AcquireSchCredentials([MarshalAs(UnmanagedType.LPWStr)] string principal, [MarshalAs(UnmanagedType.LPWStr)] string package, uint credentialUse, nint logonId, ref SchCredentials authData, nint getKeyFunction, nint getKeyArgument, ref SecHandle credential, nint expiry);

	/// <summary>
	/// InitializeSecurityContextW is bound three ways. One takes a string target and one a pointer
	/// target that can be nint.Zero; both take the context as a pointer, so a first handshake call
	/// can pass zero. The third passes the existing context by reference for later rounds.
	/// </summary>
	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW", SetLastError = true)]
	public static extern int InitializeSecurityContext(ref SecHandle credential, nint context, [MarshalAs(UnmanagedType.LPWStr)] string targetName, uint contextRequest, uint reserved1, uint targetDataRep, nint input, uint reserved2, ref SecHandle newContext, nint output, ref uint contextAttributes, nint expiry);

	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW", SetLastError = true)]
	public static extern int InitializeSecurityContextNoTarget(ref SecHandle credential, nint context, nint targetName, uint contextRequest, uint reserved1, uint targetDataRep, nint input, uint reserved2, ref SecHandle newContext, nint output, ref uint contextAttributes, nint expiry);

	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW", SetLastError = true)]
	public static extern int ContinueSecurityContext(ref SecHandle credential, ref SecHandle context, nint targetName, uint contextRequest, uint reserved1, uint targetDataRep, nint input, uint reserved2, ref SecHandle newContext, nint output, ref uint contextAttributes, nint expiry);

	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "CompleteAuthToken", SetLastError = true)]
	public static extern int CompleteAuthToken(ref SecHandle context, nint token);

	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "DeleteSecurityContext", SetLastError = true)]
	public static extern int DeleteSecurityContext(ref SecHandle context);

	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "FreeCredentialsHandle", SetLastError = true)]
	public static extern int FreeCredentialsHandle(ref SecHandle credential);

	/// <summary>
	/// This declaration only fits attributes whose result is a StreamSizes, such as
	/// StreamSizesAttribute.
	/// </summary>
	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryContextAttributes", SetLastError = true)]
	public static extern int QueryContextAttributes(ref SecHandle context, uint attribute, ref StreamSizes buffer);

	/// <summary>
	/// The message argument is an unmanaged SecBufferDesc pointer, such as the one ToNativePointer
	/// returns. Both calls work on the buffers in place.
	/// </summary>
	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "EncryptMessage", SetLastError = true)]
	public static extern int EncryptMessage(ref SecHandle context, uint qualityOfProtection, nint message, uint sequenceNumber);

	[DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "DecryptMessage", SetLastError = true)]
	public static extern int DecryptMessage(ref SecHandle context, nint message, uint sequenceNumber, ref uint qualityOfProtection);

	/// <summary>
	/// Field order and types mirror the native layouts. C# structs default to sequential layout, so
	/// reordering or retyping a field in any struct here shifts every later offset that Secur32
	/// reads or writes.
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

	public struct IssuerListInfo
	{
		public nint Issuers;

		public uint IssuerCount;
	}

	public struct DataBlob
	{
		public uint Length;

		public nint Data;
	}

	public struct ChainSearchParameters
	{
		public uint Size;

		public nint UsageIdentifier;

		public uint KeySpec;

		public uint AcquireFlags;

		public uint IssuerCount;

		public nint Issuers;

		public nint FindCallback;

		public nint FindArgument;

		public nint IssuerChainIndex;

		public nint IssuerElementIndex;
	}

	/// <summary>
	/// Filled by QueryContextAttributes. GetMaximumMessageSize reads MaximumMessage from it.
	/// </summary>
	public struct StreamSizes
	{
		public uint HeaderSize;

		public uint TrailerSize;

		public uint MaximumMessage;

		public uint BufferCount;

		public uint BlockSize;
	}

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

	public struct AuthIdentity
	{
		public nint User;

		public uint UserLength;

		public nint Domain;

		public uint DomainLength;

		public nint Password;

		public uint PasswordLength;

		public uint Flags;
	}

	/// <summary>
	/// Size is the byte count at Buffer. SecBufferList writes these entries back to back, stepping
	/// by their marshaled size.
	/// </summary>
	public struct SecBuffer
	{
		public uint Size;

		public uint BufferType;

		public nint Buffer;
	}

	/// <summary>
	/// BufferCount entries start at the Buffers address.
	/// </summary>
	public struct SecBufferDesc
	{
		public uint Version;

		public uint BufferCount;

		public nint Buffers;
	}

	/// <summary>
	/// Two pointer-sized words, 16 bytes in a 64-bit process.
	/// </summary>
	public struct SecHandle
	{
		public nint Lower;

		public nint Upper;
	}

	public struct ChainPolicyParameters
	{
		private uint size;

		private int flags;

		private nint extraPolicyParameters;
	}
}
