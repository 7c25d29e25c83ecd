/*
 * Builds the whole credential payload up front. GetInitialCommand stores its Base64 form and
 * returns it inside a command. The one permitted GetResponse call resends the same string, and a
 * second call throws.
 */
using System;
using System.Text;
using EASendMail;

internal class PlainAuthenticator : ISmtpAuthenticator
{
  private string userName = "";
  private string password = "";
  private string encoded = "";
  private bool sent;

  public string GetInitialCommand(string user, string pass)
  {
    byte[] numArray;
    this.userName = user;
    this.password = pass;
    byte[] bytes1 = Encoding.Default.GetBytes(this.userName);
    byte[] bytes = Encoding.Default.GetBytes(this.password);
    // The layout is a zero byte, the user bytes, a zero byte, then the password bytes. For user
    // "ab" and password "xy", the 6-byte array is 0,'a','b',0,'x','y'. The separator slots are
    // never written and keep their default zero.
    numArray = new byte[bytes1.Length + bytes.Length + 2];
    Buffer.BlockCopy((Array) bytes1, 0, (Array) numArray, 1, bytes1.Length);
    Buffer.BlockCopy((Array) bytes, 0, (Array) numArray, 1 + bytes1.Length + 1, bytes.Length);
    this.encoded = Convert.ToBase64String(numArray);
    return string.Format(StringTable.Get(13451), (object) this.encoded);
  }

  public void Release()
  {
  }

  public string GetResponse(string serverReply)
  {
    this.sent = !this.sent ? true : throw new SmtpServerException(StringTable.Get(13693), StringTable.Get(13686));
    return string.Format(StringTable.Get(13653), (object) this.encoded);
  }
}
