/*
 * Runs SMTP AUTH MSN through an SspiClient for the "MSN" package. The first Respond ignores the
 * server text and sends the initial token. Each later call decodes the challenge after the first
 * space and returns the next token, and a call after the client reports completion throws. Release
 * frees the native resources.
 */
using System;

namespace EASendMail;

internal class MsnAuthenticator : ISmtpAuthenticator
{
    private SspiClient sspi = new SspiClient();
    private bool negotiateSent;

    public string Start(string user, string password)
    {
        this.sspi.Initialize("MSN", user, password);
        return "AUTH MSN\r\n";
    }

    public void Release()
    {
        this.sspi.Release();
    }

    public string Respond(string serverResponse)
    {
        if (!this.negotiateSent)
        {
            byte[] numArray = this.sspi.NextToken(null);
            this.negotiateSent = true;
            return string.Format("{0}\r\n", Convert.ToBase64String(numArray));
        }
        if (this.sspi.Completed)
            throw new SmtpServerException("500", "Invalid sequence for AUTH MSN!");
        int index = serverResponse.IndexOf(" ");
        byte[] challenge = Convert.FromBase64String(serverResponse.Substring(index + 1).Trim());
        byte[] reply = this.sspi.NextToken(challenge);
        return string.Format("{0}\r\n", Convert.ToBase64String(reply));
    }
}
