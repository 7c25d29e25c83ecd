/*
 * Sets up a native context by exchanging tokens over a zjlihygz transport, then uses that context
 * to wrap outgoing data and unwrap incoming data through the zjlihyhe calls. The order of use is:
 * one of the Acquire methods, then Handshake, then QueryStreamSizes before any Encrypt, with
 * Decrypt on received data and Release at the end. The steps share the credential handle, context
 * handle, expiry block and target name as instance state, so they must run in that order on one
 * instance. Bytes left over after the handshake or after decryption are kept in extraData, and the
 * caller reads them through HasExtraData, ExtraData and ClearExtraData. A failing native status is
 * thrown as a Win32Exception that carries the status code.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace EASendMail
{
    /// <summary>
    /// Holds native handles for one connection and is not built for concurrent use, because every
    /// method reads and writes the same fields. Release frees only what the two flags record as
    /// created.
    /// </summary>
    internal sealed class SspiSecureChannel
    {
        /// <summary>
        /// Filled by reference by the Acquire methods. It is then passed by reference to every
        /// context call, and Release frees it only if credentialAcquired is set.
        /// </summary>
        private zjlihyhe.zvcssxrs credentialHandle;
        /// <summary>
        /// Created by CreateInitialToken and updated in place by each zqtwrhxm call during the
        /// handshake. QueryStreamSizes, Encrypt and Decrypt then use it.
        /// </summary>
        private zjlihyhe.zvcssxrs contextHandle;
        /// <summary>
        /// Unmanaged block that each Acquire method allocates and that every credential and context
        /// call receives as its last argument. Release frees it and sets it back to zero.
        /// </summary>
        private IntPtr expiry = IntPtr.Zero;
        /// <summary>
        /// Set only after a credential call succeeds, so Release never frees a handle that was not
        /// filled.
        /// </summary>
        private bool credentialAcquired = false;
        /// <summary>
        /// Set only after the first context call returns zprxfgxt.
        /// </summary>
        private bool contextCreated = false;
        /// <summary>
        /// Passed only to the first context call in CreateInitialToken. The later zqtwrhxm calls do
        /// not take it.
        /// </summary>
        private String targetName = "";
        private zjlihygz transport;
        /// <summary>
        /// Ciphertext bytes that arrived beyond what a handshake or a decryption consumed. The
        /// caller must feed them back before it reads more from the transport.
        /// </summary>
        zjlihyfh extraData = new zjlihyfh();
        private SmtpClient client;
        /// <summary>
        /// Filled by QueryStreamSizes and read by Encrypt. Encrypt uses zrbutskh as the header
        /// size, zrbutskj as the largest body size and zrbutski as the trailer size.
        /// </summary>
        private zjlihyhe.zvcssxrm streamSizes;

        /// <summary>
        /// Stores the client, writer and domain for later steps, then gets a credential handle.
        /// With no token handle it first tries zqtwrhxj with the tlsCredential form. If a token
        /// handle is given, or that first call fails, it calls zqtwrhxi with schannelCredential.
        /// Any failure of the call that ran last throws a Win32Exception.
        /// </summary>
        public void AcquireCredentials(IntPtr tokenHandle, String domain, zjlihygz writer, SmtpClient smtpClient)
        {
            client = smtpClient;
            transport = writer;
            targetName = domain;
            // Sized as two zvcssxrt structures. A new block is allocated on every call to this
            // method.
            expiry = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(zjlihyhe.zvcssxrt)) * 2);
            // Both flags are reset first, so a thrown failure leaves Release with nothing to free
            // except expiry.
            credentialAcquired = false;
            contextCreated = false;

            zjlihyhe.zvcssxrn schannelCredential = new zjlihyhe.zvcssxrn();
            // The token handle is passed through a one-entry unmanaged array: zhyitmfr is the
            // count (1) and zhyitmfs points at a block holding one pointer-sized value.
            if (tokenHandle != IntPtr.Zero)
            {
                schannelCredential.zhyitmfr = 1;
                schannelCredential.zhyitmfs = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)));
                System.Runtime.InteropServices.Marshal.WriteIntPtr(schannelCredential.zhyitmfs, tokenHandle);
            }
            schannelCredential.zhyitmfq = zjlihyhe.zprxfgxj;
            schannelCredential.zhyitmfy = 0;
            schannelCredential.zhyitmfw = 0;
            schannelCredential.zhyitmfx = System.IntPtr.Zero;
            schannelCredential.zhyitmgc = (zjlihyhe.zprxfgxe | zjlihyhe.zprxfgxf);
            zjlihyhe.zvcssxro tlsCredential = new zjlihyhe.zvcssxro();
            tlsCredential.zovkbous = zjlihyhe.zprxfgxk;
            tlsCredential.zovkbova = (zjlihyhe.zprxfgxe | zjlihyhe.zprxfgxf);
            // The first credential form is tried first when no token handle is given. If one is
            // given or that call fails, the second form, built from schannelCredential, is tried
            // with the same settings.
            int errorcode = (int)zjlihyhe.zprxfgxr;
            // errorcode starts at the success value zprxfgxr. When a token handle is supplied this
            // call is skipped, and the condition below goes straight to the second form.
            if (tokenHandle == IntPtr.Zero)
                errorcode = zjlihyhe.zqtwrhxj(null, zjlihyhe.zprxfgwx, zjlihyhe.zprxfgxa, System.IntPtr.Zero, ref tlsCredential, System.IntPtr.Zero, System.IntPtr.Zero, ref credentialHandle, expiry);
            if (tokenHandle != IntPtr.Zero || errorcode != (int)zjlihyhe.zprxfgxr)
            {
                errorcode = zjlihyhe.zqtwrhxi(null, zjlihyhe.zprxfgwx, zjlihyhe.zprxfgxa, System.IntPtr.Zero, ref schannelCredential, System.IntPtr.Zero, System.IntPtr.Zero, ref credentialHandle, expiry);
            }
            // The pointer block is freed right after the credential call, whether the call
            // succeeded or failed. This happens before the possible throw, so the throw cannot
            // skip it.
            if (tokenHandle != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(schannelCredential.zhyitmfs);
            }
            if (errorcode != (int)zjlihyhe.zprxfgxr)
            {
                throw new Win32Exception(errorcode);
            }
            credentialAcquired = true;
        }

        /// <summary>
        /// Same setup as AcquireCredentials, but it always uses only the schannelCredential form
        /// through zqtwrhxi, with no tlsCredential attempt. It throws a Win32Exception on any
        /// status other than zprxfgxr.
        /// </summary>
        public void AcquireClientCredentials(IntPtr tokenHandle, String domain, zjlihygz writer, SmtpClient smtpClient)
        {
            client = smtpClient;
            transport = writer;
            targetName = domain;
            expiry = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(zjlihyhe.zvcssxrt)) * 2);
            credentialAcquired = false;
            contextCreated = false;

            zjlihyhe.zvcssxrn schannelCredential = new zjlihyhe.zvcssxrn();
            if (tokenHandle != IntPtr.Zero)
            {
                schannelCredential.zhyitmfr = 1;
                schannelCredential.zhyitmfs = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)));
                System.Runtime.InteropServices.Marshal.WriteIntPtr(schannelCredential.zhyitmfs, tokenHandle);
            }
            schannelCredential.zhyitmfq = zjlihyhe.zprxfgxj;
            schannelCredential.zhyitmfy = 0;
            schannelCredential.zhyitmfw = 0;
            schannelCredential.zhyitmfx = System.IntPtr.Zero;
            schannelCredential.zhyitmgc = (zjlihyhe.zprxfgxe | zjlihyhe.zprxfgxf);
            int errorcode = zjlihyhe.zqtwrhxi(null, zjlihyhe.zprxfgwx, zjlihyhe.zprxfgxa, System.IntPtr.Zero, ref schannelCredential, System.IntPtr.Zero, System.IntPtr.Zero, ref credentialHandle, expiry);
            if (tokenHandle != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(schannelCredential.zhyitmfs);
            }
            if (errorcode != (int)zjlihyhe.zprxfgxr)
            {
                throw new Win32Exception(errorcode);
            }
            credentialAcquired = true;
        }

        /// <summary>
        /// Requires a successful Acquire call first, because it uses the stored credential handle,
        /// transport and client. The first token is written to the transport before any reply is
        /// read. ContinueHandshake starts with null, so its loop begins by reading from the
        /// transport.
        /// </summary>
        public void Handshake()
        {
            byte[] initialToken = CreateInitialToken();
            transport.zbrvvahd(initialToken, 0, initialToken.Length);
            client.znlutajj.zbhtvugv(jlihyhg.zraituxv(895));
            ContinueHandshake(null);
        }

        /// <summary>
        /// Runs the token exchange loop until the context call returns zprxfgxr, which ends it, or
        /// a negative status, which throws. The loop keeps going while the status is zprxfgxt,
        /// zprxfgxw or zprxfgxx. A non-empty response becomes the first input, which is how Decrypt
        /// resumes the exchange with bytes it already holds.
        /// </summary>
        private void ContinueHandshake(byte[] response)
        {
            uint contextRequirements;
            uint contextAttributes;
            int status;
            zjlihyhe.zvcssxrq[] outputBuffers;
            zjlihyhe.zvcssxrq extraBuffer;
            byte[] extraBytes;

            // Received bytes collect in bytesReceived, and each read is capped at cbMaxToken minus
            // what is already held. For example, with 100 bytes held the next read may add at most
            // 131072 - 100 = 130972 bytes.
            int cbMaxToken = 131072;
            byte[] bytesReceived = new byte[cbMaxToken + 1];
            IntPtr outToken = IntPtr.Zero;
            IntPtr inToken = IntPtr.Zero;
            IntPtr buffer = IntPtr.Zero;

            try
            {
                int bytesReceivedLen = 0;
                status = (int)zjlihyhe.zprxfgxt;
                if (response != null && response.Length != 0)
                {
                    System.Buffer.BlockCopy(response, 0, bytesReceived, 0, response.Length);
                    bytesReceivedLen = response.Length;
                }
                while (status == (int)zjlihyhe.zprxfgxt || status == (int)zjlihyhe.zprxfgxw || status == (int)zjlihyhe.zprxfgxx)
                {
                    // Reads only when nothing is held or the last call said zprxfgxw. A zprxfgxw
                    // read appends after the bytes already held, so a partial message grows until
                    // it is complete.
                    if (bytesReceivedLen == 0 || status == (int)zjlihyhe.zprxfgxw)
                    {
                        bytesReceivedLen = bytesReceivedLen + transport.zbrvvahe(bytesReceived, bytesReceivedLen, cbMaxToken - bytesReceivedLen);
                        client.znlutajj.zbhtvugv(String.Format(jlihyhg.zraituxv(812), bytesReceivedLen));
                    }
                    // The unmanaged copy from the previous pass is freed before a new one of the
                    // current length is made. This keeps one buffer alive at a time, and the
                    // finally block frees the last one.
                    if (buffer != IntPtr.Zero)
                    {
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(999));
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                        buffer = IntPtr.Zero;
                    }
                    client.znlutajj.zbhtvugv(jlihyhg.zraituxv(976));

                    buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytesReceivedLen);

                    System.Runtime.InteropServices.Marshal.Copy(bytesReceived, 0, buffer, bytesReceivedLen);

                    // The descriptors from the previous pass are released before new ones are
                    // built in their variables.
                    if (inToken != IntPtr.Zero)
                    {
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(957));
                        zjlihyhd.zouhngjv(ref inToken);
                    }

                    if (outToken != IntPtr.Zero)
                    {
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(3179));
                        zjlihyhd.zouhngjv(ref outToken);
                    }

                    // The input descriptor has two entries. The first, of type zprxfgym, holds all
                    // held bytes. The second, of type zprxfgyk, is empty, and the call may turn it
                    // into a zprxfgyn entry that reports unconsumed bytes.
                    zjlihyhd inbuf = new zjlihyhd();
                    zjlihyhe.zvcssxrq inBuffer = new zjlihyhe.zvcssxrq();
                    inBuffer.zhbbpyio = zjlihyhe.zprxfgym;
                    inBuffer.zhbbpyin = (uint)bytesReceivedLen;
                    inBuffer.zhbbpyip = buffer;
                    inbuf.zouhngjq(inBuffer);

                    inBuffer = new zjlihyhe.zvcssxrq();
                    inBuffer.zhbbpyio = zjlihyhe.zprxfgyk;
                    inBuffer.zhbbpyin = 0;
                    inBuffer.zhbbpyip = System.IntPtr.Zero;
                    inbuf.zouhngjq(inBuffer);

                    client.znlutajj.zbhtvugv(jlihyhg.zraituxv(3074));
                    inToken = inbuf.zouhngjs(zjlihyhe.zprxfgyj);

                    contextRequirements = zjlihyhe.zprxfgyc | zjlihyhe.zprxfgyd | zjlihyhe.zprxfgye | zjlihyhe.zprxfgyg | zjlihyhe.zprxfgyf | zjlihyhe.zprxfgyh;

                    // One empty output entry of type zprxfgym is given. The reply token is then
                    // read back from the same descriptor after the call, and its memory is freed
                    // with zqtwrhxg.
                    zjlihyhd outbuf = new zjlihyhd();
                    zjlihyhe.zvcssxrq outBuffer = new zjlihyhe.zvcssxrq();
                    outBuffer.zhbbpyio = zjlihyhe.zprxfgym;
                    outBuffer.zhbbpyin = 0;
                    outBuffer.zhbbpyip = System.IntPtr.Zero;
                    outbuf.zouhngjq(outBuffer);
                    client.znlutajj.zbhtvugv(jlihyhg.zraituxv(3618));
                    outToken = outbuf.zouhngjs(zjlihyhe.zprxfgyj);

                    client.znlutajj.zbhtvugv(jlihyhg.zraituxv(3807));
                    contextAttributes = 0;
                    // contextHandle is passed as both the existing context and the output context,
                    // so each pass updates the same handle.
                    status = zjlihyhe.zqtwrhxm(ref credentialHandle, ref contextHandle, System.IntPtr.Zero, contextRequirements, 0, zjlihyhe.zprxfgyi, inToken, 0, ref contextHandle, outToken, ref contextAttributes, expiry);

                    client.znlutajj.zbhtvugv(String.Format(jlihyhg.zraituxv(3272), status));

                    // A reply token is sent on success, on zprxfgxt, or on a negative status when
                    // the returned attributes include zprxfgyg. In that last case the bytes still
                    // reach the peer before the negative status throws below.
                    if (status == (int)zjlihyhe.zprxfgxr || status == (int)zjlihyhe.zprxfgxt ||
                        (status < 0 && (contextAttributes & zjlihyhe.zprxfgyg) > 0))
                    {
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(3407));
                        outputBuffers = zjlihyhd.zouhngjw(outToken);
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(3310));
                        if (outputBuffers.Length != 0)
                        {
                            if (outputBuffers[0].zhbbpyip != System.IntPtr.Zero && outputBuffers[0].zhbbpyin > 0)
                            {
                                // The token is copied to a managed array before zqtwrhxg frees the
                                // native memory, and only then written to the transport.
                                byte[] outputToken = new byte[outputBuffers[0].zhbbpyin];
                                System.Runtime.InteropServices.Marshal.Copy(outputBuffers[0].zhbbpyip, outputToken, 0, outputToken.Length);

                                client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2097));

                                zjlihyhe.zqtwrhxg(outputBuffers[0].zhbbpyip);
                                client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2259));

                                transport.zbrvvahd(outputToken, 0, outputToken.Length);
                            }
                        }
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2200));
                    }

                    // For zprxfgxw nothing else is done here. The loop reads more on its next
                    // pass.
                    if (status == (int)zjlihyhe.zprxfgxw)
                    {
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2180));
                    }
                    else if (status == (int)zjlihyhe.zprxfgxr)
                    {
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2381));

                        zjlihyhe.zvcssxrq[] inputBuffers = zjlihyhd.zouhngjw(inToken);
                        // Bytes received beyond the last handshake message are kept for the first read.
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2345));
                        // A zprxfgyn entry in the second input slot reports how many trailing
                        // bytes were not consumed. They are the last bytes received. For example,
                        // with 1500 bytes held and 200 unconsumed, the copy starts at offset 1300.
                        if (inputBuffers.Length > 1 && inputBuffers[1].zhbbpyio == zjlihyhe.zprxfgyn && inputBuffers[1].zhbbpyin > 0)
                        {
                            client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2331));

                            extraBuffer = inputBuffers[1];
                            extraBytes = new byte[extraBuffer.zhbbpyin];
                            System.Buffer.BlockCopy(bytesReceived, (int)(bytesReceivedLen - extraBuffer.zhbbpyin), extraBytes, 0, extraBytes.Length);
                            extraData = (zjlihyfh)extraBytes;
                            client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2508));
                            return;
                        }
                        // With no leftover bytes, extraData is emptied so that no stale bytes from
                        // an earlier exchange remain.
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2623));
                        extraData.zxrcyonk();
                        return;
                    }
                    else if (status < 0)
                    {
                        throw new Win32Exception(status);
                    }
                    else if (status == (int)zjlihyhe.zprxfgxx)
                    {
                        status = (int)zjlihyhe.zprxfgxt;
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2811));
                    }
                    else
                    {
                        // Any other non-negative status, such as zprxfgxt, means the exchange
                        // continues. Leftover bytes are moved to the start of bytesReceived as the
                        // next input. Without leftovers the count is set to zero so the next pass
                        // reads fresh data.
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2623));
                        extraData.zxrcyonk();
                        // Unprocessed bytes belong to the next handshake message.
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2722));
                        zjlihyhe.zvcssxrq[] inputBuffers = zjlihyhd.zouhngjw(inToken);
                        client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2345));
                        if (inputBuffers.Length > 1 && inputBuffers[1].zhbbpyio == zjlihyhe.zprxfgyn && inputBuffers[1].zhbbpyin > 0)
                        {
                            client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2907));

                            extraBuffer = inputBuffers[1];
                            extraBytes = new byte[extraBuffer.zhbbpyin];
                            System.Buffer.BlockCopy(bytesReceived, (int)(bytesReceivedLen - extraBuffer.zhbbpyin), extraBytes, 0, extraBytes.Length);
                            bytesReceivedLen = extraBytes.Length;
                            System.Buffer.BlockCopy(extraBytes, 0, bytesReceived, 0, bytesReceivedLen);
                            client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2846));
                        }
                        else
                        {
                            bytesReceivedLen = 0;
                        }
                    }
                }
            }
            finally
            {
                // Frees the last unmanaged copy and both descriptors on every exit, including a
                // thrown Win32Exception or the early returns on success.
                if (buffer != IntPtr.Zero)
                {
                    client.znlutajj.zbhtvugv(jlihyhg.zraituxv(3023));
                    Marshal.FreeHGlobal(buffer);
                    client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2952));
                }
                if (inToken != IntPtr.Zero)
                {
                    client.znlutajj.zbhtvugv(jlihyhg.zraituxv(29817));
                    zjlihyhd.zouhngjv(ref inToken);
                    client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2952));
                }
                if (outToken != IntPtr.Zero)
                {
                    client.znlutajj.zbhtvugv(jlihyhg.zraituxv(29807));
                    zjlihyhd.zouhngjv(ref outToken);
                    client.znlutajj.zbhtvugv(jlihyhg.zraituxv(2952));
                }
            }
        }

        /// <summary>
        /// True when extraData.zbtwujwq is above zero, meaning leftover bytes are waiting to be
        /// passed to Decrypt.
        /// </summary>
        public bool HasExtraData
        {
            get
            {
                return extraData.zbtwujwq > 0;
            }
        }

        public byte[] ExtraData
        {
            get
            {
                return extraData.zbtwujwr;
            }
        }

        /// <summary>
        /// Empties extraData, which the caller does after it has consumed the bytes from ExtraData.
        /// </summary>
        public void ClearExtraData()
        {
            extraData.zxrcyonk();
        }

        /// <summary>
        /// Makes the first context call with the target name and no input, and returns the first
        /// token as a managed array. Only the status zprxfgxt is accepted. Any other status,
        /// including zprxfgxr, throws a Win32Exception.
        /// </summary>
        private byte[] CreateInitialToken()
        {
            uint contextAttr;
            uint fContextAttr;
            int status;
            zjlihyhe.zvcssxrq[] outputBuffer;

            IntPtr token = IntPtr.Zero;

            try
            {
                zjlihyhd inbuf = new zjlihyhd();
                zjlihyhe.zvcssxrq inBuffer = new zjlihyhe.zvcssxrq();
                inBuffer.zhbbpyin = 0;
                inBuffer.zhbbpyio = zjlihyhe.zprxfgym;
                inBuffer.zhbbpyip = System.IntPtr.Zero;
                inbuf.zouhngjq(inBuffer);
                token = inbuf.zouhngjs(zjlihyhe.zprxfgyj);

                // Uses the same requirement flags as zqtwrhxm in ContinueHandshake, so the context
                // is asked for the same attributes on every pass.
                contextAttr = zjlihyhe.zprxfgyc | zjlihyhe.zprxfgyd | zjlihyhe.zprxfgye | zjlihyhe.zprxfgyg | zjlihyhe.zprxfgyf | zjlihyhe.zprxfgyh;

                client.znlutajj.zbhtvugv(jlihyhg.zraituxv(30428));
                fContextAttr = 0;

                status = zjlihyhe.zqtwrhxk(ref credentialHandle, System.IntPtr.Zero, targetName, contextAttr, 0, zjlihyhe.zprxfgyi, System.IntPtr.Zero, 0, ref contextHandle, token, ref fContextAttr, expiry);

                if (status != (int)zjlihyhe.zprxfgxt)
                {
                    throw new Win32Exception(status);
                }
                // Set as soon as the call succeeds, so Release frees the context even if no token
                // is produced below.
                contextCreated = true;

                client.znlutajj.zbhtvugv(jlihyhg.zraituxv(30394));
                outputBuffer = zjlihyhd.zouhngjw(token);
                if (outputBuffer.Length != 0)
                {
                    if (outputBuffer[0].zhbbpyin > 0 && outputBuffer[0].zhbbpyip != System.IntPtr.Zero)
                    {
                        byte[] initialToken = new byte[outputBuffer[0].zhbbpyin];
                        // The native token memory is freed with zqtwrhxg right after the copy. The
                        // descriptor itself is freed in the finally block.
                        Marshal.Copy(outputBuffer[0].zhbbpyip, initialToken, 0, (int)outputBuffer[0].zhbbpyin);
                        zjlihyhe.zqtwrhxg(outputBuffer[0].zhbbpyip);
                        return initialToken;
                    }
                }

                // An empty output is treated as a failure and thrown as a Win32Exception with the
                // zprxfgxx code.
                client.znlutajj.zbhtvugv(jlihyhg.zraituxv(30579));
                throw new Win32Exception((int)zjlihyhe.zprxfgxx);
            }
            finally
            {
                if (token != System.IntPtr.Zero)
                {
                    client.znlutajj.zbhtvugv(jlihyhg.zraituxv(30564));
                    zjlihyhd.zouhngjv(ref token);
                    token = System.IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Must follow a completed handshake and come before Encrypt, which reads the sizes it
        /// stores. It returns zrbutskj minus one, the largest length Encrypt accepts. For example,
        /// if zrbutskj is 16384, callers must split data into chunks of at most 16383 bytes.
        /// </summary>
        public int QueryStreamSizes()
        {
            int errorCode = zjlihyhe.zqtwrhxq(ref contextHandle, zjlihyhe.zprxfgya, ref streamSizes);
            if (errorCode < 0)
            {
                throw new Win32Exception(errorCode);
            }
            return (int)streamSizes.zrbutskj - 1;
        }

        /// <summary>
        /// Wraps one chunk of at most zrbutskj - 1 bytes into a single buffer laid out as header,
        /// body and trailer. With header 5, length 100 and trailer 32, the body starts at offset 5
        /// and the trailer at offset 105, so up to 137 bytes are returned.
        /// </summary>
        public byte[] Encrypt(byte[] data, int offset, int length)
        {
            IntPtr descriptor = IntPtr.Zero;
            IntPtr messageP = IntPtr.Zero;
            int status;

            try
            {
                IntPtr body;
                int bodyLength = length;
                if (bodyLength > (streamSizes.zrbutskj - 1))
                {
                    throw new ArgumentOutOfRangeException(jlihyhg.zraituxv(30464));
                }
                byte[] returnValue;
                int Bytes;

                // The block is sized for the largest body, so any accepted length fits between the
                // header and the trailer.
                messageP = Marshal.AllocHGlobal((int)(streamSizes.zrbutskh + streamSizes.zrbutskj + streamSizes.zrbutski));

                body = new IntPtr(messageP.ToInt64() + (int)streamSizes.zrbutskh);
                Marshal.Copy(data, offset, body, bodyLength);

                zjlihyhd inbuf = new zjlihyhd();
                // Four entries: header (zprxfgyp), body (zprxfgyl), trailer (zprxfgyo) and an
                // empty zprxfgyk. The header and trailer sizes come from streamSizes.
                inbuf.zouhngjq(new zjlihyhe.zvcssxrq { zhbbpyin = streamSizes.zrbutskh, zhbbpyio = zjlihyhe.zprxfgyp, zhbbpyip = messageP });
                inbuf.zouhngjq(new zjlihyhe.zvcssxrq { zhbbpyin = (uint)bodyLength, zhbbpyio = zjlihyhe.zprxfgyl, zhbbpyip = body });
                inbuf.zouhngjq(new zjlihyhe.zvcssxrq { zhbbpyin = streamSizes.zrbutski, zhbbpyio = zjlihyhe.zprxfgyo, zhbbpyip = new IntPtr(body.ToInt64() + bodyLength) });
                inbuf.zouhngjq(new zjlihyhe.zvcssxrq { zhbbpyin = 0, zhbbpyio = zjlihyhe.zprxfgyk, zhbbpyip = IntPtr.Zero });
                descriptor = inbuf.zouhngjs(zjlihyhe.zprxfgyj);

                status = zjlihyhe.zqtwrhxr(ref contextHandle, 0, descriptor, 0);

                if (status < 0)
                {
                    throw new Win32Exception(status);
                }

                // The lengths are read back after the call. Because the three regions are
                // contiguous from messageP, the sum of their lengths is the number of bytes to
                // copy.
                zjlihyhe.zvcssxrq[] buffers = zjlihyhd.zouhngjw(descriptor);
                Bytes = (int)(buffers[0].zhbbpyin + buffers[1].zhbbpyin + buffers[2].zhbbpyin);
                returnValue = new byte[Bytes];
                Marshal.Copy(messageP, returnValue, 0, Bytes);
                return returnValue;
            }
            finally
            {
                if (messageP != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(messageP);
                }
                if (descriptor != IntPtr.Zero)
                {
                    zjlihyhd.zouhngjv(ref descriptor);
                }
            }
        }

        /// <summary>
        /// Unwraps one received record. It returns null when more bytes are needed (zprxfgxw) or
        /// when the peer restarted the exchange (zprxfgxy). In the zprxfgxy case it runs the
        /// handshake again and sets renegotiated. Otherwise it returns the plaintext, which may be
        /// null if the call produced no data entry.
        /// </summary>
        public byte[] Decrypt(byte[] data, int offset, int length, ref bool renegotiated)
        {
            renegotiated = false;
            zjlihyhd inbuf;
            IntPtr descriptor = IntPtr.Zero;
            IntPtr cmdIncoming = IntPtr.Zero;
            uint qualityOfProtection;
            int status;
            byte[] returnValue;
            byte[] result;
            byte[] extraBytes;
            zjlihyhe.zvcssxrq[] buffers;
            int i;
            zjlihyhe.zvcssxrq current;

            try
            {
                // The received bytes are copied into unmanaged memory, and the call works on that
                // copy. The output entries are copied out before the finally block frees it.
                cmdIncoming = Marshal.AllocHGlobal(length + 1);
                Marshal.Copy(data, offset, cmdIncoming, length);
                inbuf = new zjlihyhd();
                inbuf.zouhngjq(new zjlihyhe.zvcssxrq { zhbbpyin = (uint)length, zhbbpyio = zjlihyhe.zprxfgyl, zhbbpyip = cmdIncoming });
                // Adds three empty zprxfgyk entries after the data entry, so the call has slots to
                // report the header, trailer and leftover parts.
                i = 1;
                while (i <= 3)
                {
                    inbuf.zouhngjq(new zjlihyhe.zvcssxrq { zhbbpyin = 0, zhbbpyio = zjlihyhe.zprxfgyk, zhbbpyip = IntPtr.Zero });
                    i = i + 1;
                }
                descriptor = inbuf.zouhngjs(zjlihyhe.zprxfgyj);
                qualityOfProtection = 0;
                status = zjlihyhe.zqtwrhxs(ref contextHandle, descriptor, 0, ref qualityOfProtection);
                // zprxfgxw means the record is incomplete. The caller must gather more bytes and
                // call again with the whole record.
                if (status == (int)zjlihyhe.zprxfgxw)
                {
                    return null;
                }
                if (status != (int)zjlihyhe.zprxfgxr && status != (int)zjlihyhe.zprxfgxy && status != (int)zjlihyhe.zprxfgxz)
                {
                    throw new Win32Exception(status);
                }
                returnValue = null;
                extraBytes = null;

                buffers = zjlihyhd.zouhngjw(descriptor);
                // Takes the first non-empty data entry as plaintext and the first non-empty
                // zprxfgyn entry as leftover ciphertext. Any later entries of the same type are
                // ignored.
                for (int x = 0; x < buffers.Length; x++)
                {
                    current = buffers[x];
                    if (returnValue == null && current.zhbbpyio == zjlihyhe.zprxfgyl &&
                        current.zhbbpyin > 0 && current.zhbbpyip != IntPtr.Zero)
                    {
                        returnValue = new byte[current.zhbbpyin];
                        Marshal.Copy(current.zhbbpyip, returnValue, 0, returnValue.Length);
                    }
                    else if (extraBytes == null && current.zhbbpyio == zjlihyhe.zprxfgyn &&
                        current.zhbbpyin > 0 && current.zhbbpyip != IntPtr.Zero)
                    {
                        extraBytes = new byte[current.zhbbpyin];
                        Marshal.Copy(current.zhbbpyip, extraBytes, 0, extraBytes.Length);
                    }
                }
                // On zprxfgxy the leftover bytes start the new exchange, and any plaintext found
                // in this call is not returned.
                if (status == (int)zjlihyhe.zprxfgxy)
                {
                    ContinueHandshake(extraBytes);
                    renegotiated = true;
                    return null;
                }
                // Leftover bytes from a successful call are given to zjlihyfh.zxrcyoom together
                // with the current extraData, and its result replaces extraData.
                if (extraBytes != null)
                {
                    extraData = zjlihyfh.zxrcyoom(extraData, extraBytes, 0, extraBytes.Length);
                }
                result = returnValue;
            }
            finally
            {
                if (cmdIncoming != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(cmdIncoming);
                }
                if (descriptor != IntPtr.Zero)
                {
                    zjlihyhd.zouhngjv(ref descriptor);
                }
            }
            return result;
        }

        /// <summary>
        /// Frees the expiry block, then the context, then the credential handle, each only if it
        /// exists. The fields are reset, so a second call frees nothing more.
        /// </summary>
        public void Release()
        {
            if (expiry != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(expiry);
                expiry = System.IntPtr.Zero;
            }
            if (contextCreated)
            {
                zjlihyhe.zqtwrhxo(ref contextHandle);
                contextCreated = false;
            }
            if (credentialAcquired)
            {
                zjlihyhe.zqtwrhxp(ref credentialHandle);
                credentialAcquired = false;
            }
        }
    }
}
