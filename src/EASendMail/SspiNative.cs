/*
 * Declares the Secur32 SSPI entry points, together with the structs and constants passed to them,
 * for running Schannel TLS and other security packages from managed code. SSPI expects this order:
 * acquire a credential handle, call InitializeSecurityContext repeatedly while it returns continue
 * statuses, query stream sizes, encrypt and decrypt through SecBufferDesc pointers, then delete
 * the context and free the credential. The structs use the default sequential layout, so field
 * order and widths must match the native definitions. The status constants are uint while the
 * imports return int, so results are cast before they are compared.
 */
using System.Runtime.InteropServices;

namespace EASendMail
{
    internal class SspiNative
    {
        /// <summary>
        /// Mirrors the native SecBuffer. Size is the byte count, BufferType is one of the
        /// SecBuffer* constants (possibly ORed with attribute bits), and Data points to the bytes.
        /// </summary>
        public struct SecBuffer
        {
            public uint Size;

            public uint BufferType;

            public nint Data;
        }

        public struct SecBufferDesc
        {
            public uint Version;

            public uint Count;

            public nint Buffers;
        }

        /// <summary>
        /// A two-word handle that SSPI fills when credentials are acquired or a context is
        /// initialized, and that later calls take back by ref.
        /// </summary>
        public struct SecHandle
        {
            public nint Lower;

            public nint Upper;
        }

        /// <summary>
        /// Same width as SecBuffer, but it has a signed type field and private members, so its
        /// values come only from default or from marshaling.
        /// </summary>
        public struct OpaqueBuffer
        {
            private uint size;

            private int type;

            private nint data;
        }

        /// <summary>
        /// QuerySecurityPackageInfo returns this through a pointer to SSPI-allocated memory. Read
        /// it with Marshal.PtrToStructure, then release the pointer with FreeContextBuffer.
        /// MaxToken bounds a context token's size, and Name and Comment point to native UTF-16
        /// strings.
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

        public struct SchannelCred
        {
            public uint Version;

            public uint CredCount;

            public nint Creds;

            public nint RootStore;

            public uint MapperCount;

            public nint Mappers;

            public uint SupportedAlgCount;

            public nint SupportedAlgs;

            public uint EnabledProtocols;

            public uint MinimumCipherStrength;

            public uint MaximumCipherStrength;

            public uint SessionLifespan;

            public uint Flags;

            public uint CredFormat;
        }

        /// <summary>
        /// Credential layout for AcquireSchCredentialsHandle, versioned by SchCredentialsVersion
        /// (5). Unlike SchannelCred it has no EnabledProtocols or cipher-strength fields, and
        /// TlsParameters points to TlsParameterCount entries.
        /// </summary>
        public struct SchCredentials
        {
            public uint Version;

            public uint CredFormat;

            public uint CredCount;

            public nint Creds;

            public nint RootStore;

            public uint MapperCount;

            public nint Mappers;

            public uint SessionLifespan;

            public uint Flags;

            public uint TlsParameterCount;

            public nint TlsParameters;
        }

        /// <summary>
        /// Marshaled in declaration order, so reordering or retyping a field changes what native
        /// code reads at each offset.
        /// </summary>
        public struct ExtraParameters
        {
            public nint Pointer0;

            public uint Count1;

            public nint Pointer2;

            public uint Count3;

            public nint Pointer4;

            public uint Value5;

            public uint Value6;
        }

        /// <summary>
        /// QueryContextAttributes fills this with AttrStreamSizes. An encrypted record needs Header
        /// bytes before and Trailer bytes after at most MaximumMessage data bytes. For example,
        /// Header 5, Trailer 36 and 100 data bytes need a 141-byte buffer.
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
        /// Layout of the issuer-list attribute: Issuers points to IssuerCount consecutive
        /// CertNameBlob entries.
        /// </summary>
        public struct IssuerListInfoEx
        {
            public nint Issuers;

            public uint IssuerCount;
        }

        /// <summary>
        /// Size bytes of name data starting at Data.
        /// </summary>
        public struct CertNameBlob
        {
            public uint Size;

            public nint Data;
        }

        /// <summary>
        /// Mixes uints and pointers in declaration order, so on 64-bit each pointer field is
        /// aligned to 8 bytes exactly as in the native struct.
        /// </summary>
        public struct ChainParameters
        {
            public uint Value0;

            public uint Value1;

            public uint Value2;

            public nint Pointer3;

            public uint Value4;

            public nint Pointer5;

            public nint Pointer6;

            public nint Pointer7;

            public nint Pointer8;

            public nint Pointer9;
        }

        public static readonly string UnispName;

        public static readonly uint CalgRsaKeyExchange;

        public static readonly uint CredInbound;

        public static readonly uint CredOutbound;

        public static readonly uint CredBoth;

        public static readonly uint SchannelCredVersion;

        public static readonly uint SecBufferAttributeMask;

        public static readonly uint NoDefaultCreds;

        public static readonly uint ManualCredValidation;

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

        public static readonly uint SecEOk;

        public static readonly uint SecEUnknownCredentials;

        public static readonly uint SecIContinueNeeded;

        public static readonly uint SecICompleteAndContinue;

        public static readonly uint SecICompleteNeeded;

        public static readonly uint SecEIncompleteMessage;

        public static readonly uint SecIIncompleteCredentials;

        public static readonly uint SecIRenegotiate;

        public static readonly uint SecIContextExpired;

        public static readonly uint AttrStreamSizes;

        public static readonly uint IscReqMutualAuth;

        public static readonly uint IscReqSequenceDetect;

        public static readonly uint IscReqReplayDetect;

        public static readonly uint IscReqConfidentiality;

        public static readonly uint IscReqAllocateMemory;

        public static readonly uint IscReqExtendedError;

        public static readonly uint IscReqStream;

        public static readonly uint SecurityNativeDrep;

        public static readonly uint SecBufferVersion;

        public static readonly uint SecBufferEmpty;

        public static readonly uint SecBufferData;

        public static readonly uint SecBufferToken;

        public static readonly uint SecBufferExtra;

        public static readonly uint SecBufferStreamTrailer;

        public static readonly uint SecBufferStreamHeader;

        public static readonly uint AttrIssuerListEx;

        public static readonly int SchannelAlert;

        /// <summary>
        /// Sets every constant once, before the type is first used. They are static readonly rather
        /// than const, so they cannot appear as switch case labels or attribute arguments.
        /// </summary>
        static SspiNative()
        {
                // Package name passed to AcquireCredentialsHandle to select Schannel.
                UnispName = "Microsoft Unified Security Protocol Provider";
                CalgRsaKeyExchange = 41984u;
                // CredBoth is inbound (1) ORed with outbound (2).
                CredInbound = 1u;
                CredOutbound = 2u;
                CredBoth = 3u;
                SchannelCredVersion = 4u;
                // Equals 0xF0000000. BufferType & SecBufferAttributeMask isolates the top four
                // attribute bits, and BufferType & ~SecBufferAttributeMask leaves the plain type.
                SecBufferAttributeMask = 4026531840u;
                // These flag values reuse numbers of protocol bits: 16 matches Ssl3Server, 8
                // matches Ssl2Client, and 4 matches Ssl2Server. They stay apart only because flags
                // go into Flags and protocols into EnabledProtocols.
                NoDefaultCreds = 16u;
                ManualCredValidation = 8u;
                Ssl3Server = 16u;
                Ssl3Client = 32u;
                // Each combined mask is server ORed with client: Ssl3 is 16|32 = 48, Tls1 is
                // 64|128 = 192, and Ssl2 is 4|8 = 12.
                Ssl3 = Ssl3Server | Ssl3Client;
                NoServerNameCheck = 4u;
                SchCredentialsVersion = 5u;
                Tls1Server = 64u;
                Tls1Client = 128u;
                Tls1 = Tls1Server | Tls1Client;
                Ssl2Server = 4u;
                Ssl2Client = 8u;
                Ssl2 = Ssl2Server | Ssl2Client;
                // Failure codes such as SecEUnknownCredentials (0x8009030D) have the high bit set,
                // so an int result of -2146893043 must be cast to uint to equal 2148074253.
                // Success and info codes such as SecIContinueNeeded (0x00090312) are positive
                // either way.
                SecEOk = 0u;
                SecEUnknownCredentials = 2148074253u;
                // During a handshake, SecIContinueNeeded means send the output token and call
                // again. The two Complete statuses also require CompleteAuthToken.
                SecIContinueNeeded = 590610u;
                SecICompleteAndContinue = 590612u;
                SecICompleteNeeded = 590611u;
                // Means more input bytes are needed; the call is retried once the rest has
                // arrived, together with the bytes already held.
                SecEIncompleteMessage = 2148074264u;
                SecIIncompleteCredentials = 590624u;
                SecIRenegotiate = 590625u;
                SecIContextExpired = 590615u;
                // Attribute id that QueryContextAttributes pairs with the StreamSizes struct.
                AttrStreamSizes = 4u;
                // Request bits are ORed together:
                // SequenceDetect|ReplayDetect|Confidentiality|AllocateMemory|Stream is
                // 8+4+16+256+32768 = 33052. With AllocateMemory, SSPI allocates output token
                // buffers, which are released through FreeContextBuffer.
                IscReqMutualAuth = 2u;
                IscReqSequenceDetect = 8u;
                IscReqReplayDetect = 4u;
                IscReqConfidentiality = 16u;
                IscReqAllocateMemory = 256u;
                IscReqExtendedError = 16384u;
                IscReqStream = 32768u;
                // Passed as targetDataRep to InitializeSecurityContext.
                SecurityNativeDrep = 16u;
                // SecBufferVersion goes into SecBufferDesc.Version, and the buffer types below go
                // into SecBuffer.BufferType.
                SecBufferVersion = 0u;
                SecBufferEmpty = 0u;
                SecBufferData = 1u;
                SecBufferToken = 2u;
                // Marks input left unread after a call; those bytes must be kept and fed into the
                // next call.
                SecBufferExtra = 5u;
                SecBufferStreamTrailer = 6u;
                SecBufferStreamHeader = 7u;
                AttrIssuerListEx = 89u;
                SchannelAlert = 2;
        }

        /// <summary>
        /// SSPI reports failure through the returned status rather than through the last-error
        /// value. packageInfo receives a pointer to an SSPI-allocated SecPkgInfo, which is freed
        /// with FreeContextBuffer.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int QuerySecurityPackageInfo(string packageName, ref nint packageInfo);

        [DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", CharSet = CharSet.Auto, SetLastError = true)]

        public static extern int FreeContextBuffer(nint buffer);

        /// <summary>
        /// The three AcquireCredentialsHandle imports share one entry point. They differ only in
        /// how authData is marshaled: as a raw pointer, as a SchannelCred by ref, or as a
        /// SchCredentials by ref.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]

        public static extern int AcquireCredentialsHandle(
                                                string principal, string package, uint credentialUse,
                                                nint logonId, nint authData, nint getKeyFunction,
                                                nint getKeyArgument, ref SspiNative.SecHandle credential,
                                                nint expiry);

        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]

        public static extern int AcquireSchannelCredentialsHandle(
                                                string principal, string package, uint credentialUse,
                                                nint logonId, ref SspiNative.SchannelCred authData, nint getKeyFunction,
                                                nint getKeyArgument, ref SspiNative.SecHandle credential,
                                                nint expiry);

        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]

        public static extern int AcquireSchCredentialsHandle(
                                                string principal, string package, uint credentialUse,
                                                nint logonId, ref SspiNative.SchCredentials authData, nint getKeyFunction,
                                                nint getKeyArgument, ref SspiNative.SecHandle credential,
                                                nint expiry);

        /// <summary>
        /// Three imports share InitializeSecurityContextW. This one takes a target name string and
        /// a raw context pointer (zero on the first call). NoTarget passes the name as a pointer,
        /// and Continue passes the existing context handle by ref for later rounds. input and
        /// output are SecBufferDesc pointers such as those from
        /// SecBufferDescBuilder.GetBufferDescPtr.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitializeSecurityContext(
                                                ref SspiNative.SecHandle credential, nint context,
                                                string targetName, uint contextRequest,
                                                uint reserved1, uint targetDataRep, nint input,
                                                uint reserved2,
                                                ref SspiNative.SecHandle newContext,
                                                nint output, ref uint contextAttributes, nint expiry);
        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitializeSecurityContextNoTarget(ref SspiNative.SecHandle credential, nint context, nint targetName, uint contextRequest, uint reserved1, uint targetDataRep, nint input, uint reserved2, ref SspiNative.SecHandle newContext, nint output, ref uint contextAttributes, nint expiry);
        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitializeSecurityContextContinue(
                                                ref SspiNative.SecHandle credential, ref SspiNative.SecHandle context, nint targetName,
                                                uint contextRequest, uint reserved1, uint targetDataRep, nint input,
                                                uint reserved2, ref SspiNative.SecHandle newContext, nint output,
                                                ref uint contextAttributes, nint expiry);

        /// <summary>
        /// Takes the context and the output descriptor pointer after initialization returns one of
        /// the Complete statuses.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", CharSet = CharSet.Unicode, SetLastError = true)]

        public static extern int CompleteAuthToken(ref SspiNative.SecHandle context, nint token);

        /// <summary>
        /// Removes a context made by InitializeSecurityContext; the credential is released
        /// separately through FreeCredentialsHandle.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", CharSet = CharSet.Unicode, SetLastError = true)]

        public static extern int DeleteSecurityContext(ref SspiNative.SecHandle context);

        [DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int FreeCredentialsHandle(ref SspiNative.SecHandle credential);

        /// <summary>
        /// The buffer is typed as StreamSizes, so this import is only correct for AttrStreamSizes.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", CharSet = CharSet.Unicode, SetLastError = true)]

        public static extern int QueryContextAttributes(ref SspiNative.SecHandle context, uint attribute, ref SspiNative.StreamSizes buffer);

        /// <summary>
        /// message points to a descriptor of header, data and trailer buffers sized from
        /// StreamSizes. The data is encrypted in place.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "EncryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int EncryptMessage(ref SspiNative.SecHandle context, uint qualityOfProtection, nint message, uint sequenceNumber);

        /// <summary>
        /// On success, the data buffer in the descriptor points at plaintext inside the input
        /// bytes, and an Extra buffer marks any leftover ciphertext.
        /// SecBufferDescBuilder.GetBuffers reads these back.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "DecryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]

        public static extern int DecryptMessage(ref SspiNative.SecHandle context, nint message, uint sequenceNumber, ref uint qualityOfProtection);
}
}
