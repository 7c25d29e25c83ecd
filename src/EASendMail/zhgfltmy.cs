/*
 * Wraps native cryptographic calls, reached through zhgfltnd, that turn a byte array into an
 * output blob for a set of certificates, along with zuilhxxy, which packs a zhgfltna object into a
 * native parameter structure and returns the bytes that call produces for the given data. The
 * public entry zuilhxxv takes X509Certificate2 objects and forwards their native handles to
 * zuilhxxw. zuilhxxw either uses one simple parameter block or, for algorithm values at or above
 * Sha256KeyWithRsaOaep with a non-SHA1 OAEP hash, hands off to EncryptWithOaep. EncryptWithOaep
 * lays out per-recipient structures back to back in unmanaged memory, and all of them share one
 * OAEP parameter blob. Output buffers are sized by asking the native side for a length first and
 * then filling a buffer of that length, and checked failures become a Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.Runtime.InteropServices;

namespace EASendMail
{
    /// <summary>
    /// Static-only helper with no per-instance state; its static arrays are only read.
    /// </summary>
    class zhgfltmy
    {
        /// <summary>
        /// The three blobs below differ only in their hash identifier bytes. CreateOaepPadding
        /// copies one of them into unmanaged memory and records its length, so each must stay
        /// byte-exact.
        /// </summary>
        static byte[] oaepSha256Parameters = new byte[] { 0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01,
            0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, // "2.16.840.1.101.3.4.2.1" hashalgoid_sha256
            0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08, // SEQUENCE OBJECT-IDENTIFIER 1.2.840.113549.1.1.8 id_mgf1_sha256
            0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00 // "2.16.840.1.101.3.4.2.1" hashalgoid_sha256
        };

        static byte[] oaepSha384Parameters = new byte[] { 0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01,
            0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, // "2.16.840.1.101.3.4.2.2" hashalgoid_sha384
            0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08, // SEQUENCE OBJECT-IDENTIFIER 1.2.840.113549.1.1.8 id_mgf1_sha384
            0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00 // "2.16.840.1.101.3.4.2.2" hashalgoid_sha384
        };

        static byte[] oaepSha512Parameters = new byte[] { 0x30, 0x2F, 0xA0, 0x0F, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01,
            0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, // "2.16.840.1.101.3.4.2.3" hashalgoid_sha512
            0xA1, 0x1C, 0x30, 0x1A, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08, // SEQUENCE OBJECT-IDENTIFIER 1.2.840.113549.1.1.8 id_mgf1_sha512
            0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00 // "2.16.840.1.101.3.4.2.3" hashalgoid_sha512
        };

        /// <summary>
        /// Returns a padding struct whose pointer field owns a fresh unmanaged copy of the chosen
        /// blob, which the caller must FreeHGlobal, as EncryptWithOaep does in its finally block.
        /// For any hash value without a case here, such as SHA1, the struct comes back with length
        /// zero and a zero pointer.
        /// </summary>
        private static zhgfltnd.zcrlrlan CreateOaepPadding(OaepHashAlgorithmType hashAlgorithm)
        {
            zhgfltnd.zcrlrlan p = new zhgfltnd.zcrlrlan();
            switch (hashAlgorithm)
            {
                case OaepHashAlgorithmType.SHA256:
                    {
                        p.zyoaffkz = (uint)oaepSha256Parameters.Length;
                        // One spare byte is allocated beyond the blob, but zyoaffkz records only
                        // the blob's own length, so the native side reads exactly the blob.
                        p.zyoaffla = Marshal.AllocHGlobal(oaepSha256Parameters.Length + 1);
                        Marshal.Copy(oaepSha256Parameters, 0, p.zyoaffla, oaepSha256Parameters.Length);
                        break;
                    }
                case OaepHashAlgorithmType.SHA384:
                    {
                        p.zyoaffkz = (uint)oaepSha384Parameters.Length;
                        p.zyoaffla = Marshal.AllocHGlobal(oaepSha384Parameters.Length + 1);
                        Marshal.Copy(oaepSha384Parameters, 0, p.zyoaffla, oaepSha384Parameters.Length);
                        break;
                    }
                case OaepHashAlgorithmType.SHA512:
                    {
                        p.zyoaffkz = (uint)oaepSha512Parameters.Length;
                        p.zyoaffla = Marshal.AllocHGlobal(oaepSha512Parameters.Length + 1);
                        Marshal.Copy(oaepSha512Parameters, 0, p.zyoaffla, oaepSha512Parameters.Length);
                        break;
                    }
            }
            return p;
        }
        /// <summary>
        /// Calls zmnspkia with each flag combination in turn and returns the first handle it
        /// yields. hashAlgorithm may be null, which is what zuilhxxw passes for algorithm values
        /// below AES128.
        /// </summary>
        private static IntPtr OpenProvider(uint flags, string hashAlgorithm)
        {
            IntPtr result = new IntPtr(0);

            // Tried in this order: zhyafhds alone, then with zhyafhdp, then with zhyafhdq, then
            // with both. The first combination that succeeds wins.
            uint[] eccHashType =
            {
                zhgfltnd.zhyafhds,
                zhgfltnd.zhyafhds | zhgfltnd.zhyafhdp,
                zhgfltnd.zhyafhds | zhgfltnd.zhyafhdq,
                zhgfltnd.zhyafhds | zhgfltnd.zhyafhdq | zhgfltnd.zhyafhdp
            };

            for (int i = 0; i < eccHashType.Length; i++)
            {
                if (zhgfltnd.zmnspkia(ref result, null, hashAlgorithm, flags, eccHashType[i]))
                    return result;
            }

            // Reached only after all four attempts fail; the parameterless Win32Exception picks up
            // the last native error, which here comes from the final attempt.
            throw new Win32Exception();
        }

        #region Get Safer CryptProvider

        /// <summary>
        /// Builds a native array of recipients.Length zcrlrlbb entries, each pointing at its own
        /// zcrlrlbd configuration that holds the shared padding fields and the recipient's
        /// zkdjenft, zkdjenfp and zkdjenfn data. Each recipient fills two slots in allocations, so
        /// it must hold at least 2 * recipients.Length elements. The returned block is owned
        /// separately by the caller.
        /// </summary>
        private static IntPtr CreateRecipientParameters(zhgfltnd.zcrlrlbg[] recipients, zhgfltnd.zcrlrlan padding, IntPtr[] allocations)
        {
            int objSize = Marshal.SizeOf(typeof(zhgfltnd.zcrlrlbb));
            // Entries are contiguous. For example, with an objSize of 24 and three recipients the
            // block holds 72 bytes plus one spare, and entry i starts at offset objSize * i.
            IntPtr result = Marshal.AllocHGlobal(objSize * recipients.Length + 1);
            int allocationIndex = 0;

            for (int i = 0; i < recipients.Length; i++)
            {
                zhgfltnd.zcrlrlbg candidate = recipients[i];

                zhgfltnd.zcrlrlbb CNGCPO = new zhgfltnd.zcrlrlbb();
                CNGCPO.zlsiecsv = zhgfltnd.zhyafhfi;
                zhgfltnd.zcrlrlbd pConfig = new zhgfltnd.zcrlrlbd();

                IntPtr parameters = IntPtr.Zero;

                pConfig.zvxdplnk = (uint)Marshal.SizeOf(typeof(zhgfltnd.zcrlrlbd));
                pConfig.zvxdplnm = IntPtr.Zero;
                pConfig.zvxdplnn = UIntPtr.Zero;

                pConfig.zvxdplnl.zgwbclgm = zhgfltnd.zhyafhez;
                // The padding pointer is shared, not copied, so the padding blob must outlive the
                // native calls that read these entries. EncryptWithOaep frees it only in its
                // finally block.
                pConfig.zvxdplnl.zgwbclgn.zyoaffkz = padding.zyoaffkz;
                pConfig.zvxdplnl.zgwbclgn.zyoaffla = padding.zyoaffla;

                pConfig.zvxdplno.zttlqfez = candidate.zkdjenft.zaxvjbnd.zttlqfez;
                pConfig.zvxdplno.zttlqffa = candidate.zkdjenft.zaxvjbnd.zttlqffa;
                pConfig.zvxdplno.zttlqfey = candidate.zkdjenft.zaxvjbnd.zttlqfey;

                pConfig.zvxdplnp.zbjnfhrk = zhgfltnd.zhyafhfj;
                pConfig.zvxdplnp.zbjnfhrl.zscgekhu.zaeixmwp.zehlvaqn = candidate.zkdjenfp.zehlvaqn;
                pConfig.zvxdplnp.zbjnfhrl.zscgekhu.zaeixmwp.zehlvaqo = candidate.zkdjenfp.zehlvaqo;

                pConfig.zvxdplnp.zbjnfhrl.zscgekhu.zaeixmwq.zehlvaqn = candidate.zkdjenfn.zehlvaqn;
                pConfig.zvxdplnp.zbjnfhrl.zscgekhu.zaeixmwq.zehlvaqo = candidate.zkdjenfn.zehlvaqo;

                // The configuration gets its own unmanaged block because the entry stores only a
                // pointer to it; the block is recorded in allocations so the caller frees it.
                parameters = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zhgfltnd.zcrlrlbd)) + 1);
                allocations[allocationIndex] = parameters;
                allocationIndex++;
                Marshal.StructureToPtr(pConfig, parameters, false);

                CNGCPO.zlsiecsw.zyjhdpvj = parameters;

                // The entry is first marshalled into a scratch block and its raw bytes are then
                // copied into slot i of result. The scratch block is also recorded in allocations
                // so it is freed later.
                IntPtr candidatePtr = Marshal.AllocHGlobal(objSize + 1);
                allocations[allocationIndex] = candidatePtr;
                allocationIndex++;
                Marshal.StructureToPtr(CNGCPO, candidatePtr, false);

                byte[] candidateBytes = new byte[objSize];
                Marshal.Copy(candidatePtr, candidateBytes, 0, candidateBytes.Length);

                // The slot address is computed in 64-bit arithmetic from the block start; for
                // example, i = 2 lands at result + 2 * objSize.
                IntPtr CNGCPOtr = new IntPtr(result.ToInt64() + (objSize * i));
                Marshal.Copy(candidateBytes, 0, CNGCPOtr, objSize);
            }

            return result;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Opens a provider, reads each certificate pointer as a zcrlrlbf and follows its zbkvjqwb
        /// pointer to a zcrlrlbg, then fills a zcrlrlba with the provider, the recipient count, the
        /// algorithm name and the recipient array. The native calls must then run in this order:
        /// zmnspkha creates a handle from that structure, zmnspkhb reports the output size,
        /// zmnspkhc feeds all of data in one call with its last argument true, and zmnspkhd copies
        /// the result out.
        /// </summary>
        private static byte[] EncryptWithOaep(IntPtr[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            string hashType = zhgfltnd.zhyafheb;
            IntPtr hProvider = IntPtr.Zero;
            IntPtr hHashKey = IntPtr.Zero;
            IntPtr pKey = IntPtr.Zero;
            IntPtr pSignature = IntPtr.Zero;
            IntPtr recipientParameters = IntPtr.Zero;

            uint Flags = zhgfltnd.zhyafhea;

            zhgfltnd.zcrlrlan paddingInfo = CreateOaepPadding(oaepHash);

            // Two slots per certificate, matching the two allocations CreateRecipientParameters
            // makes per recipient. Slots still zero are skipped in the finally block.
            IntPtr[] parameters = new IntPtr[certificates.Length * 2];

            try
            {
                hProvider = OpenProvider(Flags, hashType);

                // Each element of certificates must point to a structure with the zcrlrlbf layout,
                // since it is read directly from that address.
                zhgfltnd.zcrlrlbf[] CNGCPSS = new zhgfltnd.zcrlrlbf[certificates.Length];

                for (int i = 0; i < CNGCPSS.Length; i++)
                {
                    zhgfltnd.zcrlrlbf CNGCPS = Marshal.PtrToStructure<zhgfltnd.zcrlrlbf>(certificates[i]);
                    CNGCPSS[i] = CNGCPS;
                }

                zhgfltnd.zcrlrlbg[] clientkeylist = new zhgfltnd.zcrlrlbg[certificates.Length];

                for (int i = 0; i < CNGCPSS.Length; i++)
                {
                    zhgfltnd.zcrlrlbg clientkey = Marshal.PtrToStructure<zhgfltnd.zcrlrlbg>(CNGCPSS[i].zbkvjqwb);
                    clientkeylist[i] = clientkey;
                }

                zhgfltnd.zcrlrlba keys = new zhgfltnd.zcrlrlba();
                keys.zdmctknp = (uint)Marshal.SizeOf(typeof(zhgfltnd.zcrlrlba));
                keys.zdmctknq = hProvider;
                keys.zdmctknt = (uint)certificates.Length;

                // The algorithm name comes from zhgfltnc.zphngrsd, the same mapping the simple
                // path in zuilhxxw uses.
                keys.zdmctknr.zgwbclgm = zhgfltnc.zphngrsd(algorithm);
                recipientParameters = CreateRecipientParameters(clientkeylist, paddingInfo, parameters);
                keys.zdmctknv = recipientParameters;

                // pKey has to stay allocated after zmnspkha, because zmnspkhb is given the same
                // structure pointer rather than the handle.
                pKey = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zhgfltnd.zcrlrlba)) + 1);
                Marshal.StructureToPtr(keys, pKey, false);

                hHashKey = zhgfltnd.zmnspkha(zhgfltnd.zhyafhdx, 0, zhgfltnd.zhyafhfh, pKey, IntPtr.Zero, IntPtr.Zero);
                if (hHashKey == IntPtr.Zero)
                    throw new Win32Exception();

                uint buflen = 0;

                // The size query runs before any data is processed. Its result sizes pSignature
                // and is passed by ref to zmnspkhd, which may lower it to the bytes actually
                // written, and signature is sized from that updated value.
                if (0 == (buflen = zhgfltnd.zmnspkhb(zhgfltnd.zhyafhdx, 0, zhgfltnd.zhyafhfh, pKey, IntPtr.Zero, (uint)data.Length)))
                    throw new Win32Exception();

                if (!zhgfltnd.zmnspkhc(hHashKey, data, (uint)data.Length, true))
                    throw new Win32Exception();

                pSignature = Marshal.AllocHGlobal((int)buflen + 1);

                if (!zhgfltnd.zmnspkhd(hHashKey, zhgfltnd.zhyafhfg, 0, pSignature, ref buflen))
                    throw new Win32Exception();

                byte[] signature = new byte[buflen];
                Marshal.Copy(pSignature, signature, 0, signature.Length);

                return signature;
            }
            finally
            {
                // Runs whether or not an exception was thrown. Each pointer is checked for zero
                // first, so an early failure frees only what was actually allocated.
                for (int n = 0; n < parameters.Length; n++)
                {
                    IntPtr p = parameters[n];
                    if (p != IntPtr.Zero)
                        Marshal.FreeHGlobal(p);
                }

                if (paddingInfo.zyoaffla != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(paddingInfo.zyoaffla);
                    paddingInfo.zyoaffla = IntPtr.Zero;
                }

                if (pKey != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pKey);
                    pKey = IntPtr.Zero;
                }

                if (recipientParameters != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(recipientParameters);
                    recipientParameters = IntPtr.Zero;
                }

                if (pSignature != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pSignature);
                    pSignature = IntPtr.Zero;
                }

                // Releases the provider with zmnspkic and a zero flag, the same call zuilhxxw
                // uses; the handle from zmnspkha is released after it.
                if (hProvider != IntPtr.Zero)
                {
                    zhgfltnd.zmnspkic(hProvider, 0);
                }

                if (hHashKey != IntPtr.Zero)
                {
                    zhgfltnd.zmnspkhe(hHashKey);
                    hHashKey = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Collects the native context handle of each certificate and delegates to zuilhxxw, so
        /// both entry points follow the same path from there.
        /// </summary>
        public static byte[] zuilhxxv(X509Certificate2[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            IntPtr[] denc = new IntPtr[certificates.Length];

            for (int i = 0; i < certificates.Length; i++)
            {
                denc[i] = certificates[i].Handle;
            }

            return zuilhxxw(denc, data, algorithm, oaepHash);
        }

        /// <summary>
        /// Values at or above Sha256KeyWithRsaOaep with a hash other than SHA1 go to
        /// EncryptWithOaep. Every other case, including those values with SHA1, is handled here
        /// with one zcrlrlaw block and zmnspkhz. The comparisons rely on the numeric order of the
        /// EncryptionAlgorithmType values.
        /// </summary>
        public static byte[] zuilhxxw(IntPtr[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
        {
            if (algorithm >= EncryptionAlgorithmType.Sha256KeyWithRsaOaep && oaepHash != OaepHashAlgorithmType.SHA1)
            {
                return EncryptWithOaep(certificates, data, algorithm, oaepHash);
            }

            string hashType = null;
            string currentChunkCryptAlg = null;
            IntPtr hProvider = IntPtr.Zero;
            IntPtr pKey = IntPtr.Zero;
            IntPtr pSignature = IntPtr.Zero;

            // Flags start as zhyafhdy with no hash name. Algorithm values at or above AES128
            // switch to zhyafhea and zhyafheb, the same pair EncryptWithOaep uses.
            uint Flags = zhgfltnd.zhyafhdy;

            currentChunkCryptAlg = zhgfltnc.zphngrsd(algorithm);

            if (algorithm >= EncryptionAlgorithmType.AES128)
            {
                Flags = zhgfltnd.zhyafhea;
                hashType = zhgfltnd.zhyafheb;
            }

            try
            {
                hProvider = OpenProvider(Flags, hashType);

                // No padding parameters or auxiliary data are set, so zmnspkhz gets only the
                // provider, the algorithm name and the zhyafhdw and zhyafhdv flags.
                zhgfltnd.zcrlrlaw info = new zhgfltnd.zcrlrlaw();
                info.zqheliqs = (uint)Marshal.SizeOf(typeof(zhgfltnd.zcrlrlaw));
                info.zqheliqt = zhgfltnd.zhyafhdw | zhgfltnd.zhyafhdv;
                info.zqheliqu = hProvider;
                info.zqheliqv.zgwbclgm = currentChunkCryptAlg;
                info.zqheliqv.zgwbclgn.zyoaffla = IntPtr.Zero;
                info.zqheliqv.zgwbclgn.zyoaffkz = 0;
                info.zqheliqw = IntPtr.Zero;
                info.zqheliqx = 0;
                info.zqheliqy = 0;

                uint nSig = 0;

                // First call with a null buffer only fills nSig with the required size; the second
                // call writes into an array of exactly that size and may shrink nSig, and sig is
                // trimmed to it.
                if (!zhgfltnd.zmnspkhz(ref info, (uint)certificates.Length, certificates, data, (uint)data.Length, null, ref nSig))
                    throw new Win32Exception();

                byte[] sig = new byte[nSig];

                if (!zhgfltnd.zmnspkhz(ref info, (uint)certificates.Length, certificates, data, (uint)data.Length, sig, ref nSig))
                    throw new Win32Exception();

                Array.Resize(ref sig, (int)nSig);
                return sig;
            }
            finally
            {
                // The provider is the only unmanaged resource this path opens, so it is the only
                // thing released.
                if (hProvider != IntPtr.Zero)
                {
                    zhgfltnd.zmnspkic(hProvider, 0);
                }
            }
        }

        /// <summary>
        /// Builds a blob from the usage string and the current UTC time as a file time, asking
        /// zmnspkhv first for the size cch and then filling cbuf. The returned struct owns cbuf,
        /// and the caller frees it through zehlvaqo, as zuilhxxy does. timestampPtr is freed here
        /// in every case.
        /// </summary>
        private static zhgfltnd.zcrlrlap CreateUsageBlob(IntPtr usage)
        {
            zhgfltnd.zcrlrlap result = new zhgfltnd.zcrlrlap();

            IntPtr timestampPtr = Marshal.AllocHGlobal(8);
            try
            {
                Marshal.WriteInt64(timestampPtr, DateTime.UtcNow.ToFileTime());

                uint cch = 0;

                if (!zhgfltnd.zmnspkhv(zhgfltnd.zhyafhdx, usage, timestampPtr, IntPtr.Zero, ref cch))
                    throw new Win32Exception();

                // One spare byte beyond cch; the length stored in the result is cch as updated by
                // the second call.
                IntPtr cbuf = Marshal.AllocHGlobal((int)cch + 1);

                if (!zhgfltnd.zmnspkhv(zhgfltnd.zhyafhdx, usage, timestampPtr, cbuf, ref cch))
                    throw new Win32Exception();

                result = new zhgfltnd.zcrlrlap();
                result.zehlvaqn = (int)cch;
                result.zehlvaqo = cbuf;
            }
            finally
            {
                Marshal.FreeHGlobal(timestampPtr);
            }

            return result;
        }

        /// <summary>
        /// Fills a zcrlrlas from parameter. zddgyueo goes into its own field and also heads a
        /// pointer array followed by every zddgyuep entry, and zddgyuer selects the algorithm name
        /// through zhgfltnc.zphngrse. zddgyueq and zddgyues add the optional policy block and extra
        /// algorithm settings. data is passed as a single unmanaged input, option is passed through
        /// unchanged, and the output is sized by the query-then-fill pattern.
        /// </summary>
        public static byte[] zuilhxxy(zhgfltna parameter, byte[] data, bool option)
        {
            IntPtr ptrParams = IntPtr.Zero;

            zhgfltnd.zcrlrlas CBA = new zhgfltnd.zcrlrlas();
            CBA.zvvtgbeb = (uint)Marshal.SizeOf(typeof(zhgfltnd.zcrlrlas));
            CBA.zvvtgbec = zhgfltnd.zhyafhdx;
            CBA.zvvtgbed = parameter.zddgyueo;

            // Holds 1 + n pointers. For example, with two zddgyuep entries in a 64-bit process it
            // takes 24 bytes, with zddgyueo at offset 0 and the entries at offsets 8 and 16.
            ptrParams = Marshal.AllocHGlobal((1 + parameter.zddgyuep.Length) * Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(ptrParams, parameter.zddgyueo);
            for (int i = 0; i < parameter.zddgyuep.Length; i++)
            {
                Marshal.WriteIntPtr(ptrParams, (IntPtr.Size * (i + 1)), parameter.zddgyuep[i]);
            }

            CBA.zvvtgbee.zgwbclgm = zhgfltnc.zphngrse(parameter.zddgyuer);
            CBA.zvvtgbee.zgwbclgn.zyoaffla = IntPtr.Zero;
            CBA.zvvtgbee.zgwbclgn.zyoaffkz = 0;

            IntPtr alg_ocid = ptrParams;
            // This count must match the number of pointers written above, including the leading
            // zddgyueo.
            CBA.zvvtgbeg = (uint)(1 + parameter.zddgyuep.Length);

            CBA.zvvtgbeh = alg_ocid;
            CBA.zvvtgbek = 0;
            CBA.zvvtgbel = IntPtr.Zero;
            CBA.zvvtgbem = 0;
            CBA.zvvtgben = IntPtr.Zero;

            IntPtr hashData = IntPtr.Zero;
            IntPtr ptrPara = IntPtr.Zero;
            uint parameterSize = 2;
            IntPtr chainPara = IntPtr.Zero;
            IntPtr pvParaPolicy = IntPtr.Zero;
            // Allocated before the try whatever zddgyueq is, and freed in the finally block in
            // both cases.
            IntPtr pszUsage = Marshal.StringToHGlobalAnsi(zhgfltnd.zhyafhfd);
            zhgfltnd.zcrlrlap pTsa = default;

            try
            {
                // zvvtgbek becomes 1 and zvvtgbel points at a zcrlrlaq that names pszUsage with
                // one entry, pvParaPolicy, which holds the CreateUsageBlob result. These blocks
                // stay allocated until the native calls below have run.
                if (parameter.zddgyueq)
                {
                    CBA.zvvtgbek = 1;

                    pTsa = CreateUsageBlob(pszUsage);
                    pvParaPolicy = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zhgfltnd.zcrlrlap)));
                    Marshal.StructureToPtr(pTsa, pvParaPolicy, false);

                    zhgfltnd.zcrlrlaq CAPO = new zhgfltnd.zcrlrlaq();
                    CAPO.zfvqcmaf = pszUsage;
                    CAPO.zfvqcmag = 1;
                    CAPO.zfvqcmah = pvParaPolicy;

                    chainPara = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zhgfltnd.zcrlrlaq)));
                    Marshal.StructureToPtr(CAPO, chainPara, false);

                    CBA.zvvtgbel = chainPara;
                }

                CBA.zvvtgbep = 0;
                CBA.zvvtgbei = 0;
                CBA.zvvtgbeo = 0;
                CBA.zvvtgbef = IntPtr.Zero;

                // A non-default zddgyues sets only the name zhyafhfc. RSA_SSA_PSS_WITH_PARAMETER
                // also attaches a two-byte parameter blob whose length is parameterSize.
                if (parameter.zddgyues != SignatureHashEncryptionType.Default)
                {
                    CBA.zvvtgbeq.zgwbclgm = zhgfltnd.zhyafhfc;

                    if (parameter.zddgyues == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                    {
                        byte[] parabytes = new byte[] { 0x30, 0x00 }; // SEQUENCE block
                        ptrPara = Marshal.AllocHGlobal((int)parameterSize + 1);
                        Marshal.Copy(parabytes, 0, ptrPara, (int)parameterSize);
                        CBA.zvvtgbeq.zgwbclgn.zyoaffkz = parameterSize;
                        CBA.zvvtgbeq.zgwbclgn.zyoaffla = ptrPara;
                    }
                }

                // The data is copied into unmanaged memory because zmnspkhy takes an array of
                // buffer pointers with a parallel array of lengths.
                hashData = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, hashData, data.Length);

                IntPtr[] hashDataPtrs = { hashData };
                uint[] hashDataLen = { (uint)data.Length };

                uint size = 0;

                // The first call, with a null output array, only sets size. The second writes into
                // an array of that size and may lower size, and the array is then trimmed to it.
                if (!zhgfltnd.zmnspkhy(ref CBA, option, 1, hashDataPtrs, hashDataLen, null, ref size))
                    throw new Win32Exception();

                byte[] timestampCerts = new byte[size];

                if (!zhgfltnd.zmnspkhy(ref CBA, option, 1, hashDataPtrs, hashDataLen, timestampCerts, ref size))
                    throw new Win32Exception();

                Array.Resize(ref timestampCerts, (int)size);
                return timestampCerts;
            }
            finally
            {
                // Frees each block only if it was allocated. pTsa.zehlvaqo is nonzero only after
                // CreateUsageBlob has returned, and freeing it releases the buffer that method
                // allocated.
                if (hashData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hashData);
                    hashData = IntPtr.Zero;
                }

                if (ptrParams != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrParams);
                    ptrParams = IntPtr.Zero;
                }

                if (ptrPara != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrPara);
                    ptrPara = IntPtr.Zero;
                }

                if (chainPara != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(chainPara);
                    chainPara = IntPtr.Zero;
                }

                if (pvParaPolicy != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pvParaPolicy);
                    pvParaPolicy = IntPtr.Zero;
                }

                if (pszUsage != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pszUsage);
                    pszUsage = IntPtr.Zero;
                }

                if (pTsa.zehlvaqo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pTsa.zehlvaqo);
                    pTsa.zehlvaqo = IntPtr.Zero;
                }
            }

        }
        #endregion
    }
}
