/*
 * Sends Galvera API requests over an HttpClient that this instance owns, and reads the JSON
 * replies. Create takes the base URL from GalveraOptions. SendAsync turns the request's Query
 * object into form or query-string fields and adds the bearer token from the credentials.
 * SendRequestAsync retries an authenticated request once with a new token after a 401, then throws
 * on any status that is still a failure.
 */
using System.Collections.Generic;
using System.Linq;
using HttpStatusCode = System.Net.HttpStatusCode;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Galvera.Api.OAuth;
using Galvera.Configuration;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;

namespace Galvera.Api
{
    public class ApiRequestSender : IApiRequestSender
    {
        /// <summary>
        /// Reply parsing ignores the case of property names, so camelCase JSON fills PascalCase
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new BooleanJsonConverter() }
        };

        private readonly HttpClient _httpClient = new HttpClient();
        private readonly ICredentials _credentials;
        private readonly IApiClient _apiClient;
        private readonly string _baseUrl;

        private ApiRequestSender(ICredentials credentials, IApiClient apiClient, string baseUrl)
        {
            _credentials = credentials;
            _apiClient = apiClient;
            // Trailing slashes are trimmed because each Path is appended directly, and paths such
            // as OAuthService.TokenPath start with '/'.
            _baseUrl = baseUrl.TrimEnd('/');
        }

        public static IApiRequestSender Create(ICredentials credentials, IApiClient apiClient)
        {
            var options = ServiceLocator.Current.GetInstance<IOptions<GalveraOptions>>().Value;
            return new ApiRequestSender(credentials, apiClient, options.BaseUrl);
        }

        public Task<T> SendRequestAsync<T>(ApiRequest<T> request)
        {
            // The cast selects the non-generic overload; without it this call would resolve to
            // itself.
            return SendRequestAsync<T>((ApiRequest)request);
        }

        public async Task<T> SendRequestAsync<T>(ApiRequest request)
        {
            var response = await SendAsync(request).ConfigureAwait(false);

            // There is only one retry. A request with Authenticated false, such as the token
            // request, is not retried, so its 401 throws below and fetching a token cannot loop.
            if (response.StatusCode == HttpStatusCode.Unauthorized && request.Authenticated)
            {
                // The token is no longer accepted (it may have been stored before a restart): get a new one and try again.
                response.Dispose();
                await _apiClient.GetOAuthService().GetAccessTokenAsync().ConfigureAwait(false);
                response = await SendAsync(request).ConfigureAwait(false);
            }

            using (response)
            {
                // A non-success status throws an HttpRequestException that carries the status
                // code, and GalveraAssetLoader catches the one with 404.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false);
            }
        }

        private Task<HttpResponseMessage> SendAsync(ApiRequest request)
        {
            // Query must serialize to a JSON object. It is serialized with default options, so its
            // field names are the property names or their JsonPropertyName, and null values are
            // dropped. For example, a UsageQuery with only AssetId set gives the single field
            // asset_id.
            var parameters = request.Query == null
                ? new List<KeyValuePair<string, string>>()
                : JsonSerializer.SerializeToElement(request.Query, request.Query.GetType()).EnumerateObject()
                    .Where(property => property.Value.ValueKind != JsonValueKind.Null)
                    .Select(property => new KeyValuePair<string, string>(property.Name, property.Value.ToString()))
                    .ToList();

            var url = _baseUrl + request.Path;
            var message = request.HttpMethod == HttpMethod.Post
                ? new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(parameters) }
                : new HttpRequestMessage(request.HttpMethod, QueryHelpers.AddQueryString(url, parameters));

            if (request.Authenticated && _credentials.Token != null)
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _credentials.Token.AccessToken);
            }

            return _httpClient.SendAsync(message);
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
