/*
 * Encrypts data for a set of recipient certificates and signs data with a configured certificate
 * by laying out zkquxurd structures in unmanaged memory and passing them to zkquxurd native calls.
 * Encrypt turns certificates into handles and either routes to EncryptWithOaep or makes one native
 * call twice, first for the output size and then to fill it. EncryptWithOaep builds per-recipient
 * records through BuildRecipientEncodeInfos around a parameter block from CreateOaepParameters.
 * Sign packs the signer and extra certificate pointers into one array, can add a time attribute
 * from CreateSigningTimeAttribute, and uses the same size-then-fill pattern. Each method releases
 * its blocks and provider in finally.
 */
using System;
using System.Runtime.InteropServices;

using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;

namespace EASendMail
{
    /// <summary>
    /// Holds no per-call state; the only shared data are the three static arrays, which are written
    /// once and only read afterwards, so concurrent calls do not share any unmanaged memory.
    /// </summary>
    internal class SmimeCrypt
    {
        /// <summary>
        /// CreateOaepParameters copies one of these into fresh unmanaged memory on each call, so
        /// the managed arrays themselves are never handed to native code.
        /// </summary>
        static byte[] oaepSha256Params;
        static byte[] oaepSha384Params;
        static byte[] oaepSha512Params;

        /// <summary>
        /// Runs once before the class is first used, so the three arrays are filled before any
        /// Encrypt call can reach CreateOaepParameters.
        /// </summary>
        static SmimeCrypt()
        {
            oaepSha256Params = new byte[] {
                0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00,
                0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08,
                0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00 };

            oaepSha384Params = new byte[] {
                0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00,
                0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08,
                0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00 };

            oaepSha512Params = new byte[] {
                0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00,
                0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08,
                0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00 };
        }

        /// <summary>
        /// Returns a length and pointer pair describing an unmanaged copy of the array picked by
        /// hashType; the caller owns the pointer, and EncryptWithOaep frees it in its finally
        /// block. Only SHA256, SHA384 and SHA512 fill the pair; any other value returns it as
        /// constructed, with nothing allocated.
        /// </summary>
        private static zkquxurd.zjngsdgx CreateOaepParameters(OaepHashAlgorithmType hashType)
        {
            zkquxurd.zjngsdgx result = new zkquxurd.zjngsdgx();

            switch (hashType)
            {
                case OaepHashAlgorithmType.SHA256:
                    {
                        result.zvmdmkgh = (uint)oaepSha256Params.Length;
                        // One byte more is allocated than is copied; only Length bytes are
                        // written, and the length recorded in zvmdmkgh excludes the extra byte.
                        result.zvmdmkgi = Marshal.AllocHGlobal((int)oaepSha256Params.Length + 1);
                        Marshal.Copy(
                            oaepSha256Params,
                            0,
                            result.zvmdmkgi,
                            oaepSha256Params.Length);
                        break;
                    }
                case OaepHashAlgorithmType.SHA384:
                    {
                        result.zvmdmkgh = (uint)oaepSha384Params.Length;
                        result.zvmdmkgi = Marshal.AllocHGlobal((int)oaepSha384Params.Length + 1);
                        Marshal.Copy(
                            oaepSha384Params,
                            0,
                            result.zvmdmkgi,
                            oaepSha384Params.Length);
                        break;
                    }
                case OaepHashAlgorithmType.SHA512:
                    {
                        result.zvmdmkgh = (uint)oaepSha512Params.Length;
                        result.zvmdmkgi = Marshal.AllocHGlobal((int)oaepSha512Params.Length + 1);
                        Marshal.Copy(
                            oaepSha512Params,
                            0,
                            result.zvmdmkgi,
                            oaepSha512Params.Length);
                        break;
                    }
            }

            return result;
        }

        /// <summary>
        /// Tries the four flag sets in order and returns the first handle the native call accepts;
        /// zxwpflxw is in every set, and later sets add zxwpflxt, zxwpflxu or both. The caller must
        /// release the handle with zflarwln. If all four attempts fail, the parameterless
        /// Win32Exception picks up the last Win32 error from the final attempt.
        /// </summary>
        private static IntPtr AcquireProvider(UInt32 providerType, string providerName)
        {
            UInt32[] flags = new UInt32[] {
                zkquxurd.zxwpflxw,
                zkquxurd.zxwpflxw | zkquxurd.zxwpflxt,
                zkquxurd.zxwpflxw | zkquxurd.zxwpflxu,
                zkquxurd.zxwpflxw | zkquxurd.zxwpflxu | zkquxurd.zxwpflxt };
            // Passed by ref to every attempt; only a successful attempt's value is returned.
            IntPtr hProv = new System.IntPtr(0);

            for (int i = 0; i < flags.Length; i++)
            {
                if (zkquxurd.zflarwll(ref hProv, null, providerName, providerType, flags[i]))
                    return hProv;
            }

            throw new Win32Exception();
        }

        /// <summary>
        /// Builds one contiguous array of zjngsdhl records, one per recipient, copied into the
        /// returned buffer by value. Each record points to its own separately allocated zjngsdhn,
        /// and both per-recipient blocks are stored in allocations, which must have at least two
        /// slots per recipient. For two recipients, allocations ends as keyTrans0, encodeInfo0,
        /// keyTrans1, encodeInfo1, and the buffer holds record 0 at offset 0 and record 1 at offset
        /// recordSize. The caller frees the buffer and every allocations entry.
        /// </summary>
        private static IntPtr BuildRecipientEncodeInfos(
            zkquxurd.zjngsdhq[] recipients,
            zkquxurd.zjngsdgx oaepParams,
            IntPtr[] allocations)
        {
            int recordSize = Marshal.SizeOf(typeof(zkquxurd.zjngsdhl));
            // The buffer is sized for the whole array, recordSize bytes per recipient, so it can
            // be passed as a single pointer through zytkjkdq.
            IntPtr buffer = Marshal.AllocHGlobal((int)(recordSize * recipients.Length + 1));
            int allocIndex = 0;

            for (int i = 0; i < recipients.Length; i++)
            {
                zkquxurd.zjngsdhq recipient = recipients[i];
                zkquxurd.zjngsdhl encodeInfo = new zkquxurd.zjngsdhl();
                encodeInfo.zgiuefqn = zkquxurd.zxwpflzm;

                zkquxurd.zjngsdhn keyTrans = new zkquxurd.zjngsdhn();
                keyTrans.zxtqnyei = (UInt32)Marshal.SizeOf(typeof(zkquxurd.zjngsdhn));
                keyTrans.zxtqnyel = UIntPtr.Zero;
                keyTrans.zxtqnyek = IntPtr.Zero;

                keyTrans.zxtqnyen.zcidvili = zkquxurd.zxwpflzn;
                // Only the pointer and length pairs are copied, so the record refers to memory
                // held by the recipient's certificate data. That memory must stay valid until the
                // native message calls in EncryptWithOaep finish.
                keyTrans.zxtqnyen.zcidvilj.zknxqnfc.zmvlirbq.zcvisgxl = recipient.zgoyhrjl.zcvisgxl;
                keyTrans.zxtqnyen.zcidvilj.zknxqnfc.zmvlirbq.zcvisgxm = recipient.zgoyhrjl.zcvisgxm;
                keyTrans.zxtqnyen.zcidvilj.zknxqnfc.zmvlirbr.zcvisgxl = recipient.zgoyhrjj.zcvisgxl;
                keyTrans.zxtqnyen.zcidvilj.zknxqnfc.zmvlirbr.zcvisgxm = recipient.zgoyhrjj.zcvisgxm;

                keyTrans.zxtqnyem.zikhflpz = recipient.zgoyhrjp.znlyycrg.zikhflpz;
                keyTrans.zxtqnyem.zikhflqa = recipient.zgoyhrjp.znlyycrg.zikhflqa;
                keyTrans.zxtqnyem.zikhflqb = recipient.zgoyhrjp.znlyycrg.zikhflqb;

                // Every recipient record shares the same parameter pointer from oaepParams, so
                // that block is freed once, by EncryptWithOaep, and not per recipient.
                keyTrans.zxtqnyej.zenbcqps = zkquxurd.zxwpflzd;
                keyTrans.zxtqnyej.zenbcqpt.zvmdmkgh = oaepParams.zvmdmkgh;
                keyTrans.zxtqnyej.zenbcqpt.zvmdmkgi = oaepParams.zvmdmkgi;

                IntPtr keyTransPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zkquxurd.zjngsdhn)) + 1);
                // Recorded before StructureToPtr so that the block is still freed by the caller's
                // finally if a later step throws.
                allocations[allocIndex] = keyTransPtr;
                allocIndex++;
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(keyTrans, keyTransPtr, false);

                // The record stores only the address of the key-trans block, so that block must
                // outlive the native calls that read the record array.
                encodeInfo.zgiuefqo.zgbhiawl = keyTransPtr;

                // Intermediate block: the record is marshalled here, then its raw bytes are copied
                // into slot i of the array buffer, because StructureToPtr writes one structure,
                // not an element of a packed array.
                IntPtr encodeInfoPtr = Marshal.AllocHGlobal(recordSize + 1);
                allocations[allocIndex] = encodeInfoPtr;
                allocIndex++;
                Marshal.StructureToPtr(encodeInfo, encodeInfoPtr, false);

                byte[] bytes = new byte[recordSize];
                Marshal.Copy(encodeInfoPtr, bytes, 0, bytes.Length);

                // Slot address is the buffer base plus recordSize * i; for example, the third
                // recipient, with i = 2, lands at buffer + 2 * recordSize.
                IntPtr target = new System.IntPtr(buffer.ToInt64() + recordSize * i);
                Marshal.Copy(bytes, 0, target, recordSize);
            }

            return buffer;
        }

        /// <summary>
        /// Order of steps: acquire a provider, read each recipient's certificate structures, build
        /// the recipient array, marshal envelopedInfo, open a message handle with zflarwkl, get an
        /// output size bound from zflarwkm, feed all data through zflarwkn, then read the result
        /// with zflarwko into a buffer of that size. Any false or zero result throws
        /// Win32Exception, and the finally block frees whatever was allocated up to that point.
        /// </summary>
        private static byte[] EncryptWithOaep(
            IntPtr[] recipients,
            byte[] data,
            EncryptionAlgorithmType algorithm,
            OaepHashAlgorithmType oaepHash)
        {
            UInt32 providerType = zkquxurd.zxwpflye;
            string providerName = zkquxurd.zxwpflyf;
            IntPtr hProv = IntPtr.Zero;
            IntPtr hMsg = IntPtr.Zero;
            IntPtr envelopedInfoPtr = IntPtr.Zero;
            IntPtr encoded = IntPtr.Zero;
            IntPtr recipientInfos = IntPtr.Zero;
            zkquxurd.zjngsdgx oaepParams = CreateOaepParameters(oaepHash);

            // Two slots per recipient match the two blocks BuildRecipientEncodeInfos allocates for
            // each; slots never filled stay IntPtr.Zero and are skipped in finally.
            IntPtr[] allocations = new IntPtr[recipients.Length * 2];
            try
            {
                hProv = AcquireProvider(providerType, providerName);

                zkquxurd.zjngsdhk envelopedInfo = new zkquxurd.zjngsdhk();
                envelopedInfo.zytkjkdk = (UInt32)Marshal.SizeOf(typeof(zkquxurd.zjngsdhk));
                envelopedInfo.zytkjkdl = hProv;
                // zkquxurc.ztmjqxub maps the managed algorithm value to the identifier stored in
                // zenbcqps; Encrypt uses the same mapping on its other path.
                envelopedInfo.zytkjkdm.zenbcqps = zkquxurc.ztmjqxub(algorithm);
                envelopedInfo.zytkjkdo = (UInt32)recipients.Length;

                zkquxurd.zjngsdhp[] certContexts = new zkquxurd.zjngsdhp[recipients.Length];
                zkquxurd.zjngsdhq[] certInfos = new zkquxurd.zjngsdhq[recipients.Length];
                for (int i = 0; i < certContexts.Length; i++)
                {
                    certContexts[i] = (zkquxurd.zjngsdhp)Marshal.PtrToStructure(recipients[i],
                                                typeof(zkquxurd.zjngsdhp));

                    // The context read from the handle holds a pointer, zwpmucpi, and the
                    // structure behind it is read by value; its own inner pointers still refer to
                    // the certificate's native memory.
                    certInfos[i] = (zkquxurd.zjngsdhq)Marshal.PtrToStructure(certContexts[i].zwpmucpi,
                                                typeof(zkquxurd.zjngsdhq));
                }

                recipientInfos = BuildRecipientEncodeInfos(certInfos, oaepParams, allocations);
                envelopedInfo.zytkjkdq = recipientInfos;

                envelopedInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zkquxurd.zjngsdhk)) + 1);
                Marshal.StructureToPtr(envelopedInfo, envelopedInfoPtr, false);

                hMsg = zkquxurd.zflarwkl(zkquxurd.zxwpflyb, 0, zkquxurd.zxwpflzl, envelopedInfoPtr,
                                    IntPtr.Zero, IntPtr.Zero);
                if (IntPtr.Zero == hMsg)
                    throw new Win32Exception();

                // Takes the same envelopedInfoPtr and data length as the message handle, so the
                // size bound matches the content that zflarwkn then adds.
                UInt32 encodedLength = zkquxurd.zflarwkm(zkquxurd.zxwpflyb, 0, zkquxurd.zxwpflzl, envelopedInfoPtr,
                                    IntPtr.Zero, (UInt32)data.Length);

                if (encodedLength == 0)
                    throw new Win32Exception();

                // The whole data array goes in a single call with the final flag set to true, so
                // no further update calls are made on hMsg.
                bool updated = zkquxurd.zflarwkn(
                                        hMsg,
                                        data,
                                        (UInt32)data.Length,
                                        true
                                        );

                if (!updated)
                    throw new Win32Exception();

                encoded = Marshal.AllocHGlobal((int)(encodedLength + 1));

                // encodedLength goes in as the buffer size and is rewritten by ref, so the result
                // array below is sized from the value the call returns, not from the earlier
                // bound.
                bool gotContent = zkquxurd.zflarwko(
                                        hMsg,
                                        zkquxurd.zxwpflzk,
                                        0,
                                        encoded,
                                        ref encodedLength
                                        );
                if (!gotContent)
                    throw new Win32Exception();

                byte[] result = new byte[encodedLength];
                Marshal.Copy(encoded,
                            result,
                            0,
                            result.Length);

                return result;
            }
            finally
            {
                for (int i = 0; i < allocations.Length; i++)
                {
                    if (allocations[i] != IntPtr.Zero)
                        Marshal.FreeHGlobal(allocations[i]);
                }

                if (oaepParams.zvmdmkgi != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(oaepParams.zvmdmkgi);
                    oaepParams.zvmdmkgi = IntPtr.Zero;
                }

                if (envelopedInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(envelopedInfoPtr);
                    envelopedInfoPtr = IntPtr.Zero;
                }

                if (encoded != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(encoded);
                    encoded = IntPtr.Zero;
                }

                if (hProv != IntPtr.Zero)
                    zkquxurd.zflarwln(hProv, 0);

                if (hMsg != IntPtr.Zero)
                {
                    zkquxurd.zflarwkp(hMsg);
                    hMsg = IntPtr.Zero;
                }

                if (recipientInfos != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(recipientInfos);
                    recipientInfos = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// X509Certificate2.Handle gives the unmanaged certificate context pointer for each
        /// certificate, so the IntPtr overload receives the same certificates as raw handles. Those
        /// handles stay valid only while the certificate objects are alive, which the caller's
        /// array ensures for the length of this call.
        /// </summary>
        public static byte[] Encrypt(
            X509Certificate2[] recipients,
            byte[] data,
            EncryptionAlgorithmType algorithm,
            OaepHashAlgorithmType oaepHash)
        {

            IntPtr[] handles = new IntPtr[recipients.Length];
            for (int i = 0; i < recipients.Length; i++)
                handles[i] = recipients[i].Handle;

            return Encrypt(handles, data, algorithm, oaepHash);
        }

        /// <summary>
        /// Chooses between two paths by comparing enum values. An algorithm at or above AES256_GCM
        /// with a hash other than None goes to EncryptWithOaep. Everything else makes one native
        /// call twice with a provider picked here: zxwpflyc with a null name below AES256, or
        /// zxwpflye with zxwpflyf from AES256 up, the same pair the OAEP path uses.
        /// </summary>
        public static byte[] Encrypt(
            IntPtr[] hRecipientCert,
            byte[] data,
            EncryptionAlgorithmType algorithm, 
            OaepHashAlgorithmType oaepHash)
        {
            if (algorithm >= EncryptionAlgorithmType.AES256_GCM && oaepHash != OaepHashAlgorithmType.None)
            {
                return EncryptWithOaep(
                    hRecipientCert,
                    data,
                    algorithm,
                    oaepHash);
            }

            string providerName = null;

            UInt32 providerType = zkquxurd.zxwpflyc;

            if (algorithm >= EncryptionAlgorithmType.AES256)
            {
                providerType = zkquxurd.zxwpflye;
                providerName = zkquxurd.zxwpflyf;
            }
            
            IntPtr hProv = IntPtr.Zero;

            try
            {
                hProv = AcquireProvider(providerType, providerName);

                zkquxurd.zjngsdhg encryptPara = new zkquxurd.zjngsdhg();
                encryptPara.zsiracdq = (UInt32)Marshal.SizeOf(typeof(zkquxurd.zjngsdhg));
                // The parameter block carries no algorithm parameters, as the zero length and null
                // pointer in zsiracdt show; only the flag set and the provider handle differ from
                // a zeroed structure.
                encryptPara.zsiracdr = zkquxurd.zxwpflya | zkquxurd.zxwpflxz;
                encryptPara.zsiracds = hProv;
                encryptPara.zsiracdt.zenbcqps = zkquxurc.ztmjqxub(algorithm);
                encryptPara.zsiracdt.zenbcqpt.zvmdmkgh = 0;
                encryptPara.zsiracdt.zenbcqpt.zvmdmkgi = IntPtr.Zero;
                encryptPara.zsiracdv = 0;
                encryptPara.zsiracdw = 0;
                encryptPara.zsiracdu = IntPtr.Zero;
                byte[] encrypted = null;
                UInt32 encryptedLength = 0;

                // First call: encrypted is null and encryptedLength is 0, so the call only reports
                // the size it needs through encryptedLength.
                if (!zkquxurd.zflarwlk(
                    ref encryptPara,
                    (UInt32)hRecipientCert.Length,
                    hRecipientCert,
                    data,
                    (UInt32)data.Length,
                    encrypted,
                    ref encryptedLength)
                    )
                    throw new Win32Exception();

                encrypted = new byte[encryptedLength];

                // Second call fills the buffer and rewrites encryptedLength with the bytes
                // actually written, which can be fewer than the first call's figure; Array.Resize
                // trims to that value.
                if (!zkquxurd.zflarwlk(
                    ref encryptPara,
                    (UInt32)hRecipientCert.Length,
                    hRecipientCert,
                    data,
                    (UInt32)data.Length,
                    encrypted,
                    ref encryptedLength)
                    )
                    throw new Win32Exception();

                Array.Resize(ref encrypted, (int)encryptedLength);
                return encrypted;
            }
            finally
            {
                // Released only when AcquireProvider returned a handle; if it threw, hProv is
                // still IntPtr.Zero and nothing is released.
                if (hProv != IntPtr.Zero)
                {
                    zkquxurd.zflarwln(hProv, 0);
                }
            }
        }


        /// <summary>
        /// Writes the current UTC time in FILETIME form, 100-nanosecond ticks since 1601, into an
        /// 8-byte block, then encodes it with zflarwlg twice: first with a null output for the
        /// size, then into a buffer of that size. structType is passed through unchanged; Sign
        /// passes the ANSI string made from zkquxurd.zxwpflzh. The returned pair points to the
        /// encoded buffer, which the caller owns and must free; Sign does so through
        /// signingTime.zcvisgxm.
        /// </summary>
        static zkquxurd.zjngsdgz CreateSigningTimeAttribute(IntPtr structType)
        {
            zkquxurd.zjngsdgz attributeValue = new zkquxurd.zjngsdgz();
            IntPtr fileTime = Marshal.AllocHGlobal(8);
            Marshal.WriteInt64(fileTime, DateTime.UtcNow.ToFileTime());

            try
            {
                UInt32 encodedLength = 0;

                bool sized = zkquxurd.zflarwlg(
                    zkquxurd.zxwpflyb,
                    structType,
                    fileTime,
                    IntPtr.Zero,
                    ref encodedLength);

                if (!sized)
                    throw new Win32Exception();

                IntPtr encoded = Marshal.AllocHGlobal((int)(encodedLength + 1));

                bool written = zkquxurd.zflarwlg(
                                zkquxurd.zxwpflyb,
                                structType,
                                fileTime,
                                encoded,
                                ref encodedLength);

                if (!written)
                    throw new Win32Exception();

                zkquxurd.zjngsdgz result = new zkquxurd.zjngsdgz();
                // The length comes from the second call's by-ref value, so it counts only the
                // bytes written and excludes the extra allocated byte.
                result.zcvisgxl = (int)encodedLength;
                result.zcvisgxm = encoded;
                attributeValue = result;
            }
            finally
            {
                Marshal.FreeHGlobal(fileTime);
            }

            return attributeValue;
        }

        /// <summary>
        /// Fills a zjngsdhc from cfg, lays out the certificate pointers, optionally adds one time
        /// attribute when cfg.zjftvlxe is set and a second algorithm entry when cfg.zjftvlxg is not
        /// EMPTY, copies data to unmanaged memory and makes one native call twice, first for the
        /// size and then to fill it. bContentOnly is passed to both calls unchanged.
        /// </summary>
        public static byte[] Sign(
            zkquxura cfg,
            byte[] data,
            bool bContentOnly)
        {
            zkquxurd.zjngsdhc signPara = new zkquxurd.zjngsdhc();
            signPara.zlieslti = (UInt32)Marshal.SizeOf(typeof(zkquxurd.zjngsdhc));
            signPara.zliesltj = zkquxurd.zxwpflyb;
            signPara.zliesltk = cfg.zjftvlxc;
            signPara.zliesltl.zenbcqps = zkquxurc.ztmjqxuc(cfg.zjftvlxf);
            signPara.zliesltl.zenbcqpt.zvmdmkgh = 0;
            signPara.zliesltl.zenbcqpt.zvmdmkgi = IntPtr.Zero;
            // The count includes the signer certificate as well as every extra one, matching the
            // pointer block built next.
            signPara.zliesltn = (UInt32)cfg.zjftvlxd.Length + 1;

            // The signer pointer sits at offset 0 and each extra certificate at IntPtr.Size * (i +
            // 1); with two extras, the block holds three pointers at 0, IntPtr.Size and 2 *
            // IntPtr.Size.
            IntPtr certs = Marshal.AllocHGlobal((1 + cfg.zjftvlxd.Length) * Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(certs, cfg.zjftvlxc);
            for (int i = 0; i < cfg.zjftvlxd.Length; i++)
                Marshal.WriteIntPtr(certs, IntPtr.Size * (i + 1), cfg.zjftvlxd[i]);

            signPara.zlieslto = certs;
            signPara.zliesltr = 0;
            signPara.zlieslts = IntPtr.Zero;
            signPara.zliesltt = 0;
            signPara.zliesltu = IntPtr.Zero;

            IntPtr content = IntPtr.Zero;
            IntPtr pssParams = IntPtr.Zero;
            // Matches the two-byte array written into pssParams below; the same value is used for
            // the copy length and the length stored in zvmdmkgh.
            UInt32 pssParamsLength = 2;
            IntPtr attribute = IntPtr.Zero;
            IntPtr attributeValue = IntPtr.Zero;
            // Allocated before the try and freed in finally; it is used both as the structType
            // argument to CreateSigningTimeAttribute and as the attribute's zloejvqm.
            IntPtr signingTimeOid = Marshal.StringToHGlobalAnsi(zkquxurd.zxwpflzh);
            zkquxurd.zjngsdgz signingTime = new zkquxurd.zjngsdgz();

            try
            {
                if (cfg.zjftvlxe)
                {
                    // The count of 1 pairs with zlieslts pointing at a single attribute; without
                    // cfg.zjftvlxe the count stays 0 and the pointer stays IntPtr.Zero.
                    signPara.zliesltr = 1;
                    signingTime = CreateSigningTimeAttribute(signingTimeOid);

                    attributeValue = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zkquxurd.zjngsdgz)));
                    Marshal.StructureToPtr(signingTime, attributeValue, false);

                    zkquxurd.zjngsdha attr = new zkquxurd.zjngsdha();
                    attr.zloejvqm = signingTimeOid;
                    // One value follows at zloejvqo: the length and pointer pair from
                    // CreateSigningTimeAttribute, marshalled into its own block.
                    attr.zloejvqn = 1;
                    attr.zloejvqo = attributeValue;

                    attribute = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zkquxurd.zjngsdha)));
                    Marshal.StructureToPtr(attr, attribute, false);

                    signPara.zlieslts = attribute;
                }

                signPara.zliesltw = 0;
                signPara.zliesltp = 0;
                signPara.zliesltv = 0;
                signPara.zliesltm = IntPtr.Zero;

                if (cfg.zjftvlxg != SignatureHashEncryptionType.EMPTY)
                {
                    signPara.zliesltx.zenbcqps = zkquxurd.zxwpflzg;
                    // Only this signature type gets a parameter block; the other non-EMPTY types
                    // set zenbcqps to zxwpflzg and leave the parameter length and pointer as they
                    // were.
                    if (cfg.zjftvlxg == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                    {
                        byte[] pssParamBytes = new byte[] { 0x30, 0x00 };
                        pssParams = Marshal.AllocHGlobal((int)pssParamsLength + 1);
                        Marshal.Copy(pssParamBytes, 0, pssParams, (int)pssParamsLength);
                        signPara.zliesltx.zenbcqpt.zvmdmkgh = pssParamsLength;
                        signPara.zliesltx.zenbcqpt.zvmdmkgi = pssParams;
                    }
                }

                content = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, content, data.Length);

                // Passed as one-element arrays, matching the content count of 1 given to both
                // native calls.
                IntPtr[] contents = new IntPtr[] { content };
                UInt32[] contentLengths = new UInt32[] { (UInt32)data.Length };

                byte[] signedBlob = null;

                UInt32 signedLength = 0;
                // First call: signedBlob is null and signedLength is 0, so the call only reports
                // the needed size through signedLength.
                if (!zkquxurd.zflarwlj(
                                ref signPara,
                                bContentOnly,
                                1,
                                contents,
                                contentLengths,
                                signedBlob,
                                ref signedLength))
                    throw new Win32Exception();

                signedBlob = new byte[signedLength];
                // Second call writes the signed output and rewrites signedLength with the bytes
                // produced; Array.Resize trims the array to that value.
                if (!zkquxurd.zflarwlj(
                                ref signPara,
                                bContentOnly,
                                1,
                                contents,
                                contentLengths,
                                signedBlob,
                                ref signedLength))
                    throw new Win32Exception();

                Array.Resize(ref signedBlob, (int)signedLength);
                return signedBlob;
            }
            finally
            {
                if (content != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(content);
                    content = IntPtr.Zero;
                }

                if (certs != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(certs);
                    certs = IntPtr.Zero;
                }

                if (pssParams != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pssParams);
                    pssParams = IntPtr.Zero;
                }

                if (attribute != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(attribute);
                    attribute = IntPtr.Zero;
                }

                if (attributeValue != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(attributeValue);
                    attributeValue = IntPtr.Zero;
                }

                if (signingTimeOid != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(signingTimeOid);
                    signingTimeOid = IntPtr.Zero;
                }

                if (signingTime.zcvisgxm != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(signingTime.zcvisgxm);
                    signingTime.zcvisgxm = IntPtr.Zero;
                }
            }
        }

    }
}
