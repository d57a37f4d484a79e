/*
 * Copies an asset's metadata dictionary onto CMS asset content and returns the asset.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Galvera
{
    public interface IGalveraAssetMetadataMapper
    {
        IGalveraAsset MapMetadata(IGalveraAsset asset, Dictionary<string, JsonElement> propertyOptionsDictionary);
    }
}
