/// <summary>
/// Drives its own zhdrvvou context, which zykbhtxu sets up from a fixed string plus the
/// credentials. Round one returns the context's first token without reading the response. Each
/// later round base64-decodes the text after a separator, passes it to zppxgouv and returns the new
/// token in the same wrapper, throwing once zmfeyxmj is set.
/// </summary>
internal class SecondarySspiAuthenticator : zhdrvvot {

    private zhdrvvou securityContext = new zhdrvvou();
    private bool initialTokenSent;

    public string zykbhtxu(string user, string secret) {
        securityContext.zppxgous(hdrvvqk.zowyhdpz(23042), user, secret);
        return hdrvvqk.zowyhdpz(22681);
    }

    public void zykbhtxv() {
        securityContext.zppxgouw();
    }

    public string zykbhtxw(string response) {
        if (!initialTokenSent) {

            byte[] initialToken = securityContext.zppxgouv(null);
            // Setting the flag here means only the first call skips challenge parsing.
            initialTokenSent = true;
            return string.Format(hdrvvqk.zowyhdpz(22779), System.Convert.ToBase64String(initialToken));
        }
        // This check runs before parsing, so a challenge that arrives after zmfeyxmj is set is
        // rejected rather than passed to the context.
        if (securityContext.zmfeyxmj) {
            throw new EASendMail.SmtpServerException(hdrvvqk.zowyhdpz(22760), hdrvvqk.zowyhdpz(22740));
        }
        int index = response.IndexOf(hdrvvqk.zowyhdpz(22836));
        byte[] challenge = System.Convert.FromBase64String(response.Substring(index + 1).Trim());
        byte[] token = securityContext.zppxgouv(challenge);
        return string.Format(hdrvvqk.zowyhdpz(22779), System.Convert.ToBase64String(token));
    }
}
