/*
 * Maps CMS content to asset identities, and asset/derivative pairs to content.
 */
using Galvera.ContentTypes.Models;
using EPiServer.Core;

namespace Galvera
{
    public interface IGalveraAssetIdentityResolver
    {
        GalveraAssetIdentity Get(ContentReference contentLink);

        GalveraAssetIdentity GetOrCreate(string assetId, string derivative);
    }
}
