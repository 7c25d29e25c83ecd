/*
 * Declares Windows CryptoAPI (crypt32, advapi32) and DNS API (Dnsapi) imports, together with the
 * flag values and structures that mirror the native layouts they read and write. Callers fill
 * these structs, pass them to the imports, and free any handle or context they get back with the
 * matching close, free or release import. EncodeObject wraps CryptEncodeObject's two-call pattern:
 * it asks for the size, allocates, encodes, then copies the bytes into a managed array. DNS
 * records get two explicit layouts, one for 4-byte and one for 8-byte pointers. All state is
 * static and read-only after type initialization.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BRAROLIO.EASendMail
{
    /// <summary>
    /// All members are static. The nested structs without StructLayout use the default sequential
    /// layout and ANSI CharSet, so their field order must match the native structure exactly;
    /// reordering fields changes what native code reads.
    /// </summary>
    internal class NativeMethods
    {
        public static readonly uint CertInfoSubjectFlag = 0x00000007;
        public static readonly uint ProvRsaFull = 0x00000001;
        public static readonly uint HpHashVal = 0x00000002;
        /// <summary>
        /// These key-set flags are distinct single bits (0x8, 0x20, 0x1000), so OR-ing them in a
        /// flags argument keeps each one recoverable.
        /// </summary>
        public static readonly uint CryptNewKeyset = 0x00000008;
        public static readonly uint CryptMachineKeyset = 0x00000020;
        public static readonly uint CryptUserKeyset = 0x00001000;
        public static readonly uint CryptVerifyContext = 0xF0000000;
        public static readonly uint AtKeyExchange = 0x00000001;
        public static readonly uint AtSignature = 0x00000002;
        public static readonly uint X509AsnEncoding = 0x00000001;
        public static readonly uint Pkcs7AsnEncoding = 0x00010000;
        /// <summary>
        /// Equals X509AsnEncoding | Pkcs7AsnEncoding: 0x00000001 | 0x00010000 = 0x00010001.
        /// EncodeObject passes it as the encoding type.
        /// </summary>
        public static readonly uint MessageEncoding = 0x00010001;
        public static readonly uint CryptAcquireCacheFlag = 0x00000001;
        /// <summary>
        /// Computed by a static call when the class is first initialized. If that call throws, the
        /// first use of any NativeMethods member fails with a TypeInitializationException.
        /// </summary>
        public static readonly String ProviderName = wcymdtx.zgnkpfjh(36952);
        public static readonly uint ProvRsaAes = 0x00000018;
        public static readonly String AesProviderName = wcymdtx.zgnkpfjh(36877);
        public static readonly uint CertFindAny = 0x00000000;
        public static readonly uint CertFindSubjectStr = 0x00080007;
        public static readonly uint CertFindSha1Hash = 0x00010000;
        public static readonly uint CertFindSubjectName = 0x00020007;
        /// <summary>
        /// This value is an int while the other flags are uint, so combining it with them needs a
        /// cast.
        /// </summary>
        public static readonly int CertStoreOpenExistingFlag = 0x00004000;
        public static readonly uint CertStoreReadOnlyFlag = 0x00008000;
        public static readonly uint CertKeyProvInfoPropId = 0x00000002;
        public static readonly uint Pkcs12IncludeExtendedProperties = 0x00000010;
        public static readonly uint CryptNotFound = 0x80092004;
        /// <summary>
        /// The unchecked wrapper changes nothing here, because both literals already fit in a uint.
        /// These are the algorithm identifiers that CryptCreateHash's algId expects.
        /// </summary>
        public static readonly uint CalgSha256 = unchecked(0x0000800C);
        public static readonly uint CalgMd5 = unchecked(0x00008003);
        /// <summary>
        /// Like ProviderName, these strings are produced during type initialization. They suit the
        /// string ObjId of CryptAlgorithmIdentifier and MaskGenAlgorithm.
        /// </summary>
        public static readonly String ObjectId1 = wcymdtx.zgnkpfjh(37876);
        public static readonly String ObjectId2 = wcymdtx.zgnkpfjh(37035);
        public static readonly String ObjectId3 = wcymdtx.zgnkpfjh(37048);
        public static readonly String ObjectId4 = wcymdtx.zgnkpfjh(36939);
        public static readonly String ObjectId5 = wcymdtx.zgnkpfjh(38652);
        public static readonly String ObjectId6 = wcymdtx.zgnkpfjh(38529);
        public static readonly String ObjectId7 = wcymdtx.zgnkpfjh(36995);
        public static readonly String ObjectId8 = wcymdtx.zgnkpfjh(37524);
        public static readonly String ObjectId9 = wcymdtx.zgnkpfjh(37537);
        public static readonly String ObjectId10 = wcymdtx.zgnkpfjh(37555);
        public static readonly String ObjectId11 = wcymdtx.zgnkpfjh(36919);
        public static readonly String ObjectId12 = wcymdtx.zgnkpfjh(37824);
        public static readonly String ObjectId13 = wcymdtx.zgnkpfjh(37865);
        public static readonly String ObjectId14 = wcymdtx.zgnkpfjh(37761);
        public static readonly String ObjectId15 = wcymdtx.zgnkpfjh(37804);
        public static readonly String ObjectId16 = wcymdtx.zgnkpfjh(37727);
        public static readonly String ObjectId17 = wcymdtx.zgnkpfjh(37468);
        /// <summary>
        /// The structType argument of CryptEncodeObject and CryptDecodeObject accepts either a
        /// pointer to an OID string or a small predefined integer. Wrapping the integer in an
        /// IntPtr passes it in the pointer-typed parameter.
        /// </summary>
        public static readonly IntPtr RsaSsaPssParametersType = new IntPtr(75);
        public static readonly IntPtr RsaesOaepParametersType = new IntPtr(76);
        /// <summary>
        /// Message types for the messageType argument of CryptMsgOpenToEncode.
        /// CmsgKeyTransRecipient is the value for RecipientEncodeInfo.RecipientChoice.
        /// </summary>
        public static readonly uint CmsgSigned = 0x00000002;
        public static readonly uint CmsgEnveloped = 0x000000003;
        public static readonly uint CmsgData = 0x000000001;
        public static readonly uint CmsgKeyTransRecipient = 0x00000001;

        #region import dll function

        /// <summary>
        /// Returns a message handle, or zero on failure with the last error set. A non-zero handle
        /// must be released with CryptMsgClose.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptMsgOpenToEncode", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CryptMsgOpenToEncode(uint encodingType, uint flags, uint messageType, IntPtr encodeInfo, IntPtr innerContentObjId, IntPtr streamInfo);

        /// <summary>
        /// Gives the byte count to allocate before the encoded message is read back. A zero return
        /// signals failure.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptMsgCalculateEncodedLength", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern uint CryptMsgCalculateEncodedLength(uint encodingType, uint flags, uint messageType, IntPtr encodeInfo, IntPtr innerContentObjId, uint dataLength);

        /// <summary>
        /// Data may be supplied in several calls; only the last one passes final as true.
        /// </summary>
        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgUpdate", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptMsgUpdate(IntPtr message, byte[] data, uint dataLength, bool final);

        /// <summary>
        /// Called first with data as IntPtr.Zero, it writes the needed size to dataLength. A second
        /// call with a buffer of that size fills it.
        /// </summary>
        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgGetParam", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptMsgGetParam(IntPtr message, uint paramType, uint index, IntPtr data, ref uint dataLength);

        [DllImport("Crypt32.dll", EntryPoint = "CryptMsgClose", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptMsgClose(IntPtr message);

        /// <summary>
        /// The password is a raw pointer to a Unicode string. The returned store handle is closed
        /// with CertCloseStore.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr PFXImportCertStore(ref CryptDataBlob pfx, IntPtr password, uint flags);

        [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertCloseStore(IntPtr store, uint flags);

        [DllImport("crypt32.dll", EntryPoint = "CertCreateCertificateContext", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertCreateCertificateContext(uint encodingType, IntPtr certEncoded, uint certEncodedLength);

        /// <summary>
        /// Enumerates matches: a non-zero previousContext continues after that certificate and is
        /// freed by the call. A zero return with last error equal to CryptNotFound means no further
        /// match.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertFindCertificateInStore(IntPtr store, uint encodingType, uint findFlags, uint findType, IntPtr findPara, IntPtr previousContext);

        /// <summary>
        /// Overload that marshals the blob by pointer, as the native find parameter expects; it fits
        /// find types whose parameter is a blob.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertFindCertificateInStore(IntPtr store, uint encodingType, uint findFlags, uint findType, in CryptDataBlob findPara, IntPtr previousContext);

        [DllImport("crypt32.dll", EntryPoint = "CertFindChainInStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertFindChainInStore(IntPtr store, uint encodingType, uint findFlags, uint findType, IntPtr findPara, IntPtr previousChainContext);

        [DllImport("crypt32.dll", EntryPoint = "CertCompareCertificate", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertCompareCertificate(uint encodingType, IntPtr certInfo1, IntPtr certInfo2);

        /// <summary>
        /// Releases one reference on a context returned by a find, create, duplicate or issuer
        /// lookup.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertFreeCertificateContext(IntPtr certContext);


        /// <summary>
        /// Adds a reference and returns the same context. Each duplicate needs its own
        /// CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertDuplicateCertificateContext(IntPtr certContext);

        [DllImport("crypt32.dll", EntryPoint = "CertDuplicateStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertDuplicateStore(IntPtr store);

        [DllImport("crypt32.dll", EntryPoint = "CertOpenStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertOpenStore(IntPtr storeProvider, uint encodingType, IntPtr cryptProv, uint flags, IntPtr para);

        [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertGetCertificateContextProperty(IntPtr certContext, uint propId, IntPtr data, ref uint dataLength);

        /// <summary>
        /// The store name is passed as a raw pointer, so the caller must marshal it as a Unicode
        /// string and keep it alive for the call.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertOpenSystemStoreW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CertOpenSystemStore(IntPtr cryptProv, IntPtr subsystemProtocol);

        [DllImport("crypt32.dll", EntryPoint = "CertGetIssuerCertificateFromStore", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertGetIssuerCertificateFromStore(IntPtr store, IntPtr subjectContext, IntPtr previousIssuerContext, ref uint flags);

        /// <summary>
        /// keySpec receives AtKeyExchange or AtSignature. callerFreeProv is a pointer to a BOOL
        /// that tells whether the returned provider must be released by the caller.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptAcquireCertificatePrivateKey(IntPtr certContext, uint flags, IntPtr reserved, ref IntPtr cryptProv, ref uint keySpec, IntPtr callerFreeProv);

        [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptEncodeObject(uint encodingType, IntPtr structType, IntPtr structInfo, IntPtr encoded, ref uint encodedLength);

        [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptDecodeObject(uint encodingType, IntPtr structType, IntPtr encoded, uint encodedLength, uint flags, IntPtr structInfo, ref uint structInfoLength);

        /// <summary>
        /// resultLength and the return value count characters, including the terminator. Calling
        /// with resultLength 0 returns the size needed.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CertNameToStrW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint CertNameToStr(uint encodingType, IntPtr name, uint strType, IntPtr result, uint resultLength);

        /// <summary>
        /// With signedBlob null, only signedBlobLength is written. The [In, Out] attribute copies
        /// the filled array back on the second call.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptSignMessage", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptSignMessage(ref CryptSignMessagePara signPara, bool detachedSignature, uint toBeSignedCount, IntPtr[] toBeSigned, uint[] toBeSignedLengths, [In, Out] byte[] signedBlob, ref uint signedBlobLength);

        [DllImport("crypt32.dll", EntryPoint = "CryptEncryptMessage", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptEncryptMessage(ref CryptEncryptMessagePara encryptPara, uint recipientCount, IntPtr[] recipientCerts, byte[] toBeEncrypted, uint toBeEncryptedLength, [In, Out] byte[] encryptedBlob, ref uint encryptedBlobLength);

        /// <summary>
        /// This variant marshals its strings as ANSI. The W variants either take raw pointers or,
        /// as below, marshal strings as UTF-16.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool CryptAcquireContextA(ref IntPtr cryptProv, String container, String provider, uint provType, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CryptAcquireContextW(ref IntPtr cryptProv, IntPtr container, IntPtr provider, uint provType, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptReleaseContext(IntPtr cryptProv, uint flags);

        /// <summary>
        /// Hashing runs in this order: create with CalgSha256 or CalgMd5, feed CryptHashData, read
        /// the value with CryptGetHashParam(HpHashVal) or sign it with CryptSignHash, then
        /// CryptDestroyHash.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptCreateHash(IntPtr cryptProv, uint algId, IntPtr key, uint flags, ref IntPtr hash);

        [DllImport("advapi32.dll", EntryPoint = "CryptHashData", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptHashData(IntPtr hash, IntPtr data, uint dataLength, uint flags);

        /// <summary>
        /// The byte[] overload lets the marshaler pin the array, so no manual allocation is needed.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptHashData", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptHashData(IntPtr hash, byte[] data, uint dataLength, uint flags);

        /// <summary>
        /// With signature as IntPtr.Zero, it only reports the length needed in signatureLength.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptSignHash", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptSignHash(IntPtr hash, uint keySpec, IntPtr description, uint flags, IntPtr signature, ref uint signatureLength);

        [DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptDestroyHash(IntPtr hash);

        [DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptGetHashParam(IntPtr hash, uint param, byte[] data, ref uint dataLength, uint flags);

        /// <summary>
        /// Key handles are declared as UIntPtr while provider and hash handles use IntPtr; both are
        /// pointer-sized.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptDestroyKey(UIntPtr key);

        [DllImport("advapi32.dll", EntryPoint = "CryptImportKey", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptImportKey(IntPtr cryptProv, byte[] data, uint dataLength, UIntPtr publicKey, uint flags, ref UIntPtr key);

        [DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptGetUserKey(IntPtr cryptProv, uint keySpec, ref UIntPtr userKey);

        [DllImport("advapi32.dll", EntryPoint = "CryptExportKey", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptExportKey(UIntPtr key, UIntPtr exportKey, uint blobType, uint flags, [In, Out] byte[] data, ref uint dataLength);

        /// <summary>
        /// Bound to the W entry point. CharSet.Auto means Unicode on Windows, so the managed
        /// strings marshal as UTF-16, matching that entry.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptAcquireContext(ref IntPtr cryptProv, String container, String provider, uint provType, uint flags);

        /// <summary>
        /// The name is a raw pointer to a Unicode string. On success, queryResults receives the
        /// head of a linked list of records that must be released with DnsRecordListFree.
        /// </summary>
        [DllImport("Dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int DnsQuery(IntPtr name, DnsRecordType type, DnsQueryOptions options, IntPtr extra, ref IntPtr queryResults, IntPtr reserved);

        [DllImport("Dnsapi", EntryPoint = "DnsRecordListFree", CharSet = CharSet.Auto, SetLastError = true)]
        static extern void DnsRecordListFree(IntPtr recordList, int freeType);
        #endregion import dll function

        /// <summary>
        /// Follows the size-then-fill protocol: the first call sizes, the second call encodes into
        /// unmanaged memory, and the result is copied out. Any failure throws a Win32Exception
        /// built from the last error recorded by the import.
        /// </summary>
        public static byte[] EncodeObject(IntPtr structInfo, IntPtr structType)
        {
            IntPtr buffer = IntPtr.Zero;

            byte[] result;
            try
            {
                // A zero size with a null buffer makes the first call report the required length
                // only.
                uint size = 0;

                bool ok = false;

                ok = CryptEncodeObject(MessageEncoding, structType, structInfo, buffer, ref size);

                if (!ok)
                    throw new Win32Exception();

                // One extra byte is allocated; the copy below never reads it.
                buffer = Marshal.AllocHGlobal((int)size + 1);

                // The second call rewrites size to the bytes actually written, which can be
                // smaller than the first estimate.
                ok = CryptEncodeObject(MessageEncoding, structType, structInfo, buffer, ref size);

                if (!ok)
                    throw new Win32Exception();

                // If the first call reported 120 and the second wrote 118, the array holds 118
                // bytes.
                byte[] data = new byte[size];

                Marshal.Copy(buffer, data, 0, data.Length);

                result = data;
            }
            finally
            {
                // This runs on both the success path and the throw path, so the unmanaged buffer
                // is released exactly once.
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the error saved by the marshaler, which every import here requests through
        /// SetLastError. It must be read right after the failing call, before another P/Invoke
        /// overwrites it.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Size precedes the pointer. On 64-bit the sequential layout pads 4 bytes, so Data sits at
        /// offset 8.
        /// </summary>
        public struct CryptObjIdBlob
        {
            public uint Size;

            public IntPtr Data;
        }

        public struct CryptDataBlob
        {
            public uint Size;

            public IntPtr Data;
        }

        /// <summary>
        /// Size is an int here but a uint in the other blobs; both are 4 bytes, so the layout is
        /// the same.
        /// </summary>
        public struct CryptIntegerBlob
        {
            public int Size;

            public IntPtr Data;
        }

        public struct CryptAttribute
        {
            public IntPtr ObjId;

            public uint ValueCount;

            public IntPtr Values;
        }

        /// <summary>
        /// With the default ANSI CharSet, the string ObjId marshals as a pointer to an ANSI string.
        /// A zero-size Parameters blob means no parameters.
        /// </summary>
        public struct CryptAlgorithmIdentifier
        {
            public String ObjId;

            public CryptObjIdBlob Parameters;
        }

        /// <summary>
        /// Size holds this structure's own byte count, which Marshal.SizeOf gives. The count fields
        /// give the number of entries behind the matching pointer fields.
        /// </summary>
        public struct CryptSignMessagePara
        {
            public uint Size;

            public uint MsgEncodingType;

            public IntPtr SigningCert;

            public CryptAlgorithmIdentifier HashAlgorithm;

            public IntPtr HashAuxInfo;

            public uint MsgCertCount;

            public IntPtr MsgCerts;

            public uint MsgCrlCount;

            public IntPtr MsgCrls;

            public uint AuthAttrCount;

            public IntPtr AuthAttrs;

            public uint UnauthAttrCount;

            public IntPtr UnauthAttrs;

            public uint Flags;

            public uint InnerContentType;

            public CryptAlgorithmIdentifier HashEncryptionAlgorithm;

            public IntPtr HashEncryptionAuxInfo;
        }

        public struct MaskGenAlgorithm
        {
            public String ObjId;

            public CryptAlgorithmIdentifier HashAlgorithm;
        }

        public struct PSourceAlgorithm
        {
            private String objId;

            private CryptAlgorithmIdentifier encodingParameters;
        }

        /// <summary>
        /// The three identifiers are laid out inline, by value, in this order, so marshaling copies
        /// them as one contiguous block.
        /// </summary>
        public struct RsaesOaepParameters
        {
            private CryptAlgorithmIdentifier hashAlgorithm;

            private MaskGenAlgorithm maskGenAlgorithm;

            private PSourceAlgorithm pSourceAlgorithm;
        }

        /// <summary>
        /// The nested CryptAlgorithmIdentifier is embedded by value, so its string pointer and blob
        /// sit directly between CryptProv and EncryptionAuxInfo.
        /// </summary>
        public struct CryptEncryptMessagePara
        {
            public uint Size;

            public uint MsgEncodingType;

            public IntPtr CryptProv;

            public CryptAlgorithmIdentifier ContentEncryptionAlgorithm;

            public IntPtr EncryptionAuxInfo;

            public uint Flags;

            public uint InnerContentType;
        }

        /// <summary>
        /// Both members share the blob layout, so each is a size and a pointer to encoded bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CertIssuerSerialNumber
        {
            public CryptIntegerBlob Issuer;

            public CryptIntegerBlob SerialNumber;

        }

        /// <summary>
        /// All three members start at offset 0; only the one named by CertId.IdChoice holds
        /// meaningful data.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
        internal struct CertIdUnion
        {
            [FieldOffset(0)]
            internal CertIssuerSerialNumber IssuerSerialNumber;

            [FieldOffset(0)]
            internal CryptIntegerBlob KeyId;

            [FieldOffset(0)]
            internal CryptIntegerBlob HashId;
        }

        /// <summary>
        /// IdChoice selects which CertIdUnion member native code reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CertId
        {
            public uint IdChoice;

            public CertIdUnion Value;
        }

        /// <summary>
        /// Describes an enveloped message for CryptMsgOpenToEncode with CmsgEnveloped.
        /// RecipientCount gives the number of entries behind the recipient pointer in use.
        /// </summary>
        public struct EnvelopedEncodeInfo
        {
            public uint Size;

            public IntPtr CryptProv;

            public CryptAlgorithmIdentifier ContentEncryptionAlgorithm;

            public IntPtr EncryptionAuxInfo;

            public uint RecipientCount;

            public IntPtr Recipients;

            public IntPtr CmsRecipients;

            public uint CertEncodedCount;

            public IntPtr CertEncoded;

            public uint CrlEncodedCount;

            public IntPtr CrlEncoded;

            public uint AttrCertEncodedCount;

            public IntPtr AttrCertEncoded;

            public uint UnprotectedAttrCount;

            public IntPtr UnprotectedAttrs;
        }

        /// <summary>
        /// RecipientChoice names the union member in use; for example, CmsgKeyTransRecipient means
        /// Value.KeyTrans points to a KeyTransRecipientEncodeInfo.
        /// </summary>
        public struct RecipientEncodeInfo
        {
            public uint RecipientChoice;
           
            public RecipientEncodeInfoUnion Value;
        }

        /// <summary>
        /// Every member is a pointer at offset 0, so the union is exactly one pointer wide.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct RecipientEncodeInfoUnion
        {
            [FieldOffset(0)]
            public IntPtr KeyTrans;

            [FieldOffset(0)]
            public IntPtr KeyAgree;

            [FieldOffset(0)]
            public IntPtr MailList;
        }

        /// <summary>
        /// RecipientId identifies the recipient certificate, and RecipientPublicKey holds that
        /// recipient's public key bits.
        /// </summary>
        public struct KeyTransRecipientEncodeInfo
        {
            public uint Size;

            public CryptAlgorithmIdentifier KeyEncryptionAlgorithm;

            public IntPtr KeyEncryptionAuxInfo;

            public UIntPtr CryptProv;

            public CryptBitBlob RecipientPublicKey;

            public CertId RecipientId;
        }

        /// <summary>
        /// Read through CertGetCertificateContextProperty with CertKeyProvInfoPropId. The two name
        /// pointers point to Unicode strings in that same returned buffer, so the buffer must stay
        /// allocated while they are read.
        /// </summary>
        public struct CryptKeyProvInfo
        {
            public IntPtr ContainerName;

            public IntPtr ProvName;

            public uint ProvType;

            public uint Flags;

            public uint ProvParamCount;

            public IntPtr ProvParams;

            public uint KeySpec;
        }

        /// <summary>
        /// Mirrors the memory behind a certificate context pointer, read with
        /// Marshal.PtrToStructure. CertInfo points to a block laid out as CertInfo.
        /// </summary>
        public struct CertContext
        {
            public uint CertEncodingType;

            public IntPtr CertEncoded;

            public uint CertEncodedLength;

            public IntPtr CertInfo;

            public IntPtr CertStore;
        }

        /// <summary>
        /// Issuer and Subject hold encoded names, which CertNameToStr turns into text. Extensions
        /// points to ExtensionCount entries.
        /// </summary>
        public struct CertInfo
        {
            public uint Version;

            public CryptIntegerBlob SerialNumber;

            public CryptAlgorithmIdentifier SignatureAlgorithm;

            public CryptIntegerBlob Issuer;

            public FileTime NotBefore;

            public FileTime NotAfter;

            public CryptIntegerBlob Subject;

            public CertPublicKeyInfo SubjectPublicKeyInfo;

            public CryptBitBlob IssuerUniqueId;

            public CryptBitBlob SubjectUniqueId;

            public uint ExtensionCount;

            public IntPtr Extensions;

        }

        /// <summary>
        /// UnusedBits counts the bits left unused in the last byte of Data.
        /// </summary>
        public struct CryptBitBlob
        {
            public int Size;

            public IntPtr Data;

            public uint UnusedBits;
        }

        /// <summary>
        /// The two halves form one 64-bit value, (High &lt;&lt; 32) | Low; High 1 and Low 2 give
        /// 4294967298.
        /// </summary>
        public struct FileTime
        {
            public uint LowDateTime;

            public uint HighDateTime;
        }

        public struct CertPublicKeyInfo
        {
            public CryptAlgorithmIdentifier Algorithm;

            public CryptBitBlob PublicKey;
        }

        /// <summary>
        /// With 8-byte pointers, Name follows Next at 8 and Type follows at 16.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DnsRecordHeader64
        {
            [FieldOffset(0)]
            public IntPtr Next;

            [FieldOffset(8)]
            public IntPtr Name;

            [FieldOffset(16)]
            public short Type;
        }

        /// <summary>
        /// With 4-byte pointers, the same header fields sit at 0, 4 and 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DnsRecordHeader32
        {
            [FieldOffset(0)]
            public IntPtr Next;

            [FieldOffset(4)]
            public IntPtr Name;

            [FieldOffset(8)]
            public short Type;
        }

        /// <summary>
        /// After a 16-byte header, four 2- or 4-byte fields (DataLength, Flags, Ttl, Reserved)
        /// bring the per-type data to offset 32. Every type-specific member overlaps there, and
        /// only the one matching Type is valid.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DnsRecord64
        {
            [FieldOffset(0)]
            public IntPtr Next;

            [FieldOffset(8)]
            public IntPtr Name;

            [FieldOffset(16)]
            public short Type;

            [FieldOffset(18)]
            public short DataLength;

            [FieldOffset(20)]
            public uint Flags;

            [FieldOffset(24)]
            public uint Ttl;

            [FieldOffset(28)]
            public uint Reserved;

            [FieldOffset(32)]
            public uint IpAddress;

            [FieldOffset(32)]
            public IntPtr NameHost;

            [FieldOffset(32)]
            public uint StringCount;

            /// <summary>
            /// In 64-bit the string array pointer follows a 4-byte count and 4 bytes of padding, at
            /// 40, which keeps it 8-byte aligned.
            /// </summary>
            [FieldOffset(40)]
            public IntPtr StringArray;

            [FieldOffset(32)]
            public IntPtr MxNameExchange;

            /// <summary>
            /// The MX preference follows the 8-byte name pointer, at 32 + 8 = 40.
            /// </summary>
            [FieldOffset(40)]
            public ushort MxPreference;

            [FieldOffset(42)]
            public ushort MxPad;

            /// <summary>
            /// SRV data overlaps the same region; its priority, weight and port are consecutive
            /// 2-byte fields from 40.
            /// </summary>
            [FieldOffset(32)]
            public IntPtr SrvNameTarget;

            [FieldOffset(40)]
            public short SrvPriority;

            [FieldOffset(42)]
            public short SrvWeight;

            [FieldOffset(44)]
            public short SrvPort;

            [FieldOffset(46)]
            public short SrvPad;
        }

        /// <summary>
        /// With 4-byte pointers, the header takes 12 bytes and the per-type data starts at 24
        /// instead of 32.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DnsRecord32
        {
            [FieldOffset(0)]
            public IntPtr Next;

            [FieldOffset(4)]
            public IntPtr Name;

            [FieldOffset(8)]
            public short Type;

            [FieldOffset(10)]
            public short DataLength;

            [FieldOffset(12)]
            public uint Flags;

            [FieldOffset(16)]
            public uint Ttl;

            [FieldOffset(20)]
            public uint Reserved;

            [FieldOffset(24)]
            public uint IpAddress;

            [FieldOffset(24)]
            public IntPtr NameHost;

            [FieldOffset(24)]
            public uint StringCount;

            /// <summary>
            /// On 32-bit, the string pointer follows the 4-byte count directly at 28, with no
            /// padding needed.
            /// </summary>
            [FieldOffset(28)]
            public IntPtr StringArray;

            [FieldOffset(24)]
            public IntPtr MxNameExchange;

            [FieldOffset(28)]
            public ushort MxPreference;

            [FieldOffset(30)]
            public ushort MxPad;

            [FieldOffset(24)]
            public IntPtr SrvNameTarget;

            [FieldOffset(28)]
            public short SrvPriority;

            [FieldOffset(30)]
            public short SrvWeight;

            [FieldOffset(32)]
            public short SrvPort;

            [FieldOffset(34)]
            public short SrvPad;
        }

        /// <summary>
        /// DnsQuery's int return can be read as one of these values. 0 means success; each listed
        /// failure code falls between 9001 and 9018.
        /// </summary>
        enum DnsError
        {
            Success = 0,

            FormatError = 9001,

            ServerFailure = 9002,

            NameError = 9003,

            NotImplemented = 9004,

            Refused = 9005,

            YxDomain = 9006,

            YxRrSet = 9007,

            NxRrSet = 9008,

            NotAuth = 9009,

            NotZone = 9010,

            BadSig = 9016,

            BadKey = 9017,

            BadTime = 9018
        }

        /// <summary>
        /// Options are bit flags combined with OR; Standard is 0, meaning no option.
        /// </summary>
        enum DnsQueryOptions
        {
            AcceptTruncatedResponse = 0x00000001,

            BypassCache = 0x00000008,

            DontResetTtlValues = 0x00100000,

            NoHostsFile = 0x00000040,

            NoLocalName = 0x00000020,

            NoNetbt = 0x00000080,

            NoRecursion = 0x00000004,

            NoWireQuery = 0x00000010,

            Reserved = unchecked((int)0xFF000000),

            ReturnMessage = 0x00000200,

            Standard = 0x00000000,

            TreatAsFqdn = 0x00001000,

            UseTcpOnly = 0x00000002,

            WireOnly = 0x00000100
        }

        /// <summary>
        /// Values for DnsQuery's type parameter. They also match the Type field of the returned
        /// records, which selects the valid overlapping fields.
        /// </summary>
        enum DnsRecordType
        {
            A = 0x00000001,

            CName = 0x00000005,

            Mx = 0x0000000F,

            Srv = 0x00000021
        }
    }
}
