/*
 * Produces encrypted and signed message blobs from certificate handles by calling native routines
 * exposed through zqrduveu and marshaling structures into unmanaged memory. Encryption starts at
 * the Encrypt overloads. Algorithms at or above AES_RSAES_OAEP paired with a hash other than SHA1
 * take EncryptWithOaep, which builds an OAEP parameter blob, acquires a provider, lays out a
 * recipient array with BuildRecipientInfos and runs an open, update and read sequence on a message
 * handle. All other cases use one routine called twice, first for the size and then for the bytes.
 * Sign builds a certificate pointer array, an optional signing-time attribute from
 * EncodeSigningTime and an optional hash-encryption id, then makes the same two-pass call; every
 * method frees what it allocated in a finally block.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace EASendMail
{
    /// <summary>
    /// Holds no per-call state; the three static parameter arrays are only read by
    /// BuildOaepParameters, so its methods can be called independently of one another.
    /// </summary>
    class CmsMessageHelper
    {
        //2.16.840.1.101.3.4.2.1 0x608648016503040201 
        private static byte[] OaepSha256Parameters = { 0x30,
                                        0x2F,
                                        0xA0, //tag 
                                        0x0F,
                                        0x30,
                                        0x0D,
                                        0x06,
                                        0x09,
                                        0x60,
                                        0x86,
                                        0x48,
                                        0x01,
                                        0x65,
                                        0x03,
                                        0x04,
                                        0x02,
                                        0x01, // sha256 oid
                                        0x05,
                                        0x00, // NULL
                                        0xA1,// TAG 
                                        0x1C,
                                        0x30,
                                        0x1A,
                                        0x06,
                                        0x09,
                                        0x2A,
                                        0x86,
                                        0x48,
                                        0x86,
                                        0xF7,
                                        0x0D,
                                        0x01,
                                        0x01,
                                        0x08,
                                        0x30,
                                        0x0D,
                                        0x06,
                                        0x09,
                                        0x60,
                                        0x86,
                                        0x48,
                                        0x01,
                                        0x65,
                                        0x03,
                                        0x04,
                                        0x02,
                                        0x01,
                                        0x05,
                                        0x00 };


        // 2.16.840.1.101.3.4.2.2
        private static byte[] OaepSha384Parameters = { 0x30, 
                                        0x2F,
                                        0xA0, //tag 
                                        0x0F,
                                        0x30,
                                        0x0D,
                                        0x06,
                                        0x09,
                                        0x60,
                                        0x86,
                                        0x48,
                                        0x01,
                                        0x65,
                                        0x03,
                                        0x04,
                                        0x02,
                                        0x02, // sha384 oid
                                        0x05,
                                        0x00, // NULL
                                        0xA1,// TAG 
                                        0x1C,
                                        0x30,
                                        0x1A,
                                        0x06,
                                        0x09,
                                        0x2A,
                                        0x86,
                                        0x48,
                                        0x86,
                                        0xF7,
                                        0x0D,
                                        0x01,
                                        0x01,
                                        0x08,
                                        0x30,
                                        0x0D,
                                        0x06,
                                        0x09,
                                        0x60,
                                        0x86,
                                        0x48,
                                        0x01,
                                        0x65,
                                        0x03,
                                        0x04,
                                        0x02,
                                        0x02,                    
                                        0x05,
                                        0x00 };


        // 2.16.840.1.101.3.4.2.3
        private static byte[] OaepSha512Parameters = { 0x30, 
                                        0x2F,
                                        0xA0, //tag 
                                        0x0F,
                                        0x30,
                                        0x0D,
                                        0x06,
                                        0x09,
                                        0x60,
                                        0x86,
                                        0x48,
                                        0x01,
                                        0x65,
                                        0x03,
                                        0x04,
                                        0x02,
                                        0x03, // sha512 oid
                                        0x05,
                                        0x00, // NULL
                                        0xA1,// TAG 
                                        0x1C,
                                        0x30,
                                        0x1A,
                                        0x06,
                                        0x09,
                                        0x2A,
                                        0x86,
                                        0x48,
                                        0x86,
                                        0xF7,
                                        0x0D,
                                        0x01,
                                        0x01,
                                        0x08,
                                        0x30,
                                        0x0D,
                                        0x06,
                                        0x09,
                                        0x60,
                                        0x86,
                                        0x48,
                                        0x01,
                                        0x65,
                                        0x03,
                                        0x04,
                                        0x02,
                                        0x03,                    
                                        0x05,
                                        0x00 };

        /// <summary>
        /// Copies the parameter array that matches hashAlgorithm into a new HGlobal block and
        /// returns its length and pointer. The caller owns the block and must free it, as
        /// EncryptWithOaep does in its finally. A value with no case leaves both fields at their
        /// default of zero, so there is nothing to free.
        /// </summary>
        private static zqrduveu.zrfhhbci BuildOaepParameters(OaepHashAlgorithmType hashAlgorithm)
        {
            zqrduveu.zrfhhbci oaep_data = new zqrduveu.zrfhhbci();

            switch (hashAlgorithm)
            {
                case EASendMail.OaepHashAlgorithmType.SHA256:
                    // The length comes from the array rather than from the allocation, so the
                    // extra allocated byte is never counted.
                    oaep_data.zhqmpuvm = (uint)OaepSha256Parameters.Length;
                    oaep_data.zhqmpuvn = Marshal.AllocHGlobal(OaepSha256Parameters.Length + 1);
                    Marshal.Copy(OaepSha256Parameters, 0, oaep_data.zhqmpuvn, OaepSha256Parameters.Length);
                    break;
                case EASendMail.OaepHashAlgorithmType.SHA384:
                    oaep_data.zhqmpuvm = (uint)OaepSha384Parameters.Length;
                    oaep_data.zhqmpuvn = Marshal.AllocHGlobal(OaepSha384Parameters.Length + 1);
                    Marshal.Copy(OaepSha384Parameters, 0, oaep_data.zhqmpuvn, OaepSha384Parameters.Length);
                    break;
                case EASendMail.OaepHashAlgorithmType.SHA512:
                    oaep_data.zhqmpuvm = (uint)OaepSha512Parameters.Length;
                    oaep_data.zhqmpuvn = Marshal.AllocHGlobal(OaepSha512Parameters.Length + 1);
                    Marshal.Copy(OaepSha512Parameters, 0, oaep_data.zhqmpuvn, OaepSha512Parameters.Length);
                    break;
                default:
                    break;
            }

            return oaep_data;
        }

        /// <summary>
        /// Tries the four flag sets in order, starting with zmgktqet alone and then adding
        /// zmgktqeq, zmgktqer or both, and returns the first handle for which the call succeeds.
        /// The caller must release that handle with zrkdmtzo.
        /// </summary>
        private static IntPtr AcquireProvider(uint percflag, string csppvdr)
        {
            uint[] flags_items = new uint[]
            {
                zqrduveu.zmgktqet,
                zqrduveu.zmgktqet | zqrduveu.zmgktqeq,
                zqrduveu.zmgktqet | zqrduveu.zmgktqer,
                zqrduveu.zmgktqet | zqrduveu.zmgktqer | zqrduveu.zmgktqeq
            };

            // Passed by ref and reused across attempts; only the value left by a successful
            // attempt is returned.
            IntPtr hProv = new IntPtr(0);

            for (int flags_item = 0; flags_item < flags_items.Length; flags_item++)
            {
                if (zqrduveu.zrkdmtzm(
                        ref hProv,
                        null,
                        csppvdr,
                        percflag,
                        flags_items[flags_item]))
                {
                    return hProv;
                }
            }

            // Reached only after all four attempts have failed; the parameterless Win32Exception
            // takes its code from the last Win32 error.
            throw new Win32Exception();
        }

        /// <summary>
        /// Lays out one unmanaged array with a zrfhhbcw entry for each element of hSenders, back to
        /// back at cbSender-byte strides, and returns it for the caller to free. Each entry points
        /// to its own zrfhhbcy block. Each pass also makes a scratch copy of the entry, and both
        /// pointers go into ptr_to_free, so that array needs two slots per sender. padding_info's
        /// pointer is shared rather than copied, so the OAEP block must outlive the returned array.
        /// </summary>
        private static IntPtr BuildRecipientInfos(zqrduveu.zrfhhbdb[] hSenders, zqrduveu.zrfhhbci padding_info, IntPtr[] ptr_to_free)
        {
            int ii = 0;
            // Advances by two for each sender; with three senders it ends at 6, which fills a
            // six-slot ptr_to_free exactly.
            int free_index = 0;

            // Used both to size the allocation and to find entry ii at offset cbSender * ii.
            int cbSender = Marshal.SizeOf(typeof(zqrduveu.zrfhhbcw));

            // Holds hSenders.Length entries; ownership passes to the caller, which frees it apart
            // from ptr_to_free.
            IntPtr hEncryptMsg = Marshal.AllocHGlobal(cbSender * hSenders.Length + 1);

            for (ii = 0; ii < hSenders.Length; ii++)
            {
                // CmsKeyTransRecipientEncodeInfo structure for recipient.
                zqrduveu.zrfhhbdb hSender = hSenders[ii];

                zqrduveu.zrfhhbcw recipient = new zqrduveu.zrfhhbcw();
                // Each entry is tagged with zmgktqgj and later given a pointer to the zrfhhbcy
                // block filled below; StructureToPtr copies these values when it runs, so they
                // must be set before it.
                recipient.zdkoerxu = zqrduveu.zmgktqgj;

                zqrduveu.zrfhhbcy hRecipient = new zqrduveu.zrfhhbcy();
                // The size field is taken from the marshaled layout of zrfhhbcy, not from a fixed
                // constant.
                hRecipient.zbgnevsk = (uint)Marshal.SizeOf(typeof(zqrduveu.zrfhhbcy)); // struct size

                // The key algorithm id is zmgktqga, with the caller's OAEP blob attached by
                // pointer and length only.
                hRecipient.zbgnevsl.zdwoydiy = zqrduveu.zmgktqga;
                hRecipient.zbgnevsl.zdwoydiz.zhqmpuvn = padding_info.zhqmpuvn;
                hRecipient.zbgnevsl.zdwoydiz.zhqmpuvm = padding_info.zhqmpuvm;

                // Both are zeroed explicitly; every other field of hRecipient is filled from
                // hSender.
                hRecipient.zbgnevsm = IntPtr.Zero;
                hRecipient.zbgnevsn = UIntPtr.Zero;

                // Three fields of the certificate's zfqtqgcz.zimkrvel are copied one by one; any
                // pointers among them still refer to the certificate's own native memory, so the
                // certificate handles must stay valid until the message is read.
                hRecipient.zbgnevso.zcfyfpkm = hSender.zfqtqgcz.zimkrvel.zcfyfpkm;
                hRecipient.zbgnevso.zcfyfpkn = hSender.zfqtqgcz.zimkrvel.zcfyfpkn;
                hRecipient.zbgnevso.zcfyfpko = hSender.zfqtqgcz.zimkrvel.zcfyfpko;

                // Sets the identifier choice to zmgktqgk, then fills its two length and pointer
                // pairs from hSender.zfqtqgcv and hSender.zfqtqgct.
                hRecipient.zbgnevsp.zfiigywv = zqrduveu.zmgktqgk;
                hRecipient.zbgnevsp.zfiigyww.zaduyyob.zqwohtte.zcghudcn = hSender.zfqtqgcv.zcghudcn;
                hRecipient.zbgnevsp.zfiigyww.zaduyyob.zqwohtte.zcghudco = hSender.zfqtqgcv.zcghudco;

                hRecipient.zbgnevsp.zfiigyww.zaduyyob.zqwohttf.zcghudcn = hSender.zfqtqgct.zcghudcn;
                hRecipient.zbgnevsp.zfiigyww.zaduyyob.zqwohttf.zcghudco = hSender.zfqtqgct.zcghudco;

                // The block is recorded in ptr_to_free before it is written to, so the caller's
                // finally releases it even if a later step throws.
                IntPtr ptr_key_trans = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zqrduveu.zrfhhbcy)) + 1);
                ptr_to_free[free_index] = ptr_key_trans;
                free_index++;

                // fDeleteOld is false because the block is freshly allocated and holds nothing to
                // release.
                Marshal.StructureToPtr(hRecipient, ptr_key_trans, false);
                // The entry stores only the pointer, so ptr_key_trans must stay allocated until
                // the message has been read.
                recipient.zdkoerxv.zhejignn = ptr_key_trans;

                // Place the recipient in the array of recipients.
                IntPtr ptr_recipient = Marshal.AllocHGlobal(cbSender + 1);
                // Recorded straight after allocation, like ptr_key_trans.
                ptr_to_free[free_index] = ptr_recipient;
                free_index++;

                // The entry is marshaled into its own block first, and its bytes are then moved
                // into slot ii of hEncryptMsg through a managed array.
                Marshal.StructureToPtr(recipient, ptr_recipient, false);

                byte[] recipient_bytes = new byte[cbSender];
                Marshal.Copy(ptr_recipient, recipient_bytes, 0, recipient_bytes.Length);
                // For example, with cbSender at 16, entry 2 starts 32 bytes into hEncryptMsg;
                // ToInt64 keeps the address arithmetic correct in 64-bit processes.
                Marshal.Copy(recipient_bytes, 0, new IntPtr(hEncryptMsg.ToInt64() + cbSender * ii), cbSender);
            }

            // Only the array is returned; the per-entry blocks it points to are tracked in
            // ptr_to_free.
            return hEncryptMsg;
        }

        /// <summary>
        /// Encrypts data for RecipientCerts through message-handle calls rather than the single
        /// call Encrypt uses. It builds the OAEP blob, acquires the provider, reads each
        /// certificate's info, builds the recipient array and marshals a zrfhhbcv. Then it opens
        /// the message, asks for the encoded length, adds data as the final update and reads the
        /// result. The finally block releases the unmanaged blocks and handles whether or not a
        /// step throws.
        /// </summary>
        private static byte[] EncryptWithOaep(IntPtr[] RecipientCerts, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaephash)
        {
            // These are the same provider name and flag that Encrypt uses for algorithms from
            // AES128_CBC upward.
            string csppvdr = zqrduveu.zmgktqfc;
            uint percflag = zqrduveu.zmgktqfb;

            IntPtr ptrLastError = IntPtr.Zero;
            IntPtr hProvider = IntPtr.Zero;
            IntPtr hLastError = IntPtr.Zero;
            IntPtr hOaep = IntPtr.Zero;
            IntPtr hRecipientInfo = IntPtr.Zero;
            // Built before the try, so its block is reached in finally only through
            // oaep_data.zhqmpuvn; a hash with no case leaves that pointer zero and it is skipped.
            zqrduveu.zrfhhbci oaep_data = BuildOaepParameters(oaephash);

            // Two slots per recipient, matching the two allocations BuildRecipientInfos makes for
            // each; unfilled slots stay IntPtr.Zero and are skipped when freeing.
            IntPtr[] ptr_to_free = new IntPtr[RecipientCerts.Length * 2];

            try
            {
                // Open a crypto provider. 
                hProvider = AcquireProvider(percflag, csppvdr);

                // padding_info points at the same unmanaged block as oaep_data; only oaep_data's
                // pointer is freed, and only once.
                zqrduveu.zrfhhbci padding_info = new zqrduveu.zrfhhbci();
                padding_info.zhqmpuvn = oaep_data.zhqmpuvn;
                padding_info.zhqmpuvm = oaep_data.zhqmpuvm;

                zqrduveu.zrfhhbdb[] certInfos = new zqrduveu.zrfhhbdb[RecipientCerts.Length];
                for (int ii = 0; ii < RecipientCerts.Length; ii++)
                {
                    // Each handle is read as a zrfhhbda, whose zpfgawqa field points to the
                    // zrfhhbdb read next; both reads copy into managed structs, and the native
                    // data stays with the certificate.
                    zqrduveu.zrfhhbda certContext = Marshal.PtrToStructure<zqrduveu.zrfhhbda>(RecipientCerts[ii]);
                    certInfos[ii] = Marshal.PtrToStructure<zqrduveu.zrfhhbdb>(certContext.zpfgawqa);
                }

                // hRecipientInfo is not placed in ptr_to_free; it is freed separately in the
                // finally block.
                hRecipientInfo = BuildRecipientInfos(certInfos, padding_info, ptr_to_free);

                // Describes the whole message: recipient count, content algorithm, its own size,
                // provider handle and recipient array.
                zqrduveu.zrfhhbcv encryptMsgInfo = new zqrduveu.zrfhhbcv();
                // Must equal the number of entries BuildRecipientInfos wrote; both come from
                // RecipientCerts.Length.
                encryptMsgInfo.zssyqlgr = (uint)RecipientCerts.Length;
                // The content algorithm id comes from zqrduvet.zksflqdy, the same mapping the
                // non-OAEP path in Encrypt uses.
                encryptMsgInfo.zssyqlgp.zdwoydiy = zqrduvet.zksflqdy(algorithm);
                encryptMsgInfo.zssyqlgn = (uint)Marshal.SizeOf(typeof(zqrduveu.zrfhhbcv));
                encryptMsgInfo.zssyqlgo = hProvider;
                encryptMsgInfo.zssyqlgt = hRecipientInfo;
                // The marshaled copy is passed to both the open call and the length call;
                // hLastError holds the same pointer so the finally block can free it.
                IntPtr TmphLastError = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zqrduveu.zrfhhbcv)) + 1);
                hLastError = TmphLastError;
                Marshal.StructureToPtr(encryptMsgInfo, TmphLastError, false);

                // open the message for encoding
                hOaep = zqrduveu.zrkdmtym(
                    zqrduveu.zmgktqey,
                    0,
                    zqrduveu.zmgktqgi,
                    TmphLastError,
                    IntPtr.Zero,
                    IntPtr.Zero);

                // A zero handle means the open failed.
                if (hOaep == IntPtr.Zero)
                    throw new Win32Exception();

                // get the length for the encrypted message
                uint cbEncryptedBlob = zqrduveu.zrkdmtyn(
                    zqrduveu.zmgktqey,
                    0,
                    zqrduveu.zmgktqgi,
                    TmphLastError,
                    IntPtr.Zero,
                    (uint)data.Length);

                // A zero length is treated as failure.
                if (cbEncryptedBlob == 0)
                {
                    throw new Win32Exception();
                }

                // Add the content to the message.
                if (zqrduveu.zrkdmtyo(hOaep, data, (uint)data.Length, true) == false)
                {
                    throw new Win32Exception();
                }

                // Initialize the output buffer to the size needed.
                ptrLastError = Marshal.AllocHGlobal((int)cbEncryptedBlob + 1);

                // Get and return the encrypted message.
                if (zqrduveu.zrkdmtyp(
                    hOaep,
                    zqrduveu.zmgktqgh,
                    0,
                    ptrLastError,
                    ref cbEncryptedBlob) == false)
                {
                    throw new Win32Exception();
                }

                // cbEncryptedBlob is passed by ref to the read call, so the array takes the value
                // left after that call, not the earlier estimate.
                byte[] buffer = new byte[cbEncryptedBlob];

                Marshal.Copy(ptrLastError, buffer, 0, buffer.Length);

                return buffer;
            }
            finally
            {
                // Frees the per-recipient blocks first; the recipient array itself is freed
                // separately below.
                for (int ii = 0; ii < ptr_to_free.Length; ii++)
                {
                    IntPtr ptr = ptr_to_free[ii];

                    if (ptr != IntPtr.Zero)
                        Marshal.FreeHGlobal(ptr);
                }

                if (oaep_data.zhqmpuvn != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(oaep_data.zhqmpuvn);
                    oaep_data.zhqmpuvn = IntPtr.Zero;
                }

                if (hRecipientInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hRecipientInfo);
                    hRecipientInfo = IntPtr.Zero;
                }

                if (hLastError != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hLastError);
                    hLastError = IntPtr.Zero;
                }

                if (ptrLastError != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrLastError);
                    ptrLastError = IntPtr.Zero;
                }

                // Releases the provider handle obtained from AcquireProvider; it stays zero if
                // acquisition threw.
                if (hProvider != IntPtr.Zero)
                {
                    zqrduveu.zrkdmtzo(hProvider, 0);
                }

                // Closes the message handle only if the open call returned one.
                if (hOaep != IntPtr.Zero)
                {
                    zqrduveu.zrkdmtyq(hOaep);
                    hOaep = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Takes each certificate's Handle and forwards to the IntPtr[] overload; the handles
        /// belong to the X509Certificate2 objects, so those must not be disposed before this
        /// returns.
        /// </summary>
        public static byte[] Encrypt(X509Certificate2[] recipientCerts, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaephash)
        {
            IntPtr[] hRecipientCerts = new IntPtr[recipientCerts.Length];
            for (int ii = 0; ii < recipientCerts.Length; ii++)
            {
                hRecipientCerts[ii] = recipientCerts[ii].Handle;
            }

            return Encrypt(hRecipientCerts, data, algorithm, oaephash);
        }

        /// <summary>
        /// Chooses the path by comparing the enum's numeric values. Algorithms at or above
        /// AES_RSAES_OAEP with a hash other than SHA1 go to EncryptWithOaep. Everything else,
        /// including OAEP-range algorithms with SHA1, uses the two-pass call below. New enum
        /// members must therefore be placed with care relative to AES_RSAES_OAEP and AES128_CBC.
        /// </summary>
        public static byte[] Encrypt(IntPtr[] RecipientCerts, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaephash)
        {
            if ((int)algorithm >= (int)EncryptionAlgorithmType.AES_RSAES_OAEP)
            {
                if (oaephash != OaepHashAlgorithmType.SHA1)
                {
                    return EncryptWithOaep(RecipientCerts, data, algorithm, oaephash);
                }
            }

            // Defaults for algorithms below AES128_CBC, which keep zmgktqez and a null provider
            // name; from AES128_CBC upward the flag and provider are replaced below.
            uint percflag = zqrduveu.zmgktqez;
            string provider = null;
            string algorithmOid = zqrduvet.zksflqdy(algorithm);

            if ((int)algorithm >= (int)(EncryptionAlgorithmType.AES128_CBC))
            {
                percflag = zqrduveu.zmgktqfb;
                provider = zqrduveu.zmgktqfc;
            }

            IntPtr hProvider = IntPtr.Zero;

            try
            {
                // Open a crypto provider. 
                hProvider = AcquireProvider(percflag, provider);

                // The size field carries the marshaled layout size; the parameter blob, zdtlyeub
                // and the two counts are left zero or null below.
                zqrduveu.zrfhhbcr encryptMsgInfo = new zqrduveu.zrfhhbcr();
                encryptMsgInfo.zdtlyetx = (uint)Marshal.SizeOf(typeof(zqrduveu.zrfhhbcr));
                encryptMsgInfo.zdtlyeud = 0;
                encryptMsgInfo.zdtlyety = zqrduveu.zmgktqex | zqrduveu.zmgktqew;
                encryptMsgInfo.zdtlyeua.zdwoydiy = algorithmOid;
                encryptMsgInfo.zdtlyetz = hProvider;
                encryptMsgInfo.zdtlyeua.zdwoydiz.zhqmpuvn = IntPtr.Zero;
                encryptMsgInfo.zdtlyeua.zdwoydiz.zhqmpuvm = 0;
                encryptMsgInfo.zdtlyeub = IntPtr.Zero;
                encryptMsgInfo.zdtlyeuc = 0;

                // Starts at zero; the first call, given a null output array, only writes the
                // required size here.
                uint CiphertextSize = 0;

                // get the length for the encrypted message
                if (zqrduveu.zrkdmtzl(
                    ref encryptMsgInfo,
                    (uint)RecipientCerts.Length,
                    RecipientCerts,
                    data,
                    (uint)data.Length,
                    null,
                    ref CiphertextSize) == false)
                {
                    throw new Win32Exception();
                }

                // The second call may lower CiphertextSize; the array is trimmed to it after.
                byte[] encryptedMessage = new byte[(int)CiphertextSize];
                // The second pass gets an array sized from the first, and CiphertextSize holds
                // that capacity on entry.
                if (zqrduveu.zrkdmtzl(
                    ref encryptMsgInfo,
                    (uint)RecipientCerts.Length,
                    RecipientCerts,
                    data,
                    (uint)data.Length,
                    encryptedMessage,
                    ref CiphertextSize) == false)
                {
                    throw new Win32Exception();
                }

                // Trims to the size the second call reported; for example, 1200 from the first
                // call and 1180 from the second returns 1180 bytes.
                Array.Resize(ref encryptedMessage, (int)CiphertextSize);
                return encryptedMessage;
            }
            finally
            {
                // hProvider stays zero if AcquireProvider threw, and then nothing is released.
                if (hProvider != IntPtr.Zero)
                {
                    zqrduveu.zrkdmtzo(hProvider, 0);
                }
            }
        }

        /// <summary>
        /// Encodes the current UTC time with the two-pass zrkdmtzh call and returns the encoding's
        /// length and buffer in a zrfhhbck. The buffer is allocated here and owned by the caller;
        /// Sign frees provinfo.zcghudco in its finally block. lpszProvider is passed through
        /// unchanged as the second argument.
        /// </summary>
        private static zqrduveu.zrfhhbck EncodeSigningTime(IntPtr lpszProvider)
        {
            // Eight bytes hold the single 64-bit value that ToFileTime returns.
            IntPtr ft = Marshal.AllocHGlobal(8);

            Marshal.WriteInt64(ft, DateTime.UtcNow.ToFileTime());

            try
            {
                uint cbSize = 0;

                // The first pass, with a zero output pointer, only fills cbSize.
                if (zqrduveu.zrkdmtzh(
                    zqrduveu.zmgktqey,
                    lpszProvider,
                    ft,
                    IntPtr.Zero,
                    ref cbSize) == false)
                {
                    throw new Win32Exception();
                }

                // The second pass writes the encoding, and the cbSize it leaves becomes the length
                // stored below.
                IntPtr buffer = Marshal.AllocHGlobal((int)cbSize + 1);

                if (zqrduveu.zrkdmtzh(
                    zqrduveu.zmgktqey,
                    lpszProvider,
                    ft,
                    buffer,
                    ref cbSize) == false)
                {
                    throw new Win32Exception();
                }

                zqrduveu.zrfhhbck provInfo = new zqrduveu.zrfhhbck();
                provInfo.zcghudcn = (int)cbSize;
                provInfo.zcghudco = buffer;

                return provInfo;

            }
            finally
            {
                // Only ft is freed here; the buffer goes back to the caller inside provInfo.
                Marshal.FreeHGlobal(ft);
            }
        }

        /// <summary>
        /// Builds the signing parameters for signer and runs the two-pass zrkdmtzk call over
        /// certhash as one buffer, returning the bytes from the second pass. hCert holds
        /// signer.zxqiwdww first and then each element of signer.zxqiwdwx. When signer.zxqiwdwy is
        /// false, one attribute built by EncodeSigningTime is attached. When zxqiwdxa is not NONE,
        /// a hash-encryption id is set, with an explicit parameter blob only for
        /// RSA_SSA_PSS_WITH_PARAMETER.
        /// </summary>
        public static byte[] Sign(zqrduver signer, byte[] certhash, bool pss)
        {
            // One slot more than zxqiwdwx has; for example, two extra certificates give three
            // slots, or 24 bytes in a 64-bit process.
            IntPtr hCert = Marshal.AllocHGlobal((1 + signer.zxqiwdwx.Length) * Marshal.SizeOf(typeof(IntPtr)));

            for (int ii = 0; ii < signer.zxqiwdwx.Length; ii++)
            {
                // Extra certificates fill slots 1 to n at offset IntPtr.Size * (ii + 1); slot 0 is
                // written next.
                Marshal.WriteIntPtr(hCert, IntPtr.Size * (ii + 1), signer.zxqiwdwx[ii]);
            }

            // Puts signer.zxqiwdww at offset 0, so it is the first pointer; the same value also
            // goes into zcfhdflw.
            Marshal.WriteIntPtr(hCert, signer.zxqiwdww);


            zqrduveu.zrfhhbcn signPara = new zqrduveu.zrfhhbcn();

            signPara.zcfhdflu = (uint)Marshal.SizeOf(typeof(zqrduveu.zrfhhbcn));
            signPara.zcfhdfme = IntPtr.Zero;
            signPara.zcfhdflv = zqrduveu.zmgktqey;
            signPara.zcfhdflw = signer.zxqiwdww;
            // The hash algorithm id is mapped from signer.zxqiwdwz by zqrduvet.zksflqdz, with an
            // empty parameter blob.
            signPara.zcfhdflx.zdwoydiy = zqrduvet.zksflqdz(signer.zxqiwdwz);
            signPara.zcfhdflx.zdwoydiz.zhqmpuvm = 0;
            signPara.zcfhdflx.zdwoydiz.zhqmpuvn = IntPtr.Zero;
            // This count must match the number of slots written into hCert.
            signPara.zcfhdflz = (uint)(1 + signer.zxqiwdwx.Length);

            signPara.zcfhdfma = hCert;

            signPara.zcfhdfmd = 0;
            signPara.zcfhdfme = IntPtr.Zero;
            signPara.zcfhdfmf = 0;
            signPara.zcfhdfmg = IntPtr.Zero;
            // Each of these stays zero unless the branch that allocates it runs, so the finally
            // block frees only what was allocated.
            IntPtr msgData = IntPtr.Zero;
            IntPtr ptrCert = IntPtr.Zero;

            IntPtr ptrProvInfo = IntPtr.Zero;
            IntPtr ptrAttrValue = IntPtr.Zero;

            // An ANSI copy of zmgktqge, used both as the lpszProvider argument to
            // EncodeSigningTime and as zbktpbhx of the attribute; it is freed in finally.
            IntPtr hRsaAlgOid = Marshal.StringToHGlobalAnsi(zqrduveu.zmgktqge);

            // Starts with a zero zcghudco so the finally block skips it when no signing-time
            // attribute is built.
            zqrduveu.zrfhhbck provinfo = new zqrduveu.zrfhhbck();

            try
            {
                // ptrAttrValue holds one zrfhhbck, ptrProvInfo holds one zrfhhbcl pointing at it
                // with count 1, and zcfhdfmd = 1 with zcfhdfme pointing at that single entry.
                if (signer.zxqiwdwy == false)
                {
                    signPara.zcfhdfmd = 1;
                    provinfo = EncodeSigningTime(hRsaAlgOid);
                    ptrAttrValue = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zqrduveu.zrfhhbck)));
                    Marshal.StructureToPtr(provinfo, ptrAttrValue, false);

                    zqrduveu.zrfhhbcl ptrPrivKey = new zqrduveu.zrfhhbcl();
                    ptrPrivKey.zbktpbhx = hRsaAlgOid;
                    ptrPrivKey.zbktpbhy = 1;
                    ptrPrivKey.zbktpbhz = ptrAttrValue;

                    ptrProvInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zqrduveu.zrfhhbcl)));
                    Marshal.StructureToPtr(ptrPrivKey, ptrProvInfo, false);

                    signPara.zcfhdfme = ptrProvInfo;
                }

                // The remaining counts and pointer are cleared; zcfhdfme is set only in the branch
                // above.
                signPara.zcfhdfmi = 0;
                signPara.zcfhdfmb = 0;
                signPara.zcfhdfmh = 0;
                signPara.zcfhdfly = IntPtr.Zero;

                // With NONE, zcfhdfmj keeps its default values.
                if (signer.zxqiwdxa != SignatureHashEncryptionType.NONE)
                {
                    signPara.zcfhdfmj.zdwoydiy = zqrduveu.zmgktqgd;
                    if (signer.zxqiwdxa == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                    {
                        // The two-byte blob is copied into ptrCert and attached as the parameter
                        // of zcfhdfmj; ptrCert is freed in finally.
                        byte[] szOctetStringOid = new byte[] { 0x30, 0x00 };
                        ptrCert = Marshal.AllocHGlobal(szOctetStringOid.Length + 1);
                        Marshal.Copy(szOctetStringOid, 0, ptrCert, szOctetStringOid.Length);
                        signPara.zcfhdfmj.zdwoydiz.zhqmpuvm = (uint)szOctetStringOid.Length;
                        signPara.zcfhdfmj.zdwoydiz.zhqmpuvn = ptrCert;
                    }
                }

                // certhash is copied to unmanaged memory and passed as the only buffer, with its
                // length as the only size.
                msgData = Marshal.AllocHGlobal(certhash.Length);

                Marshal.Copy(certhash, 0, msgData, certhash.Length);

                IntPtr[] msgBuffers = new IntPtr[] { msgData };

                uint[] msgBufferSizes = new uint[] { (uint)certhash.Length };

                // Starting at zero with a null output array makes the first call report the size
                // it needs.
                uint cbEncryptedBlob = 0;

                if ((zqrduveu.zrkdmtzk(
                    ref signPara,
                    pss,
                    1,
                    msgBuffers,
                    msgBufferSizes,
                    null,
                    ref cbEncryptedBlob)) == false)
                {
                    throw new Win32Exception();
                }

                // The array is trimmed after the second call if that call reports a smaller size.
                byte[] buffer = new byte[(int)cbEncryptedBlob];

                if ((zqrduveu.zrkdmtzk(
                    ref signPara,
                    pss,
                    1,
                    msgBuffers,
                    msgBufferSizes,
                    buffer,
                    ref cbEncryptedBlob)) == false)
                {
                    throw new Win32Exception();
                }

                // Trims the array to the size the second call reported.
                Array.Resize(ref buffer, (int)cbEncryptedBlob);
                return buffer;
            }
            finally
            {
                // Each block is freed only if it was allocated and is then zeroed;
                // provinfo.zcghudco, the signing-time encoding, is freed last.
                if (msgData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(msgData);
                    msgData = IntPtr.Zero;
                }

                if (hCert != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hCert);
                    hCert = IntPtr.Zero;
                }

                if (ptrCert != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrCert);
                    ptrCert = IntPtr.Zero;
                }

                if (ptrProvInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrProvInfo);
                    ptrProvInfo = IntPtr.Zero;
                }

                if (ptrAttrValue != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrAttrValue);
                    ptrAttrValue = IntPtr.Zero;
                }

                if (hRsaAlgOid != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hRsaAlgOid);
                    hRsaAlgOid = IntPtr.Zero;
                }

                if (provinfo.zcghudco != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(provinfo.zcghudco);
                    provinfo.zcghudco = IntPtr.Zero;
                }
            }
        }
    }
}
