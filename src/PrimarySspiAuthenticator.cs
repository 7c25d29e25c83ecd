/// <summary>
/// Runs a token exchange through a zhdrvvou context that zykbhtxu sets up from a fixed string and
/// the credentials. The first zykbhtxw call ignores the response and returns the context's first
/// token. Each later call decodes the base64 challenge after a separator and returns the next
/// token, and it throws once zmfeyxmj is set. zykbhtxv calls zppxgouw on the context.
/// </summary>
internal class PrimarySspiAuthenticator : zhdrvvot {

    private zhdrvvou securityContext = new zhdrvvou();
    private bool initialTokenSent;

    public string zykbhtxu(string user, string secret) {
        securityContext.zppxgous(hdrvvqk.zowyhdpz(23125), user, secret);
        return hdrvvqk.zowyhdpz(23209);
    }

    public void zykbhtxv() {
        securityContext.zppxgouw();
    }

    public string zykbhtxw(string response) {
        if (!initialTokenSent) {
            byte[] initialToken = securityContext.zppxgouv(null);
            initialTokenSent = true;
            return string.Format(hdrvvqk.zowyhdpz(23182), System.Convert.ToBase64String(initialToken));
        }
        if (securityContext.zmfeyxmj) {
            throw new EASendMail.SmtpServerException(hdrvvqk.zowyhdpz(23176), hdrvvqk.zowyhdpz(23284));
        }
        // With no separator, IndexOf returns -1 and the whole response is decoded.
        int index = response.IndexOf(hdrvvqk.zowyhdpz(23258));
        byte[] challenge = System.Convert.FromBase64String(response.Substring(index + 1).Trim());
        byte[] token = securityContext.zppxgouv(challenge);
        return string.Format(hdrvvqk.zowyhdpz(23182), System.Convert.ToBase64String(token));
    }
}
