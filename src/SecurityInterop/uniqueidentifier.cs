/*
 * Wraps the Windows SSPI functions in Secur32.dll for managed code: declares the native
 * structures, the status, flag and buffer-type constants, and the P/Invoke entry points.
 * SecBufferDescBuilder collects SecBuffer values in a list and copies them into one unmanaged
 * array and a SecBufferDesc that points at it. The caller passes that descriptor, or a pointer to
 * it, to calls such as InitializeSecurityContext, EncryptMessage or DecryptMessage. The caller can
 * then read the buffers back with ReadBuffers. Each create call allocates unmanaged memory that
 * stays allocated until the matching FreeDesc or FreeDescPointer call releases it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SecurityInterop {


    /// <summary>
    /// Buffers added here are only value copies held in a managed list. Nothing is allocated until
    /// CreateDesc or CreateDescPointer runs, and every such call allocates a fresh array.
    /// </summary>
    internal class SecBufferDescBuilder {
        public void AddBuffer(NativeSspi.SecBuffer buffer) {
            buffers.Add(buffer);
        }

        /// <summary>
        /// This empties the list so the builder can be reused. Descriptors built earlier keep their
        /// own unmanaged copies of the buffers, so they are unaffected.
        /// </summary>
        public void ClearBuffers() {
            buffers.Clear();
        }

        /// <summary>
        /// The descriptor itself goes into a second HGlobal block, and the returned pointer refers
        /// to that block. Release both blocks with FreeDescPointer. Version is taken from
        /// SecBufferVersion rather than from the argument.
        /// </summary>
        public IntPtr CreateDescPointer(uint version) {
            IntPtr intPtr = IntPtr.Zero;
            NativeSspi.SecBufferDesc structure = default(NativeSspi.SecBufferDesc);
            // This is the stride of the unmanaged array: 4+4+8 = 16 bytes on 64-bit (12 on
            // 32-bit). With three buffers on 64-bit the code allocates 3*16+1 = 49 bytes and
            // writes them at offsets 0, 16 and 32.
            int num = Marshal.SizeOf(typeof(NativeSspi.SecBuffer));
            for (int i = 0; i < buffers.Count; i++) {
                // The array is allocated only when at least one buffer exists. With an empty list
                // the descriptor gets BufferCount 0 and a zero Buffers pointer, which the free
                // methods skip.
                if (i == 0) {
                    intPtr = Marshal.AllocHGlobal(num * buffers.Count + 1);
                }

                // StructureToPtr copies only the size, the type and the raw Buffer pointer. Any
                // memory that Buffer points to still belongs to whoever supplied it.
                Marshal.StructureToPtr(buffers[i], new IntPtr(intPtr.ToInt64() + num * i), fDeleteOld: false);
            }

            structure = default(NativeSspi.SecBufferDesc);
            structure.Version = NativeSspi.SecBufferVersion;
            structure.BufferCount = (uint)buffers.Count;
            structure.Buffers = intPtr;
            IntPtr intPtr2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeSspi.SecBufferDesc)));
            Marshal.StructureToPtr(structure, intPtr2, fDeleteOld: false);
            return intPtr2;
        }

        /// <summary>
        /// This does the same as CreateDescPointer but returns the descriptor by value and uses the
        /// given version. Only its Buffers array is unmanaged, so release it with FreeDesc.
        /// </summary>
        public NativeSspi.SecBufferDesc CreateDesc(uint version) {
            IntPtr intPtr = IntPtr.Zero;
            NativeSspi.SecBufferDesc result = default(NativeSspi.SecBufferDesc);
            int num = Marshal.SizeOf(typeof(NativeSspi.SecBuffer));
            for (int i = 0; i < buffers.Count; i++) {
                if (i == 0) {
                    intPtr = Marshal.AllocHGlobal(num * buffers.Count + 1);
                }

                Marshal.StructureToPtr(buffers[i], new IntPtr(intPtr.ToInt64() + num * i), fDeleteOld: false);
            }

            result = default(NativeSspi.SecBufferDesc);
            result.Version = version;
            result.BufferCount = (uint)buffers.Count;
            result.Buffers = intPtr;
            return result;
        }

        /// <summary>
        /// This frees only the SecBuffer array, not the memory that each SecBuffer.Buffer refers
        /// to. It zeros the field and the count, so a second call on the same variable does
        /// nothing.
        /// </summary>
        public static void FreeDesc(ref NativeSspi.SecBufferDesc desc) {
            if (desc.Buffers != IntPtr.Zero) {
                Marshal.FreeHGlobal(desc.Buffers);
                desc.Buffers = IntPtr.Zero;
            }

            desc.BufferCount = 0u;
        }

        /// <summary>
        /// The descriptor is read back from unmanaged memory to find its array. The array is freed
        /// first, then the descriptor block, and the caller's pointer is set to zero so a repeated
        /// call is a no-op.
        /// </summary>
        public static void FreeDescPointer(ref IntPtr descPointer) {
            if (!(descPointer == IntPtr.Zero)) {
                NativeSspi.SecBufferDesc desc = (NativeSspi.SecBufferDesc)Marshal.PtrToStructure(descPointer, typeof(NativeSspi.SecBufferDesc));
                if (desc.Buffers != IntPtr.Zero) {
                    Marshal.FreeHGlobal(desc.Buffers);
                    // This clears only the local copy read back from unmanaged memory. The
                    // unmanaged descriptor is freed on the next step anyway.
                    desc.Buffers = IntPtr.Zero;
                }

                Marshal.FreeHGlobal(descPointer);
                descPointer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The count comes from the unmanaged descriptor, so buffers that a native call added or
        /// changed are picked up. The returned structs still hold raw Buffer pointers into native
        /// or caller memory, not copied data. A count of zero yields an empty array.
        /// </summary>
        public static NativeSspi.SecBuffer[] ReadBuffers(IntPtr descPointer) {
            List<NativeSspi.SecBuffer> list = new List<NativeSspi.SecBuffer>();
            int num = Marshal.SizeOf(typeof(NativeSspi.SecBuffer));
            NativeSspi.SecBufferDesc structure = (NativeSspi.SecBufferDesc)Marshal.PtrToStructure(descPointer, typeof(NativeSspi.SecBufferDesc));
            for (int i = 0; i < structure.BufferCount; i++) {
                NativeSspi.SecBuffer item = (NativeSspi.SecBuffer)Marshal.PtrToStructure(new IntPtr(structure.Buffers.ToInt64() + num * i), typeof(NativeSspi.SecBuffer));
                list.Add(item);
            }

            return list.ToArray();
        }

        private List<NativeSspi.SecBuffer> buffers = new List<NativeSspi.SecBuffer>();
    }

    /// <summary>
    /// The structs use C#'s default sequential layout, and marshaling follows field order. Field
    /// order and types must therefore match the native definitions for the calls below to read them
    /// correctly.
    /// </summary>
    internal class NativeSspi {
        public struct SecPkgInfo {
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

        public struct CryptoBlob {
            public uint Size;
            public IntPtr Data;
        }

        public struct ChainFindParameters {
            public uint Size;
            public IntPtr UsageIdentifier;
            public uint KeySpec;
            public uint AcquireFlags;
            public uint IssuerCount;
            public IntPtr Issuers;
            public IntPtr FindCallback;
            public IntPtr FindArgument;
            public IntPtr IssuerIndex;
            public IntPtr IssuerElementIndex;
        }

        public struct StreamSizes {
            public uint Header;
            public uint Trailer;
            public uint MaximumMessage;
            public uint BufferCount;
            public uint BlockSize;
        }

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

        public struct AuthenticationData {
            public uint SizeA;
            public uint SizeB;
            public uint SizeC;
            public IntPtr PointerA;
            public IntPtr PointerB;
            public uint Count;
            public IntPtr PointerC;
            public uint Flags;
            public uint ReservedA;
            public uint ReservedB;
            public IntPtr PointerD;
        }

        public struct AuthIdentity {
            public IntPtr User;
            public uint UserLength;
            public IntPtr Domain;
            public uint DomainLength;
            public IntPtr Password;
            public uint PasswordLength;
            public uint Flags;
        }

        /// <summary>
        /// The field order (size, type, pointer) sets the 16-byte (64-bit) stride that
        /// SecBufferDescBuilder uses to walk buffer arrays.
        /// </summary>
        public struct SecBuffer {
            public uint Size;
            public uint BufferType;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Buffers points to BufferCount SecBuffer structs laid out back to back, as the builder
        /// writes them.
        /// </summary>
        public struct SecBufferDesc {
            public uint Version;
            public uint BufferCount;
            public IntPtr Buffers;
        }

        /// <summary>
        /// The two pointer-sized halves are passed by ref as credential and context handles. Native
        /// calls fill them in, and they stay meaningful only until FreeCredentialsHandle or
        /// DeleteSecurityContext runs.
        /// </summary>
        public struct SecHandle {
            public IntPtr Lower;
            public IntPtr Upper;
        }

        public struct RawBuffer {
            private uint size;
            private int type;
            private IntPtr pointer;
        }
        #region Securit32

        /// <summary>
        /// The package name is resolved at run time through dblabat.zxaaqwex.
        /// </summary>
        public static readonly string PackageName = dblabat.zxaaqwex(16309);

        public static readonly uint AlgRsaKeyExchange = 41984u;

        public static readonly uint CredInbound = 1u;

        public static readonly uint CredOutbound = 2u;

        public static readonly uint CredBoth = 3u;

        public static readonly uint SchannelCredVersion = 4u;

        public static readonly uint HighFlagsMask = 4026531840u;

        public static readonly uint SchCredNoDefaultCreds = 16u;

        public static readonly uint SchCredManualCredValidation = 8u;

        public static readonly uint ProtocolSsl3Server = 16u;

        public static readonly uint ProtocolSsl3Client = 32u;

        /// <summary>
        /// These are the combined server and client bits, 16 | 32 = 48. ProtocolTls1 and
        /// ProtocolSsl2 below are built the same way.
        /// </summary>
        public static readonly uint ProtocolSsl3 = ProtocolSsl3Server | ProtocolSsl3Client;

        public static readonly uint AttrStreamSizes = 4u;

        public static readonly uint AttrKeyInfo = 5u;

        public static readonly uint ProtocolTls1Server = 64u;

        public static readonly uint ProtocolTls1Client = 128u;

        public static readonly uint ProtocolTls1 = ProtocolTls1Server | ProtocolTls1Client;

        public static readonly uint ProtocolSsl2Server = 4u;

        public static readonly uint ProtocolSsl2Client = 8u;

        public static readonly uint ProtocolSsl2 = ProtocolSsl2Server | ProtocolSsl2Client;

        public static readonly uint SecEOk = 0u;

        /// <summary>
        /// The native functions return int. Statuses above int.MaxValue, like this one and
        /// SecEIncompleteMessage, match only after the result is cast to uint, because comparing
        /// int with uint in C# widens both to long.
        /// </summary>
        public static readonly uint SecEUnknownCredentials = 2148074253u;

        public static readonly uint SecIContinueNeeded = 590610u;

        public static readonly uint SecICompleteAndContinue = 590612u;

        public static readonly uint SecICompleteNeeded = 590611u;

        public static readonly uint SecEIncompleteMessage = 2148074264u;

        public static readonly uint SecIIncompleteCredentials = 590624u;

        public static readonly uint SecIRenegotiate = 590625u;

        public static readonly uint SecIContextExpired = 590615u;

        public static readonly uint IscRetReplayDetect = 4u;

        public static readonly uint IscRetMutualAuth = 2u;

        public static readonly uint IscReqSequenceDetect = 8u;

        public static readonly uint IscReqReplayDetect = 4u;

        public static readonly uint IscReqConfidentiality = 16u;

        public static readonly uint IscReqAllocateMemory = 256u;

        public static readonly uint IscReqExtendedError = 16384u;

        public static readonly uint IscReqStream = 32768u;

        public static readonly uint SecurityNativeDrep = 16u;

        public static readonly uint SecBufferVersion = 0u;

        public static readonly uint SecBufferEmpty = 0u;

        public static readonly uint SecBufferData = 1u;

        public static readonly uint SecBufferToken = 2u;

        public static readonly uint SecBufferExtra = 5u;

        public static readonly uint SecBufferStreamTrailer = 6u;

        public static readonly uint SecBufferStreamHeader = 7u;

        public static readonly uint AttrIssuerListEx = 89u;

        public static readonly int DefaultBufferCount = 2;

        #endregion
        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error report the thread's error after any
        /// of these calls.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int QuerySecurityPackageInfo(string packageName, ref IntPtr packageInfo);

        [DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int FreeContextBuffer(IntPtr contextBuffer);

        /// <summary>
        /// Three overloads share the AcquireCredentialsHandleW entry point and differ only in how
        /// authData is passed. IntPtr passes a raw pointer. ref SchannelCred and ref
        /// AuthenticationData marshal the struct and pass its address.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int AcquireSchannelCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, ref SchannelCred authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int AcquireCredentialsHandleWithData(string principal, string package, uint credentialUse, IntPtr logonId, ref AuthenticationData authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

        /// <summary>
        /// The three InitializeSecurityContextW declarations differ in how the context and target
        /// name are passed. Here the context is a raw IntPtr, NoTarget also takes the target as an
        /// IntPtr, and Continue passes an existing context handle by ref.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int InitializeSecurityContext(ref SecHandle credential, IntPtr context, string targetName, uint contextRequest, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int InitializeSecurityContextNoTarget(ref SecHandle credential, IntPtr context, IntPtr targetName, uint contextRequest, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int InitializeSecurityContextContinue(ref SecHandle credential, ref SecHandle context, IntPtr targetName, uint contextRequest, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

        [DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int CompleteAuthToken(ref SecHandle context, IntPtr token);

        [DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int DeleteSecurityContext(ref SecHandle context);

        [DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int FreeCredentialsHandle(ref SecHandle credential);

        /// <summary>
        /// This overload only fits attributes whose result is a StreamSizes struct, such as
        /// AttrStreamSizes.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int QueryContextAttributes(ref SecHandle context, uint attribute, ref StreamSizes buffer);

        /// <summary>
        /// message is a pointer to a SecBufferDesc, such as one returned by CreateDescPointer. The
        /// native call writes its results into the buffers that the descriptor points to.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "EncryptMessage", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int EncryptMessage(ref SecHandle context, uint qualityOfProtection, IntPtr message, uint sequenceNumber);

        [DllImport("Secur32.dll", EntryPoint = "DecryptMessage", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int DecryptMessage(ref SecHandle context, IntPtr message, uint sequenceNumber, ref uint qualityOfProtection);
    }
}
