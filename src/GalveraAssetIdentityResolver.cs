/*
 * Converts between CMS content references and asset/derivative pairs through the identity mapping
 * service. GetOrCreate builds the external identifier from the provider key and
 * "assetId/derivative". Both lookups pass through ToIdentity, which splits the identifier's path
 * back into its parts.
 */
using System;
using Galvera.ContentTypes.Models;
using EPiServer.Core;

namespace Galvera
{
    /// <summary>
    /// Maps "&lt;assetId&gt;/&lt;derivative&gt;" to content of the Galvera content provider through the CMS's identity mapping
    /// </summary>
    public class GalveraAssetIdentityResolver : IGalveraAssetIdentityResolver
    {
        private readonly IdentityMappingService _identityMappingService;

        public GalveraAssetIdentityResolver(IdentityMappingService identityMappingService)
        {
            _identityMappingService = identityMappingService;
        }

        public GalveraAssetIdentity Get(ContentReference contentLink)
        {
            return ToIdentity(_identityMappingService.Get(contentLink));
        }

        public GalveraAssetIdentity GetOrCreate(string assetId, string derivative)
        {
            var externalIdentifier = MappedIdentity.ConstructExternalIdentifier(GalveraContentProvider.Key, $"{assetId}/{derivative}");
            // Passing true makes the service create a mapping, with its content link and GUID,
            // when none exists.
            return ToIdentity(_identityMappingService.Get(externalIdentifier, true));
        }

        private static GalveraAssetIdentity ToIdentity(MappedIdentity mappedIdentity)
        {
            // When the service returns no mapping, the caller gets null instead of an identity.
            if (mappedIdentity == null)
            {
                return null;
            }

            // the derivative may itself be a URL, so it is all that follows the asset id
            var parts = mappedIdentity.ExternalIdentifier
                .GetComponents(UriComponents.PathAndQuery, UriFormat.Unescaped)
                .TrimStart('/')
                .Split('/', 2);

            // The split stops at the first slash after trimming, so a1/web/large gives AssetId a1
            // and Derivative web/large. A path with no slash leaves Derivative null.
            return new GalveraAssetIdentity
            {
                AssetId = parts[0],
                Derivative = parts.Length > 1 ? parts[1] : null,
                ContentLink = mappedIdentity.ContentLink,
                ContentGuid = mappedIdentity.ContentGuid,
                ExternalIdentifier = mappedIdentity.ExternalIdentifier
            };
        }
    }
}
