using System;
using System.Text;
using EASendMail;
namespace EASendMail {
/// <summary>
/// AUTH XOAUTH2 handler
/// </summary>
internal class XOAuth2LoginHandler : zhgfltmu
{
    /// <summary>
    /// Sends the token in the initial command, so no further server challenge is expected.
    /// </summary>
    public string zvwubgyy(string userName, string token)
    {
        // The format is user=name, ^A, auth=Bearer token, then two ^A separators.
        var combined = string.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", userName, token);
        var buffer = Encoding.UTF8.GetBytes(combined);

        return "AUTH XOAUTH2 " + Convert.ToBase64String(buffer) + "\r\n";
    }

    public void zvwubgyz()
    {
    }

    /// <summary>
    /// Any continuation line means the server rejected the token, so it is reported as an error.
    /// </summary>
    public string zvwubgza(string line)
    {
        throw new SmtpServerException("500", String.Format("False response from XOAUTH2: {0}!", line != null ? line.Trim() : "Unknown"));
    }
}
}
