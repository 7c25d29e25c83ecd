/*
 * Contract to build a request string, answer a server challenge string, then Close.
 */
namespace EASendMail
{
	internal interface ISpm
	{
		string GetResponse(string content, string srvChallenge);
		string GetRequest(string content);
		void Close();
	}
}
