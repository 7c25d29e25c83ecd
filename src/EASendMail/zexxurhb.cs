/*
 * Wraps a native security package, called through zexxurip, that produces authentication tokens
 * from a user identity. zyaaeqim must run first: it reads the package's maximum token size,
 * allocates one output buffer of that size and marshals the identity. Each zyaaeqip call acquires
 * credentials on first use, starts or continues the context with the incoming token, and returns a
 * copy of the output token. zmdnwbpg reports whether the exchange is finished, and zyaaeqiq
 * releases every native handle and allocation afterwards.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EASendMail
{
    internal sealed class zexxurhb
    {
        public zexxurhb() { }

        /// <summary>
        /// Set after the first successful context call. It selects the continue path in zyaaeqip
        /// and also stops AcquireCredentials from running again.
        /// </summary>
        private bool contextInitialized = false;
        private bool credentialsAcquired = false;
        /// <summary>
        /// Set after any non-negative context call, so zyaaeqiq knows there is a context handle to
        /// delete.
        /// </summary>
        private bool contextCreated = false;
        private zexxurip.zvjwdkax credentials = new zexxurip.zvjwdkax();
        private zexxurip.zvjwdkax context = new zexxurip.zvjwdkax();
        /// <summary>
        /// Output area shared by every round. zyaaeqip copies out of it, so arrays it has already
        /// returned stay intact when the area is overwritten.
        /// </summary>
        private IntPtr tokenBuffer = IntPtr.Zero;
        private string packageName = "";
        private IntPtr expiry = IntPtr.Zero;
        private uint maxTokenSize = 0;
        /// <summary>
        /// Stays IntPtr.Zero when SetIdentity returns early, so credentials are then requested with
        /// a zero identity argument.
        /// </summary>
        private IntPtr identityPointer = IntPtr.Zero;
        private zexxurip.zvjwdkau identity = new zexxurip.zvjwdkau();
        private bool completed = false;

        public void zyaaeqim(string package, string user, string password)
        { 
            packageName = package;

            IntPtr packageInfo = IntPtr.Zero;
            int status = 0;
            // A failure status becomes a Win32Exception before anything is allocated.
            status = zexxurip.zirqonxk(packageName, ref packageInfo);
            if (status != zexxurip.zqxxeosk)
            {
                throw new Win32Exception(status);
            }
            zexxurip.zvjwdkan info = (zexxurip.zvjwdkan)Marshal.PtrToStructure(packageInfo, typeof(zexxurip.zvjwdkan));
            // The info structure has already been copied into managed memory, so the native block
            // can be released here before its field is read.
            zexxurip.zirqonxl(packageInfo);

            uint tokenSize = info.zncjdsau;
            // One byte of slack beyond the size given to the native call, which is told only
            // maxTokenSize.
            tokenBuffer = Marshal.AllocHGlobal((int)tokenSize + 1);
            maxTokenSize = tokenSize;

            SetIdentity(user, password);
        }

        private void SetIdentity(string user, string password)
        {
            // If both values match one fixed string case-insensitively, no identity is built and
            // identityPointer stays zero.
            if (String.Compare(user, EASendMail.exxurir.zgmntffc(6260), true) == 0)
            {
                if (String.Compare(password, EASendMail.exxurir.zgmntffc(6260), true) == 0)
                {
                    return;
                }
            }

            // With both values null or empty there is likewise no identity.
            if (String.IsNullOrEmpty(user) && String.IsNullOrEmpty(password))
            {
                return;
            }

            // Splits on the first matching separator character first, then on '@'. Before a
            // separator character is the domain and after it the user; before '@' is the user and
            // after it the domain, both trimmed.
            identity.zwxtjmpx = zexxurip.zqxxeotk;

            int index;
            String userName;
            String domain;
            userName = user;
            domain = "";
            // For example, "user@example" with no separator character gives userName "user" and
            // domain "example". Text with neither kind of separator becomes the whole userName
            // with an empty domain.
            index = user.IndexOfAny((EASendMail.exxurir.zgmntffc(6255)).ToCharArray());
            if (index != -1)
            {
                domain = user.Substring(0, index).Trim();
                userName = user.Substring(index + 1).Trim();
            }
            else if ((index = user.IndexOf('@')) != -1)
            {
                userName = user.Substring(0, index).Trim();
                domain = user.Substring(index + 1).Trim();
            }

            identity.zwxtjmpr = Marshal.StringToBSTR(userName);
            identity.zwxtjmps = (uint)(userName.ToCharArray()).Length;
            // An empty domain is passed as IntPtr.Zero with length 0 rather than as an empty BSTR.
            identity.zwxtjmpt = domain.Length == 0 ? IntPtr.Zero : Marshal.StringToBSTR(domain);
            identity.zwxtjmpu = (uint)(domain.ToCharArray()).Length;
            identity.zwxtjmpv = Marshal.StringToBSTR(password);
            identity.zwxtjmpw = (uint)(password.ToCharArray()).Length;

            // The structure is copied into unmanaged memory. The BSTR pointers inside it are the
            // same values kept in identity, and zyaaeqiq frees them from there.
            identityPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zexxurip.zvjwdkau)));
            Marshal.StructureToPtr(identity, identityPointer, false);
        }

        private void AcquireCredentials()
        {
            // Guarded by contextInitialized, so once the first round succeeds credentials are not
            // requested again.
            if (contextInitialized)
            {
                return;
            }
            {
                // Allocated once here and reused as the expiry output of every context call, then
                // freed in zyaaeqiq.
                expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zexxurip.zvjwdkay)) * 2);
                {
                    int status = zexxurip.zirqonxm(
                        null,
                        packageName,
                        zexxurip.zqxxeort,
                        IntPtr.Zero,
                        identityPointer,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        ref credentials,
                        expiry
                        );

                    // Any non-negative status counts as success, and credentialsAcquired tells
                    // zyaaeqiq to release the handle.
                    if( status >= 0 )
                    {
                        credentialsAcquired = true;
                    }
                    else
                    {
                        throw new Win32Exception(status);
                    }
                }
            }
        }

        /// <summary>
        /// True once a context call returns a status other than zqxxeosm and zqxxeosn. The callers
        /// use it to refuse further rounds.
        /// </summary>
        public bool zmdnwbpg 
        {
            get { return completed; }
            private set{ completed = value; }
        }
        
        public byte[] zyaaeqip( byte[] token)
        {
            byte[] result = null;
            uint contextRequirements = 0;
            uint contextAttributes = 0;
            IntPtr inputBuffer = IntPtr.Zero;
            IntPtr outputBuffer = IntPtr.Zero;
            IntPtr inputData = IntPtr.Zero;
            int status = 0;

            AcquireCredentials();
            {
                status = 0;
                inputBuffer = IntPtr.Zero;
                outputBuffer = IntPtr.Zero;
                contextRequirements = 0;
                contextAttributes = 0;
                inputData = IntPtr.Zero;
                try
                {
                    // A null or empty token sends no input buffer, which is how the first round is
                    // made. Otherwise the bytes are copied into unmanaged memory and wrapped in a
                    // descriptor with a single buffer.
                    if (token != null)
                    {
                        if (token.Length != 0)
                        {
                            inputData = Marshal.AllocHGlobal(token.Length + 1);
                            Marshal.Copy(token, 0, inputData, token.Length);
                            zexxurio inputDescriptor = new zexxurio();
                            
                            inputDescriptor.zijpqybi(new zexxurip.zvjwdkav { zltcyobd = (uint)token.Length, zltcyobe = zexxurip.zqxxeotf, zltcyobf = inputData });
                            inputBuffer = inputDescriptor.zijpqybk(0);
                        }
                    }
                    zexxurio outputDescriptor = new zexxurio();
                    {
                        // Points the output at the shared tokenBuffer with its full capacity. The
                        // length read back after the call gives the real token size.
                        zexxurip.zvjwdkav outputSecBuffer = new zexxurip.zvjwdkav { zltcyobd = maxTokenSize, zltcyobe = zexxurip.zqxxeotf, zltcyobf = tokenBuffer };
                        outputDescriptor.zijpqybi(outputSecBuffer);
                    }
                    outputBuffer = outputDescriptor.zijpqybk(0);

                    // Later rounds pass the existing context both as input and as the updated
                    // output. The first round passes no context and no input token.
                    if( contextInitialized )
                    {
                        status = zexxurip.zirqonxr(ref credentials,
                            ref context,
                            IntPtr.Zero,
                            contextRequirements,
                            0,
                            zexxurip.zqxxeotb,
                            inputBuffer,
                            0,
                            ref context,
                            outputBuffer,
                            ref contextAttributes,
                            expiry);
                    }
                    else
                    {
                        status = zexxurip.zirqonxq(ref credentials,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            contextRequirements,
                            0,
                            zexxurip.zqxxeotb,
                            IntPtr.Zero,
                            0,
                            ref context,
                            outputBuffer,
                            ref contextAttributes,
                            expiry);
                    }

                    if (status < 0)
                    {
                        throw new Win32Exception(status);
                    }
                    // Recorded before the completion step, so zyaaeqiq deletes the context even if
                    // that step throws.
                    contextCreated = true;

                    // For these two statuses the output goes through a further call on the same
                    // buffer, and a negative result from it throws.
                    if (status == zexxurip.zqxxeoso || status == zexxurip.zqxxeosn)
                    {
                        int completeStatus = zexxurip.zirqonxs(ref context, outputBuffer);
                        if (completeStatus < 0)
                        {
                            throw new Win32Exception(completeStatus);
                        }
                    }

                    // Follows the descriptor's buffer pointer to the first buffer to learn how
                    // many bytes were written into tokenBuffer.
                    zexxurip.zvjwdkav resultBuffer = (zexxurip.zvjwdkav)Marshal.PtrToStructure(((zexxurip.zvjwdkaw)Marshal.PtrToStructure(outputBuffer, typeof(zexxurip.zvjwdkaw))).zhqpwlle, typeof(zexxurip.zvjwdkav));
                    if (!contextInitialized)
                    {
                        contextInitialized = true;
                    }

                    // zqxxeosn is in both checks: it triggers the completion call and still leaves
                    // the exchange open.
                    zmdnwbpg = status != zexxurip.zqxxeosm && status != zexxurip.zqxxeosn;

                    result = new byte[resultBuffer.zltcyobd];
                    Marshal.Copy(tokenBuffer, result, 0, result.Length);
                    
                }
                finally
                {
                    // The descriptors and the input copy last one round each and are freed even on
                    // failure. tokenBuffer, credentials and context carry over to the next round.
                    if (inputBuffer != IntPtr.Zero)
                    {
                        zexxurio.zijpqybn(ref inputBuffer);
                    }

                    if (outputBuffer != IntPtr.Zero)
                    {
                        zexxurio.zijpqybn(ref outputBuffer);
                    }

                    if (inputData != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(inputData);
                    }
                }
            }

            return result;
        }
        
        /// <summary>
        /// Frees all native state; each pointer is zeroed after release so a second call skips it.
        /// The identity strings are zeroed too, so calling this twice does not free them twice.
        /// </summary>
        public void zyaaeqiq()
        {

            if (identityPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(identityPointer);
                identityPointer = IntPtr.Zero;
            }

            if (tokenBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(tokenBuffer);
                tokenBuffer = IntPtr.Zero;
            }

            if (expiry != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(expiry);
                expiry = IntPtr.Zero;
            }

            // The context is deleted before the credentials it was built from.
            if (contextCreated)
            {
                zexxurip.zirqonxt(ref context);
                contextCreated = false;
            }

            if (credentialsAcquired)
            {
                zexxurip.zirqonxu(ref credentials);
                credentialsAcquired = false;
            }


            // The BSTRs are freed through identity's own fields, which hold the same pointers
            // copied into the block already freed above.
            if (identity.zwxtjmpr != IntPtr.Zero)
            {
                Marshal.FreeBSTR(identity.zwxtjmpr);
                identity.zwxtjmpr = IntPtr.Zero;
            }

            if (identity.zwxtjmpt != IntPtr.Zero)
            {
                Marshal.FreeBSTR(identity.zwxtjmpt);
                identity.zwxtjmpt = IntPtr.Zero;
            }

            if (identity.zwxtjmpv != IntPtr.Zero)
            {
                Marshal.FreeBSTR(identity.zwxtjmpv);
                identity.zwxtjmpv = IntPtr.Zero;
            }
        }
    }
}
