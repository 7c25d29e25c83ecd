/*
 * Answers two server prompts in order and ignores their text: the first GetResponse sends the
 * Base64 user name, the second sends the Base64 password, and a third call throws
 * SmtpServerException.
 */
using System;
using System.Text;
using EASendMail;

internal class LoginAuthenticator : ISmtpAuthenticator
{
  private string userName = "";
  private string password = "";
  private bool userSent;
  private bool passwordSent;

  public string GetInitialCommand(string user, string pass)
  {
    this.userName = user;
    this.password = pass;
    return StringTable.Get(13341);
  }

  public void Release()
  {
  }

  public string GetResponse(string serverReply)
  {
    byte[] bytes;
    if (!this.userSent)
    {
      // Both values are converted with Encoding.Default, so non-ASCII characters follow the
      // platform's default encoding.
      bytes = Encoding.Default.GetBytes(this.userName);
      this.userSent = true;
    }
    else
    {
      if (this.passwordSent)
        throw new SmtpServerException(StringTable.Get(13975), StringTable.Get(13963));
      bytes = Encoding.Default.GetBytes(this.password);
      this.passwordSent = true;
    }
    return string.Format(StringTable.Get(13981), (object) Convert.ToBase64String(bytes));
  }
}
