/*
 * Carries out AUTH NTLM with its own SspiClient on the "NTLM" package. zvwubgyy must run first to
 * initialize the client. The first zvwubgza reply is the opening token, made without server input;
 * every later reply is produced from the base64 token the server sent. zvwubgyz frees the client's
 * handles and memory.
 */
using System;
using EASendMail;
namespace EASendMail {
    internal class NtlmLoginHandler :
    zhgfltmu
{
    private SspiClient _sspiClient    =    new SspiClient( );    private bool _initialSent = false;
    public string zvwubgyy(string userName, string password)
    {
        _sspiClient.Initialize("NTLM", userName, password);

        return "AUTH NTLM\r\n";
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

        // A server line that arrives after the context is complete is rejected instead of being
        // fed to NextToken.
        if (_sspiClient.IsCompleted)
        {
            throw new SmtpServerException("500",
                "Invalid sequence for AUTH NTLM!");
        }

        // The text after the first space is the base64 token. Invalid base64 makes
        // Convert.FromBase64String throw FormatException.
        pos = line.IndexOf(" ");

        int step = 0;

        while ( true )
        {
            switch ( step )
            {
                case 0:

                    serverChallenge = Convert.FromBase64String(line.Substring( pos + 1 ).Trim( ));

                    step = 1;

                    break;
                case 1:
                    serverResponce = _sspiClient.NextToken(serverChallenge);

                    step = 2;

                    break;
                case 2:

                    return String.Format("{0}{1}",
                                        Convert.ToBase64String( serverResponce ),
                                        "\r\n");
            }
        }
    }
}
}
