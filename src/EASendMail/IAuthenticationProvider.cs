/*
 * Contract: build an initial request string, answer each challenge string, then release.
 */
namespace EASendMail
{
	internal interface IAuthenticationProvider
	{
		string ProcessChallenge(
			string type,
			string challenge);

		string CreateInitialRequest(string type);

		void Release();
	}
}
