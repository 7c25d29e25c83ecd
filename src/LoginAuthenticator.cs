/// <summary>
/// zykbhtxu stores the credentials. Each zykbhtxw call then ignores the server response and returns
/// the next credential, base64-encoded in the same wrapper: the user name on the first call and the
/// password on the second. A third call throws.
/// </summary>
internal class LoginAuthenticator : zhdrvvot {

    private string userName = "";
    private string password = "";
    private bool userNameSent;
    private bool passwordSent;

    public string zykbhtxu(string user, string secret) {
        userName = user;
        password = secret;
        return hdrvvqk.zowyhdpz(23053);
    }

    public void zykbhtxv() {
    }

    public string zykbhtxw(string response) {
        if (!userNameSent) {
            byte[] userBytes = System.Text.Encoding.Default.GetBytes(userName);
            // The flag is set before returning, so the next call moves on to the password.
            userNameSent = true;
            return string.Format(hdrvvqk.zowyhdpz(22832), System.Convert.ToBase64String(userBytes));
        }
        if (!passwordSent) {
            byte[] passwordBytes = System.Text.Encoding.Default.GetBytes(password);
            passwordSent = true;
            return string.Format(hdrvvqk.zowyhdpz(22832), System.Convert.ToBase64String(passwordBytes));
        }
        throw new EASendMail.SmtpServerException(hdrvvqk.zowyhdpz(23646), hdrvvqk.zowyhdpz(23616));
    }
}
