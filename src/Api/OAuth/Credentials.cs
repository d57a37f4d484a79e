using System;
using Galvera.Api.Models;

namespace Galvera.Api.OAuth
{
    public interface ICredentials
    {
        Token Token { get; }

        bool CanRefresh { get; }

        bool IsValid();

        void Update(Token token);
    }

    public class Credentials : ICredentials
    {
        public Credentials(Token token)
        {
            Token = token;
        }

        public Token Token { get; private set; }

        public bool CanRefresh => !string.IsNullOrEmpty(Token?.RefreshToken);

        /// <summary>
        /// A token is valid until it expires; a stored token, whose expiry is not kept, until Galvera refuses it
        /// </summary>
        public bool IsValid()
        {
            // A null expiry (a stored token, or no expires_in) counts as valid; the 401 retry
            // handles a refused one.
            return !string.IsNullOrEmpty(Token?.AccessToken)
                   && (Token.AccessTokenExpiration == null || Token.AccessTokenExpiration > DateTime.UtcNow);
        }

        /// <summary>
        /// Replaces the token in place, so every holder of this object sees it on its next request.
        /// </summary>
        public void Update(Token token)
        {
            Token = token;
        }
    }
}
