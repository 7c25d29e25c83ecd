/*
 * Parses a text into an object holding twelve values: ten strings, one bool and one int. An
 * optional UTF-8 byte-order mark is skipped first. Then one lookup runs per value, each with a key
 * built by formatting the prefix into a pattern string, and each answer is stored through a
 * property. The lookups run in a fixed order and share the same start and end positions, passed by
 * reference, so whatever one lookup does to them carries into the next. Two answers are turned
 * into numbers, and text that fails to parse falls back to false or zero.
 */
namespace EASendMail
#pragma warning disable 1591, 618
{

	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	internal sealed class zxwdietz
	{
		private string textT = "";

		private	string textU = "";

		private string textV = "";

		private string textW = "";
	
		private string textX = "";		

		private string textY = "";

		private string textZ = "";

		private string textC = "";
         
         /// <summary>
         /// Unlike the other strings, which start empty, this one starts from a looked-up default,
         /// so an instance created directly already holds a value here.
         /// </summary>
         private string textS = xwdievd.zyxyxwot(25233);
		
		private	string textR = "";

		private bool flag;

		private	int number;

        /// <summary>
        /// Same as calling zouypqco with an empty prefix, which leaves the key patterns formatted
        /// with nothing inserted.
        /// </summary>
        public static zxwdietz zouypqcn(string text)
        {
            return zouypqco(text, "");
        }
        public static zxwdietz zouypqco(string text, string prefix)
		{
            zxwdieto source = (zxwdieto)text;
            // skip BOM
            if (source.zkjjufoe > 3 && source.zynnooih(0) == 0xEF && source.zynnooih(1) == 0xBB && source.zynnooih(2) == 0xBF)
            {
                source = source + 3;
            }
            string firstValue = "";
            // These two positions are not reset between lookups, so reordering the calls below can
            // change what each one receives.
            int start = 0, end = 0;
            zxwdieuy.zttsajbe(source, string.Format(xwdievd.zyxyxwot(26969), prefix), ref firstValue, ref start, ref end);
			
			zxwdietz result = new zxwdietz();
			result.zeamnlku = firstValue;

			string tValue = "";
            zxwdieuy.zttsajbe(source, string.Format(xwdievd.zyxyxwot(28341), prefix), ref tValue, ref start, ref end);
			result.zeamnlkt = tValue;

			string vValue = "";
            zxwdieuy.zttsajbe(source, string.Format(xwdievd.zyxyxwot(28333), prefix), ref vValue, ref start, ref end);
			result.zeamnlkv = vValue;

			string wValue = "";
            zxwdieuy.zttsajbe(source, string.Format(xwdievd.zyxyxwot(26961), prefix), ref wValue, ref start, ref end);
			result.zeamnlkw = wValue;

			string xValue = "";
            zxwdieuy.zttsajbe(source, string.Format(xwdievd.zyxyxwot(28258), prefix), ref xValue, ref start, ref end);
			result.zeamnlkx = xValue;

			string yValue = "";
            zxwdieuy.zttsajbe(source, string.Format(xwdievd.zyxyxwot(28360), prefix), ref yValue, ref start, ref end);
			result.zeamnlky = yValue;

			string protocol = "";
            zxwdieuy.zttsajbe(source, string.Format(xwdievd.zyxyxwot(28221), prefix), ref protocol, ref start, ref end);
			result.zeamnlkz = protocol;

			// This value is seeded with a default instead of an empty string, so if the lookup
			// leaves it untouched the result keeps that default.
			string sValue = xwdievd.zyxyxwot(27018);
            zxwdieuy.zttsajbe(source, string.Format(xwdievd.zyxyxwot(28264), prefix), ref sValue, ref start, ref end);
			result.zeamnlks = sValue;

			string flagText = "";
            zxwdieuy.zttsajbe(source, string.Format(xwdievd.zyxyxwot(28255), prefix), ref flagText, ref start, ref end);
            result.zeamnlla = false;
			try
			{
				// Only a positive integer sets the flag: "2" gives true, while "0" and "-1" give
				// false. Empty, non-numeric or overflowing text throws, and the catch turns that
				// into false.
				result.zeamnlla = (int.Parse(flagText) > 0);
			}
			catch
			{
				result.zeamnlla = false;
				
			}

			string cValue = "";
            zxwdieuy.zttsajbe(source, string.Format(xwdievd.zyxyxwot(28191), prefix), ref cValue, ref start, ref end);
			result.zeamnllc = cValue;
			
			string numberText = "";
            zxwdieuy.zttsajbe(source, string.Format(xwdievd.zyxyxwot(28131), prefix), ref numberText, ref start, ref end);
			// Empty text gives 0 with no parse attempt, "25" gives 25, and unparsable or
			// overflowing text is caught and also gives 0.
			if (numberText == "")
			{
				result.zeamnllb = 0;
			}
			else
			{
				result.zeamnllb = 0;
				

				try
				{
					result.zeamnllb = int.Parse(numberText);
				}
				catch
				{
					result.zeamnllb = 0;
				}
			}

			string rValue = "";
            zxwdieuy.zttsajbe(source, string.Format(xwdievd.zyxyxwot(28094), prefix), ref rValue, ref start, ref end);

			result.zeamnlkr = rValue;

			return result;
		}

		public string zeamnlkr
		{
			get
			{
				return textR;
			}
			set
			{
				textR = value;
			}
		}

		public string zeamnlks
		{
			get 
			{
				return textS;
			}
			set 
			{
				textS = value;
			}
		}

		public string zeamnlkt
		{
			get 
			{
				return textT;
			}
			set 
			{
				textT = value;
			}
		}

		public string zeamnlku
		{
			get 
			{
				return textU;
			}
			set 
			{
				textU = value;
			}
		}

		public string zeamnlkv
		{
			get 
			{
				return textV;
			}
			set 
			{
				textV = value;
			}
		}

		public string zeamnlkw
		{
			get 
			{
				return textW;
			}
			set 
			{
				textW = value;
			}
		}

		public string zeamnlkx
		{
			get 
			{
				return textX;
			}
			set 
			{
				textX = value;
			}
		}

		public string zeamnlky
		{
			get 
			{
				return textY;
			}
			set 
			{
				textY = value;
			}
		}

		public string zeamnlkz
		{
			get 
			{
				return textZ;
			}
			set 
			{
				textZ = value;
			}
		}
		

		/// <summary>
		/// When filled by parsing, this is true only if the matching text parsed to an integer
		/// above zero.
		/// </summary>
		public bool zeamnlla
		{
			get 
			{
				return flag;
			}
			set 
			{
				flag = value;
			}
		}		

		public int zeamnllb
		{
			get 
			{
				return number;
			}
			set
			{
				number = value;
			}
		}

		public string zeamnllc
		{
			get 
			{
				return textC;
			}
			set
			{
				textC = value;
			}
		}		
	}
}
#pragma warning restore 1591, 618
