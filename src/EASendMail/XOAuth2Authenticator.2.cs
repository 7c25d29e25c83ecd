/*
 * Puts the whole XOAUTH2 credential into the initial command as base64 UTF-8, with the user name
 * and the password sent as the bearer token. Any later server prompt is treated as failure.
 */
using System;
using System.Text;

namespace EASendMail;

internal class XOAuth2Authenticator : ISmtpAuthenticator
{
    public string Start(string user, string password)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(string.Format("user={0}\x0001auth=Bearer {1}\x0001\x0001", user, password));
        return string.Format("AUTH XOAUTH2 {0}\r\n", Convert.ToBase64String(bytes));
    }

    public void Release()
    {
    }

    public string Respond(string serverResponse)
    {
        // The trimmed server text, or "Unknown" when it is null, goes into the exception message.
        throw new SmtpServerException("500", string.Format("False response from XOAUTH2: {0}!", serverResponse == null ? "Unknown" : serverResponse.Trim()));
    }
}
