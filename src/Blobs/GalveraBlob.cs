/*
 * Exposes a remote asset as a CMS blob. The blob reads its content by fetching the external URL
 * over HTTP on every read instead of holding bytes locally. OpenRead streams synchronously.
 * AsFileInfoAsync wraps the response stream in a GalveraFileInfo that carries name, length and
 * modification date. A non-success status throws in both paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using EPiServer.Framework.Blobs;
using Microsoft.Extensions.FileProviders;

namespace Galvera.ContentTypes
{
	public class GalveraBlob(HttpClient client, Uri id, Uri externalUrl) : Blob(id)
    {
        public override Stream OpenRead()
        {
            // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed to
            // the caller instead of being buffered first.
            var response = client.Send(
	            new HttpRequestMessage(HttpMethod.Get, externalUrl),
	            HttpCompletionOption.ResponseHeadersRead);

            response.EnsureSuccessStatusCode();

            return response.Content.ReadAsStream();
        }

        public override async Task<IFileInfo> AsFileInfoAsync(DateTimeOffset? lastModified = null)
        {
	        var request = new HttpRequestMessage(HttpMethod.Get, externalUrl);
	        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
	        response.EnsureSuccessStatusCode();

	        var readStream = await response.Content.ReadAsStreamAsync();

			// The name is the last segment of the blob id. Length is 0 when no Content-Length
			// header is sent. The date comes from the Last-Modified header, else the passed value,
			// else today's date.
			return new GalveraFileInfo(
				ID.Segments.Last(),
				readStream,
				response.Content.Headers.ContentLength ?? 0,
				response.Content.Headers.LastModified ?? lastModified ?? DateTime.Today);
        }
    }

	/// <summary>
	/// Read-only file descriptor over a stream that is already open. CreateReadStream hands back
	/// that same instance on every call, not a fresh stream.
	/// </summary>
	internal class GalveraFileInfo(string name, Stream readStream, long length, DateTimeOffset lastModified)
		: IFileInfo
	{
		public bool Exists => true;
		public long Length { get; } = length;
		public string PhysicalPath => null;
		public string Name { get; } = name;
		public DateTimeOffset LastModified { get; } = lastModified;
		public bool IsDirectory => false;
		public Stream CreateReadStream() => readStream;
	}
}
