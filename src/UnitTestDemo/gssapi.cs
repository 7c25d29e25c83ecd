/*
 * Makes the Windows security support provider functions in Secur32.dll callable from managed code,
 * together with the flag and status constants and the sequential-layout structures they take.
 * GssApiSecBufferManager collects SEQ_BUFFER entries in a list and copies them into unmanaged
 * memory as an array pointed to by a SEC_BUFFER_DESC. That is the form InitializeSecurityContextW,
 * EncryptMessage and DecryptMessage take through their IntPtr buffer parameters. A caller adds
 * buffers, builds a descriptor with AllocSecBufferDesc or CreateSecBufferDesc, and passes it to a
 * native call. It then reads the results back with SecBufferFromPtr and releases the unmanaged
 * blocks with the matching free method. The bytes each SEQ_BUFFER points to are never allocated or
 * freed here.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace UnitTestDemo
{
    #region Ntlm Security Buffers

    /// <summary>
    /// Stages buffer entries and turns them into native descriptors, and has static helpers to free
    /// those descriptors and read them back.
    /// </summary>
    internal class GssApiSecBufferManager
    {
        /// <summary>
        /// Only a staging area: each descriptor build copies the list as it is at that moment, so a
        /// later Add or RemoveAllSecBuffer does not change a descriptor already built, and list
        /// order becomes native array order.
        /// </summary>
        List<GssApiHelper.SEQ_BUFFER> _secBufferList = new List<GssApiHelper.SEQ_BUFFER>();

        public GssApiSecBufferManager()
        {
        }

        public void AddSecBuffer(GssApiHelper.SEQ_BUFFER secBuffer)
        {
            // The struct is copied into the list by value, and duplicates are kept as separate
            // entries.
            _secBufferList.Add(secBuffer);
        }

        public void RemoveAllSecBuffer()
        {
            // Empties the list so the manager can be reused; no unmanaged memory is released here.
            _secBufferList.Clear();
        }

        /// <summary>
        /// Allocates two unmanaged blocks, the buffer array and the descriptor that points to it,
        /// and returns the descriptor address; release both with FreeSecBufferDesc.
        /// </summary>
        public IntPtr AllocSecBufferDesc(uint secBufferVersion)
        {
            IntPtr pSecData = IntPtr.Zero;

            // Pointer width sets this size: 4 + 4 + 4 = 12 bytes in a 32-bit process, and 4 + 4 +
            // 8 = 16 in a 64-bit one.
            int secBufferSize = Marshal.SizeOf(typeof(GssApiHelper.SEQ_BUFFER));

            // Example in a 64-bit process with three buffers: 16 * 3 + 1 = 49 bytes. With an empty
            // list this is 1 byte and cBuffers is 0. AllocHGlobal throws OutOfMemoryException if
            // it cannot allocate.
            pSecData = Marshal.AllocHGlobal(secBufferSize * _secBufferList.Count + 1);
            GssApiHelper.SEC_BUFFER_DESC desc = new GssApiHelper.SEC_BUFFER_DESC();

            desc.ulVersion = GssApiHelper.SECBUFFER_VERSION;
            desc.cBuffers = (uint)_secBufferList.Count;
            desc.pBuffers = pSecData;

            for (int i = 0; i < _secBufferList.Count; i++)
            {
                // Entry i is written at base + size * i; the address math goes through ToInt64 so
                // 64-bit addresses are not truncated, and fDeleteOld is false because the memory
                // is freshly allocated.
                Marshal.StructureToPtr(_secBufferList[i], new IntPtr(pSecData.ToInt64() + secBufferSize * i), false);
            }

            // Copy description structure to global memory.

            IntPtr pSecDesc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(GssApiHelper.SEC_BUFFER_DESC)));
            // The descriptor block holds the only pointer to the array block, so freeing just this
            // block would leave the array allocated.
            Marshal.StructureToPtr(desc, pSecDesc, false);
            return pSecDesc;
        }

        /// <summary>
        /// Builds the descriptor as a managed value, and only its buffer array lives in unmanaged
        /// memory; release that array with FreeSecBuffer, not FreeSecBufferDesc.
        /// </summary>
        public GssApiHelper.SEC_BUFFER_DESC CreateSecBufferDesc(uint secBufferVersion)
        {
            IntPtr pSecData = IntPtr.Zero;

            int secBufferSize = Marshal.SizeOf(typeof(GssApiHelper.SEQ_BUFFER));

            pSecData = Marshal.AllocHGlobal(secBufferSize * _secBufferList.Count + 1);
            GssApiHelper.SEC_BUFFER_DESC desc = new GssApiHelper.SEC_BUFFER_DESC();

            // Unlike AllocSecBufferDesc, the version here comes from the argument.
            desc.ulVersion = secBufferVersion;
            desc.cBuffers = (uint)_secBufferList.Count;
            desc.pBuffers = pSecData;

            for (int i = 0; i < _secBufferList.Count; i++)
            {
                Marshal.StructureToPtr(_secBufferList[i], new IntPtr(pSecData.ToInt64() + secBufferSize * i), false);
            }

            return desc;
        }

        /// <summary>
        /// Frees just the array block; because the descriptor is passed by ref, zeroing pBuffers
        /// and cBuffers makes a second call do nothing.
        /// </summary>
        public static void FreeSecBuffer(ref GssApiHelper.SEC_BUFFER_DESC secBufferDesc)
        {
            if (secBufferDesc.pBuffers != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(secBufferDesc.pBuffers);
                secBufferDesc.pBuffers = IntPtr.Zero;
            }
            secBufferDesc.cBuffers = 0;
        }

        /// <summary>
        /// Pairs with AllocSecBufferDesc: frees the array first, then the descriptor block, and
        /// zeroes the caller's pointer, so a repeat call returns at once.
        /// </summary>
        public static void FreeSecBufferDesc(ref IntPtr pSecBufDesc)
        {
            if (pSecBufDesc == IntPtr.Zero)
            {
                return;
            }

            // The array pointer can only be found by reading the descriptor back from unmanaged
            // memory before that memory is freed.
            GssApiHelper.SEC_BUFFER_DESC secBuf = (GssApiHelper.SEC_BUFFER_DESC)Marshal.PtrToStructure(pSecBufDesc, typeof(GssApiHelper.SEC_BUFFER_DESC));
            if (secBuf.pBuffers != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(secBuf.pBuffers);
                secBuf.pBuffers = IntPtr.Zero;
            }

            Marshal.FreeHGlobal(pSecBufDesc);
            pSecBufDesc = IntPtr.Zero;
        }

        /// <summary>
        /// Returns managed copies of each entry; their pvBuffer pointers still refer to the
        /// original memory, such as a token the provider allocated, so that memory must stay alive
        /// while they are read. pSecData must point to a descriptor, and when cBuffers is 0 the
        /// result is an empty array.
        /// </summary>
        public static GssApiHelper.SEQ_BUFFER[] SecBufferFromPtr(IntPtr pSecData)
        {
            List<GssApiHelper.SEQ_BUFFER> secBufferList = new List<GssApiHelper.SEQ_BUFFER>();

            int secBufferSize = Marshal.SizeOf(typeof(GssApiHelper.SEQ_BUFFER));
            GssApiHelper.SEC_BUFFER_DESC secBufferDesc = (GssApiHelper.SEC_BUFFER_DESC)Marshal.PtrToStructure(pSecData, typeof(GssApiHelper.SEC_BUFFER_DESC));
            for (int i = 0; i < secBufferDesc.cBuffers; i++)
            {
                GssApiHelper.SEQ_BUFFER secBuffer = (GssApiHelper.SEQ_BUFFER)Marshal.PtrToStructure(new IntPtr(secBufferDesc.pBuffers.ToInt64() + secBufferSize * i), typeof(GssApiHelper.SEQ_BUFFER));
                secBufferList.Add(secBuffer);
            }

            return secBufferList.ToArray();
        }
    }

    #endregion

    /// <summary>
    /// Holds the Secur32 declarations, constants and nested native structures, and has no instance
    /// state.
    /// </summary>
    internal class GssApiHelper
    {
        static public readonly string GSS_ApplicationProtocolNegotiationExt = "GSS_ApplicationProtocolNegotiationExt";
        static public readonly uint CALG_RSA_KEYX = 0x0000A400;
        static public readonly uint SECPKG_CRED_INBOUND = 1;
        static public readonly uint SECPKG_CRED_OUTBOUND = 2;
        static public readonly uint SECPKG_CRED_BOTH = 3;
        static public readonly uint SECPKG_ATTR_STREAM_SIZES = 4;
        static public readonly uint SP_PROT_RESERVED_MASK = 0xF0000000;
        static public readonly uint SCH_CRED_NO_DEFAULT_CREDS = 0x00000010;
        static public readonly uint SCH_CRED_MANUAL_CRED_VALIDATION = 0x00000008;
        static public readonly uint SP_PROT_SSL3_SERVER = 0x00000010;
        static public readonly uint SP_PROT_SSL3_CLIENT = 0x00000020;
        /// <summary>
        /// Each protocol mask ORs the server and client bits: 0x10 | 0x20 = 0x30 here, 0xC0 for
        /// TLS1 and 0xC for SSL2, for use in SCHANNEL_CRED.grbitEnabledProtocols.
        /// </summary>
        static public readonly uint SP_PROT_SSL3 = SP_PROT_SSL3_SERVER | SP_PROT_SSL3_CLIENT;
        static public readonly uint SCHANNEL_CRED_VERSION = 0x00000004;
        static public readonly uint SCH_CREDENTIALS_VERSION = 0x00000005;
        static public readonly uint SP_PROT_TLS1_SERVER = 0x00000040;
        static public readonly uint SP_PROT_TLS1_CLIENT = 0x00000080;
        static public readonly uint SP_PROT_TLS1 = SP_PROT_TLS1_SERVER | SP_PROT_TLS1_CLIENT;
        static public readonly uint SP_PROT_SSL2_SERVER = 0x00000004;
        static public readonly uint SP_PROT_SSL2_CLIENT = 0x00000008;
        static public readonly uint SP_PROT_SSL2 = SP_PROT_SSL2_SERVER | SP_PROT_SSL2_CLIENT;

        // Errors

        static public readonly uint SEC_E_OK = 0;
        /// <summary>
        /// The Secur32 functions return int but these codes are uint, so a result is compared after
        /// a cast, as in (uint)result == SEC_E_UNKNOWN_CREDENTIALS; codes above int.MaxValue come
        /// back as negative ints.
        /// </summary>
        static public readonly uint SEC_E_UNKNOWN_CREDENTIALS = 2148074253; // 0x8009030D
        /// <summary>
        /// The SEC_I_ codes are positive, so they compare equal whether taken as int or uint.
        /// </summary>
        static public readonly uint SEC_I_CONTINUE_NEEDED = 590610; // 0x00090312
        static public readonly uint SEC_I_COMPLETE_AND_CONTINUE = 590612; // 0x00090314
        static public readonly uint SEC_I_COMPLETE_NEEDED = 590611; // 0x00090313
        static public readonly uint SEC_E_INCOMPLETE_MESSAGE = 2148074264; // 0x80090318
        static public readonly uint SEC_I_INCOMPLETE_CREDENTIALS = 590624; // 0x00090320
        static public readonly uint SEC_I_RENEGOTIATE = 590625; // 0x00090321
        static public readonly uint SEC_I_CONTEXT_EXPIRED = 590615; // 0x00090317

        static public readonly uint SCH_CRED_NO_SERVERNAME_CHECK = 0x00000004;
        static public readonly uint SCH_CRED_NO_SYSTEM_MAPPER = 0x00000002;
        /// <summary>
        /// The ISC_REQ_ values are single bits, ORed together into the fContextReq argument of
        /// InitializeSecurityContextW.
        /// </summary>
        static public readonly uint ISC_REQ_SEQUENCE_DETECT = 0x00000008;
        static public readonly uint ISC_REQ_REPLAY_DETECT = 0x00000004;
        static public readonly uint ISC_REQ_CONFIDENTIALITY = 0x00000010;
        /// <summary>
        /// With this flag the provider allocates the output token memory itself, and that memory is
        /// released with FreeContextBuffer.
        /// </summary>
        static public readonly uint ISC_REQ_ALLOCATE_MEMORY = 0x00000100;
        static public readonly uint ISC_REQ_EXTENDED_ERROR = 0x00004000;
        static public readonly uint ISC_REQ_STREAM = 0x00008000;
        static public readonly uint SECURITY_NATIVE_DREP = 0x00000010;
        /// <summary>
        /// AllocSecBufferDesc writes this into every descriptor it builds.
        /// </summary>
        static public readonly uint SECBUFFER_VERSION = 0;
        /// <summary>
        /// Buffer type values go in SEQ_BUFFER.BufferType.
        /// </summary>
        static public readonly uint SECBUFFER_EMPTY = 0;
        static public readonly uint SECBUFFER_DATA = 1;
        static public readonly uint SECBUFFER_TOKEN = 2;
        static public readonly uint SECBUFFER_EXTRA = 5;
        static public readonly uint SECBUFFER_STREAM_TRAILER = 6;
        static public readonly uint SECBUFFER_STREAM_HEADER = 7;

        // Schannel Context Attributes

        static public readonly uint SECPKG_ATTR_ISSUER_LIST_EX = 0x59;
        static public readonly int CERT_CLOSE_STORE_CHECK_FLAG = 0x00000002;

        #region Secur32.dll

        /// <summary>
        /// On success pkgInfo receives a provider-allocated SEC_PKG_INFO pointer, which is read
        /// with Marshal.PtrToStructure and later released with FreeContextBuffer.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int QuerySecurityPackageInfoW(string pszPackageName, ref IntPtr pkgInfo);

        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int FreeContextBuffer(IntPtr ppPackageInfo);

        /// <summary>
        /// The three overloads differ only in how auth data is passed: this one takes a raw
        /// pointer, which may be IntPtr.Zero. phCredential is filled on success and released with
        /// FreeCredentialsHandle.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int AcquireCredentialsHandleW(
          string pszPrincipal,
          string pszPackage,
          uint fCredentialUse,
          IntPtr pvLogonID,
          IntPtr AuthData,
          IntPtr pGetKeyFn,
          IntPtr pvGetKeyArgument,
          ref SEC_HANDLE phCredential,
          IntPtr ptsExpiry
          );

        /// <summary>
        /// The marshaller passes the address of the SCHANNEL_CRED, whose dwVersion is set to
        /// SCHANNEL_CRED_VERSION.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int AcquireCredentialsHandleW(
          string pszPrincipal,
          string pszPackage,
          uint fCredentialUse,
          IntPtr pvLogonID,
          ref SCHANNEL_CRED authData,
          IntPtr pGetKeyFn,
          IntPtr pvGetKeyArgument,
          ref SEC_HANDLE phCredential,
          IntPtr ptsExpiry
          );

        /// <summary>
        /// Same call for the SCH_CREDENTIALS layout, with dwVersion set to SCH_CREDENTIALS_VERSION.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int AcquireCredentialsHandleW(
          string pszPrincipal,
          string pszPackage,
          uint fCredentialUse,
          IntPtr pvLogonID,
          ref SCH_CREDENTIALS authData,
          IntPtr pGetKeyFn,
          IntPtr pvGetKeyArgument,
          ref SEC_HANDLE phCredential,
          IntPtr ptsExpiry
          );

        /// <summary>
        /// First-call form: phContext is a plain pointer so IntPtr.Zero can mean that no context
        /// exists yet, and the new context is written to phNewContext. pInput and pOutput take
        /// descriptor pointers like those from AllocSecBufferDesc.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int InitializeSecurityContextW(
          ref SEC_HANDLE phCredential,
          IntPtr phContext,
          string pszTargetName,
          uint fContextReq,
          uint Reserved1,
          uint TargetDataRep,
          IntPtr pInput,
          uint Reserved2,
          ref SEC_HANDLE phNewContext,
          IntPtr pOutput,
          ref uint pfContextAttr,
          IntPtr ptsExpiry
          );

        /// <summary>
        /// Takes the target name as a pointer so IntPtr.Zero can be passed for no name.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int InitializeSecurityContextW(
          ref SEC_HANDLE phCredential,
          IntPtr phContext,
          IntPtr pTargetName,
          uint fContextReq,
          uint Reserved1,
          uint TargetDataRep,
          IntPtr pInput,
          uint Reserved2,
          ref SEC_HANDLE phNewContext,
          IntPtr pOutput,
          ref uint pfContextAttr,
          IntPtr ptsExpiry
          );

        /// <summary>
        /// Continuing form: takes the existing context by ref for each later round while the status
        /// is SEC_I_CONTINUE_NEEDED, with the peer's reply as input.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int InitializeSecurityContextW(
          ref SEC_HANDLE phCredential,
          ref SEC_HANDLE phContext,
          IntPtr pTargetName,
          uint fContextReq,
          uint Reserved1,
          uint TargetDataRep,
          IntPtr pInput,
          uint Reserved2,
          ref SEC_HANDLE phNewContext,
          IntPtr pOutput,
          ref uint pfContextAttr,
          IntPtr ptsExpiry
          );

        /// <summary>
        /// Called when the status is SEC_I_COMPLETE_NEEDED or SEC_I_COMPLETE_AND_CONTINUE.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int CompleteAuthToken(ref SEC_HANDLE phContext, IntPtr pToken);

        // To delete security context
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int DeleteSecurityContext(ref SEC_HANDLE phContext);

        // To free the client credentials handle
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int FreeCredentialsHandle(ref SEC_HANDLE phCredential);

        /// <summary>
        /// The output parameter is fixed to SEC_STREAM_SIZES, so ulAttribute must be
        /// SECPKG_ATTR_STREAM_SIZES for this overload.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int QueryContextAttributes(
          ref SEC_HANDLE phContext,
          uint ulAttribute,
          ref SEC_STREAM_SIZES pContextBuffer
          );

        /// <summary>
        /// The message descriptor usually holds header, data and trailer buffers sized from
        /// SEC_STREAM_SIZES, and the data is encrypted in place.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int EncryptMessage(ref SEC_HANDLE phContext, uint fQOP, IntPtr pMessage, uint MessageSeqNo);

        /// <summary>
        /// Returns SEC_E_INCOMPLETE_MESSAGE when more bytes are needed, and can mark surplus input
        /// with a SECBUFFER_EXTRA buffer.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int DecryptMessage(ref SEC_HANDLE phContext, IntPtr pMessage, uint MessageSeqNo, ref uint pfQOP);

        #endregion

        public GssApiHelper()
        {
        }

        #region GssApi Structures

        /// <summary>
        /// Name and Comment point into the provider-allocated block, so they must be read, as with
        /// Marshal.PtrToStringUni, before FreeContextBuffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SEC_PKG_INFO
        {
            public uint fCapabilities;
            public UInt16 Version;
            public UInt16 RPCID;
            public uint MaxToken;
            public IntPtr Name;
            public IntPtr Comment;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ISSUER_LIST_INFO_EX
        {
            public IntPtr aIssuers;
            public uint cIssuers;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_DATA_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_CHAIN_FIND_ISSUER_PARA
        {
            public uint cbSize;
            public IntPtr pszUsageIdentifier;
            public uint dwKeySpec;
            public uint dwAcquirePrivateKeyFlags;
            public uint cIssuer;
            public IntPtr rgIssuer;
            public IntPtr pfnFindCallback;
            public IntPtr pvFindArg;
            public IntPtr pdwIssuerChainIndex;
            public IntPtr pdwIssuerElementIndex;
        }

        /// <summary>
        /// cbHeader and cbTrailer size the stream header and trailer buffers, and cbMaximumMessage
        /// caps the data passed to one EncryptMessage call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SEC_STREAM_SIZES
        {
            public uint cbHeader;
            public uint cbTrailer;
            public uint cbMaximumMessage;
            public uint cBuffers;
            public uint cbBlockSize;
        }

        /// <summary>
        /// Field order and types must match the native layout exactly, because marshalling is
        /// sequential; cCreds counts the entries at paCred.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SCHANNEL_CRED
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
        };

        /// <summary>
        /// A different layout from SCHANNEL_CRED, selected by its own version constant.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SCH_CREDENTIALS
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
        /// The lengths count characters of each string, and Flags tells whether the strings are
        /// ANSI or Unicode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SEC_WINNT_AUTH_IDENTITY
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
        /// Mirrors the native security buffer; its marshalled size is the stride the manager uses
        /// for the array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SEQ_BUFFER
        {
            public uint cBytes;     /* Size of the buffer, in bytes            */
            public uint BufferType; /* Type of the buffer (see SECURITY_BUFFER_TYPE) */
            public IntPtr pvBuffer; /* Pointer to the buffer       */
        }

        /// <summary>
        /// pBuffers points to cBuffers contiguous SEQ_BUFFER entries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SEC_BUFFER_DESC
        {
            public uint ulVersion;          /* Version number       */
            public uint cBuffers;           /* Number of buffers    */
            public IntPtr pBuffers;         /* Pointer to array of buffers   */
        }

        /// <summary>
        /// An opaque pair of pointer-sized values that native code fills in; it is passed by ref so
        /// updates reach the caller.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SEC_HANDLE
        {
            public IntPtr LowPart;
            public IntPtr HighPart;
        }

        /// <summary>
        /// All fields are private, so the struct can only be filled through marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SEC_APPLICATION_PROTOCOLS
        {
            private uint ProtocolListsSize;
            private int ProtoNegoExt;
            private IntPtr ProtocolList;
        }

        #endregion
    }
}
