using System.Collections.Generic;
using System.Text.Json;

namespace Galvera
{
    /// <summary>
    /// Puts the metadata (property_…) of the Galvera asset onto the content
    /// </summary>
    public class GalveraAssetMetadataMapper : IGalveraAssetMetadataMapper
    {
        /// <summary>
        /// Virtual so it can be overridden; an override must return a MediaData, since the caller
        /// casts the result back.
        /// </summary>
        public virtual IGalveraAsset MapMetadata(IGalveraAsset asset, Dictionary<string, JsonElement> propertyOptionsDictionary)
        {
            // With no metadata, the existing PropertyOptionsDictionaryJson is kept, not cleared.
            if (propertyOptionsDictionary != null)
            {
                asset.PropertyOptionsDictionaryJson = JsonSerializer.Serialize(propertyOptionsDictionary);
            }

            return asset;
        }
    }
}
