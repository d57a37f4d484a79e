/*
 * Checks how Galvera assets reach the CMS as content: loading through IContentLoader, storing each
 * asset in the GalveraStorageDatas table, building image URLs per derivative, rendering, deleting,
 * and mapping asset types to content types. Content links come from Site, where each number stands
 * for one asset and derivative pair; SunsetMini is sunset with the mini derivative. The last two
 * tests need no running site and build the lookup and the thumbnails directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.TypeScanner;
using Galvera.Api.Models;
using Galvera.ContentTypes;
using Galvera.Extensions;
using Xunit;

namespace Galvera.Tests
{
    public class ContentProviderTests
    {
        /// <summary>
        /// Columns read back to check what was stored; the fifth column holds the asset's property_
        /// values as JSON.
        /// </summary>
        private const string StoredRows = "SELECT AssetId, Derivative, Name, ImageUrl, PropertyOptionsDictionary FROM GalveraStorageDatas";

        /// <summary>
        /// Goes through the CMS content loader, which hands these provider links to the Galvera
        /// content provider.
        /// </summary>
        private static IGalveraAsset Load(Site site, string contentLink) =>
            site.Get<IContentLoader>().Get<IGalveraAsset>(new ContentReference(contentLink));

        [Fact]
        public async Task An_asset_is_read_from_Galvera_once_then_from_its_stored_row()
        {
            await using var site = await Site.StartAsync();

            var image = Assert.IsType<GalveraImageAsset>(Load(site, Site.Sunset));
            // The content name is the media name, a hyphen and the derivative, so Sunset with
            // webimage gives Sunset - webimage.
            Assert.Equal("Sunset - webimage", image.Name);
            Assert.Equal(site.GalveraUrl + "/files/sunset.png", image.ImageUrl);
            var row = Assert.Single(site.Rows(StoredRows));
            // One row per asset and derivative pair, matching the loaded content.
            Assert.Equal(new object[] { "sunset", "webimage", "Sunset - webimage", image.ImageUrl }, row.Take(4));
            // Only property_ fields of the media are kept, each as a list, so Photographer is kept
            // as Ann.
            Assert.Equal("""{"property_Photographer":["Ann"]}""", row[4]);

            // With the Galvera server stopped, the next load can only succeed from the stored row.
            await site.Galvera.StopAsync();
            var stored = Load(site, Site.Sunset);
            Assert.Equal("Sunset - webimage", stored.Name);
            Assert.Equal(image.ImageUrl, stored.ImageUrl);
            Assert.Contains("Photographer", stored.PropertyOptionsDictionaryJson);
            // Loading again adds no second row.
            Assert.Single(site.Rows(StoredRows));
        }

        [Fact]
        public async Task BypassStorage_stores_nothing()
        {
            // This setting is merged over Site's base settings before the site starts.
            await using var site = await Site.StartAsync(settings: new Dictionary<string, string> { ["Galvera:BypassStorage"] = "true" });

            Assert.Equal("Sunset - webimage", Load(site, Site.Sunset).Name);
            // The load still works from the server, but no row is written.
            Assert.Empty(site.Rows(StoredRows));
        }

        [Fact]
        public async Task The_original_derivative_and_a_derivative_that_is_a_URL_give_their_image_URLs()
        {
            await using var site = await Site.StartAsync();
            var resolver = site.Get<IGalveraAssetIdentityResolver>();
            var custom = site.GalveraUrl + "/files/custom.png?w=10";

            // The original derivative gives the media's original file rather than a thumbnail.
            Assert.Equal(site.GalveraUrl + "/files/original.png", Load(site, resolver.GetOrCreate("sunset", "original").ContentLink.ToString()).ImageUrl);
            // A derivative that is itself a URL is kept as given, query string included, and is
            // used as the image URL.
            var identity = resolver.GetOrCreate("sunset", custom);
            Assert.Equal(custom, resolver.Get(identity.ContentLink).Derivative);
            Assert.Equal(custom, Load(site, identity.ContentLink.ToString()).ImageUrl);
        }

        [Fact]
        public async Task Assets_render_through_their_view_components_and_stream_their_binary()
        {
            await using var site = await Site.StartAsync();
            var resolver = site.Get<IGalveraAssetIdentityResolver>();
            var client = site.Client();
            Task<string> Render(string contentLink) => client.GetStringAsync($"/episerver/content/{contentLink}/render");

            // An image renders as an img element with the webimage thumbnail as source and the
            // content name as alt text.
            Assert.Equal($"""<img src="{site.GalveraUrl}/files/sunset.png" alt="Sunset - webimage" class="image" />""", await Render(Site.Sunset));
            // The mp4 preview is used as the source even though the webm preview is listed first.
            Assert.Contains($"""<video controls class="video"><source src="{site.GalveraUrl}/files/intro.mp4" type="video/mp4" />""", await Render(Site.Intro));
            // Renaming the videoPreviewURLs key leaves intro without previews, so a newly created
            // identity for it renders with an empty source.
            File.WriteAllText(site.Path("media.json"), File.ReadAllText(site.Path("media.json")).Replace("videoPreviewURLs", "none"));
            Assert.Equal("""<video controls class="video"><source src="" type="video/mp4" /></video>""", await Render(resolver.GetOrCreate("intro", "poster").ContentLink.ToString()));
            // For audio the source is the original file.
            Assert.StartsWith($"""<audio controls class="audio"><source src="{site.GalveraUrl}/files/jingle.mp3" """, await Render(resolver.GetOrCreate("jingle", "AUDIO").ContentLink.ToString()));
            // A document renders as a link to its original file, with the content name as link
            // text.
            Assert.Equal($"""<a href="{site.GalveraUrl}/files/brochure.pdf" class="document">Brochure - DOCUMENT</a>""", await Render(resolver.GetOrCreate("brochure", "DOCUMENT").ContentLink.ToString()));

            // The binary endpoint streams the bytes that Site wrote to sunset.png.
            Assert.Equal("sunset bytes", await client.GetStringAsync($"/episerver/content/{Site.Sunset}/binary"));
        }

        [Fact]
        public async Task Deleting_an_asset_removes_its_row_and_its_identity()
        {
            await using var site = await Site.StartAsync();
            Load(site, Site.Sunset);
            Load(site, Site.SunsetMini);

            // Deletes the webimage content; the mini content of the same asset has to stay.
            await site.Client().DeleteAsync($"/episerver/content/{Site.Sunset}");

            Assert.Equal("mini", (string)Assert.Single(site.Rows(StoredRows))[1]);
            // The identity mapping for the deleted link is removed as well.
            Assert.Null(site.Get<IdentityMappingService>().Get(new ContentReference(Site.Sunset)));
        }

        [Fact]
        public async Task The_content_data_factory_gives_the_store_model_of_an_asset()
        {
            await using var site = await Site.StartAsync();

            // Cast to MediaData, which is what the factory takes.
            var model = site.Get<GalveraContentDataFactory>().Create((MediaData)Load(site, Site.Sunset));

            Assert.Equal("Sunset - webimage", model.Name);
            Assert.Equal(Site.Sunset, model.ContentLink);
            // The type identifier is the lower-cased full name of the content type.
            Assert.Equal("galvera.contenttypes.galveraimageasset", model.TypeIdentifier);
        }

        /// <summary>
        /// The attribute makes this type the match for image assets with the square derivative.
        /// </summary>
        [GalveraContentType(AssetType = "image", Derivative = "square")]
        public class SquareImage : GalveraImageAsset
        {
        }

        /// <summary>
        /// Hands the lookup a fixed list of types to use in place of a type scan.
        /// </summary>
        private class Types(params Type[] types) : ITypeScannerLookup
        {
            public IEnumerable<Type> AllTypes => types;
        }

        [Fact]
        public void Content_types_are_looked_up_by_asset_type_and_derivative_falling_back_to_the_asset_type()
        {
            // IGalveraAsset is in the list too, yet it is returned for none of the keys below.
            var lookup = new GalveraContentTypeLookup(new Types(typeof(GalveraImageAsset), typeof(SquareImage), typeof(GalveraVideoAsset), typeof(IGalveraAsset)));

            // Matching ignores case in both the asset type and the derivative.
            Assert.Equal(typeof(SquareImage), lookup.GetType("Image", "SQUARE"));
            // No type names webimage, so the image type that names no derivative is used.
            Assert.Equal(typeof(GalveraImageAsset), lookup.GetType("image", "webimage"));
            Assert.Equal(typeof(GalveraVideoAsset), lookup.GetType("video", "VIDEO"));
            // No audio type is in the list, so the lookup gives null.
            Assert.Null(lookup.GetType("audio", "AUDIO"));
        }

        [Fact]
        public void The_image_URL_of_a_derivative_is_a_default_or_a_named_thumbnail()
        {
            // Deserialized without regard to case, so the webImage key fills the same member that
            // GetImageUrl reads for WebImage.
            var thumbnails = System.Text.Json.JsonSerializer.Deserialize<Thumbnails>("""{ "webImage": "w", "mini": "m", "square": "s" }""",
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // GetImageUrl also matches derivative names without regard to case.
            Assert.Equal("w", thumbnails.GetImageUrl("WebImage"));
            Assert.Equal("m", thumbnails.GetImageUrl("mini"));
            Assert.Equal("s", thumbnails.GetImageUrl("square"));
            // A derivative with no matching member gives null.
            Assert.Null(thumbnails.GetImageUrl("thumbnail"));
            // GetImageUrl is an extension method, so it can be called on a null Thumbnails and
            // returns null.
            Assert.Null(((Thumbnails)null).GetImageUrl("mini"));
        }
    }
}
