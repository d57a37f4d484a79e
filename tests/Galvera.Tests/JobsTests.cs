/*
 * Runs the scheduled jobs through the site's /episerver/jobs endpoint and checks their results:
 * updating stored assets from Galvera, syncing asset usages, and building the sitemap. The jobs
 * work on rows stored by earlier content loads and on the page references in the content file that
 * Site writes, so most tests load content or write new media before running a job. The message
 * each job returns is read as text and mostly compared exactly.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using Galvera.Api;
using Galvera.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Galvera.Tests
{
    public class JobsTests
    {
        /// <summary>
        /// Posts with no body and returns the job's result message.
        /// </summary>
        private static async Task<string> Run(Site site, string job) =>
            await (await site.Client().PostAsync("/episerver/jobs/" + job, null)).Content.ReadAsStringAsync();

        /// <summary>
        /// Loading these three links creates the three stored rows that the jobs work on.
        /// </summary>
        private static void LoadAll(Site site)
        {
            foreach (var contentLink in new[] { Site.Sunset, Site.Intro, Site.SunsetMini })
                site.Get<IContentLoader>().Get<IGalveraAsset>(new ContentReference(contentLink));
        }

        [Fact]
        public async Task Update_all_assets_writes_the_new_name_and_derivative_image_URL_to_every_stored_row()
        {
            await using var site = await Site.StartAsync();
            LoadAll(site);
            // Changes the name and the webimage thumbnail on the server after the rows have been
            // stored.
            site.WriteMedia(sunsetName: "Dusk", webimage: "{g}/files/dusk.png");

            // One update per stored row: sunset webimage, intro VIDEO and sunset mini.
            Assert.Equal("Finished after updating: 3 assets", await Run(site, "Galvera Update All Assets"));

            var rows = site.Rows("SELECT Derivative, Name, ImageUrl FROM GalveraStorageDatas WHERE AssetId = 'sunset' ORDER BY Derivative");
            // The mini row takes the new name too, while its thumbnail URL stays the same.
            Assert.Equal(new object[] { "mini", "Dusk - mini", site.GalveraUrl + "/files/mini.png" }, rows[0]);
            Assert.Equal(new object[] { "webimage", "Dusk - webimage", site.GalveraUrl + "/files/dusk.png" }, rows[1]);
        }

        [Fact]
        public async Task Sync_usage_replaces_the_usages_of_each_asset_with_the_page_URLs_that_use_it_through_blocks_too()
        {
            await using var site = await Site.StartAsync();
            var assetBank = await site.Get<IApiClient>().GetAssetBankManager();
            // Adds a usage at a URL no page has, which the sync has to drop.
            await assetBank.CreateUsageAsync("sunset", "/old/", "Example site");

            Assert.StartsWith("Finished after updating: 3 assets and created 3 usages.", await Run(site, "Galvera Sync Assets Usage"));

            // Reads the usages straight from the Galvera server and flattens each one into a
            // string so the set can be compared in sorted order.
            var usages = (await site.Usages()).EnumerateArray()
                .Select(u => $"{u.GetProperty("asset_id")} {u.GetProperty("uri")} {u.GetProperty("additional")} {u.GetProperty("integration_id")}")
                .OrderBy(u => u);
            // Blocks 7 and 8 have no URL, so intro, reached from Home through block 7 and block 8,
            // counts as used at Home's URL /; the /old/ usage is gone.
            Assert.Equal(new[]
            {
                "intro / Example site YOUR_INTEGRATION_ID",
                "sunset / Example site YOUR_INTEGRATION_ID",
                "sunset /about/ Example site YOUR_INTEGRATION_ID"
            }, usages);
        }

        [Fact]
        public async Task Usages_and_sitemap_entries_through_blocks_used_in_each_other_are_found_once()
        {
            // Blocks 7 and 8 reference each other, so the jobs have to stop on the cycle and count
            // the image once.
            await using var site = await Site.StartAsync(content: $$"""
                [ { "id": 5, "name": "Home", "url": "/", "references": [ 7 ] },
                  { "id": 7, "name": "Teaser", "references": [ "{{Site.Image}}", 8 ] },
                  { "id": 8, "name": "Inner", "references": [ 7 ] } ]
                """);

            // Home is the only page with a URL, giving one usage and one sitemap entry.
            Assert.StartsWith("Finished after updating: 1 assets and created 1 usages.", await Run(site, "Galvera Sync Assets Usage"));
            Assert.Equal("Finished after adding: 1/1 entries to the sitemap. ", await Run(site, "Galvera Generate Sitemaps"));
        }

        [Fact]
        public async Task Sync_usage_is_not_done_for_Webdam()
        {
            // In Webdam mode the sync job stops with a message instead of syncing.
            await using var site = await Site.StartAsync(configure: services => services.Configure<GalveraOptions>(o => o.UseWebdam()));

            Assert.Equal("Webdam does not support assets usage", await Run(site, "Galvera Sync Assets Usage"));
        }

        [Fact]
        public async Task The_sitemap_is_stored_then_replaced_and_served_gzip_encoded()
        {
            await using var site = await Site.StartAsync();
            var client = site.Client();
            // No sitemap is stored before the first run, so the endpoint answers NotFound.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/byndersitemaps")).StatusCode);

            // Home and About are the two pages with URLs; each gets the image URL of the
            // derivative it references.
            Assert.Equal("Finished after adding: 2/2 entries to the sitemap. ", await Run(site, "Galvera Generate Sitemaps"));
            var sitemap = await client.GetStringAsync("/byndersitemaps");
            Assert.Contains($"<url><loc>http://localhost:5000/</loc><image:image><image:loc>{site.GalveraUrl}/files/sunset.png</image:loc></image:image></url>", sitemap);
            // About references sunset mini, so its image is mini.png.
            Assert.Contains($"<url><loc>http://localhost:5000/about/</loc><image:image><image:loc>{site.GalveraUrl}/files/mini.png</image:loc>", sitemap);

            site.WriteMedia(webimage: "{g}/files/dusk.png");
            // Updating the stored rows first brings dusk.png into the rebuilt sitemap.
            await Run(site, "Galvera Update All Assets");
            await Run(site, "Galvera Generate Sitemaps");
            // The second run replaces the stored sitemap instead of adding another row.
            Assert.Single(site.Rows("SELECT * FROM GalveraSitemaps"));

            var request = new HttpRequestMessage(HttpMethod.Get, "/byndersitemaps");
            // Asking for gzip makes the endpoint send the sitemap compressed, so it is unzipped
            // here to check its content.
            request.Headers.AcceptEncoding.ParseAdd("gzip");
            var response = await client.SendAsync(request);
            Assert.Equal("gzip", Assert.Single(response.Content.Headers.ContentEncoding));
            var unzipped = await new StreamReader(new GZipStream(await response.Content.ReadAsStreamAsync(), CompressionMode.Decompress)).ReadToEndAsync();
            Assert.Contains(site.GalveraUrl + "/files/dusk.png", unzipped);
        }
    }
}
