/*
 * Runs AUTH NTLM through an SspiClient opened with package "NTLM". zvkeexil sets up the client and
 * returns the command line. zvkeexin first sends a token made without server input, then answers
 * each server challenge with the next token. zvkeexim releases the client once the exchange is
 * over.
 */
using System;

namespace EASendMail
{
    internal class AuthNtlm : zlyaxtlm
    {

        public string zvkeexil(string userName, string password)
        {
            _sspi.Initialize("NTLM", userName, password);
            return "AUTH NTLM\r\n";
        }

        public void zvkeexim()
        {
            _sspi.Release();
        }

        public string zvkeexin(string serverResponse)
        {
            if (!_requestSent)
            {
                byte[] arrClientRequest = _sspi.GetClientToken(null);
                _requestSent = true;
                return String.Format("{0}\r\n", Convert.ToBase64String(arrClientRequest));
            }
            // Read Server Request NTLM Type2 Message.
            else
            {
                // Once the client reports the handshake finished, any further challenge from the
                // server is rejected.
                if (_sspi.IsCompleted)
                {
                    throw new SmtpServerException("500", "Invalid sequence for AUTH NTLM!");
                }

                // With no space in the reply, the whole reply is treated as Base64.
                int nSpaceIndex = serverResponse.IndexOf(" ");
                byte[] arrServerChallenge = Convert.FromBase64String(serverResponse.Substring(nSpaceIndex + 1).Trim());

                // Write Client Response NTLM Type3 Message.
                byte[] arrClientLastResponse = _sspi.GetClientToken(arrServerChallenge);

                return String.Format("{0}\r\n", Convert.ToBase64String(arrClientLastResponse));
            }
        }

        private SspiClient _sspi = new SspiClient();
        private bool _requestSent = false;
    }
}
