/*
 * Runs a client-side handshake with a named security package through native calls and produces one
 * outgoing token per round. Initialize must come first: it reads the package's maximum token size,
 * allocates a reusable output buffer of that size and, unless the credentials are blank, marshals
 * a user/domain/password identity. GetNextToken acquires a credentials handle, creates the context
 * on its first call and continues it on later calls, then sets ContinueNeeded from the returned
 * status. Release frees the buffers, handles and identity strings.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using EASendMail;

internal sealed class SspiAuthenticator
{
    // Fields
    private IntPtr outputBuffer = IntPtr.Zero;
    private bool contextInitialized;
    private bool credentialsAcquired;
    private bool contextAllocated;
    private string packageName = "";
    private IntPtr expiry = IntPtr.Zero;
    private IntPtr identityPtr = IntPtr.Zero;
    private zhdrvvqi.zwghorox credentialsHandle;
    private zhdrvvqi.zwghorox contextHandle;
    private uint maxTokenSize;
    private zhdrvvqi.zwghorou identity;
    private bool continueNeeded;

    /// <summary>
    /// GetNextToken relies on outputBuffer, maxTokenSize and identityPtr, which are set here. A
    /// non-success status from the package query raises Win32Exception with that code.
    /// </summary>
    public void Initialize(string packageName, string userName, string password)
    {
        this.packageName = packageName;
        IntPtr packageInfo = IntPtr.Zero;
        int status = zhdrvvqi.zljadwfm(this.packageName, ref packageInfo);
        if (status != (int)zhdrvvqi.zqrlykuf)
        {
            throw new Win32Exception(status);
        }
        zhdrvvqi.zwghoron info = (zhdrvvqi.zwghoron)Marshal.PtrToStructure(packageInfo, typeof(zhdrvvqi.zwghoron));
        zhdrvvqi.zljadwfn(packageInfo);
        uint tokenSize = info.zomenpyt;
        // This buffer lasts as long as the object and is reused by every GetNextToken call.
        // Release frees it.
        this.outputBuffer = Marshal.AllocHGlobal((int)tokenSize + 1);
        this.maxTokenSize = tokenSize;
        this.SetIdentity(userName, password);
    }

    private void SetIdentity(string userName, string password)
    {
        // If both values match the fixed string, or both are empty, identityPtr stays zero and
        // credentials are acquired with no explicit identity.
        if ((string.Compare(userName, zhdrvvqk.zowyhdpz(0x5bb9), true) == 0) && (string.Compare(password, zhdrvvqk.zowyhdpz(0x5bb9), true) == 0))
        {
            return;
        }
        if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(password))
        {
            return;
        }
        this.identity.zpervirp = (uint)zhdrvvqi.zqrlykvf;
        string user = userName;
        string domain = "";
        // A separator from the listed characters is looked for first and has the domain before
        // it; '@' is used only when none is present and has the user before it.
        int index = userName.IndexOfAny(zhdrvvqk.zowyhdpz(0x5b97).ToCharArray());
        if (index != -1)
        {
            domain = userName.Substring(0, index).Trim();
            user = userName.Substring(index + 1).Trim();
        }
        else if ((index = userName.IndexOf('@')) != -1)
        {
            // For "user@domain" this gives user "user" and domain "domain", each trimmed.
            user = userName.Substring(0, index).Trim();
            domain = userName.Substring(index + 1).Trim();
        }
        this.identity.zpervirj = Marshal.StringToBSTR(user);
        // Lengths are character counts. An empty domain is stored as a zero pointer with length
        // zero.
        this.identity.zpervirk = (uint)user.Length;
        this.identity.zpervirl = (domain.Length != 0) ? Marshal.StringToBSTR(domain) : IntPtr.Zero;
        this.identity.zpervirm = (uint)domain.Length;
        this.identity.zpervirn = Marshal.StringToBSTR(password);
        this.identity.zperviro = (uint)password.Length;
        // The struct is copied to unmanaged memory for the credentials call. The BSTRs it points
        // to stay referenced from identity, so Release can free them.
        this.identityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zhdrvvqi.zwghorou)));
        Marshal.StructureToPtr(this.identity, this.identityPtr, false);
    }

    private void AcquireCredentials()
    {
        // This returns early once a context exists, so the credentials handle and expiry block are
        // set up before the first context call and are not renewed afterwards.
        if (this.contextInitialized)
        {
            return;
        }
        this.expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zhdrvvqi.zwghoroy)) * 2);
        int status = zhdrvvqi.zljadwfo(null, this.packageName, zhdrvvqi.zqrlykto, IntPtr.Zero, this.identityPtr, IntPtr.Zero, IntPtr.Zero, ref this.credentialsHandle, this.expiry);
        if (status < 0)
        {
            throw new Win32Exception(status);
        }
        this.credentialsAcquired = true;
    }

    /// <summary>
    /// Returns the next token to send. The first call starts the context without any input
    /// descriptor, and later calls continue it with inputToken. A null or empty inputToken sends no
    /// input descriptor.
    /// </summary>
    public byte[] GetNextToken(byte[] inputToken)
    {
        this.AcquireCredentials();
        uint contextAttributes = 0u;
        uint contextRequirements = 0u;
        int status = 0;
        IntPtr inputDescriptor = IntPtr.Zero;
        IntPtr outputDescriptor = IntPtr.Zero;
        IntPtr inputData = IntPtr.Zero;
        byte[] token;
        try
        {
            if (inputToken != null && inputToken.Length != 0)
            {
                inputData = Marshal.AllocHGlobal(inputToken.Length + 1);
                Marshal.Copy(inputToken, 0, inputData, inputToken.Length);
                zhdrvvqh inputBuffers = new zhdrvvqh();
                inputBuffers.zphdtlux(new zhdrvvqi.zwghorov { zrtquyec = (uint)inputToken.Length, zrtquyed = zhdrvvqi.zqrlykva, zrtquyee = inputData });
                inputDescriptor = inputBuffers.zphdtluz(0u);
            }
            zhdrvvqh outputBuffers = new zhdrvvqh();
            // The output buffer advertises maxTokenSize bytes in the shared outputBuffer. The
            // native call writes the token there and updates the length that is read back below.
            zhdrvvqi.zwghorov buffer = new zhdrvvqi.zwghorov { zrtquyec = this.maxTokenSize, zrtquyed = zhdrvvqi.zqrlykva, zrtquyee = this.outputBuffer };
            outputBuffers.zphdtlux(buffer);
            outputDescriptor = outputBuffers.zphdtluz(0u);
            if (this.contextInitialized)
            {
                status = zhdrvvqi.zljadwft(ref this.credentialsHandle, ref this.contextHandle, IntPtr.Zero, contextRequirements, 0u, zhdrvvqi.zqrlykuw, inputDescriptor, 0u, ref this.contextHandle, outputDescriptor, ref contextAttributes, this.expiry);
            }
            else
            {
                status = zhdrvvqi.zljadwfs(ref this.credentialsHandle, IntPtr.Zero, IntPtr.Zero, contextRequirements, 0u, zhdrvvqi.zqrlykuw, IntPtr.Zero, 0u, ref this.contextHandle, outputDescriptor, ref contextAttributes, this.expiry);
            }
            if (status < 0)
            {
                throw new Win32Exception(status);
            }
            this.contextAllocated = true;
            // These two statuses need a completion call on the context and the output descriptor
            // before the token is read.
            if ((status == (int)zhdrvvqi.zqrlykuj) || (status == (int)zhdrvvqi.zqrlykui))
            {
                int completeStatus = zhdrvvqi.zljadwfu(ref this.contextHandle, outputDescriptor);
                if (completeStatus < 0)
                {
                    throw new Win32Exception(completeStatus);
                }
            }
            // The descriptor is read again from unmanaged memory to get the length actually
            // written, which can be smaller than maxTokenSize.
            zhdrvvqi.zwghorow descriptor = (zhdrvvqi.zwghorow)Marshal.PtrToStructure(outputDescriptor, typeof(zhdrvvqi.zwghorow));
            buffer = (zhdrvvqi.zwghorov)Marshal.PtrToStructure(descriptor.zysogpgj, typeof(zhdrvvqi.zwghorov));
            if (!this.contextInitialized)
            {
                this.contextInitialized = true;
            }
            // Only the statuses zqrlykuh and zqrlykui end the handshake. Any other non-negative
            // status, zqrlykuj included, means another round is expected.
            this.ContinueNeeded = (status != (int)zhdrvvqi.zqrlykuh) && (status != (int)zhdrvvqi.zqrlykui);
            token = new byte[(int)buffer.zrtquyec];
            // The token is copied out because outputBuffer is overwritten on the next call.
            Marshal.Copy(this.outputBuffer, token, 0, token.Length);
        }
        finally
        {
            // The descriptors and the input copy are freed even when a call throws. outputBuffer
            // is not freed here, since the instance owns it until Release.
            if (inputDescriptor != IntPtr.Zero)
            {
                zhdrvvqh.zphdtlvc(ref inputDescriptor);
            }
            if (outputDescriptor != IntPtr.Zero)
            {
                zhdrvvqh.zphdtlvc(ref outputDescriptor);
            }
            if (inputData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inputData);
            }
        }
        return token;
    }

    /// <summary>
    /// Each step checks its pointer or flag and resets it afterwards, so a second Release frees
    /// nothing twice.
    /// </summary>
    public void Release()
    {
        if (this.identityPtr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(this.identityPtr);
            this.identityPtr = IntPtr.Zero;
        }
        if (this.outputBuffer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(this.outputBuffer);
            this.outputBuffer = IntPtr.Zero;
        }
        if (this.expiry != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(this.expiry);
            this.expiry = IntPtr.Zero;
        }
        if (this.contextAllocated)
        {
            zhdrvvqi.zljadwfv(ref this.contextHandle);
            this.contextAllocated = false;
        }
        if (this.credentialsAcquired)
        {
            zhdrvvqi.zljadwfw(ref this.credentialsHandle);
            this.credentialsAcquired = false;
        }
        // The BSTR fields are cleared, so calling Release twice does not free them again.
        if (this.identity.zpervirj != IntPtr.Zero)
        {
            Marshal.FreeBSTR(this.identity.zpervirj);
            this.identity.zpervirj = IntPtr.Zero;
        }
        if (this.identity.zpervirl != IntPtr.Zero)
        {
            Marshal.FreeBSTR(this.identity.zpervirl);
            this.identity.zpervirl = IntPtr.Zero;
        }
        if (this.identity.zpervirn != IntPtr.Zero)
        {
            Marshal.FreeBSTR(this.identity.zpervirn);
            this.identity.zpervirn = IntPtr.Zero;
        }
    }

    public bool ContinueNeeded
    {
        get
        {
            return this.continueNeeded;
        }
        private set
        {
            this.continueNeeded = value;
        }
    }
}
