/*
 * Answers the two SMTP AUTH LOGIN prompts in order. The first Respond returns the base64 user name
 * and the second the base64 password, and any further call throws. The prompt text itself is never
 * read.
 */
using System;
using System.Text;

namespace EASendMail;

internal class LoginAuthenticator : ISmtpAuthenticator
{
    private string userName = "";
    private string password = "";
    private bool userSent;
    private bool passwordSent;

    public string Start(string user, string password)
    {
        this.userName = user;
        this.password = password;
        return "AUTH LOGIN\r\n";
    }

    public void Release()
    {
    }

    public string Respond(string serverResponse)
    {
        if (!this.userSent)
        {
            byte[] bytes = Encoding.Default.GetBytes(this.userName);
            this.userSent = true;
            return string.Format("{0}\r\n", Convert.ToBase64String(bytes));
        }
        if (this.passwordSent)
            throw new SmtpServerException("500", "Invalid sequence for AUTH LOGIN!");
        // Both values are encoded with the system default code page before base64.
        byte[] bytes1 = Encoding.Default.GetBytes(this.password);
        this.passwordSent = true;
        return string.Format("{0}\r\n", Convert.ToBase64String(bytes1));
    }
}
