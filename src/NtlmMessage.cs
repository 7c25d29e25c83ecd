/*
 * Drives the client side of an SSPI authentication handshake for a named security package, turning
 * each token received from the server into the next token to send. GetPackage must be called
 * first: it looks up the package's maximum token size, allocates a reusable output buffer of that
 * size and, through SetAuthenticate, builds an explicit identity from the user name and password.
 * GetOutBlob is then called repeatedly, first with no input and afterwards with each server reply.
 * The first call acquires the credential handle and creates the context, later calls continue it,
 * and Completed reports when no more round trips are needed. Dispose releases the buffers, the
 * BSTR strings, the context and the credential handle.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

internal sealed class NtlmMessage
{
    private const int SEC_E_OK = 0;
    private const int SEC_I_CONTINUE_NEEDED = 0x00090312;
    private const int SEC_I_COMPLETE_NEEDED = 0x00090313;
    private const int SEC_I_COMPLETE_AND_CONTINUE = 0x00090314;
    private const uint SECPKG_CRED_OUTBOUND = 2u;
    private const uint SECBUFFER_TOKEN = 2u;
    private const uint SECURITY_NATIVE_DREP = 0x10u;
    private const uint SEC_WINNT_AUTH_IDENTITY_UNICODE = 2u;

    /// <summary>
    /// Set after the first successful InitializeSecurityContext call. It selects the continuation
    /// form of that call and makes AcquireCreds return early, so credentials are acquired only
    /// once.
    /// </summary>
    private bool m_hasRemoteContext;
    private bool m_hasCredHandle;
    private bool m_hasLocalContext;
    private Win32.SecHandle m_credHandle;
    private Win32.SecHandle m_localContext;
    private uint m_maxTokenSize;
    private Win32.SEC_WINNT_AUTH_IDENTITY m_identity;
    private bool m_completed;
    /// <summary>
    /// Output token buffer of m_maxTokenSize bytes, allocated by GetPackage and reused by every
    /// GetOutBlob call, so its contents are overwritten each round.
    /// </summary>
    private IntPtr m_localBlobPtr = System.IntPtr.Zero;
    private string m_packageName = "";
    private IntPtr m_expiryPtr = System.IntPtr.Zero;
    /// <summary>
    /// Stays Zero when no explicit identity is built, and AcquireCredentialsHandle then receives no
    /// identity data.
    /// </summary>
    private IntPtr m_identityPtr = System.IntPtr.Zero;

    public void GetPackage(string packageName, string userName, string password)
    {
        m_packageName = packageName;

        IntPtr pPackageInfo = IntPtr.Zero;
        int status = 0;

        status = Win32.QuerySecurityPackageInfo(m_packageName, ref pPackageInfo);

        if (status != SEC_E_OK)
        {
            throw new Win32Exception(status);
        }

        // The structure is copied out before FreeContextBuffer releases the package-owned memory,
        // so reading cbMaxToken afterwards is valid.
        Win32.SecPkgInfo structure = (Win32.SecPkgInfo)Marshal.PtrToStructure(pPackageInfo, typeof(Win32.SecPkgInfo));
        Win32.FreeContextBuffer(pPackageInfo);

        uint maxTokenSize = structure.cbMaxToken;

        m_localBlobPtr = Marshal.AllocHGlobal((int)maxTokenSize + 1);
        m_maxTokenSize = maxTokenSize;
        SetAuthenticate(userName, password);
    }

    private void SetAuthenticate(string userName, string password)
    {
        // A user name and password that both equal NTLM in any letter case leave the identity
        // unset, the same as both being empty. With no identity, SSPI uses the caller's logon
        // credentials.
        if (string.Compare(userName, "NTLM", true) == 0 && string.Compare(password, "NTLM", true) == 0)
        {
            return;
        }

        if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(password))
        {
            return;
        }

        m_identity.Flags = SEC_WINNT_AUTH_IDENTITY_UNICODE;

        string user = userName;
        string domain = "";

        // A backslash or slash is checked before @. CORP\admin gives domain CORP and user admin,
        // admin@CORP gives user admin and domain CORP, and CORP\admin@x splits at the backslash
        // into CORP and admin@x.
        int index = userName.IndexOfAny("\\/".ToCharArray());

        if (index != -1)
        {
            domain = userName.Substring(0, index).Trim();
            user = userName.Substring(index + 1).Trim();
        }
        else if ((index = userName.IndexOf('@')) != -1)
        {
            user = userName.Substring(0, index).Trim();
            domain = userName.Substring(index + 1).Trim();
        }

        m_identity.User = Marshal.StringToBSTR(user);
        m_identity.UserLength = (uint)user.Length;
        // An empty domain is passed as a null pointer with length zero; all three lengths are
        // string lengths in characters, matching the Unicode flag.
        m_identity.Domain = (domain.Length == 0) ? System.IntPtr.Zero : Marshal.StringToBSTR(domain);
        m_identity.DomainLength = (uint)domain.Length;
        m_identity.Password = Marshal.StringToBSTR(password);
        m_identity.PasswordLength = (uint)password.Length;

        // The identity is copied into unmanaged memory because AcquireCredentialsHandle takes it
        // by pointer; the BSTR pointers inside are shared with m_identity and freed by Dispose.
        m_identityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32.SEC_WINNT_AUTH_IDENTITY)));
        Marshal.StructureToPtr(m_identity, m_identityPtr, false);
    }

    private void AcquireCreds()
    {
        if (m_hasRemoteContext)
        {
            return;
        }

        m_expiryPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32.TimeStamp)) * 2);

        int status = 0;

        status = Win32.AcquireCredentialsHandle(null, m_packageName, SECPKG_CRED_OUTBOUND, IntPtr.Zero, m_identityPtr, IntPtr.Zero, IntPtr.Zero, ref m_credHandle, m_expiryPtr);

        // SSPI failures are negative status codes, so nonnegative informational codes pass this
        // check.
        if (status < 0)
        {
            throw new Win32Exception(status);
        }

        m_hasCredHandle = true;
    }

    public bool Completed
    {
        get
        {
            return m_completed;
        }

        private set
        {
            m_completed = value;
        }
    }

    public byte[] GetOutBlob(byte[] buff)
    {
        AcquireCreds();

        uint contextAttr = 0u;
        int status = 0;
        IntPtr outBufferPtr = IntPtr.Zero;
        uint contextReq = 0u;
        IntPtr inBufferPtr = IntPtr.Zero;
        IntPtr inTokenPtr = IntPtr.Zero;
        byte[] result;

        try
        {
            // A null or empty token builds no input descriptor, leaving inBufferPtr Zero.
            if (buff != null && buff.Length != 0)
            {
                inTokenPtr = Marshal.AllocHGlobal(buff.Length + 1);
                Marshal.Copy(buff, 0, inTokenPtr, buff.Length);
                SecurityBuffer securityBuffer = new SecurityBuffer();
                securityBuffer.SetBufferType(new Win32.SecBuffer
                {
                    cbBuffer = (uint)buff.Length,
                    BufferType = SECBUFFER_TOKEN,
                    pvBuffer = inTokenPtr
                });

                inBufferPtr = securityBuffer.ToPtr(0u);
            }

            SecurityBuffer securityBuffer2 = new SecurityBuffer();
            Win32.SecBuffer structure = new Win32.SecBuffer
            {
                cbBuffer = m_maxTokenSize,
                BufferType = SECBUFFER_TOKEN,
                pvBuffer = m_localBlobPtr
            };

            securityBuffer2.SetBufferType(structure);

            outBufferPtr = securityBuffer2.ToPtr(0u);

            // Later rounds pass m_localContext as both the existing and the new context, so the
            // package updates it in place. The first round passes no existing context and no
            // input.
            if (m_hasRemoteContext)
            {
                status = Win32.InitializeSecurityContext(ref m_credHandle, ref m_localContext, IntPtr.Zero, contextReq, 0u, SECURITY_NATIVE_DREP, inBufferPtr, 0u, ref m_localContext, outBufferPtr, ref contextAttr, m_expiryPtr);
            }
            else
            {
                status = Win32.InitializeSecurityContext(ref m_credHandle, IntPtr.Zero, IntPtr.Zero, contextReq, 0u, SECURITY_NATIVE_DREP, IntPtr.Zero, 0u, ref m_localContext, outBufferPtr, ref contextAttr, m_expiryPtr);
            }

            if (status < 0)
            {
                throw new Win32Exception(status);
            }

            m_hasLocalContext = true;

            // These statuses mean the token must be finished with CompleteAuthToken before it is
            // sent. The status it returns is checked on its own, so the completion test below
            // still sees the original one.
            if (status == SEC_I_COMPLETE_NEEDED || status == SEC_I_COMPLETE_AND_CONTINUE)
            {
                int completeStatus = Win32.CompleteAuthToken(ref m_localContext, outBufferPtr);

                if (completeStatus < 0)
                {
                    throw new Win32Exception(completeStatus);
                }
            }

            // Reads the output buffer back through the descriptor because the package rewrites
            // cbBuffer with the actual token length; the bytes themselves sit in m_localBlobPtr.
            structure = (Win32.SecBuffer)Marshal.PtrToStructure(((Win32.SecBufferDesc)Marshal.PtrToStructure(outBufferPtr, typeof(Win32.SecBufferDesc))).pBuffers, typeof(Win32.SecBuffer));

            if (!m_hasRemoteContext)
            {
                m_hasRemoteContext = true;
            }

            // SEC_E_OK and SEC_I_COMPLETE_NEEDED finish the handshake, while the two continue
            // statuses mean another server token is expected.
            Completed = (status != SEC_I_CONTINUE_NEEDED && status != SEC_I_COMPLETE_AND_CONTINUE);

            // The token is copied into a managed array because the next call reuses
            // m_localBlobPtr.
            byte[] array = new byte[(int)structure.cbBuffer];
            Marshal.Copy(m_localBlobPtr, array, 0, array.Length);
            result = array;
        }
        finally
        {
            // Runs on success and on exceptions, releasing only this call's descriptors and input
            // copy; the shared output buffer stays for the next round.
            if (inBufferPtr != System.IntPtr.Zero)
            {
                SecurityBuffer.Free(ref inBufferPtr);
            }

            if (outBufferPtr != System.IntPtr.Zero)
            {
                SecurityBuffer.Free(ref outBufferPtr);
            }

            if (inTokenPtr != System.IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inTokenPtr);
            }
        }

        return result;
    }

    /// <summary>
    /// Each pointer or handle is reset after release, so a second Dispose call does nothing. The
    /// context is deleted before the credential handle it was created from.
    /// </summary>
    public void Dispose()
    {
        if (m_identityPtr != System.IntPtr.Zero)
        {
            Marshal.FreeHGlobal(m_identityPtr);
            m_identityPtr = System.IntPtr.Zero;
        }

        if (m_localBlobPtr != System.IntPtr.Zero)
        {
            Marshal.FreeHGlobal(m_localBlobPtr);
            m_localBlobPtr = System.IntPtr.Zero;
        }

        if (m_expiryPtr != System.IntPtr.Zero)
        {
            Marshal.FreeHGlobal(m_expiryPtr);
            m_expiryPtr = System.IntPtr.Zero;
        }

        if (m_hasLocalContext)
        {
            Win32.DeleteSecurityContext(ref m_localContext);
            m_hasLocalContext = false;
        }

        if (m_hasCredHandle)
        {
            Win32.FreeCredentialsHandle(ref m_credHandle);
            m_hasCredHandle = false;
        }

        // These are the same BSTR pointers referenced from the unmanaged identity block, which was
        // freed above without releasing its strings.
        if (m_identity.User != System.IntPtr.Zero)
        {
            Marshal.FreeBSTR(m_identity.User);
            m_identity.User = System.IntPtr.Zero;
        }

        if (m_identity.Domain != System.IntPtr.Zero)
        {
            Marshal.FreeBSTR(m_identity.Domain);
            m_identity.Domain = System.IntPtr.Zero;
        }

        if (m_identity.Password != System.IntPtr.Zero)
        {
            Marshal.FreeBSTR(m_identity.Password);
            m_identity.Password = System.IntPtr.Zero;
        }
    }
}
