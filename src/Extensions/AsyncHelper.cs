using System;
using System.Threading.Tasks;

namespace Galvera.Extensions
{
    public static class AsyncHelper
    {
        /// <summary>
        /// Runs an asynchronous call to its end from synchronous code
        /// </summary>
        public static T RunSync<T>(Func<Task<T>> func)
        {
            // Task.Run starts func off the caller's synchronization context, so its awaits do not
            // need that context to resume.
            return Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
