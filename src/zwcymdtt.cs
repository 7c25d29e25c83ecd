/*
 * Wraps a Windows security package session for an SMTP connection: it acquires a credential
 * handle, runs a handshake that creates a security context, and then encrypts outgoing and
 * decrypts incoming records. The calls must come in order: one of the two credential setup
 * methods, then zjjrcqsp for the handshake, then zjjrcqst to fill streamSizes, and only then
 * encrypt or decrypt. ContinueHandshake and the decrypt method both store bytes that arrived past
 * the current record in extraData, and callers read those bytes through ztqiswjt and ztqiswju.
 * zjjrcqsw releases the unmanaged block, the context and the credential, and the hasContext and
 * hasCredential flags keep each from being released twice.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;

// security package session: authenticates the connection, then encrypts and decrypts its data
internal sealed class zwcymdtt
{
    /// <summary>
    /// Unmanaged block sized for two zqbgyelm structures. Every credential, context and handshake
    /// call gets it as its last argument, and it is freed only in zjjrcqsw.
    /// </summary>
    IntPtr expiry = IntPtr.Zero;
    zwcymdtv.zqbgyell credentialHandle;

    /// <summary>
    /// Set only after credential acquisition succeeds, so zjjrcqsw releases credentialHandle only
    /// when it really holds a credential.
    /// </summary>
    bool hasCredential = false;

    zwcymdtv.zqbgyell contextHandle;
    /// <summary>
    /// Set only once CreateFirstToken's first context call returns the continue status; zjjrcqsw
    /// checks it before deleting contextHandle.
    /// </summary>
    bool hasContext = false;

    string targetName = "";

    zwcymdtq connection;
    EASendMail.SmtpClient client;

    /// <summary>
    /// Bytes the package reported as unconsumed after the handshake or a decrypt. They belong to
    /// the next record and must be fed back in by the caller.
    /// </summary>
    zwcymdry extraData = new zwcymdry();

    /// <summary>
    /// Filled by zjjrcqst. Its zhnraabt, zhnraabv and zhnraabu fields set the header, maximum
    /// message and trailer sizes that zjjrcqsu lays out.
    /// </summary>
    zwcymdtv.zqbgyelf streamSizes;

    public void zjjrcqsn(IntPtr certificate, string target, zwcymdtq socket, EASendMail.SmtpClient smtpClient)
    {
        client = smtpClient;
        connection = socket;
        targetName = target;
        // Each setup call allocates a new block and overwrites the field, so zjjrcqsw frees only
        // the most recent one.
        expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zwcymdtv.zqbgyelm)) * 2);
        hasCredential = false;
        hasContext = false;

        // Allocates-initialize a new SCHANNEL cred store.
        zwcymdtv.zqbgyelg channelCredential = new zwcymdtv.zqbgyelg();

        // The package expects a pointer to an array of certificate handles, so the single handle
        // is written into its own unmanaged slot and the count field is set to 1.
        if (certificate != IntPtr.Zero)
        {
            channelCredential.znfbckbw = 1;
            channelCredential.znfbckbx = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(channelCredential.znfbckbx, certificate);
        }

        channelCredential.znfbckbv = zwcymdtv.znvgokxl;
        channelCredential.znfbckcd = 0;
        channelCredential.znfbckcb = 0;
        channelCredential.znfbckcc = IntPtr.Zero;
        channelCredential.znfbckch = zwcymdtv.znvgokxg | zwcymdtv.znvgokxh;

        zwcymdtv.zqbgyelh credential;
        credential = new zwcymdtv.zqbgyelh();
        credential.zhvfjbow = zwcymdtv.znvgokxm;
        credential.zhvfjbpe = zwcymdtv.znvgokxg | zwcymdtv.znvgokxh;
        // Starts as a non-success value, so the certificate branch below always runs the channel
        // credential call even when the first attempt is skipped.
        int status = (int)zwcymdtv.znvgokxu;
        // Without a certificate, the first attempt uses the credential structure. With a
        // certificate, or if that attempt fails, the channel credential structure is used.
        // credentialHandle is valid only when the final status is the success status.
        if (certificate == IntPtr.Zero)
        {
            status = zwcymdtv.ztpkhxpt(null, zwcymdtv.znvgokwz, zwcymdtv.znvgokxc, IntPtr.Zero, ref credential, IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiry);
        }

        if (certificate != IntPtr.Zero || status != (int)zwcymdtv.znvgokxt)
        {
            status = zwcymdtv.ztpkhxps(null, zwcymdtv.znvgokwz, zwcymdtv.znvgokxc, IntPtr.Zero, ref channelCredential, IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiry);
        }

        // The certificate array is needed only during the acquisition call and is freed whatever
        // the status was.
        if (certificate != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(channelCredential.znfbckbx);
        }

        // On failure hasCredential stays false, so zjjrcqsw will not try to release the unfilled
        // handle.
        if (status != (int)zwcymdtv.znvgokxt)
        {
            throw new Win32Exception(status);
        }
        hasCredential = true;
    }

    /// <summary>
    /// Same as zjjrcqsn except that it skips the first attempt and always acquires the credential
    /// from the channel credential structure.
    /// </summary>
    public void zjjrcqso(IntPtr certificate, string target, zwcymdtq socket, EASendMail.SmtpClient smtpClient)
    {
        client = smtpClient;
        connection = socket;
        targetName = target;
        expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zwcymdtv.zqbgyelm)) * 2);
        hasCredential = false;
        hasContext = false;

        // Allocates-initialize a new SCHANNEL cred store.
        zwcymdtv.zqbgyelg channelCredential = new zwcymdtv.zqbgyelg();

        if (certificate != IntPtr.Zero)
        {
            channelCredential.znfbckbw = 1;
            channelCredential.znfbckbx = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(channelCredential.znfbckbx, certificate);
        }

        channelCredential.znfbckbv = zwcymdtv.znvgokxl;
        channelCredential.znfbckcd = 0;
        channelCredential.znfbckcb = 0;
        channelCredential.znfbckcc = IntPtr.Zero;
        channelCredential.znfbckch = zwcymdtv.znvgokxg | zwcymdtv.znvgokxh;
        int status = (int)zwcymdtv.znvgokxu;
        status = zwcymdtv.ztpkhxps(null, zwcymdtv.znvgokwz, zwcymdtv.znvgokxc, IntPtr.Zero, ref channelCredential, IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiry);

        if (certificate != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(channelCredential.znfbckbx);
        }

        if (status != (int)zwcymdtv.znvgokxt)
        {
            throw new Win32Exception(status);
        }

        hasCredential = true;
    }

    /// <summary>
    /// Sends the token from CreateFirstToken before ContinueHandshake starts reading, because the
    /// server answers only after it receives that token. The loop then starts with no pending
    /// bytes.
    /// </summary>
    public void zjjrcqsp()
    {
        //Authenticates client and attaches security context to the connection
        byte[] token = CreateFirstToken();
        connection.zrihecsu(token, 0, token.Length);
        client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51194));
        ContinueHandshake(null);
    }

    // Continues the handshake with the server until the security context is complete
    void ContinueHandshake(byte[] pending)
    {
        uint requestFlags = 0;
        uint contextFlags = 0;

        // Holds received handshake bytes. Reads append at offset received and are capped at
        // bufferSize - received, so at most 131072 bytes are kept. The extra element is never read
        // into.
        int bufferSize = 131072;
        byte[] buffer = new byte[bufferSize + 1];

        IntPtr outputDescriptor = IntPtr.Zero;
        IntPtr inputDescriptor = IntPtr.Zero;
        IntPtr inputMemory = IntPtr.Zero;

        try
        {
            int received = 0; //number of received bytes
            int status = (int)zwcymdtv.znvgokxv;

            if (pending != null && pending.Length > 0)
            {
                Buffer.BlockCopy(pending, 0, buffer, 0, pending.Length);
                received = pending.Length;
            }

            // The loop keeps running while the status is continue (znvgokxv), needs more input
            // (znvgokxy), or znvgokxz. Success returns from inside the loop, and any negative
            // status throws.
            while (status == (int)zwcymdtv.znvgokxv || status == (int)zwcymdtv.znvgokxy || status == (int)zwcymdtv.znvgokxz)
            {
                // A read happens only when nothing is buffered or the package asked for more
                // input. New bytes are appended, so a partly received record grows across
                // iterations until it is complete.
                if (received == 0 || status == (int)zwcymdtv.znvgokxy)
                {
                    int bytesRead = connection.zrihecsv(buffer, received, bufferSize - received);
                    if (bytesRead <= 0)
                    {
                        throw new System.IO.IOException("The connection was closed during the handshake.");
                    }
                    received += bytesRead;
                    client.zfooctyy.zdfwxbka(String.Format(wcymdtx.zgnkpfjh(51090), received));
                }

                // Every pass copies the whole buffered input into fresh unmanaged memory and
                // rebuilds both descriptors. The blocks from the previous pass are freed first, so
                // only one set is alive at a time.
                if (inputMemory != IntPtr.Zero)
                {
                    client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51125));
                    Marshal.FreeHGlobal(inputMemory);
                    inputMemory = IntPtr.Zero;
                }

                client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51014));
                inputMemory = Marshal.AllocHGlobal(received);
                Marshal.Copy(buffer, 0, inputMemory, received);

                if (inputDescriptor != IntPtr.Zero)
                {
                    client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51051));
                    zwcymdtu.zdqplehe(ref inputDescriptor);
                }

                if (outputDescriptor != IntPtr.Zero)
                {
                    client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(50973));
                    zwcymdtu.zdqplehe(ref outputDescriptor);
                }

                // Input is the received token followed by an empty buffer. After the call the
                // package can turn that empty buffer into an extra-data entry that counts
                // unconsumed trailing bytes.
                zwcymdtu inputBuffers = new zwcymdtu();
                zwcymdtv.zqbgyelj secBuffer;
                secBuffer = new zwcymdtv.zqbgyelj(); secBuffer.zdaykmjs = zwcymdtv.znvgokyo; secBuffer.zdaykmjr = (uint)received; secBuffer.zdaykmjt = inputMemory;
                inputBuffers.zdqplegz(secBuffer);
                secBuffer = new zwcymdtv.zqbgyelj(); secBuffer.zdaykmjs = zwcymdtv.znvgokym; secBuffer.zdaykmjr = 0; secBuffer.zdaykmjt = IntPtr.Zero;
                inputBuffers.zdqplegz(secBuffer);
                client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(50894));
                inputDescriptor = inputBuffers.zdqplehb(zwcymdtv.znvgokyl);

                requestFlags = zwcymdtv.znvgokye | zwcymdtv.znvgokyf | zwcymdtv.znvgokyg | zwcymdtv.znvgokyi | zwcymdtv.znvgokyh | zwcymdtv.znvgokyj;

                // The output buffer starts empty. The requested flags include znvgokyi, and under
                // it the package supplies the output memory itself, which is why that memory is
                // released with ztpkhxpq once it has been copied.
                zwcymdtu outputBuffers = new zwcymdtu();
                secBuffer = new zwcymdtv.zqbgyelj(); secBuffer.zdaykmjs = zwcymdtv.znvgokyo; secBuffer.zdaykmjr = 0; secBuffer.zdaykmjt = IntPtr.Zero;
                outputBuffers.zdqplegz(secBuffer);
                client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(50822));
                outputDescriptor = outputBuffers.zdqplehb(zwcymdtv.znvgokyl);

                client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(50856));
                contextFlags = 0;
                status = zwcymdtv.ztpkhxpw(ref credentialHandle, ref contextHandle, IntPtr.Zero, requestFlags, 0, zwcymdtv.znvgokyk, inputDescriptor, 0, ref contextHandle, outputDescriptor, ref contextFlags, expiry);

                client.zfooctyy.zdfwxbka(String.Format(wcymdtx.zgnkpfjh(50758), status));

                // A token is sent on success, on continue, and also on a failure status when the
                // returned context flags contain znvgokyi. In that failure case the token still
                // goes to the server before the exception is thrown below.
                if (status == (int)zwcymdtv.znvgokxt || status == (int)zwcymdtv.znvgokxv || (status < 0 && (contextFlags & zwcymdtv.znvgokyi) > 0))
                {
                    // send the response token to the server if there is one
                    client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(50915));
                    zwcymdtv.zqbgyelj[] outputs = zwcymdtu.zdqplehf(outputDescriptor);
                    client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(50898));
                    // A status can finish with an empty output buffer, in which case nothing is
                    // written to the connection.
                    if (outputs.Length != 0 && outputs[0].zdaykmjt != IntPtr.Zero && outputs[0].zdaykmjr > 0)
                    {
                        byte[] token = new byte[outputs[0].zdaykmjr];
                        Marshal.Copy(outputs[0].zdaykmjt, token, 0, token.Length);
                        client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(50784));
                        zwcymdtv.ztpkhxpq(outputs[0].zdaykmjt);
                        client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(50714));
                        connection.zrihecsu(token, 0, token.Length);
                    }
                    client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(49576));
                }

                // On needs-more-input nothing else happens: received keeps its bytes, and the next
                // pass appends to them.
                if (status == (int)zwcymdtv.znvgokxy)
                {
                    client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(49595));
                }
                else
                {
                    if (status == (int)zwcymdtv.znvgokxt)
                    {
                        // authentication is complete; keep extra data from server and exit
                        client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(49512));
                        // Trailing bytes are the last zdaykmjr bytes of the buffered input. For
                        // example, with received = 1000 and an extra count of 200, bytes 800 to
                        // 999 are copied into extraData.
                        zwcymdtv.zqbgyelj[] inputs = zwcymdtu.zdqplehf(inputDescriptor);
                        client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(49353));
                        if (inputs.Length > 1 && inputs[1].zdaykmjs == zwcymdtv.znvgokyp && inputs[1].zdaykmjr > 0)
                        {
                            client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(49294));
                            zwcymdtv.zqbgyelj extra = inputs[1];
                            byte[] remaining = new byte[extra.zdaykmjr];
                            Buffer.BlockCopy(buffer, (int)(received - (long)extra.zdaykmjr), remaining, 0, remaining.Length);
                            extraData = (zwcymdry)remaining;
                            client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(49342));
                            return;
                        }
                        client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(52637));
                        // With no trailing bytes, any earlier extra data is cleared so that stale
                        // bytes are not handed back to the caller.
                        extraData.zvnkeljf();
                        return;
                    }

                    if (status < 0)
                    {
                        throw new Win32Exception(status);
                    }

                    // On this status received is left as is, so the next pass sends the same
                    // buffered bytes again under the continue status without reading.
                    if (status == (int)zwcymdtv.znvgokxz)
                    {
                        status = (int)zwcymdtv.znvgokxv;
                        client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(52559));
                    }
                    else
                    {
                        client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(52637));
                        // On continue, older extra data is dropped. Only the unconsumed tail of
                        // this input is kept, moved to the front of the buffer, and the next read
                        // appends after it.
                        extraData.zvnkeljf();
                        client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(52602));
                        zwcymdtv.zqbgyelj[] inputs = zwcymdtu.zdqplehf(inputDescriptor);
                        client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(49353));
                        if (inputs.Length > 1 && inputs[1].zdaykmjs == zwcymdtv.znvgokyp && inputs[1].zdaykmjr > 0)
                        {
                            // move the unprocessed data to the start of the buffer
                            client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51703));
                            zwcymdtv.zqbgyelj extra = inputs[1];
                            byte[] remaining = new byte[extra.zdaykmjr];
                            Buffer.BlockCopy(buffer, (int)(received - (long)extra.zdaykmjr), remaining, 0, remaining.Length);
                            received = remaining.Length;
                            // Example: with received = 1000 and an extra count of 200, bytes 800
                            // to 999 move to 0 to 199 and received becomes 200, so that 200 is not
                            // zero and is handed to the package on the next pass without a read.
                            Buffer.BlockCopy(remaining, 0, buffer, 0, received);
                            client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51624));
                        }
                        else
                        {
                            // Everything was consumed, so received = 0 makes the next pass read
                            // new data from the connection.
                            received = 0;
                        }
                    }
                }
            }
        }
        finally
        {
            // The finally block frees the last pass's unmanaged memory and descriptors both when
            // the loop returns and when it throws.
            if (inputMemory != IntPtr.Zero)
            {
                client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51551));
                Marshal.FreeHGlobal(inputMemory);
                client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51556));
            }
            if (inputDescriptor != IntPtr.Zero)
            {
                client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51459));
                zwcymdtu.zdqplehe(ref inputDescriptor);
                client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51556));
            }
            if (outputDescriptor != IntPtr.Zero)
            {
                client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51499));
                zwcymdtu.zdqplehe(ref outputDescriptor);
                client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51556));
            }
        }
    }

    /// <summary>
    /// True when extraData's zmjxdiqt is positive, that is, when bytes are waiting to be processed
    /// before the next read.
    /// </summary>
    public bool ztqiswjt
    {
        get
        {
            return extraData.zmjxdiqt > 0;
        }
    }
    public byte[] ztqiswju
    {
        get
        {
            return extraData.zmjxdiqu;
        }
    }

    /// <summary>
    /// Clears extraData after the caller has taken the pending bytes from ztqiswju.
    /// </summary>
    public void zjjrcqsr()
    {
        extraData.zvnkeljf();
    }

    // Creates the security context and returns the first handshake token
    byte[] CreateFirstToken()
    {
        // Uses credentialHandle, so a credential setup method must have succeeded first.
        // targetName is passed only here, on the first context call.
        uint requestFlags;
        int status;
        uint contextFlags;

        zwcymdtv.zqbgyelj[] outputs;

        byte[] token = null;
        IntPtr outputDescriptor = IntPtr.Zero;
        try
        {
            zwcymdtu outputBuffers = new zwcymdtu();
            zwcymdtv.zqbgyelj secBuffer = new zwcymdtv.zqbgyelj() { zdaykmjr = 0, zdaykmjs = zwcymdtv.znvgokyo, zdaykmjt = IntPtr.Zero };
            outputBuffers.zdqplegz(secBuffer);
            outputDescriptor = outputBuffers.zdqplehb(zwcymdtv.znvgokyl);

            requestFlags = zwcymdtv.znvgokye | zwcymdtv.znvgokyf | zwcymdtv.znvgokyg | zwcymdtv.znvgokyi | zwcymdtv.znvgokyh | zwcymdtv.znvgokyj;

            client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(52081));
            contextFlags = 0;
            status = zwcymdtv.ztpkhxpu(ref credentialHandle, IntPtr.Zero, targetName, requestFlags, 0, zwcymdtv.znvgokyk, IntPtr.Zero, 0, ref contextHandle, outputDescriptor, ref contextFlags, expiry);

            // Only the continue status is accepted. Anything else, including immediate success,
            // throws, and hasContext stays false.
            if (status != (int)zwcymdtv.znvgokxv)
                throw new Win32Exception(status);

            hasContext = true;

            client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(52011));
            outputs = zwcymdtu.zdqplehf(outputDescriptor);

            // The first call must produce a token to send. If it produces none, the method throws
            // with the znvgokxz code even though the context was created. hasContext is already
            // true at that point, so zjjrcqsw still deletes the context.
            if (outputs.Length != 0 && outputs[0].zdaykmjr > 0)
            {
                if (outputs[0].zdaykmjt != IntPtr.Zero)
                {
                    byte[] data = new byte[outputs[0].zdaykmjr];
                    Marshal.Copy(outputs[0].zdaykmjt, data, 0, (int)outputs[0].zdaykmjr);
                    // The package allocated this output memory, so it is freed right after its
                    // bytes are copied into the managed array.
                    zwcymdtv.ztpkhxpq(outputs[0].zdaykmjt);
                    token = data;
                    return token;
                }
            }

            client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51967));
            throw new Win32Exception((int)zwcymdtv.znvgokxz);
        }
        finally
        {
            // Only the descriptor is freed here. The token memory was already released on the
            // success path.
            if (outputDescriptor != IntPtr.Zero)
            {
                client.zfooctyy.zdfwxbka(wcymdtx.zgnkpfjh(51887));
                zwcymdtu.zdqplehe(ref outputDescriptor);
                outputDescriptor = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Must run after the handshake completes. It stores the sizes in streamSizes for zjjrcqsu and
    /// returns the largest message minus one; for example, a zhnraabv of 16384 gives 16383.
    /// </summary>
    public int zjjrcqst()
    {
        int result = zwcymdtv.ztpkhxqa(ref contextHandle, zwcymdtv.znvgokyc, ref streamSizes);
        if (result < 0)
            throw new Win32Exception(result);
        return (int)streamSizes.zhnraabv - 1;
    }

    // encrypt data for the session
    public byte[] zjjrcqsu(byte[] data, int offset, int count)
    {
        IntPtr message = IntPtr.Zero; int status;

        byte[] result, encrypted;

        IntPtr descriptor = IntPtr.Zero;
        IntPtr memory = IntPtr.Zero;
        try
        {
            int length = count;
            // count must not exceed zhnraabv - 1, which is the value zjjrcqst returned. Larger
            // input has to be split by the caller into several calls.
            if (length > (long)(streamSizes.zhnraabv - 1))
                throw new ArgumentOutOfRangeException(wcymdtx.zgnkpfjh(51831));
            // One block holds the header, message and trailer back to back, so the package can
            // encrypt in place. For example, a header of 5, a maximum message of 16384 and a
            // trailer of 36 give 16425 bytes.
            memory = Marshal.AllocHGlobal((int)(streamSizes.zhnraabt + streamSizes.zhnraabv + streamSizes.zhnraabu));

            message = new IntPtr(memory.ToInt64() + (int)streamSizes.zhnraabt);
            Marshal.Copy(data, offset, message, length);

            zwcymdtu buffers = new zwcymdtu();
            // Buffers are header, data, trailer and an empty one, each pointing into the single
            // block at offsets 0, zhnraabt and zhnraabt + length.
            buffers.zdqplegz(new zwcymdtv.zqbgyelj() { zdaykmjs = zwcymdtv.znvgokyr, zdaykmjr = streamSizes.zhnraabt, zdaykmjt = memory });
            buffers.zdqplegz(new zwcymdtv.zqbgyelj() { zdaykmjs = zwcymdtv.znvgokyn, zdaykmjr = (uint)length, zdaykmjt = message });
            buffers.zdqplegz(new zwcymdtv.zqbgyelj() { zdaykmjs = zwcymdtv.znvgokyq, zdaykmjr = streamSizes.zhnraabu, zdaykmjt = new IntPtr(message.ToInt64() + length) });
            buffers.zdqplegz(new zwcymdtv.zqbgyelj() { zdaykmjs = zwcymdtv.znvgokym, zdaykmjr = 0, zdaykmjt = IntPtr.Zero });

            descriptor = buffers.zdqplehb(zwcymdtv.znvgokyl);

            status = zwcymdtv.ztpkhxqb(ref contextHandle, 0, descriptor, 0);

            if (status < 0)
            {
                throw new Win32Exception(status);
            }
            else
            {
                zwcymdtv.zqbgyelj[] outputs = zwcymdtu.zdqplehf(descriptor);
                int total;
                // The encrypted record is copied from the start of the block using the header,
                // data and trailer counts the package returned. This works because the three parts
                // sit next to each other; with counts 5, 100 and 36, 141 bytes are copied.
                total = (int)(outputs[0].zdaykmjr + outputs[1].zdaykmjr + outputs[2].zdaykmjr);
                encrypted = new byte[total];
                Marshal.Copy(memory, encrypted, 0, total);
                result = encrypted;
            }
        }
        finally
        {
            // The finally block frees the block and descriptor even when the length check or the
            // encryption throws.
            if (memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
            }
            if (descriptor != IntPtr.Zero)
            {
                zwcymdtu.zdqplehe(ref descriptor);
            }
        }

        return result;
    }

    // decrypt data from the session
    // param data: security-encoded message
    // param offset: offset in the (data) param
    // param count: length of encoded msg IN THE param (data)
    // param renegotiated: set when the server asked for a new handshake
    // return: decoded msg, or null when more data is needed
    public byte[] zjjrcqsv(byte[] data, int offset, int count, ref bool renegotiated)
    {
        uint qualityOfProtection; int status; byte[] result = null; zwcymdtv.zqbgyelj[] outputs;
        byte[] extra = null;

        zwcymdtu buffers;

        renegotiated = false;
        IntPtr descriptor = IntPtr.Zero; IntPtr memory = IntPtr.Zero;
        try
        {
            // Copies count bytes into count + 1 bytes of unmanaged memory. The package decrypts in
            // place there, and the data and extra buffers it reports point into this block, so
            // they are copied out before the finally block frees it.
            memory = Marshal.AllocHGlobal(count + 1);
            Marshal.Copy(data, offset, memory, count);

            buffers = new zwcymdtu();
            buffers.zdqplegz(new zwcymdtv.zqbgyelj() { zdaykmjs = zwcymdtv.znvgokyn, zdaykmjr = (uint)count, zdaykmjt = memory });
            // Three empty buffers follow the data buffer so the package has slots to report the
            // decrypted data, header, trailer or extra entries.
            for (int i = 1; i <= 3; i++)
            {
                buffers.zdqplegz(new zwcymdtv.zqbgyelj() { zdaykmjs = zwcymdtv.znvgokym, zdaykmjr = 0, zdaykmjt = IntPtr.Zero });
            }

            descriptor = buffers.zdqplehb(zwcymdtv.znvgokyl);

            qualityOfProtection = 0;
            status = zwcymdtv.ztpkhxqc(ref contextHandle, descriptor, 0, ref qualityOfProtection);

            // Needs-more-input returns null. The caller has to add more bytes and call again with
            // the whole record.
            if (status == (int)zwcymdtv.znvgokxy)
                return null;

            else if (status != (int)zwcymdtv.znvgokxt && status != (int)zwcymdtv.znvgokya && status != (int)zwcymdtv.znvgokyb)
                throw new Win32Exception(status);

            byte[] decrypted = null;

            outputs = zwcymdtu.zdqplehf(descriptor);
            // Only the first non-empty data buffer and the first non-empty extra buffer are taken.
            // Later buffers of the same type are ignored.
            for (int index = 0; index < outputs.Length; ++index)
            {
                zwcymdtv.zqbgyelj secBuffer;
                secBuffer = outputs[index];

                if (decrypted == null && secBuffer.zdaykmjs == zwcymdtv.znvgokyn && secBuffer.zdaykmjr > 0)
                {
                    if (secBuffer.zdaykmjt != IntPtr.Zero)
                    {
                        decrypted = new byte[secBuffer.zdaykmjr];
                        Marshal.Copy(secBuffer.zdaykmjt, decrypted, 0, decrypted.Length);
                    }
                }

                if (extra == null && secBuffer.zdaykmjs == zwcymdtv.znvgokyp && secBuffer.zdaykmjr > 0)
                {
                    if (secBuffer.zdaykmjt != IntPtr.Zero)
                    {
                        extra = new byte[secBuffer.zdaykmjr];
                        Marshal.Copy(secBuffer.zdaykmjt, extra, 0, extra.Length);
                    }
                }
            }

            // On znvgokya the trailing bytes go into ContinueHandshake as pending input and are
            // not appended to extraData, because that handshake sets extraData itself. The method
            // then returns null with renegotiated set.
            if (status == (int)zwcymdtv.znvgokya)
            {
                ContinueHandshake(extra);
                renegotiated = true;
                return null;
            }

            // Unconsumed bytes are appended to any extra data already held, so a read that carried
            // several records keeps them in arrival order.
            if (extra != null)
                extraData = zwcymdry.zvnkelkh(extraData, extra, 0, extra.Length);

            // The result can be null when no data buffer held bytes, for example when the package
            // returned only extra data.
            result = decrypted;
        }
        finally
        {
            if (memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
            }
            if (descriptor != IntPtr.Zero)
            {
                zwcymdtu.zdqplehe(ref descriptor);
            }
        }

        return result;
    }

    // free all session resources;
    public void zjjrcqsw()
    {
        // Each resource is released at most once and its flag or pointer is cleared, so calling
        // this method again does nothing.
        if (expiry != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(expiry);
            expiry = IntPtr.Zero;
        }
        if (hasContext)
        {
            zwcymdtv.ztpkhxpy(ref contextHandle);
            hasContext = false;
        }
        if (hasCredential)
        {
            zwcymdtv.ztpkhxpz(ref credentialHandle);
            hasCredential = false;
        }
    }
}
