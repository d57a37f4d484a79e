/*
 * Models one asset-bank media item as read from JSON. Unmapped JSON fields are gathered by the
 * extension data dictionary, which is then cut down to the metadata properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvera.Api.Models
{
    /// <summary>
    /// An asset of the Galvera asset bank
    /// </summary>
    public class Media : IJsonOnDeserialized
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string Description { get; set; }

        public string Original { get; set; }

        public long FileSize { get; set; }

        public IList<string> Tags { get; set; }

        public string TransformBaseUrl { get; set; }

        public IList<string> VideoPreviewURLs { get; set; }

        public Thumbnails Thumbnails { get; set; }

        /// <summary>
        /// The metadata properties (property_…) of the asset
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> PropertyOptionsDictionary { get; set; }

        void IJsonOnDeserialized.OnDeserialized()
        {
            // Only keys starting with property_ are kept, so a reply with property_color and
            // other_flag keeps just property_color. If there are no unmapped fields, the
            // dictionary stays null.
            PropertyOptionsDictionary = PropertyOptionsDictionary?
                .Where(property => property.Key.StartsWith("property_"))
                .ToDictionary(property => property.Key, property => property.Value);
        }
    }
}
