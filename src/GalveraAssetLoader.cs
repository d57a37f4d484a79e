/*
 * Loads one media item through the asset bank manager and turns a not-found HTTP failure into
 * null. Other errors, including failure to get the manager, propagate.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Galvera.Api;
using Galvera.Api.Models;

namespace Galvera
{
    public class GalveraAssetLoader : IGalveraAssetLoader
    {
        private readonly IApiClient _apiClient;

        public GalveraAssetLoader(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        public async Task<Media> GetMedia(string assetId)
        {
            var assetBankManager = await _apiClient.GetAssetBankManager().ConfigureAwait(false);

            try
            {
                // Only an HttpRequestException whose StatusCode is NotFound is caught; every other
                // status still throws.
                return await assetBankManager.GetMediaAsync(assetId).ConfigureAwait(false);
            }
            catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }
    }
}
