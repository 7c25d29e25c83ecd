/*
 * Builds one SASL PLAIN credential string from a user name and password, then reuses it to answer
 * a single server challenge. The bytes are Base64-encoded once in zykbhtxu, and a second call to
 * zykbhtxw throws SmtpServerException.
 */
using EASendMail;
using System;
using System.Text;

internal class PlainAuthenticator : zhdrvvot
{
    // Fields
    private string userName = "";
    private string password = "";
    private string encodedCredentials = "";
    private bool challengeAnswered;

    public string zykbhtxu(string userName, string password)
    {
        this.userName = userName;
        this.password = password;
        byte[] userBytes = Encoding.Default.GetBytes(this.userName);
        byte[] passwordBytes = Encoding.Default.GetBytes(this.password);
        // The layout is a zero byte, the user bytes, a zero byte, then the password, so user "ab"
        // and password "c" give the five bytes 0,a,b,0,c.
        byte[] message = new byte[userBytes.Length + passwordBytes.Length + 2];
        Buffer.BlockCopy(userBytes, 0, message, 1, userBytes.Length);
        Buffer.BlockCopy(passwordBytes, 0, message, userBytes.Length + 2, passwordBytes.Length);
        this.encodedCredentials = Convert.ToBase64String(message);
        return string.Format(zhdrvvqk.zowyhdpz(0x5b19), this.encodedCredentials);
    }

    public void zykbhtxv()
    {
    }

    public string zykbhtxw(string challenge)
    {
        if (this.challengeAnswered)
        {
            throw new SmtpServerException(zhdrvvqk.zowyhdpz(0x5b71), zhdrvvqk.zowyhdpz(0x5b7d));
        }
        this.challengeAnswered = true;
        return string.Format(zhdrvvqk.zowyhdpz(0x5b5c), this.encodedCredentials);
    }
}
