using System.Collections.Generic;
using System.Threading.Tasks;
using Galvera.Api.Models;

namespace Galvera.Api
{
    /// <summary>
    /// Usage records are keyed by asset id plus page uri. CreateUsageAsync and DeleteUsageAsync
    /// both take the uri as a required argument. GetUsageAsync defaults it to null. Implementations
    /// receive these values as given, so callers must pass the same uri when deleting that they
    /// used when creating.
    /// </summary>
    public interface IAssetBankManager
    {
        /// <summary>
        /// Create a usage record for an asset (media)
        /// </summary>
        /// <param name="assetId">Id of the asset to checkout</param>
        /// <param name="uri">Web page where the asset is checkout out</param>
        /// <param name="additional">Arbitrary deatils about the checkout</param>
        /// <returns>A api status message</returns>
        Task<Status> CreateUsageAsync(string assetId, string uri, string additional = null);

        /// <summary>
        /// Get all usages for a given asset (media), where additional will always be the Episerver integration id
        /// </summary>
        /// <param name="assetId">Id of the asset to check usages for</param>
        /// <param name="uri">Web page where the asset may be checkout out</param>
        /// <returns>The usages value containing the additional field, which is the id of the Episerver integration</returns>
        Task<IEnumerable<Usage>> GetUsageAsync(string assetId, string uri = null);

        /// <summary>
        /// Remove an existing usage of an asset (media)
        /// </summary>
        /// <param name="assetId">Id of the asset to remove the usage for</param>
        /// <param name="uri">Web page where the asset is checkout out</param>
        /// <returns>A api status message</returns>
        Task<Status> DeleteUsageAsync(string assetId, string uri);

        /// <summary>
        /// Get asset (media) by id
        /// </summary>
        /// <param name="mediaId">Id of the asset to get</param>
        /// <returns>Asset</returns>
        Task<Media> GetMediaAsync(string mediaId);
    }
}
