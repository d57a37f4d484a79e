/*
 * The OAuth token reply uses snake_case JSON names. The expiry instant is not serialized;
 * OAuthService sets it from ExpiresIn.
 */
using System;
using System.Text.Json.Serialization;

namespace Galvera.Api.Models
{
    public class Token
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonIgnore]
        public DateTime? AccessTokenExpiration { get; set; }
    }
}
