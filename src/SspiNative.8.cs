/*
 * Declares the SSPI interop surface in Secur32.dll: native struct layouts, flag and status
 * constants, and P/Invoke entry points. In the usual SSPI order, a caller acquires a credential
 * handle, then calls InitializeSecurityContext again and again while it returns
 * SEC_I_CONTINUE_NEEDED, passing tokens in SecBufferDesc pointers. It then queries stream sizes,
 * uses EncryptMessage and DecryptMessage, and finally calls DeleteSecurityContext and
 * FreeCredentialsHandle. AcquireCredentialsHandleW and InitializeSecurityContextW are each bound
 * three times with different parameter types, so callers can pass a struct by reference or a raw
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

internal class SspiNative
{
    #region struct

    /// <summary>
    /// QuerySecurityPackageInfo fills this block through ppPackageInfo. Name and Comment point to
    /// native Unicode strings inside it, and cbMaxToken is the largest token the package emits,
    /// which can size an output token buffer. FreeContextBuffer releases the block.
    /// </summary>
    public struct SecPkgInfo
    {
        public uint fCapabilities;
        public UInt16 wVersion;
        public UInt16 wRPCID;
        public uint cbMaxToken;
        public IntPtr Name;
        public IntPtr Comment;
    }

    /// <summary>
    /// aIssuers points to cIssuers CryptBlob entries, each an encoded issuer name.
    /// </summary>
    public struct SecPkgContextIssuerListInfoEx
    {
        public IntPtr aIssuers;
        public UInt32 cIssuers;
    }

    public struct CryptBlob
    {
        public UInt32 cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// Size must hold this struct's byte size; Issuers and IssuerCount can take the CryptBlob array
    /// from an issuer list.
    /// </summary>
    public struct CertChainFindParameters
    {
        public UInt32 Size;
        public UInt32 UsageIdentifier;
        public UInt32 KeySpec;
        public IntPtr AcquireFlags;
        public UInt32 IssuerCount;
        public IntPtr Issuers;
        public IntPtr FindCallback;
        public IntPtr FindArgument;
        public IntPtr IssuerChainIndex;
        public IntPtr IssuerElementIndex;
    }

    /// <summary>
    /// QueryContextAttributes fills this with SECPKG_ATTR_STREAM_SIZES. cbHeader and cbTrailer size
    /// the buffers placed around each message, and a message longer than cbMaximumMessage must be
    /// split.
    /// </summary>
    public struct SecPkgContextStreamSizes
    {
        public UInt32 cbHeader;
        public UInt32 cbTrailer;
        public UInt32 cbMaximumMessage;
        public UInt32 cBuffers;
        public UInt32 cbBlockSize;
    }

    /// <summary>
    /// It is passed by reference to AcquireSchannelCredentialsHandle, so the field order must match
    /// the native layout. dwVersion takes SCHANNEL_CRED_VERSION and grbitEnabledProtocols takes
    /// SP_PROT_ values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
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
        public uint grbitEnabledProtocols;
        public uint dwMinimumCipherStrength;
        public uint dwMaximumCipherStrength;
        public uint dwSessionLifespan;
        public uint dwFlags;
        public uint dwCredFormat;
    }

    /// <summary>
    /// Goes with AcquireSchCredentialsHandle and SCH_CREDENTIALS_VERSION; cTlsParameters counts the
    /// entries at pTlsParameters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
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
    /// User, Domain and Password point to unmanaged strings whose lengths count characters without
    /// the terminator. Setting Flags to SEC_WINNT_AUTH_IDENTITY_UNICODE marks them as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SecWinntAuthIdentity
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
    /// Describes cbBuffer bytes at pvBuffer, tagged with a SECBUFFER_ type. Marshal.SizeOf gives 16
    /// bytes on 64-bit and 12 on 32-bit, the stride SecBufferList uses.
    /// </summary>
    public struct SecBuffer
    {
        public uint cbBuffer;
        public uint BufferType;
        public IntPtr pvBuffer;
    }

    /// <summary>
    /// ulVersion takes SECBUFFER_VERSION; pBuffers points to cBuffers consecutive SecBuffer
    /// entries.
    /// </summary>
    public struct SecBufferDesc
    {
        public uint ulVersion;
        public uint cBuffers;
        public IntPtr pBuffers;
    }

    /// <summary>
    /// An opaque two-word handle for a credential or context. The provider fills it through ref
    /// parameters, and the same value goes back in later calls.
    /// </summary>
    public struct SecHandle
    {
        public IntPtr dwLower;
        public IntPtr dwUpper;
    }

    public struct PrivateSecBuffer
    {
        private System.UInt32 cbBuffer;
        private Int32 BufferType;
        private IntPtr pvBuffer;
    }

    #endregion

    #region interface parameter string

    /// <summary>
    /// Package name passed as pszPackage or pszPackageName.
    /// </summary>
    public static readonly string PackageName = "Negotiate";

    public static readonly uint CALG_RSA_KEYX = 0x0000A400;

    public static readonly uint SECPKG_CRED_INBOUND = 0x00000001;
    public static readonly uint SECPKG_CRED_OUTBOUND = 0x00000002;
    /// <summary>
    /// Equals INBOUND | OUTBOUND, 0x1 | 0x2 = 0x3.
    /// </summary>
    public static readonly uint SECPKG_CRED_BOTH = 0x00000003;

    public static readonly uint SCH_CRED_NO_SERVERNAME_CHECK = 0x00000004;

    /// <summary>
    /// The upper four bits of BufferType carry attribute flags. Masking with ~SECBUFFER_ATTRMASK
    /// leaves the plain type to compare with the SECBUFFER_ values.
    /// </summary>
    public static readonly uint SECBUFFER_ATTRMASK = 0xF0000000;

    public static readonly uint SCH_CRED_NO_DEFAULT_CREDS = 0x00000010;
    public static readonly uint SCH_CRED_MANUAL_CRED_VALIDATION = 0x00000008;

    public static readonly uint SP_PROT_SSL3_SERVER = 0x00000010;
    public static readonly uint SP_PROT_SSL3_CLIENT = 0x00000020;
    /// <summary>
    /// Each combined value ORs the server and client bits: 0x10 | 0x20 = 0x30 here, 0xC0 for TLS1
    /// and 0x0C for SSL2.
    /// </summary>
    public static readonly uint SP_PROT_SSL3 = SP_PROT_SSL3_SERVER | SP_PROT_SSL3_CLIENT;

    /// <summary>
    /// Goes in SchannelCred.dwVersion; SCH_CREDENTIALS_VERSION goes in SchCredentials.dwVersion.
    /// </summary>
    public static readonly uint SCHANNEL_CRED_VERSION = 4;
    public static readonly uint SCH_CREDENTIALS_VERSION = 5;

    public static readonly uint SP_PROT_TLS1_SERVER = 0x00000040;
    public static readonly uint SP_PROT_TLS1_CLIENT = 0x00000080;
    public static readonly uint SP_PROT_TLS1 = SP_PROT_TLS1_SERVER | SP_PROT_TLS1_CLIENT;

    public static readonly uint SP_PROT_SSL2_SERVER = 0x00000004;
    public static readonly uint SP_PROT_SSL2_CLIENT = 0x00000008;
    public static readonly uint SP_PROT_SSL2 = SP_PROT_SSL2_SERVER | SP_PROT_SSL2_CLIENT;

    public static readonly uint SEC_E_OK = 0; // no error
    /// <summary>
    /// The SEC_E_ values exceed int.MaxValue while the imports return int, so comparisons need an
    /// unchecked cast; 2148074264 becomes -2146893032. The SEC_I_ values are positive and fit both
    /// types.
    /// </summary>
    public static readonly uint SEC_E_UNKNOWN_CREDENTIALS = 2148074253;
    public static readonly uint SEC_I_CONTINUE_NEEDED = 590610;
    public static readonly uint SEC_I_COMPLETE_AND_CONTINUE = 590612;
    public static readonly uint SEC_I_COMPLETE_NEEDED = 590611;
    /// <summary>
    /// Returned when the input holds only part of a record; read more bytes and repeat the call
    /// with the joined data.
    /// </summary>
    public static readonly uint SEC_E_INCOMPLETE_MESSAGE = 2148074264;
    public static readonly uint SEC_I_INCOMPLETE_CREDENTIALS = 590624;
    public static readonly uint SEC_I_RENEGOTIATE = 590625;
    public static readonly uint SEC_I_CONTEXT_EXPIRED = 590615;

    public static readonly uint SECPKG_ATTR_STREAM_SIZES = 4;

    public static readonly uint ISC_REQ_MUTUAL_AUTH = 0x00000002;
    public static readonly uint ISC_REQ_SEQUENCE_DETECT = 0x00000008;
    public static readonly uint ISC_REQ_REPLAY_DETECT = 0x00000004;
    public static readonly uint ISC_REQ_CONFIDENTIALITY = 0x00000010;
    /// <summary>
    /// With this flag the provider allocates output token buffers itself, and each returned
    /// pvBuffer must be freed with FreeContextBuffer, not Marshal.FreeHGlobal.
    /// </summary>
    public static readonly uint ISC_REQ_ALLOCATE_MEMORY = 0x00000100;
    public static readonly uint ISC_REQ_EXTENDED_ERROR = 0x00004000;
    public static readonly uint ISC_REQ_STREAM = 0x00008000;

    /// <summary>
    /// Passed as TargetDataRep.
    /// </summary>
    public static readonly uint SECURITY_NATIVE_DREP = 0x00000010;

    public static readonly uint SECBUFFER_VERSION = 0;

    public static readonly uint SECBUFFER_EMPTY = 0;   // Undefined, replaced by provider
    public static readonly uint SECBUFFER_DATA = 1;    // Packet data
    public static readonly uint SECBUFFER_TOKEN = 2;   // Security token
    /// <summary>
    /// An EXTRA buffer in a result holds input bytes left after the consumed record, to be fed into
    /// the next call.
    /// </summary>
    public static readonly uint SECBUFFER_EXTRA = 5;    // Extra data
    public static readonly uint SECBUFFER_STREAM_TRAILER = 6;   // Security Trailer
    public static readonly uint SECBUFFER_STREAM_HEADER = 7;    // Security Header

    public static readonly uint SECPKG_ATTR_ISSUER_LIST_EX = 89;

    public static readonly int SEC_WINNT_AUTH_IDENTITY_UNICODE = 2;

    #endregion

    #region interface method

    /// <summary>
    /// Writes a pointer to a provider-allocated SecPkgInfo into ppPackageInfo; read it with
    /// Marshal.PtrToStructure and free it with FreeContextBuffer.
    /// </summary>
    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QuerySecurityPackageInfoW")]
    public static extern int QuerySecurityPackageInfo(
        string pszPackageName,
        ref IntPtr ppPackageInfo);

    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "FreeContextBuffer")]
    public static extern int FreeContextBuffer([In] IntPtr pvContextBuffer);

    /// <summary>
    /// pAuthData as IntPtr takes IntPtr.Zero or an already marshalled block such as a
    /// SecWinntAuthIdentity. On success phCredential receives a handle that FreeCredentialsHandle
    /// later releases.
    /// </summary>
    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW")]
    public static extern int AcquireCredentialsHandle(
        string pszPrincipal,
        string pszPackage,
        uint fCredentialUse,
        IntPtr pvLogonID,
        IntPtr pAuthData,
        IntPtr pGetKeyFn,
        IntPtr pvGetKeyArgument,
        ref SecHandle phCredential,
        IntPtr ptsExpiry);

    /// <summary>
    /// Same entry point, with the Schannel struct marshalled and its address passed as pAuthData.
    /// </summary>
    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW")]
    public static extern int AcquireSchannelCredentialsHandle(
        string pszPrincipal,
        string pszPackage,
        uint fCredentialUse,
        IntPtr pvLogonID,
        ref SchannelCred pAuthData,
        IntPtr pGetKeyFn,
        IntPtr pvGetKeyArgument,
        ref SecHandle phCredential,
        IntPtr ptsExpiry);

    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW")]
    public static extern int AcquireSchCredentialsHandle(
        string pszPrincipal,
        string pszPackage,
        uint fCredentialUse,
        IntPtr pvLogonID,
        ref SchCredentials pAuthData,
        IntPtr pGetKeyFn,
        IntPtr pvGetKeyArgument,
        ref SecHandle phCredential,
        IntPtr ptsExpiry);

    /// <summary>
    /// For the first handshake round, phContext is IntPtr.Zero since no context exists yet, and
    /// phNewContext receives one. pInput and pOutput are SecBufferDesc pointers such as those from
    /// SecBufferList.CreateDescPointer, read back with ReadBuffers.
    /// </summary>
    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW")]
    public static extern int InitializeSecurityContext(ref SecHandle phCredential,
            IntPtr phContext,
            string pszTargetName,
            uint fContextReq,
            uint Reserved1,
            uint TargetDataRep,
            IntPtr pInput,
            uint Reserved2,
            ref SecHandle phNewContext,
            IntPtr pOutput,
            ref uint contextAttr,
            IntPtr ptsExpiry);

    /// <summary>
    /// Takes the target name as a raw pointer, so a caller can pass IntPtr.Zero or a string it
    /// marshalled itself.
    /// </summary>
    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW")]
    public static extern int InitializeSecurityContextWithTargetPointer(ref SecHandle phCredential,
            IntPtr phContext,
            IntPtr pszTargetName,
            uint fContextReq,
            uint Reserved1,
            uint TargetDataRep,
            IntPtr pInput,
            uint Reserved2,
            ref SecHandle phNewContext,
            IntPtr pOutput,
            ref uint contextAttr,
            IntPtr ptsExpiry);

    /// <summary>
    /// Later rounds pass the existing context by reference as phContext, repeating while the result
    /// is SEC_I_CONTINUE_NEEDED.
    /// </summary>
    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW")]
    public static extern int ContinueSecurityContext(
             ref SecHandle phCredential,
             ref SecHandle phContext,
             IntPtr pszTargetName,
             uint fContextReq,
             uint Reserved1,
             uint TargetDataRep,
             IntPtr pInput,
             uint Reserved2,
             ref SecHandle phNewContext,
             IntPtr pOutput,
             ref uint contextAttr,
             IntPtr ptsExpiry);

    /// <summary>
    /// Needed after SEC_I_COMPLETE_NEEDED or SEC_I_COMPLETE_AND_CONTINUE; pToken is the output
    /// SecBufferDesc pointer.
    /// </summary>
    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CompleteAuthToken")]
    public static extern int CompleteAuthToken(
            ref SecHandle phContext,
            IntPtr pToken);

    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "DeleteSecurityContext")]
    public static extern int DeleteSecurityContext(ref SecHandle phContext);

    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FreeCredentialsHandle")]
    public static extern int FreeCredentialsHandle(ref SecHandle phCredential);

    /// <summary>
    /// Bound only to SecPkgContextStreamSizes, so it suits SECPKG_ATTR_STREAM_SIZES; another
    /// attribute needs its own signature.
    /// </summary>
    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryContextAttributes")]
    public static extern int QueryContextAttributes(
            ref SecHandle phContext,
            uint ulAttribute,
            ref SecPkgContextStreamSizes pBuffer);

    /// <summary>
    /// pMessage is a SecBufferDesc pointer. For stream use it holds header, data and trailer
    /// buffers sized from SecPkgContextStreamSizes, and encryption happens in place.
    /// </summary>
    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "EncryptMessage")]
    public static extern int EncryptMessage(ref SecHandle phContext,
            uint fQop,
            IntPtr pMessage,
            uint MessageSeqNo);

    /// <summary>
    /// Decrypts in place and rewrites the buffer types and lengths at pMessage, so results are read
    /// back, for example with SecBufferList.ReadBuffers.
    /// </summary>
    [DllImport("Secur32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "DecryptMessage")]
    public static extern int DecryptMessage(
            ref SecHandle phContext,
            IntPtr pMessage,
            uint MessageSeqNo,
            ref uint pfQOP);

    #endregion
}
