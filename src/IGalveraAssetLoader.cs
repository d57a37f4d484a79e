using System.Threading.Tasks;
using Galvera.Api.Models;

namespace Galvera
{
    /// <summary>
    /// Fetches media from Galvera. LoadContent blocks on this call synchronously.
    /// </summary>
    public interface IGalveraAssetLoader
    {
        /// <summary>
        /// The media of an asset id, null when Galvera does not know it
        /// </summary>
        Task<Media> GetMedia(string assetId);
    }
}
