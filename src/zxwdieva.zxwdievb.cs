/*
 * Wraps the Windows SSPI functions in Secur32.dll, including Schannel credential setup, and
 * marshals the buffer descriptors those functions consume. SecurityBufferList gathers
 * SecurityBuffer structs in managed memory and copies them into one HGlobal array. ToDescriptor
 * returns the descriptor by value, while ToUnmanagedDescriptor also places the descriptor itself
 * in HGlobal memory, and each must be released by its matching Free method. After a native call
 * has rewritten the unmanaged array, ReadBuffers copies the entries back out. SspiNative holds the
 * flag and status values, the P/Invoke bindings and the structs whose field order mirrors the
 * native layouts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
/// <summary>
/// Builds the unmanaged buffer array behind a SecurityBufferDescriptor from buffers added in
/// managed code. Only the SecurityBuffer structs are copied; the memory each Buffer field points to
/// stays owned by the caller and is never freed here.
/// </summary>
internal class SecurityBufferList {
    /// <summary>
    /// Entries keep insertion order, and that order becomes their index in the unmanaged array.
    /// </summary>
    private List<SspiNative.SecurityBuffer> buffers = new List<SspiNative.SecurityBuffer>();
    public void Add(SspiNative.SecurityBuffer buffer) {
        this.buffers.Add(buffer);
    }
    public void Clear() {
        this.buffers.Clear();
    }
    /// <summary>
    /// Allocates two HGlobal blocks, one for the buffer array and one for the descriptor that
    /// points to it, and returns the descriptor's address. Release the result only with
    /// FreeUnmanagedDescriptor, which frees both blocks.
    /// </summary>
    public IntPtr ToUnmanagedDescriptor(uint version) {
        int size = Marshal.SizeOf(typeof(SspiNative.SecurityBuffer));
        IntPtr intPtr = Marshal.AllocHGlobal(size * this.buffers.Count + 1);
        SspiNative.SecurityBufferDescriptor descriptor = default(SspiNative.SecurityBufferDescriptor);
        // With no buffers added, Count is 0 and the loop below writes nothing.
        descriptor.Count = (uint)this.buffers.Count;
        descriptor.Buffers = intPtr;
        descriptor.Version = SspiNative.BufferVersion;
        for (int i = 0; i < this.buffers.Count; i++) {
            // Each entry sits at size * i from the array start; on a 64-bit process SecurityBuffer
            // marshals to 16 bytes, so the third buffer (i = 2) lands at offset 32. Passing false
            // skips freeing any old contents, since the memory is freshly allocated.
            Marshal.StructureToPtr(this.buffers[i], new IntPtr(intPtr.ToInt64() + (long)(size * i)), false);
        }
        // The descriptor is copied into its own block so native functions that take an IntPtr
        // descriptor can receive it.
        IntPtr intPtr2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityBufferDescriptor)));
        Marshal.StructureToPtr(descriptor, intPtr2, false);
        return intPtr2;
    }
    /// <summary>
    /// Allocates only the buffer array; the descriptor comes back by value with Version set from
    /// the argument. Release it with FreeDescriptor, not FreeUnmanagedDescriptor.
    /// </summary>
    public SspiNative.SecurityBufferDescriptor ToDescriptor(uint version) {
        int size = Marshal.SizeOf(typeof(SspiNative.SecurityBuffer));
        IntPtr intPtr = Marshal.AllocHGlobal(size * this.buffers.Count + 1);
        SspiNative.SecurityBufferDescriptor descriptor = default(SspiNative.SecurityBufferDescriptor);
        descriptor.Count = (uint)this.buffers.Count;
        descriptor.Buffers = intPtr;
        descriptor.Version = version;
        for (int i = 0; i < this.buffers.Count; i++) {
            Marshal.StructureToPtr(this.buffers[i], new IntPtr(intPtr.ToInt64() + (long)(size * i)), false);
        }
        return descriptor;
    }
    /// <summary>
    /// Frees the array allocated by ToDescriptor and zeroes the pointer and count, so a second call
    /// finds Buffers zero and frees nothing.
    /// </summary>
    public static void FreeDescriptor(ref SspiNative.SecurityBufferDescriptor descriptor) {
        if (descriptor.Buffers != IntPtr.Zero) {
            Marshal.FreeHGlobal(descriptor.Buffers);
            descriptor.Buffers = IntPtr.Zero;
        }
        descriptor.Count = 0u;
    }
    /// <summary>
    /// Reads the descriptor back from unmanaged memory to find the array pointer, frees that array
    /// first, then the descriptor block. A zero pointer is ignored, and the ref argument is zeroed
    /// afterward, so repeated calls on the same variable do nothing.
    /// </summary>
    public static void FreeUnmanagedDescriptor(ref IntPtr descriptorPointer) {
        if (descriptorPointer == IntPtr.Zero) {
            return;
        }
        SspiNative.SecurityBufferDescriptor descriptor = (SspiNative.SecurityBufferDescriptor)Marshal.PtrToStructure(descriptorPointer, typeof(SspiNative.SecurityBufferDescriptor));
        if (descriptor.Buffers != IntPtr.Zero) {
            Marshal.FreeHGlobal(descriptor.Buffers);
            descriptor.Buffers = IntPtr.Zero;
        }
        // The descriptor block goes last because the array pointer had to be read out of it first.
        Marshal.FreeHGlobal(descriptorPointer);
        descriptorPointer = IntPtr.Zero;
    }
    /// <summary>
    /// Copies every SecurityBuffer out of an unmanaged descriptor, typically after a native call
    /// changed their types or sizes. The returned structs are copies, so editing them does not
    /// write back to unmanaged memory. The pointer must be non-zero and point to a valid
    /// descriptor.
    /// </summary>
    public static SspiNative.SecurityBuffer[] ReadBuffers(IntPtr descriptorPointer) {
        List<SspiNative.SecurityBuffer> list = new List<SspiNative.SecurityBuffer>();
        int size = Marshal.SizeOf(typeof(SspiNative.SecurityBuffer));
        SspiNative.SecurityBufferDescriptor descriptor = (SspiNative.SecurityBufferDescriptor)Marshal.PtrToStructure(descriptorPointer, typeof(SspiNative.SecurityBufferDescriptor));
        // The loop trusts Count as written into the descriptor, so it must not exceed the entries
        // actually present.
        for (int i = 0; i < (long)(ulong)descriptor.Count; i++) {
            SspiNative.SecurityBuffer buffer = (SspiNative.SecurityBuffer)Marshal.PtrToStructure(new IntPtr(descriptor.Buffers.ToInt64() + (long)(size * i)), typeof(SspiNative.SecurityBuffer));
            list.Add(buffer);
        }
        return list.ToArray();
    }
}
/// <summary>
/// Constants, P/Invoke declarations and native struct layouts for SSPI. The values are static
/// readonly rather than const, so they cannot be used as switch case labels.
/// </summary>
internal class SspiNative {
    public static readonly uint CalgRsaKeyExchange;
    public static readonly uint CredentialsInbound;
    public static readonly uint CredentialsOutbound;
    public static readonly uint CredentialsBoth;
    public static readonly uint NoServerNameCheck;
    public static readonly uint UpperFlagsMask;
    public static readonly uint NoDefaultCredentials;
    public static readonly uint ManualCredentialValidation;
    public static readonly uint ProtocolSsl3Server;
    public static readonly uint ProtocolSsl3Client;
    public static readonly uint ProtocolSsl3;
    public static readonly uint SchannelCredentialVersion;
    public static readonly uint SchCredentialsVersion;
    public static readonly uint ProtocolTls1Server;
    public static readonly uint ProtocolTls1Client;
    public static readonly uint ProtocolTls1;
    public static readonly uint ProtocolSsl2Server;
    public static readonly uint ProtocolSsl2Client;
    public static readonly uint ProtocolSsl2;
    public static readonly uint ProtocolSystemDefault;
    public static readonly uint ErrorUnknownCredentials;
    public static readonly uint ContinueNeeded;
    public static readonly uint CompleteAndContinue;
    public static readonly uint CompleteNeeded;
    public static readonly uint ErrorIncompleteMessage;
    public static readonly uint IncompleteCredentials;
    public static readonly uint Renegotiate;
    public static readonly uint ContextExpired;
    public static readonly uint AttributeStreamSizes;
    public static readonly uint RequestMutualAuthentication;
    public static readonly uint RequestSequenceDetect;
    public static readonly uint RequestReplayDetect;
    public static readonly uint RequestConfidentiality;
    public static readonly uint RequestAllocateMemory;
    public static readonly uint RequestExtendedError;
    public static readonly uint RequestStream;
    public static readonly uint NativeDataRepresentation;
    public static readonly uint BufferVersion;
    public static readonly uint BufferEmpty;
    public static readonly uint BufferData;
    public static readonly uint BufferToken;
    public static readonly uint BufferExtra;
    public static readonly uint BufferStreamTrailer;
    public static readonly uint BufferStreamHeader;
    public static readonly uint AttributeIssuerListEx;
    public static readonly int CredentialFormat;
    public static readonly string SecurityPackageName;
    static SspiNative() {
        // SecurityPackageName is the only field produced by a method call; every other field gets
        // a literal or an OR of fields assigned above.
        SecurityPackageName = xwdievd.zyxyxwot(14012);
        CalgRsaKeyExchange = 41984u;
        CredentialsInbound = 1u;
        CredentialsOutbound = 2u;
        CredentialsBoth = 3u;
        NoServerNameCheck = 4u;
        // Only the top four bits are set in this mask (0xF0000000).
        UpperFlagsMask = 4026531840u;
        NoDefaultCredentials = 16u;
        ManualCredentialValidation = 8u;
        ProtocolSsl3Server = 16u;
        ProtocolSsl3Client = 32u;
        // Depends on the two fields assigned just above; moving this line before them would OR two
        // zeros. The result here is 16 | 32 = 48.
        ProtocolSsl3 = ProtocolSsl3Server | ProtocolSsl3Client;
        SchannelCredentialVersion = 4u;
        SchCredentialsVersion = 5u;
        ProtocolTls1Server = 64u;
        ProtocolTls1Client = 128u;
        ProtocolTls1 = ProtocolTls1Server | ProtocolTls1Client;
        ProtocolSsl2Server = 4u;
        ProtocolSsl2Client = 8u;
        ProtocolSsl2 = ProtocolSsl2Server | ProtocolSsl2Client;
        ProtocolSystemDefault = 0u;
        // The extern functions below return int, so a status with the high bit set, such as this
        // one, comes back negative and must be cast to uint before it is compared with these
        // fields.
        ErrorUnknownCredentials = 2148074253u;
        ContinueNeeded = 590610u;
        CompleteAndContinue = 590612u;
        CompleteNeeded = 590611u;
        ErrorIncompleteMessage = 2148074264u;
        IncompleteCredentials = 590624u;
        Renegotiate = 590625u;
        ContextExpired = 590615u;
        AttributeStreamSizes = 4u;
        RequestMutualAuthentication = 2u;
        RequestSequenceDetect = 8u;
        RequestReplayDetect = 4u;
        RequestConfidentiality = 16u;
        RequestAllocateMemory = 256u;
        RequestExtendedError = 16384u;
        RequestStream = 32768u;
        NativeDataRepresentation = 16u;
        BufferVersion = 0u;
        BufferEmpty = 0u;
        BufferData = 1u;
        BufferToken = 2u;
        BufferExtra = 5u;
        BufferStreamTrailer = 6u;
        BufferStreamHeader = 7u;
        AttributeIssuerListEx = 89u;
        CredentialFormat = 2;
    }
    /// <summary>
    /// Any pointer this writes must later be released with FreeContextBuffer.
    /// </summary>
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "QuerySecurityPackageInfoW", ExactSpelling = false, SetLastError = true)]
    public static extern int QuerySecurityPackageInfo(string packageName, ref IntPtr packageInfo);
    [DllImport("Secur32.dll", CharSet = CharSet.Auto, EntryPoint = "FreeContextBuffer", ExactSpelling = false, SetLastError = true)]
    public static extern int FreeContextBuffer(IntPtr contextBuffer);
    /// <summary>
    /// The three AcquireCredentialsHandle bindings share one entry point and differ only in how
    /// authData is marshaled: a raw pointer, or a SchannelCredential or SchCredentials passed by
    /// reference.
    /// </summary>
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW", ExactSpelling = false, SetLastError = true)]
    public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SspiNative.SecurityHandle credential, IntPtr expiry);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW", ExactSpelling = false, SetLastError = true)]
    public static extern int AcquireSchannelCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, ref SspiNative.SchannelCredential authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SspiNative.SecurityHandle credential, IntPtr expiry);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW", ExactSpelling = false, SetLastError = true)]
    public static extern int AcquireSchCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, ref SspiNative.SchCredentials authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SspiNative.SecurityHandle credential, IntPtr expiry);
    /// <summary>
    /// Three bindings share this entry point: a string target name, a null-able IntPtr target, and
    /// an overload taking an existing context by ref for later handshake rounds. Input and output
    /// are descriptor pointers, such as the ones ToUnmanagedDescriptor returns.
    /// </summary>
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW", ExactSpelling = false, SetLastError = true)]
    public static extern int InitializeSecurityContext(ref SspiNative.SecurityHandle credential, IntPtr context, string targetName, uint contextRequirements, uint reserved1, uint targetDataRepresentation, IntPtr input, uint reserved2, ref SspiNative.SecurityHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW", ExactSpelling = false, SetLastError = true)]
    public static extern int InitializeSecurityContextWithoutTarget(ref SspiNative.SecurityHandle credential, IntPtr context, IntPtr targetName, uint contextRequirements, uint reserved1, uint targetDataRepresentation, IntPtr input, uint reserved2, ref SspiNative.SecurityHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW", ExactSpelling = false, SetLastError = true)]
    public static extern int ContinueSecurityContext(ref SspiNative.SecurityHandle credential, ref SspiNative.SecurityHandle context, IntPtr targetName, uint contextRequirements, uint reserved1, uint targetDataRepresentation, IntPtr input, uint reserved2, ref SspiNative.SecurityHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "CompleteAuthToken", ExactSpelling = false, SetLastError = true)]
    public static extern int CompleteAuthToken(ref SspiNative.SecurityHandle context, IntPtr token);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "DeleteSecurityContext", ExactSpelling = false, SetLastError = true)]
    public static extern int DeleteSecurityContext(ref SspiNative.SecurityHandle context);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "FreeCredentialsHandle", ExactSpelling = false, SetLastError = true)]
    public static extern int FreeCredentialsHandle(ref SspiNative.SecurityHandle credential);
    /// <summary>
    /// The output is typed as StreamSizes, so this binding fits only the AttributeStreamSizes
    /// query; other attributes have different native layouts.
    /// </summary>
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryContextAttributes", ExactSpelling = false, SetLastError = true)]
    public static extern int QueryContextAttributes(ref SspiNative.SecurityHandle context, uint attribute, ref SspiNative.StreamSizes buffer);
    /// <summary>
    /// The message is a descriptor pointer whose buffers are changed in place; read them back with
    /// ReadBuffers before freeing the descriptor.
    /// </summary>
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "EncryptMessage", ExactSpelling = false, SetLastError = true)]
    public static extern int EncryptMessage(ref SspiNative.SecurityHandle context, uint qualityOfProtection, IntPtr message, uint sequenceNumber);
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, EntryPoint = "DecryptMessage", ExactSpelling = false, SetLastError = true)]
    public static extern int DecryptMessage(ref SspiNative.SecurityHandle context, IntPtr message, uint sequenceNumber, ref uint qualityOfProtection);
    /// <summary>
    /// The field order and types of these structs must match the native layouts exactly, since
    /// Marshal.SizeOf and StructureToPtr rely on sequential layout; reordering fields breaks every
    /// call that uses them.
    /// </summary>
    public struct SecurityBuffer {
        public uint Size;
        public uint Type;
        public IntPtr Buffer;
    }
    public struct SecurityBufferDescriptor {
        public uint Version;
        public uint Count;
        public IntPtr Buffers;
    }
    public struct SecurityInteger {
        private uint lowPart;
        private int highPart;
        private IntPtr reserved;
    }
    public struct TlsParameters {
        public IntPtr AlpnIds;
        public uint AlpnIdCount;
        public IntPtr DisabledCrypto;
        public uint DisabledCryptoCount;
        public IntPtr Reserved;
        public uint DisabledProtocols;
        public uint Flags;
    }
    /// <summary>
    /// Holds two pointer-sized values, so a zero-initialized handle has both fields zero.
    /// </summary>
    public struct SecurityHandle {
        public IntPtr Lower;
        public IntPtr Upper;
    }
    public struct DataBlob {
        public uint Size;
        public IntPtr Data;
    }
    public struct ChainFindByIssuerParameters {
        public uint Size;
        public uint UsageIdentifier;
        public uint KeySpec;
        public IntPtr AcquirePrivateKeyFlags;
        public uint IssuerCount;
        public IntPtr Issuers;
        public IntPtr FindCallback;
        public IntPtr FindArgument;
        public IntPtr IssuerChainIndex;
        public IntPtr IssuerElementIndex;
    }
    /// <summary>
    /// Name and Comment are pointers into native memory and must be read before that memory is
    /// freed.
    /// </summary>
    public struct SecurityPackageInfo {
        public uint Capabilities;
        public ushort Version;
        public ushort RpcId;
        public uint MaxToken;
        public IntPtr Name;
        public IntPtr Comment;
    }
    public struct IssuerListInfo {
        public IntPtr Issuers;
        public uint IssuerCount;
    }
    /// <summary>
    /// Header, Trailer and MaximumMessage are filled by QueryContextAttributes and are read-only
    /// inputs for sizing message buffers.
    /// </summary>
    public struct StreamSizes {
        public uint Header;
        public uint Trailer;
        public uint MaximumMessage;
        public uint Buffers;
        public uint BlockSize;
    }
    /// <summary>
    /// Passed by reference to AcquireSchannelCredentialsHandle, so the marshaler hands the native
    /// call its address; pointer fields inside must stay valid for the duration of the call.
    /// </summary>
    public struct SchannelCredential {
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
    /// Unlike SchannelCredential, this layout carries protocol restrictions through TlsParameters,
    /// a pointer to TlsParameterCount entries of the TlsParameters struct.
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
}
