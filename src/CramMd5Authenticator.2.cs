/*
 * Runs a one-round challenge-response login. GetInitialCommand only stores the credentials. The
 * single allowed GetResponse call decodes the server's Base64 challenge, has HashHelper compute a
 * digest of it keyed by the password bytes, and returns the user name and digest, formatted
 * together and Base64-encoded.
 */
using System;
using System.Text;
using EASendMail;

internal class CramMd5Authenticator : ISmtpAuthenticator
{
  private string userName = "";
  private string password = "";
  private bool completed;

  public string GetInitialCommand(string user, string pass)
  {
    this.userName = user;
    this.password = pass;
    return StringTable.Get(13376);
  }

  public void Release()
  {
  }

  public string GetResponse(string serverReply)
  {
    if (this.completed)
      throw new SmtpServerException(StringTable.Get(13531), StringTable.Get(13535));
    // If the separator is missing, IndexOf returns -1 and Substring(0) decodes the whole reply.
    int num = serverReply.IndexOf(StringTable.Get(13491));
    byte[] challenge = Convert.FromBase64String(serverReply.Substring(num + 1).Trim());
    string digest = HashHelper.ComputeKeyedDigest(Encoding.Default.GetBytes(this.password), challenge);
    string data = string.Format(StringTable.Get(13489), (object) this.userName, (object) digest);
    this.completed = true;
    return string.Format(StringTable.Get(13475), (object) Convert.ToBase64String(Encoding.Default.GetBytes(data)));
  }
}
