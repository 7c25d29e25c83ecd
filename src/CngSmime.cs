/*
 * Builds encrypted and signed messages from certificates by filling native structures in unmanaged
 * memory and passing them to zbbyqmnk calls. The public Encrypt overloads gather native
 * certificate handles. When an AES-range algorithm comes with an OAEP hash, they route through
 * EncryptWithOaep, which uses CreateOaepParameters and CreateRecipientInfos and streams the data
 * through an opened message handle. Otherwise a single encrypt call is made. Sign lays out the
 * certificate chain and an optional signing-time attribute from CreateSigningTimeBlob, then calls
 * the sign routine. Output sizes are always queried before buffers are filled, and every
 * allocation and provider handle is released in a finally block.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using EASendMail;

/// <summary>
/// Windows CngKey smime class
/// </summary>
internal class CngSmime
{
    /// <summary>
    /// OAEP parameter tables, one per supported hash, all of equal length. CreateOaepParameters
    /// copies the chosen table into unmanaged memory, and its bytes reach the native encoder
    /// unchanged.
    /// </summary>
    static byte[] OaepSha256Parameters = { 0x30, 0x2f, 0xa0, 0x0f, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0xa1, 0x1c, 0x30, 0x1a, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x08, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00 };
    static byte[] OaepSha384Parameters = { 0x30, 0x2f, 0xa0, 0x0f, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0xa1, 0x1c, 0x30, 0x1a, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x08, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00 };
    static byte[] OaepSha512Parameters = { 0x30, 0x2f, 0xa0, 0x0f, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0xa1, 0x1c, 0x30, 0x1a, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x08, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00 };

    /// <summary>
    /// Returns a length/pointer blob for the selected hash, and the caller owns zpofngpx and must
    /// free it with FreeHGlobal, as EncryptWithOaep's finally does. Any hash value other than the
    /// three cases leaves the blob at its default, zero length and IntPtr.Zero, so that free is
    /// skipped.
    /// </summary>
    private static zbbyqmnk.zsnouhrd CreateOaepParameters(OaepHashAlgorithmType hashAlgorithm)
    {
        zbbyqmnk.zsnouhrd blob = new zbbyqmnk.zsnouhrd();
        switch (hashAlgorithm)
        {
            case OaepHashAlgorithmType.SHA256:
                blob.zpofngpw = (uint)OaepSha256Parameters.Length;
                // One byte more is allocated than copied, but zpofngpw records only Length, so the
                // spare byte is never declared to the native side.
                IntPtr ptr = Marshal.AllocHGlobal(OaepSha256Parameters.Length + 1);
                Marshal.Copy(OaepSha256Parameters, 0, ptr, OaepSha256Parameters.Length);
                blob.zpofngpx = ptr;
                break;
            case OaepHashAlgorithmType.SHA384:
                blob.zpofngpw = (uint)OaepSha384Parameters.Length;
                ptr = Marshal.AllocHGlobal(OaepSha384Parameters.Length + 1);
                Marshal.Copy(OaepSha384Parameters, 0, ptr, OaepSha384Parameters.Length);
                blob.zpofngpx = ptr;
                break;
            case OaepHashAlgorithmType.SHA512:
                blob.zpofngpw = (uint)OaepSha512Parameters.Length;
                ptr = Marshal.AllocHGlobal(OaepSha512Parameters.Length + 1);
                Marshal.Copy(OaepSha512Parameters, 0, ptr, OaepSha512Parameters.Length);
                blob.zpofngpx = ptr;
                break;
        }
        return blob;
    }


    /// <summary>
    /// Tries the four flag combinations in array order and returns the first handle the acquire
    /// call produces; callers release it with zqochrsi(key, 0). If all four attempts fail, the
    /// Win32Exception picks up the last Win32 error, which comes from the final attempt.
    /// </summary>
    private static IntPtr AcquireProvider(uint providerType, string providerName)
    {
        // Order matters: the base flag alone, then with zndbsfok, then with zndbsfol, then with
        // both. Reordering changes which combination wins when several would succeed.
        uint[] flags = new uint[]{zbbyqmnk.zndbsfon, zbbyqmnk.zndbsfon | zbbyqmnk.zndbsfok, 
                zbbyqmnk.zndbsfon | zbbyqmnk.zndbsfol, zbbyqmnk.zndbsfon | zbbyqmnk.zndbsfol | zbbyqmnk.zndbsfok
                };

        IntPtr key = new IntPtr(0);
        for (int i=0; i < flags.Length; i++)
        {
            
            // key is passed by ref so the handle is written in place; after a failed attempt the
            // next iteration simply overwrites it.
            if (zbbyqmnk.zqochrsg(ref key, null, providerName, providerType, flags[i]) == true)
            {
                return key;
            }            
        }

        throw new Win32Exception();
    }

    /// <summary>
    /// Builds a contiguous unmanaged array of zsnouhrr entries, one per recipient, and returns its
    /// base pointer for the caller to free. Each entry points to its own separately allocated
    /// zsnouhrt. Every recipient adds two buffers at allocations[2k] and allocations[2k+1], so
    /// allocations must have at least 2 * recipients.Length slots; EncryptWithOaep sizes it exactly
    /// that way.
    /// </summary>
    private static IntPtr CreateRecipientInfos(zbbyqmnk.zsnouhrw[] recipients, zbbyqmnk.zsnouhrd oaepParameters, IntPtr[] allocations)
    {
        int blobStructSize = Marshal.SizeOf(typeof(zbbyqmnk.zsnouhrr));
        // For three recipients the array spans 3 * blobStructSize bytes (plus one spare), and
        // entry k starts k * blobStructSize bytes in.
        IntPtr ptrBlobs = Marshal.AllocHGlobal(blobStructSize * recipients.Length + 1);
        int index = 0;
        int offset = 0;
        foreach (zbbyqmnk.zsnouhrw sig in recipients)
        {
            zbbyqmnk.zsnouhrr blob = new zbbyqmnk.zsnouhrr();
            blob.zsgjuqrl = zbbyqmnk.zndbsfqd;
            zbbyqmnk.zsnouhrt content = new zbbyqmnk.zsnouhrt();
            content.zkunhhsq = (uint)Marshal.SizeOf(typeof(zbbyqmnk.zsnouhrt));
            content.zkunhhst = UIntPtr.Zero;
            content.zkunhhss = IntPtr.Zero;
            content.zkunhhsr.zaxseegv = zbbyqmnk.zndbsfpu;
            // Only the OAEP length and pointer are copied, not the bytes, so every recipient
            // shares the oaepParameters buffer; it must stay allocated until the message is
            // encoded, which is why EncryptWithOaep frees it only in its finally.
            content.zkunhhsr.zaxseegw.zpofngpw = oaepParameters.zpofngpw;
            content.zkunhhsr.zaxseegw.zpofngpx = oaepParameters.zpofngpx;
            // Recipient-specific fields come from the zsnouhrw read by EncryptWithOaep:
            // zuwdtoca.zkqdwrri fills zkunhhsu, while zuwdtobw and zuwdtobu fill the two blobs
            // under zkunhhsv, tagged zndbsfqe.
            content.zkunhhsu.zfkeuinm = sig.zuwdtoca.zkqdwrri.zfkeuinm;
            content.zkunhhsu.zfkeuinn = sig.zuwdtoca.zkqdwrri.zfkeuinn;
            content.zkunhhsu.zfkeuinl = sig.zuwdtoca.zkqdwrri.zfkeuinl;
            content.zkunhhsv.zdkryuii = zbbyqmnk.zndbsfqe;
            content.zkunhhsv.zdkryuij.zvfimsro.zymnxpjb.ztaxbinw = sig.zuwdtobw.ztaxbinw;
            content.zkunhhsv.zdkryuij.zvfimsro.zymnxpjb.ztaxbinx = sig.zuwdtobw.ztaxbinx;
            content.zkunhhsv.zdkryuij.zvfimsro.zymnxpjc.ztaxbinw = sig.zuwdtobu.ztaxbinw;
            content.zkunhhsv.zdkryuij.zvfimsro.zymnxpjc.ztaxbinx = sig.zuwdtobu.ztaxbinx;

            IntPtr ptrContent = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zbbyqmnk.zsnouhrt)) + 1);
            allocations[index] = ptrContent;
            index++;

            // fDeleteOld is false because the buffer is freshly allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(content, ptrContent, false);
            blob.zsgjuqrm.zghpjhlm = ptrContent;

            // StructureToPtr writes one struct at one address, so the entry is first marshaled
            // into its own buffer and its raw bytes then copied into the array slot at the
            // computed offset. This temporary buffer is recorded in allocations and freed by the
            // caller.
            IntPtr ptrBlob = Marshal.AllocHGlobal(blobStructSize + 1);
            allocations[index] = ptrBlob;
            index++;
            Marshal.StructureToPtr(blob, ptrBlob, false);

            byte[] blobBytes = new byte[blobStructSize];
            Marshal.Copy(ptrBlob, blobBytes, 0, blobBytes.Length);
            // Slot address is base + blobStructSize * offset; ToInt64 keeps the arithmetic in 64
            // bits.
            IntPtr ptrSig = new IntPtr(ptrBlobs.ToInt64() + blobStructSize * offset);
            Marshal.Copy(blobBytes, 0, ptrSig, blobStructSize);
            offset++;
        }

        return ptrBlobs;
    }


    /// <summary>
    /// Acquires the provider, reads each recipient's structures, builds the recipient infos, and
    /// marshals the algorithm struct. It then opens the message, queries the output size, feeds the
    /// data as the final block and reads the encoded content. The finally block releases every
    /// buffer, then the key and finally the message handle.
    /// </summary>
    private static byte[] EncryptWithOaep(IntPtr[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
    {
        #region cng_encrypt
        IntPtr msg = IntPtr.Zero;
        IntPtr ivb = IntPtr.Zero;
        IntPtr key = IntPtr.Zero;
        IntPtr paddingInfo = IntPtr.Zero;
        IntPtr recipientInfos = IntPtr.Zero;
        uint flags = zbbyqmnk.zndbsfov;
        string pszAlgID = zbbyqmnk.zndbsfow;
        zbbyqmnk.zsnouhrd oaepLabel = CreateOaepParameters(oaepHash);
        // Two slots per certificate match CreateRecipientInfos' two allocations per recipient; any
        // slot still IntPtr.Zero is skipped when freeing.
        IntPtr[] pEncryptionCertificatesNative = new IntPtr[certificates.Length * 2 ];
        try
        {
            key = AcquireProvider(flags, pszAlgID);

            zbbyqmnk.zsnouhrq encryptAlgo = new zbbyqmnk.zsnouhrq();

            encryptAlgo.zynmdeol = (uint)Marshal.SizeOf(typeof(zbbyqmnk.zsnouhrq));
            encryptAlgo.zynmdeom = key;
            encryptAlgo.zynmdeon.zaxseegv = zbbyqmnj.zidfpsks(algorithm);
            encryptAlgo.zynmdeop = (uint)certificates.Length;

            int index = 0;
            zbbyqmnk.zsnouhrv[] recipientsStruct = new zbbyqmnk.zsnouhrv[certificates.Length];
            zbbyqmnk.zsnouhrw[] encryptionCertStructs = new zbbyqmnk.zsnouhrw[certificates.Length];
            foreach (IntPtr pCert in certificates)
            {
                // Each certificate pointer is read as a zsnouhrv, and its zbujlklm pointer is
                // followed to a zsnouhrw; these managed copies feed CreateRecipientInfos.
                zbbyqmnk.zsnouhrv recipientStruct = (zbbyqmnk.zsnouhrv)Marshal.PtrToStructure(pCert, typeof(zbbyqmnk.zsnouhrv));
                zbbyqmnk.zsnouhrw certStruct = (zbbyqmnk.zsnouhrw)Marshal.PtrToStructure(recipientStruct.zbujlklm, typeof(zbbyqmnk.zsnouhrw));
                recipientsStruct[index] = recipientStruct;
                encryptionCertStructs[index] = certStruct;
                index++;
            }

            recipientInfos = CreateRecipientInfos(encryptionCertStructs, oaepLabel, pEncryptionCertificatesNative);
            encryptAlgo.zynmdeor = recipientInfos;

            // The algorithm struct, holding the key and the recipient-info array pointer, is
            // marshaled to unmanaged memory because both the open call and the size query take its
            // address.
            paddingInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zbbyqmnk.zsnouhrq)) + 1);
            Marshal.StructureToPtr(encryptAlgo, paddingInfo, false);

            msg = zbbyqmnk.zqochrrg(zbbyqmnk.zndbsfos, 0, zbbyqmnk.zndbsfqc, paddingInfo, IntPtr.Zero, IntPtr.Zero);
            if (msg == IntPtr.Zero)
            {
                throw new Win32Exception();
            }


            // The size is computed from the same parameters and the data length before any data is
            // passed; a result of 0 is treated as failure.
            uint cbResult = zbbyqmnk.zqochrrh(zbbyqmnk.zndbsfos, 0, zbbyqmnk.zndbsfqc,
                paddingInfo, IntPtr.Zero, (uint)data.Length);
            if (cbResult == 0)
            {
                throw new Win32Exception();
            }

            // true marks this buffer as final, so the whole payload goes in one call.
            if (zbbyqmnk.zqochrri(msg, data, (uint)data.Length, true) == false)
            {
                throw new Win32Exception();
            }


            ivb = Marshal.AllocHGlobal((int)cbResult + 1);
            // cbResult goes in as the buffer capacity and comes back as the bytes written;
            // pbOutput is sized from the updated value, so only written bytes are returned.
            if (zbbyqmnk.zqochrrj(msg, zbbyqmnk.zndbsfqb, 0, ivb, ref cbResult) == false)
            {
                throw new Win32Exception();
            }                     

            byte[] pbOutput = new byte[cbResult];
            Marshal.Copy(ivb, pbOutput, 0, pbOutput.Length);
            return pbOutput;
        }
        finally
        {
            // Frees the per-recipient content and entry buffers that CreateRecipientInfos
            // recorded.
            for (int i = 0; i < pEncryptionCertificatesNative.Length; i++)
            {
                if (pEncryptionCertificatesNative[i] != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pEncryptionCertificatesNative[i]);
                }
            }

            if (oaepLabel.zpofngpx != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(oaepLabel.zpofngpx);
                oaepLabel.zpofngpx = IntPtr.Zero;
            }

            if (paddingInfo != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(paddingInfo);
                paddingInfo = IntPtr.Zero;
            }

            if (recipientInfos != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(recipientInfos);
                recipientInfos = IntPtr.Zero;
            }

            if (ivb != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ivb);
                ivb = IntPtr.Zero;
            }

            if (key != IntPtr.Zero)
            {
                zbbyqmnk.zqochrsi(key, 0);
            }


            // The message handle is closed last, after the buffers it was built from have been
            // freed.
            if (msg != IntPtr.Zero)
            {
                zbbyqmnk.zqochrrk(msg);
                msg = IntPtr.Zero;
            }
        }
        #endregion
    }

    /// <summary>
    /// Encrypt with CNG library
    /// </summary>
    /// <param name="certificates">Cert array</param>
    /// <param name="data">data to be encrypted</param>
    /// <param name="algorithm">Algorithm type</param>
    /// <param name="oaepHash">Hash algorithm type</param>
    /// <returns>Encrypted Data</returns>
    public static byte[] Encrypt(X509Certificate2[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
    {
        // Handle values stay owned by the X509Certificate2 objects, so those objects must not be
        // disposed until this call returns.
        IntPtr[] pEncryptionCertificates = new IntPtr[certificates.Length];
        for (int i = 0; i < certificates.Length; i++)
        {
            pEncryptionCertificates[i] = certificates[i].Handle;
        }

        return Encrypt(pEncryptionCertificates, data, algorithm, oaepHash);
    }

    /// <summary>
    /// Encrypt with CNG library
    /// </summary>
    /// <param name="certificates">Cert pointer array</param>
    /// <param name="data">data to be encrypted</param>
    /// <param name="algorithm">Algorithm type</param>
    /// <param name="oaepHash">Hash algorithm type</param>
    /// <returns>Encrypted data</returns>
    public static byte[] Encrypt(IntPtr[] certificates, byte[] data, EncryptionAlgorithmType algorithm, OaepHashAlgorithmType oaepHash)
    {
        // The OAEP path is taken only when algorithm is at or above aes128cbc in enum order and a
        // hash is given. An algorithm below aes128cbc with SHA256 falls through to the direct path
        // and ignores the hash.
        if (algorithm >= EncryptionAlgorithmType.aes128cbc)
        {
            if (oaepHash != OaepHashAlgorithmType.none)
            {
                return EncryptWithOaep(certificates, data, algorithm, oaepHash);
            }
        }

        #region cng_encrypt
        // Defaults are flags zndbsfot and a null provider name. Algorithms at or above rc2cbc in
        // enum order switch to zndbsfov and zndbsfow, the same pair EncryptWithOaep uses.
        uint flags = zbbyqmnk.zndbsfot;
        string pszAlgID = null;
        string algorithmOid = zbbyqmnj.zidfpsks(algorithm);
        if (algorithm >= EncryptionAlgorithmType.rc2cbc)
        {
            flags = zbbyqmnk.zndbsfov;
            pszAlgID = zbbyqmnk.zndbsfow;
        }

        zbbyqmnk.zsnouhrm paddingInfo = new zbbyqmnk.zsnouhrm();

        IntPtr key = IntPtr.Zero;
        try
        {
            key = AcquireProvider(flags, pszAlgID);

            paddingInfo.znmkagdr = (uint)Marshal.SizeOf(typeof(zbbyqmnk.zsnouhrm));
            // Flags combine zndbsfor and zndbsfoq, and the algorithm parameters are left empty
            // (length 0, null pointer).
            paddingInfo.znmkagds = zbbyqmnk.zndbsfor | zbbyqmnk.zndbsfoq;
            paddingInfo.znmkagdt = key;
            paddingInfo.znmkagdu.zaxseegv = algorithmOid;
            paddingInfo.znmkagdu.zaxseegw.zpofngpw = 0;
            paddingInfo.znmkagdu.zaxseegw.zpofngpx = IntPtr.Zero;
            paddingInfo.znmkagdw = 0;
            paddingInfo.znmkagdx = 0;
            paddingInfo.znmkagdv = IntPtr.Zero;

            byte[] returnBytes = null;
            uint outputLength = 0;

            // The first call, with returnBytes null, only reports outputLength. The second writes
            // into the sized buffer, and Array.Resize trims it to the length that call reports.
            if (zbbyqmnk.zqochrsf(ref paddingInfo, (uint)certificates.Length, certificates, data, (uint)data.Length, returnBytes, ref outputLength) == false)
            {
                throw new Win32Exception();
            }

            returnBytes = new byte[outputLength];
            if (zbbyqmnk.zqochrsf(ref paddingInfo, (uint)certificates.Length, certificates, data, (uint)data.Length, returnBytes, ref outputLength) == false)
            {
                throw new Win32Exception();
            }
            Array.Resize(ref returnBytes, (int)outputLength);
            return returnBytes;
        }
        finally
        {
            if (key != IntPtr.Zero)
            {
                zbbyqmnk.zqochrsi(key, 0);
            }
        }
        #endregion
    }

    /// <summary>
    /// Generate file time block
    /// </summary>
    /// <param name="oid">Attribute object identifier</param>
    /// <returns>Encoded current time</returns>
    private static zbbyqmnk.zsnouhrf CreateSigningTimeBlob(IntPtr oid)
    {
        // The encoded bytes at ptStrTime outlive this call: the caller owns ztaxbinx and must free
        // it, as Sign's finally does. Only the 8-byte time buffer is freed here.
        zbbyqmnk.zsnouhrf fileTime = new zbbyqmnk.zsnouhrf();
        IntPtr ptfileTime64 = Marshal.AllocHGlobal(8);
        DateTime dt = DateTime.UtcNow;
        // ToFileTime yields a Windows file time, a 64-bit count of 100-nanosecond intervals,
        // written as exactly the 8 bytes allocated above.
        Marshal.WriteInt64(ptfileTime64, dt.ToFileTime());
        try
        {
            uint pcbData = 0;
            // The first pass with a null output buffer only sets pcbData. The second encodes into
            // a buffer of that size, and the final pcbData is stored in ztaxbinw.
            if (zbbyqmnk.zqochrsb(zbbyqmnk.zndbsfos, oid, ptfileTime64, IntPtr.Zero, ref pcbData) == false)
            {
                throw new Win32Exception();                
            }

            IntPtr ptStrTime = Marshal.AllocHGlobal((int)pcbData + 1);
            if (zbbyqmnk.zqochrsb(zbbyqmnk.zndbsfos, oid, ptfileTime64, ptStrTime, ref pcbData) == false)
            {
                throw new Win32Exception();                
            }

            fileTime.ztaxbinw = (int)pcbData;
            fileTime.ztaxbinx = ptStrTime;
            return fileTime;
        }
        finally
        {
            Marshal.FreeHGlobal(ptfileTime64);
        }
        
    }

    /// <summary>
    /// Sign the specified data with CngKey library
    /// </summary>
    /// <param name="signer">signer</param>
    /// <param name="data">The data to be signed</param>
    /// <param name="detached">Whether the signature is detached</param>
    /// <returns>CMS signed data</returns>
    public static byte[] Sign(zbbyqmnh signer, byte[] data, bool detached)
    {
        // Slot 0 is reserved for the signer certificate zxmervvt, written further down; chain
        // certificates from zxmervvu fill slots 1..n. Two chain entries give three slots, 24 bytes
        // on a 64-bit process, and zkljyrvs becomes 3.
        IntPtr ptrCertChain = Marshal.AllocHGlobal(
            (1 + signer.zxmervvu.Length) * Marshal.SizeOf(typeof(IntPtr)));
        for (int i = 0; i < signer.zxmervvu.Length; i++)
        {            
            Marshal.WriteIntPtr(ptrCertChain, IntPtr.Size * ( i + 1 ), signer.zxmervvu[i]); 
        }

        zbbyqmnk.zsnouhri pParaSign = new zbbyqmnk.zsnouhri();
        // SizeOf on the instance gives the marshaled size the native side checks.
        pParaSign.zkljyrvn = (uint)Marshal.SizeOf(pParaSign);
        pParaSign.zkljyrvo = zbbyqmnk.zndbsfos; 
        pParaSign.zkljyrvp = signer.zxmervvt;                                          
        pParaSign.zkljyrvq.zaxseegv = zbbyqmnj.zidfpskt(signer.zxmervvw);
        pParaSign.zkljyrvq.zaxseegw.zpofngpw = 0;
        pParaSign.zkljyrvq.zaxseegw.zpofngpx = IntPtr.Zero;
        pParaSign.zkljyrvs = (uint)(1 + signer.zxmervvu.Length);

        Marshal.WriteIntPtr(ptrCertChain, signer.zxmervvt);
        
        pParaSign.zkljyrvt = ptrCertChain;
        pParaSign.zkljyrvu = 0;
        pParaSign.zkljyrvv = IntPtr.Zero;
        pParaSign.zkljyrvw = 0;
        pParaSign.zkljyrvx = IntPtr.Zero;
        pParaSign.zkljyrvy = 0;
        pParaSign.zkljyrvz = IntPtr.Zero;

        IntPtr ptrCertInfo = IntPtr.Zero;
        // This initial 2 is overwritten with 0 before the first sign call.
        uint cbData = 2;
        IntPtr ptrTBS = IntPtr.Zero;
        IntPtr ptrContent = IntPtr.Zero;
        // The zndbsfpy OID is marshaled as a null-terminated ANSI string. The same pointer serves
        // both for encoding in CreateSigningTimeBlob and as the attribute identifier, and it is
        // freed in finally.
        IntPtr oidSigningTime = Marshal.StringToHGlobalAnsi(zbbyqmnk.zndbsfpy);

        zbbyqmnk.zsnouhrf timestamp = new zbbyqmnk.zsnouhrf();
        IntPtr ptrMessage = IntPtr.Zero;
        try
        {
            // Add time stamp attributes
            if (signer.zxmervvv)
            {
                // A signing-time attribute is added only when zxmervvv is set; otherwise zkljyrvw
                // stays 0 and zkljyrvx stays IntPtr.Zero as set above.
                pParaSign.zkljyrvw = 1;      // No. of attributes in the authorised attribute table.
                zbbyqmnk.zsnouhrg signTime = new zbbyqmnk.zsnouhrg();
                signTime.zvrmdqhr = 1;      // One value. 
                // Add the time attribute value
                timestamp = CreateSigningTimeBlob(oidSigningTime);
                // The attribute refers to its value blob by pointer, so the blob struct gets its
                // own buffer. ptrTBS and the encoded time it points to are freed separately.
                ptrTBS = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zbbyqmnk.zsnouhrf)));
                Marshal.StructureToPtr(timestamp, ptrTBS, false);
                signTime.zvrmdqhs = ptrTBS;   // Attribute value pointer. 
                signTime.zvrmdqhq = oidSigningTime;   // szOID_RSA_signingTime         
                ptrCertInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zbbyqmnk.zsnouhrg)));
                Marshal.StructureToPtr(signTime, ptrCertInfo, false);
                pParaSign.zkljyrvx = ptrCertInfo;
            }


            pParaSign.zkljyrwb = 0;
            pParaSign.zkljyrvu = 0;
            pParaSign.zkljyrwa = 0;
            pParaSign.zkljyrvr = IntPtr.Zero;

            // Any type other than RSA sets zkljyrwc to zndbsfpx. Only RSA_SSA_PSS_WITH_PARAMETER
            // also attaches a parameter buffer; the others leave it empty.
            if (signer.zxmervvx != SignatureHashEncryptionType.RSA)
            {
                pParaSign.zkljyrwc.zaxseegv = zbbyqmnk.zndbsfpx;

                if (signer.zxmervvx == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                {
                    byte[] parameters = new byte[] { 0x30, 0x0 };
                    // Three bytes are allocated, but the declared length is 2.
                    ptrContent = Marshal.AllocHGlobal(2 + 1);
                    Marshal.Copy(parameters, 0, ptrContent, 2);

                    pParaSign.zkljyrwc.zaxseegw.zpofngpw = 2;
                    pParaSign.zkljyrwc.zaxseegw.zpofngpx = ptrContent;

                }
            }

            // The data is copied to unmanaged memory and passed as one-element pointer and length
            // arrays with a count of 1.
            ptrMessage = Marshal.AllocHGlobal(data.Length);

            IntPtr[] ppbToBeSigned = new IntPtr[] { ptrMessage };
            uint[] pcbToBeSigned = new uint[] { (uint)data.Length };

            Marshal.Copy(data, 0, ptrMessage, data.Length);

            byte[] pbOutput = null;
            cbData = 0;

            // This is the same two-pass pattern as Encrypt: the first call sizes the output, the
            // second fills it. detached is passed through unchanged.
            if (zbbyqmnk.zqochrse(ref pParaSign, detached, 1, ppbToBeSigned, pcbToBeSigned, pbOutput, ref cbData) == false)
            {
                throw new Win32Exception();
            }

            pbOutput = new byte[cbData];
            if (zbbyqmnk.zqochrse(ref pParaSign, detached, 1, ppbToBeSigned, pcbToBeSigned, pbOutput, ref cbData) == false)
            {
                throw new Win32Exception();
            }

            Array.Resize(ref pbOutput, (int)cbData);
            return pbOutput;
        }
        finally
        {
            // Each free is guarded by a zero check, so a failure before an allocation skips that
            // buffer; this includes the encoded time that CreateSigningTimeBlob left to the
            // caller.
            if (ptrMessage != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrMessage);
                ptrMessage = IntPtr.Zero;
            }

            if (ptrCertChain != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrCertChain);
                ptrCertChain = IntPtr.Zero;
            }

            if (ptrCertInfo != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrCertInfo);
                ptrCertInfo = IntPtr.Zero;
            }

            if (ptrTBS != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrTBS);
                ptrTBS = IntPtr.Zero;
            }

            if (ptrContent != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptrContent);
                ptrContent = IntPtr.Zero;
            }

            if (oidSigningTime != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(oidSigningTime);
                oidSigningTime = IntPtr.Zero;
            }

            if (timestamp.ztaxbinx != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(timestamp.ztaxbinx);
                timestamp.ztaxbinx = IntPtr.Zero;
            }
        }
    }
}
