/*
 * An action filter that gzips the result body when the request's Accept-Encoding mentions gzip,
 * and otherwise passes the result through untouched.
 */
using System.IO.Compression;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Galvera.Infrastructure
{
    /// <summary>
    /// Answers gzip-encoded when the request accepts gzip
    /// </summary>
    public class CompressAttribute : ActionFilterAttribute
    {
        public override async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {
            var response = context.HttpContext.Response;

            if (!context.HttpContext.Request.Headers.AcceptEncoding.ToString().Contains("gzip"))
            {
                await next();
                return;
            }

            var body = response.Body;
            // leaveOpen keeps the real body usable; leaving the using block flushes the gzip
            // trailer into it before the body is restored.
            await using (var compressed = new GZipStream(body, CompressionLevel.Optimal, leaveOpen: true))
            {
                response.Headers.ContentEncoding = "gzip";
                response.Body = compressed;
                // the result sets the length of what it writes, not of what is sent
                response.OnStarting(() =>
                {
                    response.ContentLength = null;
                    return Task.CompletedTask;
                });

                await next();
            }
            // Restoring the original stream makes later middleware write to the real body, not to
            // the disposed gzip stream.
            response.Body = body;
        }
    }
}
