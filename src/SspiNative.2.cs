/*
 * Declares the Secur32 interop surface: numeric SSPI and Schannel constants, sequential structs
 * mirroring native layouts, and P/Invoke entry points for credentials, context negotiation,
 * attribute queries and message encryption. The usual sequence is AcquireCredentialsHandle in one
 * of its forms, then InitializeSecurityContext and further ContinueSecurityContext rounds while
 * the status asks to continue, then QueryContextAttributes for stream sizes, then EncryptMessage
 * and DecryptMessage, and finally DeleteSecurityContext and FreeCredentialsHandle. Several managed
 * names share one native entry point so each can type its parameters differently. Descriptors
 * passed as IntPtr have the layout SecurityBufferList builds.
 */
using System;
using System.Runtime.InteropServices;

internal class SspiNative
{
    /// <summary>
    /// Computed once when the class is first used, so it is not a compile-time constant.
    /// </summary>
    public static readonly string SecurityPackageName = exxurir.zgmntffc(22426);
    /// <summary>
    /// These fields are static readonly rather than const, so they cannot appear in switch case
    /// labels or attribute arguments and must be compared with if statements.
    /// </summary>
    public static readonly uint CalgRsaKeyExchange = 41984;
    public static readonly uint CredentialUseInbound = 1;
    public static readonly uint CredentialUseOutbound = 2;
    /// <summary>
    /// CredentialUseBoth is 3, the bitwise union of inbound 1 and outbound 2.
    /// </summary>
    public static readonly uint CredentialUseBoth = 3;
    public static readonly uint SchannelCredentialVersion = 4;
    public static readonly uint CryptVerifyContext = 4026531840;
    public static readonly uint NoDefaultCredentials = 16;
    /// <summary>
    /// NoDefaultCredentials and ManualCredentialValidation are separate bits, 16 and 8, so ORing
    /// both gives 24 in a Flags field.
    /// </summary>
    public static readonly uint ManualCredentialValidation = 8;
    public static readonly uint ProtocolSsl3Server = 16;
    public static readonly uint ProtocolSsl3Client = 32;
    /// <summary>
    /// Each combined protocol value ORs the server and client bits, so ProtocolSsl3 is 16|32 = 48,
    /// ProtocolTls1 is 64|128 = 192 and ProtocolSsl2 is 4|8 = 12; several can be ORed together for
    /// EnabledProtocols.
    /// </summary>
    public static readonly uint ProtocolSsl3 = ProtocolSsl3Server | ProtocolSsl3Client;
    public static readonly uint ContextAttributeStreamSizes = 4;
    public static readonly uint ContextAttributeKeyInfo = 5;
    public static readonly uint ProtocolTls1Server = 64;
    public static readonly uint ProtocolTls1Client = 128;
    public static readonly uint ProtocolTls1 = ProtocolTls1Server | ProtocolTls1Client;
    public static readonly uint ProtocolSsl2Server = 4;
    public static readonly uint ProtocolSsl2Client = 8;
    public static readonly uint ProtocolSsl2 = ProtocolSsl2Server | ProtocolSsl2Client;
    public static readonly uint StatusOk = 0;
    /// <summary>
    /// The imports return int, so statuses with the top bit set, such as StatusUnknownCredentials
    /// and StatusIncompleteMessage, arrive as negative numbers and must be cast to uint before
    /// comparing; the smaller values compare the same either way.
    /// </summary>
    public static readonly uint StatusUnknownCredentials = 2148074253;
    /// <summary>
    /// StatusContinueNeeded calls for another ContinueSecurityContext round using the peer's reply,
    /// while StatusIncompleteMessage means more input bytes must be read before retrying.
    /// </summary>
    public static readonly uint StatusContinueNeeded = 590610;
    public static readonly uint StatusCompleteAndContinue = 590612;
    public static readonly uint StatusCompleteNeeded = 590611;
    public static readonly uint StatusIncompleteMessage = 2148074264;
    public static readonly uint StatusIncompleteCredentials = 590624;
    public static readonly uint StatusRenegotiate = 590625;
    public static readonly uint StatusContextExpired = 590615;
    public static readonly uint ReturnReplayDetect = 4;
    public static readonly uint ReturnMutualAuthentication = 2;
    public static readonly uint RequestSequenceDetect = 8;
    public static readonly uint RequestReplayDetect = 4;
    public static readonly uint RequestConfidentiality = 16;
    /// <summary>
    /// With RequestAllocateMemory the package allocates output token buffers itself, and those are
    /// released with FreeContextBuffer, not FreeHGlobal.
    /// </summary>
    public static readonly uint RequestAllocateMemory = 256;
    public static readonly uint RequestExtendedError = 16384;
    public static readonly uint RequestStream = 32768;
    public static readonly uint NativeDataRepresentation = 16;
    /// <summary>
    /// Written into each descriptor by SecurityBufferList.AllocateDescriptorPointer.
    /// </summary>
    public static readonly uint SecurityBufferVersion = 0;
    /// <summary>
    /// Values for SecurityBuffer.BufferType; an EncryptMessage descriptor is typically header, data
    /// and trailer, and DecryptMessage can mark a buffer Extra for bytes belonging to the next
    /// record.
    /// </summary>
    public static readonly uint BufferTypeEmpty = 0;
    public static readonly uint BufferTypeData = 1;
    public static readonly uint BufferTypeToken = 2;
    public static readonly uint BufferTypeExtra = 5;
    public static readonly uint BufferTypeStreamTrailer = 6;
    public static readonly uint BufferTypeStreamHeader = 7;
    public static readonly uint ContextAttributeIssuerListEx = 0x59;
    /// <summary>
    /// Same value as BufferTypeToken, typed int instead of uint.
    /// </summary>
    public static readonly int TokenBufferType = 2;
    public SspiNative() { }

    /// <summary>
    /// Field order and widths must match the native layout because the marshaler copies fields
    /// sequentially, so reordering or retyping one shifts every later field; Size is the byte count
    /// at Buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SecurityBuffer
    {
        public UInt32 Size;
        public UInt32 BufferType;
        public IntPtr Buffer;
    }

    /// <summary>
    /// Buffers points at BufferCount consecutive SecurityBuffer entries, laid out as
    /// SecurityBufferList writes them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SecurityBufferDescriptor
    {
        public uint Version;
        public uint BufferCount;
        public IntPtr Buffers;
    };

    /// <summary>
    /// Two pointer-sized words filled in by the native side; it is passed by ref so credential and
    /// context handles are written back into the caller's struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SecurityHandle
    {
        public IntPtr Lower;
        public IntPtr Upper;
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SecurityEntry
    {
        private UInt32 size;
        private Int32 kind;

        private IntPtr data;
    };


    /// <summary>
    /// Name and Comment are native Unicode string pointers to read with Marshal.PtrToStringUni, and
    /// MaxTokenSize bounds the size of one token.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SecurityPackageInfo
    {
        public UInt32 Capabilities;
        public UInt16 Version;
        public UInt16 RpcId;
        public UInt32 MaxTokenSize;
        public IntPtr Name;
        public IntPtr Comment;
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct IssuerListInfo
    {
        public IntPtr Issuers;
        public uint IssuerCount;
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CryptBlob
    {
        public uint Size;
        public IntPtr Data;
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CertificateChainFindParameters
    {
        public uint Size;
        public IntPtr UsageIdentifier;
        public uint KeySpec;
        public uint AcquireFlags;
        public uint IssuerCount;
        public IntPtr Issuers;
        public IntPtr FindCallback;
        public IntPtr FindArgument;
        public IntPtr IssuerChainIndex;
        public IntPtr IssuerElementIndex;
    };

    /// <summary>
    /// Filled by QueryContextAttributes with ContextAttributeStreamSizes; HeaderSize and
    /// TrailerSize size the header and trailer buffers around each message of at most
    /// MaximumMessageSize bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct StreamSizes
    {
        public uint HeaderSize;
        public uint TrailerSize;
        public uint MaximumMessageSize;
        public uint BufferCount;
        public uint BlockSize;
    };

    /// <summary>
    /// Version takes SchannelCredentialVersion and EnabledProtocols takes ORed Protocol values; it
    /// reaches native code by ref through AcquireCredentialsHandleWithSchannel.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SchannelCredential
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
    };

    /// <summary>
    /// A different layout with TlsParameters in place of the protocol and cipher fields, passed
    /// only through AcquireCredentialsHandleWithTlsParameters, since the other overload would
    /// misread its fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SchannelCredentials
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
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct AuthIdentity
    {
        public IntPtr User;
        public uint UserLength;
        public IntPtr Domain;
        public uint DomainLength;
        public IntPtr Password;
        public uint PasswordLength;
        public uint Flags;
    };

    /// <summary>
    /// The native side allocates the info block and writes its address into packageInfo; that block
    /// is released with FreeContextBuffer.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int QuerySecurityPackageInfo(string packageName, ref IntPtr packageInfo);

    [DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern int FreeContextBuffer(IntPtr buffer);

    /// <summary>
    /// authData is a raw pointer here, for IntPtr.Zero or a hand-marshaled block, and the typed
    /// overloads below share the same entry point; credential receives the new handle.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int AcquireCredentialsHandle(
    string principal,
    string package,
    uint credentialUse,
    IntPtr logonId,
    IntPtr authData,
    IntPtr getKeyFunction,
    IntPtr getKeyArgument,
    ref SecurityHandle credential,
    IntPtr expiry);

    [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int AcquireCredentialsHandleWithSchannel(
    string principal,
    string package,
    uint credentialUse,
    IntPtr logonId,
    ref SchannelCredential authData,
    IntPtr getKeyFunction,
    IntPtr getKeyArgument,
    ref SecurityHandle credential,
    IntPtr expiry);

    [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int AcquireCredentialsHandleWithTlsParameters(
    string principal,
    string package,
    uint credentialUse,
    IntPtr logonId,
    ref SchannelCredentials authData,
    IntPtr getKeyFunction,
    IntPtr getKeyArgument,
    ref SecurityHandle credential,
    IntPtr expiry);

    /// <summary>
    /// input and output take descriptor pointers such as those from
    /// SecurityBufferList.AllocateDescriptorPointer, and output is read back with ReadBuffers; this
    /// form starts a context, with context passed as IntPtr.Zero.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int InitializeSecurityContext(
        ref SecurityHandle credential,
        IntPtr context,
        string targetName,
        uint contextRequest,
        uint reserved1,
        uint targetDataRepresentation,
        IntPtr input,
        uint reserved2,
        ref SecurityHandle newContext,
        IntPtr output,
        ref uint contextAttributes,
        IntPtr expiry);

    /// <summary>
    /// Identical except that targetName is a raw pointer, so IntPtr.Zero can be passed when there
    /// is no target name.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int InitializeSecurityContextWithoutTarget(
        ref SecurityHandle credential,
        IntPtr context,
        IntPtr targetName,
        uint contextRequest,
        uint reserved1,
        uint targetDataRepresentation,
        IntPtr input,
        uint reserved2,
        ref SecurityHandle newContext,
        IntPtr output,
        ref uint contextAttributes,
        IntPtr expiry);


    /// <summary>
    /// Takes the existing context by ref for later handshake rounds, with the peer's reply in
    /// input.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int ContinueSecurityContext(
        ref SecurityHandle credential,
        ref SecurityHandle context,
        IntPtr targetName,
        uint contextRequest,
        uint reserved1,
        uint targetDataRepresentation,
        IntPtr input,
        uint reserved2,
        ref SecurityHandle newContext,
        IntPtr output,
        ref uint contextAttributes,
        IntPtr expiry);

    /// <summary>
    /// Called when the handshake returns StatusCompleteNeeded or StatusCompleteAndContinue.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int CompleteAuthToken(ref SecurityHandle context, IntPtr token);

    [DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int DeleteSecurityContext(ref SecurityHandle context);

    [DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int FreeCredentialsHandle(ref SecurityHandle credential);

    /// <summary>
    /// Bound only to StreamSizes, so attribute must be ContextAttributeStreamSizes; querying any
    /// other attribute needs its own overload with a matching output struct.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int QueryContextAttributes(ref SecurityHandle context, uint attribute, ref StreamSizes buffer);

    /// <summary>
    /// message is a descriptor pointer whose data buffer is encrypted in place, with the header and
    /// trailer buffers filled alongside it.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "EncryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int EncryptMessage(ref SecurityHandle context, uint qualityOfProtection, IntPtr message, uint sequenceNumber);

    /// <summary>
    /// Decrypts in place; StatusIncompleteMessage means more bytes must be appended, and an Extra
    /// buffer marks bytes that were not yet processed.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "DecryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int DecryptMessage(ref SecurityHandle context, IntPtr message, uint sequenceNumber, ref uint qualityOfProtection);
}
