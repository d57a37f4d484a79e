/*
 * Gets a token with the client-credentials grant and keeps it in two places: the in-memory
 * credentials and the stored configuration row. The request goes through the request sender as an
 * unauthenticated form POST.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Galvera.Api.Models;
using Galvera.Configuration;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Options;

namespace Galvera.Api.OAuth
{
    public interface IOAuthService
    {
        /// <summary>
        /// Gets a new access token with the client credentials, and stores it
        /// </summary>
        Task GetAccessTokenAsync();
    }

    public class OAuthService : IOAuthService
    {
        public const string TokenPath = "/v6/authentication/oauth2/token";

        private readonly ICredentials _credentials;
        private readonly IApiRequestSender _requestSender;

        public OAuthService(ICredentials credentials, IApiRequestSender requestSender)
        {
            _credentials = credentials;
            _requestSender = requestSender;
        }

        public async Task GetAccessTokenAsync()
        {
            var options = ServiceLocator.Current.GetInstance<IOptions<GalveraOptions>>().Value;

            // With Authenticated false, no stored token is attached to this request, and the
            // request is exempt from the sender's 401 retry.
            var request = new ApiRequest<Token>
            {
                Path = TokenPath,
                HttpMethod = HttpMethod.Post,
                Authenticated = false,
                Query = new Dictionary<string, string>
                {
                    ["grant_type"] = "client_credentials",
                    ["client_id"] = options.ClientId,
                    ["client_secret"] = options.ClientSecret
                }
            };

            var token = await _requestSender.SendRequestAsync(request).ConfigureAwait(false);
            // An ExpiresIn of 3600 gives an expiry one hour from now. A value of 0 or a missing
            // value leaves it null, which Credentials.IsValid treats as not expired.
            token.AccessTokenExpiration = token.ExpiresIn > 0 ? DateTime.UtcNow.AddSeconds(token.ExpiresIn) : null;

            _credentials.Update(token);
            GalveraConfigurationFactory.Save(token);
        }
    }
}
