/*
 * Wraps a Windows SSPI client security context through SspiNative calls. Initialize must run
 * first: it sizes an unmanaged output buffer from the package's maximum token size and marshals
 * the credentials. Each NextToken call acquires a credentials handle if no context exists yet,
 * feeds the peer's token into InitializeSecurityContext, returns the outgoing token and updates
 * IsComplete. The buffers, identity strings and both handles belong to this object until Release
 * frees them. Release resets every pointer and flag it frees, so calling it again skips anything
 * already freed.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

internal sealed class SspiContext
{
  private string packageName = "";
  /// <summary>
  /// Unmanaged output area reused by every NextToken call. It is allocated in Initialize and freed
  /// in Release.
  /// </summary>
  private IntPtr tokenBuffer = IntPtr.Zero;
  private IntPtr expiry = IntPtr.Zero;
  /// <summary>
  /// Stays IntPtr.Zero when SetIdentity returns early. AcquireCredentialsHandle then gets no
  /// explicit identity, which SSPI treats as a request for the caller's current logon credentials.
  /// </summary>
  private IntPtr identityPtr = IntPtr.Zero;
  /// <summary>
  /// contextInitialized becomes true after the first successful token. credentialsAcquired and
  /// contextCreated record which native handles Release must free.
  /// </summary>
  private bool contextInitialized;
  private bool credentialsAcquired;
  private bool contextCreated;
  private SspiNative.SecHandle credentialHandle;
  private SspiNative.SecHandle contextHandle;
  private uint maxTokenSize;
  private SspiNative.AuthIdentity identity;
  private bool isComplete;

  public SspiContext()
  {
  }

  public void Initialize(string package, string user, string password)
  {
    this.packageName = package;
    IntPtr packageInfo = IntPtr.Zero;
    // A status other than OK aborts before any memory is allocated.
    int num = SspiNative.QuerySecurityPackageInfo(this.packageName, ref packageInfo);
    if (num != SspiNative.SEC_E_OK)
      throw new Win32Exception(num);
    // The package info is read only to get MaxToken, and its native buffer is freed as soon as the
    // struct has been copied out.
    SspiNative.SecPkgInfo structure = (SspiNative.SecPkgInfo) Marshal.PtrToStructure(packageInfo, typeof (SspiNative.SecPkgInfo));
    SspiNative.FreeContextBuffer(packageInfo);
    uint maxToken = structure.MaxToken;
    // The buffer has one byte more than MaxToken, but NextToken tells SSPI it holds only
    // maxTokenSize bytes.
    this.tokenBuffer = Marshal.AllocHGlobal((int) maxToken + 1);
    this.SetIdentity(user, password);
    this.maxTokenSize = maxToken;
  }

  private void SetIdentity(string user, string password)
  {
    // If both values match the same table entry (ignoring case), or both are empty, the identity
    // is left unset.
    if (string.Compare(user, StringTable.Get(13690), true) == 0 && string.Compare(password, StringTable.Get(13690), true) == 0 || string.IsNullOrEmpty(user) && string.IsNullOrEmpty(password))
      return;
    this.identity.Flags = SspiNative.SEC_WINNT_AUTH_IDENTITY_UNICODE;
    // A separator from the table splits the input into domain and user; for "a@b" without one, the
    // part after '@' becomes the domain.
    int length = user.IndexOfAny(StringTable.Get(13681).ToCharArray());
    string s1;
    string s2;
    if (length != -1)
    {
      s2 = user.Substring(0, length).Trim();
      s1 = user.Substring(length + 1).Trim();
    }
    else
    {
      s1 = user;
      s2 = "";
      length = user.IndexOf('@');
      if (length != -1)
      {
        s1 = user.Substring(0, length).Trim();
        s2 = user.Substring(length + 1).Trim();
      }
    }
    // The lengths are character counts, which matches the Unicode flag set above. Each BSTR
    // pointer is passed as a plain wide-character string.
    this.identity.User = Marshal.StringToBSTR(s1);
    this.identity.UserLength = (uint) s1.Length;
    // An empty domain is passed as a null pointer, not as an empty string.
    this.identity.Domain = s2.Length != 0 ? Marshal.StringToBSTR(s2) : IntPtr.Zero;
    this.identity.Password = Marshal.StringToBSTR(password);
    this.identity.DomainLength = (uint) s2.Length;
    this.identity.PasswordLength = (uint) password.Length;
    // The struct is copied to unmanaged memory because AcquireCredentialsHandle takes the identity
    // by pointer. The BSTRs it refers to stay in identity so that Release can free them.
    this.identityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof (SspiNative.AuthIdentity)));
    Marshal.StructureToPtr((object) this.identity, this.identityPtr, false);
  }

  private void AcquireCredentials()
  {
    // The credentials are acquired on every call until a first NextToken succeeds; after that the
    // existing handle is reused.
    if (this.contextInitialized)
      return;
    this.expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof (SspiNative.SecTimeStamp)) * 2);
    int num = SspiNative.AcquireCredentialsHandle(null, this.packageName, SspiNative.SECPKG_CRED_OUTBOUND, IntPtr.Zero, this.identityPtr, IntPtr.Zero, IntPtr.Zero, ref this.credentialHandle, this.expiry);
    // Any negative status is a failure, while non-negative informational codes are accepted.
    if (num < 0)
      throw new Win32Exception(num);
    this.credentialsAcquired = true;
  }

  public bool IsComplete
  {
    get => this.isComplete;
    private set => this.isComplete = value;
  }

  public byte[] NextToken(byte[] input)
  {
    uint contextAttributes = 0;
    IntPtr inputBuffer = IntPtr.Zero;
    IntPtr inputDesc = IntPtr.Zero;
    IntPtr outputDesc = IntPtr.Zero;
    this.AcquireCredentials();
    try
    {
      // A null or empty input produces no input descriptor. The token is copied into unmanaged
      // memory so that native code never sees the managed array.
      if (input != null && input.Length != 0)
      {
        inputBuffer = Marshal.AllocHGlobal(input.Length + 1);
        Marshal.Copy(input, 0, inputBuffer, input.Length);
        SecBufferDescBuilder inputList = new SecBufferDescBuilder();
        SspiNative.SecBuffer Input = new SspiNative.SecBuffer()
        {
          BufferSize = (uint) input.Length,
          BufferType = SspiNative.SECBUFFER_TOKEN,
          BufferPtr = inputBuffer
        };
        inputList.Add(Input);
        inputDesc = inputList.Allocate(0U);
      }
      SecBufferDescBuilder outputList = new SecBufferDescBuilder();
      SspiNative.SecBuffer Input1 = new SspiNative.SecBuffer()
      {
        BufferSize = this.maxTokenSize,
        BufferType = SspiNative.SECBUFFER_TOKEN,
        BufferPtr = this.tokenBuffer
      };
      outputList.Add(Input1);
      outputDesc = outputList.Allocate(0U);
      // The first call uses InitializeSecurityContextFirst with no existing context and no input.
      // Later calls pass the current context handle as both input and output, together with the
      // peer's token.
      int num = this.contextInitialized ? SspiNative.InitializeSecurityContext(ref this.credentialHandle, ref this.contextHandle, IntPtr.Zero, 0U, 0U, SspiNative.SECURITY_NATIVE_DREP, inputDesc, 0U, ref this.contextHandle, outputDesc, ref contextAttributes, this.expiry) : SspiNative.InitializeSecurityContextFirst(ref this.credentialHandle, IntPtr.Zero, IntPtr.Zero, 0U, 0U, SspiNative.SECURITY_NATIVE_DREP, IntPtr.Zero, 0U, ref this.contextHandle, outputDesc, ref contextAttributes, this.expiry);
      if (num < 0)
        throw new Win32Exception(num);
      this.contextCreated = true;
      // These two statuses require CompleteAuthToken to be run on the output buffer before the
      // token is sent.
      if (num == (int) SspiNative.SEC_I_COMPLETE_NEEDED || num == (int) SspiNative.SEC_I_COMPLETE_AND_CONTINUE)
      {
        int completeStatus = SspiNative.CompleteAuthToken(ref this.contextHandle, outputDesc);
        if (completeStatus < 0)
          throw new Win32Exception(completeStatus);
      }
      // SSPI rewrites the output SecBuffer's size to the length of the token it actually produced,
      // so the size is read back from the descriptor instead of using maxTokenSize.
      Input1 = (SspiNative.SecBuffer) Marshal.PtrToStructure(((SspiNative.SecBufferDesc) Marshal.PtrToStructure(outputDesc, typeof (SspiNative.SecBufferDesc))).Buffers, typeof (SspiNative.SecBuffer));
      if (!this.contextInitialized)
        this.contextInitialized = true;
      // Only SEC_I_CONTINUE_NEEDED and SEC_I_COMPLETE_AND_CONTINUE mean more rounds follow. Any
      // other non-negative status marks the handshake finished.
      this.IsComplete = num != (int) SspiNative.SEC_I_CONTINUE_NEEDED && num != (int) SspiNative.SEC_I_COMPLETE_AND_CONTINUE;
      byte[] destination;
      // The token is copied out of the shared buffer, so the returned array stays valid after the
      // next call overwrites that buffer.
      Marshal.Copy(this.tokenBuffer, destination = new byte[(int) Input1.BufferSize], 0, destination.Length);
      return destination;
    }
    finally
    {
      // The descriptors and the input copy belong to this call and are freed even when it fails.
      // tokenBuffer is kept because later calls reuse it.
      if (inputDesc != IntPtr.Zero)
        SecBufferDescBuilder.Free(ref inputDesc);
      if (outputDesc != IntPtr.Zero)
        SecBufferDescBuilder.Free(ref outputDesc);
      if (inputBuffer != IntPtr.Zero)
        Marshal.FreeHGlobal(inputBuffer);
    }
  }

  public void Release()
  {
    if (this.identityPtr != IntPtr.Zero)
    {
      Marshal.FreeHGlobal(this.identityPtr);
      this.identityPtr = IntPtr.Zero;
    }
    if (this.tokenBuffer != IntPtr.Zero)
    {
      Marshal.FreeHGlobal(this.tokenBuffer);
      this.tokenBuffer = IntPtr.Zero;
    }
    if (this.expiry != IntPtr.Zero)
    {
      Marshal.FreeHGlobal(this.expiry);
      this.expiry = IntPtr.Zero;
    }
    // Each native handle is released only if its flag shows it was obtained.
    if (this.contextCreated)
    {
      SspiNative.DeleteSecurityContext(ref this.contextHandle);
      this.contextCreated = false;
    }
    if (this.credentialsAcquired)
    {
      SspiNative.FreeCredentialsHandle(ref this.credentialHandle);
      this.credentialsAcquired = false;
    }
    // The identity BSTRs were allocated in SetIdentity. Zeroing the pointers afterwards keeps a
    // second Release from freeing them again.
    if (this.identity.User != IntPtr.Zero)
      Marshal.FreeBSTR(this.identity.User);
    if (this.identity.Domain != IntPtr.Zero)
      Marshal.FreeBSTR(this.identity.Domain);
    if (this.identity.Password != IntPtr.Zero)
      Marshal.FreeBSTR(this.identity.Password);
    this.identity.User = this.identity.Domain = this.identity.Password = IntPtr.Zero;
  }
}
