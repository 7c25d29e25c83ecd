/*
 * Wraps a native security package for challenge-response SMTP logins. Initialize looks up the
 * package, allocates a reusable output buffer from its maximum token size, and may build an
 * unmanaged identity from the user name and password. Each NextToken call acquires credentials on
 * first use, feeds in the server token if there is one, returns a managed copy of the produced
 * token, and updates IsCompleted. Release frees the unmanaged blocks and closes the native
 * handles.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using EASendMail;
namespace EASendMail {
internal sealed class SspiClient
{
    /// <summary>
    /// Becomes true after the first successful context call. It switches NextToken from ztsteycl to
    /// ztsteycm and makes AcquireCredentials return at once.
    /// </summary>
    private bool _started = false;
    /// <summary>
    /// These two flags tell Release which native handles it has to close.
    /// </summary>
    private bool _credentialAcquired = false;
    private bool _contextCreated = false;
    /// <summary>
    /// Holds the output token written by each context call. It is allocated once in Initialize with
    /// one byte more than _maxTokenSize and reused by every NextToken.
    /// </summary>
    private IntPtr _tokenBuffer = IntPtr.Zero;
    private zhgfltoj.zudiloyq _credentialHandle;
    private zhgfltoj.zudiloyq _contextHandle;
    private uint _maxTokenSize;
    private string _packageName = "";
    private IntPtr _expiry = IntPtr.Zero;
    private IntPtr _identityPtr = IntPtr.Zero;
    private zhgfltoj.zudiloyn _identity = new zhgfltoj.zudiloyn { zrwhrens = IntPtr.Zero };
    public void Initialize(string packageName, string userName, string password)
    {
        IntPtr pkg = default (IntPtr);
        int result = 0;

        _packageName = packageName;

        int step = 0;

        while ( true )
        {
            switch ( step )
            {
                case 0:

                    result = zhgfltoj.ztsteycf(_packageName, ref pkg);

                    step = 1;

                    break;
                case 1:
                    // Any result other than zsmioqse jumps to step 4, which throws Win32Exception
                    // with that code; nothing has been allocated at that point.
                    if (result != zhgfltoj.zsmioqse)
                    {
                        step = 4;
                        break;
                    }
                    // The structure is copied into managed memory before pkg goes to ztsteycg, so
                    // the maximum token size is read from the copy and not through pkg.
                    zhgfltoj.zudiloyg pkgInfo = (zhgfltoj.zudiloyg)Marshal.PtrToStructure(pkg, typeof(zhgfltoj.zudiloyg));
                    zhgfltoj.ztsteycg(pkg);
                    _maxTokenSize = pkgInfo.zbuqhvvy;

                    step = 2;

                    break;
                case 2:

                    // NextToken tells the context call that only _maxTokenSize bytes are
                    // available, so the extra byte stays unused. Initialize has to run before
                    // NextToken for this block to exist.
                    _tokenBuffer = Marshal.AllocHGlobal((int)_maxTokenSize + 1);

                    step = 3;

                    break;
                case 3:
                    SetIdentity(userName, password);

                    step = 5;

                    break;
                case 4:

                    throw new Win32Exception(result);
                case 5:

                    return;

            }
        }

    }

    private void SetIdentity(string account, string password)
    {
        // If the account and password both equal "NTLM" in any letter case, or are both null or
        // empty, no explicit identity is built. _identityPtr then stays zero, and ztsteych
        // receives that zero.
        if (String.Compare(account, "NTLM", true) == 0)
        {
            if (String.Compare(password, "NTLM", true) == 0)
            {
                return;
            }
        }

        if (String.IsNullOrEmpty(account))
        {
            if (string.IsNullOrEmpty(password))
            {
                return;
            }
        }

        _identity.zrwhrenu = (uint)zhgfltoj.zsmioqte;
        string username = "";
        string domain = "";
        int pos;

        int step = 0;

        while ( true )
        {
            switch ( step )
            {
                case 0:

                    username = account;
                    domain = "";

                    pos = account.IndexOfAny(@"\/".ToCharArray());
                    if (pos != -1)
                    {
                        domain = account.Substring(0, pos).Trim();
                        username = account.Substring(pos + 1).Trim();
                    }
                    else if ((pos = account.IndexOf('@')) != -1)
                    {
                        username = account.Substring(0, pos).Trim();
                        domain = account.Substring(pos + 1).Trim();
                    }

                    // The steps run 0, 2, 1, 3, 4, 5, 6: the user and domain strings first, then
                    // the password, its length, the unmanaged block, and the copy into it.
                    step = 2;

                    break;
                case 1:
                    _identity.zrwhrens = Marshal.StringToBSTR(password);

                    step = 3;

                    break;
                case 2:
                    _identity.zrwhreno = Marshal.StringToBSTR(username);
                    _identity.zrwhrenp = (uint)username.Length;
                    // An empty domain is passed as a zero pointer with length 0, not as an empty
                    // string.
                    _identity.zrwhrenq = string.IsNullOrEmpty(domain) ? IntPtr.Zero : Marshal.StringToBSTR(domain);
                    _identity.zrwhrenr = (uint)(domain.Length);

                    step = 1;

                    break;
                case 3:
                    _identity.zrwhrent = (uint)password.Length;

                    step = 4;

                    break;
                case 4:
                    _identityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zhgfltoj.zudiloyn)));

                    step = 5;

                    break;
                case 5:
                    // The managed struct is copied into the block. The BSTR pointers inside it
                    // stay owned by _identity, and Release frees them.
                    Marshal.StructureToPtr(_identity, _identityPtr, false);

                    step = 6;

                    break;
                case 6:
                    return;
            }
        }


    }

    private void AcquireCredentials()
    {
        int result = 0;

        // The guard is _started, not _credentialAcquired, so this runs on each NextToken until a
        // context call has succeeded.
        if (_started)
        {
            return;
        }

        // The expiry block is allocated here and shared with every later context call; Release
        // frees it.
        _expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zhgfltoj.zudiloyr)) * 2);

        int step = 0;

        while ( true )
        {
            switch ( step )
            {
                case 0:
                    result = 0;

                    step = 1;

                    break;
                case 1:

                    step = 2;

                    break;
                case 2:
                    result = zhgfltoj.ztsteych(null, _packageName, zhgfltoj.zsmioqrn, IntPtr.Zero, _identityPtr, IntPtr.Zero, IntPtr.Zero, ref _credentialHandle, _expiry);

                    step = 3;

                    break;
                case 3:

                    // A non-negative result counts as success. A negative one becomes a
                    // Win32Exception, and _credentialAcquired stays false.
                    if (result >= 0)
                    {
                        step = 4;
                        break;
                    }

                    throw new Win32Exception(result);
                case 4:
                    _credentialAcquired = true;

                    step = 5;

                    break;
                case 5:

                    return;

            }
        }

    }

    public bool IsCompleted { get; private set; }

    /// <summary>
    /// Returns the next token to send. The first call starts a context without server input; later
    /// calls continue it with inputToken. The result is a fresh managed copy of the bytes written
    /// into _tokenBuffer.
    /// </summary>
    public byte[] NextToken(byte[] inputToken)
    {
        uint contextRequirements=    0    , contextAttributes=    0    ;
        int result = 0;
        IntPtr newReceiveBuffer = IntPtr.Zero;
        IntPtr newSendBuffer = IntPtr.Zero;
        IntPtr unmanagedBuffer = IntPtr.Zero;
        byte[] paramBuffer = null;
        byte[] receiveBuffer = null;

        AcquireCredentials();

        int step = 0;

        while ( true )
        {
            switch ( step )
            {
                case 0:
                    newReceiveBuffer = IntPtr.Zero;

                    step = 1;

                    break;
                case 1:
                    result = 0;

                    step = 2;

                    break;
                case 2:
                    contextAttributes = 0;

                    step = 3;

                    break;
                case 3:

                    contextRequirements = 0;

                    step = 4;

                    break;
                case 4:
                    newSendBuffer = IntPtr.Zero;

                    step = 5;

                    break;
                case 5:
                    IntPtr unmanagedAddr = IntPtr.Zero;

                    try
                    {
                        // A null or empty inputToken leaves newSendBuffer zero. On the first call
                        // the input is not passed at all, because ztsteycl receives IntPtr.Zero.
                        if (inputToken!=null)
                        {
                            if (inputToken.Length != 0)
                            {
                                // Copied into unmanaged memory so the native call can read the
                                // token through a pointer; the finally block frees the copy.
                                unmanagedAddr = Marshal.AllocHGlobal(inputToken.Length + 1);
                                Marshal.Copy(inputToken, 0, unmanagedAddr, inputToken.Length);

                                zhgfltoi sendBuff = new zhgfltoi();
                                sendBuff.zhqvxfde(new zhgfltoj.zudiloyo { zrttgisn = zhgfltoj.zsmioqsz, zrttgism = (uint)inputToken.Length, zrttgiso = unmanagedAddr });

                                newSendBuffer = sendBuff.zhqvxfdg(0);
                            }
                        }

                        zhgfltoi recvBuff = new zhgfltoi();
                        // The output descriptor offers _maxTokenSize bytes at _tokenBuffer, and
                        // the produced size is read back from it below.
                        zhgfltoj.zudiloyo outSecBuff = new zhgfltoj.zudiloyo { zrttgisn = zhgfltoj.zsmioqsz, zrttgism = _maxTokenSize, zrttgiso = _tokenBuffer };
                        recvBuff.zhqvxfde(outSecBuff);
                        newReceiveBuffer = recvBuff.zhqvxfdg(0);

                        if (_started)
                        {
                            result = zhgfltoj.ztsteycm(ref _credentialHandle, ref _contextHandle, IntPtr.Zero, contextRequirements, 0, zhgfltoj.zsmioqsv, newSendBuffer, 0, ref _contextHandle, newReceiveBuffer, ref contextAttributes, _expiry);
                        }
                        else
                        {
                            result = zhgfltoj.ztsteycl(ref _credentialHandle, IntPtr.Zero, IntPtr.Zero, contextRequirements, 0, zhgfltoj.zsmioqsv, IntPtr.Zero, 0, ref _contextHandle, newReceiveBuffer, ref contextAttributes, _expiry);
                        }

                        if (result < 0)
                        {
                            throw new Win32Exception(result);
                        }

                        _contextCreated = true;

                        // For the result codes zsmioqsi and zsmioqsh, the context and output
                        // buffer also go through ztsteycn before the token is returned. A negative
                        // result from ztsteycn throws as well.
                        if (result == zhgfltoj.zsmioqsi || result == zhgfltoj.zsmioqsh)
                        {
                            int completeResult = zhgfltoj.ztsteycn(ref _contextHandle, newReceiveBuffer);

                            if (completeResult < 0)
                            {
                                throw new Win32Exception(completeResult);
                            }
                        }

                        // Reads the descriptor list back, then the buffer it points at, to learn
                        // how many bytes the call actually produced.
                        zhgfltoj.zudiloyp resInfo = (zhgfltoj.zudiloyp)Marshal.PtrToStructure(newReceiveBuffer, typeof(zhgfltoj.zudiloyp));
                        zhgfltoj.zudiloyo receBuffer = (zhgfltoj.zudiloyo)Marshal.PtrToStructure(resInfo.zrerevlp, typeof(zhgfltoj.zudiloyo));

                        if (!_started)
                        {
                            _started = true;
                        }

                        // IsCompleted is false only while the result is zsmioqsg or zsmioqsh. The
                        // MSN and NTLM handlers reject further server lines once it is true.
                        IsCompleted = (result != zhgfltoj.zsmioqsg && result != zhgfltoj.zsmioqsh);

                        receiveBuffer = new byte[(int)receBuffer.zrttgism];
                    }
                    finally
                    {
                        // The descriptor blocks and the input copy are freed whether or not a
                        // native call threw. _tokenBuffer is not freed here, so its contents can
                        // still be read in step 6.
                        if (newSendBuffer != IntPtr.Zero)
                        {
                            zhgfltoi.zhqvxfdj(ref newSendBuffer);
                        }

                        if (newReceiveBuffer != IntPtr.Zero)
                        {
                            zhgfltoi.zhqvxfdj(ref newReceiveBuffer);
                        }

                        if (unmanagedAddr != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(unmanagedAddr);
                        }
                    }

                    step = 6;

                    break;
                case 6:
                    // Copies exactly the reported size from the start of _tokenBuffer; for
                    // example, a 40-byte token gives a 40-byte array.
                    Marshal.Copy(_tokenBuffer, receiveBuffer, 0, receiveBuffer.Length);

                    step = 7;

                    break;
                case 7:
                    paramBuffer = receiveBuffer;

                    step = 8;

                    break;
                case 8:

                    return paramBuffer;
            }
        }

    }

    /// <summary>
    /// Frees each unmanaged block and closes the context and credential handles. It zeroes pointers
    /// and clears flags as it goes, so a second call frees nothing again.
    /// </summary>
    public void Release()
    {
        if ((_identityPtr != IntPtr.Zero))
        {
            Marshal.FreeHGlobal(_identityPtr);
            _identityPtr = IntPtr.Zero;
        }

        if ((_tokenBuffer != IntPtr.Zero))
        {
            Marshal.FreeHGlobal(_tokenBuffer);
            _tokenBuffer = IntPtr.Zero;
        }

        if ((_expiry != IntPtr.Zero))
        {
            Marshal.FreeHGlobal(_expiry);
            _expiry = IntPtr.Zero;
        }

        if (_contextCreated)
        {
            zhgfltoj.ztsteyco(ref _contextHandle);
            _contextCreated = false;
        }

        if (_credentialAcquired)
        {
            zhgfltoj.ztsteycp(ref _credentialHandle);
            _credentialAcquired = false;
        }

        // The BSTR fields are reset to zero afterwards, so a second Release does not free them again.
        if (_identity.zrwhreno != IntPtr.Zero) Marshal.FreeBSTR(_identity.zrwhreno);
        if (_identity.zrwhrenq != IntPtr.Zero) Marshal.FreeBSTR(_identity.zrwhrenq);
        if (_identity.zrwhrens != IntPtr.Zero) Marshal.FreeBSTR(_identity.zrwhrens);
        _identity.zrwhreno = _identity.zrwhrenq = _identity.zrwhrens = IntPtr.Zero;
    }
}
}
