/*
 * Holds signing parameters as certificate objects, and can convert them into the handle-based
 * zhgfltna used by the PSS path.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    class zhgfltnb
    {
        public X509Certificate2 zbafvtru;

        public X509Certificate2[] zbafvtrv = new X509Certificate2[0];

        public bool zbafvtrw = true;
        public SignatureHashAlgorithmType zbafvtrx = SignatureHashAlgorithmType.SHA256;
        public SignatureHashEncryptionType zbafvtry;

        /// <summary>
        /// Copies the settings and the Handle of each certificate into a new zhgfltna. The handles
        /// belong to these X509Certificate2 objects, so those objects must stay undisposed while
        /// the copy is used. A null zbafvtru throws.
        /// </summary>
        public zhgfltna zbtpfufx()
        {
            zhgfltna handleInfo = new zhgfltna();

            handleInfo.zddgyueo = zbafvtru.Handle;
            handleInfo.zddgyuer = this.zbafvtrx;
            handleInfo.zddgyueq = this.zbafvtrw;
            handleInfo.zddgyues = this.zbafvtry;
            handleInfo.zddgyuep = new IntPtr[zbafvtrv.Length];
            for (int i = 0; i < zbafvtrv.Length; i++)
            {
                handleInfo.zddgyuep[i] = zbafvtrv[i].Handle;
            }

            return handleInfo;
        }
    }
}
