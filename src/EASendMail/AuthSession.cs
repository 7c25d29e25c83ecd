namespace EASendMail
{
    /// <summary>
    /// The session names SmtpClient.Authenticate uses (PostUser, PostPwd, Close), handed on to the
    /// authenticator of the chosen mechanism.
    /// </summary>
    internal abstract class AuthSession
    {
        private readonly ISmtpAuthenticator authenticator;

        protected AuthSession(ISmtpAuthenticator authenticator)
        {
            this.authenticator = authenticator;
        }

        public string PostUser(string user, string password)
        {
            return this.authenticator.Start(user, password);
        }

        /// <summary>
        /// The same authenticator instance serves every call of this session, so any state it keeps
        /// from Start carries into each Respond, and calls must come in that order.
        /// </summary>
        public string PostPwd(string serverLine)
        {
            return this.authenticator.Respond(serverLine);
        }

        /// <summary>
        /// Release is passed on; the session holds nothing else to free.
        /// </summary>
        public void Close()
        {
            this.authenticator.Release();
        }
    }

    /// <summary>
    /// Each subclass creates its own authenticator, so two sessions never share one.
    /// </summary>
    internal sealed class AuthSessionLogin : AuthSession
    {
        public AuthSessionLogin() : base(new LoginAuthenticator()) { }
    }

    internal sealed class AuthSessionPlain : AuthSession
    {
        public AuthSessionPlain() : base(new PlainAuthenticator()) { }
    }

    internal sealed class AuthSessionCram5 : AuthSession
    {
        public AuthSessionCram5() : base(new CramMd5Authenticator()) { }
    }

    internal sealed class AuthSessionXOauth2 : AuthSession
    {
        public AuthSessionXOauth2() : base(new XOAuth2Authenticator()) { }
    }

    internal sealed class AuthSessionNTLM : AuthSession
    {
        public AuthSessionNTLM() : base(new NtlmAuthenticator()) { }
    }

    internal sealed class AuthSessionMsn : AuthSession
    {
        public AuthSessionMsn() : base(new MsnAuthenticator()) { }
    }
}
