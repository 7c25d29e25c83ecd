/*
 * Runs AUTH MSN through an SspiClient opened with package "MSN". The first zvkeexin call returns
 * the opening token, built with no server input. Each later call decodes the server's challenge
 * and returns the next token. zvkeexim must be called at the end so the client frees its unmanaged
 * memory and handles.
 */
using System;

namespace EASendMail
{
    internal class AuthMsn : zlyaxtlm
    {
        public string zvkeexil(string userName, string password)
        {
            _sspi.Initialize("MSN", userName, password);
            return "AUTH MSN\r\n";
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
                if (_sspi.IsCompleted)
                {
                    throw new SmtpServerException("500", "Invalid sequence for AUTH MSN!");
                }

                // The Base64 payload is the text after the first space; when the reply has no
                // space, IndexOf gives -1 and the whole reply is decoded.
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
