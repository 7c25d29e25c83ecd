/*
 * Answers AUTH CRAM-MD5 with a single reply. zvwubgyy stores the credentials and returns the
 * command. zvwubgza decodes the server's base64 challenge and gets a response string from
 * zhgfltnf.zqvduqwz, keyed by the password bytes. It then returns base64 of "user response" plus
 * CRLF. A second zvwubgza call throws.
 */
using System;
using System.Text;
using EASendMail;
namespace EASendMail {
/// <summary>
/// CRAM-MD5 handler
/// </summary>
///
internal class CramMd5LoginHandler : zhgfltmu
{
    private string _userName = "";
    private string _password = "";
    private bool _answered = false;
    public CramMd5LoginHandler()
    {
    }

    public string zvwubgyy(string userName, string password)
    {
        _userName = userName;
        _password = password;

        return "AUTH CRAM-MD5\r\n";
    }

    public void zvwubgyz()
    {
    }

    public string zvwubgza(string line)
    {
        byte[] challenge = null;

        if (_answered)
        {
            throw new SmtpServerException("500", "Invalid sequence for AUTH CRAM-MD5!");
        }

        // The challenge is the text after the first space, so "334 abc=" yields "abc=". With no
        // space, pos is -1 and Substring(0) takes the whole line. If that text is not valid
        // base64, Convert.FromBase64String throws FormatException.
        int pos = line.IndexOf(" ");

        byte[] keyBytes = Encoding.Default.GetBytes(_password);

        string response = "";
        string combined = "";
        int step = 0;

        while ( true )
        {
            switch ( step )
            {
                case 0:

                    challenge = Convert.FromBase64String(line.Substring(pos + 1).Trim());

                    step = 1;

                    break;
                case 1:

                    response = zhgfltnf.zqvduqwz(keyBytes, challenge);

                    step = 2;
                    break;
                case 2:
                    combined = string.Format("{0} {1}", _userName, response);

                    step = 3;

                    break;
                case 3:

                    _answered = true;

                    step = 4;

                    break;
                case 4:

                    return String.Format("{0}{1}",
                        Convert.ToBase64String(Encoding.Default.GetBytes(combined)),
                        "\r\n");
            }
        }

    }
}
}
