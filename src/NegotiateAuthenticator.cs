/*
 * Runs a multi-round SSPI handshake. GetInitialCommand sets up an SspiContext for a package named
 * in the string table. The first GetResponse sends the opening token without reading the reply.
 * Each later call decodes the server's Base64 token and answers with the next one.
 */
using System;
using EASendMail;

internal class NegotiateAuthenticator : ISmtpAuthenticator
{
  private SspiContext context = new SspiContext();
  private bool started;

  public string GetInitialCommand(string user, string pass)
  {
    this.context.Initialize(StringTable.Get(13324), user, pass);
    return StringTable.Get(13633);
  }

  public void Release() => this.context.Release();

  public string GetResponse(string serverReply)
  {
    if (!this.started)
    {
      byte[] Blob = this.context.NextToken(null);
      this.started = true;
      return string.Format(StringTable.Get(13616), (object) Convert.ToBase64String(Blob));
    }
    // Once the context reports completion, any further server challenge makes this call throw
    // instead of producing a token.
    if (this.context.IsComplete)
      throw new SmtpServerException(StringTable.Get(13610), StringTable.Get(13614));
    int num = serverReply.IndexOf(StringTable.Get(13582));
    // If the separator is absent, IndexOf gives -1 and the whole reply is decoded.
    byte[] buffer = Convert.FromBase64String(serverReply.Substring(num + 1).Trim());
    byte[] Blob1 = this.context.NextToken(buffer);
    return string.Format(StringTable.Get(13616), (object) Convert.ToBase64String(Blob1));
  }
}
