/*
 * Wraps the asset bank's usage and media endpoints behind the injected request sender. Each method
 * builds a query or path, packs it into an ApiRequest with an HTTP verb, and passes it to the
 * sender, which performs the call and returns the deserialized reply. The three usage methods
 * share one path and differ only in verb and query shape. Every usage query is stamped with the
 * same fixed integration id. The class keeps no state beyond the sender, so its methods can be
 * called in any order.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Galvera.Api.Models;
using Galvera.Api.OAuth;

namespace Galvera.Api
{
	public class AssetBankManager(IApiRequestSender requestSender) : IAssetBankManager
    {
        /// <summary>
        /// Set as IntegrationId in every usage query built below, so create, read and delete all
        /// send the same value.
        /// </summary>
        public const string EpiserverIntegrationId = "YOUR_INTEGRATION_ID";

        /// <summary>
        /// additional is optional and is passed through unchanged into the query.
        /// </summary>
        public async Task<Status> CreateUsageAsync(string assetId, string uri, string additional = null)
        {
			var query = new CreateUsageQuery
            {
                IntegrationId = EpiserverIntegrationId,
                AssetId = assetId,
                Uri = uri,
                Additional = additional
            };

            var request = new ApiRequest
            {
                Path = "/api/media/usage/",
                HttpMethod = HttpMethod.Post,
                Query = query
            };

            // The request is the non-generic ApiRequest, so the reply type is named here as a type
            // argument. GetUsageAsync and GetMediaAsync instead use a typed ApiRequest and let the
            // type be inferred.
            return await requestSender.SendRequestAsync<Status>(request).ConfigureAwait(false);
        }

        public async Task<IEnumerable<Usage>> GetUsageAsync(string assetId, string uri = null)
        {
			var query = new UsageQuery
            {
                IntegrationId = EpiserverIntegrationId,
                AssetId = assetId,
                Uri = uri
            };

            var request = new ApiRequest<IEnumerable<Usage>>
            {
                Path = "/api/media/usage/",
                HttpMethod = HttpMethod.Get,
                Query = query
            };

            return await requestSender.SendRequestAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// uri defaults to null here, but IAssetBankManager declares no default, so callers going
        /// through the interface must pass it.
        /// </summary>
        public async Task<Status> DeleteUsageAsync(string assetId, string uri = null)
        {
            // Uses the same query shape as GetUsageAsync; only the HTTP verb differs.
            var query = new UsageQuery{
                IntegrationId = EpiserverIntegrationId,
                AssetId = assetId,
                Uri = uri
            };

            var request = new ApiRequest
            {
                Path = "/api/media/usage/",
                HttpMethod = HttpMethod.Delete,
                Query = query
            };

            return await requestSender.SendRequestAsync<Status>(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Get asset (media) by id
        /// </summary>
        /// <param name="mediaId">Id of the asset to get</param>
        /// <returns>Asset</returns>
        public async Task<Media> GetMediaAsync(string mediaId)
        {
            var request = new ApiRequest<Media>
            {
                Path = $"/api/v4/media/{mediaId}/",
                HttpMethod = HttpMethod.Get
            };

            return await requestSender.SendRequestAsync(request).ConfigureAwait(false);
        }
    }
}
