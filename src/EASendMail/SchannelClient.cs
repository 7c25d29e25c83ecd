/*
 * Runs the client side of a secure channel over an existing stream through native security calls
 * wrapped by zgbybylp, then encrypts and decrypts records once the channel is up. A caller first
 * gets a credential handle with AcquireCredentials or AcquireLegacyCredentials, which also store
 * the server name, the stream and the SMTP client used for logging. Handshake then creates the
 * context, sends its first token and loops over server replies until the context is complete.
 * GetMaxMessageSize must run before Encrypt, because it fills the size record that Encrypt lays
 * out its buffers by. Bytes received beyond what a handshake round or a decrypted record used are
 * kept in extraBuffer for the caller, and Release frees whatever the flags say was created.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace EASendMail
{
    internal sealed class SchannelClient
    {
        /// <summary>
        /// Filled by the acquire call through ref and passed to every context call; freed in
        /// Release only while credHandleAcquired is true.
        /// </summary>
        zgbybylp.zdcxtiiv credHandle;
        /// <summary>
        /// Created by CreateClientHello, then passed in HandshakeLoop as both the existing context
        /// and the output, so the same handle is updated in place each round.
        /// </summary>
        zgbybylp.zdcxtiiv contextHandle;
        bool credHandleAcquired = false;
        bool contextCreated = false;
        /// <summary>
        /// Unmanaged block, two zdcxtiiw structures in size, given as the expiry output of every
        /// credential and context call; each acquire method allocates it and Release frees it.
        /// </summary>
        nint expiryPtr = IntPtr.Zero;
        string targetName = "";
        /// <summary>
        /// Transport for raw channel bytes: zmwjjvwd writes tokens to it and zmwjjvwe reads server
        /// data into the handshake buffer.
        /// </summary>
        zgbybylk connection;
        EASendMail.SmtpClient client;
        /// <summary>
        /// Holds bytes that arrived after the end of the handshake or after a decrypted record;
        /// callers read them through HasExtraData and ExtraData.
        /// </summary>
        zgbybyjs extraBuffer = new zgbybyjs();
        /// <summary>
        /// Set only by GetMaxMessageSize; Encrypt uses zkqnaspi as the leading region size,
        /// zkqnaspk as the payload limit and zkqnaspj as the trailing region size, so it is all
        /// zero until that query runs.
        /// </summary>
        zgbybylp.zdcxtiip streamSizes;

        /// <summary>
        /// Stores the server name, stream and client, builds both credential structures with the
        /// same protocol flags, and throws Win32Exception with the native status if no handle could
        /// be acquired; credHandleAcquired becomes true only on success.
        /// </summary>
        public void AcquireCredentials(nint certContext, string serverName, zgbybylk stream, EASendMail.SmtpClient smtpClient)
        {
            client = smtpClient;

            credHandleAcquired = false;

            zgbybylp.zdcxtiiq SchannelCred;
            zgbybylp.zdcxtiir SchannelClientCredential;
            int ss;

            // Allocated again on every call and kept until Release, because each later context
            // call writes the expiry into it.
            expiryPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zgbybylp.zdcxtiiw)) * 2);

            SchannelClientCredential = new zgbybylp.zdcxtiir();

            SchannelCred = new zgbybylp.zdcxtiiq();

            // With a certificate, zsjlfwkq points to a one-entry unmanaged array holding the
            // certificate pointer and zsjlfwkp gives the count 1; the array is needed only during
            // the acquire call.
            if (certContext != IntPtr.Zero)
            {
                SchannelCred.zsjlfwkp = 1;

                SchannelCred.zsjlfwkq = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));

                Marshal.WriteIntPtr(SchannelCred.zsjlfwkq, certContext);
            }

            contextCreated = false;

            targetName = serverName;

            connection = stream;

            SchannelCred.zsjlfwko = zgbybylp.zyceeoyc;
            SchannelCred.zsjlfwkv = IntPtr.Zero;
            SchannelCred.zsjlfwkw = 0;

            // The same two flags go into both structures, so the handle has these settings
            // whichever structure is finally used.
            SchannelClientCredential.zxajncpc = zgbybylp.zyceeoxx | zgbybylp.zyceeoxy;
            SchannelClientCredential.zxajncou = zgbybylp.zyceeoyd;
            SchannelCred.zsjlfwla = zgbybylp.zyceeoxx | zgbybylp.zyceeoxy;
            SchannelCred.zsjlfwku = 0;

            // The newer credential structure is tried first when no certificate is given. If one
            // is given or that call fails, the older structure is used with the certificate and
            // settings.
            ss = (int)zgbybylp.zyceeoyk;
            // ss is preset to the success value zyceeoyk only so that it has a value; when a
            // certificate is given this call is skipped, and the certContext test below alone
            // sends control to zsbgvigt.
            if (certContext == IntPtr.Zero)
                ss = zgbybylp.zsbgvigu(null, zgbybylp.zyceeoxq, zgbybylp.zyceeoxt, IntPtr.Zero, ref SchannelClientCredential, IntPtr.Zero, IntPtr.Zero, ref credHandle, expiryPtr);
            if (certContext != IntPtr.Zero || ss != (int)zgbybylp.zyceeoyk)
            {
                ss = zgbybylp.zsbgvigt(null, zgbybylp.zyceeoxq, zgbybylp.zyceeoxt, IntPtr.Zero, ref SchannelCred, IntPtr.Zero, IntPtr.Zero, ref credHandle, expiryPtr);
            }

            // The certificate array is freed before the status check, so it is released on failure
            // as well as on success.
            if (certContext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(SchannelCred.zsjlfwkq);
            }

            // On failure credHandleAcquired stays false, so Release will not free credHandle,
            // while expiryPtr stays allocated until Release.
            if (ss != (int)zgbybylp.zyceeoyk)
            {
                throw new Win32Exception(ss);
            }

            credHandleAcquired = true;
        }

        /// <summary>
        /// Same setup as AcquireCredentials, but it goes straight to zsbgvigt with the older
        /// structure and never tries the newer one.
        /// </summary>
        public void AcquireLegacyCredentials(nint certContext, string serverName, zgbybylk stream, EASendMail.SmtpClient smtpClient)
        {
            client = smtpClient;

            credHandleAcquired = false;

            zgbybylp.zdcxtiiq SchannelCred;
            int ss;

            expiryPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zgbybylp.zdcxtiiw)) * 2);

            SchannelCred = new zgbybylp.zdcxtiiq();

            if (certContext != IntPtr.Zero)
            {
                SchannelCred.zsjlfwkp = 1;

                SchannelCred.zsjlfwkq = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));

                Marshal.WriteIntPtr(SchannelCred.zsjlfwkq, certContext);
            }

            contextCreated = false;

            targetName = serverName;

            connection = stream;

            SchannelCred.zsjlfwko = zgbybylp.zyceeoyc;
            SchannelCred.zsjlfwkv = IntPtr.Zero;
            SchannelCred.zsjlfwkw = 0;

            SchannelCred.zsjlfwla = zgbybylp.zyceeoxx | zgbybylp.zyceeoxy;
            SchannelCred.zsjlfwku = 0;


            ss = zgbybylp.zsbgvigt(null, zgbybylp.zyceeoxq, zgbybylp.zyceeoxt, IntPtr.Zero, ref SchannelCred, IntPtr.Zero, IntPtr.Zero, ref credHandle, expiryPtr);

            if (certContext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(SchannelCred.zsjlfwkq);
            }

            if (ss != (int)zgbybylp.zyceeoyk)
            {
                throw new Win32Exception(ss);
            }

            credHandleAcquired = true;
        }


        /// <summary>
        /// Must follow an acquire call: CreateClientHello makes the context and its first token,
        /// which is written to the stream before HandshakeLoop starts reading server replies.
        /// </summary>
        public void Handshake()
        {
            byte[] clienthello = CreateClientHello();
            connection.zmwjjvwd(clienthello, 0, clienthello.Length);
            client.zkxjruhi.zvhedten("Start to client handshake loop.");
            this.HandshakeLoop(null);
        }


        /// <summary>
        /// Drives the rounds after the first token; extra holds bytes already received (Decrypt
        /// passes leftover record bytes) and is placed at the front of the buffer so it is fed in
        /// before anything new is read.
        /// </summary>
        private void HandshakeLoop(byte[] extra)
        {

            // The same request flags as CreateClientHello, so each round asks for the settings the
            // context was created with.
            uint RequestedFlags = zgbybylp.zyceeoyv | zgbybylp.zyceeoyw | zgbybylp.zyceeoyx | zgbybylp.zyceeoyz | zgbybylp.zyceeoyy | zgbybylp.zyceeoza;
            uint tmp = 0;

            int BufferSize = 128*1024;

            byte[] buffer = new byte[BufferSize+1];

            nint outptr = IntPtr.Zero;
            nint inptr = IntPtr.Zero;
            nint indataPtr = IntPtr.Zero;

            int buffersize = 0;
            // Starts at zyceeoym, a status that keeps the loop going; on the first pass reading
            // depends only on whether buffersize is zero.
            int ss = (int)zgbybylp.zyceeoym;


            try
            {
                if (extra != null && extra.Length > 0)
                {
                    Buffer.BlockCopy(extra, 0, buffer, 0, extra.Length);
                    buffersize = extra.Length;
                }

                do
                {
                    // Reads only when nothing is buffered or the last round reported zyceeoyp; new
                    // bytes are appended after those already held, and at most BufferSize minus
                    // buffersize are read. A read of zero or fewer bytes ends the handshake with
                    // IOException.
                    if (buffersize == 0 || ss == (int)zgbybylp.zyceeoyp)
                    {
                        int received = connection.zmwjjvwe(buffer, buffersize, BufferSize - buffersize);
                        if (received <= 0)
                        {
                            throw new System.IO.IOException("No more handshake data could be received.");
                        }
                        buffersize += received;

                        client.zkxjruhi.zvhedten(String.Format("Total {0} bytes in IoBuffer.", buffersize));
                    }


                    if (indataPtr != IntPtr.Zero)
                    {
                        client.zkxjruhi.zvhedten("Free indataPtr");
                        Marshal.FreeHGlobal(indataPtr);
                        indataPtr = IntPtr.Zero;
                    }

                    client.zkxjruhi.zvhedten("AllocHGlobal for indataPtr");

                    // The native call reads from unmanaged memory, so each round copies the
                    // current buffered bytes into a new block after freeing the last one.
                    indataPtr = Marshal.AllocHGlobal(buffersize);

                    Marshal.Copy(buffer, 0, indataPtr, buffersize);

 

                    // The previous round's descriptors are freed here before new ones are built,
                    // and on exit in the finally block.
                    if (inptr != IntPtr.Zero)
                    {
                        client.zkxjruhi.zvhedten("SecBufferList.FreeSecBufferDescPtr(ref inptr)");
                        zgbybylo.zvevghvy(ref inptr);
                    }

                    if (outptr != IntPtr.Zero)
                    {
                        client.zkxjruhi.zvhedten("SecBufferList.FreeSecBufferDescPtr(ref outptr)");
                        zgbybylo.zvevghvy(ref outptr);
                    }
 

                    // Input holds all buffered bytes as one zyceeozf buffer plus an empty zyceeozd
                    // buffer; after the call that second slot is read back as type zyceeozg to
                    // find bytes the call did not use.
                    zgbybylo secBufferListIn = new zgbybylo();
                    zgbybylp.zdcxtiit obIn = new zgbybylp.zdcxtiit()
                    {
                        zdcisjbw = zgbybylp.zyceeozf,
                        zdcisjbv = (uint)buffersize,
                        zdcisjbx = indataPtr
                    };

                    secBufferListIn.zvevghvt(obIn);

                    zgbybylp.zdcxtiit obInEmpty = new zgbybylp.zdcxtiit()
                    {
                        zdcisjbw = zgbybylp.zyceeozd,
                        zdcisjbv = 0,
                        zdcisjbx = IntPtr.Zero
                    };

                    secBufferListIn.zvevghvt(obInEmpty);

                    // The output buffer starts with a null pointer; the token the call returns is
                    // freed later with zsbgvigr.
                    zgbybylo secBufferListOut = new zgbybylo();
                    zgbybylp.zdcxtiit obOut = new zgbybylp.zdcxtiit()
                    {
                        zdcisjbw = zgbybylp.zyceeozf,
                        zdcisjbv = 0,
                        zdcisjbx = IntPtr.Zero
                    };                       

                    secBufferListOut.zvevghvt(obOut);


                    client.zkxjruhi.zvhedten("secBufferInList.ToPtr inptr");

                    inptr = secBufferListIn.zvevghvv(zgbybylp.zyceeozc);

                    client.zkxjruhi.zvhedten("secBufferOutList.ToPtr outptr");

                    outptr = secBufferListOut.zvevghvv(zgbybylp.zyceeozc);

                    client.zkxjruhi.zvhedten("Invoke InitializeSecurityContextW");

                    tmp = 0;
                    
                    ss = zgbybylp.zsbgvigx(ref credHandle, ref contextHandle, IntPtr.Zero, RequestedFlags, 0, zgbybylp.zyceeozb, inptr, 0, ref contextHandle, outptr, ref tmp, expiryPtr);
            
                    client.zkxjruhi.zvhedten(String.Format("InitializeSecurityContextW return {0}", ss));

       
                    // A token is sent on zyceeoyk or zyceeoym, and also on a failure status when
                    // the returned attributes in tmp carry zyceeoyz, so that token reaches the
                    // server before the exception below.
                    if (ss == (int)zgbybylp.zyceeoyk || ss == (int)zgbybylp.zyceeoym || (ss < 0 && (tmp & zgbybylp.zyceeoyz) != 0))
                    {
                        client.zkxjruhi.zvhedten("SecBufferList.Decode(outptr)");

                        zgbybylp.zdcxtiit[] buffers = zgbybylo.zvevghvz(outptr);

                        client.zkxjruhi.zvhedten("outptr decoded");

                        if (buffers.Length > 0)
                        {
                            if (buffers[0].zdcisjbx != IntPtr.Zero && buffers[0].zdcisjbv > 0)
                            {
                                byte[] outdata = new byte[buffers[0].zdcisjbv];
                                Marshal.Copy(buffers[0].zdcisjbx, outdata, 0, outdata.Length);

                                client.zkxjruhi.zvhedten("FreeContextBuffer buffers[0].pvBuffer");

                                zgbybylp.zsbgvigr(buffers[0].zdcisjbx);

                                client.zkxjruhi.zvhedten("Send raw data");
                                connection.zmwjjvwd(outdata, 0, outdata.Length);
                            }
                        }

                        client.zkxjruhi.zvhedten("ss completed");
                    }

                    // Nothing is cleared, so the next round reads more bytes and appends them to
                    // the partial data already buffered.
                    if (ss == (int)zgbybylp.zyceeoyp)
                    {
                        client.zkxjruhi.zvhedten("SEC_E_INCOMPLETE_MESSAGE, continue to receive data");
                    }
                    else
                    {
                        // On zyceeoyk the loop ends, and any unused input is the tail of buffer.
                        // For example, with buffersize 500 and a zyceeozg size of 37, bytes 463 to
                        // 499 become extraBuffer. With no such tail, extraBuffer is cleared.
                        if (ss == (int)zgbybylp.zyceeoyk)
                        {
                            client.zkxjruhi.zvhedten("SecBufferList.Decode(inptr)");

                            zgbybylp.zdcxtiit[] buffers = zgbybylo.zvevghvz(inptr);

                            client.zkxjruhi.zvhedten("inptr decoded");

                            if (buffers.Length > 1)
                            {
                                if (buffers[1].zdcisjbw == zgbybylp.zyceeozg && buffers[1].zdcisjbv > 0)
                                {
                                    client.zkxjruhi.zvhedten("Copy remain data from ioBuffer to extraBuffer");

                                    zgbybylp.zdcxtiit extraSecBuffer = buffers[1];

                                    byte[] residual = new byte[extraSecBuffer.zdcisjbv];
                                    Buffer.BlockCopy(buffer, buffersize - (int)extraSecBuffer.zdcisjbv, residual, 0, residual.Length);

                                    extraBuffer = (zgbybyjs)residual;

                                    client.zkxjruhi.zvhedten("Reset extraBuffer");
                                }
                                else
                                {
                                    client.zkxjruhi.zvhedten("Clear extra buffer");

                                    extraBuffer.zymxllwl();

                                }

                            }
                            else
                            {
                                client.zkxjruhi.zvhedten("Clear extra buffer");

                                extraBuffer.zymxllwl();

                            }
                        }
                        else if (ss < 0)
                        {
                            throw new System.ComponentModel.Win32Exception(ss);
                        }
                        else
                        {
                            // zyceeoyq is turned into zyceeoym so the loop repeats; buffersize is
                            // kept, so the next round resubmits the same buffered bytes without
                            // reading.
                            if (ss == (int)zgbybylp.zyceeoyq)
                            {
                                ss = (int)zgbybylp.zyceeoym;
                                client.zkxjruhi.zvhedten("SEC_I_CONTINUE_NEEDED, continue to receive data");

                            }
                            else
                            {
                                // Another non-negative status such as zyceeoym means the input was
                                // used. Leftover bytes move to the front and the loop continues
                                // without reading: with buffersize 900 and 120 leftover, bytes 780
                                // to 899 become bytes 0 to 119 and buffersize becomes 120.
                                client.zkxjruhi.zvhedten("Clear extra buffer");

                                extraBuffer.zymxllwl();

                                client.zkxjruhi.zvhedten("SecBufferList.Decode(inptr).1");

                                zgbybylp.zdcxtiit[] buffers = zgbybylo.zvevghvz(inptr);

                                client.zkxjruhi.zvhedten("inptr decoded");

                                if (buffers.Length > 1)
                                {
                                    if (buffers[1].zdcisjbw == zgbybylp.zyceeozg && buffers[1].zdcisjbv > 0)
                                    {
                                        client.zkxjruhi.zvhedten("Copy extra data to ioBuffer");

                                        zgbybylp.zdcxtiit extraSecBuffer = buffers[1];
                                        byte[] extra2 = new byte[extraSecBuffer.zdcisjbv];
                                        Buffer.BlockCopy(buffer, buffersize - (int)extraSecBuffer.zdcisjbv, extra2, 0, extra2.Length);

                                        buffersize = extra2.Length;
                                        Buffer.BlockCopy(extra2, 0, buffer, 0, buffersize);

                                        client.zkxjruhi.zvhedten("Copy extra data to ioBuffer completed");

                                        // In a do-while, continue jumps to the while test, and ss
                                        // still holds a continuing status here.
                                        continue;
                                    }
                                }

                                // No leftover, so the next round reads fresh data from the stream.
                                buffersize = 0;
                            }
                        }
                    }
                }
                while (ss == (int)zgbybylp.zyceeoym || (ss == (int)zgbybylp.zyceeoyp || ss == (int)zgbybylp.zyceeoyq));
            }
            finally
            { 
                // Runs on every exit, exceptions included, freeing the input copy and both
                // descriptor lists from the last round.
                if (indataPtr != IntPtr.Zero)
                {
                    client.zkxjruhi.zvhedten("FreeHGlobal indataPtr");
                    Marshal.FreeHGlobal(indataPtr);
                    client.zkxjruhi.zvhedten("Free completed");
                }

                if (inptr != IntPtr.Zero)
                {
                    client.zkxjruhi.zvhedten("FreeHGlobal inptr");

                    zgbybylo.zvevghvy(ref inptr);

                    client.zkxjruhi.zvhedten("Free completed");
                }

                if (outptr != IntPtr.Zero)
                {
                    client.zkxjruhi.zvhedten("FreeSecBufferDescPtr ref outptr");

                    zgbybylo.zvevghvy(ref outptr);

                    client.zkxjruhi.zvhedten("Free completed");
                }

            }

        }


        /// <summary>
        /// True when extraBuffer holds a positive zddnthwh, which is set by the handshake tail or
        /// by Decrypt appending unused bytes.
        /// </summary>
        public bool HasExtraData
        {
            get
            {
                return extraBuffer.zddnthwh > 0;
            }
        }

        public byte[] ExtraData
        {
            get
            {
                return extraBuffer.zddnthwi;
            }
        }

        /// <summary>
        /// Callers clear the stored bytes after using them so they are not handed over twice.
        /// </summary>
        public void ClearExtraData ()
        {
            extraBuffer.zymxllwl();
        }

        /// <summary>
        /// First context call: no existing context or input, just targetName. Anything other than
        /// zyceeoym throws. contextCreated is set as soon as the call succeeds, so Release frees
        /// the context even if no token comes back. The token is copied to managed memory, and an
        /// empty token throws Win32Exception with code zyceeoyq.
        /// </summary>
        private byte[] CreateClientHello()
        {
            uint ContextAttributes = 0;
            uint RequestedFlags = zgbybylp.zyceeoyv | zgbybylp.zyceeoyw | zgbybylp.zyceeoyx | zgbybylp.zyceeoyz | zgbybylp.zyceeoyy | zgbybylp.zyceeoza;
            int ss;
            zgbybylp.zdcxtiit[] buffers;
            byte[] output = null;
            nint outptr = IntPtr.Zero;

            try
            {
                zgbybylo secBufferListOut = new zgbybylo();

                zgbybylp.zdcxtiit obIn = new zgbybylp.zdcxtiit()
                {
                    zdcisjbv = 0,
                    zdcisjbw = zgbybylp.zyceeozf,
                    zdcisjbx = IntPtr.Zero
                };

                secBufferListOut.zvevghvt(obIn);

                outptr = secBufferListOut.zvevghvv(zgbybylp.zyceeozc);


                client.zkxjruhi.zvhedten("InitializeSecurityContext");

                ss = zgbybylp.zsbgvigv(ref credHandle, IntPtr.Zero, targetName, RequestedFlags, 0, zgbybylp.zyceeozb, IntPtr.Zero, 0, ref contextHandle, outptr, ref ContextAttributes, expiryPtr);

                if (ss != (int)zgbybylp.zyceeoym)
                    throw new System.ComponentModel.Win32Exception(ss);

                contextCreated = true;


                client.zkxjruhi.zvhedten("InitializeSecurityContext completed successfully, SecBufferList.Decode");

                buffers = zgbybylo.zvevghvz(outptr);

                if (buffers.Length > 0 && buffers[0].zdcisjbv > 0 && buffers[0].zdcisjbx != IntPtr.Zero)
                {
                    output = new byte[buffers[0].zdcisjbv];
                    Marshal.Copy(buffers[0].zdcisjbx, output, 0, (int)buffers[0].zdcisjbv);
                    zgbybylp.zsbgvigr(buffers[0].zdcisjbx);
                }
                else
                {
                    client.zkxjruhi.zvhedten("Incomplete credentials");
                    throw new System.ComponentModel.Win32Exception((int)zgbybylp.zyceeoyq);
                }
            }
            finally
            {
                if (outptr != IntPtr.Zero)
                {
                    client.zkxjruhi.zvhedten("SecBufferList.FreeSecBufferDescPtr");
                    zgbybylo.zvevghvy(ref outptr);
                    outptr = IntPtr.Zero;
                }

            }


            return output;

        }


        /// <summary>
        /// Queries attribute zyceeoyt into streamSizes and returns the payload limit minus one; if
        /// zkqnaspk were 16384 the result would be 16383, which is also the largest count Encrypt
        /// accepts.
        /// </summary>
        public int GetMaxMessageSize()
        {
            int ss;

            ss = zgbybylp.zsbgvihb(ref contextHandle, zgbybylp.zyceeoyt, ref streamSizes);

            if (ss < 0)
                throw new System.ComponentModel.Win32Exception(ss);

            return (int)streamSizes.zkqnaspk - 1;

        }

        /// <summary>
        /// Encrypts one record in place in a single block made of a leading region, then the
        /// payload limit, then a trailing region. The data is copied in after the leading region
        /// and the trailer follows the data. For example, with a 5-byte leading region, a count of
        /// 100 and a 36-byte trailer, the data occupies offsets 5 to 104 and the trailer starts at
        /// 105.
        /// </summary>
        public byte[] Encrypt(byte[] input, int offset, int count)
        {
            nint buffPtr = IntPtr.Zero;
            int ss;
            byte[] output;

            nint inputData = IntPtr.Zero;
            nint outputData = IntPtr.Zero;

            try
            {
                int gi = count;

                // A count above zkqnaspk minus one is rejected before any memory is allocated.
                if (gi > (streamSizes.zkqnaspk - 1))
                {
                    throw new System.ArgumentOutOfRangeException("input");
                }

                outputData = Marshal.AllocHGlobal((int)(streamSizes.zkqnaspi + streamSizes.zkqnaspk + streamSizes.zkqnaspj));

                inputData = new IntPtr(outputData.ToInt64() + streamSizes.zkqnaspi);

                Marshal.Copy(input, offset, inputData, gi);

                zgbybylo secListIn = new zgbybylo();

                zgbybylp.zdcxtiit obIn1 = new zgbybylp.zdcxtiit()
                {
                    zdcisjbw = zgbybylp.zyceeozi,
                    zdcisjbv = streamSizes.zkqnaspi,
                    zdcisjbx = outputData
                };
                secListIn.zvevghvt(obIn1);

                zgbybylp.zdcxtiit obIn2 = new zgbybylp.zdcxtiit()
                {
                    zdcisjbw = zgbybylp.zyceeoze,
                    zdcisjbv = (uint)gi,
                    zdcisjbx = inputData
                };
                secListIn.zvevghvt(obIn2);

                zgbybylp.zdcxtiit obIn3 = new zgbybylp.zdcxtiit()
                {
                    zdcisjbw = zgbybylp.zyceeozh,
                    zdcisjbv = streamSizes.zkqnaspj,
                    zdcisjbx = new IntPtr(inputData.ToInt64()+gi)
                };

                secListIn.zvevghvt(obIn3);

                zgbybylp.zdcxtiit obIn4 = new zgbybylp.zdcxtiit()
                {
                    zdcisjbw = zgbybylp.zyceeozd,
                    zdcisjbv = 0,
                    zdcisjbx = IntPtr.Zero
                };
                secListIn.zvevghvt(obIn4);

                buffPtr = secListIn.zvevghvv(zgbybylp.zyceeozc);

                ss = zgbybylp.zsbgvihc(ref contextHandle, 0, buffPtr, 0);

                if (ss < 0)
                {
                    throw new System.ComponentModel.Win32Exception(ss);
                }

                zgbybylp.zdcxtiit[] buffers = zgbybylo.zvevghvz(buffPtr);

                // The three sizes are read back after the call, which writes them, and the regions
                // lie end to end from the block start, so one copy from outputData returns the
                // whole record.
                uint outlen = buffers[0].zdcisjbv + buffers[1].zdcisjbv + buffers[2].zdcisjbv;

                output = new byte[outlen];

                Marshal.Copy(outputData, output, 0, (int)outlen);
            }
            finally
            {
                if (outputData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(outputData);
                }

                if (buffPtr != IntPtr.Zero)
                {
                    zgbybylo.zvevghvy(ref buffPtr);
                }

            }

            return output;
        }

        /// <summary>
        /// Decrypts one chunk of readbytes bytes. It returns null with decrypted false when the
        /// data is incomplete (zyceeoyp), and throws unless the status is zyceeoyk, zyceeoyr or
        /// zyceeoys. The first zyceeoze buffer with data is taken as plaintext and the first
        /// zyceeozg buffer as unused bytes.
        /// </summary>
        public byte[] Decrypt(byte[] data, int Offset, int readbytes, ref bool decrypted)
        {
            nint buffPtr = IntPtr.Zero;

            uint outlen = 0;
            int ss = 0;

            byte[] output = null;
            byte[] extraData = null;
            int count = 0;
            int bufferOffset = 0;

            decrypted = false;

            nint inputData = IntPtr.Zero;

            try
            {
                inputData = Marshal.AllocHGlobal(readbytes + 1);

                zgbybylo secureBuffer = new zgbybylo();

                Marshal.Copy(data, Offset, inputData, readbytes);

                zgbybylp.zdcxtiit obIn1 = new zgbybylp.zdcxtiit()
                {
                    zdcisjbw = zgbybylp.zyceeoze,
                    zdcisjbv = (uint)readbytes,
                    zdcisjbx = inputData
                };

                secureBuffer.zvevghvt(obIn1);

                // One data buffer plus three empty zyceeozd buffers, four in all, so the call has
                // slots for the parts it splits the record into.
                count = 1;

                while (count <= 3)
                {

                    zgbybylp.zdcxtiit obIn2 = new zgbybylp.zdcxtiit()
                    {
                        zdcisjbw = zgbybylp.zyceeozd,
                        zdcisjbv = 0,
                        zdcisjbx = IntPtr.Zero
                    };

                    secureBuffer.zvevghvt(obIn2);

                    count++;
                }

                buffPtr = secureBuffer.zvevghvv(zgbybylp.zyceeozc);


                ss = zgbybylp.zsbgvihd(ref contextHandle, buffPtr, 0, ref outlen);

                if (ss == (int)zgbybylp.zyceeoyp)
                {
                    return null;
                }

                if (ss != (int)zgbybylp.zyceeoyk && ss != (int)zgbybylp.zyceeoyr && ss != (int)zgbybylp.zyceeoys)
                {
                    throw new System.ComponentModel.Win32Exception(ss);
                }

                output = null;
                byte[] output2 = null;


                zgbybylp.zdcxtiit[] buffers = zgbybylo.zvevghvz(buffPtr);

                for (bufferOffset = 0; bufferOffset < buffers.Length; bufferOffset++)
                {
                    zgbybylp.zdcxtiit buffer = buffers[bufferOffset];

                    if ((output == null) && buffer.zdcisjbw == zgbybylp.zyceeoze && buffer.zdcisjbv > 0 && buffer.zdcisjbx != IntPtr.Zero)
                    {

                        output = new byte[buffer.zdcisjbv];

                        Marshal.Copy(buffer.zdcisjbx, output, 0, output.Length);

                    }
                    else if ((output2 == null) && buffer.zdcisjbw == zgbybylp.zyceeozg && buffer.zdcisjbv > 0 && buffer.zdcisjbx != IntPtr.Zero)
                    {

                        output2 = new byte[buffer.zdcisjbv];

                        Marshal.Copy(buffer.zdcisjbx, output2, 0, output2.Length);

                    }
                }

                // On zyceeoyr the unused bytes seed a new HandshakeLoop, decrypted is set true and
                // null is returned; any plaintext from this call is not returned.
                if (ss == (int)zgbybylp.zyceeoyr)
                {

                    HandshakeLoop(output2);

                    decrypted = true;

                    extraData = null;

                }
                else
                {
                    // Unused bytes are appended with zymxllxn rather than replacing the buffer, so
                    // bytes stored earlier stay ahead of them; the plaintext is returned and is
                    // null if no data buffer came back.
                    if (output2 != null)
                    {
                        extraBuffer = zgbybyjs.zymxllxn(extraBuffer, output2, 0, output2.Length);
                    }

                    extraData = output;
                }

            }
            finally
            {
                if (inputData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputData);
                }

                if (buffPtr != IntPtr.Zero)
                {
                    zgbybylo.zvevghvy(ref buffPtr);
                }

            }

            return extraData;
        }


        /// <summary>
        /// Frees the expiry block, then the context, then the credential handle, each only if
        /// present, and resets the flags, so a second call does nothing more.
        /// </summary>
        public void Release()
        {
            if (expiryPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(expiryPtr);

                expiryPtr = IntPtr.Zero;
            }

            if (contextCreated)
            {
                zgbybylp.zsbgvigz(ref contextHandle);

                contextCreated = false;
            }

            if (credHandleAcquired)
            {
                zgbybylp.zsbgviha(ref credHandle);

                credHandleAcquired = false;
            }
        }
    }
}
