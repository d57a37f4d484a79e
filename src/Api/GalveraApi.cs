/*
 * Entry point that builds the client stack in the constructor. It reads configuration, creates
 * shared credentials from the token, then the request sender, then the OAuth service. One
 * AssetBankManager is created lazily on that shared sender. Before it is handed out, an access
 * token is fetched if the credentials are neither valid nor refreshable. Dispose releases the
 * sender.
 */
using System;
using System.Threading.Tasks;
using Galvera.Api.Models;
using Galvera.Api.OAuth;

namespace Galvera.Api
{
    public class GalveraApi : IDisposable, IApiClient
    {
        private readonly IApiRequestSender _requestSender;
        private ICredentials _credentials;
        private IOAuthService _oauthService;
        private AssetBankManager _assetBankManager;

        public GalveraApi()
        {
            var configuration = GalveraConfigurationFactory.GetOrCreate();

            _credentials = new Credentials(configuration.Token);
            // The sender receives both the credentials and this client. It must therefore be
            // created after _credentials and before the OAuth service, which takes the sender.
            _requestSender = ApiRequestSender.Create(_credentials, this);
            _oauthService = new OAuthService(_credentials, _requestSender);
        }

        public async Task<IAssetBankManager> GetAssetBankManager()
        {
            // A token is requested only when the credentials are invalid and also cannot be
            // refreshed. Credentials that are invalid but refreshable skip this step.
            if (!_credentials.IsValid() && !_credentials.CanRefresh)
                await GetOAuthService().GetAccessTokenAsync().ConfigureAwait(false);

            // There is no locking here, so two concurrent first calls could each create a manager.
            // Each would hold the same sender and no other state.
            if (_assetBankManager == null)
                _assetBankManager = new AssetBankManager(_requestSender);

            return _assetBankManager;
        }

        public IOAuthService GetOAuthService()
        {
            return _oauthService;
        }

        public ICredentials GetCredentials()
        {
            return _credentials;
        }

        public void Dispose()
        {
            _requestSender.Dispose();
        }
    }
}
