using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvera.Api.Models
{
    /// <summary>
    /// The URLs of the derivatives of an asset
    /// </summary>
    public class Thumbnails
    {
        /// <summary>
        /// Mini, WebImage and Thul bind by name, case-insensitively, so they never appear in All.
        /// </summary>
        public string Mini { get; set; }

        public string WebImage { get; set; }

        public string Thul { get; set; }

        /// <summary>
        /// The other named derivatives
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> All { get; set; }
    }
}
