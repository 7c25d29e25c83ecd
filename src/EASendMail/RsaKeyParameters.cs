/*
 * Holds the parts of an RSA key as raw byte arrays, plus a flag that marks the key as private.
 * Each property stores and returns exactly the array reference it is given. No validation, copying
 * or consistency checking happens here, so whoever fills the object must supply matching parts.
 */
using System.Security.Cryptography.X509Certificates;

namespace EASendMail
{
    internal class RsaKeyParameters
    {
        private byte[] modulus;
        private byte[] exponent;
        private byte[] d;
        private byte[] p;
        private byte[] q;
        private byte[] dp;
        private byte[] dq;
        private byte[] inverseQ;
        /// <summary>
        /// Set on its own, apart from the arrays; nothing here checks that D, P, Q, DP, DQ and
        /// InverseQ are filled when this is true.
        /// </summary>
        private bool isPrivate;


        public byte[] Modulus
        {
            get
            {
                return modulus;
            }
            // Keeps the caller's array itself, so later changes to that array show through
            // Modulus, and a null value is accepted.
            set
            {
                modulus = value;
            }
        }

        public byte[] Exponent
        {
            get
            {
                return exponent;
            }
            set
            {
                exponent = value;
            }
        }

        public byte[] D
        {
            get
            {
                return d;
            }
            set
            {
                d = value;
            }
        }

        public byte[] P
        {
            get
            {
                return p;
            }
            set
            {
                p = value;
            }
        }

        public byte[] Q
        {
            get
            {
                return q;
            }
            set
            {
                q = value;
            }
        }

        public byte[] DP
        {
            get
            {
                return dp;
            }
            set
            {
                dp = value;
            }
        }

        public byte[] DQ
        {
            get
            {
                return dq;
            }
            set
            {
                dq = value;
            }
        }

        /// <summary>
        /// Like every other property here, a plain pass-through with no length check or null check.
        /// </summary>
        public byte[] InverseQ
        {
            get
            {
                return inverseQ;
            }
            set
            {
                inverseQ = value;
            }
        }

        public bool IsPrivate
        {
            get
            {
                return isPrivate;
            }
            set
            {
                isPrivate = value;
            }
        }
    }
}
