using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SASLify
{
    /// <summary>
    /// Builds the unmanaged SecBufferDesc and SecBuffer array that SSPI calls take. The list holds
    /// only the SecBuffer headers. The memory each Buffer field points to is owned by whoever
    /// filled it in, and nothing here allocates or frees it.
    /// </summary>
    internal class NativeSecBufferList
    {
        public void Add(NativeSspi.SecBuffer NativeSecBuffer)
        {
            NativeBufferList.Add(NativeSecBuffer);
        }

        public void Clear()
        {
            NativeBufferList.Clear();
        }

        /// <summary>
        /// Returns a pointer to unmanaged memory holding a SecBufferDesc that describes the buffers in the list.
        /// </summary>
        /// <returns>IntPtr object.</returns>
        public IntPtr NativeSecBufferPointer(uint ulAttr)
        {
            // This size is the stride used to lay out the array, and Decode reads it back with the
            // same stride. Changing the SecBuffer fields changes both.
            var size = Marshal.SizeOf(typeof(NativeSspi.SecBuffer));

            //get pointers to all SecBuffers
            var ptrBuffer = Marshal.AllocHGlobal(size * NativeBufferList.Count + 1);

            for (var i = 0; i < NativeBufferList.Count; i++)
            {
                // Entries are packed back to back with a stride of one SecBuffer. A SecBuffer is a
                // uint, a uint and an IntPtr, so it is 16 bytes in a 64-bit process and 12 in a
                // 32-bit one. In a 64-bit process entry 2 therefore starts at byte 32. fDeleteOld
                // is false because the memory comes fresh from AllocHGlobal and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(NativeBufferList[i], new IntPtr(ptrBuffer.ToInt64() + (size * i)), false);
            }

            //create SecBufferDesc structure
            var secBufferDescriptor = new NativeSspi.SecBufferDesc();

            secBufferDescriptor.Version = NativeSspi.SECBUFFER_VERSION;
            secBufferDescriptor.BufferCount = (uint)NativeBufferList.Count;
            secBufferDescriptor.Buffers = ptrBuffer;

            //create a global pointer and store SecBufferDesc structure
            var ptrResult = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeSspi.SecBufferDesc)));

            Marshal.StructureToPtr(secBufferDescriptor, ptrResult, false);

            // The caller owns two AllocHGlobal blocks: the descriptor and the SecBuffer array it
            // points to. Release both only through FreeNativeSecBufferListPointer, which reads the
            // array pointer out of the descriptor before freeing it.
            return ptrResult;
        }

        /// <summary>
        /// Builds a SecBufferDesc structure that describes the buffers in the list.
        /// </summary>
        /// <returns>SecBufferDesc structure.</returns>
        public NativeSspi.SecBufferDesc NativeSecBufferDesc(uint ulAttr)
        {
            var size = Marshal.SizeOf(typeof(NativeSspi.SecBuffer));

            //get pointers to all SecBuffers
            var ptrBuffer = Marshal.AllocHGlobal(size * NativeBufferList.Count + 1);

            for (var i = 0; i < NativeBufferList.Count; i++)
            {
                // Same packing as NativeSecBufferPointer: entry i is at offset size * i.
                Marshal.StructureToPtr(NativeBufferList[i], new IntPtr(ptrBuffer.ToInt64() + (size * i)), false);
            }

            //create SecBufferDesc structure
            var secBufferDescriptor = new NativeSspi.SecBufferDesc();

            secBufferDescriptor.Version = ulAttr;
            secBufferDescriptor.BufferCount = (uint)NativeBufferList.Count;
            secBufferDescriptor.Buffers = ptrBuffer;

            // The returned struct is a copy that holds the only reference to the unmanaged
            // SecBuffer array. Free it with FreeNativeSecBufferList on the same variable. Freeing
            // through another copy leaves this copy's Buffers non-zero.
            return secBufferDescriptor;
        }

        /// <summary>
        /// Frees only the SecBuffer array, not the memory that individual SecBuffer.Buffer fields
        /// point to. Because Buffers is zeroed through the ref, a second call on the same variable
        /// does nothing.
        /// </summary>
        public static void FreeNativeSecBufferList(ref NativeSspi.SecBufferDesc NSBDesc)
        {
            if (NSBDesc.Buffers != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(NSBDesc.Buffers);
                NSBDesc.Buffers = IntPtr.Zero;
            }
            NSBDesc.BufferCount = 0;
        }

        public static void FreeNativeSecBufferListPointer(ref IntPtr NSBDescPtr)
        {
            if (NSBDescPtr == IntPtr.Zero)
                return;
            // The descriptor must be read back before it is freed, because it is the only place
            // the array pointer is stored. Freeing the descriptor first would leak the array.
            var NSBDesc = (NativeSspi.SecBufferDesc)Marshal.PtrToStructure(NSBDescPtr, typeof(NativeSspi.SecBufferDesc));
            if (NSBDesc.Buffers != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(NSBDesc.Buffers);
                // This zeroes only the local copy. The unmanaged descriptor itself is released on
                // the next line.
                NSBDesc.Buffers = IntPtr.Zero;
            }
            Marshal.FreeHGlobal(NSBDescPtr);
            // Zeroing through the ref makes a repeated call return early at the null check above.
            NSBDescPtr = IntPtr.Zero;
        }

        /// <summary>
        /// Decodes a SecBufferDesc that the given pointer points to.
        /// </summary>
        /// <param name="bufferListPointer">Pointer to a native SecBufferDesc structure.</param>
        /// <returns>Structured array of native SecBuffers.</returns>
        public static NativeSspi.SecBuffer[] Decode(IntPtr bufferListPointer)
        {
            var nativeSecBuffersList = new List<NativeSspi.SecBuffer>();

            var size = Marshal.SizeOf(typeof(NativeSspi.SecBuffer));

            // bufferListPointer must point to a valid SecBufferDesc whose Buffers holds at least
            // BufferCount entries. With a count of zero the result is an empty array.
            var secBufferDescriptor = (NativeSspi.SecBufferDesc)Marshal.PtrToStructure(bufferListPointer, typeof(NativeSspi.SecBufferDesc));

            //iterate through the descriptor and read every SecBuffer
            for (var n = 0; n < (uint)secBufferDescriptor.BufferCount; n++)
            {
                // Reads with the same stride used to write the array. Each result is a copy of the
                // header only, and its Buffer field still points into native memory that Decode
                // does not own.
                var secBuffer = (NativeSspi.SecBuffer)Marshal.PtrToStructure(new IntPtr(((IntPtr)secBufferDescriptor.Buffers).ToInt64() + (size * n)), typeof(NativeSspi.SecBuffer));

                nativeSecBuffersList.Add(secBuffer);
            }

            // The caller still has to free whatever the returned Buffer pointers reference. Decode
            // releases nothing.
            return nativeSecBuffersList.ToArray();
        }

        /// <summary>
        /// Order of Add calls is the order of the buffers in the descriptor, which is the order the
        /// SSPI function sees them.
        /// </summary>
        private List<NativeSspi.SecBuffer> NativeBufferList = new List<NativeSspi.SecBuffer>();
    }

    /// <summary>
    /// Declarations of the Win32 SSPI functions in Secur32.dll.
    /// </summary>
    internal class NativeSspi
    {
        /// <summary>
        /// Name of the Microsoft Unified Security Protocol Provider package.
        /// </summary>
        public static readonly string UNISP_NAME = "Microsoft Unified Security Protocol Provider";

        public static readonly uint CALG_RSA_KEYX = 0xa400;
        public static readonly uint SECPKG_CRED_INBOUND = 0x00000001;

        public static readonly uint SECPKG_CRED_OUTBOUND = 0x00000002;
        public static readonly uint SECPKG_CRED_BOTH = 0x00000003;

        public static readonly uint SCHANNEL_CRED_VERSION = 0x00000004;
        /// <summary>
        /// Mask for the high four bits of a SecBuffer BufferType, which carry attribute flags
        /// rather than the buffer type.
        /// </summary>
        public static readonly uint SECBUFFER_ATTRMASK = 0xf0000000;
        public static readonly uint SCH_CRED_NO_DEFAULT_CREDS = 0x00000010;
        public static readonly uint SCH_CRED_MANUAL_CRED_VALIDATION = 0x00000008;
        public static readonly uint SP_PROT_SSL3_SERVER = 0x00000010;

        public static readonly uint SP_PROT_SSL3_CLIENT = 0x00000020;
        /// <summary>
        /// Each combined protocol value is the OR of its server and client bits, so SP_PROT_SSL3 is
        /// 0x10 | 0x20 = 0x30.
        /// </summary>
        public static readonly uint SP_PROT_SSL3 = SP_PROT_SSL3_SERVER | SP_PROT_SSL3_CLIENT;

        public static readonly uint SECPKG_ATTR_STREAM_SIZES = 0x00000004;

        public static readonly uint SCH_CRED_VERSION_5 = 0x00000005;
        public static readonly uint SP_PROT_TLS1_SERVER = 0x00000040;
        public static readonly uint SP_PROT_TLS1_CLIENT = 0x00000080;
        /// <summary>
        /// 0x40 | 0x80 = 0xC0.
        /// </summary>
        public static readonly uint SP_PROT_TLS1 = SP_PROT_TLS1_SERVER | SP_PROT_TLS1_CLIENT;

        public static readonly uint SP_PROT_SSL2_SERVER = 0x00000004;
        public static readonly uint SP_PROT_SSL2_CLIENT = 0x00000008;
        /// <summary>
        /// 0x04 | 0x08 = 0x0C.
        /// </summary>
        public static readonly uint SP_PROT_SSL2 = SP_PROT_SSL2_SERVER | SP_PROT_SSL2_CLIENT;
        public static readonly uint SEC_E_OK = 0;

        /// <summary>
        /// The status codes are declared as uint, but the imported functions return int. Error
        /// codes with the top bit set, such as 0x8009030d, are negative as an int. Comparing them
        /// to a return value needs an unchecked cast of one side to the other's type.
        /// </summary>
        public static readonly uint SEC_E_UNKNOWN_CREDENTIALS = 0x8009030d;
        /// <summary>
        /// Informational codes have the top bit clear, so they stay positive when treated as int.
        /// </summary>
        public static readonly uint SEC_I_CONTINUE_NEEDED = 0x90312;
        public static readonly uint SEC_I_COMPLETE_AND_CONTINUE = 0x90314;
        public static readonly uint SEC_I_COMPLETE_NEEDED = 0x90313;
        public static readonly uint SEC_E_INCOMPLETE_MESSAGE = 0x80090318;
        public static readonly uint SEC_I_INCOMPLETE_CREDENTIALS = 0x90320;

        public static readonly uint SEC_I_RENEGOTIATE = 0x90321;
        public static readonly uint SEC_I_CONTEXT_EXPIRED = 0x90317;

        public static readonly uint ISC_REQ_REPLAY_DETECT = 0x00000004;
        public static readonly uint ISC_REQ_MUTUAL_AUTH = 0x00000002;

        public static readonly uint ISC_REQ_SEQUENCE_DETECT = 0x00000008;
        public static readonly uint SCH_CRED_NO_SERVERNAME_CHECK = 0x00000004;
        public static readonly uint ISC_REQ_CONFIDENTIALITY = 0x00000010;
        /// <summary>
        /// With this flag the package allocates the output token buffers itself. Those buffers must
        /// be released with FreeContextBuffer, not with Marshal.FreeHGlobal.
        /// </summary>
        public static readonly uint ISC_REQ_ALLOCATE_MEMORY = 0x0100;

        public static readonly uint ISC_REQ_EXTENDED_ERROR = 0x00004000;
        public static readonly uint ISC_REQ_STREAM = 0x00008000;

        public static readonly uint SECURITY_NATIVE_DREP = 0x00000010;
        /// <summary>
        /// SECBUFFER_VERSION is the value NativeSecBufferPointer writes into SecBufferDesc.Version.
        /// </summary>
        public static readonly uint SECBUFFER_VERSION = 0x00000000;

        public static readonly uint SECBUFFER_EMPTY = 0x00000000;
        public static readonly uint SECBUFFER_DATA = 0x00000001;

        public static readonly uint SECBUFFER_TOKEN = 0x00000002;
        public static readonly uint SECBUFFER_EXTRA = 0x00000005;

        public static readonly uint SECBUFFER_STREAM_TRAILER = 6;
        public static readonly uint SECBUFFER_STREAM_HEADER = 7;

        public static readonly uint SECPKG_ATTR_ISSUER_LIST_EX = 89;
        public static readonly int TOKEN_BUFFER_COUNT = 2;

        /// <summary>
        /// SecHandle structure.
        /// </summary>
        public struct SecHandle
        {
            /// <summary>
            /// Pointer to handle.
            /// </summary>
            public IntPtr Lower;

            /// <summary>
            /// Pointer to handle.
            /// </summary>
            public IntPtr Upper;
        }

        public struct SecurityHandleData
        {
            private uint lowPart;
            private int highPart;
            private IntPtr pointer;
        }

        /// <summary>
        /// SecPkgInfo structure.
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

        /// <summary>
        /// Field order differs from DataBlob: pointer first, then size. The two are not
        /// interchangeable when marshalled.
        /// </summary>
        public struct BufferBlob
        {
            public IntPtr Data;
            public uint Size;
        }

        /// <summary>
        /// Size comes before Data here, the reverse of BufferBlob.
        /// </summary>
        public struct DataBlob
        {
            public uint Size;
            public IntPtr Data;
        }

        public struct CredentialParameters
        {
            public uint Version;
            public uint Value1;
            public uint Value2;
            public IntPtr Pointer1;
            public uint Value3;
            public IntPtr Pointer2;
            public IntPtr Pointer3;
            public IntPtr Pointer4;
            public IntPtr Pointer5;
            public IntPtr Pointer6;
        }

        /// <summary>
        /// SecPkgContext_StreamSizes struct containing info about header, trailer security block sizes.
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
        /// SCHANNEL_CRED structure.
        /// </summary>
        public struct SchannelCred
        {
            public uint Version;
            public uint CredentialCount;
            public IntPtr Credentials;
            public IntPtr RootStore;
            public uint MapperCount;
            public IntPtr Mappers;
            public uint SupportedAlgCount;
            public IntPtr SupportedAlgs;
            public uint EnabledProtocols;
            public uint MinimumCipherStrength;
            public uint MaximumCipherStrength;
            public uint SessionLifespan;
            public uint Flags;
            public uint CredentialFormat;
        }

        /// <summary>
        /// SCH_CREDENTIALS structure.
        /// </summary>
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
        /// <summary>
        /// Native SecBuffer structure.
        /// </summary>
        public struct SecBuffer
        {
            public uint Size;
            public uint BufferType;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Buffers points to BufferCount consecutive SecBuffer structures.
        /// </summary>
        public struct SecBufferDesc
        {
            public uint Version;
            public uint BufferCount;
            public IntPtr Buffers;
        }

        /// <summary>
        /// SEC_WINNT_AUTH_IDENTITY structure.
        /// </summary>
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
        /// Retrieves information about a security package.
        /// </summary>
        /// <param name="packageName">Unicode string indicating the package.</param>
        /// <param name="packageInfo">Pointer to a PSecPkgInfo structure.</param>
        /// <returns>A key of type SECURITY_STATUS.</returns>
        [DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int QuerySecurityPackageInfo(string packageName, ref IntPtr packageInfo);

        /// <summary>
        /// Frees the memory allocated by the package for a context buffer.
        /// </summary>
        /// <param name="buffer">A pointer to the memory to free.</param>
        /// <returns>If the function succeeds, it returns SEC_E_OK.
        ///      If the function fails, the return value is a nonzero error code.</returns>
        [DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int FreeContextBuffer(IntPtr buffer);

        /// <summary>
        /// Acquires a handle to preexisting credentials of a security principal.
        /// The preexisting credentials are available through an authentication component subsystem, such as the operating system.
        /// </summary>
        /// <param name="principal">A pointer to a null-terminated string that contains the name of the principal whose credentials the handle will reference.</param>
        /// <param name="package">A pointer to a null-terminated string that specifies the name of the security package with which the credentials will be used.</param>
        /// <param name="credentialUse">A combination of the following flags that indicates the use of the returned credential handle:
        ///            SECPKG_CRED_INBOUND, SECPKG_CRED_OUTBOUND, SECPKG_CRED_BOTH
        /// </param>
        /// <param name="logonId">A pointer to a LUID structure that points to the logon session that owns the credentials.</param>
        /// <param name="authData">A pointer to a structure that contains authentication information.</param>
        /// <param name="getKeyFunction">A pointer to a GetKeyFn function.</param>
        /// <param name="getKeyArgument">A value to be passed to the GetKeyFn function.</param>
        /// <param name="credential">A SecHandle structure that receives the credential handle.</param>
        /// <param name="expiry">A pointer to a TimeStamp structure that receives the expiration date and time of the credentials.</param>
        /// <returns>If the function succeeds, it returns SEC_E_OK; otherwise, it is an error code.</returns>
        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse,
            IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

        //Credentials handle acquisition method with SCHANNEL_CRED structure.
        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse,
            IntPtr logonId, ref SchannelCred authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

        //Credentials handle acquisition method with SCH_CREDENTIALS structure.
        [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse,
            IntPtr logonId, ref SchCredentials authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

        /// <summary>
        /// Initiates the client side, outbound security context from a credential handle.
        /// The function is used to build a security context between the client application and a remote peer.
        /// </summary>
        /// <param name="credential">Handle to the credential.</param>
        /// <param name="context">Pointer to the partially formed context; NULL on the first call.</param>
        /// <param name="targetName">Unicode formatted string.</param>
        /// <param name="contextRequirements">A set of bit flags that indicate requirements of the context, such as
        ///     ISC_REQ_CONFIDENTIALITY, ISC_REQ_ALLOCATE_MEMORY, ISC_REQ_EXTENDED_ERROR and ISC_REQ_STREAM.
        /// </param>
        /// <param name="reserved1">Reserved; must be zero.</param>
        /// <param name="targetDataRep">Data representation, such as byte ordering, on the target. Possible values: SECURITY_NATIVE_DREP, SECURITY_NETWORK_DREP</param>
        /// <param name="input">Pointer to a SecBufferDesc structure with the input buffers; NULL on the first call.</param>
        /// <param name="reserved2">Reserved; must be zero.</param>
        /// <param name="newContext">First call: receives the new context handle. Subsequent calls: Receives a new handle to the same context as output.</param>
        /// <param name="output">Pointer to a SecBufferDesc structure.
        ///     On output, the buffers in this structure contain data to be passed to the server.</param>
        /// <param name="contextAttributes">Receives a set of bit flags indicating attributes of the established context.</param>
        /// <param name="expiry">Pointer to a TimeStamp structure.</param>
        /// <returns>A key of type SECURITY_STATUS.</returns>
        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitializeSecurityContext(ref SecHandle credential, IntPtr context, string targetName, uint contextRequirements,
                uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

        /// <summary>
        /// Overload for the first call, when no context exists yet: pass IntPtr.Zero as context.
        /// targetName is an IntPtr so a null target can be passed.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitializeSecurityContext(ref SecHandle credential, IntPtr context, IntPtr targetName, uint contextRequirements,
            uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

        /// <summary>
        /// Overload for later calls. It passes the existing context handle by ref so the package
        /// continues the same handshake.
        /// </summary>
        [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InitializeSecurityContext(ref SecHandle credential, ref SecHandle context, IntPtr targetName, uint contextRequirements,
            uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

        /// <summary>
        /// Completes an authentication token.
        /// </summary>
        /// <param name="context">A handle of the context for which the token is completed.</param>
        /// <param name="token">A pointer to a SecBufferDesc structure that contains the buffer descriptor for the entire message.</param>
        /// <returns>If the function succeeds, the return value is SEC_E_OK.</returns>
        [DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int CompleteAuthToken(ref SecHandle context, IntPtr token);

        /// <summary>
        /// Frees a security context.
        /// </summary>
        /// <param name="context">A handle of the security context to be deleted.</param>
        /// <returns>If the function succeeds, the return value is SEC_E_OK.</returns>
        [DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DeleteSecurityContext(ref SecHandle context);

        /// <summary>
        /// Decrements the handle's reference count.
        /// The handle is no longer valid when the remaining references are released.
        /// </summary>
        /// <param name="credential">The credentials, obtained by calls to the AcquireCredentialsHandle function, to be freed.</param>
        /// <returns>If the function succeeds, the credentials are no longer available and it returns SEC_E_OK.</returns>
        [DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int FreeCredentialsHandle(ref SecHandle credential);

        /// <summary>
        /// Retrieves information about a specified security context.
        /// </summary>
        /// <param name="context">The security context handle.</param>
        /// <param name="attribute">The attribute to query, such as SECPKG_ATTR_STREAM_SIZES.</param>
        /// <param name="buffer">A structure that receives the attribute information.</param>
        /// <returns>If the function succeeds, the return value is SEC_E_OK. If the function fails, the return value is SEC_E_* error codes.</returns>
        [DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int QueryContextAttributes(ref SecHandle context, uint attribute, ref StreamSizes buffer);

        /// <summary>
        /// Encrypts a message.
        /// The function uses the negotiated cipher suite to encrypt the message.
        /// </summary>
        /// <param name="context">The security context handle.</param>
        /// <param name="qop">Package-specific flags that indicate the quality of protection.</param>
        /// <param name="message">Pointer to a SecBufferDesc structure that describes the packaged and encrypted message.</param>
        /// <param name="sequenceNumber">The sequence number that the transport application assigned to the message.</param>
        /// <returns>If the function succeeds, the return value is SEC_E_OK; otherwise, it is an Sec_E error code.</returns>
        [DllImport("Secur32.dll", EntryPoint = "EncryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int EncryptMessage(ref SecHandle context, uint qop, IntPtr message, uint sequenceNumber);

        /// <summary>
        /// Decrypts a message using the security context's cipher suite or protocol.
        /// </summary>
        /// <param name="context">The security context handle.</param>
        /// <param name="message">A pointer to a SecBufferDesc structure that contains the data to be decrypted.</param>
        /// <param name="sequenceNumber">The sequence number expected by the transport application.</param>
        /// <param name="qop">Receives a value that indicates the quality of protection provided by a message.</param>
        /// <returns>If the function succeeds, the return value is SEC_E_OK; otherwise, it is an Sec_E error code.</returns>
        [DllImport("Secur32.dll", EntryPoint = "DecryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DecryptMessage(ref SecHandle context, IntPtr message, uint sequenceNumber, ref uint qop);
    }

    internal interface IAuthenticator
    {
        string Start(string first, string second);

        string Next(string input);

        void Release();
    }

    /// <summary>
    /// Backed by byte, so every member value must stay within 0 to 255.
    /// </summary>
    internal enum ClientKind : byte
    {
        SECBUFFER_WINNT_EP20U = 48,

        SECBUFFER_WINNT_EP50U = 2,

        SECBUFFER_WINNT_EP20M = 3,

        SECBUFFER_WINNT_EP50M = 4,

        SECBUFFER_WINNT_EP51M = 5,

        SECBUFFER_WINNT_AUTO = 6
    }
}
