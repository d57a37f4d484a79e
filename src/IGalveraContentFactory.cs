/*
 * Builds CMS media content for an asset identity under a parent.
 */
using Galvera.Api.Models;
using Galvera.ContentTypes.Models;
using EPiServer.Core;

namespace Galvera
{
    public interface IGalveraContentFactory
    {
        MediaData Create(ContentReference parent, GalveraAssetIdentity identity, Media media);
    }
}
