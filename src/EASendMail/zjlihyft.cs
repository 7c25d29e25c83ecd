/*
 * Encrypts content for a set of recipient certificates and signs content with a signer
 * certificate, by building native structures in unmanaged memory and passing them to native
 * functions exposed by zjlihyfy. zttrjnyi turns X509Certificate2 objects into context handles and
 * passes them to zttrjnyj. zttrjnyj either sends the work to EncryptWithOaep or does a two-call
 * encryption itself. EncryptWithOaep builds per-recipient entries with CreateOaepParameters and
 * CreateRecipientEncodeInfos, then drives a message handle through open, size, update and read
 * steps. zttrjnyl builds sign parameters, adding a signing-time attribute from EncodeSigningTime
 * when asked, and each method frees its HGlobal buffers, contexts and handles in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    /// <summary>
    /// Has only static members, so the only shared state is the three static byte arrays; their
    /// bytes are copied into unmanaged memory on each call and the arrays themselves are never
    /// handed to native code.
    /// </summary>
    internal class zjlihyft
    {
        /// <summary>
        /// Pre-encoded parameter blob selected for SHA256 by CreateOaepParameters; all three arrays
        /// are 49 bytes long and are used only as raw bytes.
        /// </summary>
        private static byte[] sha256OaepParameters = new byte[] { 0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02,
            0x01, 0x05, 0x00, 0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08, 0x30, 0x0D, 0x06,
            0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00 };

        private static byte[] sha384OaepParameters = new byte[] { 0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02,
            0x02, 0x05, 0x00, 0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08, 0x30, 0x0D, 0x06,
            0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00 };

        private static byte[] sha512OaepParameters = new byte[] { 0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02,
            0x03, 0x05, 0x00, 0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08, 0x30, 0x0D, 0x06,
            0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00 };

        /// <summary>
        /// Returns a blob whose zicheovq holds the array length and whose zicheovr points to a new
        /// HGlobal copy of the matching array. The caller owns that memory, and EncryptWithOaep
        /// frees it in its finally block. A hash value other than the three listed leaves both
        /// fields at zero. zttrjnyj never routes SHA1 here.
        /// </summary>
        private static zjlihyfy.zkhpmrgi CreateOaepParameters(EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            zjlihyfy.zkhpmrgi parameters;
            parameters = new zjlihyfy.zkhpmrgi();
            switch (hashAlgorithm)
            {
                case EASendMail.OaepHashAlgorithmType.SHA256:
                    parameters.zicheovq = (uint)sha256OaepParameters.Length;
                    // The block is one byte larger than the data copied in, but zicheovq reports
                    // only the array length, so the native side reads exactly those bytes.
                    parameters.zicheovr = Marshal.AllocHGlobal(sha256OaepParameters.Length + 1);
                    Marshal.Copy(sha256OaepParameters, 0, parameters.zicheovr, sha256OaepParameters.Length);
                    break;
                case EASendMail.OaepHashAlgorithmType.SHA384:
                    parameters.zicheovq = (uint)sha384OaepParameters.Length;
                    parameters.zicheovr = Marshal.AllocHGlobal(sha384OaepParameters.Length + 1);
                    Marshal.Copy(sha384OaepParameters, 0, parameters.zicheovr, sha384OaepParameters.Length);
                    break;
                case EASendMail.OaepHashAlgorithmType.SHA512:
                    parameters.zicheovq = (uint)sha512OaepParameters.Length;
                    parameters.zicheovr = Marshal.AllocHGlobal(sha512OaepParameters.Length + 1);
                    Marshal.Copy(sha512OaepParameters, 0, parameters.zicheovr, sha512OaepParameters.Length);
                    break;
            }

            return parameters;
        }

        /// <summary>
        /// Tries zqksvimh with up to four flag sets in a fixed order and stops at the first
        /// success. If all four fail, it throws a Win32Exception built from the last Win32 error.
        /// The caller must release the returned context with zqksvimj, as both encryption paths do
        /// in their finally blocks.
        /// </summary>
        private static IntPtr AcquireContext(uint providerType, string providerName)
        {
            IntPtr context = new IntPtr(0);

            // Order is zckhcygq alone, then with zckhcygn, then with zckhcygo, then with both. For
            // example, if the first two calls fail and the third succeeds, the loop breaks at i =
            // 2 with context filled.
            uint[] flags = new uint[] { zjlihyfy.zckhcygq, zjlihyfy.zckhcygq | zjlihyfy.zckhcygn,
                zjlihyfy.zckhcygq | zjlihyfy.zckhcygo, zjlihyfy.zckhcygq | zjlihyfy.zckhcygo | zjlihyfy.zckhcygn };

            for (int i = 0; i < flags.Length; i++)
            {
                bool acquired = zjlihyfy.zqksvimh(ref context, null, providerName, providerType,
                    flags[i]);
                if (acquired)
                {
                    break;
                }
                else if (i >= flags.Length - 1)
                {
                    // Reached only when i is 3, the last index, so any earlier failure just moves
                    // on to the next flag set.
                    throw new Win32Exception();
                }
            }

            return context;
        }

        /// <summary>
        /// Builds one contiguous unmanaged array of zkhpmrgw entries, one per recipient. Each entry
        /// points to its own zkhpmrgy transport struct, which carries the shared OAEP blob, the
        /// recipient's zkefrqjw fields and two length/pointer pairs from the recipient info. Each
        /// recipient adds two blocks to allocations, so that array needs 2 × recipients.Length
        /// slots. The caller frees those blocks and the returned buffer.
        /// </summary>
        private static IntPtr CreateRecipientEncodeInfos(zjlihyfy.zkhpmrhb[] recipients, zjlihyfy.zkhpmrgi oaepParameters, IntPtr[] allocations)
        {
            int size = Marshal.SizeOf(typeof(zjlihyfy.zkhpmrgw));
            // Entries sit back to back. With a struct size of 40 and three recipients, they start
            // at offsets 0, 40 and 80 from buffer.
            IntPtr buffer = new IntPtr(
                Marshal.AllocHGlobal(size * recipients.Length + 1).ToInt64());
            int allocationIndex = 0;

            for (int i = 0; i < recipients.Length; i++)
            {
                zjlihyfy.zkhpmrhb recipient = recipients[i];
                zjlihyfy.zkhpmrgw encodeInfo = new zjlihyfy.zkhpmrgw();
                encodeInfo.zwkgfmaw = zjlihyfy.zckhcyig;

                zjlihyfy.zkhpmrgy transportInfo = new zjlihyfy.zkhpmrgy();
                transportInfo.zgqkmhyf.zqvbjqdd = zjlihyfy.zckhcyhx;
                // Every recipient points at the same OAEP buffer, so it must stay allocated until
                // the native encoding is done; only EncryptWithOaep's finally releases it.
                transportInfo.zgqkmhyf.zqvbjqde.zicheovq = oaepParameters.zicheovq;
                transportInfo.zgqkmhyf.zqvbjqde.zicheovr = oaepParameters.zicheovr;

                transportInfo.zgqkmhyi.zetgmgxk = recipient.zwxqtfum.zkefrqjw.zetgmgxk;
                transportInfo.zgqkmhyi.zetgmgxl = recipient.zwxqtfum.zkefrqjw.zetgmgxl;
                transportInfo.zgqkmhyi.zetgmgxj = recipient.zwxqtfum.zkefrqjw.zetgmgxj;

                transportInfo.zgqkmhyj.zpeaqejw = zjlihyfy.zckhcyih;
                // Only the length and pointer values are assigned, so these fields refer to the
                // same native memory the recipient info struct pointed to, not to new copies.
                transportInfo.zgqkmhyj.zpeaqejx.ziclsjkw.zsjrjyum.zlhtqjti = recipient.zwxqtfui.zlhtqjti;
                transportInfo.zgqkmhyj.zpeaqejx.ziclsjkw.zsjrjyum.zlhtqjtj = recipient.zwxqtfui.zlhtqjtj;
                transportInfo.zgqkmhyj.zpeaqejx.ziclsjkw.zsjrjyun.zlhtqjti = recipient.zwxqtfug.zlhtqjti;
                transportInfo.zgqkmhyj.zpeaqejx.ziclsjkw.zsjrjyun.zlhtqjtj = recipient.zwxqtfug.zlhtqjtj;

                transportInfo.zgqkmhyh = UIntPtr.Zero;
                transportInfo.zgqkmhyg = IntPtr.Zero;

                // Recorded in allocations right away, so the caller's finally frees it even if a
                // later step throws.
                IntPtr transportInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zjlihyfy.zkhpmrgy)) + 1);
                allocations[allocationIndex++] = transportInfoPtr;

                // The size field must be set before StructureToPtr, because changes made to the
                // managed struct after marshalling do not reach the unmanaged copy.
                transportInfo.zgqkmhye = (uint)Marshal.SizeOf(typeof(zjlihyfy.zkhpmrgy));
                // false because the newly allocated block holds no earlier structure whose
                // contents would need releasing.
                Marshal.StructureToPtr(transportInfo, transportInfoPtr, false);

                encodeInfo.zwkgfmax.zaksusyz = transportInfoPtr;

                IntPtr encodeInfoPtr;
                encodeInfoPtr = Marshal.AllocHGlobal(size + 1);
                allocations[allocationIndex++] = encodeInfoPtr;

                Marshal.StructureToPtr(encodeInfo, encodeInfoPtr, false);

                // The entry is marshalled into its own block, read back as raw bytes and written
                // into slot i of the shared buffer. The standalone block stays in allocations only
                // so it can be freed later.
                byte[] bytes = new byte[size];
                Marshal.Copy(encodeInfoPtr, bytes, 0, bytes.Length);

                IntPtr target;
                target = new IntPtr(buffer.ToInt64() + size * i);
                Marshal.Copy(bytes, 0, target, size);
            }

            return buffer;
        }

        /// <summary>
        /// Opens a message handle with zqksvilh using a zkhpmrgv header that holds the context, the
        /// content algorithm and the recipient array. It asks zqksvili for the output size, passes
        /// all content in one final zqksvilj call, then copies the zqksvilk output into a managed
        /// array. Any failing native step throws Win32Exception. The finally block runs in every
        /// case and frees the recipient blocks, the OAEP blob, the recipient buffer, the header,
        /// the output buffer, the context and the message handle.
        /// </summary>
        private static byte[] EncryptWithOaep(IntPtr[] certificates, byte[] content, EASendMail.EncryptionAlgorithmType algorithm,
            EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            string providerName = zjlihyfy.zckhcygz;
            uint providerType = zjlihyfy.zckhcygy;
            // Every handle and buffer starts as IntPtr.Zero, so the finally block can tell which
            // ones were actually created before a failure.
            IntPtr context = IntPtr.Zero;
            IntPtr encodeInfoPtr = IntPtr.Zero;
            IntPtr message = IntPtr.Zero;
            IntPtr output = IntPtr.Zero;
            IntPtr recipientInfos = IntPtr.Zero;

            // Created before the try block; its buffer is still released in finally, which checks
            // zicheovr.
            zjlihyfy.zkhpmrgi oaepParameters = CreateOaepParameters(hashAlgorithm);
            // Two slots per certificate, matching the two blocks CreateRecipientEncodeInfos
            // allocates for each recipient; unfilled slots stay IntPtr.Zero and are skipped during
            // cleanup.
            IntPtr[] allocations = new IntPtr[certificates.Length * 2];

            byte[] encrypted;

            try
            {
                context = AcquireContext(providerType, providerName);

                zjlihyfy.zkhpmrgv encodeInfo = new zjlihyfy.zkhpmrgv();
                // zufgqhqp maps the algorithm enum to the string identifier stored in the header;
                // zttrjnyj uses the same mapping.
                encodeInfo.zytgeebq.zqvbjqdd = zjlihyfx.zufgqhqp(algorithm);
                encodeInfo.zytgeebp = context;

                zjlihyfy.zkhpmrha[] certContexts = new zjlihyfy.zkhpmrha[certificates.Length];
                // Each handle is read as a zkhpmrha struct; its zanjytdb pointer is then followed
                // in the next loop to the zkhpmrhb info struct used for the recipient entries.
                for (int i = 0; i < certificates.Length; i++)
                {
                    zjlihyfy.zkhpmrha certContext = (zjlihyfy.zkhpmrha)
                    Marshal.PtrToStructure(certificates[i], typeof(zjlihyfy.zkhpmrha));
                    certContexts[i] = certContext;
                }

                zjlihyfy.zkhpmrhb[] certInfos = new zjlihyfy.zkhpmrhb[certificates.Length];
                for (int i = 0; i < certContexts.Length; i++)
                {
                    zjlihyfy.zkhpmrhb certInfo = (zjlihyfy.zkhpmrhb)
                        Marshal.PtrToStructure(certContexts[i].zanjytdb, typeof(zjlihyfy.zkhpmrhb));
                    certInfos[i] = certInfo;
                }

                encodeInfo.zytgeebs = (uint)certificates.Length;

                encodeInfo.zytgeebo = (uint)Marshal.SizeOf(typeof(zjlihyfy.zkhpmrgv));
                // Passing allocations lets the finally block free the per-recipient blocks even
                // when a later native call fails.
                recipientInfos = CreateRecipientEncodeInfos(certInfos, oaepParameters, allocations);
                encodeInfo.zytgeebu = recipientInfos;

                encodeInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zjlihyfy.zkhpmrgv)) + 1);
                Marshal.StructureToPtr(encodeInfo, encodeInfoPtr, false);

                // A zero handle means the open failed; the parameterless Win32Exception picks up
                // the last Win32 error code.
                message = zjlihyfy.zqksvilh(zjlihyfy.zckhcygv, 0, zjlihyfy.zckhcyif,
                    encodeInfoPtr, IntPtr.Zero, IntPtr.Zero);
                if (message == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                uint outputSize = 0;
                // The size is computed from the same header and the content length before any data
                // is passed in; a result of 0 is treated as failure.
                outputSize = zjlihyfy.zqksvili(zjlihyfy.zckhcygv, 0,
                    zjlihyfy.zckhcyif, encodeInfoPtr, IntPtr.Zero, (uint)content.Length);
                if (outputSize == 0)
                {
                    throw new Win32Exception();
                }

                // true marks this as the final block, so the whole input has to be passed in this
                // single call.
                bool updated = zjlihyfy.zqksvilj(message, content, (uint)content.Length, true);
                if (!updated)
                {
                    throw new Win32Exception();
                }

                // outputSize is passed by ref, and only its value after zqksvilk returns sets how
                // many bytes are copied out.
                output = Marshal.AllocHGlobal((int)outputSize + 1);
                bool retrieved = zjlihyfy.zqksvilk(message, zjlihyfy.zckhcyie, 0, output, ref outputSize);
                if (!retrieved)
                {
                    throw new Win32Exception();
                }

                byte[] data = new byte[(int)outputSize];
                Marshal.Copy(output, data, 0, data.Length);

                encrypted = data;
            }
            finally
            {
                // Runs on success and on every throw; each pointer is checked against IntPtr.Zero
                // because a failure can happen before that pointer is allocated.
                for (int i = 0; i < allocations.Length; i++)
                {
                    if (allocations[i] != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(allocations[i]);
                    }
                }

                if (oaepParameters.zicheovr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(oaepParameters.zicheovr);
                    oaepParameters.zicheovr = IntPtr.Zero;
                }

                if (recipientInfos != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(recipientInfos);
                    recipientInfos = IntPtr.Zero;
                }

                if (encodeInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(encodeInfoPtr);
                    encodeInfoPtr = IntPtr.Zero;
                }

                if (output != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(output);
                    output = IntPtr.Zero;
                }

                if (context != IntPtr.Zero)
                {
                    zjlihyfy.zqksvimj(context, 0);
                }

                // This is the only place the message handle from zqksvilh is closed.
                if (message != IntPtr.Zero)
                {
                    zjlihyfy.zqksvill(message);
                    message = IntPtr.Zero;
                }
            }

            return encrypted;
        }

        /// <summary>
        /// Encrypts content for the recipient certificates
        /// </summary>
        /// <param name="certificates">recipient certificates</param>
        /// <param name="content">content to encrypt</param>
        /// <param name="algorithm">content encryption algorithm</param>
        /// <param name="hashAlgorithm">OAEP hash algorithm</param>
        /// <returns>encrypted data</returns>
        public static byte[] zttrjnyi(X509Certificate2[] certificates, byte[] content, EASendMail.EncryptionAlgorithmType algorithm,
            EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            // Each Handle points to the certificate's unmanaged context, so the certificates must
            // not be disposed until zttrjnyj returns.
            IntPtr[] handles = new IntPtr[certificates.Length];
            for (int i = 0; i < certificates.Length; i++)
            {
                handles[i] = certificates[i].Handle;
            }

            return zttrjnyj(handles, content, algorithm, hashAlgorithm);
        }

        /// <summary>
        /// Encrypts content for the recipient certificate contexts
        /// </summary>
        /// <param name="certificates">recipient certificate contexts</param>
        /// <param name="content">content to encrypt</param>
        /// <param name="algorithm">content encryption algorithm</param>
        /// <param name="hashAlgorithm">OAEP hash algorithm</param>
        /// <returns>encrypted data</returns>
        public static byte[] zttrjnyj(IntPtr[] certificates, byte[] content, EASendMail.EncryptionAlgorithmType algorithm,
            EASendMail.OaepHashAlgorithmType hashAlgorithm)
        {
            // Both conditions must hold to take the OAEP path. An OAEP algorithm with SHA1, or any
            // algorithm ordered before RSA_OAEP_AES_128, continues below. The checks depend on the
            // enum's order, with RSA_OAEP_AES_128 and RSA_AES_128 acting as thresholds.
            if (algorithm >= EASendMail.EncryptionAlgorithmType.RSA_OAEP_AES_128 &&
                hashAlgorithm != EASendMail.OaepHashAlgorithmType.SHA1)
            {

                return EncryptWithOaep(certificates, content, algorithm, hashAlgorithm);
            }

            // The default is provider type zckhcygw with no name. Algorithms from RSA_AES_128
            // upward switch to the zckhcygy/zckhcygz pair that EncryptWithOaep also uses.
            uint providerType = zjlihyfy.zckhcygw;
            string providerName = null;

            string algorithmId = zjlihyfx.zufgqhqp(algorithm);

            if (algorithm >= EASendMail.EncryptionAlgorithmType.RSA_AES_128)
            {
                providerType = zjlihyfy.zckhcygy;
                providerName = zjlihyfy.zckhcygz;
            }

            IntPtr context = IntPtr.Zero;

            try
            {
                context = AcquireContext(providerType, providerName);

                zjlihyfy.zkhpmrgr encryptParameters = new zjlihyfy.zkhpmrgr();
                encryptParameters.zkaskgeu = IntPtr.Zero;
                encryptParameters.zkaskgeq = (uint)Marshal.SizeOf(typeof(zjlihyfy.zkhpmrgr));
                encryptParameters.zkaskger = zjlihyfy.zckhcygu | zjlihyfy.zckhcygt;
                encryptParameters.zkaskges = context;
                encryptParameters.zkaskgev = 0;
                encryptParameters.zkaskgew = 0;
                encryptParameters.zkaskget = new zjlihyfy.zkhpmrgt();
                encryptParameters.zkaskget.zqvbjqdd = algorithmId;
                // Empty parameter blob, with length 0 and a null pointer, so no algorithm
                // parameters are passed.
                encryptParameters.zkaskget.zqvbjqde = new zjlihyfy.zkhpmrgi();
                encryptParameters.zkaskget.zqvbjqde.zicheovq = 0;
                encryptParameters.zkaskget.zqvbjqde.zicheovr = IntPtr.Zero;

                byte[] encrypted = null;
                uint encryptedSize = 0;

                // The first call passes a null output array and only reports the needed size in
                // encryptedSize. The second call fills the array and may lower encryptedSize,
                // which is why the array is trimmed with Array.Resize. For example, if 1200 is
                // reported and 1184 bytes are written, the result has 1184 bytes.
                bool result = zjlihyfy.zqksvimg(ref encryptParameters, (uint)certificates.Length, certificates, content, (uint)content.Length, encrypted, ref encryptedSize);
                if (!result)
                {
                    throw new Win32Exception();
                }

                encrypted = new byte[(int)encryptedSize];
                
                result = zjlihyfy.zqksvimg(ref encryptParameters, (uint)certificates.Length, certificates, content, (uint)content.Length, encrypted, ref encryptedSize);
                if (!result)
                {
                    throw new Win32Exception();
                }

                Array.Resize(ref encrypted, (int)encryptedSize);
                return encrypted;
            }
            finally
            {
                // The context from AcquireContext is released here whether encryption succeeded or
                // threw.
                if (context != IntPtr.Zero)
                {
                    zjlihyfy.zqksvimj(context, 0);
                }
            }
        }

        /// <summary>
        /// Writes the current UTC time as a 64-bit file-time value into an 8-byte buffer. It
        /// encodes that value with zqksvimc, using structType as the type argument, in two calls:
        /// first for the size, then to fill. It returns a blob whose zlhtqjtj points to the encoded
        /// bytes. The 8-byte buffer is freed here, but the encoded buffer belongs to the caller;
        /// zttrjnyl frees it through signingTime.zlhtqjtj.
        /// </summary>
        private static zjlihyfy.zkhpmrgk EncodeSigningTime(IntPtr structType)
        {
            IntPtr ptr;
            ptr = Marshal.AllocHGlobal(8);

            IntPtr fileTimePtr = ptr;
            DateTime now = DateTime.UtcNow;

            // ToFileTime turns the DateTime into the Windows file-time tick count, which fills the
            // 8 bytes allocated above.
            Marshal.WriteInt64(fileTimePtr, now.ToFileTime());

            try
            {
                uint encodedSize = 0;
       
                bool encoded = zjlihyfy.zqksvimc(zjlihyfy.zckhcygv, structType, ptr, IntPtr.Zero, ref encodedSize);
                if (!encoded)
                {
                    throw new Win32Exception();
                }

                // Sized from the first call's encodedSize, plus one byte; the second call may
                // update encodedSize, and that value becomes the blob length.
                IntPtr ptrData = Marshal.AllocHGlobal((int)encodedSize + 1);

                encoded = zjlihyfy.zqksvimc(zjlihyfy.zckhcygv, structType, ptr, ptrData, ref encodedSize);
                if (!encoded)
                {
                    throw new Win32Exception();
                }

                zjlihyfy.zkhpmrgk blob = new zjlihyfy.zkhpmrgk();
                blob.zlhtqjti = (int)encodedSize;
                blob.zlhtqjtj = ptrData;

                return blob;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Signs content with the signer certificate
        /// </summary>
        /// <param name="signer">signer settings</param>
        /// <param name="content">content to sign</param>
        /// <param name="detached">whether the signature is detached</param>
        /// <returns>return Cms data</returns>
        public static byte[] zttrjnyl(zjlihyfv signer, byte[] content, bool detached)
        {
            // Builds the sign parameters from signer. These include the signing certificate
            // zdcfqefq plus the certificates in zdcfqefr, the digest algorithm from zdcfqeft, an
            // optional signing-time attribute when zdcfqefs is true, and an optional PSS signature
            // algorithm. It then calls zqksvimf twice, first to size the output and then to fill
            // it. detached is passed straight to zqksvimf, and all unmanaged buffers, including
            // the encoded signing time, are freed in finally.
            IntPtr ptrRecipientCerts = IntPtr.Zero;

            uint dwencodingType = zjlihyfy.zckhcygv;

            IntPtr ptr = IntPtr.Zero;
            // Used below only as the byte length of the PSS parameter blob, matching the two bytes
            // of encodedData.
            uint dwCounterSigners = 2;

            // Pointer array with 1 + zdcfqefr.Length slots: slot 0 holds the signer certificate
            // and the later slots hold the extra certificates. With two extras, the offsets are 0,
            // IntPtr.Size and 2 × IntPtr.Size, and zbaxusii becomes 3.
            ptrRecipientCerts = Marshal.AllocHGlobal((1 + signer.zdcfqefr.Length) * Marshal.SizeOf(typeof(IntPtr)));
            for (int i = 0; i < signer.zdcfqefr.Length; i++)
            {
                Marshal.WriteIntPtr(ptrRecipientCerts, IntPtr.Size * (i + 1), signer.zdcfqefr[i]);
            }

            // Written to offset 0 after the loop, so the signer certificate always comes first in
            // the array.
            Marshal.WriteIntPtr(ptrRecipientCerts, signer.zdcfqefq);

            zjlihyfy.zkhpmrgn signParameters = new zjlihyfy.zkhpmrgn();
            signParameters.zbaxusid = (uint)Marshal.SizeOf(typeof(zjlihyfy.zkhpmrgn));
            signParameters.zbaxusie = dwencodingType;
            signParameters.zbaxusif = signer.zdcfqefq;
            signParameters.zbaxusig.zqvbjqde.zicheovq = 0;
            signParameters.zbaxusig.zqvbjqdd = zjlihyfx.zufgqhqq(signer.zdcfqeft);
            signParameters.zbaxusig.zqvbjqde.zicheovr = IntPtr.Zero;
            signParameters.zbaxusii = (uint)(1 + signer.zdcfqefr.Length);
            signParameters.zbaxusij = ptrRecipientCerts;
            signParameters.zbaxusim = 0;
            signParameters.zbaxusin = IntPtr.Zero;
            signParameters.zbaxusio = 0;
            signParameters.zbaxusip = IntPtr.Zero;

            IntPtr ptrPttrNameRDNSequence = IntPtr.Zero;
            IntPtr pssParameters = IntPtr.Zero;
            IntPtr signingTimeAttribute = IntPtr.Zero;

            string stParam = zjlihyfy.zckhcyib;
            // ANSI copy of the identifier string zckhcyib. It serves as EncodeSigningTime's type
            // argument and as the attribute's identifier, and is freed in finally whether or not
            // it was used.
            IntPtr signingTimeObjectId = Marshal.StringToHGlobalAnsi(stParam);

            zjlihyfy.zkhpmrgk signingTime = new zjlihyfy.zkhpmrgk();

            try
            {
                // When zdcfqefs is true, one attribute is attached: zbaxusim = 1 and zbaxusin
                // points to a single zkhpmrgl holding the identifier, a value count of 1 and a
                // pointer to the encoded time blob.
                if (signer.zdcfqefs == true)
                {
                    signParameters.zbaxusim = 1;
                    signingTime = EncodeSigningTime(signingTimeObjectId);

                    // The blob struct is copied to unmanaged memory because the attribute stores a
                    // pointer to it; its zlhtqjtj still points to the buffer allocated by
                    // EncodeSigningTime.
                    ptrPttrNameRDNSequence = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zjlihyfy.zkhpmrgk)));
                    Marshal.StructureToPtr(signingTime, ptrPttrNameRDNSequence, false);

                    zjlihyfy.zkhpmrgl attribute = new zjlihyfy.zkhpmrgl();
                    attribute.zgdltwkb = signingTimeObjectId;
                    attribute.zgdltwkc = 1;
                    attribute.zgdltwkd = ptrPttrNameRDNSequence;

                    signingTimeAttribute = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zjlihyfy.zkhpmrgl)));
                    Marshal.StructureToPtr(attribute, signingTimeAttribute, false);

                    signParameters.zbaxusin = signingTimeAttribute;
                }

                signParameters.zbaxusir = 0;
                signParameters.zbaxusik = 0;
                signParameters.zbaxusiq = 0;
                signParameters.zbaxusih = IntPtr.Zero;

                // Any scheme other than RSA_SSA_PKCS1_V15 sets the signature algorithm identifier
                // to zckhcyia. Only RSA_SSA_PSS_WITH_PARAMETER also attaches a parameter blob;
                // otherwise the parameters keep their default zero values.
                if (signer.zdcfqefu != EASendMail.SignatureHashEncryptionType.RSA_SSA_PKCS1_V15)
                {
                    signParameters.zbaxusis.zqvbjqdd = zjlihyfy.zckhcyia;

                    if (signer.zdcfqefu == EASendMail.SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                    {
                        byte[] encodedData = new byte[] { 0x30,0x00 };
                        // Two bytes are copied into a three-byte block, and zicheovq = 2 tells the
                        // native side how many to read.
                        pssParameters = Marshal.AllocHGlobal((int)(dwCounterSigners + 1));
                        Marshal.Copy(
                            encodedData,
                            0,
                            pssParameters,
                            (int)dwCounterSigners);

                        signParameters.zbaxusis.zqvbjqde.zicheovq = dwCounterSigners;
                        signParameters.zbaxusis.zqvbjqde.zicheovr = pssParameters; 
                    }
                }

                // The content is copied to unmanaged memory and passed as a one-element pointer
                // array with a matching one-element size array; the count argument 1 must agree
                // with both.
                ptr = Marshal.AllocHGlobal(content.Length);

                Marshal.Copy(content, 0, ptr, content.Length);
                IntPtr[] DataIn = new IntPtr[1] { ptr };
                uint[] DataInSizeArray = new uint[1] { (uint)content.Length };
                byte[] pbCMSData = null;
                uint cbCMSdataSize = 0;

                // Initial Call to determine the size of CMSData variable
                bool result = zjlihyfy.zqksvimf(ref signParameters, detached, 1, DataIn, DataInSizeArray, pbCMSData, ref cbCMSdataSize);
                if (!result)
                {
                    throw new Win32Exception();
                }

                pbCMSData = new byte[(int)cbCMSdataSize];

                // Second call fills pbCMSData and may lower cbCMSdataSize from the first call's
                // figure, so the array is trimmed before it is returned.
                result = zjlihyfy.zqksvimf(ref signParameters, detached, 1, DataIn, DataInSizeArray, pbCMSData, ref cbCMSdataSize);
                if (!result)
                {
                    throw new Win32Exception();
                }
                Array.Resize(ref pbCMSData, (int)cbCMSdataSize);
                return pbCMSData;
            }
            finally
            {
                // Frees every buffer allocated above, each guarded by IntPtr.Zero because signing
                // can fail before the optional ones exist. signingTime.zlhtqjtj is non-zero only
                // if EncodeSigningTime returned.
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                    ptr = IntPtr.Zero;
                }

                if (ptrRecipientCerts != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrRecipientCerts);
                    ptrRecipientCerts = IntPtr.Zero;
                }

                if (pssParameters != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pssParameters);
                    pssParameters = IntPtr.Zero;
                }

                if (signingTimeAttribute != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(signingTimeAttribute);
                    signingTimeAttribute = IntPtr.Zero;
                }

                if (ptrPttrNameRDNSequence != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrPttrNameRDNSequence);
                    ptrPttrNameRDNSequence = IntPtr.Zero;
                }

                if (signingTimeObjectId != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(signingTimeObjectId);
                    signingTimeObjectId = IntPtr.Zero;
                }

                if (signingTime.zlhtqjtj != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(signingTime.zlhtqjtj);
                    signingTime.zlhtqjtj = IntPtr.Zero;
                }
            }
        }
    }
}
