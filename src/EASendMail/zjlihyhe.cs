/*
 * Declares the Secur32 (SSPI/Schannel) entry points and the sequential structs and numeric
 * constants they are called with, for building TLS credentials and contexts. A caller acquires a
 * credential handle with a SchannelCred or SchCredentials, then calls InitializeSecurityContext
 * repeatedly, passing SecBufferDesc blocks as raw pointers, until the returned status stops asking
 * to continue. The stream sizes are then queried to frame data for EncryptMessage and
 * DecryptMessage. Handles and system-allocated buffers go back through DeleteSecurityContext,
 * FreeCredentialsHandle and FreeContextBuffer.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 1591
#pragma warning disable 1584,1711,1572,1581,1580
namespace EASendMail {
	/// <summary>
	/// Structs use sequential layout, so fields marshal in declared order. Their nint fields are
	/// pointer-sized, so struct sizes differ between 32-bit and 64-bit processes.
	/// </summary>
	internal class Sspi {
// SecPkgInfoW
[StructLayoutAttribute(LayoutKind.Sequential)]
public struct SecPkgInfo{
/// <summary>
/// Read through the pointer QuerySecurityPackageInfo returns. Name and Comment point to Unicode
/// strings inside that native block.
/// </summary>
public   uint Capabilities;
public   ushort Version;
public   ushort RpcId;
public   uint MaxToken;
public   nint Name;
public   nint Comment;
   }
[StructLayoutAttribute(LayoutKind.Sequential)]
public struct NativeEntry{
public   nint Pointer;
public   uint Value;
   }
[StructLayoutAttribute(LayoutKind.Sequential)]
public struct NativeCountedPointer{
public   uint Count;
public   nint Pointer;
   }
[StructLayoutAttribute(LayoutKind.Sequential)]
public struct NativeParameters{
/// <summary>
/// On 64-bit the three leading uints take 12 bytes, so 4 bytes of padding come before Pointer1 to
/// reach offset 16.
/// </summary>
public   uint Value1;
public   uint Value2;
public   uint Value3;
public   nint Pointer1;
public   uint Value4;
public   nint Pointer2;
public   nint Pointer3;
public   nint Pointer4;
public   nint Pointer5;
public   nint Pointer6;
   }
// SecPkgContext_StreamSizes
[StructLayoutAttribute(LayoutKind.Sequential)]
public struct SecPkgContextStreamSizes{
/// <summary>
/// Filled by QueryContextAttributes with StreamSizesAttribute. Each encrypted record needs Header
/// bytes before the data and Trailer bytes after it, with at most MaximumMessage data bytes.
/// </summary>
public   uint Header;
public   uint Trailer;
public   uint MaximumMessage;
public   uint BufferCount;
public   uint BlockSize;
   }
// SCHANNEL_CRED
[StructLayoutAttribute(LayoutKind.Sequential)]
public struct SchannelCred{
/// <summary>
/// Version must be SchannelCredVersion. EnabledProtocols takes an OR of the Protocol constants, and
/// Flags an OR of the SchCred constants; for example, NoDefaultCreds | ManualCredValidation is
/// 0x18.
/// </summary>
public   uint Version;
public   uint CredCount;
public   nint Credentials;
public   nint RootStore;
public   uint MapperCount;
public   nint Mappers;
public   uint SupportedAlgCount;
public   nint SupportedAlgs;
public   uint EnabledProtocols;
public   uint MinimumCipherStrength;
public   uint MaximumCipherStrength;
public   uint SessionLifespan;
public   uint Flags;
public   uint CredFormat;
   }
// SCH_CREDENTIALS
[StructLayoutAttribute(LayoutKind.Sequential)]
public struct SchCredentials{
/// <summary>
/// Field order differs from SchannelCred (CredFormat is second), so each struct must go through its
/// own AcquireCredentialsHandle overload. TlsParameters points to TlsParameterCount entries.
/// </summary>
public   uint Version;
public   uint CredFormat;
public   uint CredCount;
public   nint Credentials;
public   nint RootStore;
public   uint MapperCount;
public   nint Mappers;
public   uint SessionLifespan;
public   uint Flags;
public   uint TlsParameterCount;
public   nint TlsParameters;
   }
[StructLayoutAttribute(LayoutKind.Sequential)]
public struct NativeDescriptor{
public   nint Pointer1;
public   uint Value1;
public   nint Pointer2;
public   uint Value2;
public   nint Pointer3;
public   uint Value3;
public   uint Value4;
   }
// SecBuffer
[StructLayoutAttribute(LayoutKind.Sequential)]
public struct SecBuffer{
/// <summary>
/// Size is the byte count at Buffer. Native code can set high attribute bits in BufferType, so
/// compare BufferType &amp; ~SecBufferAttributeMask against the SecBuffer type constants.
/// </summary>
public   uint Size;
public   uint BufferType;
public   nint Buffer;
   }
// SecBufferDesc
[StructLayoutAttribute(LayoutKind.Sequential)]
public struct SecBufferDesc{
/// <summary>
/// Buffers points to BufferCount contiguous SecBuffer structs, laid out as SecBufferDescBuilder
/// writes them.
/// </summary>
public   uint Version;
public   uint BufferCount;
public   nint Buffers;
   }
// SecHandle
[StructLayoutAttribute(LayoutKind.Sequential)]
public struct SecHandle{
/// <summary>
/// A value type: it is passed by ref so native code writes the handle into the caller's own
/// variable.
/// </summary>
public   nint Lower;
public   nint Upper;
   }
[StructLayoutAttribute(LayoutKind.Sequential)]
public struct NativeOpaque{
private uint header;
private int value;
private nint pointer;
   }
// declare Win32 API...
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  QuerySecurityPackageInfo ( string packageName, ref nint packageInfo );
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", CharSet =System.Runtime.InteropServices.CharSet.Auto, SetLastError =true)]
public static  extern    int  FreeContextBuffer ( nint buffer );
/// <summary>
/// All three overloads share one entry point and differ only in authData: a raw pointer, or a ref
/// struct whose marshaled copy's address is passed.
/// </summary>
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  AcquireCredentialsHandle ( string principal, string package, uint credentialUse, nint logonId, nint authData, nint getKeyFunction, nint getKeyArgument, ref Sspi.SecHandle credential, nint expiry );
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  AcquireCredentialsHandle ( string principal, string package, uint credentialUse, nint logonId, ref Sspi.SchannelCred authData, nint getKeyFunction, nint getKeyArgument, ref Sspi.SecHandle credential, nint expiry );
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  AcquireCredentialsHandle ( string principal, string package, uint credentialUse, nint logonId, ref Sspi.SchCredentials authData, nint getKeyFunction, nint getKeyArgument, ref Sspi.SecHandle credential, nint expiry );
/// <summary>
/// On the first call context is passed as a zero nint. Later calls pass the existing handle by ref.
/// input and output are SecBufferDesc pointers such as AllocDescPointer returns, and ReadBuffers
/// can read what native code wrote. contextAttributes receives the granted flags.
/// </summary>
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  InitializeSecurityContext ( ref Sspi.SecHandle credential, nint context, string targetName, uint contextRequest, uint reserved1, uint targetDataRep, nint input, uint reserved2, ref Sspi.SecHandle newContext, nint output, ref uint contextAttributes, nint expiry );
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  InitializeSecurityContext ( ref Sspi.SecHandle credential, nint context, nint targetName, uint contextRequest, uint reserved1, uint targetDataRep, nint input, uint reserved2, ref Sspi.SecHandle newContext, nint output, ref uint contextAttributes, nint expiry );
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  InitializeSecurityContext ( ref Sspi.SecHandle credential, ref Sspi.SecHandle context, nint targetName, uint contextRequest, uint reserved1, uint targetDataRep, nint input, uint reserved2, ref Sspi.SecHandle newContext, nint output, ref uint contextAttributes, nint expiry );
/// <summary>
/// Needed when the returned status is StatusCompleteNeeded or StatusCompleteAndContinue.
/// </summary>
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  CompleteAuthToken ( ref Sspi.SecHandle context, nint token );
/// <summary>
/// Releases a context that InitializeSecurityContext produced. FreeCredentialsHandle below does the
/// same for AcquireCredentialsHandle.
/// </summary>
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  DeleteSecurityContext ( ref Sspi.SecHandle context );
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  FreeCredentialsHandle ( ref Sspi.SecHandle credential );
/// <summary>
/// The struct parameter matches the StreamSizesAttribute query, and native code fills it in place.
/// </summary>
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  QueryContextAttributes ( ref Sspi.SecHandle context, uint attribute, ref Sspi.SecPkgContextStreamSizes streamSizes );
/// <summary>
/// message points to a SecBufferDesc, with header, data and trailer buffers sized from the stream
/// sizes, and the data is encrypted in place. DecryptMessage returns StatusIncompleteMessage when
/// more input bytes are needed, and marks bytes left over from the next record with SecBufferExtra.
/// </summary>
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "EncryptMessage", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  EncryptMessage ( ref Sspi.SecHandle context, uint qualityOfProtection, nint message, uint sequenceNumber );
[System.Runtime.InteropServices.DllImport("Secur32.dll", EntryPoint = "DecryptMessage", CharSet =System.Runtime.InteropServices.CharSet.Unicode, SetLastError =true)]
public static  extern    int  DecryptMessage ( ref Sspi.SecHandle context, nint message, uint sequenceNumber, ref uint qualityOfProtection );
// constants
public static readonly  string   SecurityPackageName = jlihyhg.zraituxv(28907);
public static readonly  uint   CalgRsaKeyExchange = 0xa400;
public static readonly  uint   CredInbound = 1;
public static readonly  uint   CredOutbound = 0x2;
/// <summary>
/// CredInbound | CredOutbound: 1 | 2 = 3, passed as credentialUse.
/// </summary>
public static readonly  uint   CredBoth = 0x3;
public static readonly  uint   SchannelCredVersion = 0x00000004;
public static readonly  uint   SecBufferAttributeMask = 0xf0000000;
public static readonly  uint   SchCredNoDefaultCreds = 0x10;
public static readonly  uint   SchCredManualCredValidation = 0x0008;
public static readonly  uint   ProtocolSsl3Server = 0x10;
public static readonly  uint   ProtocolSsl3Client = 0x20;
/// <summary>
/// Server and client bits together: 0x10 | 0x20 = 0x30. The other combined Protocol values are
/// built the same way.
/// </summary>
public static readonly  uint   ProtocolSsl3 = 0x10 | 0x20;
public static readonly  uint   StreamSizesAttribute = 0x4;
public static readonly  uint   KeyInfoAttribute = 0x5;
public static readonly  uint   ProtocolTls1Server = 0x00000040;
public static readonly  uint   ProtocolTls1Client = 0x00000080;
public static readonly  uint   ProtocolTls1 = 0x00000040 | 0x00000080;
public static readonly  uint   ProtocolSsl2Server = 0x4;
public static readonly  uint   ProtocolSsl2Client = 0x8;
public static readonly  uint   ProtocolSsl2 = 0x4 | 0x8;
/// <summary>
/// The imports return int, but values such as 0x80090318 exceed int.MaxValue, so the result must be
/// cast to uint before comparing. Error codes have the high bit set and are negative as int.
/// </summary>
public static readonly  uint   StatusOk = 0x00000000;
public static readonly  uint   StatusUnknownCredentials = 0x8009030D;
public static readonly  uint   StatusContinueNeeded = 0x00090312;
public static readonly  uint   StatusCompleteAndContinue = 0x90314;
public static readonly  uint   StatusCompleteNeeded = 0x90313;
public static readonly  uint   StatusIncompleteMessage = 0x80090318;
public static readonly  uint   StatusIncompleteCredentials = 0x90320;
public static readonly  uint   StatusRenegotiate = 0x90321;
public static readonly  uint   StatusContextExpired = 0x90317;
/// <summary>
/// Request flags are ORed into contextRequest. For example, ReplayDetect, SequenceDetect,
/// Confidentiality, AllocateMemory, ExtendedError and Stream give 0xC11C. With AllocateMemory the
/// system allocates output token memory, which FreeContextBuffer must release.
/// </summary>
public static readonly  uint   RequestReplayDetect = 0x4;
public static readonly  uint   RequestMutualAuth = 0x2;
public static readonly  uint   RequestSequenceDetect = 0x8;
/// <summary>
/// Tested in the contextAttributes that InitializeSecurityContext writes back.
/// </summary>
public static readonly  uint   ReturnReplayDetect = 0x0004;
public static readonly  uint   RequestConfidentiality = 0x10;
public static readonly  uint   RequestAllocateMemory = 0x100;
public static readonly  uint   RequestExtendedError = 0x4000;
public static readonly  uint   RequestStream = 0x8000;
/// <summary>
/// Passed as targetDataRep.
/// </summary>
public static readonly  uint   SecurityNativeDataRep = 0x10;
/// <summary>
/// Written into SecBufferDesc.Version by AllocDescPointer.
/// </summary>
public static readonly  uint   SecBufferVersion = 0;
/// <summary>
/// Empty marks slots for native code to fill. Token carries handshake bytes, and Data, StreamHeader
/// and StreamTrailer frame a record for EncryptMessage.
/// </summary>
public static readonly  uint   SecBufferEmpty = 0;
public static readonly  uint   SecBufferData = 1;
public static readonly  uint   SecBufferToken = 0x2;
public static readonly  uint   SecBufferExtra = 0x5;
public static readonly  uint   SecBufferStreamTrailer = 0x6;
public static readonly  uint   SecBufferStreamHeader = 0x7;
public static readonly  uint   IssuerListExAttribute = 0x59;
public static readonly  int   DefaultBufferCount = 2;
	}
}
#pragma warning restore 1591
#pragma warning restore 1584,1711,1572,1581,1580
