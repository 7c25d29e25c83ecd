/*
 * Runs a client-side security handshake over an existing stream and then protects messages with
 * the resulting context. A caller first runs one of the two credential methods, which store the
 * stream reader/writer, client and target name and allocate the shared expiryBuffer. Authenticate
 * then creates the context, writes its first token to the stream and loops over server replies in
 * ContinueHandshake until the context completes. GetMaximumMessageSize fills streamSizes, which
 * Encrypt reads, so it must be called before Encrypt; Decrypt unwraps incoming records, keeps
 * surplus bytes in pendingData and re-enters the handshake on request. Release frees the expiry
 * buffer, context and credential handles, guarded by the two flags.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EASendMail
{
    /// <summary>
    /// Calls the native Win32 SSPI functions to implement secure authentication
    /// </summary>
    internal sealed class SspiAuthenticator
    {
        private zexxurip.zvjwdkax credentialHandle = new zexxurip.zvjwdkax();      // Receives handle of client credentials.
        private zexxurip.zvjwdkax contextHandle = new zexxurip.zvjwdkax();         // Receives handle of security context.
        private bool credentialAcquired;                                           // Indicates whether credential handle needs to be freed.
        private bool contextCreated;                                               // Indicates whether context handle needs to be freed.
        private zexxurik readerWriter;                                             // Reads and writes the authentication bytes on the underlying stream.
        /// <summary>
        /// In this class the client is used only to pass progress text to zdoefjqf.zofyvoay during
        /// the handshake.
        /// </summary>
        private EASendMail.SmtpClient smtpClient;
        /// <summary>
        /// Sized for two zvjwdkay structures by either credential method; freed only in Release.
        /// </summary>
        private nint expiryBuffer = IntPtr.Zero;                                   // Native buffer passed to the credential and context calls.
        /// <summary>
        /// Filled only by GetMaximumMessageSize; Encrypt takes its size limit and buffer layout
        /// from it.
        /// </summary>
        private zexxurip.zvjwdkar streamSizes;                                     // Stores the size values of the header, payload, and footer buffers.
        /// <summary>
        /// Passed only to the first context call in CreateInitialToken; continuation calls pass
        /// IntPtr.Zero in that position.
        /// </summary>
        private string targetName = "";
        /// <summary>
        /// Holds bytes received beyond what the handshake or a decrypted record used: replaced when
        /// the handshake completes with trailing input, combined with new surplus in Decrypt, and
        /// emptied through zttkwyvu.
        /// </summary>
        private zexxurgs pendingData = new zexxurgs();

        /// <summary>
        /// Calls the native AcquireCredentialsHandle with the credential data and falls back to the identity data
        /// </summary>
        /// <param name="authIdentity"></param>
        /// <param name="target"></param>
        /// <param name="streamReaderWriter"></param>
        /// <param name="client"></param>
        public void AcquireCredentialsWithFallback(nint authIdentity,
            string target,
            zexxurik streamReaderWriter,
            EASendMail.SmtpClient client)
        {
            // These fields must be set before Authenticate, which uses the client and
            // reader/writer stored here.
            smtpClient = client;
            zexxurip.zvjwdkas identityData;
            zexxurip.zvjwdkat credentialData;
            int status;

            readerWriter = streamReaderWriter;
            targetName = target;
            // Allocated before either native call because both receive it as their last argument;
            // it stays allocated until Release.
            expiryBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zexxurip.zvjwdkay)) * 2);
            credentialAcquired = false;
            contextCreated = false;
            identityData = new zexxurip.zvjwdkas();

            // A supplied identity pointer is wrapped in a one-pointer block at zpshvlru with
            // zpshvlrt set to 1; with a zero pointer both fields keep their defaults.
            if (authIdentity != IntPtr.Zero)
            {
                identityData.zpshvlrt = 1;
                identityData.zpshvlru = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(System.IntPtr)));
                //Marshal the input data.
                Marshal.WriteIntPtr(identityData.zpshvlru, authIdentity);
            }
            // The same flag combination is set on both structures, so either call requests the
            // same options.
            identityData.zpshvlrs = zexxurip.zqxxeosc;
            identityData.zpshvlsa = 0;
            identityData.zpshvlry = 0;
            identityData.zpshvlrz = IntPtr.Zero;
            identityData.zpshvlse = zexxurip.zqxxeorx | zexxurip.zqxxeory;

            credentialData = new zexxurip.zvjwdkat();
            credentialData.zfoofwrf = zexxurip.zqxxeosd;
            credentialData.zfoofwrn = zexxurip.zqxxeorx | zexxurip.zqxxeory;

            // The zvjwdkat form is tried first through zirqonxo; only if it does not return
            // zqxxeosk is the call repeated through zirqonxn with identityData. The first attempt
            // never receives authIdentity, so a supplied identity is used only by the fallback
            // call.
            status = zexxurip.zirqonxo(null, zexxurip.zqxxeorq, zexxurip.zqxxeort,
                IntPtr.Zero, ref credentialData, IntPtr.Zero, IntPtr.Zero,
                ref credentialHandle, expiryBuffer);
            if (status != (int)zexxurip.zqxxeosk)
            {
                status = zexxurip.zirqonxn(null, zexxurip.zqxxeorq, zexxurip.zqxxeort, IntPtr.Zero, ref identityData,
                    IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiryBuffer);
            }

            //Free unneeded dynamically allocated blocks.
            if (authIdentity != IntPtr.Zero)
            {
                // Only the one-pointer wrapper allocated above is freed here; authIdentity itself
                // is not freed by this method.
                Marshal.FreeHGlobal(identityData.zpshvlru);
            }

            // Check for errors.
            if (status != (int)zexxurip.zqxxeosk)
            {
                // The status of whichever call ran last is reported; on failure credentialAcquired
                // stays false, so Release will not free the handle.
                throw new Win32Exception(status);
            }
            else
            {
                credentialAcquired = true;
            }
        }

        /// <summary>
        /// Calls the native AcquireCredentialsHandle with the identity data
        /// </summary>
        /// <param name="authIdentity"></param>
        /// <param name="target"></param>
        /// <param name="streamReaderWriter"></param>
        /// <param name="client"></param>
        public void AcquireCredentials(nint authIdentity,
            string target,
            zexxurik streamReaderWriter,
            EASendMail.SmtpClient client)
        {
            // Same setup as AcquireCredentialsWithFallback, but only the identity-based zirqonxn
            // call is made.
            smtpClient = client;

            zexxurip.zvjwdkas identityData = new zexxurip.zvjwdkas();
            int status;

            expiryBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zexxurip.zvjwdkay)) * 2);
            targetName = target;
            credentialAcquired = false;
            contextCreated = false;
            readerWriter = streamReaderWriter;

            if (authIdentity != IntPtr.Zero)
            {
                identityData.zpshvlrt = 1;
                identityData.zpshvlru = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(System.IntPtr)));
                //Marshal the input data.
                Marshal.WriteIntPtr(identityData.zpshvlru, authIdentity);
            }
            identityData.zpshvlrs = zexxurip.zqxxeosc;
            identityData.zpshvlsa = 0;
            identityData.zpshvlry = 0;
            identityData.zpshvlrz = IntPtr.Zero;
            identityData.zpshvlse = zexxurip.zqxxeorx | zexxurip.zqxxeory;

            // credentialHandle is filled in place; on any status other than zqxxeosk the wrapper
            // block is still freed before the exception below.
            status = zexxurip.zirqonxn(null, zexxurip.zqxxeorq, zexxurip.zqxxeort, IntPtr.Zero, ref identityData, IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiryBuffer);

            //Free unneeded dynamically allocated blocks.
            if (authIdentity != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(identityData.zpshvlru);
            }

            // Check for errors.
            if (status != (int)zexxurip.zqxxeosk)
            {
                throw new Win32Exception(status);
            }
            else
            {
                credentialAcquired = true;
            }
        }

        /// <summary>
        /// Sends the initial token and then handles the handshake
        /// </summary>
        public void Authenticate()
        {
            // Needs one of the credential methods to have run first, since it uses
            // credentialHandle, targetName and expiryBuffer.
            byte[] initialToken = CreateInitialToken();

            // The first token is written before any server data is read; ContinueHandshake(null)
            // starts with an empty buffer, so its first pass reads from the stream.
            readerWriter.zyfrinmf(initialToken, 0, initialToken.Length);
            smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31003));
            ContinueHandshake(null);
        }

        /// <summary>
        /// Calls InitializeSecurityContext in a loop to handle the authentication handshake
        /// </summary>
        /// <param name="inToken"></param>
        private void ContinueHandshake(byte[] inToken)
        {
            // The array is one byte longer than BUFFER_SIZE, and reads are capped at BUFFER_SIZE -
            // length, so buffered input stays within 0x20000 (131072) bytes.
            const int BUFFER_SIZE = 0x20000;
            byte[] tokenBuffer = new byte[BUFFER_SIZE + 1];
            IntPtr outBufferDesc = IntPtr.Zero;
            IntPtr inBufferDesc = IntPtr.Zero;
            IntPtr tokenPointer = IntPtr.Zero;
            try
            {
                int length = 0;
                // Starting with zqxxeosm makes the loop body run at least once.
                int status = (int)zexxurip.zqxxeosm;

                // When Decrypt passes leftover bytes, they seed the buffer and length is non-zero,
                // so the first pass hands them to the native call without reading.
                if ((inToken != null) && (inToken.Length != 0))
                {
                    Buffer.BlockCopy(inToken, 0, tokenBuffer, 0, inToken.Length);
                    length = inToken.Length;
                }

                // Success returns from inside the loop and a negative status throws; a status
                // handled by the final else branch keeps the loop running only if it is still one
                // of these three values.
                while (status == (int)zexxurip.zqxxeosm || status == (int)zexxurip.zqxxeosp || status == (int)zexxurip.zqxxeosq)
                {
                    // Reads only when nothing is buffered or the last call returned zqxxeosp; new
                    // bytes are appended after those already held, so 300 buffered bytes plus 200
                    // read give a length of 500 for the next call.
                    if (length == 0 || status == (int)zexxurip.zqxxeosp)
                    {
                        int bytesRead = readerWriter.zyfrinmg(tokenBuffer, length, BUFFER_SIZE - length);
                        // Zero or fewer bytes means the stream ended before the handshake
                        // finished.
                        if (bytesRead <= 0)
                        {
                            throw new System.IO.IOException("The connection was closed during the handshake.");
                        }
                        length += bytesRead;
                        smtpClient.zdoefjqf.zofyvoay(string.Format(exxurir.zgmntffc(31227), length));
                    }

                    // Free unneeded dynamically allocated memory block.
                    if (tokenPointer != IntPtr.Zero)
                    {
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31178));
                        Marshal.FreeHGlobal(tokenPointer);
                        tokenPointer = IntPtr.Zero;
                    }

                    smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31163));
                    // length is at least 1 here, because an empty buffer triggers a read that must
                    // return bytes or throw.
                    tokenPointer = Marshal.AllocHGlobal(length);

                    Marshal.Copy(tokenBuffer, 0, tokenPointer, length);

                    // Descriptors built on the previous pass are released so each pass starts with
                    // fresh ones; the finally block frees the last pair.
                    if (inBufferDesc != IntPtr.Zero)
                    {
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31136));
                        zexxurio.zijpqybn(ref inBufferDesc);
                    }
                    if (outBufferDesc != IntPtr.Zero)
                    {
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(30834));
                        zexxurio.zijpqybn(ref outBufferDesc);
                    }

                    // The first input entry (zqxxeotf) carries the buffered token; the second is
                    // an empty zqxxeotd entry that is later checked for type zqxxeotg with a
                    // non-zero size to find trailing bytes the call did not use.
                    zexxurio inBufferList = new zexxurio();
                    zexxurip.zvjwdkav secBuffer = new zexxurip.zvjwdkav();

                    secBuffer.zltcyobe = zexxurip.zqxxeotf;
                    secBuffer.zltcyobd = (uint)length;
                    secBuffer.zltcyobf = tokenPointer;
                    inBufferList.zijpqybi(secBuffer);

                    secBuffer = new zexxurip.zvjwdkav();
                    secBuffer.zltcyobe = zexxurip.zqxxeotd;
                    secBuffer.zltcyobd = 0;
                    secBuffer.zltcyobf = IntPtr.Zero;
                    inBufferList.zijpqybi(secBuffer);

                    smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(30787));
                    inBufferDesc = inBufferList.zijpqybk(zexxurip.zqxxeotc);

                    // Same requirement flags as CreateInitialToken.
                    uint contextRequirements = zexxurip.zqxxeosv | zexxurip.zqxxeosw | zexxurip.zqxxeosx | zexxurip.zqxxeosz | zexxurip.zqxxeosy | zexxurip.zqxxeota;

                    // The single output entry starts with a zero pointer and size; a token
                    // returned in it is copied out and then released with zirqonxl.
                    zexxurio outBufferList = new zexxurio();
                    secBuffer = new zexxurip.zvjwdkav();
                    secBuffer.zltcyobe = zexxurip.zqxxeotf;
                    secBuffer.zltcyobd = 0;
                    secBuffer.zltcyobf = IntPtr.Zero;
                    outBufferList.zijpqybi(secBuffer);
                    smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(30951));
                    outBufferDesc = outBufferList.zijpqybk(zexxurip.zqxxeotc);

                    smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(30767));
                    uint contextAttributes = 0;
                    // contextHandle is passed both as the existing context and as the output
                    // handle, and no target name is given on continuation calls.
                    status = zexxurip.zirqonxr(ref credentialHandle, ref contextHandle, IntPtr.Zero, contextRequirements, 0, zexxurip.zqxxeotb,
                        inBufferDesc, 0, ref contextHandle, outBufferDesc, ref contextAttributes, expiryBuffer);
                    smtpClient.zdoefjqf.zofyvoay(string.Format(exxurir.zgmntffc(30733), status));

                    // A token is sent on zqxxeosk, on zqxxeosm, and also on a negative status when
                    // the returned attributes include zqxxeosz, so that token still reaches the
                    // server before the negative branch below throws.
                    if (status == (int)zexxurip.zqxxeosk || status == (int)zexxurip.zqxxeosm ||
                        (status < 0 && (contextAttributes & zexxurip.zqxxeosz) != 0))
                    {
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(30913));
                        zexxurip.zvjwdkav[] outBuffers = zexxurio.zijpqybo(outBufferDesc);
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(30892));

                        //Send the output token to the server.
                        if (outBuffers.Length > 0 && outBuffers[0].zltcyobf != IntPtr.Zero && outBuffers[0].zltcyobd > 0)
                        {
                            byte[] outToken = new byte[outBuffers[0].zltcyobd];
                            Marshal.Copy(outBuffers[0].zltcyobf, outToken, 0, outToken.Length);
                            smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(30871));
                            zexxurip.zirqonxl(outBuffers[0].zltcyobf);
                            smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31305));
                            readerWriter.zyfrinmf(outToken, 0, outToken.Length);
                        }
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31294));
                    }

                    // zqxxeosp leaves length and tokenBuffer unchanged, so the next pass reads
                    // more and appends it to the same partial input.
                    if (status == (int)zexxurip.zqxxeosp)
                    {
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31262));
                    }
                    else if (status == (int)zexxurip.zqxxeosk)
                    {
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31462));
                        // On zqxxeosk the handshake ends; input entry 1 tells how many bytes at
                        // the end of tokenBuffer the call did not use.
                        zexxurip.zvjwdkav[] inBuffers = zexxurio.zijpqybo(inBufferDesc);
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31426));

                        // Keep the extra data that follows the handshake.
                        if (inBuffers.Length > 1 && inBuffers[1].zltcyobe == zexxurip.zqxxeotg && inBuffers[1].zltcyobd > 0)
                        {
                            smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31420));
                            zexxurip.zvjwdkav extraBuffer = inBuffers[1];
                            byte[] extraData = new byte[extraBuffer.zltcyobd];
                            // The unused bytes are the last zltcyobd bytes of the input: with
                            // length 500 and an extra size of 120, bytes 380 through 499 are kept.
                            Buffer.BlockCopy(tokenBuffer, (int)(length - extraBuffer.zltcyobd), extraData, 0, extraData.Length);

                            // Replaces any earlier pending content rather than adding to it.
                            pendingData = (zexxurgs)extraData;

                            smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31374));
                            return;
                        }

                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32124));
                        // Without trailing bytes pendingData is emptied, so HasPendingData reports
                        // false.
                        pendingData.zttkwyvu();
                        return;
                    }
                    else if (status < 0)
                    {
                        // The finally block still frees the native memory of this pass when the
                        // exception propagates.
                        throw new Win32Exception(status);
                    }
                    else if (status == (int)zexxurip.zqxxeosq)
                    {
                        // zqxxeosq is turned into zqxxeosm so the loop continues; length is not
                        // reset, so the next pass passes the same buffered bytes again without
                        // reading.
                        status = (int)zexxurip.zqxxeosm; // proceed to next token processing
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32097));
                    }
                    else
                    {
                        // Statuses not caught by the branches above land here; pendingData is
                        // cleared before the input entries are checked for trailing bytes.
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32124));
                        pendingData.zttkwyvu();
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32049));
                        zexxurip.zvjwdkav[] inBuffers = zexxurio.zijpqybo(inBufferDesc);
                        smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31426));

                        if (inBuffers.Length > 1 && inBuffers[1].zltcyobe == zexxurip.zqxxeotg && inBuffers[1].zltcyobd > 0)
                        {
                            smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32019));
                            zexxurip.zvjwdkav extraBuffer = inBuffers[1];
                            byte[] remaining = new byte[extraBuffer.zltcyobd];
                            // Trailing bytes are moved to the front of tokenBuffer: with length
                            // 500 and 120 extra, length becomes 120 and, if the loop continues,
                            // the next call gets those bytes without a read.
                            Buffer.BlockCopy(tokenBuffer, (int)(length - extraBuffer.zltcyobd), remaining, 0, remaining.Length);
                            length = remaining.Length;
                            Buffer.BlockCopy(remaining, 0, tokenBuffer, 0, length);
                            smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32255));
                        }
                        else
                        {
                            // With no trailing bytes, length 0 forces a fresh read on the next
                            // pass.
                            length = 0;
                        }
                    }
                }
            }
            finally
            {
                // Frees whatever the last pass allocated, whether the loop returned or threw.
                if (tokenPointer != IntPtr.Zero)
                {
                    smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32196));
                    Marshal.FreeHGlobal(tokenPointer);
                    smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32161));
                }
                if (inBufferDesc != IntPtr.Zero)
                {
                    smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31857));
                    zexxurio.zijpqybn(ref inBufferDesc);
                    smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32161));
                }
                if (outBufferDesc != IntPtr.Zero)
                {
                    smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(31834));
                    zexxurio.zijpqybn(ref outBufferDesc);
                    smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32161));
                }
            }
        }

        /// <summary>
        /// Indicates whether data received after the handshake is pending.
        /// </summary>
        public bool HasPendingData
        {
            get
            {
                // True only when zpxfeiuc is positive.
                return pendingData.zpxfeiuc > 0;
            }
        }

        /// <summary>
        /// Returns the data received after the handshake.
        /// </summary>
        public byte[] PendingData
        {
            get
            {
                return pendingData.zpxfeiud;
            }
        }

        /// <summary>
        /// Empties the stored bytes through zttkwyvu, the same call the handshake uses when no
        /// trailing input remains.
        /// </summary>
        public void ClearPendingData()
        {
            pendingData.zttkwyvu();
        }

        /// <summary>
        /// Creates the security context and returns the initial token
        /// </summary>
        /// <returns></returns>
        private byte[] CreateInitialToken()
        {
            // Calls zirqonxp with no input descriptor and with targetName, expecting zqxxeosm; the
            // single output entry receives the first token.
            IntPtr outBufferDesc = IntPtr.Zero;
            try
            {
                zexxurio outBufferList = new zexxurio();
                zexxurip.zvjwdkav outBuffer = new zexxurip.zvjwdkav();
                outBuffer.zltcyobd = 0;
                outBuffer.zltcyobe = zexxurip.zqxxeotf;
                outBuffer.zltcyobf = IntPtr.Zero;
                outBufferList.zijpqybi(outBuffer);
                outBufferDesc = outBufferList.zijpqybk(zexxurip.zqxxeotc);

                uint contextRequirements = zexxurip.zqxxeosv | zexxurip.zqxxeosw | zexxurip.zqxxeosx | zexxurip.zqxxeosz | zexxurip.zqxxeosy | zexxurip.zqxxeota;
                smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32569));
                uint contextAttributes = 0;
                // The context is marked for release only when the status is zqxxeosm, so any other
                // status, zqxxeosk included, throws and leaves contextCreated false.
                int status = zexxurip.zirqonxp(ref credentialHandle, IntPtr.Zero, targetName, contextRequirements, 0, zexxurip.zqxxeotb, IntPtr.Zero, 0, ref contextHandle, outBufferDesc,
                    ref contextAttributes, expiryBuffer);

                if (status == (int)zexxurip.zqxxeosm)
                {
                    contextCreated = true;
                }
                else
                {
                    throw new Win32Exception(status);
                }

                smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32551));
                zexxurip.zvjwdkav[] outBuffers = zexxurio.zijpqybo(outBufferDesc);
                // Token bytes are copied out and the native output block released with zirqonxl
                // before returning.
                if ((outBuffers.Length > 0) && (outBuffers[0].zltcyobd > 0) && (outBuffers[0].zltcyobf != IntPtr.Zero))
                {
                    byte[] token = new byte[outBuffers[0].zltcyobd];
                    Marshal.Copy(outBuffers[0].zltcyobf, token, 0, (int)outBuffers[0].zltcyobd);
                    zexxurip.zirqonxl(outBuffers[0].zltcyobf);
                    return token;
                }

                smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32723));
                // With no token produced, a Win32Exception carrying zqxxeosq is thrown;
                // contextCreated is already true, so Release still deletes the context.
                throw new Win32Exception((int)zexxurip.zqxxeosq);
            }
            finally
            {
                // The descriptor is freed on every path, including both throws above.
                if (outBufferDesc != IntPtr.Zero)
                {
                    smtpClient.zdoefjqf.zofyvoay(exxurir.zgmntffc(32708));
                    zexxurio.zijpqybn(ref outBufferDesc);
                    outBufferDesc = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Calls the native Win32 QueryContextAttributes function
        /// </summary>
        /// <returns>The largest message size that can be encrypted</returns>
        public int GetMaximumMessageSize()
        {
            // Needs the context built by the handshake; the sizes it stores are what Encrypt later
            // uses.
            int status = zexxurip.zirqonxv(ref contextHandle, zexxurip.zqxxeost, ref streamSizes);
            if (status < 0)
                throw new Win32Exception(status);
            // Reports one less than zjftcmeo, matching the limit Encrypt checks; a zjftcmeo of
            // 16384 gives 16383.
            return (int)streamSizes.zjftcmeo - 1;
        }

        /// <summary>
        /// Calls the native win32 EncryptMessage function
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns>outgoing data which is encrypted</returns>
        public byte[] Encrypt(byte[] data, int offset, int count)
        {
            IntPtr offsetPointer, secBufferPointer = IntPtr.Zero, payloadPointer = IntPtr.Zero;
            try
            {
                int size = count;
                // Counts above zjftcmeo - 1 are rejected before any native memory is allocated.
                if (size > streamSizes.zjftcmeo - 1)
                {
                    throw new ArgumentOutOfRangeException(exxurir.zgmntffc(32650));
                }

                // One block holds header, data and trailer back to back, sized for the largest
                // message: with zjftcmem 5, zjftcmeo 16384 and zjftcmen 36 that is 16425 bytes,
                // and the data starts at offset 5.
                payloadPointer = Marshal.AllocHGlobal((int)(streamSizes.zjftcmem + streamSizes.zjftcmeo + streamSizes.zjftcmen));

                offsetPointer = new IntPtr(payloadPointer.ToInt64() + streamSizes.zjftcmem);
                Marshal.Copy(data, offset, offsetPointer, size);

                // Four entries describe that block: header (zqxxeoti), data (zqxxeote), trailer
                // (zqxxeoth) and an empty zqxxeotd entry.
                zexxurio secBufferList = new zexxurio();
                secBufferList.zijpqybi(new zexxurip.zvjwdkav()
                {
                    zltcyobe = zexxurip.zqxxeoti,
                    zltcyobd = streamSizes.zjftcmem,
                    zltcyobf = payloadPointer
                });
                secBufferList.zijpqybi(new zexxurip.zvjwdkav()
                {
                    zltcyobe = zexxurip.zqxxeote,
                    zltcyobd = (uint)size,
                    zltcyobf = offsetPointer
                });
                secBufferList.zijpqybi(new zexxurip.zvjwdkav()
                {
                    zltcyobe = zexxurip.zqxxeoth,
                    zltcyobd = streamSizes.zjftcmen,
                    zltcyobf = new IntPtr(offsetPointer.ToInt64() + size)
                });
                secBufferList.zijpqybi(new zexxurip.zvjwdkav()
                {
                    zltcyobe = zexxurip.zqxxeotd,
                    zltcyobd = 0,
                    zltcyobf = IntPtr.Zero
                });
                secBufferPointer = secBufferList.zijpqybk(zexxurip.zqxxeotc);

                // The entry sizes are read back after this call, and the output length is taken
                // from them rather than from the sizes set above.
                int status = zexxurip.zirqonxw(ref contextHandle, 0, secBufferPointer, 0);
                if (status < 0)
                {
                    throw new Win32Exception(status);
                }

                zexxurip.zvjwdkav[] buffers = zexxurio.zijpqybo(secBufferPointer);
                // The output is the sum of the three returned sizes copied from the start of the
                // block, e.g. 5 + 100 + 36 = 141 bytes; this relies on the regions being
                // contiguous, as laid out above.
                int encryptedLength = (int)(buffers[0].zltcyobd + buffers[1].zltcyobd + buffers[2].zltcyobd);
                byte[] encrypted = new byte[encryptedLength];
                Marshal.Copy(payloadPointer, encrypted, 0, encryptedLength);
                return encrypted;
            }
            finally
            {
                // Both native allocations are released whether the call succeeded or threw.
                if (payloadPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(payloadPointer);
                }
                if (secBufferPointer != IntPtr.Zero)
                {
                    zexxurio.zijpqybn(ref secBufferPointer);
                }
            }
        }

        /// <summary>
        /// Decrypts the message using Win32 DecryptMessage.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="renegotiated"></param>
        /// <returns></returns>
        public byte[] Decrypt(byte[] data, int offset, int count,
            ref bool renegotiated)
        {
            // Reset first, so only a handshake restart below sets it.
            renegotiated = false;
            IntPtr headerPointer = IntPtr.Zero, payloadPointer = IntPtr.Zero;
            try
            {
                //Allocate the message buffer.
                payloadPointer = Marshal.AllocHGlobal(count + 1);
                // Input is copied into a native block one byte longer than count; the single data
                // entry points at it, and three empty zqxxeotd entries follow for the native call
                // to fill.
                Marshal.Copy(data, offset, payloadPointer, count);

                zexxurio secBufferList = new zexxurio();
                secBufferList.zijpqybi(new zexxurip.zvjwdkav()
                {
                    zltcyobe = zexxurip.zqxxeote,
                    zltcyobd = (uint)count,
                    zltcyobf = payloadPointer
                });
                for (int index = 1; index <= 3; index++)
                {
                    secBufferList.zijpqybi(new zexxurip.zvjwdkav()
                    {
                        zltcyobe = zexxurip.zqxxeotd,
                        zltcyobd = 0,
                        zltcyobf = IntPtr.Zero
                    });
                }
                headerPointer = secBufferList.zijpqybk(zexxurip.zqxxeotc);

                uint qualityOfProtection = 0;
                // On zqxxeosp null is returned and nothing is stored in pendingData.
                int status = zexxurip.zirqonxx(ref contextHandle, headerPointer, 0, ref qualityOfProtection);
                if (status == (int)zexxurip.zqxxeosp)
                {
                    return null;
                }

                // Only zqxxeosk, zqxxeosr and zqxxeoss go on to read the results; any other status
                // throws.
                if ((status != (int)zexxurip.zqxxeosk) && (status != (int)zexxurip.zqxxeosr) &&
                    (status != (int)zexxurip.zqxxeoss))
                {
                    throw new Win32Exception(status);
                }

                byte[] decrypted = null;
                byte[] extraData = null;
                // The first non-empty zqxxeote entry is taken as the plaintext and the first
                // non-empty zqxxeotg entry as surplus input; the continue keeps one entry from
                // being used as both.
                zexxurip.zvjwdkav[] buffers = zexxurio.zijpqybo(headerPointer);
                for (int index = 0; index < buffers.Length; index++)
                {
                    zexxurip.zvjwdkav buffer = buffers[index];

                    if (decrypted == null && buffer.zltcyobe == zexxurip.zqxxeote && buffer.zltcyobd > 0 && buffer.zltcyobf != IntPtr.Zero)
                    {
                        decrypted = new byte[buffer.zltcyobd];
                        Marshal.Copy(buffer.zltcyobf, decrypted, 0, decrypted.Length);
                        continue;
                    }

                    if (extraData == null && buffer.zltcyobe == zexxurip.zqxxeotg && buffer.zltcyobd > 0 && buffer.zltcyobf != IntPtr.Zero)
                    {
                        extraData = new byte[buffer.zltcyobd];
                        Marshal.Copy(buffer.zltcyobf, extraData, 0, extraData.Length);
                    }
                }

                // On zqxxeosr the surplus bytes become ContinueHandshake's first input, and null
                // is returned with renegotiated set, so plaintext from this record is not
                // returned; if the handshake throws, renegotiated stays false.
                if (status == (int)zexxurip.zqxxeosr)
                {
                    ContinueHandshake(extraData);
                    renegotiated = true;
                    return null;
                }

                //Keep the extra buffer data, if there is one.
                if (extraData != null)
                {
                    // Surplus bytes are combined with the existing pendingData through zttkwyww,
                    // whereas a completed handshake replaces pendingData.
                    pendingData = zexxurgs.zttkwyww(pendingData, extraData, 0, extraData.Length);
                }

                // Null when no non-empty data entry came back.
                return decrypted;
            }
            finally
            {
                // The input copy and the descriptor are freed on every path, including the early
                // null returns.
                if (payloadPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(payloadPointer);
                }
                if (headerPointer != IntPtr.Zero)
                {
                    zexxurio.zijpqybn(ref headerPointer);
                }
            }
        }

        /// <summary>
        /// Call the native win32 DeleteSecurityContext and FreeCredentialsHandle to clear security context.
        /// </summary>
        public void Release()
        {
            // Each resource is freed at most once: the pointer is zeroed and the flags cleared, so
            // a second Release call does nothing more.
            if (expiryBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(expiryBuffer);
                expiryBuffer = IntPtr.Zero;
            }
            if (contextCreated)
            {
                // The context is deleted before the credential handle it was built from is freed.
                zexxurip.zirqonxt(ref contextHandle);
                contextCreated = false;
            }
            if (credentialAcquired)
            {
                zexxurip.zirqonxu(ref credentialHandle);
                credentialAcquired = false;
            }
        }
    }
}
