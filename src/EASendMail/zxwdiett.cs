/*
 * Signer described by certificate objects, with signing time on and SHA256 by default; zokeidyu
 * turns it into the handle form.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    class zxwdiett
    {
        public X509Certificate2[] zfvrxoqe = new X509Certificate2[0];
        public bool zfvrxoqf = true;
        public SignatureHashAlgorithmType zfvrxoqg = SignatureHashAlgorithmType.SHA256;
        public X509Certificate2 zfvrxoqd;
        public SignatureHashEncryptionType zfvrxoqh;

        /// <summary>
        /// The copied handles belong to these certificates, which must stay undisposed while used;
        /// a null zfvrxoqd throws.
        /// </summary>
        public zxwdiets zokeidyu()
        {
            zxwdiets handles = new zxwdiets();
            handles.zolahyga = zfvrxoqh;
            handles.zolahyfw = zfvrxoqd.Handle;
            handles.zolahyfx = new IntPtr[zfvrxoqe.Length];
            for (int i = 0; i < zfvrxoqe.Length; i++)
            {
                handles.zolahyfx[i] = zfvrxoqe[i].Handle;
            }

            handles.zolahyfy = zfvrxoqf;
            handles.zolahyfz = zfvrxoqg;

            return handles;
        }
    }
}
