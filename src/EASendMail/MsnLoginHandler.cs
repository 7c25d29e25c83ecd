/*
 * Drives AUTH MSN through an SspiClient set up for the "MSN" package. zvwubgyy initializes the
 * client and returns the command. The first zvwubgza call ignores the server line and returns the
 * opening token; each later call decodes the server's base64 token and returns the next one.
 * zvwubgyz releases the client's native resources.
 */
using System;
using EASendMail;
namespace EASendMail {
    internal class MsnLoginHandler :
    zhgfltmu
{
    private SspiClient _sspiClient    =    new SspiClient( );    private bool _initialSent = false;
    public string zvwubgyy(string userName, string password)
    {
        _sspiClient.Initialize("MSN", userName, password);

        return "AUTH MSN\r\n";
    }

    public void zvwubgyz()
    {
        _sspiClient.Release();
    }

    public string zvwubgza(string line)
    {
        int pos = 0;
        byte[] serverChallenge = null, serverResponce = null;
        byte[] buffer;
        if (!_initialSent)
        {
            buffer = _sspiClient.NextToken(null);
            _initialSent = true;
            return String.Format("{0}{1}",
                Convert.ToBase64String(buffer),
                "\r\n");
        }

        // Once the client reports its context complete, any further server line is out of sequence
        // and throws.
        if (_sspiClient.IsCompleted)
        {
            throw new SmtpServerException("500",
                "Invalid sequence for AUTH MSN!");
        }

        // The token follows the first space. With no space, pos is -1 and the whole line is
        // decoded.
        pos = line.IndexOf(" ");

        int step = 0;

        while ( true )
        {
            switch ( step )
            {
                case 0:

                    serverChallenge = Convert.FromBase64String(line.Substring(pos + 1).Trim());

                    step = 1;

                    break;
                case 1:
                    serverResponce = _sspiClient.NextToken(serverChallenge);

                    step = 2;

                    break;
                case 2:

                    return String.Format("{0}{1}",
                                        Convert.ToBase64String(serverResponce),
                                        "\r\n");
            }
        }
    }
}
}
