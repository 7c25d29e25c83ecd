/*
 * Encrypts a byte array for one or more certificate handles, and signs a byte array with a
 * signer's certificate list, by filling zdtyiwbh structures in unmanaged memory and passing them
 * to zdtyiwbh calls. Encrypt turns certificates into handles for EncryptMessage, which sends AES
 * types hashed with SHA256, SHA384 or SHA512 to EncryptOaep and encodes every other case with one
 * call made twice. EncryptOaep takes a parameter block from GetOaepParameters, a provider from
 * AcquireContext and a recipient array from CreateRecipientInfos, then encodes step by step. Sign
 * builds the certificate pointer array and an optional time attribute from EncodeSigningTime.
 * Output sizes are learned from a sizing call before the buffer is filled, and EncryptOaep and
 * Sign free the helpers' allocations in their finally blocks.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography;
using EASendMail;

class CmsMessage
{
    /// <summary>
    /// Fixed parameter tables, one per supported hash type, copied to unmanaged memory by
    /// GetOaepParameters; each is 49 bytes long, so the length field it sets is 49.
    /// </summary>
    private static byte[] OidSHA256 =   new byte[] { 0x30, 0x2f, 0xA0, 0x0f, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0xA1, 0x1c, 0x30, 0x1a, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00 };
    private static byte[] OidSHA384 =   new byte[] { 0x30, 0x2f, 0xA0, 0x0f, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0xA1, 0x1c, 0x30, 0x1a, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00 };
    private static byte[] OidSHA512 =   new byte[] { 0x30, 0x2f, 0xA0, 0x0f, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0xA1, 0x1c, 0x30, 0x1a, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x08, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00 };

    /// <summary>
    /// Returns a zdtyiwbh.zriyljay whose zxpkwgkd holds the table length and whose zxpkwgke points
    /// to a new unmanaged copy of the matching table; for any other hash value both stay zero. The
    /// caller owns the copy and must free zxpkwgke, as EncryptOaep does.
    /// </summary>
    private static zdtyiwbh.zriyljay GetOaepParameters(OaepHashAlgorithmType hashAlgorithm)
    {
        zdtyiwbh.zriyljay r = new zdtyiwbh.zriyljay();
        switch (hashAlgorithm)
        {
            case OaepHashAlgorithmType.SHA256:
                r.zxpkwgkd = (uint)OidSHA256.Length;
                r.zxpkwgke = Marshal.AllocHGlobal(OidSHA256.Length + 1);
                Marshal.Copy(OidSHA256, 0, r.zxpkwgke, OidSHA256.Length);

                break;
            case OaepHashAlgorithmType.SHA384:
                r.zxpkwgkd = (uint)OidSHA384.Length;
                r.zxpkwgke = Marshal.AllocHGlobal(OidSHA384.Length + 1);
                Marshal.Copy(OidSHA384, 0, r.zxpkwgke, OidSHA384.Length);

                break;
            case OaepHashAlgorithmType.SHA512:
                r.zxpkwgkd = (uint)OidSHA512.Length;
                r.zxpkwgke = Marshal.AllocHGlobal(OidSHA512.Length + 1);
                Marshal.Copy(OidSHA512, 0, r.zxpkwgke, OidSHA512.Length);

                break;
        }
        return r;
    }
    /// <summary>
    /// Returns the first handle zjufnpck produces across the four flag values, tried in order; if
    /// all four fail, the Win32Exception carries the last Win32 error of the final attempt. Callers
    /// release the handle with zjufnpcm.
    /// </summary>
    private static IntPtr AcquireContext(uint provType, string provName)
    {
        IntPtr r = new System.IntPtr();
        // Order: zvnyorpl alone, then with zvnyorpi, then with zvnyorpj, then with both; e.g. if
        // only the third attempt succeeds the loop returns at i == 2.
        uint[] provtypes = new uint[] { zdtyiwbh.zvnyorpl, zdtyiwbh.zvnyorpl | zdtyiwbh.zvnyorpi, zdtyiwbh.zvnyorpl | zdtyiwbh.zvnyorpj, zdtyiwbh.zvnyorpl | zdtyiwbh.zvnyorpj | zdtyiwbh.zvnyorpi };

        for (int i = 0; i < provtypes.Length; i++)
        {
            if (zdtyiwbh.zjufnpck(ref r, null, provName, provType, provtypes[i]))
                return r;
        }

        throw new System.ComponentModel.Win32Exception();
    }
    /// <summary>
    /// Builds one contiguous unmanaged array of zriyljbm entries, one per recipient, and returns it
    /// for the caller to free. Each recipient adds two blocks to memhandles, at slots 2i and 2i+1,
    /// so memhandles needs twice as many slots as blobs and must stay allocated until the native
    /// call reading the array is done.
    /// </summary>
    private static IntPtr CreateRecipientInfos(zdtyiwbh.zriyljbr[] blobs, zdtyiwbh.zriyljay oid, IntPtr[] memhandles)
    {
        // n is the marshalled size of one entry; entry i lands at byte offset n * i, e.g. the
        // third recipient (i == 2) starts 2n bytes into r.
        int n = Marshal.SizeOf(typeof(zdtyiwbh.zriyljbm));
        IntPtr r = Marshal.AllocHGlobal(n * blobs.Length + 1);
        int handleIndex = 0;

        for (int i = 0; i < blobs.Length; i++)
        {
            var enveloped = blobs[i];
            var singleRecipientBlob = new zdtyiwbh.zriyljbm();
            // The entry kind is zvnyorrb, and its zbxpepdi.zmgrgdxz field later receives the
            // pointer to this recipient's zriyljbo.
            singleRecipientBlob.zbxpepdh = zdtyiwbh.zvnyorrb;

            var singleRecipientInfo = new zdtyiwbh.zriyljbo();
            singleRecipientInfo.zdaxfiaj.zvsrpnhc = zdtyiwbh.zvnyorrc;
            // These length and pointer pairs are copied by value from zffjqstk and zffjqsti, so
            // the new structure points into the certificate's own data, which must stay valid
            // until encoding ends.
            singleRecipientInfo.zdaxfiaj.zvsrpnhd.zmmmmues.zeveiqyd.zfgcioek = enveloped.zffjqstk.zfgcioek;
            singleRecipientInfo.zdaxfiaj.zvsrpnhd.zmmmmues.zeveiqyd.zfgcioel = enveloped.zffjqstk.zfgcioel;
            singleRecipientInfo.zdaxfiaj.zvsrpnhd.zmmmmues.zeveiqye.zfgcioek = enveloped.zffjqsti.zfgcioek;
            singleRecipientInfo.zdaxfiaj.zvsrpnhd.zmmmmues.zeveiqye.zfgcioel = enveloped.zffjqsti.zfgcioel;
            singleRecipientInfo.zdaxfiai.zhqmsthc = enveloped.zffjqsto.zolgftpy.zhqmsthc;
            singleRecipientInfo.zdaxfiai.zhqmsthd = enveloped.zffjqsto.zolgftpy.zhqmsthd;
            singleRecipientInfo.zdaxfiai.zhqmsthe = enveloped.zffjqsto.zolgftpy.zhqmsthe;
            // The algorithm is zvnyorqs and its parameters reuse oid's pointer without a copy, so
            // oid.zxpkwgke must outlive the encoding; EncryptOaep frees it only in its finally
            // block.
            singleRecipientInfo.zdaxfiaf.zluisftn = zdtyiwbh.zvnyorqs;
            singleRecipientInfo.zdaxfiaf.zluisfto.zxpkwgkd = oid.zxpkwgkd;
            singleRecipientInfo.zdaxfiaf.zluisfto.zxpkwgke = oid.zxpkwgke;
            singleRecipientInfo.zdaxfiag = IntPtr.Zero;
            singleRecipientInfo.zdaxfiah = UIntPtr.Zero;
            singleRecipientInfo.zdaxfiae = (uint)Marshal.SizeOf(typeof(zdtyiwbh.zriyljbo));

            IntPtr pSingleRecipientInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zdtyiwbh.zriyljbo)) + 1);
            memhandles[handleIndex++] = pSingleRecipientInfo;
            // fDeleteOld is false because the freshly allocated block holds no earlier structure
            // to release.
            Marshal.StructureToPtr(singleRecipientInfo, pSingleRecipientInfo, false);
            singleRecipientBlob.zbxpepdi.zmgrgdxz = pSingleRecipientInfo;

            // The entry is marshalled into its own block and then byte-copied into slot i of r;
            // recording that block in memhandles lets it be freed with the rest.
            IntPtr pSingleRecipientBlob = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zdtyiwbh.zriyljbm)) + 1);
            memhandles[handleIndex++] = pSingleRecipientBlob;
            Marshal.StructureToPtr(singleRecipientBlob, pSingleRecipientBlob, false);

            var singleRecipientBlobBytes = new byte[n];
            Marshal.Copy(pSingleRecipientBlob, singleRecipientBlobBytes, 0, singleRecipientBlobBytes.Length);

            IntPtr pNewBlob = new IntPtr(r.ToInt64() + n * i);

            Marshal.Copy(singleRecipientBlobBytes, 0, pNewBlob, n);
        }

        return r;
    }

    /// <summary>
    /// Encodes contentbytes for every handle in certhandles with the OAEP parameters for hashalg:
    /// open with zjufnpbk, size with zjufnpbl, feed all content as the final chunk with zjufnpbm,
    /// then read the result with zjufnpbn. Any failed step throws a Win32Exception.
    /// </summary>
    private static byte[] EncryptOaep(IntPtr[] certhandles, byte[] contentbytes, EncryptionAlgorithmType encType, OaepHashAlgorithmType hashalg)
    {
        IntPtr enveloped = IntPtr.Zero, provinfo = IntPtr.Zero, mcu = IntPtr.Zero, enc = IntPtr.Zero, recipientInfos = IntPtr.Zero;
        zdtyiwbh.zriyljay oid = GetOaepParameters(hashalg); // OAEP parameters of the hashing algorithm
        var cmhandles = new IntPtr[certhandles.Length * 2]; // two allocations per recipient

        try
        {
            uint encryptedBlobByteLen = 0;
            uint provtype = zdtyiwbh.zvnyorpt;
            string provider = zdtyiwbh.zvnyorpu;
            enveloped = AcquireContext(provtype, provider);

            // msg records its own marshalled size, the provider handle, the content algorithm and
            // the recipient count; zvjwaawr is set once the recipient array exists.
            var msg = new zdtyiwbh.zriyljbl();
            msg.zvjwaawl = (uint)Marshal.SizeOf(typeof(zdtyiwbh.zriyljbl));
            msg.zvjwaawm = enveloped;
            msg.zvjwaawn.zluisftn = zdtyiwbg.zfvchsem(encType); // OID of the encryption algorithm
            msg.zvjwaawp = (uint)certhandles.Length;
            var blobs = new zdtyiwbh.zriyljbq[certhandles.Length];
            int i = 0;
            zdtyiwbh.zriyljbq blob;
            zdtyiwbh.zriyljbr temp;
            var enrolleds = new zdtyiwbh.zriyljbr[certhandles.Length];

            for (i = 0; i < blobs.Length; i++)
            {
                // Each certificate handle is read as a zriyljbq, and its zauxlwwt pointer is then
                // read as the zriyljbr that CreateRecipientInfos takes its values from.
                blob = (zdtyiwbh.zriyljbq)Marshal.PtrToStructure(certhandles[i], typeof(zdtyiwbh.zriyljbq));
                blobs[i] = blob;
            }

            for (i = 0; i < blobs.Length; i++)
            {
                temp = (zdtyiwbh.zriyljbr)Marshal.PtrToStructure(blobs[i].zauxlwwt, typeof(zdtyiwbh.zriyljbr));

                enrolleds[i] = temp;
                
            }

            // The recipient array itself is not added to cmhandles; it is released separately in
            // the finally block.
            recipientInfos = CreateRecipientInfos(enrolleds, oid, cmhandles);
            msg.zvjwaawr = recipientInfos;


            // The message structure is marshalled because zjufnpbk and zjufnpbl take it by
            // pointer; mcu stays allocated until the finally block.
            mcu = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zdtyiwbh.zriyljbl)) + 1);

            Marshal.StructureToPtr(msg, mcu, false);

            enc = zdtyiwbh.zjufnpbk(zdtyiwbh.zvnyorpq, 0, zdtyiwbh.zvnyorra, mcu, IntPtr.Zero, IntPtr.Zero);
            
            if (enc == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception();

            // zjufnpbl returns the expected output length for contentbytes.Length input bytes, and
            // a result of zero counts as failure.
            if ((encryptedBlobByteLen = zdtyiwbh.zjufnpbl(zdtyiwbh.zvnyorpq, 0, zdtyiwbh.zvnyorra, mcu, IntPtr.Zero, (uint)contentbytes.Length)) == 0)
                throw new System.ComponentModel.Win32Exception();

            // The whole content goes in one call with the final flag set, so no more data can be
            // added to enc.
            if (!zdtyiwbh.zjufnpbm(enc, contentbytes, (uint)contentbytes.Length, true))
                throw new System.ComponentModel.Win32Exception();

            provinfo = Marshal.AllocHGlobal((int)encryptedBlobByteLen + 1);
            // zjufnpbn copies the encoded bytes into provinfo and rewrites encryptedBlobByteLen
            // with the count written, which sizes ret.
            if (!zdtyiwbh.zjufnpbn(enc, zdtyiwbh.zvnyorqz, 0, provinfo, ref encryptedBlobByteLen))
                throw new System.ComponentModel.Win32Exception();

            byte[] ret = new byte[encryptedBlobByteLen];
            Marshal.Copy(provinfo, ret, 0, ret.Length);
            return ret;
        }
        finally
        {
            // cleanup
            for (int i = 0; i < cmhandles.Length; i++)
            {
                // Slots still zero, e.g. when a throw came before CreateRecipientInfos, are
                // skipped.
                if (cmhandles[i] != IntPtr.Zero)
                    Marshal.FreeHGlobal(cmhandles[i]);
            }

            if (oid.zxpkwgke != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(oid.zxpkwgke);
                oid.zxpkwgke = IntPtr.Zero;
            }

            if (mcu != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(mcu);
                mcu = IntPtr.Zero;
            }

            if (recipientInfos != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(recipientInfos);
                recipientInfos = IntPtr.Zero;
            }

            if (provinfo != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(provinfo);
                provinfo = IntPtr.Zero;
            }

            // zjufnpcm releases the AcquireContext handle; zjufnpbo below closes the handle from
            // zjufnpbk.
            if (enveloped != IntPtr.Zero)
            {
                zdtyiwbh.zjufnpcm(enveloped, 0);
            }

            if (enc != IntPtr.Zero)
            {
                zdtyiwbh.zjufnpbo(enc);
                enc = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Only each certificate's raw Handle is passed on, so the certificates must not be disposed
    /// before the call returns.
    /// </summary>
    public static byte[] Encrypt(X509Certificate2[] certs, byte[] contentbytes, EncryptionAlgorithmType encType, OaepHashAlgorithmType hashalg)
    {
        var certhandles = new IntPtr[certs.Length];
        for(int i = 0; i < certs.Length; i++)
            certhandles[i] = certs[i].Handle;

        return EncryptMessage(certhandles, contentbytes, encType, hashalg);
    }

    /// <summary>
    /// Returns the encoded output for the native certificate handles in certs; e.g. AES_128 with
    /// SHA256 goes to EncryptOaep, while AES_128 with any other hash value continues below.
    /// </summary>
    public static byte[] EncryptMessage(IntPtr[] certs, byte[] contentbytes, EncryptionAlgorithmType encType, OaepHashAlgorithmType hashalg)
    {
        // Only AES types with a SHA256, SHA384 or SHA512 hash take the OAEP path, which builds
        // recipient infos by hand; every other combination goes through the single-call encrypt
        // below.
        if (encType >= EncryptionAlgorithmType.EncryptionAlgorithm_AES_128 && (hashalg == OaepHashAlgorithmType.SHA256 || hashalg == OaepHashAlgorithmType.SHA384 || hashalg == OaepHashAlgorithmType.SHA512))
        { 
            return EncryptOaep(certs, contentbytes, encType, hashalg);
        }

        // The provider type is zvnyorpr with no name unless encType is at or above
        // EncryptionAlgorithm_RSA_OAEP in the enum order, which selects the zvnyorpt and zvnyorpu
        // pair EncryptOaep also uses.
        uint provType = zdtyiwbh.zvnyorpr;
        string provName = null;

        if (encType >= EncryptionAlgorithmType.EncryptionAlgorithm_RSA_OAEP)
        {
            provType = zdtyiwbh.zvnyorpt;
            provName = zdtyiwbh.zvnyorpu;
        }

        IntPtr provhandle = IntPtr.Zero;

        try
        {
            provhandle = AcquireContext(provType, provName);

            zdtyiwbh.zriyljbh msg;
            msg = new zdtyiwbh.zriyljbh();

            msg.zvmvbyhf = (uint)Marshal.SizeOf(typeof(zdtyiwbh.zriyljbh));
            msg.zvmvbyhh = provhandle;
            msg.zvmvbyhi.zluisftn = zdtyiwbg.zfvchsem(encType); // OID of enc type
            msg.zvmvbyhi.zluisfto.zxpkwgkd = 0; // no opts
            msg.zvmvbyhi.zluisfto.zxpkwgke = IntPtr.Zero;

            msg.zvmvbyhj = IntPtr.Zero; // no aux info
            // zvmvbyhg receives zvnyorpp combined with zvnyorpo; the remaining count fields are
            // zero.
            msg.zvmvbyhg = zdtyiwbh.zvnyorpp | zdtyiwbh.zvnyorpo;
            msg.zvmvbyhk = 0;
            msg.zvmvbyhl = 0;

            uint encryptedBlobByteLen = 0;
            byte[] ret;

            // need to obtain encrypted byte blob so call twice to get the right length
            if (!zdtyiwbh.zjufnpcj(ref msg, (uint)certs.Length, certs, contentbytes, (uint)contentbytes.Length, null, ref encryptedBlobByteLen))
                throw new System.ComponentModel.Win32Exception();

            // The first call only filled encryptedBlobByteLen, which sizes the real output buffer.
            ret = new byte[encryptedBlobByteLen];

            // The length is passed by ref again and may come back smaller than the first estimate;
            // ret is trimmed to it before it is returned.
            if (!zdtyiwbh.zjufnpcj(ref msg, (uint)certs.Length, certs, contentbytes, (uint)contentbytes.Length, ret, ref encryptedBlobByteLen))
                throw new System.ComponentModel.Win32Exception();

            Array.Resize(ref ret, (int)encryptedBlobByteLen);
            return ret;
        }
        finally
        {
            // Runs on success and on a throw; provhandle stays zero if AcquireContext itself
            // failed.
            if (provhandle != IntPtr.Zero)
                zdtyiwbh.zjufnpcm(provhandle, 0);
        }
    }

    /// <summary>
    /// Writes the current UTC time as a 64-bit file time into an 8-byte block and has zjufnpcf
    /// encode it, first to get the length and then into a buffer of that size. The returned
    /// zriyljba holds the length in zfgcioek and the buffer in zfgcioel; that buffer is not freed
    /// here, and Sign frees it.
    /// </summary>
    private static zdtyiwbh.zriyljba EncodeSigningTime(IntPtr certhandle)
    {
        IntPtr currTimePtr = Marshal.AllocHGlobal(8);
        Marshal.WriteInt64(currTimePtr, DateTime.UtcNow.ToFileTime());
        try
        {
            uint chainlen = 0;

            // Call it two-time:
            // 1st time: get the length of the encoded time
            // 2nd time: get the encoded time
            if (!zdtyiwbh.zjufnpcf(zdtyiwbh.zvnyorpq, certhandle, currTimePtr, IntPtr.Zero, ref chainlen))
                throw new System.ComponentModel.Win32Exception();
            
            IntPtr mydatabuff = Marshal.AllocHGlobal((int)chainlen+1);

            if (!zdtyiwbh.zjufnpcf(zdtyiwbh.zvnyorpq, certhandle, currTimePtr, mydatabuff, ref chainlen))
                throw new System.ComponentModel.Win32Exception();

            zdtyiwbh.zriyljba ret;
            ret = new zdtyiwbh.zriyljba();
            ret.zfgcioek = (int)chainlen;
            ret.zfgcioel = mydatabuff;

            return ret;
        }
        finally
        {
            Marshal.FreeHGlobal(currTimePtr);
        }
    }
    /// <summary>
    /// Signs contenttobesigned for signer, passing defdetached straight to zjufnpci. The
    /// certificate list, optional time attribute, optional parameter block and a copy of the
    /// content live in unmanaged memory until the finally block frees them.
    /// </summary>
    public static byte[] Sign(zdtyiwbe signer, byte[] contenttobesigned, bool defdetached)
    {
        IntPtr certPtrs = IntPtr.Zero, timeBlobPtr = IntPtr.Zero, unmanagedArray = IntPtr.Zero;

        var si = new zdtyiwbh.zriyljbb();
        var signPara = new zdtyiwbh.zriyljbd();

        // zkatcbot comes first and each zkatcbou entry follows; e.g. with two zkatcbou entries
        // there are three pointers at offsets 0, IntPtr.Size and 2 * IntPtr.Size, and zwlvyhju is
        // 3.
        certPtrs = Marshal.AllocHGlobal((1 + signer.zkatcbou.Length) * Marshal.SizeOf(typeof(IntPtr)));
        Marshal.WriteIntPtr(certPtrs, signer.zkatcbot);
        signPara.zwlvyhju = (uint)(1 + signer.zkatcbou.Length);
        signPara.zwlvyhjv = certPtrs;
            
        for (var i = 0; i < signer.zkatcbou.Length; i++)
        {
            Marshal.WriteIntPtr(certPtrs, IntPtr.Size * (i + 1), signer.zkatcbou[i]);
        }

        // The hash algorithm comes from zfvchsen applied to zkatcbow, with no parameters; zwlvyhjr
        // also gets zkatcbot.
        signPara.zwlvyhjs.zluisftn = zdtyiwbg.zfvchsen(signer.zkatcbow);
        signPara.zwlvyhjs.zluisfto.zxpkwgkd = 0;
        signPara.zwlvyhjs.zluisfto.zxpkwgke = IntPtr.Zero;
        signPara.zwlvyhjp = (uint)Marshal.SizeOf(typeof(zdtyiwbh.zriyljbd));
        signPara.zwlvyhjq = zdtyiwbh.zvnyorpq;
        signPara.zwlvyhjr = signer.zkatcbot;
        signPara.zwlvyhjy = 0;
        signPara.zwlvyhjz = IntPtr.Zero;
        signPara.zwlvyhka = 0;
        signPara.zwlvyhkb = IntPtr.Zero;
            
        var curtime = IntPtr.Zero;
        // bytelen is the size of the two-byte parameter block used only for
        // RSA_SSA_PSS_WITH_PARAMETER.
        var bytelen = (uint)(2);
        var authidentref = IntPtr.Zero;
        // Allocated before the try, so the finally block frees it even when no time attribute is
        // added.
        var timeOidPtr = Marshal.StringToHGlobalAnsi(zdtyiwbh.zvnyorqw);
        zdtyiwbh.zriyljba timeBlob = new zdtyiwbh.zriyljba();
        try
        {
            // With zkatcbov set, one attribute is added: si points at the identifier, has a value
            // count of 1 and points at the marshalled time blob, and zwlvyhjz points at si's
            // unmanaged copy.
            if (signer.zkatcbov == true)
            {
                signPara.zwlvyhjy = 1;
                si = new zdtyiwbh.zriyljbb();
                si.zfvmifhc = timeOidPtr;
                si.zfvmifhd = 1;
                timeBlob = EncodeSigningTime(timeOidPtr);
                timeBlobPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zdtyiwbh.zriyljba)));
                Marshal.StructureToPtr(timeBlob, timeBlobPtr, false);
                si.zfvmifhe = timeBlobPtr;
                curtime = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zdtyiwbh.zriyljbb)));
                Marshal.StructureToPtr(si, curtime, false);
                signPara.zwlvyhjz = curtime;
            }

            signPara.zwlvyhkd = 0;
            signPara.zwlvyhjw = 0;
            signPara.zwlvyhkc = 0;
            signPara.zwlvyhjt = IntPtr.Zero;
                
                
            // Any type other than RSA_SSA_PKCS1 sets the algorithm zvnyorqv; only
            // RSA_SSA_PSS_WITH_PARAMETER also attaches the two-byte block, other types leave its
            // length and pointer at zero.
            if (signer.zkatcbox != SignatureHashEncryptionType.RSA_SSA_PKCS1)
            {
                signPara.zwlvyhke.zluisftn = zdtyiwbh.zvnyorqv;
                if (signer.zkatcbox == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                {
                    var pssParams = new byte[] { 0x30, 0x00 };
                    authidentref = Marshal.AllocHGlobal((int)bytelen + 1);
                    Marshal.Copy(pssParams, 0, authidentref, (int)bytelen);
                    signPara.zwlvyhke.zluisfto.zxpkwgkd = bytelen;
                    signPara.zwlvyhke.zluisfto.zxpkwgke = authidentref;
                }
            }
            // zjufnpci takes arrays of content pointers and lengths, so the single content buffer
            // is copied out and passed as one-element arrays.
            unmanagedArray = Marshal.AllocHGlobal(contenttobesigned.Length);
            Marshal.Copy(contenttobesigned, 0, unmanagedArray, contenttobesigned.Length);
            IntPtr[] contentPtrs = new System.IntPtr[] { unmanagedArray };
            uint[] contentLengths = new uint[] { (uint)contenttobesigned.Length };
            uint signedLen = 0;
               
            // A null output buffer makes zjufnpci report only the size in signedLen; the second
            // call fills result and may lower signedLen, so result is trimmed to it.
            if (zdtyiwbh.zjufnpci(ref signPara, defdetached, 1, contentPtrs, contentLengths, null, ref signedLen))
            {
                var result = new byte[signedLen];
                if (!zdtyiwbh.zjufnpci(ref signPara, defdetached, 1, contentPtrs, contentLengths, result, ref signedLen))
                    throw new System.ComponentModel.Win32Exception();

                Array.Resize(ref result, (int)signedLen);
                return result;
            }
            else
                throw new System.ComponentModel.Win32Exception();
        }
        finally
        {
            // Each block is freed only if it was allocated, so this also covers a throw partway
            // through setup.
            if (unmanagedArray != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(unmanagedArray);
                unmanagedArray = IntPtr.Zero;
            }
            if (certPtrs != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(certPtrs);
                certPtrs = IntPtr.Zero;
            }
            if (authidentref != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(authidentref);
                authidentref = IntPtr.Zero;
            }
            if (curtime != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(curtime);
                curtime = IntPtr.Zero;
            }
            if (timeBlobPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(timeBlobPtr);
                timeBlobPtr = IntPtr.Zero;
            }
            if (timeOidPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(timeOidPtr);
                timeOidPtr = IntPtr.Zero;
            }
            // The encoded time buffer from EncodeSigningTime is owned here; it stays zero when
            // zkatcbov is false.
            if (timeBlob.zfgcioel != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(timeBlob.zfgcioel);
                timeBlob.zfgcioel = IntPtr.Zero;
            }
        }
    }
}
