/*
 * Fields that identify an asset usage. Their JsonPropertyName names become the form or query field
 * names when ApiRequestSender flattens them, and CreateUsageQuery adds additional.
 */
using System.Text.Json.Serialization;

namespace Galvera.Api.Models
{
    public class UsageQuery
    {
        [JsonPropertyName("integration_id")]
        public string IntegrationId { get; set; }

        [JsonPropertyName("asset_id")]
        public string AssetId { get; set; }

        [JsonPropertyName("uri")]
        public string Uri { get; set; }
    }

    public class CreateUsageQuery : UsageQuery
    {
        [JsonPropertyName("additional")]
        public string Additional { get; set; }
    }
}
