/*
 * Encrypts and signs byte arrays through native calls on zgbybykj, building the unmanaged
 * structures those calls read. zvhyhipc turns certificates into native handles and hands them to
 * zvhyhipd. zvhyhipd picks a path from the two enum arguments: an OAEP path (EncryptWithOaep,
 * which builds recipient records in BuildRecipientInfos with the padding from
 * CreateOaepPaddingInfo), or a single native encrypt call on a provider from AcquireProvider.
 * zvhyhipf signs data with a signer handle plus extra certificate handles and can add one
 * signing-time attribute made by EncodeSigningTime. Every unmanaged block is freed in a finally
 * block after the native work that reads it is done.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
using EASendMail;

internal class zgbybyke
{
    /// <summary>
    /// Parameter blobs for the three OAEP hash choices. CreateOaepPaddingInfo copies one of them
    /// into unmanaged memory, and its byte count becomes the blob length.
    /// </summary>
    private static byte[] Sha256OaepParameters = { 0x30, 0x2f, 0xa0, 0x0f, 0x30, 0x0d,
        0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0xa1, 0x1c, 0x30, 0x1a, 0x06,
        0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x08, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01,
        0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00};

    private static byte[] Sha384OaepParameters = { 0x30, 0x2f, 0xa0, 0x0f, 0x30, 0x0d,
        0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0xa1, 0x1c, 0x30, 0x1a, 0x06,
        0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x08, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01,
        0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00};

    private static byte[] Sha512OaepParameters = { 0x30, 0x2f, 0xa0, 0x0f, 0x30, 0x0d,
        0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0xa1, 0x1c, 0x30, 0x1a, 0x06,
        0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x08, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01,
        0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00};

    /// <summary>
    /// Returns a length and pointer pair that the caller owns and must free with
    /// Marshal.FreeHGlobal. EncryptWithOaep does this in its finally block.
    /// </summary>
    private static zgbybykj.ztdmupdk CreateOaepPaddingInfo(OaepHashAlgorithmType hashAlgorithm)
    {
        zgbybykj.ztdmupdk paddingInfo;
        paddingInfo = new zgbybykj.ztdmupdk();

        // A hash value with no case, such as SHA1, leaves the length at 0 and the pointer at
        // IntPtr.Zero. The caller's free step then skips it.
        switch (hashAlgorithm)
        {
            case OaepHashAlgorithmType.SHA256:
                {
                    paddingInfo.zetftkwg = (uint)(Sha256OaepParameters.Length);
                    // One byte more than the blob is allocated, but the recorded length is only
                    // the blob's own size.
                    paddingInfo.zetftkwh = Marshal.AllocHGlobal(Sha256OaepParameters.Length + 1);
                    Marshal.Copy(Sha256OaepParameters, 0, paddingInfo.zetftkwh, Sha256OaepParameters.Length);
                    break;
                }
            case OaepHashAlgorithmType.SHA384:
                {
                    paddingInfo.zetftkwg = (uint)(Sha384OaepParameters.Length);
                    paddingInfo.zetftkwh = Marshal.AllocHGlobal(Sha384OaepParameters.Length + 1);
                    Marshal.Copy(Sha384OaepParameters, 0, paddingInfo.zetftkwh, Sha384OaepParameters.Length);
                    break;
                }
            case OaepHashAlgorithmType.SHA512:
                {
                    paddingInfo.zetftkwg = (uint)(Sha512OaepParameters.Length);
                    paddingInfo.zetftkwh = Marshal.AllocHGlobal(Sha512OaepParameters.Length + 1);
                    Marshal.Copy(Sha512OaepParameters, 0, paddingInfo.zetftkwh, Sha512OaepParameters.Length);
                    break;
                }
        }

        return paddingInfo;
    }

    /// <summary>
    /// Returns a provider handle that the caller must release with zgbybykj.zaecclbi. Both encrypt
    /// paths release it in their finally blocks.
    /// </summary>
    private static IntPtr AcquireProvider(UInt32 providerType, string providerName)
    {
        // Tried in this order, and the first combination that succeeds wins. The zcodlgbt bit is
        // set in all four, and the zcodlgbq and zcodlgbr bits are added alone and then together.
        UInt32[] acquireFlags = new UInt32[]
        {
            zgbybykj.zcodlgbt,
            zgbybykj.zcodlgbt | zgbybykj.zcodlgbq,
            zgbybykj.zcodlgbt | zgbybykj.zcodlgbr,
            zgbybykj.zcodlgbt | zgbybykj.zcodlgbr | zgbybykj.zcodlgbq
        };
        String container = null;
        IntPtr provider = new IntPtr(0);
        int index = 0;

        while (index < acquireFlags.Length)
        {
            // The container is always null here, so only the provider type, the provider name and
            // the flags change between attempts.
            if (zgbybykj.zaecclbg(ref provider, container, providerName, providerType, acquireFlags[index]))
            {
                return provider;
            }

            ++index;
        }

        // Reached only after all four attempts fail. The parameterless Win32Exception picks up the
        // last native error, which comes from the fourth attempt.
        throw new Win32Exception();
    }

    /// <summary>
    /// Builds one contiguous array with one recipient record per certificate, in certificate order.
    /// Each record points to its own key-transport block. Both blocks for each certificate go into
    /// allocations at consecutive slots, so the caller must size it to twice the certificate count.
    /// The returned array, the allocations and paddingInfo.zetftkwh must all stay alive until the
    /// native encoding has finished.
    /// </summary>
    private static IntPtr BuildRecipientInfos(zgbybykj.ztdmuped[] certInfos, zgbybykj.ztdmupdk paddingInfo, IntPtr[] allocations)
    {
        IntPtr recipients;
        int certIndex = 0;
        int allocationIndex = 0;
        int recipientSize = Marshal.SizeOf(typeof(zgbybykj.ztdmupdy));
        // The array holds certInfos.Length records of recipientSize bytes each, plus one extra
        // byte. An empty certInfos still gets a one-byte block.
        recipients = Marshal.AllocHGlobal(recipientSize * certInfos.Length + 1);

        while (certIndex < certInfos.Length)
        {
            zgbybykj.ztdmuped certInfo = certInfos[certIndex];

            zgbybykj.ztdmupdy recipient;
            recipient = new zgbybykj.ztdmupdy();
            recipient.zuxmmcuc = zgbybykj.zcodlgdj;

            zgbybykj.ztdmupea keyTransport;
            keyTransport = new zgbybykj.ztdmupea();
            // The key-transport block starts with its own marshaled size.
            keyTransport.zdjwsrec = (uint)Marshal.SizeOf(typeof(zgbybykj.ztdmupea));
            keyTransport.zdjwsref = System.UIntPtr.Zero;
            keyTransport.zdjwsree = System.IntPtr.Zero;
            keyTransport.zdjwsreh.zpncikvw = zgbybykj.zcodlgdk;
            // Copies two length and pointer pairs out of the certificate info into the recipient
            // identifier. Only the pointers are copied, so the certificate context that owns that
            // memory must outlive the encoding.
            keyTransport.zdjwsreh.zpncikvx.zrfksuqn.zmqmlyun.zyislssy = certInfo.zmhxfepb.zyislssy;
            keyTransport.zdjwsreh.zpncikvx.zrfksuqn.zmqmlyun.zyislssz = certInfo.zmhxfepb.zyislssz;
            keyTransport.zdjwsreh.zpncikvx.zrfksuqn.zmqmlyuo.zyislssy = certInfo.zmhxfeoz.zyislssy;
            keyTransport.zdjwsreh.zpncikvx.zrfksuqn.zmqmlyuo.zyislssz = certInfo.zmhxfeoz.zyislssz;
            // Copies a three-field value from the certificate info's zmhxfepf.zlpipaog into
            // keyTransport.zdjwsreg.
            keyTransport.zdjwsreg.zmdurwam = certInfo.zmhxfepf.zlpipaog.zmdurwam;
            keyTransport.zdjwsreg.zmdurwan = certInfo.zmhxfepf.zlpipaog.zmdurwan;
            keyTransport.zdjwsreg.zmdurwao = certInfo.zmhxfepf.zlpipaog.zmdurwao;
            // Every recipient shares the same padding blob pointer, so it is freed once by the
            // caller, not once per recipient.
            keyTransport.zdjwsred.zrtqdopb = zgbybykj.zcodlgda;
            keyTransport.zdjwsred.zrtqdopc.zetftkwg = paddingInfo.zetftkwg;
            keyTransport.zdjwsred.zrtqdopc.zetftkwh = paddingInfo.zetftkwh;

            // This block is what the recipient's zuxmmcud.zkjcvfiv points at, so it is kept in
            // allocations instead of being freed inside the loop.
            IntPtr keyTransportPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zgbybykj.ztdmupea)) + 1);
            allocations[allocationIndex] = keyTransportPtr;
            ++allocationIndex;
            Marshal.StructureToPtr(keyTransport, keyTransportPtr, false);
            recipient.zuxmmcud.zkjcvfiv = keyTransportPtr;

            // The recipient is first marshaled into its own block and then copied byte for byte
            // into its slot in the array. That temporary block is also recorded in allocations.
            IntPtr recipientPtr = Marshal.AllocHGlobal(recipientSize + 1);
            allocations[allocationIndex] = recipientPtr;
            ++allocationIndex;
            Marshal.StructureToPtr(recipient, recipientPtr, false);

            byte[] recipientBytes = new byte[recipientSize];
            Marshal.Copy(recipientPtr, recipientBytes, 0, recipientBytes.Length);

            // Slot offset is recipientSize * certIndex. For example, if recipientSize were 16, the
            // third certificate (index 2) would start 32 bytes in.
            IntPtr target = new IntPtr(recipients.ToInt64() + recipientSize * certIndex);
            Marshal.Copy(recipientBytes, 0, target, recipientSize);

            ++certIndex;
        }

        return recipients;
    }

    /// <summary>
    /// Encrypts with the fixed provider pair zcodlgcb/zcodlgcc through the message calls, in this
    /// order: open the message, ask for the encoded size, feed all data in one final update, then
    /// read the encoded bytes.
    /// </summary>
    private static byte[] EncryptWithOaep(IntPtr[] certContexts, byte[] data, EncryptionAlgorithmType encryptionAlgorithm, OaepHashAlgorithmType hashAlgorithm)
    {
        UInt32 providerType = zgbybykj.zcodlgcb;
        string providerName = zgbybykj.zcodlgcc;
        IntPtr provider = IntPtr.Zero, message = IntPtr.Zero, encodeInfoPtr = IntPtr.Zero, encodedPtr = IntPtr.Zero, recipients = IntPtr.Zero;
        zgbybykj.ztdmupdk paddingInfo = CreateOaepPaddingInfo(hashAlgorithm);
        // Two slots per certificate, matching the two blocks BuildRecipientInfos allocates per
        // recipient. Unused slots stay IntPtr.Zero and are skipped when freeing.
        IntPtr[] allocations = new IntPtr[certContexts.Length * 2];

        try
        {
            provider = AcquireProvider(providerType, providerName);

            zgbybykj.ztdmupdx encodeInfo = new zgbybykj.ztdmupdx();
            encodeInfo.zjnthbpi = (uint)Marshal.SizeOf(typeof(zgbybykj.ztdmupdx));
            encodeInfo.zjnthbpj = provider;
            // The symmetric algorithm value comes from zgbybyki.zkfbswcu applied to the enum.
            encodeInfo.zjnthbpk.zrtqdopb = zgbybyki.zkfbswcu(encryptionAlgorithm);
            encodeInfo.zjnthbpm = (uint)certContexts.Length;

            zgbybykj.ztdmupec[] contexts = new zgbybykj.ztdmupec[certContexts.Length];
            zgbybykj.ztdmuped[] certInfos = new zgbybykj.ztdmuped[certContexts.Length];

            int index = 0;
            while (index < contexts.Length)
            {
                // Each handle is read as a context structure. Its zvgftfbc pointer is then read as
                // the certificate info that BuildRecipientInfos copies from.
                zgbybykj.ztdmupec context = (zgbybykj.ztdmupec)Marshal.PtrToStructure(certContexts[index], typeof(zgbybykj.ztdmupec));
                contexts[index] = context;
                zgbybykj.ztdmuped certInfo = (zgbybykj.ztdmuped)Marshal.PtrToStructure(context.zvgftfbc, typeof(zgbybykj.ztdmuped));
                certInfos[index] = certInfo;
                ++index;
            }

            recipients = BuildRecipientInfos(certInfos, paddingInfo, allocations);
            encodeInfo.zjnthbpo = recipients;

            encodeInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zgbybykj.ztdmupdx)) + 1);
            Marshal.StructureToPtr(encodeInfo, encodeInfoPtr, false);

            // A zero return means the open failed. Nothing after it runs, and the finally block
            // frees what was already built.
            if ((message = zgbybykj.zaecclag(zgbybykj.zcodlgby, 0, zgbybykj.zcodlgdi, encodeInfoPtr, IntPtr.Zero, IntPtr.Zero)) == IntPtr.Zero)
            {
                throw new Win32Exception();
            }

            UInt32 encodedLength = 0;
            // The size query uses the same encode info and the input length, and the result sizes
            // the output buffer. A zero result is treated as failure.
            if ((encodedLength = zgbybykj.zaecclah(zgbybykj.zcodlgby, 0, zgbybykj.zcodlgdi, encodeInfoPtr, IntPtr.Zero, (uint)data.Length)) == 0)
            {
                throw new Win32Exception();
            }

            // Passing true marks this single update as the final one, so the whole input must be
            // in data.
            if (!zgbybykj.zaecclai(message, data, (uint)data.Length, true))
            {
                throw new Win32Exception();
            }

            encodedPtr = Marshal.AllocHGlobal((int)encodedLength + 1);

            // On success, encodedLength is rewritten with the real size. The managed array below
            // is sized from that updated value, not from the earlier estimate.
            if (!zgbybykj.zaecclaj(message, zgbybykj.zcodlgdh, 0, encodedPtr, ref encodedLength))
            {
                throw new Win32Exception();
            }

            byte[] encoded = new byte[encodedLength];
            Marshal.Copy(encodedPtr, encoded, 0, encoded.Length);

            return encoded;
        }
        finally
        {
            // Frees the per-recipient blocks first, then the padding blob, the encode info, the
            // recipient array and the output buffer. After that it releases the provider and
            // closes the message if they were obtained.
            int i = 0;
            while (i < allocations.Length)
            {
                var blobPtr = allocations[i];
                if (blobPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(blobPtr);
                }

                ++i;
            }

            if (paddingInfo.zetftkwh != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(paddingInfo.zetftkwh);
                paddingInfo.zetftkwh = IntPtr.Zero;
            }

            if (encodeInfoPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(encodeInfoPtr);
                encodeInfoPtr = IntPtr.Zero;
            }

            if (recipients != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(recipients);
                recipients = IntPtr.Zero;
            }

            if (encodedPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(encodedPtr);
                encodedPtr = IntPtr.Zero;
            }

            // The provider is released before the message is closed.
            if (provider != IntPtr.Zero)
            {
                zgbybykj.zaecclbi(provider, 0);
            }

            if (message != IntPtr.Zero)
            {
                zgbybykj.zaecclak(message);
                message = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Uses each certificate's Handle as its native context, in array order, so recipients follow
    /// the order of certificates.
    /// </summary>
    public static byte[] zvhyhipc(System.Security.Cryptography.X509Certificates.X509Certificate2[] certificates, byte[] data, EncryptionAlgorithmType encryptionAlgorithm, OaepHashAlgorithmType hashAlgorithm)
    {
        int i = 0;
        var certPtrs = new IntPtr[certificates.Length];
        while (i < certificates.Length)
        {
            certPtrs[i] = certificates[i].Handle;
            ++i;
        }

        return zgbybyke.zvhyhipd(certPtrs, data, encryptionAlgorithm, hashAlgorithm);
    }

    /// <summary>
    /// Chooses a path by comparing enum values, which relies on the declared order of
    /// EncryptionAlgorithmType. For example, AES128 or above with SHA256 goes to EncryptWithOaep,
    /// while AES128 with SHA1 stays on the path below.
    /// </summary>
    public static byte[] zvhyhipd(IntPtr[] certContexts, byte[] data, EncryptionAlgorithmType encryptionAlgorithm, OaepHashAlgorithmType hashAlgorithm)
    {
        if (encryptionAlgorithm >= EncryptionAlgorithmType.AES128 && hashAlgorithm != OaepHashAlgorithmType.SHA1)
        {
            return EncryptWithOaep(certContexts, data, encryptionAlgorithm, hashAlgorithm);
        }

        // Default provider: type zcodlgbz with a null name. Algorithms at TripleDES or above
        // switch to the zcodlgcb/zcodlgcc pair.
        UInt32 providerType = zgbybykj.zcodlgbz;
        string providerName = null;
        string algorithmId = zgbybyki.zkfbswcu(encryptionAlgorithm);

        if (encryptionAlgorithm >= EncryptionAlgorithmType.TripleDES)
        {
            providerType = zgbybykj.zcodlgcb;
            providerName = zgbybykj.zcodlgcc;
        }

        IntPtr provider = IntPtr.Zero;
        try
        {
            provider = AcquireProvider(providerType, providerName);
            zgbybykj.ztdmupdt encryptParameters;
            encryptParameters = new zgbybykj.ztdmupdt();
            encryptParameters.zddjadsr = (uint)Marshal.SizeOf(typeof(zgbybykj.ztdmupdt));
            // The parameter block carries both flag bits, the provider and the algorithm
            // identifier from zgbybyki.zkfbswcu, with an empty algorithm parameter and zeroed
            // remaining fields.
            encryptParameters.zddjadss = zgbybykj.zcodlgbx | zgbybykj.zcodlgbw;
            encryptParameters.zddjadst = provider;
            encryptParameters.zddjadsu.zrtqdopb = algorithmId;
            encryptParameters.zddjadsu.zrtqdopc.zetftkwg = 0;
            encryptParameters.zddjadsu.zrtqdopc.zetftkwh = IntPtr.Zero;
            encryptParameters.zddjadsw = 0;
            encryptParameters.zddjadsx = 0;
            encryptParameters.zddjadsv = IntPtr.Zero;

            byte[] encrypted = null;
            UInt32 encryptedLength = 0;

            // The first call passes a null buffer, so it only reports the needed size in
            // encryptedLength.
            if (!zgbybykj.zaecclbf(ref encryptParameters, (UInt32)certContexts.Length, certContexts, data, (UInt32)data.Length, encrypted, ref encryptedLength))
            {
                throw new Win32Exception();
            }

            encrypted = new byte[encryptedLength];
            // The second call fills the buffer. encryptedLength may come back smaller than the
            // size first reported, and the array is trimmed to it.
            if (!zgbybykj.zaecclbf(ref encryptParameters, (UInt32)certContexts.Length, certContexts, data, (UInt32)data.Length, encrypted, ref encryptedLength))
            {
                throw new Win32Exception();
            }

            Array.Resize(ref encrypted, (int)encryptedLength);
            return encrypted;
        }
        finally
        {
            // The provider is released even when a native call threw.
            if (provider != IntPtr.Zero)
            {
                zgbybykj.zaecclbi(provider, 0);
            }
        }
    }

    /// <summary>
    /// Encodes the current UTC time as an 8-byte FILETIME through two calls: the first gets the
    /// size, the second fills a block of that size plus one byte. The returned length and pointer
    /// pair owns that block, and the caller must free zyislssz. structType is passed straight
    /// through as the structure type of the encoding call.
    /// </summary>
    private static zgbybykj.ztdmupdm EncodeSigningTime(IntPtr structType)
    {
        zgbybykj.ztdmupdm encodedTime = new zgbybykj.ztdmupdm();
        IntPtr fileTime = Marshal.AllocHGlobal(8);
        Marshal.WriteInt64(fileTime, System.DateTime.UtcNow.ToFileTime());

        try
        {
            UInt32 encodedLength = 0;
            if (!zgbybykj.zaecclbb(zgbybykj.zcodlgby, structType, fileTime, IntPtr.Zero, ref encodedLength))
            {
                throw new Win32Exception();
            }

            IntPtr encoded = Marshal.AllocHGlobal((int)encodedLength + 1);
            if (!zgbybykj.zaecclbb(zgbybykj.zcodlgby, structType, fileTime, encoded, ref encodedLength))
            {
                throw new Win32Exception();
            }

            // The length is the one reported by the second call.
            encodedTime.zyislssy = (int)encodedLength;
            encodedTime.zyislssz = encoded;
        }
        finally
        {
            Marshal.FreeHGlobal(fileTime);
        }

        return encodedTime;
    }

    /// <summary>
    /// Signs data with the signer handle zycqympg. When detached is true, that flag is passed to
    /// the native call. Hash and signature settings come from parameters.
    /// </summary>
    public static byte[] zvhyhipf(zgbybykg parameters, byte[] data, bool detached)
    {
        zgbybykj.ztdmupdp signParameters;
        signParameters = new zgbybykj.ztdmupdp();
        signParameters.zhialyrz = (uint)Marshal.SizeOf(typeof(zgbybykj.ztdmupdp));
        signParameters.zhialysa = zgbybykj.zcodlgby;
        signParameters.zhialysb = parameters.zycqympg;
        signParameters.zhialysc.zrtqdopb = zgbybyki.zkfbswcv(parameters.zycqympj);
        signParameters.zhialysc.zrtqdopc.zetftkwg = 0;
        signParameters.zhialysc.zrtqdopc.zetftkwh = IntPtr.Zero;
        // The certificate count is one more than zycqymph because the signer is placed first. For
        // example, two extra certificates give three pointers, at offsets 0, IntPtr.Size and 2 *
        // IntPtr.Size.
        signParameters.zhialyse = (uint)(parameters.zycqymph.Length + 1);

        IntPtr certificates = Marshal.AllocHGlobal((parameters.zycqymph.Length + 1) * Marshal.SizeOf(typeof(IntPtr)));
        Marshal.WriteIntPtr(certificates, parameters.zycqympg);
        int i = 0;
        while (i < parameters.zycqymph.Length)
        {
            Marshal.WriteIntPtr(certificates, IntPtr.Size * (i + 1), parameters.zycqymph[i]);
            ++i;
        }

        signParameters.zhialysf = certificates;
        signParameters.zhialysi = 0;
        signParameters.zhialysj = IntPtr.Zero;
        signParameters.zhialysk = 0;
        signParameters.zhialysl = IntPtr.Zero;

        IntPtr dataPtr = IntPtr.Zero, pssParameters = IntPtr.Zero;
        // Always 2, the size of the fixed parameter blob used for RSA_SSA_PSS_WITH_PARAMETER.
        UInt32 pssParametersLength = 2;
        IntPtr attributePtr = IntPtr.Zero, attributeValuePtr = IntPtr.Zero;
        // The zcodlgde string is used twice: as the structure type for EncodeSigningTime and as
        // the attribute identifier. It is freed only in the finally block.
        IntPtr signingTimeOid = Marshal.StringToHGlobalAnsi(zgbybykj.zcodlgde);
        zgbybykj.ztdmupdm signingTime;
        signingTime = new zgbybykj.ztdmupdm();

        try
        {
            // When zycqympi is set, one attribute holding one encoded value is attached. It points
            // to the signing-time blob from EncodeSigningTime.
            if (parameters.zycqympi)
            {
                signParameters.zhialysi = 1;
                signingTime = EncodeSigningTime(signingTimeOid);
                attributeValuePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zgbybykj.ztdmupdm)));
                Marshal.StructureToPtr(signingTime, attributeValuePtr, false);

                zgbybykj.ztdmupdn attribute = new zgbybykj.ztdmupdn();
                attribute.zifqwoxf = signingTimeOid;
                attribute.zifqwoxg = 1;
                attribute.zifqwoxh = attributeValuePtr;
                attributePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zgbybykj.ztdmupdn)));
                Marshal.StructureToPtr(attribute, attributePtr, false);

                signParameters.zhialysj = attributePtr;
            }

            signParameters.zhialysn = 0;
            signParameters.zhialysg = 0;
            signParameters.zhialysm = 0;
            signParameters.zhialysd = IntPtr.Zero;

            // Any choice other than RSA sets the signature algorithm to zcodlgdd. Only
            // RSA_SSA_PSS_WITH_PARAMETER also attaches the two-byte parameter blob, and other
            // non-RSA choices leave that parameter empty.
            if (parameters.zycqympk != SignatureHashEncryptionType.RSA)
            {
                signParameters.zhialyso.zrtqdopb = zgbybykj.zcodlgdd;
                if (parameters.zycqympk == SignatureHashEncryptionType.RSA_SSA_PSS_WITH_PARAMETER)
                {
                    byte[] pssParameterBytes = { 0x30, 0x00 };
                    pssParameters = Marshal.AllocHGlobal((int)pssParametersLength + 1);
                    Marshal.Copy(pssParameterBytes, 0, pssParameters, (int)pssParametersLength);
                    signParameters.zhialyso.zrtqdopc.zetftkwg = pssParametersLength;
                    signParameters.zhialyso.zrtqdopc.zetftkwh = pssParameters;
                }
            }

            // The data is copied to unmanaged memory and passed as a one-element pointer array
            // with a matching length array, so the native call sees exactly one input buffer.
            dataPtr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, dataPtr, data.Length);
            var dataPtrs = new IntPtr[] { dataPtr };
            var dataLengths = new UInt32[] { (uint)data.Length };
            byte[] signedData = null;
            UInt32 signedLength = 0;
            // Same size-then-fill pattern as the encrypt path: a null buffer first, then an array
            // of the reported size, trimmed to the length from the second call.
            if (!zgbybykj.zaecclbe(ref signParameters, detached, 1, dataPtrs, dataLengths, signedData, ref signedLength))
            {
                throw new Win32Exception();
            }

            signedData = new byte[signedLength];

            if (!zgbybykj.zaecclbe(ref signParameters, detached, 1, dataPtrs, dataLengths, signedData, ref signedLength))
            {
                throw new Win32Exception();
            }

            Array.Resize(ref signedData, (int)signedLength);
            return signedData;
        }
        finally
        {
            if (dataPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(dataPtr);
                dataPtr = IntPtr.Zero;
            }

            if (certificates != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(certificates);
                certificates = IntPtr.Zero;
            }

            if (pssParameters != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pssParameters);
                pssParameters = IntPtr.Zero;
            }

            if (attributePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(attributePtr);
                attributePtr = IntPtr.Zero;
            }

            if (attributeValuePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(attributeValuePtr);
                attributeValuePtr = IntPtr.Zero;
            }

            if (signingTimeOid != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(signingTimeOid);
                signingTimeOid = IntPtr.Zero;
            }

            // The encoded signing-time block is owned here, so it is freed after the signing
            // calls. When zycqympi was false, the pointer is still zero and this step is skipped.
            if (signingTime.zyislssz != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(signingTime.zyislssz);
                signingTime.zyislssz = IntPtr.Zero;
            }
        }
    }
}
