/*
 * Declares the Secur32.dll entry points, structures and constants used to drive Windows SSPI
 * security packages, Schannel among them. AcquireCredentialsHandle yields a credential handle,
 * then InitializeSecurityContext is called repeatedly, first without a context and then with the
 * one it returned, until the handshake ends. With a context in place, QueryContextAttributes
 * reports stream sizes, and EncryptMessage and DecryptMessage work on buffer descriptors such as
 * those SecBufferList builds. DeleteSecurityContext and FreeCredentialsHandle release the handles,
 * and FreeContextBuffer releases memory the package allocated. The structures use C#'s default
 * sequential layout, so field order and widths must match the native definitions.
 */
using System;
using System.Runtime.InteropServices;

/////////////////////////////////////
// ******* PRIVATE CLASS *********
//
// You should not use these class 
// directly
/////////////////////////////////////
internal class SspiNative
{   
    /// <summary>
    /// Name of a security package, of the kind taken by the packageName and package parameters
    /// below.
    /// </summary>
    public static readonly string UnifiedSecurityProtocolProvider = "Microsoft Unified Security Protocol Provider";

    /// <summary>
    /// Algorithm identifier for RSA key exchange, in the uint form used by the algorithm arrays of
    /// the Schannel credential structure.
    /// </summary>
    public static readonly uint CalgRsaKeyExchange = 0xa400;
    /// <summary>
    /// credentialUse values for AcquireCredentialsHandle; CredentialBoth is the two bits combined,
    /// 1 | 2 = 3.
    /// </summary>
    public static readonly uint CredentialInbound = (0x00000001);
    public static readonly uint CredentialOutbound = (0x00000002);
    public static readonly uint CredentialBoth = (3);

    public static readonly uint CredentialDefault = (0x00000004);
    public static readonly uint CredentialReserved = (0xf0000000);

    /// <summary>
    /// Bits for the Flags field of SchannelCred or SchCredentials; they share values with protocol
    /// bits such as Ssl3Server and Ssl2Client, so each constant means something only in its own
    /// field.
    /// </summary>
    public static readonly uint NoDefaultCredentials = 0x00000010,
        ManualCredentialValidation = 0x00000008;

    /// <summary>
    /// Protocol bits for EnabledProtocols, one server and one client bit per protocol, with the
    /// combined value ORing them: 0x10 | 0x20 = 0x30.
    /// </summary>
    public static readonly uint Ssl3Server = 0x00000010;
    public static readonly uint Ssl3Client = 0x00000020;
    public static readonly uint Ssl3 = Ssl3Server | Ssl3Client;
    /// <summary>
    /// Version stamps for the Version field, selecting whether the package reads the SchannelCred
    /// layout or the SchCredentials layout.
    /// </summary>
    public static readonly uint SchannelCredVersion = 0x00000004;

    public static readonly uint SchCredentialsVersion = 0x00000005;
    public static readonly uint Tls1Server = 0x00000040;
    public static readonly uint Tls1Client = 0x00000080;
    public static readonly uint Tls1 = Tls1Server | Tls1Client;

    public static readonly uint Ssl2Server = 0x00000004,
        Ssl2Client = 0x00000008;
    /// <summary>
    /// ProtocolNone, 0 in EnabledProtocols, leaves the choice of protocols to the system defaults.
    /// </summary>
    public static readonly uint Ssl2 = Ssl2Server | Ssl2Client,
        ProtocolNone = 0x00000000;

    /// <summary>
    /// Status codes that the imports return as int. Values above int.MaxValue, such as this one,
    /// have the high bit set and are errors, so they match a negative int status only after a cast;
    /// the small values are positive informational codes.
    /// </summary>
    public static readonly uint UnknownCredentialsError = 2148074253;
    public static readonly uint ContinueNeeded = 590610;

    public static readonly uint CompleteAndContinue = 590612;
    public static readonly uint CompleteNeeded = 590611;

    public static readonly uint IncompleteMessage = 2148074264;
    public static readonly uint IncompleteCredentials = 590624;

    /// <summary>
    /// Renegotiate and ContextExpired are informational codes DecryptMessage can return on a stream
    /// context.
    /// </summary>
    public static readonly uint Renegotiate = 590625,
        ContextExpired = 590615;

    /// <summary>
    /// Attribute selectors for QueryContextAttributes; StreamSizesAttribute pairs with the
    /// StreamSizes out parameter declared below.
    /// </summary>
    public static readonly uint StreamSizesAttribute = 4;
    public static readonly uint LifespanAttribute = 2;

    /// <summary>
    /// Requirement bits ORed into contextRequirements, e.g. SequenceDetect | ReplayDetect |
    /// Confidentiality = 8 | 4 | 0x10 = 0x1C.
    /// </summary>
    public static readonly uint SequenceDetect = 8,
        ReplayDetect = 4;

    public static readonly uint Confidentiality = 0x00000010;
    /// <summary>
    /// With AllocateMemory requested, the package allocates output buffers itself, and they are
    /// released with FreeContextBuffer, not Marshal.FreeHGlobal.
    /// </summary>
    public static readonly uint AllocateMemory = 0x00000100;

    public static readonly uint ExtendedError = 0x00004000;
    public static readonly uint Stream = 0x00008000;

    /// <summary>
    /// NativeDataRepresentation goes in targetDataRepresentation; SecBufferVersion is the Version
    /// that SecBufferList.AllocateDescriptor writes into every descriptor.
    /// </summary>
    public static readonly uint NativeDataRepresentation = 0x00000010,
        SecBufferVersion = 0x00000000;

    /// <summary>
    /// BufferType values for SecBuffer. Token buffers carry handshake data and Extra marks input
    /// bytes the package did not consume. StreamHeader, Data and StreamTrailer are the parts of one
    /// message for EncryptMessage and DecryptMessage.
    /// </summary>
    public static readonly uint BufferEmpty = 0, 
        BufferData = 1;

    public static readonly uint BufferToken = 2;
    public static readonly uint BufferExtra = 5;

    public static readonly uint BufferStreamTrailer = 6, 
        BufferStreamHeader = 7;
    /// <summary>
    /// Four requirement bits combined into one fixed value: 1 | 8 | 0x10 | 0x40 = 0x59.
    /// </summary>
    public static readonly uint RequestedFlags = 0x00000001 |
        0x00000008 |
        0x00000010 |
        0x00000040;

    public static readonly int TokenBufferCount = 2;

    /// <summary>
    /// On success packageInfo points at a SecPkgInfo allocated by the package, read with
    /// Marshal.PtrToStructure and released with FreeContextBuffer; Name and Comment point into that
    /// same block, so copy them first.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", CharSet = CharSet.Unicode, SetLastError = true)]

    public static extern int QuerySecurityPackageInfo(
        [In] string packageName, // Package name   
        ref IntPtr packageInfo);

    [DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", CharSet = CharSet.Auto, SetLastError = true)]

    public static extern int FreeContextBuffer([In] IntPtr buffer);

    /// <summary>
    /// Overload without auth data; any credential it returns is released with
    /// FreeCredentialsHandle.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]

    public static extern int AcquireCredentialsHandle(
        [In] string principal, // Name of principal    
        [In] string package, // Name of package      
        [In] uint credentialUse, // Credential Use Flags 
        [In] IntPtr logonId, // Pointer to logon ID  
        [In] IntPtr authData, // Authentication Data  
        [In] IntPtr getKeyFunction, // Pointer to GetKey()  
        [In] IntPtr getKeyArgument, // Value to pass to GetKey()   
        ref SecHandle credential, // (out) Cred Handle    
        [In] IntPtr expiry // (out) Lifetime (optional)   
        );

    /// <summary>
    /// SchannelCred overload; the struct goes by reference and its Version must be
    /// SchannelCredVersion.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]

    public static extern int AcquireCredentialsHandle(
        [In] string principal, 
        [In] string package, 
        [In] uint credentialUse, 
        [In] IntPtr logonId, 
        [In] ref SchannelCred authData, 
        [In] IntPtr getKeyFunction, 
        [In] IntPtr getKeyArgument, 
        ref SecHandle credential, 
        [In] IntPtr expiry 
        );

    /// <summary>
    /// SchCredentials overload, paired with SchCredentialsVersion in Version.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]

    public static extern int AcquireCredentialsHandle(
        [In] string principal,  
        [In] string package,  
        [In] uint credentialUse,  
        [In] IntPtr logonId,  
        [In] ref SchCredentials authData,  
        [In] IntPtr getKeyFunction,  
        [In] IntPtr getKeyArgument,  
        ref SecHandle credential, 
        [In] IntPtr expiry 
        );

    /// <summary>
    /// First-call form: context is IntPtr.Zero while no context exists yet, and targetName is
    /// marshaled as a UTF-16 string. The new handle arrives in newContext, and output is a
    /// descriptor pointer whose token buffer receives data for the peer.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int InitializeSecurityContext(
        [In] ref SecHandle credential, // Cred to base context 
        [In] IntPtr context, // Existing context (OPT)    
        [In] string targetName, // Name of target       
        [In] uint contextRequirements, // Context Requirements      
        [In] uint reserved1, // Reserved 1        
        [In] uint targetDataRepresentation, // Target Data Rep    
        [In] IntPtr input, // Input Buffers     
        [In] uint reserved2, // Reserved 2        
        ref SecHandle newContext, // (out) New Context handle 
        [In] IntPtr output, // (out) Output Buffers     
        ref uint contextAttributes, // (out) Context Attributes 
        [In] IntPtr expiry // (out) Life span (OPT)    
        );

    /// <summary>
    /// Same call with targetName as a raw pointer, so IntPtr.Zero can be passed for no target name.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int InitializeSecurityContext(
        [In] ref SecHandle credential, 
        [In] IntPtr context, 
        [In] IntPtr targetName, 
        [In] uint contextRequirements, 
        [In] uint reserved1, 
        [In] uint targetDataRepresentation,  
        [In] IntPtr input, 
        [In] uint reserved2, 
        ref SecHandle newContext, 
        [In] IntPtr output, 
        ref uint contextAttributes, 
        [In] IntPtr expiry 
        );

    /// <summary>
    /// Continuation form, taking the handle from an earlier call by reference together with the
    /// peer's reply in input.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int InitializeSecurityContext(
        [In] ref SecHandle credential, 
        [In] ref SecHandle context, 
        [In] IntPtr targetName, 
        [In] uint contextRequirements, 
        [In] uint reserved1, 
        [In] uint targetDataRepresentation,  
        [In] IntPtr input, 
        [In] uint reserved2, 
        ref SecHandle newContext, 
        [In] IntPtr output, 
        ref uint contextAttributes, 
        [In] IntPtr expiry 
        );

    /// <summary>
    /// Finishes a token after InitializeSecurityContext returns CompleteNeeded or
    /// CompleteAndContinue; token is a descriptor pointer of the kind AllocateDescriptor returns.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", CharSet = CharSet.Unicode, SetLastError = true)]

    public static extern int CompleteAuthToken(
        [In] ref SecHandle context, // Context to complete    
        [In] IntPtr token // Token to complete 
        );

    [DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", CharSet = CharSet.Unicode, SetLastError = true)]

    public static extern int DeleteSecurityContext(
        [In] ref SecHandle context // Context to delete 
        );

    [DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", CharSet = CharSet.Unicode, SetLastError = true)]

    public static extern int FreeCredentialsHandle([In] ref SecHandle credential // Credential Handle       
    );

    /// <summary>
    /// Fills sizes in place; Header and Trailer give the bytes to reserve around each message, and
    /// MaximumMessage caps the data part.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", CharSet = CharSet.Unicode, SetLastError = true)]

    public static extern int QueryContextAttributes(
        [In] ref SecHandle context,  
        [In] uint attribute, 
        ref StreamSizes sizes 
        );

    /// <summary>
    /// message is a descriptor pointer holding header, data and trailer buffers; the data is
    /// encrypted in place, so the buffers must already have their sizes from StreamSizes.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "EncryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]

    public static extern int EncryptMessage(
        [In] ref SecHandle context,  
        [In] uint qualityOfProtection, 
        [In] IntPtr message, 
        [In] uint sequenceNumber
        );

    /// <summary>
    /// Decrypts in place; on return the buffer types in the descriptor mark where the plaintext and
    /// any BufferExtra bytes lie, which ReadBuffers can copy out. IncompleteMessage means more
    /// input is needed.
    /// </summary>
    [DllImport("Secur32.dll", EntryPoint = "DecryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]

    public static extern int DecryptMessage(
        [In] ref SecHandle context,  
        [In] IntPtr message,  
        [In] uint sequenceNumber,  
        ref uint qualityOfProtection
        );

    // Standard structures
    public struct AuthIdentity
    {
        /// <summary>
        /// Lengths count characters without the terminator, and Flags tells the package whether the
        /// strings are ANSI or Unicode.
        /// </summary>
        public IntPtr User;
        public uint UserLength;

        public IntPtr Domain;
        public uint DomainLength;
        public IntPtr Password;
        public uint PasswordLength,
            Flags;
    }

    // Security struct
    public struct SecBuffer
    {
        /// <summary>
        /// Size is in bytes; Buffer points to memory that neither this struct nor SecBufferList
        /// frees.
        /// </summary>
        public uint Size;
        public uint BufferType;
        public IntPtr Buffer;
    }
    public struct SecBufferDesc
    {
        /// <summary>
        /// Count SecBuffer entries lie back to back at Buffers, the layout SecBufferList writes and
        /// reads.
        /// </summary>
        public uint Version;
        public uint Count;
        public IntPtr Buffers;
    } // _SecBufferDesc

    public struct SecHandle
    {
        /// <summary>
        /// Both fields are pointer-sized, so a handle is 8 bytes in a 32-bit process and 16 bytes
        /// in a 64-bit one.
        /// </summary>
        public IntPtr Lower;
        public IntPtr Upper;
    };
    public struct DataBuffer
    {
        public IntPtr Data;
        public uint Length;
    }
    public struct OpaqueHandle
    {
        private uint _low;
        private int _high;
        private IntPtr _pointer;
    }
    public struct AlgorithmPair
    {
        public uint Dominant;
        public IntPtr Dependent;
    }
    public struct SecPkgInfo
    {
        public uint Capabilities;
        public ushort Version;
        public ushort RpcId;
        /// <summary>
        /// MaxToken is the largest token the package produces, usable as an output buffer size.
        /// </summary>
        public uint MaxToken;
        public IntPtr Name;
        public IntPtr Comment;
    }
    public struct CipherPreferences
    {
        public uint Version;
        public uint MinimumStrength;
        public uint PreferredStrength;

        public IntPtr PreferredKeyExchange;
        public uint PreferredKeyExchangeCount;

        public IntPtr PreferredCiphers;
        public IntPtr PreferredCipherCount;
        public IntPtr ExcludedCiphers;
        public IntPtr ExcludedCipherCount;

        public IntPtr PreferredIssuerCount;
    }

    public struct StreamSizes
    {
        /// <summary>
        /// Example: with Header 5 and Trailer 36, a 100-byte message needs 5 + 100 + 36 = 141
        /// bytes.
        /// </summary>
        public uint Header;
        public uint Trailer;
        public uint MaximumMessage;
        public uint BufferCount;
        public uint BlockSize;
    } // _SecPkgContext_StreamSizes

    public struct SchannelCred
    {
        /// <summary>
        /// Passed by reference to AcquireCredentialsHandle, so the layout must match the native
        /// structure exactly; Credentials points to CredentialCount certificate context pointers.
        /// </summary>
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
        /// <summary>
        /// In this newer layout CredentialFormat comes before the counts, and protocol limits go
        /// through TlsParameters rather than an EnabledProtocols field.
        /// </summary>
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

}
