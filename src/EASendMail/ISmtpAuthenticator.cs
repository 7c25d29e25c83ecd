namespace EASendMail
{
    /// <summary>
    /// One SASL mechanism, as the authenticators in *Authenticator.2.cs implement it: Start gives
    /// the AUTH command line, Respond answers each 3xx server line, Release frees what Start took.
    /// </summary>
    internal interface ISmtpAuthenticator
    {
        string Start(string user, string password);

        string Respond(string serverResponse);

        void Release();
    }
}
