/*
 * Holds one row of the GalveraStorageDatas table, keyed by AssetId and Derivative, with the list
 * and dictionary columns kept as JSON strings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Galvera.Persistent
{
    /// <summary>
    /// A stored asset derivative: a row of GalveraStorageDatas
    /// </summary>
    public class GalveraStorageData
    {
        public string AssetId { get; set; }
        public string Derivative { get; set; }
        public Guid ContentGuid { get; set; }
        public string AssetType { get; set; }
        public string Name { get; set; }
        public string ImageUrl { get; set; }
        public string Original { get; set; }
        public long FileSize { get; set; }
        public string VideoPreviewURLsSerialized { get; set; }
        public string PropertyOptionsDictionarySerialized { get; set; }
        public string TransformBaseUrl { get; set; }
        public string Description { get; set; }
        public string Tags { get; set; }

        public IList<string> VideoPreviewURLs
        {
            // Each get deserializes a new list, so changing the returned list leaves the stored
            // text as it was; assign a list back to store the change.
            get => VideoPreviewURLsSerialized == null ? null : JsonSerializer.Deserialize<List<string>>(VideoPreviewURLsSerialized);
            set => VideoPreviewURLsSerialized = value == null ? null : JsonSerializer.Serialize(value);
        }

        public Dictionary<string, JsonElement> PropertyOptionsDictionary
        {
            // A null property and a null column map to each other, and each get parses the JSON
            // again, so edits to the returned dictionary are lost unless it is set again.
            get => PropertyOptionsDictionarySerialized == null ? null : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(PropertyOptionsDictionarySerialized);
            set => PropertyOptionsDictionarySerialized = value == null ? null : JsonSerializer.Serialize(value);
        }
    }
}
