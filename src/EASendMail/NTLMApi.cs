/*
 * Holds the constants, native struct layouts and P/Invoke signatures that let managed code call
 * the Windows SSPI functions in Secur32.dll, both for authentication packages and for the Schannel
 * TLS provider. The structs use C#'s default sequential layout so their fields line up with the
 * native definitions, and every pointer field is IntPtr so the layouts fit 32- and 64-bit
 * processes. A typical sequence is AcquireCredentialsHandle, then InitializeSecurityContext
 * repeated while it returns SEC_I_CONTINUE_NEEDED, then QueryContextAttributes for stream sizes,
 * then EncryptMessage and DecryptMessage, and last DeleteSecurityContext and
 * FreeCredentialsHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace EASendMail
{
	internal class NTLMApi
	{
		/// <summary>
		/// Package name passed as pszPackage to AcquireCredentialsHandle to select the Schannel
		/// provider.
		/// </summary>
		public static readonly string UNISP_NAME				= "Microsoft Unified Security Protocol Provider";

		/// <summary>
		/// ALG_ID for RSA key exchange, the kind of value listed through palgSupportedAlgs.
		/// </summary>
		public static readonly uint CALG_RSA_KEYX				= 0x0000A400;

		/// <summary>
		/// Values for fCredentialUse; a client connecting out uses SECPKG_CRED_OUTBOUND (2).
		/// </summary>
		public static readonly uint SECPKG_CRED_INBOUND			= 1;
		public static readonly uint SECPKG_CRED_OUTBOUND			= 2;
		public static readonly uint SECPKG_CRED_BOTH				= 3;
		public static readonly uint SECPKG_CRED_DEFAULT			= 4;
		public static readonly uint SECPKG_CRED_RESERVED     = 0xF0000000;

		/// <summary>
		/// SchannelCred.dwFlags bits: no automatic client-certificate choice, and no built-in
		/// server certificate check, which leaves validation to the caller.
		/// </summary>
		public static readonly uint SCH_CRED_NO_DEFAULT_CREDS		= 0x00000010;
		public static readonly uint SCH_CRED_MANUAL_CRED_VALIDATION	= 0x00000008;

		/// <summary>
		/// Bits for grbitEnabledProtocols; each protocol has a server bit and a client bit.
		/// </summary>
		public static readonly uint SP_PROT_SSL3_SERVER			= 0x00000010;
		public static readonly uint SP_PROT_SSL3_CLIENT			= 0x00000020;
		/// <summary>
		/// 0x10 | 0x20 = 0x30 turns SSL3 on for both roles; the TLS1 pair below gives 0xC0 and the
		/// SSL2 pair gives 0x0C.
		/// </summary>
		public static readonly uint SP_PROT_SSL3				= SP_PROT_SSL3_SERVER | SP_PROT_SSL3_CLIENT;

		/// <summary>
		/// dwVersion values that say which credential struct is passed: 4 for SchannelCred, 5 for
		/// SchCredentials.
		/// </summary>
		public static readonly uint SCHANNEL_CRED_VERSION			= 4;
		public static readonly uint SCH_CREDENTIALS_VERSION		= 5;

		public static readonly uint SP_PROT_TLS1_SERVER			= 0x00000040;
		public static readonly uint SP_PROT_TLS1_CLIENT			= 0x00000080;
		public static readonly uint SP_PROT_TLS1				= SP_PROT_TLS1_SERVER | SP_PROT_TLS1_CLIENT;

		public static readonly uint SP_PROT_SSL2_SERVER			= 0x00000004;
		public static readonly uint SP_PROT_SSL2_CLIENT			= 0x00000008;
		public static readonly uint SP_PROT_SSL2				= SP_PROT_SSL2_SERVER | SP_PROT_SSL2_CLIENT;

		/// <summary>
		/// SEC_I_* codes have the top bit clear and mean success with more to do; SEC_E_* codes
		/// have it set, so they are negative as the int the imports return.
		/// </summary>
		public static readonly uint SEC_E_OK						= 0x00000000;
		public static readonly uint SEC_E_UNKNOWN_CREDENTIALS		= 0x8009030D;
		/// <summary>
		/// The handshake is not finished: send the output token and call InitializeSecurityContext
		/// again with the peer's reply.
		/// </summary>
		public static readonly uint SEC_I_CONTINUE_NEEDED			= 0x00090312;
		/// <summary>
		/// This code and SEC_I_COMPLETE_NEEDED both require CompleteAuthToken on the output token.
		/// </summary>
		public static readonly uint SEC_I_COMPLETE_AND_CONTINUE		= 0x00090314;
		public static readonly uint SEC_I_COMPLETE_NEEDED			= 0x00090313;
		/// <summary>
		/// Too few input bytes so far; read more and retry with the combined data.
		/// </summary>
		public static readonly uint SEC_E_INCOMPLETE_MESSAGE		= 0x80090318;
		public static readonly uint SEC_I_INCOMPLETE_CREDENTIALS	= 0x00090320;
		/// <summary>
		/// DecryptMessage returns this or SEC_I_CONTEXT_EXPIRED when the peer starts a new
		/// handshake or ends the session.
		/// </summary>
		public static readonly uint SEC_I_RENEGOTIATE				= 0x00090321;
		public static readonly uint SEC_I_CONTEXT_EXPIRED			= 0x00090317;

		public static readonly uint SECPKG_ATTR_STREAM_SIZES		= 4;
		/// <summary>
		/// ISC_REQ_* flags are ORed into fContextReq; the attributes actually granted come back in
		/// pfContextAttr.
		/// </summary>
		public static readonly uint ISC_REQ_MUTUAL_AUTH			= 0x00000002;
		public static readonly uint ISC_REQ_SEQUENCE_DETECT		= 0x00000008;
		public static readonly uint ISC_REQ_REPLAY_DETECT			= 0x00000004;
		public static readonly uint ISC_REQ_CONFIDENTIALITY		= 0x00000010;
		/// <summary>
		/// Makes the provider allocate output tokens, which must then be released with
		/// FreeContextBuffer.
		/// </summary>
		public static readonly uint ISC_REQ_ALLOCATE_MEMORY		= 0x00000100;
		public static readonly uint ISC_RET_EXTENDED_ERROR			= 0x00004000;
		public static readonly uint ISC_REQ_STREAM				= 0x00008000;

		public static readonly uint SECURITY_NATIVE_DREP			= 0x00000010;
		public static readonly uint SECBUFFER_VERSION				= 0;

		/// <summary>
		/// BufferType values for SecBuffer; SECBUFFER_EXTRA marks input bytes the provider did not
		/// consume, which belong to the next call.
		/// </summary>
		public static readonly uint SECBUFFER_EMPTY				= 0;
		public static readonly uint SECBUFFER_DATA				= 1;
		public static readonly uint SECBUFFER_TOKEN				= 2;
		public static readonly uint SECBUFFER_EXTRA				= 5;
		/// <summary>
		/// Header and trailer slots around a DATA buffer for EncryptMessage and DecryptMessage.
		/// </summary>
		public static readonly uint SECBUFFER_STREAM_TRAILER			= 6;
		public static readonly uint SECBUFFER_STREAM_HEADER			= 7;

		public static readonly uint SECPKG_ATTR_ISSUER_LIST_EX		= 0x00000059;
		public static readonly int TLS1_ALERT_FATAL				= 2;
		/// <summary>
		/// SecWinntAuthIdentity.Flags value saying User, Domain and Password are UTF-16 strings.
		/// </summary>
		public static readonly int SEC_WINNT_AUTH_IDENTITY_UNICODE	= 2;

		/// <summary>
		/// QuerySecurityPackageInfo returns this in SSPI memory, which must be freed with
		/// FreeContextBuffer.
		/// </summary>
		public struct SecPkgInfo
		{
			public uint fCapabilities;
			public ushort wVersion;
			public ushort wRPCID;
			/// <summary>
			/// Largest token the package produces, used to size output buffers.
			/// </summary>
			public uint cbMaxToken;
			public IntPtr Name;
			public IntPtr Comment;
		}

		/// <summary>
		/// aIssuers points to cIssuers consecutive CertNameBlob entries.
		/// </summary>
		public struct SecPkgContextIssuerListInfoEx
		{
			public IntPtr aIssuers;
			public uint cIssuers;
		}

		public struct CertNameBlob
		{
			public uint cbData;
			public IntPtr pbData;
		}

		public struct CredentialInfo
		{
			public uint dwVersion;
			public uint dwFlags;
			public uint dwType;
			public IntPtr pData;
			public uint cbData;
			public IntPtr pReserved1;
			public IntPtr pReserved2;
			public IntPtr pReserved3;
			public IntPtr pReserved4;
			public IntPtr pReserved5;
		}

		/// <summary>
		/// Layout for EncryptMessage buffers is header, then at most cbMaximumMessage data bytes,
		/// then trailer; with a header of 5, a trailer of 36 and 100 data bytes, that is 141 bytes.
		/// </summary>
		public struct SecPkgContextStreamSizes
		{
			public uint cbHeader;
			public uint cbTrailer;
			public uint cbMaximumMessage;
			public uint cBuffers;
			public uint cbBlockSize;
		}

		/// <summary>
		/// Version-4 Schannel credential passed as pAuthData; cCreds and paCred list client
		/// certificate contexts.
		/// </summary>
		public struct SchannelCred
		{
			public uint dwVersion;
			public uint cCreds;
			public IntPtr paCred;
			public IntPtr hRootStore;
			public uint cMappers;
			public IntPtr aphMappers;
			public uint cSupportedAlgs;
			public IntPtr palgSupportedAlgs;
			/// <summary>
			/// ORed SP_PROT_* bits; 0 lets the system pick its default protocols.
			/// </summary>
			public uint grbitEnabledProtocols;
			public uint dwMinimumCipherStrength;
			public uint dwMaximumCipherStrength;
			public uint dwSessionLifespan;
			public uint dwFlags;
			public uint dwCredFormat;
		}

		/// <summary>
		/// Version-5 credential; protocol limits go through pTlsParameters, not a protocol bitmask.
		/// </summary>
		public struct SchCredentials
		{
			public uint dwVersion;
			public uint dwCredFormat;
			public uint cCreds;
			public IntPtr paCred;
			public IntPtr hRootStore;
			public uint cMappers;
			public IntPtr aphMappers;
			public uint dwSessionLifespan;
			public uint dwFlags;
			public uint cTlsParameters;
			public IntPtr pTlsParameters;
		}

		/// <summary>
		/// Explicit user, domain and password, passed through the IntPtr pAuthData overload; the
		/// caller allocates the strings natively and keeps them alive during the call.
		/// </summary>
		public struct SecWinntAuthIdentity
		{
			public IntPtr User;
			/// <summary>
			/// Lengths count characters, not counting the terminating null.
			/// </summary>
			public uint UserLength;
			public IntPtr Domain;
			public uint DomainLength;
			public IntPtr Password;
			public uint PasswordLength;
			public uint Flags;
		}

		/// <summary>
		/// One buffer of cbBuffer bytes at pvBuffer, typed by a SECBUFFER_* value; the provider may
		/// rewrite all three fields.
		/// </summary>
		public struct SecBuffer
		{
			public uint cbBuffer;
			public uint BufferType;
			public IntPtr pvBuffer;
		}

		/// <summary>
		/// Describes cBuffers SecBuffer structs stored contiguously at pBuffers; ulVersion must be
		/// SECBUFFER_VERSION.
		/// </summary>
		public struct SecBufferDesc
		{
			public uint ulVersion;
			public uint cBuffers;
			public IntPtr pBuffers;
		}

		/// <summary>
		/// Opaque handle that AcquireCredentialsHandle or InitializeSecurityContext fills and that
		/// later calls take back by ref.
		/// </summary>
		public struct SecHandle
		{
			public IntPtr dwLower;
			public IntPtr dwUpper;
		}

		public struct SecurityInteger
		{
			private uint lowPart;
			private int highPart;
			private IntPtr reserved;
		}

		/// <summary>
		/// The returned pointer is read with Marshal.PtrToStructure into SecPkgInfo and then freed
		/// with FreeContextBuffer.
		/// </summary>
		[DllImport("Secur32.dll", EntryPoint="QuerySecurityPackageInfoW", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int QuerySecurityPackageInfo( string pszPackageName, ref IntPtr ppPackageInfo);

		[DllImport("Secur32.dll", EntryPoint="FreeContextBuffer", CharSet=CharSet.Auto, SetLastError=true)]
		public static extern int FreeContextBuffer(IntPtr pvContextBuffer);

		/// <summary>
		/// Raw pAuthData overload: IntPtr.Zero uses the current logon, or pass a marshaled
		/// SecWinntAuthIdentity.
		/// </summary>
		[DllImport("Secur32.dll", EntryPoint="AcquireCredentialsHandleW", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int AcquireCredentialsHandle(  string pszPrincipal,
			string pszPackage,
			uint fCredentialUse,
			IntPtr pvLogonId,
			IntPtr pAuthData,
			IntPtr pGetKeyFn,
			IntPtr pvGetKeyArgument,
			ref SecHandle phCredential,
			IntPtr ptsExpiry);

		[DllImport("Secur32.dll", EntryPoint="AcquireCredentialsHandleW", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int AcquireCredentialsHandle(  string pszPrincipal,
			string pszPackage,
			uint fCredentialUse,
			IntPtr pvLogonId,
			ref SchannelCred pAuthData,
			IntPtr pGetKeyFn,
			IntPtr pvGetKeyArgument,
			ref SecHandle phCredential,
			IntPtr ptsExpiry);

		[DllImport("Secur32.dll", EntryPoint="AcquireCredentialsHandleW", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int AcquireCredentialsHandle(  string pszPrincipal,
			string pszPackage,
			uint fCredentialUse,
			IntPtr pvLogonId,
			ref SchCredentials pAuthData,
			IntPtr pGetKeyFn,
			IntPtr pvGetKeyArgument,
			ref SecHandle phCredential,
			IntPtr ptsExpiry);

		/// <summary>
		/// First call: phContext is IntPtr.Zero and the target name is a managed string; pInput and
		/// pOutput are SecBufferDesc pointers.
		/// </summary>
		[DllImport("Secur32.dll", EntryPoint="InitializeSecurityContextW", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int InitializeSecurityContext(
			ref SecHandle phCredential,
			IntPtr phContext,
			string pszTargetName,
			uint fContextReq, // f context requirement
			uint Reserved1,
			uint TargetDataRep,
			IntPtr pInput,
			uint Reserved2,
			ref SecHandle phNewContext,
			IntPtr pOutput,
			ref uint pfContextAttr,
			IntPtr ptsExpiry);

		/// <summary>
		/// The same first call, but the target name is a raw pointer, so it can be IntPtr.Zero.
		/// </summary>
		[DllImport("Secur32.dll", EntryPoint="InitializeSecurityContextW", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int InitializeSecurityContext( 
			ref SecHandle phCredential,
			IntPtr phContext,
			IntPtr pszTargetName,
			uint fContextReq, // f context requirement
			uint Reserved1,
			uint TargetDataRep,
			IntPtr pInput,
			uint Reserved2,
			ref SecHandle phNewContext,
			IntPtr pOutput,
			ref uint pfContextAttr,
			IntPtr ptsExpiry);

		/// <summary>
		/// Follow-up calls pass the context handle from the previous call as phContext.
		/// </summary>
		[DllImport("Secur32.dll", EntryPoint="InitializeSecurityContextW", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int InitializeSecurityContext(  
			ref SecHandle phCredential,
			ref SecHandle phContext,
			IntPtr pszTargetName,
			uint fContextReq, // f context requirement
			uint Reserved1,
			uint TargetDataRep,
			IntPtr pInput,
			uint Reserved2,
			ref SecHandle phNewContext,
			IntPtr pOutput,
			ref uint pfContextAttr,
			IntPtr ptsExpiry);
		
		[DllImport("Secur32.dll", EntryPoint="CompleteAuthToken", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int CompleteAuthToken( 
			ref SecHandle phContext,
			IntPtr pToken);

		/// <summary>
		/// Delete the context first, then free the credential it was built from.
		/// </summary>
		[DllImport("Secur32.dll", EntryPoint="DeleteSecurityContext", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int DeleteSecurityContext(
			ref SecHandle phContext);
		
		[DllImport("Secur32.dll", EntryPoint="FreeCredentialsHandle", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int FreeCredentialsHandle(
			ref SecHandle phCredential);

		/// <summary>
		/// This signature fits only the stream-sizes attribute, so ulAttribute must be
		/// SECPKG_ATTR_STREAM_SIZES.
		/// </summary>
		[DllImport("Secur32.dll", EntryPoint="QueryContextAttributes", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int QueryContextAttributes( 
			ref SecHandle phContext,
			uint ulAttribute,
			ref SecPkgContextStreamSizes pBuffer);

		/// <summary>
		/// Encrypts the DATA buffer in place inside a header, data, trailer SecBufferDesc.
		/// </summary>
		[DllImport("Secur32.dll", EntryPoint="EncryptMessage", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int EncryptMessage(
			ref SecHandle phContext,
			uint fQOP,
			IntPtr pMessage,
			uint MessageSeqNo);

		/// <summary>
		/// Decrypts in place; a partial record gives SEC_E_INCOMPLETE_MESSAGE, and an EXTRA buffer
		/// can hold the next record's bytes.
		/// </summary>
		[DllImport("Secur32.dll", EntryPoint="DecryptMessage", CharSet=CharSet.Unicode, SetLastError=true)]
		public static extern int DecryptMessage( 
			ref SecHandle phContext,
			IntPtr pMessage,
			uint MessageSeqNo,
			ref uint pfQOP);
	}

}
