/// <summary>
/// Answers one server challenge. It takes the text after a separator in the response,
/// base64-decodes it, derives a digest from the password bytes and that challenge with
/// zhdrvvpe.zocqdckn, formats it with the user name and returns the result base64-encoded. zykbhtxu
/// must run first to store the credentials, and a second zykbhtxw call throws.
/// </summary>
internal class CramMd5Authenticator : zhdrvvot {

    private string userName = "";
    private string password = "";
    private bool challengeAnswered;

    public string zykbhtxu(string user, string secret) {
        userName = user;
        password = secret;
        return hdrvvqk.zowyhdpz(23358);
    }

    public void zykbhtxv() {
    }

    public string zykbhtxw(string response) {
        if (challengeAnswered) {
            throw new EASendMail.SmtpServerException(hdrvvqk.zowyhdpz(23325), hdrvvqk.zowyhdpz(23548));
        }
        // If the separator is missing, IndexOf returns -1, so Substring(0) decodes the whole
        // response.
        int index = response.IndexOf(hdrvvqk.zowyhdpz(23512));
        byte[] challenge = System.Convert.FromBase64String(response.Substring(index + 1).Trim());
        string digest = zhdrvvpe.zocqdckn(System.Text.Encoding.Default.GetBytes(password), challenge);
        string reply = string.Format(hdrvvqk.zowyhdpz(23494), userName, digest);
        challengeAnswered = true;
        return string.Format(hdrvvqk.zowyhdpz(23502), System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(reply)));
    }
}
