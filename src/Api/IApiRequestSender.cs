/*
 * Sends API requests and reads their JSON replies; disposing it releases its HTTP resources.
 */
using System;
using System.Threading.Tasks;

namespace Galvera.Api
{
    public interface IApiRequestSender : IDisposable
    {
        Task<T> SendRequestAsync<T>(ApiRequest request);

        Task<T> SendRequestAsync<T>(ApiRequest<T> request);
    }
}
