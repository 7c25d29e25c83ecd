/*
 * Runs the AUTH LOGIN exchange. zvwubgyy stores the credentials and returns the command line. Each
 * later zvwubgza call answers one server line: first with the base64 user name, then with the
 * base64 password, each ending in CRLF. The server line is never read; only the two flags decide
 * the reply, and a third call throws.
 */
using System;
using System.Text;
using EASendMail;
namespace EASendMail {
/// <summary>
/// AUTH login handler
/// </summary>
internal class AuthLoginHandler : zhgfltmu
{
    private string _userName = "";
    private string _password = "";


    /// <summary>
    /// Set before the user name reply is returned and never cleared, so one instance serves a
    /// single exchange.
    /// </summary>
    private bool _userNameSent = false;
    private bool _passwordSent = false;

    public AuthLoginHandler()
    {
    }

    public string zvwubgyy(string userName, string password)
    {
        _userName = userName;
        _password = password;

        return "AUTH LOGIN\r\n";
    }

    public void zvwubgyz()
    {
    }

    public string zvwubgza(string line)
    {
        int step = 0;
        byte[] buffer = null;

        if (!_userNameSent)
        {
            while (true)
            {
                switch (step)
                {
                    case 0:
                        // Encoding.Default decides the bytes. For example, "user1" becomes 5 ASCII
                        // bytes, which encode as "dXNlcjE=".
                        buffer = Encoding.Default.GetBytes(_userName);

                        step = 1;

                        break;
                    case 1:

                        _userNameSent = true;

                        step = 2;

                        break;
                    case 2:

                        return String.Format("{0}{1}",
                                Convert.ToBase64String(buffer),
                                "\r\n");
                }
            }
        }

        if (!_passwordSent)
        {
            byte[] password = Encoding.Default.GetBytes(_password);

            _passwordSent = true;

            return String.Format("{0}{1}",
                                    Convert.ToBase64String(password),
                                    "\r\n");
        }

        throw new SmtpServerException("500", "Invalid sequence for AUTH LOGIN!");
    }
}
}
