/*
 * Drives a Windows SSPI client handshake for a named security package and turns each server
 * challenge into the next outgoing token. Initialize must come first: it reads the package's
 * maximum token size, allocates one reusable native output buffer and may build an explicit
 * identity. Each NextToken call then acquires an outbound credential handle on first use and calls
 * InitializeSecurityContext with or without the previous context and challenge. It copies out the
 * token it produced and sets Completed once no further round is required. Release frees the native
 * allocations and handles.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EASendMail;

// The secur32 declarations this class calls, under their name in this build.
using NativeMethods = NTLMApi;

internal sealed class SspiClient
{
    /// <summary>
    /// Native buffer that every InitializeSecurityContext call writes its output token into; it is
    /// allocated once, one byte larger than the package maximum.
    /// </summary>
    private IntPtr tokenBuffer = IntPtr.Zero;
    /// <summary>
    /// Set after the first successful NextToken; it skips credential acquisition and switches later
    /// calls to continue the existing context.
    /// </summary>
    private bool contextStarted;
    /// <summary>
    /// This flag and contextCreated record which SSPI handles exist, so Release frees only those
    /// that were obtained.
    /// </summary>
    private bool credentialsAcquired;
    private bool contextCreated;
    private string packageName = "";
    private NativeMethods.SecHandle credentialHandle;
    private NativeMethods.SecHandle contextHandle;
    /// <summary>
    /// The package's cbMaxToken, used as the output buffer capacity on every call.
    /// </summary>
    private uint maxTokenSize;
    private IntPtr expiry = IntPtr.Zero;
    /// <summary>
    /// Its string fields are BSTRs owned by this instance and freed in Release.
    /// </summary>
    private NativeMethods.SecWinntAuthIdentity identity;
    /// <summary>
    /// Stays zero when no explicit identity is set, which makes AcquireCredentialsHandle use the
    /// current logon's credentials.
    /// </summary>
    private IntPtr identityPtr = IntPtr.Zero;
    private bool completed;

    public void Initialize(string package, string user, string password)
    {
        this.packageName = package;
        IntPtr packageInfo = IntPtr.Zero;
        int status = 0;
        // Any status other than SEC_E_OK aborts with a Win32Exception carrying that code.
        status = NativeMethods.QuerySecurityPackageInfo(this.packageName, ref packageInfo);
        if (status != NativeMethods.SEC_E_OK)
            throw new Win32Exception(status);
        NativeMethods.SecPkgInfo info = (NativeMethods.SecPkgInfo)Marshal.PtrToStructure(packageInfo, typeof(NativeMethods.SecPkgInfo));
        // The info block belongs to SSPI, so only cbMaxToken is kept after copying it out and
        // freeing the block.
        NativeMethods.FreeContextBuffer(packageInfo);
        uint maxToken = info.cbMaxToken;
        this.tokenBuffer = Marshal.AllocHGlobal((int)maxToken + 1);
        this.maxTokenSize = maxToken;
        this.SetIdentity(user, password);
    }

    private void SetIdentity(string user, string password)
    {
        // A user and password that are both "NTLM" (case-insensitive), or both empty, leave
        // identityPtr at zero.
        if (string.Compare(user, "NTLM", true) == 0 && string.Compare(password, "NTLM", true) == 0)
            return;
        if (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(password))
            return;
        this.identity.Flags = (uint)NativeMethods.SEC_WINNT_AUTH_IDENTITY_UNICODE;
        string name = user;
        string domain = "";
        // A backslash or slash is checked before '@'. "CORP\al" gives domain "CORP" and name "al",
        // and "al@CORP" gives name "al" and domain "CORP". Without a separator the whole string is
        // the name and the domain is empty.
        int separator = user.IndexOfAny(@"\/".ToCharArray());
        if (separator != -1)
        {
            domain = user.Substring(0, separator).Trim();
            name = user.Substring(separator + 1).Trim();
        }
        else if ((separator = user.IndexOf('@')) != -1)
        {
            name = user.Substring(0, separator).Trim();
            domain = user.Substring(separator + 1).Trim();
        }
        this.identity.User = Marshal.StringToBSTR(name);
        // Lengths are character counts, which matches the Unicode flag set above.
        this.identity.UserLength = (uint)name.Length;
        // An empty domain is passed as a null pointer with length zero.
        this.identity.Domain = domain.Length == 0 ? IntPtr.Zero : Marshal.StringToBSTR(domain);
        this.identity.DomainLength = (uint)domain.Length;
        this.identity.Password = Marshal.StringToBSTR(password);
        this.identity.PasswordLength = (uint)password.Length;
        // AcquireCredentialsHandle takes the structure by pointer, so it is copied to native
        // memory; the BSTRs it points to must stay alive until Release.
        this.identityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.SecWinntAuthIdentity)));
        Marshal.StructureToPtr(this.identity, this.identityPtr, false);
    }

    private void AcquireCredentials()
    {
        // Credentials are acquired only before the first token; later rounds reuse the same
        // handle.
        if (this.contextStarted)
            return;
        this.expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.SecurityInteger)) * 2);
        int status = 0;
        status = NativeMethods.AcquireCredentialsHandle(null, this.packageName, NativeMethods.SECPKG_CRED_OUTBOUND, IntPtr.Zero, this.identityPtr, IntPtr.Zero, IntPtr.Zero, ref this.credentialHandle, this.expiry);
        // SSPI failures are negative codes; non-negative informational statuses pass.
        if (status < 0)
            throw new Win32Exception(status);
        this.credentialsAcquired = true;
    }

    public bool Completed
    {
        get => this.completed;
        private set => this.completed = value;
    }

    public byte[] NextToken(byte[] input)
    {
        this.AcquireCredentials();
        uint contextAttributes = 0U;
        uint contextRequirements = 0U;
        int status = 0;
        IntPtr inputDesc = IntPtr.Zero;
        IntPtr outputDesc = IntPtr.Zero;
        IntPtr inputToken = IntPtr.Zero;
        try
        {
            // A null or empty challenge sends no input descriptor, as on the first round.
            if (input != null && input.Length != 0)
            {
                // The challenge is copied to native memory for the call and freed in the finally
                // block.
                inputToken = Marshal.AllocHGlobal(input.Length + 1);
                Marshal.Copy(input, 0, inputToken, input.Length);
                SspiHandler inputBuilder = new SspiHandler();
                inputBuilder.AddMultiSz(new NativeMethods.SecBuffer()
                {
                    cbBuffer = (uint)input.Length,
                    BufferType = NativeMethods.SECBUFFER_TOKEN,
                    pvBuffer = inputToken
                });
                inputDesc = inputBuilder.NativeMultiSz(NativeMethods.SECBUFFER_VERSION);
            }
            SspiHandler outputBuilder = new SspiHandler();
            NativeMethods.SecBuffer outputBuffer = new NativeMethods.SecBuffer();
            // The full package maximum is offered; InitializeSecurityContext rewrites cbBuffer in
            // the native descriptor with the actual token length.
            outputBuffer.cbBuffer = this.maxTokenSize;
            outputBuffer.BufferType = NativeMethods.SECBUFFER_TOKEN;
            outputBuffer.pvBuffer = this.tokenBuffer;
            outputBuilder.AddMultiSz(outputBuffer);
            outputDesc = outputBuilder.NativeMultiSz(NativeMethods.SECBUFFER_VERSION);
            // Later rounds pass the existing context and the challenge and update the context in
            // place. The first round passes neither and creates contextHandle.
            if (this.contextStarted)
                status = NativeMethods.InitializeSecurityContext(ref this.credentialHandle, ref this.contextHandle, IntPtr.Zero, contextRequirements, 0U, NativeMethods.SECURITY_NATIVE_DREP, inputDesc, 0U, ref this.contextHandle, outputDesc, ref contextAttributes, this.expiry);
            else
                status = NativeMethods.InitializeSecurityContext(ref this.credentialHandle, IntPtr.Zero, IntPtr.Zero, contextRequirements, 0U, NativeMethods.SECURITY_NATIVE_DREP, IntPtr.Zero, 0U, ref this.contextHandle, outputDesc, ref contextAttributes, this.expiry);
            if (status < 0)
                throw new Win32Exception(status);
            // From here on Release must delete the context, even if CompleteAuthToken below fails.
            this.contextCreated = true;
            // These two statuses require CompleteAuthToken on the output before the token is sent.
            if (status == (int)NativeMethods.SEC_I_COMPLETE_NEEDED || status == (int)NativeMethods.SEC_I_COMPLETE_AND_CONTINUE)
            {
                int completeStatus = NativeMethods.CompleteAuthToken(ref this.contextHandle, outputDesc);
                if (completeStatus < 0)
                    throw new Win32Exception(completeStatus);
            }
            // The local outputBuffer is only a copy, so the length SSPI wrote is read back from
            // the native descriptor.
            NativeMethods.SecBufferDesc descriptor = (NativeMethods.SecBufferDesc)Marshal.PtrToStructure(outputDesc, typeof(NativeMethods.SecBufferDesc));
            outputBuffer = (NativeMethods.SecBuffer)Marshal.PtrToStructure(descriptor.pBuffers, typeof(NativeMethods.SecBuffer));
            if (!this.contextStarted)
                this.contextStarted = true;
            // Completed stays false while the package asks for another round (CONTINUE_NEEDED or
            // COMPLETE_AND_CONTINUE); any other success status ends the exchange.
            this.Completed = status != (int)NativeMethods.SEC_I_CONTINUE_NEEDED && !(status == (int)NativeMethods.SEC_I_COMPLETE_AND_CONTINUE);
            // Only cbBuffer bytes are copied out, so a zero-length output yields an empty array.
            byte[] token = new byte[(int)outputBuffer.cbBuffer];
            Marshal.Copy(this.tokenBuffer, token, 0, token.Length);
            return token;
        }
        finally
        {
            // The descriptors and the input token are freed whether the call returned or threw.
            if (inputDesc != IntPtr.Zero)
                SspiHandler.FreeUnmangedData(ref inputDesc);
            if (outputDesc != IntPtr.Zero)
                SspiHandler.FreeUnmangedData(ref outputDesc);
            if (inputToken != IntPtr.Zero)
                Marshal.FreeHGlobal(inputToken);
        }
    }

    /// <summary>
    /// Each resource is checked before it is freed, and each pointer is zeroed and each flag
    /// cleared afterwards. A repeated call therefore frees nothing twice, and a call after a
    /// partial Initialize releases only what exists.
    /// </summary>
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
        // The context and credential handles are deleted only if they were obtained.
        if (this.contextCreated)
        {
            NativeMethods.DeleteSecurityContext(ref this.contextHandle);
            this.contextCreated = false;
        }
        if (this.credentialsAcquired)
        {
            NativeMethods.FreeCredentialsHandle(ref this.credentialHandle);
            this.credentialsAcquired = false;
        }
        // Freeing identityPtr above releases only the copied structure and not the strings it
        // points to, so each BSTR is freed here.
        if (this.identity.User != IntPtr.Zero)
        {
            Marshal.FreeBSTR(this.identity.User);
            this.identity.User = IntPtr.Zero;
        }
        if (this.identity.Domain != IntPtr.Zero)
        {
            Marshal.FreeBSTR(this.identity.Domain);
            this.identity.Domain = IntPtr.Zero;
        }
        if (!(this.identity.Password != IntPtr.Zero))
            return;
        Marshal.FreeBSTR(this.identity.Password);
        this.identity.Password = IntPtr.Zero;
    }
}
