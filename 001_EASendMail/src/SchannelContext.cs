using System;
using System.Runtime.InteropServices;

internal sealed class SchannelContext
{
    private zqrduvga.zkwcally _credentialHandle; //SecHandle
    private zqrduvga.zkwcally _contextHandle; //SecHandle
    private bool _hasCredential = false;
    private bool _hasContext = false;

    private IntPtr _expiryPtr = IntPtr.Zero; //allocated memory pointers.
    private string _targetName = "";

    private zqrduvfv _stream; //stream for exchanging data.
    private zqrduved _extraData = new zqrduved(); //Used to store extra data from server.
    private EASendMail.SmtpClient _client;
    private zqrduvga.zkwcalls _streamSizes;

    public void AcquireCredentials(IntPtr clientCertificate, string targetName, zqrduvfv stream, EASendMail.SmtpClient client)
    {
        _client = client;

        // Space for two expiry structures is allocated and kept for the lifetime of this object.
        // The same pointer is reused by every later context call and is freed only in Release.
        this._expiryPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(
                System.Runtime.InteropServices.Marshal.SizeOf(typeof(zqrduvga.zkwcallz)) * 2);

        this._hasCredential = false;
        this._hasContext = false;
        this._targetName = targetName;
        this._stream = stream;

        zqrduvga.zkwcallt pAuthData = new zqrduvga.zkwcallt();

        if (clientCertificate != IntPtr.Zero)
        {
            pAuthData.zqkoxoxq = 1u;
            pAuthData.zqkoxoxr = System.Runtime.InteropServices.Marshal.AllocHGlobal(
            System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)));
            System.Runtime.InteropServices.Marshal.WriteIntPtr(pAuthData.zqkoxoxr, clientCertificate);
        }
        pAuthData.zqkoxoxp = zqrduvga.zfacubtb;
        pAuthData.zqkoxoxx = 0u;
        pAuthData.zqkoxoxv = 0u;
        pAuthData.zqkoxoxw = IntPtr.Zero;
        pAuthData.zqkoxoyb = zqrduvga.zfacubsw | zqrduvga.zfacubsx;

        zqrduvga.zkwcallu fCred = new zqrduvga.zkwcallu();

        fCred.zfgawbrv = zqrduvga.zfacubtc;
        fCred.zfgawbsd = zqrduvga.zfacubsw | zqrduvga.zfacubsx;

        int ts;
        ts = zqrduvga.zqlhpqxr(
            null, //Username
            zqrduvga.zfacubsp,
            zqrduvga.zfacubss,
            IntPtr.Zero,
            ref fCred,
            IntPtr.Zero,
            IntPtr.Zero,
            ref _credentialHandle, //Outbound pzCredential handle
            _expiryPtr);

        // The first credential call uses a different structure. If it does not return the success
        // code, the older authentication-data structure is tried with the same arguments. Its
        // result replaces ts, so only the second call's result is checked.
        if (ts != (int)zqrduvga.zfacubtj)
        {
            ts = zqrduvga.zqlhpqxq(
                null,
                zqrduvga.zfacubsp,
                zqrduvga.zfacubss,
                IntPtr.Zero,
                ref pAuthData,
                IntPtr.Zero,
                IntPtr.Zero,
                ref _credentialHandle, //Outbound pzCredential handle
                _expiryPtr);
        }

        // The one-element certificate array has to stay allocated until the credential call
        // returns, and it is freed on both success and failure. The success flag is set only after
        // the result has been checked.
        if (clientCertificate != IntPtr.Zero)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pAuthData.zqkoxoxr);
        }
        if (ts != (int)zqrduvga.zfacubtj)
        {
            throw new System.ComponentModel.Win32Exception(ts);
        }

        this._hasCredential = true;
    }

    /// <summary>
    /// This works like AcquireCredentials but goes straight to the authentication-data structure,
    /// with no fallback attempt.
    /// </summary>
    public void AcquireLegacyCredentials(IntPtr clientCertificate, string targetName, zqrduvfv stream, EASendMail.SmtpClient client)
    {
        _client = client;
        this._hasCredential = false;
        this._hasContext = false;
        this._expiryPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(
            System.Runtime.InteropServices.Marshal.SizeOf(typeof(zqrduvga.zkwcallz)) * 2);
        zqrduvga.zkwcallt AuthData = new zqrduvga.zkwcallt();

        if (clientCertificate != IntPtr.Zero)
        {
            AuthData.zqkoxoxq = 1u;
            AuthData.zqkoxoxr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)));
            System.Runtime.InteropServices.Marshal.WriteIntPtr(AuthData.zqkoxoxr, clientCertificate);
        }

        this._targetName = targetName;
        this._stream = stream;

        AuthData.zqkoxoxp = zqrduvga.zfacubtb;
        AuthData.zqkoxoxx = 0u;
        AuthData.zqkoxoxv = 0u;
        AuthData.zqkoxoxw = IntPtr.Zero;
        AuthData.zqkoxoyb = zqrduvga.zfacubsw | zqrduvga.zfacubsx;

        int ts = zqrduvga.zqlhpqxq(
            null,  //Use default account.
            zqrduvga.zfacubsp,
            zqrduvga.zfacubss,
            IntPtr.Zero,
            ref AuthData,
            IntPtr.Zero,
            IntPtr.Zero,
            ref _credentialHandle, //Outbound pzCredential handle
            _expiryPtr);

        if (clientCertificate != IntPtr.Zero)
        {
            //Only needed if authdata is not null.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(AuthData.zqkoxoxr);
        }
        if (ts != (int)zqrduvga.zfacubtj)
        {
            throw new System.ComponentModel.Win32Exception(ts);
        }

        this._hasCredential = true;
    }

    public void Handshake()
    {
        byte[] bt = InitializeContext();
        //send authorization blob
        _stream.zelpnnpt(bt, 0, bt.Length);
        _client.zbmgmlkk.zcagnrou("Start to client handshake loop.");
        HandshakeLoop(null);
    }

    /// <summary>
    /// This runs the handshake exchange until it completes. initialData, when given, is processed
    /// before anything is read from the stream. Decrypt uses this to continue a renegotiation with
    /// the bytes it received.
    /// </summary>
    private void HandshakeLoop(byte[] initialData)
    {
        uint dwFlags;
        uint pfContextAttr;
        //One read buffer
        int bufferSize = 1024 * 128;
        // Reads are capped at bufferSize, so the extra byte in the array is never filled by the
        // stream.
        byte[] ioBuffer = new byte[bufferSize + 1];
        int ioBufferPos = 0;//where to put incoming data into ioBuffer
        IntPtr outptr = IntPtr.Zero;
        IntPtr inptr = IntPtr.Zero;
        IntPtr indataPtr = IntPtr.Zero;

        try
        {
            //Initialize context buffer
            if (initialData != null && initialData.Length > 0)
            {
                System.Buffer.BlockCopy(initialData, 0, ioBuffer, 0, initialData.Length);
                ioBufferPos = initialData.Length;
            }

            int ret = (int)zqrduvga.zfacubtl;
            do
            {
                // New data is read only when nothing is buffered or the last call reported an
                // incomplete message. Otherwise bytes left over from the previous step are
                // processed first. A read always appends at ioBufferPos, so a partial record grows
                // until it is complete.
                if (ioBufferPos == 0 || ret == (int)zqrduvga.zfacubto) //SEC_E_INCOMPLETE_MESSAGE)
                {
                    //Receive raw data from server.
                    ioBufferPos += _stream.zelpnnpu(ioBuffer, ioBufferPos, bufferSize - ioBufferPos);
                    _client.zbmgmlkk.zcagnrou(string.Format("Total {0} bytes in IoBuffer.", ioBufferPos));
                }

                //Free prev data
                if (indataPtr != IntPtr.Zero)
                {
                    _client.zbmgmlkk.zcagnrou("Free indataPtr");
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(indataPtr);
                    indataPtr = IntPtr.Zero;
                }

                //Copy data into unmanaged memory.
                _client.zbmgmlkk.zcagnrou("AllocHGlobal for indataPtr");
                indataPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(ioBufferPos);
                System.Runtime.InteropServices.Marshal.Copy(ioBuffer, 0, indataPtr, ioBufferPos);

                //Prepare input data.
                if (inptr != IntPtr.Zero)
                {
                    _client.zbmgmlkk.zcagnrou("SecBufferList.FreeSecBufferDescPtr(ref inptr)");
                    zqrduvfz.zcoytxgd(ref inptr);
                }

                if (outptr != IntPtr.Zero)
                {
                    _client.zbmgmlkk.zcagnrou("SecBufferList.FreeSecBufferDescPtr(ref outptr)");
                    zqrduvfz.zcoytxgd(ref outptr);
                }

                //Pack indata into SecBufferDesc.
                zqrduvfz secBufferInList = new zqrduvfz();

                secBufferInList.zcoytxfy(new zqrduvga.zkwcallw { //SecBuffer
                    zuxirgge = zqrduvga.zfacubue, //BufType.Token
                    zuxirggd = (uint)ioBufferPos,
                    zuxirggf = indataPtr
                });

                secBufferInList.zcoytxfy(new zqrduvga.zkwcallw {
                    zuxirgge = zqrduvga.zfacubuc,
                    zuxirggd = 0,
                    zuxirggf = System.IntPtr.Zero
                });

                _client.zbmgmlkk.zcagnrou("secBufferInList.ToPtr inptr");
                // The descriptor holds the received bytes as a token buffer plus an empty buffer.
                // The package marks unconsumed bytes in the second slot, which the branches below
                // read back.
                inptr = secBufferInList.zcoytxga(zqrduvga.zfacubub); //SEC_BUFFER_DESC_VERSION

                dwFlags =
                    zqrduvga.zfacubtu |
                    zqrduvga.zfacubtv |
                    zqrduvga.zfacubtw |
                    zqrduvga.zfacubty |
                    zqrduvga.zfacubtx |
                    zqrduvga.zfacubtz;

                //Prepare output buffer.
                zqrduvfz secBufferOutList = new zqrduvfz();

                secBufferOutList.zcoytxfy(new zqrduvga.zkwcallw { //SecBuffer
                    zuxirgge = zqrduvga.zfacubue,//Token
                    zuxirggd = 0,
                    zuxirggf = System.IntPtr.Zero //pvBuffer
                });

                _client.zbmgmlkk.zcagnrou("secBufferOutList.ToPtr outptr");
                outptr = secBufferOutList.zcoytxga(zqrduvga.zfacubub);

                _client.zbmgmlkk.zcagnrou("Invoke InitializeSecurityContextW");
                pfContextAttr = 0;
                // Later calls pass the existing context handle as both input and output and no
                // target name. Only the first call, in InitializeContext, supplies _targetName.
                ret = zqrduvga.zqlhpqxu(
                   ref _credentialHandle, //credential
                   ref _contextHandle, //context
                   IntPtr.Zero, //serverName
                   dwFlags,
                   0,
                   zqrduvga.zfacubua, //SECURITY_NATIVE_DREP
                   inptr, //input buffer from server
                   0,
                   ref _contextHandle,
                   outptr, //prepare any output that needs to be sent to the server
                   ref pfContextAttr,
                   _expiryPtr);

                _client.zbmgmlkk.zcagnrou(string.Format("InitializeSecurityContextW return {0}", ret));

                //Resovle output buffer
                if (ret == (int)zqrduvga.zfacubtj || ret == (int)zqrduvga.zfacubtl ||
                    (ret < 0 && (pfContextAttr & zqrduvga.zfacubty) != 0))
                {
                    _client.zbmgmlkk.zcagnrou("SecBufferList.Decode(outptr)");

                    //Resolve output to managed
                    zqrduvga.zkwcallw[] outbuffers = zqrduvfz.zcoytxge(outptr);
                    _client.zbmgmlkk.zcagnrou("outptr decoded");
                    if (outbuffers.Length > 0 && outbuffers[0].zuxirggf != System.IntPtr.Zero && outbuffers[0].zuxirggd > 0)
                    {
                        byte[] outbuffer = new byte[outbuffers[0].zuxirggd];
                        System.Runtime.InteropServices.Marshal.Copy(outbuffers[0].zuxirggf, outbuffer, 0, outbuffer.Length);

                        _client.zbmgmlkk.zcagnrou("FreeContextBuffer buffers[0].pvBuffer");
                        // The output token is allocated by the security package and has to be
                        // released with its own free call rather than FreeHGlobal. The bytes are
                        // copied out first.
                        zqrduvga.zqlhpqxo(outbuffers[0].zuxirggf);

                        _client.zbmgmlkk.zcagnrou("Send raw data");
                        //Send auth data to server.
                        _stream.zelpnnpt(outbuffer, 0, outbuffer.Length);
                    }
                    _client.zbmgmlkk.zcagnrou("ss completed");
                }

                if (ret == (int)zqrduvga.zfacubto) //SEC_E_INCOMPLETE_MESSAGE
                {
                    _client.zbmgmlkk.zcagnrou("SEC_E_INCOMPLETE_MESSAGE, continue to receive data");
                }
                else if (ret == (int)zqrduvga.zfacubtj)
                {
                    //Read buffer.
                    _client.zbmgmlkk.zcagnrou("SecBufferList.Decode(inptr)");
                    zqrduvga.zkwcallw[] inbuffers = zqrduvfz.zcoytxge(inptr);
                    _client.zbmgmlkk.zcagnrou("inptr decoded");
                    if (inbuffers.Length > 1 && inbuffers[1].zuxirgge == zqrduvga.zfacubuf && inbuffers[1].zuxirggd > 0)
                    {
                        _client.zbmgmlkk.zcagnrou("Copy remain data from ioBuffer to extraBuffer");
                        //Copy remain data to extra buffer.
                        zqrduvga.zkwcallw remain = inbuffers[1];

                        byte[] extraBuffer = new byte[remain.zuxirggd];
                        // The extra bytes are the tail of what was read: with 500 bytes in
                        // ioBuffer and an extra count of 120, they are copied from offset 380.
                        // They are kept in _extraData so the caller can decrypt them as
                        // application data after the handshake.
                        System.Buffer.BlockCopy(ioBuffer, (int)(ioBufferPos - remain.zuxirggd), extraBuffer, 0, extraBuffer.Length);
                        // This replaces any earlier extra data rather than adding to it.
                        this._extraData = (zqrduved)extraBuffer;

                        _client.zbmgmlkk.zcagnrou("Reset extraBuffer");
                    }
                    else
                    {
                        _client.zbmgmlkk.zcagnrou("Clear extra buffer");
                        // A completed handshake with no trailing bytes clears stale extra data
                        // left from earlier calls.
                        this._extraData.zbokwumc();
                    }
                    break; //Authenticate completed.
                }
                else if (ret < 0)
                {
                    throw new System.ComponentModel.Win32Exception(ret);
                }
                else if (ret == (int)zqrduvga.zfacubtp)
                {
                    ret = (int)zqrduvga.zfacubtl;
                    _client.zbmgmlkk.zcagnrou("SEC_I_CONTINUE_NEEDED, continue to receive data");
                }
                else //Receive extra data from server
                {
                    _client.zbmgmlkk.zcagnrou("Clear extra buffer");
                    this._extraData.zbokwumc();
                    _client.zbmgmlkk.zcagnrou("SecBufferList.Decode(inptr).1");
                    zqrduvga.zkwcallw[] inbuffers = zqrduvfz.zcoytxge(inptr);

                    _client.zbmgmlkk.zcagnrou("inptr decoded");

                    //Copy remain data to extra buffer.
                    if (inbuffers.Length > 1 && inbuffers[1].zuxirgge == zqrduvga.zfacubuf && inbuffers[1].zuxirggd > 0)
                    {
                        _client.zbmgmlkk.zcagnrou("Copy extra data to ioBuffer");
                        zqrduvga.zkwcallw remain = inbuffers[1];

                        //Store extra data into buffer for reuse
                        byte[] extraBuffer = new byte[remain.zuxirggd];

                        //Copy extra buffer
                        System.Buffer.BlockCopy(ioBuffer, (int)(ioBufferPos - remain.zuxirggd), extraBuffer, 0, extraBuffer.Length);

                        ioBufferPos = extraBuffer.Length;

                        //Reserve extra data to buffer and process in next loop.
                        System.Buffer.BlockCopy(extraBuffer, 0, ioBuffer, 0, ioBufferPos);
                        _client.zbmgmlkk.zcagnrou("Copy extra data to ioBuffer completed");
                    }
                    else
                    {
                        //Clean buffer
                        ioBufferPos = 0;
                    }
                }
            } while (ret == (int)zqrduvga.zfacubtl || ret == (int)zqrduvga.zfacubto || ret == (int)zqrduvga.zfacubtp);
        }
        finally
        {
            //Clean up heap memory.
            if (indataPtr != IntPtr.Zero)
            {
                _client.zbmgmlkk.zcagnrou("FreeHGlobal indataPtr");
                System.Runtime.InteropServices.Marshal.FreeHGlobal(indataPtr);
                _client.zbmgmlkk.zcagnrou("Free completed");
            }

            if (inptr != IntPtr.Zero)
            {
                _client.zbmgmlkk.zcagnrou("FreeHGlobal inptr");
                zqrduvfz.zcoytxgd(ref inptr);
                _client.zbmgmlkk.zcagnrou("Free completed");
            }

            if (outptr != IntPtr.Zero)
            {
                _client.zbmgmlkk.zcagnrou("FreeSecBufferDescPtr ref outptr");
                zqrduvfz.zcoytxgd(ref outptr);
                _client.zbmgmlkk.zcagnrou("Free completed");
            }
        }
    }


    public bool HasExtraData
    {
        get
        {
            // This is true while bytes received beyond the last complete record or handshake
            // message are still held.
            return (this._extraData.zkanyxds > 0);
        }
    }

    public byte[] ExtraData
    {
        get
        {
            return this._extraData.zkanyxdt;
        }
    }

    public void ClearExtraData()
    {
        this._extraData.zbokwumc();
    }

    private byte[] InitializeContext()
    {
        uint pfContextAttr;
        uint dwSSPIFlags;
        int ss;

        byte[] r = null;
        IntPtr psecdesc = IntPtr.Zero;

        try
        {
            zqrduvfz rgsecbuff = new zqrduvfz();

            rgsecbuff.zcoytxfy(new zqrduvga.zkwcallw
            {
                zuxirggd = 0, //The byte count of the output buffer.
                zuxirgge = zqrduvga.zfacubue, //Token
                zuxirggf = IntPtr.Zero //The pvBuffer.
            });

            psecdesc = rgsecbuff.zcoytxga(zqrduvga.zfacubub); //SEC_BUFFER_DESC_VERSION

            dwSSPIFlags =
                  zqrduvga.zfacubtu |
                  zqrduvga.zfacubtv |
                  zqrduvga.zfacubtw |
                  zqrduvga.zfacubty |
                  zqrduvga.zfacubtx |
                  zqrduvga.zfacubtz;

            _client.zbmgmlkk.zcagnrou("InitializeSecurityContext");
            pfContextAttr = 0;
            ss = zqrduvga.zqlhpqxs(
                ref _credentialHandle,//fCred
                IntPtr.Zero, //context
                _targetName,
                dwSSPIFlags,
                0,
                zqrduvga.zfacubua, //SECURITY_NATIVE_DREP
                IntPtr.Zero,
                0,
                ref _contextHandle,//context
                psecdesc, //secbufferlist
                ref pfContextAttr,
                _expiryPtr);

            // The first call has to return the specific continuation result. Any other result,
            // success included, is thrown as an error, so _hasContext is set only after a valid
            // start.
            if (ss != (int)zqrduvga.zfacubtl)
            {
                throw new System.ComponentModel.Win32Exception(ss);
            }
            _hasContext = true;

            _client.zbmgmlkk.zcagnrou("InitializeSecurityContext completed successfully, SecBufferList.Decode");

            //Resolve output data.
            zqrduvga.zkwcallw[] outbuffers = zqrduvfz.zcoytxge(psecdesc);

            if (outbuffers.Length > 0 && outbuffers[0].zuxirggd > 0 && outbuffers[0].zuxirggf != IntPtr.Zero)
            {
                byte[] token = new byte[outbuffers[0].zuxirggd];
                System.Runtime.InteropServices.Marshal.Copy(outbuffers[0].zuxirggf, token, 0, (int)outbuffers[0].zuxirggd);
                zqrduvga.zqlhpqxo(outbuffers[0].zuxirggf);
                r = token;
            }
            else
            {
                //Authentication failed
                _client.zbmgmlkk.zcagnrou("Incomplete credentials");
                // When the first call produces no token there is nothing to send, so this is
                // reported as an error instead of returning null to Handshake, which would fail on
                // bt.Length.
                throw new System.ComponentModel.Win32Exception((int)zqrduvga.zfacubtp);
            }
        }
        finally
        {
            if (psecdesc != IntPtr.Zero)
            {
                _client.zbmgmlkk.zcagnrou("SecBufferList.FreeSecBufferDescPtr");
                zqrduvfz.zcoytxgd(ref psecdesc);
                psecdesc = IntPtr.Zero;
            }
        }
        return r;
    }

    public int GetMaxMessageSize()
    {
        int ts = zqrduvga.zqlhpqxy(ref _contextHandle, zqrduvga.zfacubts, ref _streamSizes);
        if (ts < 0)
        {
            throw new System.ComponentModel.Win32Exception(ts);
        }

        // One byte less than the reported maximum is returned, which matches the limit that
        // Encrypt enforces.
        return (int)_streamSizes.zomerepi - 1;
    }

    public byte[] Encrypt(byte[] buffer, int offset, int count)
    {
        IntPtr ioBuffer = IntPtr.Zero;
        IntPtr secBufferList = IntPtr.Zero;

        try
        {
            int messageSize = count;

            // count must be at most the maximum message size minus one. A larger count is rejected
            // before any unmanaged memory is allocated.
            if (messageSize > _streamSizes.zomerepi - 1)
            {
                throw new ArgumentOutOfRangeException("input");
            }

            // There is one contiguous block for header, data and trailer, in that order. The
            // buffers below point into it, so the encrypted record can be copied out in one run
            // from ioBuffer.
            ioBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(
                (int)(_streamSizes.zomerepg + _streamSizes.zomerepi + _streamSizes.zomereph));

            IntPtr dataPtr = new IntPtr(ioBuffer.ToInt64() + _streamSizes.zomerepg);
            System.Runtime.InteropServices.Marshal.Copy(buffer, offset, dataPtr, messageSize);

            zqrduvfz secBufferList1 = new zqrduvfz();

            secBufferList1.zcoytxfy(new zqrduvga.zkwcallw { //SecBuffer
                zuxirgge = zqrduvga.zfacubuh,
                zuxirggd = _streamSizes.zomerepg,
                zuxirggf = ioBuffer
            });
            secBufferList1.zcoytxfy(new zqrduvga.zkwcallw { //SecBuffer,
                zuxirgge = zqrduvga.zfacubud, //BufType.Data
                zuxirggd = (uint)messageSize,
                zuxirggf = dataPtr
            });
            secBufferList1.zcoytxfy(new zqrduvga.zkwcallw { //SecBuffer,
                zuxirgge = zqrduvga.zfacubug,
                zuxirggd = _streamSizes.zomereph,
                zuxirggf = new IntPtr(dataPtr.ToInt64() + messageSize)
            });
            secBufferList1.zcoytxfy(new zqrduvga.zkwcallw { //SecBuffer,
                zuxirgge = zqrduvga.zfacubuc, //BufType.Empty
                zuxirggd = 0,
                zuxirggf = IntPtr.Zero
            });
            secBufferList = secBufferList1.zcoytxga(zqrduvga.zfacubub); //SEC_BUFFER_DESC_VERSION

            int ss = zqrduvga.zqlhpqxz(ref _contextHandle, 0, secBufferList, 0);

            if (ss < 0)
            {
                throw new System.ComponentModel.Win32Exception(ss);
            }

            zqrduvga.zkwcallw[] outsecbuffers = zqrduvfz.zcoytxge(secBufferList);

            // The result length is taken from the sizes after the call, because the package may
            // shrink the header or trailer. For example, header 5 + data 100 + trailer 36 gives
            // 141 bytes.
            int msgLength = (int)(outsecbuffers[0].zuxirggd + outsecbuffers[1].zuxirggd + outsecbuffers[2].zuxirggd);
            byte[] wrappedData = new byte[msgLength];

            Marshal.Copy(ioBuffer, wrappedData, 0, msgLength);
            return wrappedData;
        }
        finally
        {
            if (ioBuffer != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(ioBuffer);
            }

            if (secBufferList != IntPtr.Zero)
            {
                zqrduvfz.zcoytxgd(ref secBufferList);
            }
        }
    }

    public byte[] Decrypt(byte[] buffer, int offset, int count, ref bool renegotiated)
    {
        renegotiated = false;

        IntPtr ioBuffer = IntPtr.Zero;
        IntPtr secBufferList = IntPtr.Zero;

        try
        {
            // One byte more than count is allocated, so the allocation size is never zero when
            // count is zero.
            ioBuffer = Marshal.AllocHGlobal(count + 1);

            Marshal.Copy(buffer, offset, ioBuffer, count);

            zqrduvfz bufferList = new zqrduvfz();

            bufferList.zcoytxfy(new zqrduvga.zkwcallw { //SecBuffer,
                zuxirgge = zqrduvga.zfacubud, //BufType.Data
                zuxirggd = (uint)count,
                zuxirggf = ioBuffer
            });

            // Three empty buffers follow the data buffer. The package can fill them with header,
            // trailer and extra entries, which the scan below picks out by type.
            for (int n = 1; n <= 3; n++)
            {
                bufferList.zcoytxfy(new zqrduvga.zkwcallw {
                    zuxirgge = zqrduvga.zfacubuc,//BufType.Empty,
                    zuxirggd = 0,
                    zuxirggf = IntPtr.Zero
                });
            }

            secBufferList = bufferList.zcoytxga(zqrduvga.zfacubub); //SecBuffer.SEC_BUFFER_DESC_VERSION

            //Decrypt 
            uint qop = 0;
            int ss = zqrduvga.zqlhpqya(
                ref _contextHandle, //Sechandle
                secBufferList,
                0,
                ref qop);

            // An incomplete record returns null without touching _extraData. The caller is
            // expected to read more bytes and pass the whole record again.
            if (ss == (int)zqrduvga.zfacubto)
            {
                //SEC_E_INCOMPLETE_MESSAGE (Less than buffer size to that awaited by the SecPkg.)
                return null;
            }

            // Success and the two informational results are accepted. Every other result throws.
            if (ss != (int)zqrduvga.zfacubtj && ss != (int)zqrduvga.zfacubtq &&
                ss != (int)zqrduvga.zfacubtr)
            {
                //Throw an exception if failed
                throw new System.ComponentModel.Win32Exception(ss);
            }

            byte[] decryptedData = null;
            byte[] extraData = null;

            //Locate encrypted data and padding.
            zqrduvga.zkwcallw[] securityBufferDescriptor = zqrduvfz.zcoytxge(secBufferList);

            for (int i = 0; i < securityBufferDescriptor.Length; i++)
            {
                zqrduvga.zkwcallw nSecBuffer = securityBufferDescriptor[i];

                // Only the first non-empty data buffer and the first non-empty extra buffer are
                // taken. Both are copied to managed memory before the descriptor and ioBuffer are
                // freed in the finally block.
                if (decryptedData == null && nSecBuffer.zuxirgge == zqrduvga.zfacubud
                    /*BufType.Data*/ && nSecBuffer.zuxirggd > 0 && nSecBuffer.zuxirggf != IntPtr.Zero)
                {
                    //Generate buffer for decrypted data
                    decryptedData = new byte[nSecBuffer.zuxirggd];
                    System.Runtime.InteropServices.Marshal.Copy(nSecBuffer.zuxirggf, decryptedData, 0, decryptedData.Length);
                }
                else if (extraData == null && nSecBuffer.zuxirgge == zqrduvga.zfacubuf/*BufType.Extra*/
                    && nSecBuffer.zuxirggd > 0 && nSecBuffer.zuxirggf != IntPtr.Zero)
                {
                    extraData = new byte[nSecBuffer.zuxirggd];
                    Marshal.Copy(nSecBuffer.zuxirggf, extraData, 0, extraData.Length);
                }
            } //decryption completed.

            // On renegotiation any decrypted bytes are dropped. The leftover extra bytes start the
            // new handshake, and null is returned with renegotiated set so the caller knows to
            // read again.
            if (ss == (int)zqrduvga.zfacubtq) //SEC_I_RENEGOTIATE
            {
                //Initialize securitycontext with renegotiation.
                HandshakeLoop(extraData);

                //Continue to process more data
                renegotiated = true;
                return null;
            }
            else
            {
                //Re-store extraData
                if (extraData != null)
                {
                    // Extra bytes are appended to any data already held, so unread leftovers from
                    // earlier calls are kept in order.
                    this._extraData = zqrduved.zbokwune(this._extraData, extraData, 0, extraData.Length);
                }

                return decryptedData;
            }
        }
        finally
        {
            if (ioBuffer != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(ioBuffer);
            }

            if (secBufferList != IntPtr.Zero)
            {
                zqrduvfz.zcoytxgd(ref secBufferList);
            }
        }
    }

    /// <summary>
    /// This frees the expiry memory and then whichever of the context and credential handles were
    /// marked as acquired. The flags are cleared so that a second call does nothing.
    /// </summary>
    public void Release()
    {
        //Free credential handler.
        if (_expiryPtr != IntPtr.Zero)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(_expiryPtr);
            _expiryPtr = IntPtr.Zero;
        }

        if (this._hasContext)
        {
            zqrduvga.zqlhpqxw(ref _contextHandle);
            this._hasContext = false;
        }
        if (this._hasCredential)
        {
            zqrduvga.zqlhpqxx(ref _credentialHandle);
            this._hasCredential = false;
        }
    }
}
