/// <summary>
/// zykbhtxu formats the user and access token into one string, encodes it as UTF-8, base64-encodes
/// it and wraps the result. zykbhtxw always throws, quoting the trimmed response, or fixed text
/// when the response is null.
/// </summary>
internal class OAuthAuthenticator : zhdrvvot {

    public string zykbhtxu(string user, string accessToken) {
        string credentials = string.Format(hdrvvqk.zowyhdpz(23152), user, accessToken);
        byte[] credentialBytes = System.Text.Encoding.UTF8.GetBytes(credentials);
        return string.Format(hdrvvqk.zowyhdpz(24550), System.Convert.ToBase64String(credentialBytes));
    }

    public void zykbhtxv() {
    }

    public string zykbhtxw(string response) {
        throw new EASendMail.SmtpServerException(hdrvvqk.zowyhdpz(24531), string.Format(hdrvvqk.zowyhdpz(24543), (response != null ? response.Trim() : hdrvvqk.zowyhdpz(23613))));
    }
}
