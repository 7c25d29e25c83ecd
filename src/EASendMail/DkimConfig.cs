using System.Text.Json;

namespace EASendMail
{
	/// <summary>
	/// One DKIM signature to add to a message; Sibling chains a further signature.
	/// </summary>
	public class DkimConfig
	{
		private string _domain = "";
		private string _selector = "";
		private string _privateKey = "";
		private string _headersToSign = "";

		public string Domain
		{
			get { return _domain; }
			set { _domain = value; }
		}

		public string Selector
		{
			get { return _selector; }
			set { _selector = value; }
		}

		/// <summary>The RSA private key (PEM or base64).</summary>
		public string PrivateKey
		{
			get { return _privateKey; }
			set { _privateKey = value; }
		}

		/// <summary>Header names to sign, separated by ':'.</summary>
		public string HeadersToSign
		{
			get { return _headersToSign; }
			set { _headersToSign = value; }
		}

		public DkimCanonMethod CanonAlgorithm { get; set; } = DkimCanonMethod.Simple;

		public DkimHashAlgorithm RsaHashAlgorithm { get; set; } = DkimHashAlgorithm.Sha256;

		/// <summary>Sign the header only (no body hash of the content).</summary>
		public bool IsSignHeaderOnly { get; set; }

		public DkimConfig Sibling { get; set; }

		/// <summary>The settings (and the sibling chain) as JSON, for the queue.</summary>
		public string ToJson()
		{
			return JsonSerializer.Serialize(ToJsonObject());
		}

		private object ToJsonObject()
		{
			return new
			{
				Domain,
				Selector,
				PrivateKey,
				HeadersToSign,
				CanonAlgorithm = (int)CanonAlgorithm,
				RsaHashAlgorithm = (int)RsaHashAlgorithm,
				IsSignHeaderOnly,
				Sibling = (Sibling == null) ? null : Sibling.ToJsonObject()
			};
		}
	}
}
