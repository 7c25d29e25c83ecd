/*
 * Binds Windows SSPI functions in Secur32.dll through P/Invoke, together with the struct layouts
 * and numeric constants they take. The structs have no layout attribute, so C# gives them
 * sequential layout, and Marshal copies their fields in declared order, which must match the
 * native definitions. Constants are readonly statics set in the static constructor, so they are
 * read at run time rather than inlined. SSPI needs a credential handle before
 * InitializeSecurityContext, and a finished context before the stream-size query, EncryptMessage
 * or DecryptMessage.
 */
using System;
using System.Runtime.InteropServices;

internal class SspiNative {
	public struct ContextBufferInfo {
		private uint Length;

		private int Type;

		private IntPtr Buffer;
	}

	/// <summary>
	/// QuerySecurityPackageInfo returns a pointer to one of these allocated by SSPI and released
	/// with FreeContextBuffer; MaxToken is the largest token the package emits, and Name and
	/// Comment point at native Unicode strings.
	/// </summary>
	public struct SecPkgInfo {
		public uint Capabilities;

		public ushort Version;

		public ushort RpcId;

		public uint MaxToken;

		public IntPtr Name;

		public IntPtr Comment;
	}

	/// <summary>
	/// Issuers points at IssuerCount CryptBlob entries laid out one after another.
	/// </summary>
	public struct IssuerListInfoEx {
		public IntPtr Issuers;

		public uint IssuerCount;
	}

	public struct CryptBlob {
		public uint Length;

		public IntPtr Data;
	}

	public struct ChainFindByIssuerParameters {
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
	/// EncryptMessage needs Header bytes before the data and Trailer bytes after it, with at most
	/// MaximumMessage bytes of data per call.
	/// </summary>
	public struct StreamSizes {
		public uint Header;

		public uint Trailer;

		public uint MaximumMessage;

		public uint BufferCount;

		public uint BlockSize;
	}

	/// <summary>
	/// Chosen when Version is 4; EnabledProtocols takes the Ssl2, Ssl3 and Tls1 bit groups, and
	/// Flags takes flags such as NoDefaultCredentials.
	/// </summary>
	public struct SchannelCred {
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

	/// <summary>
	/// Chosen when Version is 5; it has no protocol or cipher-strength fields, because those
	/// settings go through the TlsParameters array.
	/// </summary>
	public struct SchCredentials {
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

	public struct BufferSet {
		public IntPtr First;

		public uint FirstLength;

		public IntPtr Second;

		public uint SecondLength;

		public IntPtr Third;

		public uint ThirdLength;

		public uint Flags;
	}

	/// <summary>
	/// Size is the byte count at Buffer, and Type is one of the Buffer constants; SSPI may rewrite
	/// both on return.
	/// </summary>
	public struct SecBuffer {
		public uint Size;

		public uint Type;

		public IntPtr Buffer;
	}

	public struct SecBufferDesc {
		public uint Version;

		public uint Count;

		public IntPtr Buffers;
	}

	/// <summary>
	/// Serves as both the credential and the context handle; its two values are only passed back to
	/// SSPI.
	/// </summary>
	public struct SecHandle {
		public IntPtr Lower;

		public IntPtr Upper;
	}

	public static readonly string UnifiedProviderName;

	public static readonly uint CalgRsaKeyExchange;

	/// <summary>
	/// Credential use: inbound for a server, outbound for a client, and both is 1 | 2 = 3.
	/// </summary>
	public static readonly uint CredentialInbound;

	public static readonly uint CredentialOutbound;

	public static readonly uint CredentialBoth;

	public static readonly uint SchannelCredVersion;

	public static readonly uint HighFlagsMask;

	public static readonly uint NoDefaultCredentials;

	public static readonly uint ManualCredentialValidation;

	public static readonly uint Ssl3Server;

	public static readonly uint Ssl3Client;

	public static readonly uint Ssl3;

	public static readonly uint NoServerNameCheck;

	public static readonly uint SchCredentialsVersion;

	public static readonly uint Tls1Server;

	public static readonly uint Tls1Client;

	public static readonly uint Tls1;

	public static readonly uint Ssl2Server;

	public static readonly uint Ssl2Client;

	public static readonly uint Ssl2;

	/// <summary>
	/// The imports return int, but status codes are kept as uint, so compare with (uint)result;
	/// error codes have the high bit set and are negative as int.
	/// </summary>
	public static readonly uint SecEOk;

	public static readonly uint SecEUnknownCredentials;

	/// <summary>
	/// A continue status means another InitializeSecurityContext round is needed with the peer's
	/// next token.
	/// </summary>
	public static readonly uint SecIContinueNeeded;

	public static readonly uint SecICompleteAndContinue;

	public static readonly uint SecICompleteNeeded;

	/// <summary>
	/// The input held only part of a message, so more bytes must be read and the call repeated with
	/// all of them.
	/// </summary>
	public static readonly uint SecEIncompleteMessage;

	public static readonly uint SecIIncompleteCredentials;

	public static readonly uint SecIRenegotiate;

	public static readonly uint SecIContextExpired;

	public static readonly uint StreamSizesAttribute;

	/// <summary>
	/// Request flags are ORed into the contextRequest argument.
	/// </summary>
	public static readonly uint MutualAuthRequest;

	public static readonly uint SequenceDetectRequest;

	public static readonly uint ReplayDetectRequest;

	public static readonly uint ConfidentialityRequest;

	/// <summary>
	/// With this flag SSPI allocates the output token buffers, which must then be freed with
	/// FreeContextBuffer.
	/// </summary>
	public static readonly uint AllocateMemoryRequest;

	public static readonly uint ExtendedErrorRequest;

	public static readonly uint StreamRequest;

	public static readonly uint NativeDataRepresentation;

	public static readonly uint SecBufferVersion;

	public static readonly uint BufferEmpty;

	public static readonly uint BufferData;

	public static readonly uint BufferToken;

	/// <summary>
	/// On return this type marks input bytes that SSPI did not consume; they belong to the next
	/// call.
	/// </summary>
	public static readonly uint BufferExtra;

	public static readonly uint BufferStreamTrailer;

	public static readonly uint BufferStreamHeader;

	public static readonly uint IssuerListExAttribute;

	public static readonly int BufferPairCount;

	[DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int QuerySecurityPackageInfo(string packageName, ref IntPtr packageInfo);

	[DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern int FreeContextBuffer(IntPtr buffer);

	/// <summary>
	/// The overloads differ only in authData: none, SchannelCred or SchCredentials, and the leading
	/// Version field tells SSPI which layout it got.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

	[DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, ref SchannelCred authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

	[DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, ref SchCredentials authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

	/// <summary>
	/// The first call passes IntPtr.Zero as the context and later calls pass the ref handle; input
	/// and output are descriptor pointers such as those from SecBufferDescBuilder.ToNativePointer.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int InitializeSecurityContext(ref SecHandle credential, IntPtr context, string targetName, uint contextRequest, uint reserved1, uint targetDataRepresentation, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

	[DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int InitializeSecurityContext(ref SecHandle credential, IntPtr context, IntPtr targetName, uint contextRequest, uint reserved1, uint targetDataRepresentation, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

	[DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int InitializeSecurityContext(ref SecHandle credential, ref SecHandle context, IntPtr targetName, uint contextRequest, uint reserved1, uint targetDataRepresentation, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

	/// <summary>
	/// Needed after InitializeSecurityContext returns one of the complete statuses.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int CompleteAuthToken(ref SecHandle context, IntPtr token);

	[DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int DeleteSecurityContext(ref SecHandle context);

	[DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int FreeCredentialsHandle(ref SecHandle credential);

	[DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int QueryContextAttributes(ref SecHandle context, uint attribute, ref StreamSizes buffer);

	[DllImport("Secur32.dll", EntryPoint = "EncryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int EncryptMessage(ref SecHandle context, uint qualityOfProtection, IntPtr message, uint sequenceNumber);

	/// <summary>
	/// Decryption works in place, so result buffers point into the memory given as input.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "DecryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int DecryptMessage(ref SecHandle context, IntPtr message, uint sequenceNumber, ref uint qualityOfProtection);

	/// <summary>
	/// Hex forms make the values easier to check against the SSPI headers, for example 590610 is
	/// 0x00090312 and 4026531840 is 0xF0000000.
	/// </summary>
	static SspiNative() {
		UnifiedProviderName = "Microsoft Unified Security Protocol Provider";
		// 41984 is 0xA400.
		CalgRsaKeyExchange = 41984u;
		CredentialInbound = 1u;
		CredentialOutbound = 2u;
		CredentialBoth = 3u;
		SchannelCredVersion = 4u;
		HighFlagsMask = 4026531840u;
		NoDefaultCredentials = 16u;
		ManualCredentialValidation = 8u;
		Ssl3Server = 16u;
		Ssl3Client = 32u;
		// Protocol bits come in server and client pairs, so Ssl3 = 16 | 32 = 48 and Tls1 = 64 |
		// 128 = 192.
		Ssl3 = Ssl3Server | Ssl3Client;
		NoServerNameCheck = 4u;
		SchCredentialsVersion = 5u;
		Tls1Server = 64u;
		Tls1Client = 128u;
		Tls1 = Tls1Server | Tls1Client;
		// Ssl2Server shares value 4 with NoServerNameCheck because they go into different fields:
		// EnabledProtocols and Flags.
		Ssl2Server = 4u;
		Ssl2Client = 8u;
		Ssl2 = Ssl2Server | Ssl2Client;
		SecEOk = 0u;
		// 0x8009030D; SecEIncompleteMessage below is 0x80090318.
		SecEUnknownCredentials = 2148074253u;
		SecIContinueNeeded = 590610u;
		SecICompleteAndContinue = 590612u;
		SecICompleteNeeded = 590611u;
		SecEIncompleteMessage = 2148074264u;
		SecIIncompleteCredentials = 590624u;
		SecIRenegotiate = 590625u;
		SecIContextExpired = 590615u;
		StreamSizesAttribute = 4u;
		MutualAuthRequest = 2u;
		SequenceDetectRequest = 8u;
		ReplayDetectRequest = 4u;
		ConfidentialityRequest = 16u;
		AllocateMemoryRequest = 256u;
		// 16384 is 0x4000 and 32768 is 0x8000, bits that combine with the smaller request flags
		// without overlap.
		ExtendedErrorRequest = 16384u;
		StreamRequest = 32768u;
		NativeDataRepresentation = 16u;
		// Every SecBufferDesc carries version 0.
		SecBufferVersion = 0u;
		BufferEmpty = 0u;
		BufferData = 1u;
		BufferToken = 2u;
		BufferExtra = 5u;
		BufferStreamTrailer = 6u;
		BufferStreamHeader = 7u;
		IssuerListExAttribute = 89u;
		BufferPairCount = 2;
	}
}
