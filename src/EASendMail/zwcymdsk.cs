/*
 * Builds encrypted and signed message blobs by filling native structures and passing them to
 * native routines on zwcymdsp. Encryption starts at zdttfafr, which reduces X509Certificate2
 * objects to their handles, or at zdttfafs. zdttfafs either makes a one-shot encrypt call or, for
 * an OAEP algorithm with an explicit hash, hands off to EncryptWithOaep, which builds
 * per-recipient key transport records and drives a message handle step by step. zdttfafu signs a
 * supplied hash, optionally adding a signing-time attribute built by EncodeSigningTime. Unmanaged
 * memory is allocated with AllocHGlobal and released in finally blocks, and native failures
 * surface as Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    /// <summary>
    /// Every member is static, and the only class-level data are the three OAEP parameter tables,
    /// which the code only reads.
    /// </summary>
    internal class zwcymdsk
    {
        #region S/MIME code
        /// <summary>
        /// Returns a length and an unmanaged copy of the table that matches the hash. For any other
        /// hash value the struct stays zeroed, with a zero pointer and length 0. The caller owns
        /// the pointer and must free it, which EncryptWithOaep does in its finally block.
        /// </summary>
        private static zwcymdsp.zqbieiyt CreateOaepParameters(OaepHashAlgorithmType hashAlgorithm)
        {
            zwcymdsp.zqbieiyt parameters;
            parameters = new zwcymdsp.zqbieiyt();
            switch (hashAlgorithm)
            {
                case OaepHashAlgorithmType.SHA256:
                    parameters.zdexdhrd = (uint)Sha256OaepParameters.Length;
                    // One byte more is allocated than is copied, and zdexdhrd records the table
                    // length, not the allocation size.
                    parameters.zdexdhre = Marshal.AllocHGlobal(Sha256OaepParameters.Length + 1);
                    Marshal.Copy(Sha256OaepParameters, 0, parameters.zdexdhre, Sha256OaepParameters.Length);
                    break;
                case OaepHashAlgorithmType.SHA384:
                    parameters.zdexdhrd = (uint)Sha384OaepParameters.Length;
                    parameters.zdexdhre = Marshal.AllocHGlobal(Sha384OaepParameters.Length + 1);
                    Marshal.Copy(Sha384OaepParameters, 0, parameters.zdexdhre, Sha384OaepParameters.Length);
                    break;
                case OaepHashAlgorithmType.SHA512:
                    parameters.zdexdhrd = (uint)Sha512OaepParameters.Length;
                    parameters.zdexdhre = Marshal.AllocHGlobal(Sha512OaepParameters.Length + 1);
                    Marshal.Copy(Sha512OaepParameters, 0, parameters.zdexdhre, Sha512OaepParameters.Length);
                    break;
            }

            return parameters;
        }

        /// <summary>
        /// Tries four flag combinations in order, zltuhidq alone, then with zltuhidn, then with
        /// zltuhido, then with both, and returns the first handle the native call yields. The
        /// caller must release the handle with zwcymdsp.zxbxibkj, as both encrypt paths do in their
        /// finally blocks.
        /// </summary>
        private static IntPtr AcquireContext(uint providerType, string providerName)
        {
            uint[] flags = new uint[] { zwcymdsp.zltuhidq,
                zwcymdsp.zltuhidq | zwcymdsp.zltuhidn,
                zwcymdsp.zltuhidq | zwcymdsp.zltuhido,
                zwcymdsp.zltuhidq | zwcymdsp.zltuhido | zwcymdsp.zltuhidn };
            IntPtr provider = new IntPtr(0);

            for (int i = 0; i < flags.Length; i++)
            {
                // provider is passed by ref and reused across attempts, and a false return moves
                // on to the next flag set.
                if (zwcymdsp.zxbxibkh(ref provider, null, providerName, providerType, flags[i]))
                {
                    return provider;
                }
            }

            // Reached only when all four attempts failed. The parameterless Win32Exception picks
            // up the last native error, so it reports the fourth attempt.
            throw new Win32Exception();
        }

        /// <summary>
        /// Builds one contiguous unmanaged array of zqbieizh records, one per recipient, each
        /// pointing at its own zqbieizj key transport record. Every recipient makes two
        /// allocations, the key transport record and then a temporary recipient record, which is
        /// why the caller sizes allocations at twice the certificate count. With 3 recipients,
        /// slots 0 to 5 are filled. The caller frees those slots and the returned array, and every
        /// recipient shares the single OAEP parameter buffer.
        /// </summary>
        private static IntPtr BuildRecipientInfos(zwcymdsp.zqbieizm[] recipients, zwcymdsp.zqbieiyt oaepParameters, IntPtr[] allocations)
        {
            int recipientInfoSize = Marshal.SizeOf(typeof(zwcymdsp.zqbieizh));
            IntPtr recipientInfos = Marshal.AllocHGlobal((recipientInfoSize * recipients.Length) + 1);

            int allocationIndex = 0;
            for (int i = 0; i < recipients.Length; i++)
            {
                // The certificate fields below are length and pointer pairs copied by value, not
                // the bytes they point at. The certificates' native memory must therefore stay
                // alive until encoding finishes.
                zwcymdsp.zqbieizm certInfo = recipients[i];

                zwcymdsp.zqbieizh recipientInfo = new zwcymdsp.zqbieizh();
                recipientInfo.znesdjns = zwcymdsp.zltuhifg;

                zwcymdsp.zqbieizj keyTransInfo = new zwcymdsp.zqbieizj();
                keyTransInfo.zckigkao = (uint)Marshal.SizeOf(typeof(zwcymdsp.zqbieizj));
                keyTransInfo.zckigkar = UIntPtr.Zero;
                keyTransInfo.zckigkaq = IntPtr.Zero;
                keyTransInfo.zckigkat.zdjykalm = zwcymdsp.zltuhifh;
                keyTransInfo.zckigkat.zdjykaln.ztvbqjvf.zpqdfqvg.zfeveunk = certInfo.zbywnocr.zfeveunk;
                keyTransInfo.zckigkat.zdjykaln.ztvbqjvf.zpqdfqvg.zfeveunl = certInfo.zbywnocr.zfeveunl;
                keyTransInfo.zckigkat.zdjykaln.ztvbqjvf.zpqdfqvh.zfeveunk = certInfo.zbywnocp.zfeveunk;
                keyTransInfo.zckigkat.zdjykaln.ztvbqjvf.zpqdfqvh.zfeveunl = certInfo.zbywnocp.zfeveunl;
                keyTransInfo.zckigkas.zttqgadm = certInfo.zbywnocv.zvcrfycp.zttqgadm;
                keyTransInfo.zckigkas.zttqgadn = certInfo.zbywnocv.zvcrfycp.zttqgadn;
                keyTransInfo.zckigkas.zttqgado = certInfo.zbywnocv.zvcrfycp.zttqgado;
                keyTransInfo.zckigkap.zwtfxako = zwcymdsp.zltuhiex;
                keyTransInfo.zckigkap.zwtfxakp.zdexdhrd = oaepParameters.zdexdhrd;
                // Each record points at the caller's OAEP buffer rather than a copy, so freeing
                // that buffer before the native encode would leave every recipient pointing at
                // released memory.
                keyTransInfo.zckigkap.zwtfxakp.zdexdhre = oaepParameters.zdexdhre;

                // The key transport record gets its own block, and only its address goes into the
                // recipient record through zpndqsvt.
                IntPtr keyTransPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zwcymdsp.zqbieizj)) + 1);
                // The slot is recorded before marshalling, so the finally block in EncryptWithOaep
                // frees it even if a later step throws.
                allocations[allocationIndex] = keyTransPtr;
                ++allocationIndex;
                Marshal.StructureToPtr(keyTransInfo, keyTransPtr, false);
                recipientInfo.znesdjnt.zpndqsvt = keyTransPtr;

                // The record is first marshalled into a temporary block, then its bytes are copied
                // into slot i of the array.
                IntPtr recipientPtr = Marshal.AllocHGlobal(recipientInfoSize + 1);
                allocations[allocationIndex] = recipientPtr;
                ++allocationIndex;
                Marshal.StructureToPtr(recipientInfo, recipientPtr, false);

                byte[] recipientBytes = new byte[recipientInfoSize];
                Marshal.Copy(recipientPtr, recipientBytes, 0, recipientBytes.Length);
                // Slot i starts at recipientInfoSize * i. If the record size were 16, the third
                // recipient (i = 2) would start at byte 32.
                IntPtr target = new IntPtr(recipientInfos.ToInt64() + recipientInfoSize * i);
                Marshal.Copy(recipientBytes, 0, target, recipientInfoSize);
            }

            return recipientInfos;
        }

        /// <summary>
        /// A fixed 49-byte parameter blob that CreateOaepParameters copies for SHA256. The three
        /// tables have the same length and differ in exactly two bytes, the first of the second row
        /// and the eleventh of the last row.
        /// </summary>
        static byte[] Sha256OaepParameters = new byte[]{
            0x30, 0x2f, 0xa0, 0x0f, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02,	//OID 2.16.840.1.101.3.4.2.1 SHA256
										                  0x01, 0x05, 0x00, 0xa1,
            0x1c, 0x30, 0x1a, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x08, 0x30, 0x0d,	// OID 1.2.840.113549.1.1.8 mgf1
            0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00
            };

        /// <summary>
        /// The SHA384 counterpart that CreateOaepParameters selects.
        /// </summary>
        static byte[] Sha384OaepParameters = new byte[]{
            0x30, 0x2f, 0xa0, 0x0f, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02,	//OID 2.16.840.1.101.3.4.2.2 SHA384
										                  0x02, 0x05, 0x00, 0xa1,
            0x1c, 0x30, 0x1a, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x08, 0x30, 0x0d,	// OID 1.2.840.113549.1.1.8 mgf1
            0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00
            };

        /// <summary>
        /// The SHA512 counterpart that CreateOaepParameters selects.
        /// </summary>
        static byte[] Sha512OaepParameters = new byte[]{
            0x30, 0x2f, 0xa0, 0x0f, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02,	//OID 2.16.840.1.101.3.4.2.3 SHA512
										                  0x03, 0x05, 0x00, 0xa1,
            0x1c, 0x30, 0x1a, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x08, 0x30, 0x0d,	// OID 1.2.840.113549.1.1.8 mgf1
            0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00
            };

        /// <summary>
        /// Encrypts through a message handle instead of the one-shot call, so per-recipient OAEP
        /// parameters can be supplied. The steps are: acquire a provider, read each certificate's
        /// info record, build the recipient array, marshal the enveloped info, open the handle,
        /// compute the encoded length, feed the data as a final update, and read the result. The
        /// finally block releases every allocation, the provider and the handle, whether the method
        /// returns or throws.
        /// </summary>
        private static byte[] EncryptWithOaep(IntPtr[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            uint providerType = zwcymdsp.zltuhidy;
            string providerName = zwcymdsp.zltuhidz;
            IntPtr provider = IntPtr.Zero;
            IntPtr hMsg = IntPtr.Zero;
            IntPtr encodeInfoPtr = IntPtr.Zero;
            IntPtr outputPtr = IntPtr.Zero;

            // Created before the try, but its buffer is freed in the finally block, which is the
            // only cleanup path.
            zwcymdsp.zqbieiyt oaepParameters = CreateOaepParameters(oaepHash);

            // Two slots per certificate, initially IntPtr.Zero, so cleanup frees only the slots
            // BuildRecipientInfos actually filled, even if it throws partway.
            IntPtr[] allocations = new IntPtr[certificates.Length * 2];
            zwcymdsp.zqbieizg envelopedInfo = new zwcymdsp.zqbieizg();

            try
            {
                provider = AcquireContext(providerType, providerName);

                // encryption parameters
                envelopedInfo.zxosgwop = (uint)Marshal.SizeOf(typeof(zwcymdsp.zqbieizg));
                envelopedInfo.zxosgwoq = provider;
                // The content algorithm identifier comes from the same zwcymdso.zdcwdwqj mapping
                // the one-shot path uses.
                envelopedInfo.zxosgwor.zwtfxako = zwcymdso.zdcwdwqj(algorithm);
                envelopedInfo.zxosgwot = (uint)certificates.Length;

                zwcymdsp.zqbieizm[] certInfos = new zwcymdsp.zqbieizm[certificates.Length];
                int i = 0;
                while (i < certInfos.Length)
                {
                    // Each certificate handle points at a context record, and that record's
                    // zuinnqqh field points at the info record whose marshalled copy feeds the
                    // recipient array.
                    zwcymdsp.zqbieizl certContext = (zwcymdsp.zqbieizl)Marshal.PtrToStructure(certificates[i], typeof(zwcymdsp.zqbieizl));
                    certInfos[i] = (zwcymdsp.zqbieizm)Marshal.PtrToStructure(certContext.zuinnqqh, typeof(zwcymdsp.zqbieizm));
                    ++i;
                }
                // Storing the array pointer in envelopedInfo is also how the finally block finds
                // and frees it.
                envelopedInfo.zxosgwov = BuildRecipientInfos(certInfos, oaepParameters, allocations);

                // Marshalled only after every field is set, because the native calls read
                // encodeInfoPtr, not the managed struct.
                encodeInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zwcymdsp.zqbieizg)) + 1);
                Marshal.StructureToPtr(envelopedInfo, encodeInfoPtr, false);

                // A zero handle means the open failed.
                hMsg = zwcymdsp.zxbxibjh(zwcymdsp.zltuhidv, 0, zwcymdsp.zltuhiff, encodeInfoPtr, IntPtr.Zero, IntPtr.Zero);
                if (hMsg == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                // Asks for the encoded size of data.Length bytes under the same encode info, and 0
                // means failure. The value sizes the output buffer and is rewritten by the later
                // read.
                uint outputencryptedlen = zwcymdsp.zxbxibji(zwcymdsp.zltuhidv, 0, zwcymdsp.zltuhiff, encodeInfoPtr, IntPtr.Zero, (uint)data.Length);
                if (outputencryptedlen == 0)
                {
                    throw new Win32Exception();
                }

                //  encrypt it
                if (!zwcymdsp.zxbxibjj(hMsg, data, (uint)data.Length, true))
                {
                    throw new Win32Exception();
                }

                //  complete it
                outputPtr = Marshal.AllocHGlobal((int)outputencryptedlen + 1);

                // outputencryptedlen is passed by ref. After the call it holds the bytes actually
                // written, which can be less than the estimate, and the returned array is sized
                // from it.
                if (!zwcymdsp.zxbxibjk(hMsg, zwcymdsp.zltuhife, 0, outputPtr, ref outputencryptedlen))
                {
                    throw new Win32Exception();
                }

                byte[] outputencrypted = new byte[(int)outputencryptedlen];
                Marshal.Copy(outputPtr, outputencrypted, 0, outputencrypted.Length);
                return outputencrypted;
            }
            finally
            {
                // Free all other memories
                int i = 0;
                // Each pointer is checked for zero because an exception can stop the try at any
                // step and leave later pointers unset.
                while (i < allocations.Length)
                {
                    IntPtr allocation = allocations[i];
                    if (allocation != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(allocation);
                    }
                    ++i;
                }
                if (envelopedInfo.zxosgwov != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(envelopedInfo.zxosgwov);
                    envelopedInfo.zxosgwov = IntPtr.Zero;
                }
                if (oaepParameters.zdexdhre != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(oaepParameters.zdexdhre);
                    oaepParameters.zdexdhre = IntPtr.Zero;
                }
                if (encodeInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(encodeInfoPtr);
                    encodeInfoPtr = IntPtr.Zero;
                }
                if (outputPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(outputPtr);
                    outputPtr = IntPtr.Zero;
                }
                if (provider != IntPtr.Zero)
                {
                    // Releases the handle obtained from AcquireContext.
                    zwcymdsp.zxbxibkj(provider, 0);
                }
                if (hMsg != IntPtr.Zero)
                {
                    // Closes the message handle opened at the start of the try.
                    zwcymdsp.zxbxibjl(hMsg);
                    hMsg = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Passes each certificate's native Handle, so the certificate objects must stay alive
        /// until zdttfafs returns. An empty array passes zero recipients through.
        /// </summary>
        public static byte[] zdttfafr(X509Certificate2[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            IntPtr[] handles = new IntPtr[certificates.Length];
            for (int i = 0; i < certificates.Length; i++)
            {
                handles[i] = certificates[i].Handle;
            }

            return zdttfafs(handles, data, algorithm, oaepHash);
        }

        /// <summary>
        /// Enum order decides the path. Any algorithm at or after RSA_OAEP with a non-default hash
        /// goes to EncryptWithOaep. RSA_OAEP with Default falls through to the one-shot call below.
        /// The default provider type zltuhidw, with a null name, is replaced by zltuhidy and
        /// zltuhidz for every algorithm at or after AES128.
        /// </summary>
        public static byte[] zdttfafs(IntPtr[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            if (algorithm >= EncryptionAlgorithmType.RSA_OAEP && oaepHash != OaepHashAlgorithmType.Default)
            {
                return EncryptWithOaep(certificates, data, algorithm, oaepHash);
            }

            uint providerType = zwcymdsp.zltuhidw;
            string providerName = null;
            string algorithmOid = zwcymdso.zdcwdwqj(algorithm);

            if (algorithm >= EncryptionAlgorithmType.AES128)
            {
                providerType = zwcymdsp.zltuhidy;
                providerName = zwcymdsp.zltuhidz;
            }

            IntPtr provider = IntPtr.Zero;
            try
            {
                provider = AcquireContext(providerType, providerName);

                zwcymdsp.zqbieizc encparams = new zwcymdsp.zqbieizc();
                encparams.zvcrseqq = (uint)Marshal.SizeOf(typeof(zwcymdsp.zqbieizc));
                // Both flag bits are combined into zvcrseqr, and the remaining fields are zeroed
                // so no extra parameters or auxiliary data reach the native call.
                encparams.zvcrseqr = zwcymdsp.zltuhidu | zwcymdsp.zltuhidt;
                encparams.zvcrseqs = provider;
                encparams.zvcrseqt.zwtfxako = algorithmOid;
                encparams.zvcrseqt.zwtfxakp.zdexdhrd = 0;
                encparams.zvcrseqt.zwtfxakp.zdexdhre = IntPtr.Zero;
                encparams.zvcrseqv = 0;
                encparams.zvcrseqw = 0;
                encparams.zvcrsequ = IntPtr.Zero;

                byte[] encrypted = null;
                uint outputencryptedlen = 0;

                // The first call passes a null buffer to learn the required size. The second call
                // fills the buffer and updates outputencryptedlen, and the returned array is
                // trimmed to that length.
                if (!zwcymdsp.zxbxibkg(ref encparams, (uint)certificates.Length, certificates, data, (uint)data.Length, encrypted, ref outputencryptedlen))
                {
                    // A false return from the size query is reported with the last native error.
                    throw new Win32Exception();
                }

                encrypted = new byte[(int)outputencryptedlen];

                if (!zwcymdsp.zxbxibkg(ref encparams, (uint)certificates.Length, certificates, data, (uint)data.Length, encrypted, ref outputencryptedlen))
                {
                    throw new Win32Exception();
                }

                // Trims the array to the length reported by the second call.
                Array.Resize(ref encrypted, (int)outputencryptedlen);
                return encrypted;
            }
            finally
            {
                // Releases the provider on both success and failure.
                if (provider != IntPtr.Zero)
                {
                    zwcymdsp.zxbxibkj(provider, 0);
                }
            }
        }

        /// <summary>
        /// Encodes the current UTC time as a FILETIME (100-nanosecond ticks since 1601) under the
        /// identifier passed in oid, using a size-query call followed by a fill call. The returned
        /// pair holds the encoded length and an unmanaged buffer that the caller must free, as
        /// zdttfafu does. nowptr is always freed, and if the first call throws, no buffer is
        /// created.
        /// </summary>
        private static zwcymdsp.zqbieiyv EncodeSigningTime(IntPtr oid)
        {
            zwcymdsp.zqbieiyv output = new zwcymdsp.zqbieiyv();

            // Eight bytes hold the Int64 written on the next line.
            IntPtr nowptr = Marshal.AllocHGlobal(8);
            Marshal.WriteInt64(nowptr, DateTime.UtcNow.ToFileTime());
            try
            {
                uint bufferLength = 0;
                if (!zwcymdsp.zxbxibkc(zwcymdsp.zltuhidv, oid, nowptr, IntPtr.Zero, ref bufferLength))
                    throw new Win32Exception();

                // This buffer passes to the caller through the returned struct and is not freed
                // here.
                IntPtr buffer = Marshal.AllocHGlobal((int)bufferLength + 1);

                if (!zwcymdsp.zxbxibkc(zwcymdsp.zltuhidv, oid, nowptr, buffer, ref bufferLength))
                    throw new Win32Exception();

                {
                    zwcymdsp.zqbieiyv data = new zwcymdsp.zqbieiyv();
                    data.zfeveunl = buffer;
                    data.zfeveunk = (int)bufferLength;
                    output = data;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(nowptr);
            }

            return output;
        }
        #endregion
        #region signature code
        /// <summary>
        /// Signs the given hash with the signer certificate zuttvylv and an algorithm mapped from
        /// zuttvyly by zwcymdso.zdcwdwqk. The signer plus every certificate in zuttvylw goes in the
        /// certificate list. A signing-time attribute is added when zuttvylx is set, and the
        /// zltuhifa algorithm when zuttvylz is not None. The output comes from a size-query call
        /// followed by a fill call. detached is passed straight to the native routine, and all
        /// unmanaged buffers are freed in the finally block.
        /// </summary>
        public static byte[] zdttfafu(zwcymdsm signingParam, byte[] hash, bool detached)
        {
            zwcymdsp.zqbieiyy sigrsasppar;
            sigrsasppar = new zwcymdsp.zqbieiyy();

            sigrsasppar.zldjqkwz = (uint)Marshal.SizeOf(typeof(zwcymdsp.zqbieiyy));
            sigrsasppar.zldjqkxa = zwcymdsp.zltuhidv;
            sigrsasppar.zldjqkxb = signingParam.zuttvylv;
            sigrsasppar.zldjqkxc.zwtfxako = zwcymdso.zdcwdwqk(signingParam.zuttvyly);
            sigrsasppar.zldjqkxc.zwtfxakp.zdexdhrd = 0;
            sigrsasppar.zldjqkxc.zwtfxakp.zdexdhre = IntPtr.Zero;
            // The count includes the signer. With two extra certificates the list holds 3
            // pointers: the signer at offset 0 and the extras at IntPtr.Size and 2 * IntPtr.Size.
            sigrsasppar.zldjqkxe = (uint)(1 + signingParam.zuttvylw.Length);

            IntPtr certArray = Marshal.AllocHGlobal((1 + signingParam.zuttvylw.Length) * Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(certArray, signingParam.zuttvylv);
            for (int i = 0; i < signingParam.zuttvylw.Length; i++)
            {
                Marshal.WriteIntPtr(certArray, IntPtr.Size * (i + 1), signingParam.zuttvylw[i]);
            }

            sigrsasppar.zldjqkxf = certArray;
            sigrsasppar.zldjqkxi = 0;
            sigrsasppar.zldjqkxj = IntPtr.Zero;
            sigrsasppar.zldjqkxk = 0;
            sigrsasppar.zldjqkxl = IntPtr.Zero;

            IntPtr hashptr = IntPtr.Zero;
            IntPtr pbflags = IntPtr.Zero;
            IntPtr paramBuff = IntPtr.Zero;
            IntPtr paramValue = IntPtr.Zero;
            // Allocated before the try so the finally block can free it. The attribute record
            // points at this string, so it must outlive both signing calls.
            IntPtr signingTimeOid = Marshal.StringToHGlobalAnsi(zwcymdsp.zltuhifb);
            zwcymdsp.zqbieiyv signingTime = new zwcymdsp.zqbieiyv();
            try
            {
                if (signingParam.zuttvylx)
                {
                    // One attribute record, which holds one value.
                    sigrsasppar.zldjqkxi = 1;

                    signingTime = EncodeSigningTime(signingTimeOid);

                    paramValue = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zwcymdsp.zqbieiyv)));
                    // The signing-time struct is copied into paramValue along with its buffer
                    // pointer, so freeing signingTime.zfeveunl in the finally block releases the
                    // encoded bytes.
                    Marshal.StructureToPtr(signingTime, paramValue, false);

                    zwcymdsp.zqbieiyw attribute = new zwcymdsp.zqbieiyw();
                    attribute.zeceeugx = signingTimeOid;
                    attribute.zeceeugy = 1;
                    attribute.zeceeugz = paramValue;

                    paramBuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zwcymdsp.zqbieiyw)));
                    Marshal.StructureToPtr(attribute, paramBuff, false);

                    sigrsasppar.zldjqkxj = paramBuff;
                }

                sigrsasppar.zldjqkxn = 0;
                sigrsasppar.zldjqkxg = 0;
                sigrsasppar.zldjqkxm = 0;
                sigrsasppar.zldjqkxd = IntPtr.Zero;
                if (signingParam.zuttvylz != SignatureHashEncryptionType.None)
                {
                    // Without the PSS-with-parameter case, the parameter blob stays at zero length
                    // and a null pointer.
                    sigrsasppar.zldjqkxo.zwtfxako = zwcymdsp.zltuhifa;

                    if (signingParam.zuttvylz == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                    {
                        /* empty byte array for FLAGS type */
                        byte[] flags = new byte[] { 0x30, 0x00 };
                        pbflags = Marshal.AllocHGlobal((int)flags.Length + 1);
                        Marshal.Copy(flags, 0, pbflags, flags.Length);
                        sigrsasppar.zldjqkxo.zwtfxakp.zdexdhrd = (uint)flags.Length;
                        sigrsasppar.zldjqkxo.zwtfxakp.zdexdhre = pbflags;
                    }
                }

                // The hash is copied to unmanaged memory and passed as one-element arrays,
                // matching the count of 1 in the native calls.
                hashptr = Marshal.AllocHGlobal(hash.Length);
                Marshal.Copy(hash, 0, hashptr, hash.Length);
                IntPtr[] hashArray = new IntPtr[1] { hashptr };
                uint[] hashLenArray = new uint[1] { (uint)hash.Length };

                byte[] outputbuffer = null;
                uint outputLen = 0;

                // The first call passes a null buffer so that outputLen receives the required
                // size.
                if (!zwcymdsp.zxbxibkf(ref sigrsasppar,
                    detached,
                    1,
                    hashArray,    //  DataConcat
                    hashLenArray, //  DataLenConcat
                    outputbuffer,
                    ref outputLen))
                    throw new Win32Exception();

                outputbuffer = new byte[(int)outputLen];

                if (!zwcymdsp.zxbxibkf(ref sigrsasppar,
                    detached,
                    1,
                    hashArray,    //  DataConcat
                    hashLenArray, //  DataLenConcat
                    outputbuffer,
                    ref outputLen))
                    throw new Win32Exception();

                // Trims to the length the second call actually wrote.
                Array.Resize(ref outputbuffer, (int)outputLen);
                return outputbuffer;
            }
            finally
            {
                // Each pointer is checked before freeing, since only the buffers for the options
                // taken (signing time, PSS flags) were allocated.
                if (hashptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hashptr);
                    hashptr = IntPtr.Zero;
                }
                if (certArray != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(certArray);
                    certArray = IntPtr.Zero;
                }
                if (pbflags != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pbflags);
                    pbflags = IntPtr.Zero;
                }
                if (paramBuff != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(paramBuff);
                    paramBuff = IntPtr.Zero;
                }
                if (paramValue != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(paramValue);
                    paramValue = IntPtr.Zero;
                }
                if (signingTimeOid != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(signingTimeOid);
                    signingTimeOid = IntPtr.Zero;
                }
                if (signingTime.zfeveunl != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(signingTime.zfeveunl);
                    signingTime.zfeveunl = IntPtr.Zero;
                }
            }
        }
        #endregion

    }
}
