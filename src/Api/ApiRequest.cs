using System.Net.Http;

namespace Galvera.Api
{
    public class ApiRequest
    {
        /// <summary>Path below GalveraOptions.BaseUrl</summary>
        public string Path { get; set; }

        public HttpMethod HttpMethod { get; set; }

        /// <summary>Sent as query string for GET and DELETE, as a form for POST</summary>
        public object Query { get; set; }

        /// <summary>Whether the request carries the bearer token</summary>
        public bool Authenticated { get; set; } = true;
    }

    /// <summary>
    /// Adds no members; it carries the response type T so SendRequestAsync can infer it from the
    /// request.
    /// </summary>
    public class ApiRequest<T> : ApiRequest
    {
    }
}
