/*
 * Declares the Secur32 interop surface for Schannel: structs that mirror the native SSPI layouts,
 * status and flag values, and P/Invoke entry points for credentials, context setup, stream sizes
 * and message encryption. The structs use C#'s default sequential layout, so field order and types
 * must match the native definitions exactly. All values are static readonly fields set in the
 * static constructor, which runs before any of them is first read. The native functions return int
 * status codes while the status values here are uint, so comparisons need a cast.
 */
using System;
using System.Runtime.InteropServices;

internal class SspiNative
{
	/// <summary>
	/// Name and Comment are pointers to native strings, not managed strings, inside the block that
	/// QuerySecurityPackageInfo returns.
	/// </summary>
	public struct SecPkgInfo
	{
		public uint Capabilities;

		public ushort Version;

		public ushort RpcId;

		public uint MaxToken;

		public IntPtr Name;

		public IntPtr Comment;
	}

	public struct IssuerListInfo
	{
		public IntPtr Issuers;

		public uint IssuerCount;
	}

	public struct CryptBlob
	{
		public uint Size;

		public IntPtr Data;
	}

	public struct ChainFindParameters
	{
		public uint Size;

		public IntPtr UsageIdentifier;

		public uint KeySpec;

		public uint Flags;

		public uint IssuerCount;

		public IntPtr Issuers;

		public IntPtr FindCallback;

		public IntPtr FindArgument;

		public IntPtr IssuerChainIndex;

		public IntPtr IssuerElementIndex;
	}

	/// <summary>
	/// Filled by QueryContextAttributes when the attribute is SecpkgAttrStreamSizes; Header and
	/// Trailer give the byte counts that surround each encrypted message, and MaximumMessage the
	/// largest payload.
	/// </summary>
	public struct StreamSizes
	{
		public uint Header;

		public uint Trailer;

		public uint MaximumMessage;

		public uint BufferCount;

		public uint BlockSize;
	}

	/// <summary>
	/// Paired with SchannelCredVersion, while SchCredentials is paired with SchCredentialsVersion;
	/// each has its own AcquireCredentialsHandle overload so the matching layout is marshalled by
	/// ref.
	/// </summary>
	public struct SchannelCred
	{
		public uint Version;

		public uint CredentialCount;

		public IntPtr Credentials;

		public IntPtr RootStore;

		public uint MapperCount;

		public IntPtr Mappers;

		public uint SupportedAlgorithmCount;

		public IntPtr SupportedAlgorithms;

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

		public IntPtr Credentials;

		public IntPtr RootStore;

		public uint MapperCount;

		public IntPtr Mappers;

		public uint SessionLifespan;

		public uint Flags;

		public uint TlsParameterCount;

		public IntPtr TlsParameters;
	}

	public struct AuthIdentity
	{
		public IntPtr User;

		public uint UserLength;

		public IntPtr Domain;

		public uint DomainLength;

		public IntPtr Password;

		public uint PasswordLength;

		public uint Flags;
	}

	/// <summary>
	/// Size is the byte length of the memory at Buffer, and Type holds one of the Secbuffer values,
	/// possibly with bits from SecbufferAttributeMask set.
	/// </summary>
	public struct SecBuffer
	{
		public uint Size;

		public uint Type;

		public IntPtr Buffer;
	}

	/// <summary>
	/// Buffers points to BufferCount consecutive SecBuffer structs; SecurityBufferList builds and
	/// reads this shape.
	/// </summary>
	public struct SecBufferDesc
	{
		public uint Version;

		public uint BufferCount;

		public IntPtr Buffers;
	}

	/// <summary>
	/// Two pointer-sized fields, so 16 bytes on 64-bit; credential and context handles are passed
	/// by ref so the native side can fill them in.
	/// </summary>
	public struct SecHandle
	{
		public IntPtr Lower;

		public IntPtr Upper;
	}

	public struct RawSecBuffer
	{
		private uint size;

		private int type;

		private IntPtr buffer;
	}

	public static readonly string PackageName;

	public static readonly uint CalgRsaKeyx;

	public static readonly uint SecpkgCredInbound;

	public static readonly uint SecpkgCredOutbound;

	public static readonly uint SecpkgCredBoth;

	public static readonly uint SecbufferMissing;

	public static readonly uint SecbufferAttributeMask;

	public static readonly uint SchCredNoDefaultCreds;

	public static readonly uint SchCredManualCredValidation;

	public static readonly uint SpProtSsl3Server;

	public static readonly uint SpProtSsl3Client;

	public static readonly uint SpProtSsl3;

	public static readonly uint SchannelCredVersion;

	public static readonly uint SchCredentialsVersion;

	public static readonly uint SpProtTls1Server;

	public static readonly uint SpProtTls1Client;

	public static readonly uint SpProtTls1;

	public static readonly uint SpProtSsl2Server;

	public static readonly uint SpProtSsl2Client;

	public static readonly uint SpProtSsl2;

	public static readonly uint SecEOk;

	public static readonly uint SecEUnknownCredentials;

	public static readonly uint SecIContinueNeeded;

	public static readonly uint SecICompleteAndContinue;

	public static readonly uint SecICompleteNeeded;

	public static readonly uint SecEIncompleteMessage;

	public static readonly uint SecIIncompleteCredentials;

	public static readonly uint SecIRenegotiate;

	public static readonly uint SecIContextExpired;

	public static readonly uint SecpkgAttrStreamSizes;

	public static readonly uint IscReqMutualAuth;

	public static readonly uint IscReqSequenceDetect;

	public static readonly uint IscReqReplayDetect;

	public static readonly uint IscReqConfidentiality;

	public static readonly uint IscReqAllocateMemory;

	public static readonly uint IscReqExtendedError;

	public static readonly uint IscReqStream;

	public static readonly uint SecurityNativeDrep;

	public static readonly uint SecbufferVersion;

	public static readonly uint SecbufferEmpty;

	public static readonly uint SecbufferData;

	public static readonly uint SecbufferToken;

	public static readonly uint SecbufferExtra;

	public static readonly uint SecbufferStreamTrailer;

	public static readonly uint SecbufferStreamHeader;

	public static readonly uint SecpkgAttrIssuerListEx;

	public static readonly int DefaultBufferCount;

	/// <summary>
	/// packageInfo receives a pointer to a SecPkgInfo block allocated by Secur32, to be released
	/// with FreeContextBuffer.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int QuerySecurityPackageInfo(string packageName, ref IntPtr packageInfo);

	[DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern int FreeContextBuffer(IntPtr contextBuffer);

	/// <summary>
	/// The three overloads differ only in how authData is marshalled: as a raw pointer, or as a
	/// SchannelCred or SchCredentials passed by reference.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

	[DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, ref SchannelCred authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

	[DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, ref SchCredentials authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

	/// <summary>
	/// The overloads let context and targetName be passed as IntPtr.Zero when there is no context
	/// or name yet, or let context be an existing SecHandle; input and output take descriptor
	/// pointers such as those from SecurityBufferList.ToNativeDescriptor.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int InitializeSecurityContext(ref SecHandle credential, IntPtr context, string targetName, uint contextRequest, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

	[DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int InitializeSecurityContext(ref SecHandle credential, IntPtr context, IntPtr targetName, uint contextRequest, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

	[DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int InitializeSecurityContext(ref SecHandle credential, ref SecHandle context, IntPtr targetName, uint contextRequest, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

	[DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int CompleteAuthToken(ref SecHandle context, IntPtr token);

	[DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int DeleteSecurityContext(ref SecHandle context);

	[DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int FreeCredentialsHandle(ref SecHandle credential);

	[DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int QueryContextAttributes(ref SecHandle context, uint attribute, ref StreamSizes buffer);

	/// <summary>
	/// message is a SecBufferDesc pointer whose buffers are processed in place, and the buffer
	/// types may be rewritten, which SecurityBufferList.ReadBuffers can read back.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "EncryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int EncryptMessage(ref SecHandle context, uint qualityOfProtection, IntPtr message, uint sequenceNumber);

	[DllImport("Secur32.dll", EntryPoint = "DecryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int DecryptMessage(ref SecHandle context, IntPtr message, uint sequenceNumber, ref uint qualityOfProtection);

	static SspiNative()
	{
		PackageName = kquxusl.zteftmvp(7415);
		CalgRsaKeyx = 41984u;
		SecpkgCredInbound = 1u;
		SecpkgCredOutbound = 2u;
		SecpkgCredBoth = 3u;
		SecbufferMissing = 4u;
		// 4026531840 is 0xF0000000, the top four bits of a 32-bit value.
		SecbufferAttributeMask = 4026531840u;
		SchCredNoDefaultCreds = 16u;
		SchCredManualCredValidation = 8u;
		SpProtSsl3Server = 16u;
		SpProtSsl3Client = 32u;
		// Combined protocol masks are OR-ed from the server and client bits: 16 | 32 = 48 here, 64
		// | 128 = 192 for TLS 1 and 4 | 8 = 12 for SSL 2.
		SpProtSsl3 = SpProtSsl3Server | SpProtSsl3Client;
		SchannelCredVersion = 4u;
		SchCredentialsVersion = 5u;
		SpProtTls1Server = 64u;
		SpProtTls1Client = 128u;
		SpProtTls1 = SpProtTls1Server | SpProtTls1Client;
		SpProtSsl2Server = 4u;
		SpProtSsl2Client = 8u;
		SpProtSsl2 = SpProtSsl2Server | SpProtSsl2Client;
		SecEOk = 0u;
		// Values at or above 2^31 turn negative when cast to the int that the native calls return:
		// 2148074253 becomes -2146893043, so compare only after casting.
		SecEUnknownCredentials = 2148074253u;
		// Informational codes such as this one stay below 2^31 and keep their value when cast to
		// int.
		SecIContinueNeeded = 590610u;
		SecICompleteAndContinue = 590612u;
		SecICompleteNeeded = 590611u;
		SecEIncompleteMessage = 2148074264u;
		SecIIncompleteCredentials = 590624u;
		SecIRenegotiate = 590625u;
		SecIContextExpired = 590615u;
		SecpkgAttrStreamSizes = 4u;
		// The request flags are distinct powers of two meant to be OR-ed: mutual auth, replay
		// detection, sequence detection and confidentiality together give 2 | 4 | 8 | 16 = 30.
		IscReqMutualAuth = 2u;
		IscReqSequenceDetect = 8u;
		IscReqReplayDetect = 4u;
		IscReqConfidentiality = 16u;
		IscReqAllocateMemory = 256u;
		IscReqExtendedError = 16384u;
		IscReqStream = 32768u;
		SecurityNativeDrep = 16u;
		// SecbufferVersion and SecbufferEmpty share the value 0 but belong to different fields, a
		// descriptor's Version and a buffer's Type.
		SecbufferVersion = 0u;
		SecbufferEmpty = 0u;
		SecbufferData = 1u;
		SecbufferToken = 2u;
		SecbufferExtra = 5u;
		SecbufferStreamTrailer = 6u;
		SecbufferStreamHeader = 7u;
		SecpkgAttrIssuerListEx = 89u;
		// DefaultBufferCount is an int, unlike the uint values above, so it can size managed
		// collections without a cast.
		DefaultBufferCount = 2;
	}
}
