/*
 * Runs a client-side Windows security handshake over a zdblabam stream, then encrypts outgoing
 * data and decrypts incoming records through the zdblabar calls. A setup method, zrtcagmn or
 * zrtcagmo, must run first: it stores the stream, client and target name and gets a credentials
 * handle. zrtcagmp then writes the first token and loops in ProcessHandshake, reading server bytes
 * and writing reply tokens until the context call returns zomihrfx. Next, zrtcagmt fills the
 * stream sizes that zrtcagmu needs, while zrtcagmv decrypts and reruns ProcessHandshake when its
 * call returns zomihrge. Bytes left over after a complete record are kept in _extraData, and
 * zrtcagmw releases the unmanaged block and both handles.
 */
#pragma warning disable 1591

using System;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace EASendMail 
{
    /// <summary>
    /// Owns one unmanaged time-stamp block and up to two native handles, so every instance that
    /// gets past setup needs a final zrtcagmw call.
    /// </summary>
    internal sealed class zdblabap
    {
        //windows security credentials handle
        zdblabar.ztuoejqq _credentialsHandle;
        //windows security context handle
        zdblabar.ztuoejqq _contextHandle;
        /// <summary>
        /// These two flags record which handles hold live values, so zrtcagmw releases only those;
        /// both setup methods set them to false before acquiring anything.
        /// </summary>
        bool _hasCredentials;
        /// <summary>
        /// Set to true only in CreateInitialToken, once the first context call returns zomihrfz.
        /// </summary>
        bool _hasContext;
        /// <summary>
        /// Used for both directions of the handshake: tokens are written with zgyvxeds and server
        /// bytes are read with zgyvxedt.
        /// </summary>
        private zdblabam _stream;
        private string _targetName = "";
        /// <summary>
        /// Every shown use of _client passes a message to zgrmyxjp.zpiopqku to follow progress.
        /// </summary>
        private SmtpClient _client;
        /// <summary>
        /// Unmanaged block passed as the last argument of every credential and context call; it is
        /// freed only in zrtcagmw.
        /// </summary>
        private IntPtr _timeStamp = IntPtr.Zero;
        /// <summary>
        /// Holds bytes received past the end of the data that was processed; it is replaced,
        /// combined or cleared by the handshake, by zrtcagmv and by zrtcagmr.
        /// </summary>
        private zdblaayu _extraData = new zdblaayu();
        /// <summary>
        /// Filled only by zrtcagmt; zrtcagmu reads zewraexg, zewraexi and zewraexh from it, so
        /// zrtcagmt must run before any call to zrtcagmu.
        /// </summary>
        zdblabar.ztuoejqk _streamSizes;

        /// <summary>
        /// Sets up the credentials handle, first trying zdxykbnb when no certificate is given and
        /// falling back to zdxykbna if that fails; with a certificate only zdxykbna is used.
        /// </summary>
        public void zrtcagmn(IntPtr certContext, string targetName, zdblabam stream, SmtpClient client)
        {
            _client = client;
            _stream = stream;
            _targetName = targetName;

            // Sized as two ztuoejqr structures and reused by all later calls that take _timeStamp.
            _timeStamp = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zdblabar.ztuoejqr)) * 2);

            _hasCredentials = false;
            _hasContext = false;

            zdblabar.ztuoejql SECURITY_INTEGRATED_SCHANNEL_CRED = new zdblabar.ztuoejql();
            zdblabar.ztuoejqm SECURITY_INTEGRATED;

            // The first call is conditional, so rt needs a value here; this value is never read,
            // because a non-zero certContext always forces the zdxykbna call below.
            int rt = (int)zdblabar.zomihrfx;
            // A certificate is passed as a one-entry unmanaged array: count 1 in zgwsgbkh and a
            // pointer-sized block holding certContext in zgwsgbki.
            if (certContext != IntPtr.Zero)
            {
                SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbkh = 1;
                SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbki = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                Marshal.WriteIntPtr(SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbki, certContext);
            }

            SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbkg = zdblabar.zomihrfp;
            SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbko = 0;
            SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbkm = 0;
            SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbkn = IntPtr.Zero;
            SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbks = zdblabar.zomihrfk | zdblabar.zomihrfl;

            // This second structure is used only by the zdxykbnb attempt and carries the same flag
            // pair as zgwsgbks above.
            SECURITY_INTEGRATED = new zdblabar.ztuoejqm();
            SECURITY_INTEGRATED.zwqfxohb = zdblabar.zomihrfq;
            SECURITY_INTEGRATED.zwqfxohj = zdblabar.zomihrfk | zdblabar.zomihrfl;

            // Without a certificate, zdxykbnb is tried first; any result other than zomihrfx leads
            // to the fallback below.
            if (certContext == IntPtr.Zero)
            {
                rt = zdblabar.zdxykbnb(null, zdblabar.zomihrfd, zdblabar.zomihrfg, IntPtr.Zero, ref SECURITY_INTEGRATED, 
                    IntPtr.Zero, IntPtr.Zero, ref _credentialsHandle, _timeStamp);
            }

            // Runs when a certificate was given, or when the first attempt failed; its result
            // replaces rt.
            if (certContext != IntPtr.Zero || rt != (int)zdblabar.zomihrfx)
            {
                rt = zdblabar.zdxykbna(null, zdblabar.zomihrfd, zdblabar.zomihrfg, IntPtr.Zero, ref SECURITY_INTEGRATED_SCHANNEL_CRED, IntPtr.Zero, IntPtr.Zero, ref _credentialsHandle, _timeStamp);
            }

            // The one-entry array is freed as soon as the acquisition call returns, so it only has
            // to stay valid for that call.
            if (certContext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbki);
            }
      
            // On failure the error code becomes a Win32Exception and _hasCredentials stays false,
            // so zrtcagmw will not release a handle that was never obtained.
            if (rt != (int)zdblabar.zomihrfx)
            {
                throw new System.ComponentModel.Win32Exception(rt);
            }

            _hasCredentials = true;
        }

        /// <summary>
        /// Same setup as zrtcagmn, except that it always uses the zdxykbna path, whether or not a
        /// certificate is given.
        /// </summary>
        public void zrtcagmo(IntPtr certContext, string targetName, zdblabam stream, SmtpClient client)            
        {	
            _client = client;
            _stream = stream;
            _targetName = targetName;

            _timeStamp = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zdblabar.ztuoejqr)) * 2);

            _hasCredentials = false;
            _hasContext = false;

            zdblabar.ztuoejql SECURITY_INTEGRATED_SCHANNEL_CRED = new zdblabar.ztuoejql();

            // With a certificate, the one-entry pointer array is built exactly as in zrtcagmn.
            if (certContext != IntPtr.Zero)
            {
                SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbkh = 1;
                SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbki = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));

                Marshal.WriteIntPtr(SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbki, certContext);
            }

            SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbkg = zdblabar.zomihrfp;
            SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbko = 0;
            SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbkm = 0;
            SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbkn = IntPtr.Zero;
            SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbks = zdblabar.zomihrfk | zdblabar.zomihrfl;

            int rt;
            // Acquire Credentials Handle
            rt = zdblabar.zdxykbna(null, zdblabar.zomihrfd, zdblabar.zomihrfg, IntPtr.Zero, ref SECURITY_INTEGRATED_SCHANNEL_CRED, IntPtr.Zero, IntPtr.Zero,
                    ref _credentialsHandle, _timeStamp);

            // The pointer array is released before the result is checked, so it is freed on
            // failure as well.
            if (certContext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(SECURITY_INTEGRATED_SCHANNEL_CRED.zgwsgbki);
            }
            
            if (rt != (int)zdblabar.zomihrfx)
            {
                throw new System.ComponentModel.Win32Exception(rt);
            }

            _hasCredentials = true;
       }

        /// <summary>
        /// Starts the handshake: needs a prior setup call, sends the first token over _stream, then
        /// runs the read-and-reply loop with no leftover input.
        /// </summary>
        public void zrtcagmp()
        {
            byte[] tokenBuffer = CreateInitialToken();

            _stream.zgyvxeds(tokenBuffer, 0, tokenBuffer.Length);
            _client.zgrmyxjp.zpiopqku(dblabat.zxaaqwex(13051));
            ProcessHandshake(null);
        }

        /// <summary>
        /// Runs the handshake loop: each turn passes the gathered server bytes to zdxykbne, writes
        /// any reply token, and either reads more, moves leftover bytes to the front, or stops on
        /// zomihrfx; initialData seeds the buffer when the handshake is restarted from zrtcagmv.
        /// </summary>
        private void ProcessHandshake(byte[] initialData)
        {
            // Server bytes gathered for one call can total at most 131072, because each read is
            // limited to the room left in that many bytes.
            int bufferSize = 131072;
            byte[] response = new byte[bufferSize + 1];

            IntPtr outBuff = IntPtr.Zero;
            IntPtr inBuff = IntPtr.Zero;
            IntPtr dataPtr = IntPtr.Zero;
            
            try
            {
                int responseSize = 0;
                int rt = (int)zdblabar.zomihrfz;

                // Leftover bytes given by zrtcagmv are placed at the front, so the first turn
                // processes them without reading.
                if (initialData != null && initialData.Length > 0)
                {
                    Buffer.BlockCopy(initialData, 0, response, 0, initialData.Length);
                    responseSize = initialData.Length;
                }

                // The loop continues while zdxykbne asks to continue (zomihrfz), needs more input
                // (zomihrgc) or returns zomihrgd; any other result either returns or throws.
                while (rt == (int)zdblabar.zomihrfz || rt == (int)zdblabar.zomihrgc || rt == (int)zdblabar.zomihrgd)
                {
                    // New bytes are read when the buffer is empty or the last call returned
                    // zomihrgc; in the second case they are appended after the bytes already held,
                    // so a partial record can be completed.
                    if (responseSize == 0 || rt == (int)zdblabar.zomihrgc)
                    {
                        int bytesRead = _stream.zgyvxedt(response, responseSize, bufferSize - responseSize);
                        // Zero or a negative count from the stream ends the handshake with an
                        // IOException.
                        if (bytesRead <= 0)
                        {
                            throw new System.IO.IOException("The connection was closed during the handshake.");
                        }
                        responseSize += bytesRead;
                        _client.zgrmyxjp.zpiopqku(String.Format("Read response ({0} bytes)", responseSize));
                    }

                    // Each turn copies the whole gathered buffer into a fresh unmanaged block, so
                    // the block from the previous turn is freed first.
                    if (dataPtr != IntPtr.Zero)
                    {
                        _client.zgrmyxjp.zpiopqku("Release previous inBuf.");
                        Marshal.FreeHGlobal(dataPtr);
                        dataPtr = IntPtr.Zero;
                    }

                    _client.zgrmyxjp.zpiopqku("Allocate new inBuf.");
                    dataPtr = Marshal.AllocHGlobal(responseSize);
                    Marshal.Copy(response, 0, dataPtr, responseSize);

                    // Both descriptors from the previous turn are released before new ones are
                    // built; the finally block releases those of the last turn.
                    if (inBuff != IntPtr.Zero)
                    {
                        _client.zgrmyxjp.zpiopqku("Release previous outBuf.");
                        zdblabaq.zepgtmah(ref inBuff);
                    }

                    if (outBuff != IntPtr.Zero)
                    {
                        _client.zgrmyxjp.zpiopqku("Release previous plainText.");
                        zdblabaq.zepgtmah(ref outBuff);
                    }

                    // The input descriptor holds two buffers: the gathered bytes typed zomihrgs,
                    // and an empty zomihrgq buffer that the call may fill to describe unused
                    // input.
                    zdblabaq numArray = new zdblabaq();

                    zdblabar.ztuoejqo secBuffer;

                    secBuffer = new zdblabar.ztuoejqo();
                    secBuffer.zrhlpodz = zdblabar.zomihrgs;
                    secBuffer.zrhlpody = (uint)responseSize;
                    secBuffer.zrhlpoea = dataPtr;
                    numArray.zepgtmac(secBuffer);

                    secBuffer = new zdblabar.ztuoejqo();
                    secBuffer.zrhlpodz = zdblabar.zomihrgq;
                    secBuffer.zrhlpody = 0;
                    secBuffer.zrhlpoea = IntPtr.Zero;
                    numArray.zepgtmac(secBuffer);

                    _client.zgrmyxjp.zpiopqku("Marshal SecBufferDesc to IntPtr");
                    inBuff = numArray.zepgtmae(zdblabar.zomihrgp);

                    uint outreq = zdblabar.zomihrgi | zdblabar.zomihrgj | zdblabar.zomihrgk | zdblabar.zomihrgm |
                        zdblabar.zomihrgl | zdblabar.zomihrgn;

                    // The output descriptor holds one empty zomihrgs buffer; the call fills in its
                    // pointer and size, and the code releases that memory through zdxykbmy once it
                    // has been copied.
                    numArray = new zdblabaq();

                    secBuffer = new zdblabar.ztuoejqo();
                    secBuffer.zrhlpodz = zdblabar.zomihrgs;
                    secBuffer.zrhlpody = 0;
                    secBuffer.zrhlpoea = IntPtr.Zero;

                    numArray.zepgtmac(secBuffer);

                    _client.zgrmyxjp.zpiopqku("Marshal outSecBufferDesc to IntPtr");
                    outBuff = numArray.zepgtmae(zdblabar.zomihrgp);

                    _client.zgrmyxjp.zpiopqku("Call zdxykbne(1)");
                    uint outFlags = 0;
                    // The same _contextHandle is passed in and out, so each turn continues the
                    // context started by CreateInitialToken.
                    rt = zdblabar.zdxykbne(ref _credentialsHandle, ref _contextHandle, IntPtr.Zero, outreq,
                        0, zdblabar.zomihrgo, inBuff, 0, ref _contextHandle,
                        outBuff, ref outFlags, _timeStamp);
                    _client.zgrmyxjp.zpiopqku(string.Format(dblabat.zxaaqwex(14477), rt));

                    // A reply token is sent on success, on continue, and also on a failure code
                    // when outFlags has the zomihrgm bit, so the server still receives what the
                    // call produced.
                    if (rt == (int)zdblabar.zomihrfx || rt == (int)zdblabar.zomihrfz ||
                        (rt < 0 && (outFlags & zdblabar.zomihrgm) != 0))
                    {
                        _client.zgrmyxjp.zpiopqku(dblabat.zxaaqwex(14579));
                        zdblabar.ztuoejqo[] secBuffers = zdblabaq.zepgtmai(outBuff);
                        _client.zgrmyxjp.zpiopqku(dblabat.zxaaqwex(16220));

                        // The token is copied into managed memory and the native block is released
                        // before the write, so a failing write cannot leave that block unreleased.
                        if ((secBuffers.Length > 0) && (secBuffers[0].zrhlpoea != IntPtr.Zero) && (secBuffers[0].zrhlpody > 0))
                        {	
                            byte[] plainTextLocal = new byte[secBuffers[0].zrhlpody];
                            Marshal.Copy(secBuffers[0].zrhlpoea, plainTextLocal, 0, plainTextLocal.Length);
                            _client.zgrmyxjp.zpiopqku(dblabat.zxaaqwex(14544));
                            zdblabar.zdxykbmy(secBuffers[0].zrhlpoea);
                            _client.zgrmyxjp.zpiopqku(dblabat.zxaaqwex(14390));
                            _stream.zgyvxeds(plainTextLocal, 0, plainTextLocal.Length);
                        }

                        _client.zgrmyxjp.zpiopqku("Response to server");
                    }

                    // On zomihrgc, nothing is reset: the next turn appends newly read bytes to the
                    // current ones.
                    if (rt == (int)zdblabar.zomihrgc)
                    {
                        _client.zgrmyxjp.zpiopqku("Send perviousnie port nie funktionieren");
                    }
                    else if (rt == (int)zdblabar.zomihrfx)
                    {
                        // On zomihrfx the handshake is done, and the second input buffer shows
                        // whether the server sent bytes past the last handshake message.
                        _client.zgrmyxjp.zpiopqku("Validate remote server certificate");
                        zdblabar.ztuoejqo[] outSecBuffers = zdblabaq.zepgtmai(inBuff);

                        _client.zgrmyxjp.zpiopqku("Validate remote server traffic signature cert");
                        // A zomihrgt buffer with a non-zero size marks bytes left unused at the
                        // end of the gathered data.
                        if (outSecBuffers.Length > 1 && outSecBuffers[1].zrhlpodz == zdblabar.zomihrgt &&
                            outSecBuffers[1].zrhlpody > 0)
                        {
                            _client.zgrmyxjp.zpiopqku("Found traffic signature");

                            zdblabar.ztuoejqo SecBuffer = outSecBuffers[1];

                            byte[] cert = new byte[SecBuffer.zrhlpody];
                            // Those bytes are taken from the tail of the managed buffer: with
                            // responseSize 1500 and a size of 300, bytes 1200 to 1499 are copied.
                            Buffer.BlockCopy(response, responseSize - (int)SecBuffer.zrhlpody, cert, 0, cert.Length);

                            // The leftover bytes become _extraData, so zsdoygao turns true and
                            // callers can fetch them through zsdoygap.
                            _extraData = (zdblaayu)cert;

                            _client.zgrmyxjp.zpiopqku("Validating server certificate The remote certificate is valid.");
                            return;
                        }
                        _client.zgrmyxjp.zpiopqku("Not found traffic signature");
                        // With no leftover bytes, any older _extraData is cleared before
                        // returning.
                        _extraData.zhdviylr();
                        return;
                    }
                    else
                    {
                        // Any other negative code ends the handshake with a Win32Exception; the
                        // finally block still frees the unmanaged blocks.
                        if (rt < 0)
                        {
                            throw new System.ComponentModel.Win32Exception(rt);
                        }

                        // zomihrgd is rewritten to zomihrfz so the loop keeps going; since
                        // responseSize is not zero, the next turn does not read first.
                        if (rt == (int)zdblabar.zomihrgd)
                        {
                            rt = (int)zdblabar.zomihrfz;
                            _client.zgrmyxjp.zpiopqku(string.Format("Missing data, adjust rt to zdblabar.zomihrfz"));
                        }
                        else
                        {
                            // For a continue result, old leftovers are cleared, and the unused
                            // tail of the input is moved to the front for the next turn.
                            _client.zgrmyxjp.zpiopqku("Not found traffic signature");
                            _extraData.zhdviylr();

                            _client.zgrmyxjp.zpiopqku("Process data to remove encryption layer");
                            zdblabar.ztuoejqo[] secBuffers = zdblabaq.zepgtmai(inBuff);

                            _client.zgrmyxjp.zpiopqku("Validate remote server traffic signature cert");
                            // The second input buffer, typed zomihrgt with a non-zero size, gives
                            // how many trailing bytes were not consumed.
                            if (secBuffers.Length > 1 && secBuffers[1].zrhlpodz == zdblabar.zomihrgt &&
                                secBuffers[1].zrhlpody > 0)
                            {
                                _client.zgrmyxjp.zpiopqku(dblabat.zxaaqwex(15291));
                                zdblabar.ztuoejqo SecBuffer = secBuffers[1];
                                byte[] extra = new byte[SecBuffer.zrhlpody];

                                // Example: responseSize 1500 with 300 unused bytes copies bytes
                                // 1200 to 1499 into extra, then back to positions 0 to 299, and
                                // responseSize becomes 300.
                                Buffer.BlockCopy(response,
                                    responseSize - (int)SecBuffer.zrhlpody,
                                    extra, 0,
                                    extra.Length);

                                responseSize = extra.Length;

                                Buffer.BlockCopy(extra, 0, response,
                                    0,
                                    responseSize);

                                _client.zgrmyxjp.zpiopqku(dblabat.zxaaqwex(15259));
                            }
                            else
                            {
                                // When everything was consumed, responseSize 0 makes the next turn
                                // read fresh bytes from the stream.
                                responseSize = 0;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Frees the blocks of the last turn, whether the loop returned normally or threw.
                if (dataPtr != IntPtr.Zero)
                {
                    _client.zgrmyxjp.zpiopqku("Call Marshal.FreeHGlobal(0x{0})");
                    Marshal.FreeHGlobal(dataPtr);
                    _client.zgrmyxjp.zpiopqku("zdxykbne: return");
                }

                if (inBuff != IntPtr.Zero)
                {
                    _client.zgrmyxjp.zpiopqku("Call zdxykbmz(ref 0x{0})");
                    zdblabaq.zepgtmah(ref inBuff);
                    _client.zgrmyxjp.zpiopqku("zdxykbne: return");
                }

                if (outBuff != IntPtr.Zero)
                {
                    _client.zgrmyxjp.zpiopqku("Call zdxykbmz(ref 0x{0})");
                    zdblabaq.zepgtmah(ref outBuff);
                    _client.zgrmyxjp.zpiopqku("zdxykbne: return");
                }

            }


        }

        /// <summary>
        /// True when the last handshake or decrypt step left bytes in _extraData.
        /// </summary>
        public bool zsdoygao
        {
            get
            {
                return (_extraData.zxsbtjul > 0);
            }
        }

        /// <summary>
        /// Returns the leftover bytes held in _extraData, as stored there by ProcessHandshake or
        /// zrtcagmv.
        /// </summary>
        public byte[] zsdoygap
        {
            get
            {
                return _extraData.zxsbtjum;
            }
        }

        /// <summary>
        /// Clears the leftover bytes so zsdoygao turns false.
        /// </summary>
        public void zrtcagmr()
        {
            _extraData.zhdviylr();
        }

        /// <summary>
        /// Makes the first handshake token: calls zdxykbnc with no input and _targetName, expecting
        /// zomihrfz, then copies the returned token and releases its native block.
        /// </summary>
        private byte[] CreateInitialToken()
        {
            uint fContextAttr = 0;
            int rt;

            IntPtr outBuff = IntPtr.Zero; 

            try
            {
                zdblabaq numArray = new zdblabaq();
                zdblabar.ztuoejqo outSecBuffer = new zdblabar.ztuoejqo();
                outSecBuffer.zrhlpody = 0;
                outSecBuffer.zrhlpodz = zdblabar.zomihrgs;
                outSecBuffer.zrhlpoea = IntPtr.Zero;

                numArray.zepgtmac(outSecBuffer);

                outBuff = numArray.zepgtmae(zdblabar.zomihrgp);

                // Same request flags as every ProcessHandshake turn, so the context keeps the same
                // requirements throughout the handshake.
                uint fContextReq = zdblabar.zomihrgi | zdblabar.zomihrgj |
                                            zdblabar.zomihrgk | zdblabar.zomihrgm |
                                            zdblabar.zomihrgl | zdblabar.zomihrgn;

                _client.zgrmyxjp.zpiopqku("Call zdxykbnc()");
                rt = zdblabar.zdxykbnc(ref _credentialsHandle, IntPtr.Zero, _targetName, fContextReq, 0, zdblabar.zomihrgo, IntPtr.Zero, 0, ref _contextHandle,
                    outBuff, ref fContextAttr, _timeStamp);

                // Only zomihrfz is accepted; any other code, zomihrfx included, is thrown as a
                // Win32Exception.
                if (rt == (int)zdblabar.zomihrfz)
                {
                    // The context handle is marked live as soon as the call succeeds, so zrtcagmw
                    // deletes it even if no token comes back.
                    _hasContext = true;

                    _client.zgrmyxjp.zpiopqku("Marshal back 0x{0} to SecBufferDesc");
                    zdblabar.ztuoejqo[] bufferInfos = zdblabaq.zepgtmai(outBuff);

                    // A token needs a non-empty array, a non-zero size and a non-null pointer;
                    // otherwise the code falls through to the throw after this block.
                    if ((bufferInfos.Length != 0) && (bufferInfos[0].zrhlpody > 0) && (bufferInfos[0].zrhlpoea != IntPtr.Zero))
                    {
                        byte[] binaryForm = new byte[bufferInfos[0].zrhlpody];
                        Marshal.Copy(bufferInfos[0].zrhlpoea, binaryForm, 0, (int)bufferInfos[0].zrhlpody);
                        zdblabar.zdxykbmy(bufferInfos[0].zrhlpoea);

                        return binaryForm;
                    }
                }
                else
                {
                    throw new System.ComponentModel.Win32Exception(rt);
                }

                _client.zgrmyxjp.zpiopqku("No encrypted data returned");
                // Success without a token is still an error, raised with the zomihrgd code.
                throw new System.ComponentModel.Win32Exception((int)zdblabar.zomihrgd);
            }
            finally
            {
                // The output descriptor is released on every path, including both throws.
                if (outBuff != IntPtr.Zero)
                {
                    _client.zgrmyxjp.zpiopqku("Call Marshal.FreeHGlobal(0x{0})");
                    zdblabaq.zepgtmah(ref outBuff);
                    outBuff = IntPtr.Zero;
                }

            }
        }

        /// <summary>
        /// Queries the stream sizes into _streamSizes and returns zewraexi minus 1, the largest
        /// count zrtcagmu accepts; for example, zewraexi 16384 gives 16383.
        /// </summary>
        public int zrtcagmt()
        {
            int rt = zdblabar.zdxykbni(ref _contextHandle, zdblabar.zomihrgg, ref _streamSizes);

            // Only negative codes count as failure here; a non-negative code still leaves the
            // sizes in _streamSizes.
            if (rt < 0)
            {
                throw new System.ComponentModel.Win32Exception(rt);
            }

            return (int)_streamSizes.zewraexi - 1;
        }

        /// <summary>
        /// Encrypts count bytes from data at offset and returns header, encrypted data and trailer
        /// as one array; it needs zrtcagmt to have filled _streamSizes.
        /// </summary>
        public byte[] zrtcagmu(byte[] data, int offset, int count)
        {
            IntPtr outBuff = IntPtr.Zero;
            IntPtr outBuffPtr = IntPtr.Zero;

            try
            {
                IntPtr r;
                int n = count;
                // count must not exceed zewraexi minus 1, the value zrtcagmt returns; larger
                // inputs throw before any memory is allocated.
                if (n > _streamSizes.zewraexi - 1u)
                {
                    throw new System.ArgumentOutOfRangeException("size");
                }

                // One block holds header, data and trailer back to back; with header 5, zewraexi
                // 16384 and trailer 36, it is 16425 bytes.
                outBuffPtr = Marshal.AllocHGlobal((int)(_streamSizes.zewraexg + _streamSizes.zewraexi + _streamSizes.zewraexh));
                // The plaintext goes right after the header, so the call can encrypt in place
                // within this one block.
                r = outBuffPtr + (int)_streamSizes.zewraexg;

                Marshal.Copy(data, offset, r, n);

                zdblabaq numArray = new zdblabaq();

                numArray.zepgtmac(
                  new zdblabar.ztuoejqo()
                  {
                      zrhlpodz = zdblabar.zomihrgv,
                      zrhlpody = _streamSizes.zewraexg,
                      zrhlpoea = outBuffPtr
                  });

                numArray.zepgtmac(
                    new zdblabar.ztuoejqo()
                    {
                        zrhlpodz = zdblabar.zomihrgr,
                        zrhlpody = (uint)n,
                        zrhlpoea = r
                    });

                // The trailer starts right after the n data bytes, not after the largest data
                // size, so the three parts stay contiguous for the copy below.
                numArray.zepgtmac(
                    new zdblabar.ztuoejqo()
                    {
                        zrhlpodz = zdblabar.zomihrgu,
                        zrhlpody = _streamSizes.zewraexh,
                        zrhlpoea = r + n
                    });

                // The fourth, empty zomihrgq buffer completes the descriptor passed to zdxykbnj.
                numArray.zepgtmac(
                    new zdblabar.ztuoejqo()
                    {
                        zrhlpodz = zdblabar.zomihrgq,
                        zrhlpody = 0,
                        zrhlpoea = IntPtr.Zero
                    });

                outBuff = numArray.zepgtmae(zdblabar.zomihrgp);

                // Any negative code throws; non-negative codes are treated as success.
                int rt = zdblabar.zdxykbnj(ref _contextHandle, 0, outBuff, 0);
                if (rt < 0)
                {
                    throw new System.ComponentModel.Win32Exception(rt);
                }

                zdblabar.ztuoejqo[] outSecBuffers = zdblabaq.zepgtmai(outBuff);

                // The result length comes from the sizes the call wrote back, not the sizes
                // requested; with header 5, data 1000 and trailer 20, 1025 bytes are copied from
                // the block start.
                int i = (int)(outSecBuffers[0].zrhlpody + outSecBuffers[1].zrhlpody + outSecBuffers[2].zrhlpody);

                byte[] cipherText = new byte[i];
                Marshal.Copy(outBuffPtr, cipherText, 0, i);

                return cipherText;

            }
            finally
            {
                // Both the data block and the descriptor are freed on every path, so the returned
                // array is the only copy that survives.
                if (outBuffPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(outBuffPtr);
                }

                if (outBuff != IntPtr.Zero)
                {
                    zdblabaq.zepgtmah(ref outBuff);
                }
            }
        }

        /// <summary>
        /// Decrypts count bytes from data at offset; it returns the decrypted bytes, or null when
        /// more input is needed, when renegotiation was handled (renegotiated is then true), or
        /// when no data buffer came back.
        /// </summary>
        public byte[] zrtcagmv(byte[] data, int offset, int count, ref bool renegotiated)
        {
            renegotiated = false;

            IntPtr outBuff = IntPtr.Zero;
            IntPtr outBuffPtr = IntPtr.Zero;

            try
            {
                // One extra byte keeps the allocation non-zero when count is 0.
                outBuffPtr = Marshal.AllocHGlobal(count + 1);

                Marshal.Copy(data, offset, outBuffPtr, count);

                zdblabaq finalBufObj = new zdblabaq();

                // One data buffer of type zomihrgr, followed by three empty zomihrgq buffers that
                // the call can fill with decrypted data, unused bytes and other parts.
                finalBufObj.zepgtmac(
                  new zdblabar.ztuoejqo()
                  {
                      zrhlpodz = zdblabar.zomihrgr,
                      zrhlpody = (uint)count,
                      zrhlpoea = outBuffPtr
                  });

                for (int i = 1; i <= 3; i++)
                {
                    finalBufObj.zepgtmac(
                        new zdblabar.ztuoejqo()
                        {
                            zrhlpodz = zdblabar.zomihrgq,
                            zrhlpody = 0,
                            zrhlpoea = IntPtr.Zero
                        });
                }

                outBuff = finalBufObj.zepgtmae(zdblabar.zomihrgp);

                uint num = 0;
                // On zomihrgc the input was incomplete and nothing is kept here, so the caller
                // must call again with these bytes plus more.
                int rt = zdblabar.zdxykbnk(ref _contextHandle, outBuff, 0, ref num);

                if (rt == (int)zdblabar.zomihrgc)
                {
                    return null;
                }

                // Only zomihrfx, zomihrge and zomihrgf go on; any other code throws.
                if (rt != (int)zdblabar.zomihrfx && rt != (int)zdblabar.zomihrge && rt != (int)zdblabar.zomihrgf)
                {
                    throw new System.ComponentModel.Win32Exception(rt);
                }

                byte[] extra = null;
                byte[] plainText = null;

                zdblabar.ztuoejqo[] outSecBuffers = zdblabaq.zepgtmai(outBuff);

                // All returned buffers are scanned, and only the first non-empty match of each
                // type is kept.
                for (int i = 0; i < outSecBuffers.Length; i++)
                {
                    zdblabar.ztuoejqo bufferInfo = outSecBuffers[i];

                    // The first non-empty zomihrgr buffer holds the decrypted bytes.
                    if (plainText == null &&
                        (bufferInfo.zrhlpodz == zdblabar.zomihrgr) &&
                        (bufferInfo.zrhlpody > 0) && (bufferInfo.zrhlpoea != IntPtr.Zero))
                    {
                        plainText = new byte[bufferInfo.zrhlpody];

                        Marshal.Copy(
                                bufferInfo.zrhlpoea, plainText, 0, plainText.Length
                            );
                    }

                    // The first non-empty zomihrgt buffer holds input bytes that were not
                    // consumed, such as the start of the next record.
                    if (extra == null &&
                        (bufferInfo.zrhlpodz == zdblabar.zomihrgt) &&
                        (bufferInfo.zrhlpody > 0) && (bufferInfo.zrhlpoea != IntPtr.Zero))
                    {
                        extra = new byte[bufferInfo.zrhlpody];

                        Marshal.Copy(
                            bufferInfo.zrhlpoea, extra, 0, extra.Length
                            );
                    }
                }

                // On zomihrge, the unused bytes become the initial data of a new handshake, and no
                // data is returned for this call.
                if (rt == (int)zdblabar.zomihrge)
                {
                    ProcessHandshake(extra);
                    renegotiated = true;
                    return null;
                }

                // Leftover bytes are combined with any already in _extraData through zhdviymt, so
                // they can be fetched through zsdoygap.
                if (extra != null)
                {
                    _extraData = zdblaayu.zhdviymt(_extraData, extra, 0, extra.Length);
                }

                // May be null even on success when no zomihrgr buffer had bytes.
                return plainText;
            }
            finally
            {
                // The input copy and descriptor are freed on every path, including the early
                // returns.
                if (outBuffPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(outBuffPtr);
                }

                if (outBuff != IntPtr.Zero)
                {
                    zdblabaq.zepgtmah(ref outBuff);
                }
            }
        }

        /// <summary>
        /// Releases the time-stamp block, the context and the credentials; the flags and the zeroed
        /// pointer make a second call do nothing.
        /// </summary>
        public void zrtcagmw()
        {
            if (_timeStamp != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_timeStamp);
                _timeStamp = IntPtr.Zero;
            }

            // The context is deleted before the credentials it was created from are freed.
            if (_hasContext == true)
            {
                zdblabar.zdxykbng(ref _contextHandle);
                _hasContext = false;
            }

            if (_hasCredentials == true)
            {
                zdblabar.zdxykbnh(ref _credentialsHandle);
                _hasCredentials = false;
            }
        
        }
    }
}

#pragma warning restore 1591
