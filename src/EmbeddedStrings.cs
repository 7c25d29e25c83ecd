using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

#if LEFT_OUT // repeat of SspiNative: the copy built is EASendMail/SspiNative.cs
internal class SspiNative
{
  /// <summary>
  /// Resolved once, when the class is first used. The lookup throws if the id is not in the
  /// embedded table, so a bad id fails type initialization.
  /// </summary>
  public static readonly string PackageName = EmbeddedStrings.Get(54413);
  /// <summary>
  /// Field initializers such as PackageName run before the static constructor body, so they must
  /// not read any of these values.
  /// </summary>
  public static readonly uint RsaKeyExchange;
  public static readonly uint CredentialsInbound;
  public static readonly uint CredentialsOutbound;
  public static readonly uint CredentialsBoth;
  public static readonly uint SchannelCredentialsVersion;
  public static readonly uint VerifyContext;
  public static readonly uint NoDefaultCredentials;
  public static readonly uint ManualCredentialValidation;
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
  /// <summary>
  /// Status values are unsigned, but the imported functions return int. Values at or above
  /// 2147483648 come back negative and must be cast before they are compared.
  /// </summary>
  public static readonly uint StatusOk;
  public static readonly uint StatusUnknownCredentials;
  public static readonly uint StatusContinueNeeded;
  public static readonly uint StatusCompleteAndContinue;
  public static readonly uint StatusCompleteNeeded;
  public static readonly uint StatusIncompleteMessage;
  public static readonly uint StatusIncompleteCredentials;
  public static readonly uint StatusRenegotiate;
  public static readonly uint StatusContextExpired;
  /// <summary>
  /// Pass to QueryContextAttributes with a StreamSizes argument. That overload only fits attributes
  /// whose result has this exact layout.
  /// </summary>
  public static readonly uint StreamSizesAttribute;
  public static readonly uint AuthIdentityUnicode;
  public static readonly uint SequenceDetect;
  public static readonly uint ReplayDetect;
  public static readonly uint Confidentiality;
  public static readonly uint AllocateMemory;
  public static readonly uint ExtendedError;
  public static readonly uint Stream;
  public static readonly uint NativeDataRepresentation;
  public static readonly uint BufferVersion;
  public static readonly uint EmptyBuffer;
  public static readonly uint DataBuffer;
  public static readonly uint TokenBuffer;
  public static readonly uint ExtraBuffer;
  public static readonly uint TrailerBuffer;
  public static readonly uint HeaderBuffer;
  public static readonly uint IssuerListAttribute;
  /// <summary>
  /// This is the number of entries callers place in a handshake buffer list.
  /// </summary>
  public static readonly int HandshakeBufferCount;

  /// <summary>
  /// Field order and types must match the native structure exactly, because layout is sequential.
  /// Reordering or resizing a field shifts every later offset.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct SecurityPackageInfo
  {
    public uint Capabilities;
    public ushort Version;
    public ushort RpcId;
    public uint MaxToken;
    /// <summary>
    /// Name and Comment point into memory owned by the provider. That memory stays valid only until
    /// the block is returned through FreeContextBuffer.
    /// </summary>
    public IntPtr Name;
    public IntPtr Comment;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct IssuerListInfo
  {
    public IntPtr Issuers;
    public uint IssuerCount;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct NameBlob
  {
    public uint Length;
    public IntPtr Data;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct ChainFindParameters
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
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct StreamSizes
  {
    public uint Header;
    public uint Trailer;
    public uint MaximumMessage;
    public uint BufferCount;
    public uint BlockSize;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct SchannelCredentials
  {
    public uint Version;
    public uint CredentialCount;
    /// <summary>
    /// Pointer fields must stay valid, or be zero, for as long as the native call that reads this
    /// struct is running.
    /// </summary>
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

  [StructLayout(LayoutKind.Sequential)]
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

  [StructLayout(LayoutKind.Sequential)]
  public struct AuthIdentity
  {
    /// <summary>
    /// These are pointers to Unicode text. The matching lengths count characters, not bytes, and
    /// this agrees with the AuthIdentityUnicode flag.
    /// </summary>
    public IntPtr User;
    public uint UserLength;
    public IntPtr Domain;
    public uint DomainLength;
    public IntPtr Password;
    public uint PasswordLength;
    public uint Flags;
  }

  /// <summary>
  /// One native buffer entry. Data is not owned by this struct, so whoever allocated it must free
  /// it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct SecurityBuffer
  {
    public uint Size;
    public uint Type;
    public IntPtr Data;
  }

  /// <summary>
  /// Buffers points to Count consecutive SecurityBuffer entries. SecurityBufferList builds and
  /// frees these blocks.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct SecurityBufferDescriptor
  {
    public uint Version;
    public uint Count;
    public IntPtr Buffers;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct SecurityHandle
  {
    public IntPtr Lower;
    public IntPtr Upper;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct SecurityInteger
  {
    /// <summary>
    /// Only the size and layout matter here. The fields are private because the struct is only
    /// passed through to native calls.
    /// </summary>
    private uint lowPart;
    private int highPart;
    private IntPtr pointer;
  }

  /// <summary>
  /// On success, packageInfo receives a block allocated by the provider. Release it with
  /// FreeContextBuffer once Name and Comment have been read.
  /// </summary>
  [DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int QuerySecurityPackageInfo(
    string packageName,
    ref IntPtr packageInfo);

  [DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", SetLastError = true, CharSet = CharSet.Auto)]
  public static extern int FreeContextBuffer(IntPtr buffer);

  [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int AcquireCredentialsHandle(
    string principal,
    string package,
    uint credentialUse,
    IntPtr logonId,
    IntPtr authData,
    IntPtr getKeyFunction,
    IntPtr getKeyArgument,
    ref SspiNative.SecurityHandle credential,
    IntPtr expiry);

  /// <summary>
  /// These overloads differ only in the authData type. Each one marshals its struct by reference to
  /// the same native entry point.
  /// </summary>
  [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int AcquireCredentialsHandle(
    string principal,
    string package,
    uint credentialUse,
    IntPtr logonId,
    ref SspiNative.SchannelCredentials authData,
    IntPtr getKeyFunction,
    IntPtr getKeyArgument,
    ref SspiNative.SecurityHandle credential,
    IntPtr expiry);

  [DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int AcquireCredentialsHandle(
    string principal,
    string package,
    uint credentialUse,
    IntPtr logonId,
    ref SspiNative.SchCredentials authData,
    IntPtr getKeyFunction,
    IntPtr getKeyArgument,
    ref SspiNative.SecurityHandle credential,
    IntPtr expiry);

  [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int InitializeSecurityContext(
    ref SspiNative.SecurityHandle credential,
    IntPtr context,
    string targetName,
    uint contextRequest,
    uint reserved1,
    uint targetDataRepresentation,
    IntPtr input,
    uint reserved2,
    ref SspiNative.SecurityHandle newContext,
    IntPtr output,
    ref uint contextAttributes,
    IntPtr expiry);

  /// <summary>
  /// This overload takes the target name as a raw pointer, so IntPtr.Zero can be passed where no
  /// name is used.
  /// </summary>
  [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int InitializeSecurityContext(
    ref SspiNative.SecurityHandle credential,
    IntPtr context,
    IntPtr targetName,
    uint contextRequest,
    uint reserved1,
    uint targetDataRepresentation,
    IntPtr input,
    uint reserved2,
    ref SspiNative.SecurityHandle newContext,
    IntPtr output,
    ref uint contextAttributes,
    IntPtr expiry);

  /// <summary>
  /// This overload takes the existing context by reference, so later handshake rounds continue the
  /// same context.
  /// </summary>
  [DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int InitializeSecurityContext(
    ref SspiNative.SecurityHandle credential,
    ref SspiNative.SecurityHandle context,
    IntPtr targetName,
    uint contextRequest,
    uint reserved1,
    uint targetDataRepresentation,
    IntPtr input,
    uint reserved2,
    ref SspiNative.SecurityHandle newContext,
    IntPtr output,
    ref uint contextAttributes,
    IntPtr expiry);

  [DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int CompleteAuthToken(
    ref SspiNative.SecurityHandle context,
    IntPtr token);

  [DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int DeleteSecurityContext(ref SspiNative.SecurityHandle context);

  [DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int FreeCredentialsHandle(ref SspiNative.SecurityHandle credential);

  [DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int QueryContextAttributes(
    ref SspiNative.SecurityHandle context,
    uint attribute,
    ref SspiNative.StreamSizes buffer);

  /// <summary>
  /// The message pointer must refer to a native buffer descriptor, such as one built by
  /// SecurityBufferList.ToNativePointer.
  /// </summary>
  [DllImport("Secur32.dll", EntryPoint = "EncryptMessage", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int EncryptMessage(
    ref SspiNative.SecurityHandle context,
    uint qualityOfProtection,
    IntPtr message,
    uint sequenceNumber);

  [DllImport("Secur32.dll", EntryPoint = "DecryptMessage", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern int DecryptMessage(
    ref SspiNative.SecurityHandle context,
    IntPtr message,
    uint sequenceNumber,
    ref uint qualityOfProtection);

  static SspiNative()
  {
    RsaKeyExchange = 41984U;
    CredentialsInbound = 1U;
    CredentialsOutbound = 2U;
    CredentialsBoth = 3U;
    SchannelCredentialsVersion = 4U;
    VerifyContext = 4026531840U;
    NoDefaultCredentials = 16U;
    ManualCredentialValidation = 8U;
    Ssl3Server = 16U;
    Ssl3Client = 32U;
    // Protocol pairs are combined by OR. Ssl3 = 16 | 32 = 48, Tls1 = 64 | 128 = 192, Ssl2 = 4 | 8
    // = 12.
    Ssl3 = SspiNative.Ssl3Server | SspiNative.Ssl3Client;
    NoServerNameCheck = 4U;
    SchCredentialsVersion = 5U;
    Tls1Server = 64U;
    Tls1Client = 128U;
    Tls1 = SspiNative.Tls1Server | SspiNative.Tls1Client;
    Ssl2Server = 4U;
    Ssl2Client = 8U;
    Ssl2 = SspiNative.Ssl2Server | SspiNative.Ssl2Client;
    StatusOk = 0U;
    StatusUnknownCredentials = 2148074253U;
    StatusContinueNeeded = 590610U;
    StatusCompleteAndContinue = 590612U;
    StatusCompleteNeeded = 590611U;
    StatusIncompleteMessage = 2148074264U;
    StatusIncompleteCredentials = 590624U;
    StatusRenegotiate = 590625U;
    StatusContextExpired = 590615U;
    StreamSizesAttribute = 4U;
    AuthIdentityUnicode = 2U;
    SequenceDetect = 8U;
    ReplayDetect = 4U;
    Confidentiality = 16U;
    AllocateMemory = 256U;
    ExtendedError = 16384U;
    Stream = 32768U;
    NativeDataRepresentation = 16U;
    BufferVersion = 0U;
    // EmptyBuffer and BufferVersion share the value 0 but are used in different fields.
    EmptyBuffer = 0U;
    DataBuffer = 1U;
    TokenBuffer = 2U;
    ExtraBuffer = 5U;
    TrailerBuffer = 6U;
    HeaderBuffer = 7U;
    IssuerListAttribute = 89U;
    HandshakeBufferCount = 2;
  }
}
#endif

internal sealed class EmbeddedStrings
{
  public static string Get(int id)
  {
    return EmbeddedStrings.Table.Instance.Lookup(id);
  }

  /// <summary>
  /// Each character is XORed with a fixed value and with the key, so applying the same key twice
  /// returns the input. Every key gives a string of the same length.
  /// </summary>
  public static string DecodeName(int key)
  {
    char[] charArray = "Âãåê".ToCharArray();
    int index = charArray.Length;
    while ((index -= 1) >= 0)
      charArray[index] = (char) ((uint) charArray[index] ^ 147U ^ (uint) key);
    return new string(charArray);
  }

  /// <summary>
  /// Loads every entry once, on first use, and keeps them for the life of the process.
  /// </summary>
  private sealed class Table
  {
    /// <summary>
    /// Static field initializers run in textual order. The decoder must be declared before
    /// Instance, or the constructor would call a null delegate.
    /// </summary>
    private static readonly EmbeddedStrings.NameDecoder decoder = new EmbeddedStrings.NameDecoder(EmbeddedStrings.DecodeName);
    public static readonly EmbeddedStrings.Table Instance = new EmbeddedStrings.Table();
    private Dictionary<int, string> strings;

    private Table()
    {
      // If no resource has that name, the stream is null and construction fails. Every later Get
      // call then throws TypeInitializationException.
      Stream manifestResourceStream = kfkkesc.zkqothvv(Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedStrings.Table.decoder(0)));
      long length = manifestResourceStream.Length;
      BinaryReader binaryReader = new BinaryReader(manifestResourceStream);
      this.strings = new Dictionary<int, string>();
      while (manifestResourceStream.Position < length)
        this.strings.Add(((int) manifestResourceStream.Position + 17) ^ 38017, binaryReader.ReadString());
    }

    public string Lookup(int id)
    {
      // An id that is not present throws KeyNotFoundException. No default value is returned.
      return this.strings[id];
    }
  }

  private delegate string NameDecoder(int key);
}
