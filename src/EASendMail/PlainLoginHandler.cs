/*
 * Implements AUTH PLAIN. zvwubgyy builds the credential blob once and sends it inline with the
 * command. If the server asks for it instead, zvwubgza returns the same blob one time; a second
 * request throws.
 */
using System;
using System.Text;
using EASendMail;
namespace EASendMail {
/// <summary>
/// AUTH plain clitn handler
/// </summary>
internal class PlainLoginHandler : zhgfltmu
{
    private string _userName = "";
    private string _password = "";
    /// <summary>
    /// Base64 of a zero byte, the user name, a zero byte and the password, kept so zvwubgza can
    /// resend it.
    /// </summary>
    private string _authString = "";
    private bool _responded = false;

    public string zvwubgyy(string userName, string password)
    {
        byte[] userbytes = null, buffer = null;

        _userName = userName;

        int step = 0;
        while ( true )
        {
            switch ( step )
            {
                case 0:

                    _password = password;

                    step = 1;

                    break;
                case 1:
                    byte[] credential = Encoding.Default.GetBytes(_userName);
                    userbytes = Encoding.Default.GetBytes(_password);

                    // The two extra bytes hold the separators. New arrays are zero-filled, so
                    // index 0 and the byte after the user name become the zero bytes simply by not
                    // being written. For user "a" and password "bc", the buffer is 00 61 00 62 63,
                    // five bytes in all.
                    buffer = new byte[credential.Length + userbytes.Length + 2];

                    Buffer.BlockCopy(credential, 0, buffer, 1, credential.Length);

                    step = 2;
                    break;
                case 2:
                    Buffer.BlockCopy(userbytes, 0, buffer, buffer.Length - userbytes.Length, userbytes.Length);

                    step = 3;

                    break;
                case 3:
                    _authString = Convert.ToBase64String(buffer);

                    step = 4;

                    break;
                case 4:

                    return String.Format("AUTH PLAIN {0}{1}",
                        _authString,
                        "\r\n");
            }
        }
    }

    public void zvwubgyz()
    {
    }

    public string zvwubgza(string nocase)
    {
        if (_responded)
        {
            throw new SmtpServerException("500", "Invalid sequence for AUTH PLAIN!");
        }

        _responded = true;

        return String.Format("{0}{1}",
                _authString,
                "\r\n");
    }
}
}
