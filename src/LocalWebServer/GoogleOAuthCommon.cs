using EASendMail;
using System;

#if LOCAL_WEB_SERVER
namespace LocalWebServer
#else
namespace EASendMail
#endif
{
    public class GoogleOAuthCommon
    {
        public static bool ShowAuthorizeUrl(string url, out Error ex)
        {
            Console.WriteLine("Navigate below URL in your Web browser to get the authorization code.");
            Console.WriteLine(url);
            Console.WriteLine();
            Console.Write("Please enter the authorization code: ");
            String code = Console.ReadLine();

            return GoogleOAuth.GetRefreshToken(code, out ex);
        }
    }
}
