/*
 * Sends the whole token-based credential in the initial command: the user and token are formatted
 * into one string, encoded as UTF-8 and Base64-wrapped. Any follow-up call to GetResponse is
 * treated as a failure.
 */
using System;
using System.Text;
using EASendMail;

internal class XOAuth2Authenticator : ISmtpAuthenticator
{
  public string GetInitialCommand(string user, string token) => string.Format(StringTable.Get(13853), (object) Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format(StringTable.Get(13360), (object) user, (object) token))));

  public void Release()
  {
  }

  /// <summary>
  /// The exception text contains the trimmed reply, or a table placeholder when the reply is null.
  /// </summary>
  public string GetResponse(string serverReply) => throw new SmtpServerException(StringTable.Get(13826), string.Format(StringTable.Get(13828), serverReply == null ? (object) StringTable.Get(14029) : (object) serverReply.Trim()));
}
