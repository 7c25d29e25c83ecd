/*
 * Runs the SMTP CRAM-MD5 exchange. Start stores the credentials and opens the command, and the one
 * allowed Respond turns the server's base64 challenge into a base64 line made of the user name, a
 * space and the digest HMACMD5Core builds from the password and the challenge.
 */
using System;
using System.Text;

namespace EASendMail;

internal class CramMd5Authenticator : ISmtpAuthenticator
{
    private string userName = "";
    private string password = "";
    private bool responded;

    public string Start(string user, string password)
    {
        this.userName = user;
        this.password = password;
        return "AUTH CRAM-MD5\r\n";
    }

    public void Release()
    {
    }

    public string Respond(string serverResponse)
    {
        // A second challenge is an error, since CRAM-MD5 has a single round.
        if (this.responded)
            throw new SmtpServerException("500", "Invalid sequence for AUTH CRAM-MD5!");
        // The challenge is the text after the first space; with no space IndexOf gives -1 and the
        // whole line is decoded.
        int index = serverResponse.IndexOf(" ");
        byte[] challenge = Convert.FromBase64String(serverResponse.Substring(index + 1).Trim());
        string digest = HMACMD5Core.GetHashString(Encoding.Default.GetBytes(this.password), challenge);
        string reply = string.Format("{0} {1}", this.userName, digest);
        this.responded = true;
        return string.Format("{0}\r\n", Convert.ToBase64String(Encoding.Default.GetBytes(reply)));
    }
}
