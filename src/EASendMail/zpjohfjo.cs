/*
 * Builds a zpjohfjo from one string of settings. zftxjbud wraps the string in a zpjohfjd and skips
 * a leading UTF-8 byte order mark. It then pulls a fixed series of named values through
 * zpjohfkm.zelkbhmg, adding the ftsqtva suffix to each key name. Most values are copied as text
 * into string properties, while SignPart and SignLength are parsed into a bool and an int that
 * fall back to false and 0 when parsing fails. Each call returns a new instance, and nothing is
 * shared between calls.
 */
using System;
using System.Security.Cryptography;

namespace EASendMail
{
    /// <summary>
    /// Note: this class is for internal user, don't use
    ///       it in your application.
    /// </summary>
    internal sealed class zpjohfjo
    {
        /// <summary>
        /// Passes an empty suffix, so the keys looked up are the bare names such as "dk_s" and
        /// "PFXPath".
        /// </summary>
        public static zpjohfjo zftxjbuc(string ftsqtuz)
        {
            return zftxjbud(ftsqtuz, "");
        }

        /// <summary>
        /// ftsqtva is appended to every key, so with ftsqtva "2" the lookups are "dk_s2", "method2"
        /// and so on; one string can carry several suffixed sets of values.
        /// </summary>
        public static zpjohfjo zftxjbud(string ftsqtuz, string ftsqtva)
        {
            zpjohfjo objVersion = new zpjohfjo();
            zpjohfjd ti = ftsqtuz;
            string dk_s = "";
            // Starts at "nofws", the same default as the backing field, so if the lookup leaves
            // the value unchanged the result keeps that method.
            string method = "nofws";
            string dk_d = "";
            string PFXPath = "";
            string PFXPassword = "";
            string CertStore = "";
            string CertStoreName = "";
            string CertSubjectName = "";
            string SignPart = "";
            // a and p go by ref into every zelkbhmg call, so whatever one call leaves in them is
            // what the next call starts with; reordering the lookups can change that.
            int a = 0;
            int p = 0;

            // remove unicode head
            if (ti.zywbxtoc > 3)
            {
                // The check only runs when zywbxtoc is above 3, so with a value of exactly 3 the
                // mark is left in place.
                if( (int)ti.zutclhfn(0) == 0xEF &&
                    (int)ti.zutclhfn(1) == 0xBB &&
                    (int)ti.zutclhfn(2) == 0xBF)
                    ti += 3;
            }

            zpjohfkm.zelkbhmg(ti, $"dk_s{ftsqtva}", ref dk_s, ref a, ref p);

            zpjohfkm.zelkbhmg(ti, $"method{ftsqtva}", ref method, ref a, ref p);
            zpjohfkm.zelkbhmg(ti, $"dk_d{ftsqtva}", ref dk_d, ref a, ref p);
            zpjohfkm.zelkbhmg(ti, $"PFXPath{ftsqtva}", ref PFXPath, ref a, ref p);
            zpjohfkm.zelkbhmg(ti, $"PFXPassword{ftsqtva}", ref PFXPassword, ref a, ref p);

            string SignLength = "";
            string tmpSignedHeader = "";
            objVersion.zjcikrrh = false;
            // SignedHeader is read here but stored only at the end, after the later lookups; its
            // text goes through unchanged.
            zpjohfkm.zelkbhmg(ti, $"SignedHeader{ftsqtva}", ref tmpSignedHeader, ref a, ref p);
            
            string RSAType = "";

            zpjohfkm.zelkbhmg(ti, $"CertStore{ftsqtva}", ref CertStore, ref a, ref p);
            zpjohfkm.zelkbhmg(ti, $"CertStoreName{ftsqtva}", ref CertStoreName, ref a, ref p);
            zpjohfkm.zelkbhmg(ti, $"CertSubjectName{ftsqtva}", ref CertSubjectName, ref a, ref p);
            zpjohfkm.zelkbhmg(ti, $"SignPart{ftsqtva}", ref SignPart, ref a, ref p);

            try
            {
                // Only a positive integer sets the flag: "1" gives true, while "0" or "-3" give
                // false. An empty, non-numeric or out-of-range value makes int.Parse throw, and
                // the catch turns that into false.
                if (int.Parse(SignPart) > 0)
                    objVersion.zjcikrrh = true;
            }
            catch
            {
                objVersion.zjcikrrh = false;
            }

            objVersion.zjcikrra = dk_d;
            objVersion.zjcikrrb = dk_s;
            objVersion.zjcikrrc = PFXPath;
            objVersion.zjcikrrd = PFXPassword;
            objVersion.zjcikrre = CertStore;
            objVersion.zjcikrrf = CertStoreName;
            objVersion.zjcikrrg = CertSubjectName;
            objVersion.zjcikrqz = method;

            zpjohfkm.zelkbhmg(ti, $"SignLength{ftsqtva}", ref SignLength, ref a, ref p);

            objVersion.zjcikrri = 0;

            try
            {
                // Empty or non-numeric text, or a number beyond int range, throws and leaves 0. A
                // negative number such as "-5" is kept as -5, since no range check follows.
                objVersion.zjcikrri = int.Parse(SignLength);
            }
            catch
            {
                objVersion.zjcikrri = 0;
            }

            zpjohfkm.zelkbhmg(ti, $"RSAType{ftsqtva}", ref RSAType, ref a, ref p);

            objVersion.zjcikrqy = RSAType;

            objVersion.zjcikrrj = tmpSignedHeader;

            return objVersion;
        }

        /// <summary>
        /// Holds the RSAType text as read; it is not compared against any list of known types.
        /// </summary>
        public String zjcikrqy
        {
            get
            {
                return zpikkltg;
            }
            set
            {
                zpikkltg = value;
            }
        }

        public String zjcikrqz
        {
            get
            {
                return zpikkltf;
            }
            set
            {
                zpikkltf = value;
            }
        }


        public String zjcikrra
        {
            get
            {
                return zpikklsv;
            }
            set
            {
                zpikklsv = value;
            }
        }

        public String zjcikrrb
        {
            get
            {
                return zpikklsw;
            }
            set
            {
                zpikklsw = value;
            }
        }
         

        public String zjcikrrc
        {
            get
            {
                return zpikklsx;
            }
            set
            {
                zpikklsx = value;
            }
        }

        public String zjcikrrd
        {
            get
            {
                return zpikklsy;
            }
            set
            {
                zpikklsy = value;
            }
        }

        public String zjcikrre
        {
            get
            {
                return zpikklsz;
            }
            set
            {
                zpikklsz = value;
            }
        }       

        public String zjcikrrf
        {
            get
            {
                return zpikklta;
            }
            set
            {
                zpikklta = value;
            }
        }

        public String zjcikrrg
        {
            get
            {
                return zpikkltb;
            }
            set
            {
                zpikkltb = value;
            }
        }

        /// <summary>
        /// True only when SignPart parsed to a positive integer.
        /// </summary>
        public bool zjcikrrh
        {
            get
            {
                return zpikkltd;
            }
            set
            {
                zpikkltd = value;
            }
        }

        /// <summary>
        /// Holds SignLength, or 0 when that value was missing or could not be parsed.
        /// </summary>
        public int zjcikrri
        {
            get
            {
                return zpikklte;
            }
            set
            {
                zpikklte = value;
            }
        }

        public String zjcikrrj
        {
            get
            {
                return zpikkltc;
            }
            set
            {
                zpikkltc = value;
            }
        }

        /// <summary>
        /// The string fields all start empty except zpikkltf, which starts as "nofws"; the bool and
        /// int start at false and 0. An object created with new alone and never filled reports
        /// exactly these values.
        /// </summary>
        private String zpikklsv = "";
        private String zpikklsw = "";
        private String zpikklsx = "";
        private String zpikklsy = "";
        private String zpikklsz = "";
        private String zpikklta = "";
        private String zpikkltb = "";
        private String zpikkltc = "";
        private bool   zpikkltd;
        private int    zpikklte;
        private String zpikkltf = "nofws";
        private String zpikkltg = "";
    }
}
