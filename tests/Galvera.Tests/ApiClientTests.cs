/*
 * Exercises the Galvera API client end to end: the getexistingasset endpoint that editors call
 * with a content link, the single-select file mode, and the access-token lifecycle. Each test
 * starts its own Site, which runs the site and a Galvera server on a fresh folder, and disposes it
 * at the end. Expected values follow the media that Site.WriteMedia writes, so every expected URL
 * is built from site.GalveraUrl.
 */
using System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Galvera.Api;
using Galvera.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Galvera.Tests
{
    public class ApiClientTests
    {
        /// <summary>
        /// Query string prefix; a test appends a content link such as Site.Sunset to ask for that
        /// asset.
        /// </summary>
        private const string ExistingAsset = "/bynderapi/getexistingasset?contentLink=";

        [Fact]
        public async Task Getexistingasset_answers_editors_with_the_asset_and_its_derivatives()
        {
            await using var site = await Site.StartAsync();
            // The roles header makes this client a signed-in editor; anonymous and Visitors
            // clients are tried at the end.
            var editor = site.Client("CmsEditors");

            var image = JsonDocument.Parse(await editor.GetStringAsync(ExistingAsset + Site.Sunset)).RootElement;
            Assert.Equal("sunset", image.GetProperty("assetId").GetString());
            Assert.Equal("Sunset", image.GetProperty("name").GetString());
            // url comes from the original entry of the media, while thumbnailUrl is the webimage
            // thumbnail, webimage being the selected derivative.
            Assert.Equal(site.GalveraUrl + "/files/original.png", image.GetProperty("url").GetString());
            Assert.Equal("IMAGE", image.GetProperty("type").GetString());
            Assert.Equal("webimage", image.GetProperty("selectedDerivative").GetString());
            Assert.Equal(site.GalveraUrl + "/files/sunset.png", image.GetProperty("thumbnailUrl").GetString());
            var derivatives = image.GetProperty("derivatives");
            Assert.Equal(site.GalveraUrl + "/files/mini.png", derivatives.GetProperty("mini").GetString());
            Assert.Equal(site.GalveraUrl + "/files/square.png", derivatives.GetProperty("square").GetString());

            var video = JsonDocument.Parse(await editor.GetStringAsync(ExistingAsset + Site.Intro)).RootElement;
            // For a video, the first entry of videoPreviewURLs is expected first in previewUrls.
            Assert.Equal(site.GalveraUrl + "/files/intro.webm", video.GetProperty("previewUrls")[0].GetString());

            // The next request answers NotFound, so the endpoint asks the Galvera server again
            // rather than reusing its earlier answer.
            site.WriteMedia(withSunset: false);
            Assert.Equal(HttpStatusCode.NotFound, (await editor.GetAsync(ExistingAsset + Site.Sunset)).StatusCode);
            // With no roles header the client is anonymous and gets Unauthorized, while a
            // signed-in Visitors user gets Forbidden.
            Assert.Equal(HttpStatusCode.Unauthorized, (await site.Client().GetAsync(ExistingAsset + Site.Intro)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await site.Client("Visitors").GetAsync(ExistingAsset + Site.Intro)).StatusCode);
        }

        [Fact]
        public async Task Getexistingasset_gives_no_derivatives_in_single_select_file_mode()
        {
            // Switches GalveraOptions to single-select file mode through the service hook that
            // Site applies at each start.
            await using var site = await Site.StartAsync(configure: services => services.Configure<GalveraOptions>(o => o.UseSingleSelectFileMode()));

            var image = JsonDocument.Parse(await site.Client("WebEditors").GetStringAsync(ExistingAsset + Site.Sunset)).RootElement;

            // The derivatives object is still present, but empty in this mode.
            Assert.Empty(image.GetProperty("derivatives").EnumerateObject());
        }

        [Fact]
        public async Task The_token_is_stored_reused_after_a_restart_and_renewed_when_expired_or_refused()
        {
            await using var site = await Site.StartAsync();
            // Reads the token straight from the SQLite table, outside the site's services.
            string StoredToken() => (string)site.Rows("SELECT AccessToken FROM GalveraConfiguration")[0][0];
            Task<Api.Models.Media> Load() => site.Get<IGalveraAssetLoader>().GetMedia("sunset");

            // The first load has to fetch a token, which is then stored.
            Assert.Equal("Sunset", (await Load()).Name);
            var first = StoredToken();
            // A restart builds new services on the same database, so an equal token afterwards
            // shows that the stored one was read back rather than a new one fetched.
            site.Restart();
            Assert.NotNull(await Load());
            Assert.Equal(first, StoredToken());

            ((GalveraApi)site.Get<IApiClient>()).GetCredentials().Token.AccessTokenExpiration = DateTime.UtcNow.AddSeconds(-1);
            // The expiration has just been moved into the past, so this load must ask for a new
            // token and store it.
            Assert.NotNull(await Load());
            var renewed = StoredToken();
            Assert.NotEqual(first, renewed);

            // Overwrites the stored token with one the server never issued, so after the restart
            // the refused token has to be replaced by a fresh one.
            site.Rows("UPDATE GalveraConfiguration SET AccessToken = 'not-issued'");
            site.Restart();
            Assert.NotNull(await Load());
            Assert.NotEqual("not-issued", StoredToken());
            Assert.NotEqual(renewed, StoredToken());
        }

        [Fact]
        public async Task An_unknown_media_id_gives_null()
        {
            await using var site = await Site.StartAsync();

            // An id absent from the media file gives null rather than an exception.
            Assert.Null(await site.Get<IGalveraAssetLoader>().GetMedia("unknown"));
        }
    }
}
