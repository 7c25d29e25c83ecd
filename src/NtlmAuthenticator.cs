/*
 * Same token loop as the other SSPI authenticator, but with a different package name and command
 * strings. The first response comes from NextToken(null), and each later response feeds the
 * decoded server token back into the same context. The context's unmanaged memory and handles
 * remain allocated until Release is called.
 */
using System;
using EASendMail;

internal class NtlmAuthenticator : ISmtpAuthenticator
{
  private SspiContext context = new SspiContext();
  private bool started;

  public string GetInitialCommand(string user, string pass)
  {
    this.context.Initialize(StringTable.Get(13320), user, pass);
    return StringTable.Get(13992);
  }

  public void Release() => this.context.Release();

  public string GetResponse(string serverReply)
  {
    if (!this.started)
    {
      byte[] Blob = this.context.NextToken(null);
      this.started = true;
      return string.Format(StringTable.Get(13989), (object) Convert.ToBase64String(Blob));
    }
    // A server reply that arrives after the handshake has finished is rejected rather than passed
    // to SSPI.
    if (this.context.IsComplete)
      throw new SmtpServerException(StringTable.Get(14190), StringTable.Get(14178));
    int num = serverReply.IndexOf(StringTable.Get(14147));
    byte[] buffer = Convert.FromBase64String(serverReply.Substring(num + 1).Trim());
    byte[] Blob1 = this.context.NextToken(buffer);
    return string.Format(StringTable.Get(13989), (object) Convert.ToBase64String(Blob1));
  }
}
