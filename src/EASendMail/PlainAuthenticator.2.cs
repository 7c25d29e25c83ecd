/*
 * Sends SMTP AUTH PLAIN with the credential already in the command line. If the server prompts
 * instead, the one allowed Respond repeats the same encoded credential, and a second call throws.
 */
using System;
using System.Text;

namespace EASendMail;

internal class PlainAuthenticator : ISmtpAuthenticator
{
    private string userName = "";
    private string password = "";
    private string encoded = "";
    private bool responded;

    public string Start(string user, string password)
    {
        this.userName = user;
        this.password = password;
        byte[] userBytes = Encoding.Default.GetBytes(this.userName);
        byte[] passwordBytes = Encoding.Default.GetBytes(this.password);
        // The message is a zero byte, the user name, a zero byte and the password, with no
        // authorization identity. For user "al" and password "pw" it is 6 bytes: 0, 'a', 'l', 0,
        // 'p', 'w'.
        byte[] message = new byte[userBytes.Length + passwordBytes.Length + 2];
        System.Buffer.BlockCopy(userBytes, 0, message, 1, userBytes.Length);
        System.Buffer.BlockCopy(passwordBytes, 0, message, 1 + userBytes.Length + 1, passwordBytes.Length);
        this.encoded = Convert.ToBase64String(message);
        return string.Format("AUTH PLAIN {0}\r\n", this.encoded);
    }

    public void Release()
    {
    }

    public string Respond(string serverResponse)
    {
        if (this.responded)
            throw new SmtpServerException("500", "Invalid sequence for AUTH PLAIN!");
        this.responded = true;
        return string.Format("{0}\r\n", this.encoded);
    }
}
