/// <summary>
/// Binds SSPI functions in Secur32.dll and mirrors their constants and structures for managed
/// callers. Several managed names map to one export with different parameter types.
/// AcquireCredentialsHandleW takes raw, SchannelCredential or SchCredentials auth data, and
/// InitializeSecurityContextW takes a string target, a null target or an existing context. The
/// usual order is: acquire a credential handle, call the context functions until the handshake
/// stops asking to continue, query stream sizes, encrypt and decrypt, then delete the context and
/// free the credential. The structs rely on C# default sequential layout to match the native field
/// order.
/// </summary>
internal class SspiNative
{
    public static readonly System.String PackageName = hdrvvqk.zowyhdpz(13034);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int QuerySecurityPackageInfo(System.String packageName, ref System.IntPtr packageInfo);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    public static extern int FreeContextBuffer(System.IntPtr buffer);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int AcquireCredentialsHandle(System.String principal, System.String package, System.UInt32 credentialUse, System.IntPtr logonId, System.IntPtr authData, System.IntPtr getKeyFunction, System.IntPtr getKeyArgument, ref SecHandle credential, System.IntPtr expiry);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int AcquireSchannelCredentialsHandle(System.String principal, System.String package, System.UInt32 credentialUse, System.IntPtr logonId, ref SchannelCredential authData, System.IntPtr getKeyFunction, System.IntPtr getKeyArgument, ref SecHandle credential, System.IntPtr expiry);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int AcquireSchCredentialsHandle(System.String principal, System.String package, System.UInt32 credentialUse, System.IntPtr logonId, ref SchCredentials authData, System.IntPtr getKeyFunction, System.IntPtr getKeyArgument, ref SecHandle credential, System.IntPtr expiry);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int InitializeSecurityContext(ref SecHandle credential, System.IntPtr context, System.String targetName, System.UInt32 contextRequirements, System.UInt32 reserved1, System.UInt32 targetDataRepresentation, System.IntPtr input, System.UInt32 reserved2, ref SecHandle newContext, System.IntPtr output, ref System.UInt32 contextAttributes, System.IntPtr expiry);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int InitializeSecurityContextNoTarget(ref SecHandle credential, System.IntPtr context, System.IntPtr targetName, System.UInt32 contextRequirements, System.UInt32 reserved1, System.UInt32 targetDataRepresentation, System.IntPtr input, System.UInt32 reserved2, ref SecHandle newContext, System.IntPtr output, ref System.UInt32 contextAttributes, System.IntPtr expiry);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int ContinueSecurityContext(ref SecHandle credential, ref SecHandle context, System.IntPtr targetName, System.UInt32 contextRequirements, System.UInt32 reserved1, System.UInt32 targetDataRepresentation, System.IntPtr input, System.UInt32 reserved2, ref SecHandle newContext, System.IntPtr output, ref System.UInt32 contextAttributes, System.IntPtr expiry);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int CompleteAuthToken(ref SecHandle context, System.IntPtr token);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int DeleteSecurityContext(ref SecHandle context);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int FreeCredentialsHandle(ref SecHandle credential);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int QueryContextAttributes(ref SecHandle context, System.UInt32 attribute, ref StreamSizes buffer);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "EncryptMessage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int EncryptMessage(ref SecHandle context, System.UInt32 qualityOfProtection, System.IntPtr message, System.UInt32 sequenceNumber);
    [System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "DecryptMessage", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern int DecryptMessage(ref SecHandle context, System.IntPtr message, System.UInt32 sequenceNumber, ref System.UInt32 qualityOfProtection);
    /// <summary>
    /// These values act as flags or codes only within their own parameter or field. For example, 4
    /// means CredentialDefault, RequestReplayDetect or AttributeStreamSizes depending on where it
    /// is used.
    /// </summary>
    public static readonly System.UInt32 CalgRsaKeyExchange = 41984;
    public static readonly System.UInt32 CredentialInbound = 1;
    public static readonly System.UInt32 CredentialOutbound = 2;
    public static readonly System.UInt32 CredentialBoth = 3;
    public static readonly System.UInt32 CredentialDefault = 4;
    public static readonly System.UInt32 CredentialReserved = 4026531840;
    public static readonly System.UInt32 NoDefaultCredentials = 16;
    public static readonly System.UInt32 ManualCredentialValidation = 8;
    public static readonly System.UInt32 ProtocolSsl3Server = 16;
    public static readonly System.UInt32 ProtocolSsl3Client = 32;
    /// <summary>
    /// These are combined flags for EnabledProtocols: SSL3 is 16 | 32 = 48, TLS 1.0 is 64 | 128 =
    /// 192, and SSL2 is 4 | 8 = 12.
    /// </summary>
    public static readonly System.UInt32 ProtocolSsl3 = ProtocolSsl3Server | ProtocolSsl3Client;
    public static readonly System.UInt32 SchannelCredentialVersion = 4;
    public static readonly System.UInt32 SchCredentialsVersion = 5;
    public static readonly System.UInt32 ProtocolTls1Server = 64;
    public static readonly System.UInt32 ProtocolTls1Client = 128;
    public static readonly System.UInt32 ProtocolTls1 = ProtocolTls1Server | ProtocolTls1Client;
    public static readonly System.UInt32 ProtocolSsl2Server = 4;
    public static readonly System.UInt32 ProtocolSsl2Client = 8;
    public static readonly System.UInt32 ProtocolSsl2 = ProtocolSsl2Server | ProtocolSsl2Client;
    /// <summary>
    /// The externs return int, so codes above int.MaxValue come back negative. IncompleteMessage,
    /// 2148074264, arrives as -2146893032 and should be compared after an unchecked cast to uint.
    /// </summary>
    public static readonly System.UInt32 StatusOk = 0;
    public static readonly System.UInt32 UnknownCredentials = 2148074253;
    /// <summary>
    /// These positive codes are informational, not failures, and they steer the handshake loop.
    /// </summary>
    public static readonly System.UInt32 ContinueNeeded = 590610;
    public static readonly System.UInt32 CompleteAndContinue = 590612;
    public static readonly System.UInt32 CompleteNeeded = 590611;
    public static readonly System.UInt32 IncompleteMessage = 2148074264;
    public static readonly System.UInt32 IncompleteCredentials = 590624;
    public static readonly System.UInt32 Renegotiate = 590625;
    public static readonly System.UInt32 ContextExpired = 590615;
    public static readonly System.UInt32 RequestReplayDetect = 4;
    public static readonly System.UInt32 RequestMutualAuth = 2;
    public static readonly System.UInt32 RequestSequenceDetect = 8;
    public static readonly System.UInt32 AttributeStreamSizes = 4;
    public static readonly System.UInt32 RequestConfidentiality = 16;
    /// <summary>
    /// With this flag SSPI allocates the output buffers itself, and they must be released with
    /// FreeContextBuffer.
    /// </summary>
    public static readonly System.UInt32 RequestAllocateMemory = 256;
    public static readonly System.UInt32 RequestExtendedError = 16384;
    public static readonly System.UInt32 RequestStream = 32768;
    public static readonly System.UInt32 NativeDataRepresentation = 16;
    public static readonly System.UInt32 SecBufferVersion = 0;
    public static readonly System.UInt32 BufferEmpty = 0;
    public static readonly System.UInt32 BufferData = 1;
    public static readonly System.UInt32 BufferToken = 2;
    public static readonly System.UInt32 BufferExtra = 5;
    public static readonly System.UInt32 BufferStreamTrailer = 6;
    public static readonly System.UInt32 BufferStreamHeader = 7;
    public static readonly System.UInt32 AttributeIssuerListEx = 89;
    public static readonly System.Int32 HandshakeBufferCount = 2;

    /// <summary>
    /// Pairs with SchCredentialsVersion (5) and AcquireSchCredentialsHandle. Unlike
    /// SchannelCredential, it has no protocol or cipher-strength fields.
    /// </summary>
    public struct SchCredentials
    {
        public System.UInt32 Version;
        public System.UInt32 CredentialFormat;
        public System.UInt32 CredentialCount;
        public System.IntPtr Credentials;
        public System.IntPtr RootStore;
        public System.UInt32 MapperCount;
        public System.IntPtr Mappers;
        public System.UInt32 SessionLifespan;
        public System.UInt32 Flags;
        public System.UInt32 TlsParameterCount;
        public System.IntPtr TlsParameters;
    }

    /// <summary>
    /// Set Version to SchannelCredentialVersion (4). Credentials points to CredentialCount
    /// certificate context pointers, EnabledProtocols takes the Protocol flags, and Flags takes
    /// values such as NoDefaultCredentials or ManualCredentialValidation.
    /// </summary>
    public struct SchannelCredential
    {
        public System.UInt32 Version;
        public System.UInt32 CredentialCount;
        public System.IntPtr Credentials;
        public System.IntPtr RootStore;
        public System.UInt32 MapperCount;
        public System.IntPtr Mappers;
        public System.UInt32 SupportedAlgorithmCount;
        public System.IntPtr SupportedAlgorithms;
        public System.UInt32 EnabledProtocols;
        public System.UInt32 MinimumCipherStrength;
        public System.UInt32 MaximumCipherStrength;
        public System.UInt32 SessionLifespan;
        public System.UInt32 Flags;
        public System.UInt32 CredentialFormat;
    }

    /// <summary>
    /// Each length counts the characters of its string, not bytes.
    /// </summary>
    public struct AuthIdentity
    {
        public System.IntPtr User;
        public System.UInt32 UserLength;
        public System.IntPtr Domain;
        public System.UInt32 DomainLength;
        public System.IntPtr Password;
        public System.UInt32 PasswordLength;
        public System.UInt32 Flags;
    }

    /// <summary>
    /// Holds an opaque pair of pointer-sized values that only SSPI fills and reads. It is passed by
    /// ref so the native side can write into it.
    /// </summary>
    public struct SecHandle
    {
        public System.IntPtr Lower;
        public System.IntPtr Upper;
    }

    /// <summary>
    /// For a message of n bytes, where n is at most MaximumMessageSize, allocate HeaderSize + n +
    /// TrailerSize. With a 5-byte header, 100 bytes of data and a 36-byte trailer, that is 141
    /// bytes.
    /// </summary>
    public struct StreamSizes
    {
        public System.UInt32 HeaderSize;
        public System.UInt32 TrailerSize;
        public System.UInt32 MaximumMessageSize;
        public System.UInt32 BufferCount;
        public System.UInt32 BlockSize;
    }

    /// <summary>
    /// Version is SecBufferVersion (0), and Buffers points to BufferCount SecBuffer structs laid
    /// end to end.
    /// </summary>
    public struct SecBufferDesc
    {
        public System.UInt32 Version;
        public System.UInt32 BufferCount;
        public System.IntPtr Buffers;
    }

    public struct OpaqueEntry
    {
        System.UInt32 kind;
        System.Int32 count;
        System.IntPtr data;
    }

    /// <summary>
    /// Name and Comment point into SSPI-owned memory, so read them, such as with
    /// Marshal.PtrToStringUni, before calling FreeContextBuffer.
    /// </summary>
    public struct SecPkgInfo
    {
        public System.UInt32 Capabilities;
        public System.UInt16 Version;
        public System.UInt16 RpcId;
        public System.UInt32 MaxToken;
        public System.IntPtr Name;
        public System.IntPtr Comment;
    }

    /// <summary>
    /// Returned for AttributeIssuerListEx, Issuers points to IssuerCount CryptBlob entries, each an
    /// encoded issuer name.
    /// </summary>
    public struct IssuerListInfoEx
    {
        public System.IntPtr Issuers;
        public System.UInt32 IssuerCount;
    }

    public struct CryptBlob
    {
        public System.UInt32 Size;
        public System.IntPtr Data;
    }

    /// <summary>
    /// Size must hold this structure's own byte size, such as from Marshal.SizeOf. Issuers and
    /// IssuerCount can carry the blobs from IssuerListInfoEx.
    /// </summary>
    public struct ChainFindParameters
    {
        public System.UInt32 Size;
        public System.IntPtr UsageIdentifier;
        public System.UInt32 KeySpec;
        public System.UInt32 Flags;
        public System.UInt32 IssuerCount;
        public System.IntPtr Issuers;
        public System.IntPtr FindCallback;
        public System.IntPtr FindArgument;
        public System.IntPtr IssuerChainIndex;
        public System.IntPtr IssuerElementIndex;
    }

    /// <summary>
    /// Size is the byte count at Buffer, and BufferType is one of the Buffer constants. A
    /// placeholder uses BufferEmpty with zero size and a null pointer.
    /// </summary>
    public struct SecBuffer
    {
        public System.UInt32 Size;
        public System.UInt32 BufferType;
        public System.IntPtr Buffer;
    }
}
