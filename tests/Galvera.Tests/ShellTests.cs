/*
 * Checks what the site's shell endpoint reports for the Galvera add-on, and who may see its admin
 * page. The first test sets allowed derivatives, compact view asset types and the add-asset switch
 * through configuration, then reads them back from the menu, gadget and module entries. The theory
 * builds the module view model directly for each asset type, and the last test reads the admin
 * page with different roles.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Shell.Modules;
using Galvera.Configuration;
using Galvera.ContentTypes;
using Xunit;

namespace Galvera.Tests
{
    public class ShellTests
    {
        [Fact]
        public async Task The_shell_lists_the_admin_menu_item_the_gadget_and_the_module()
        {
            // AllowedDerivatives comes back as an array, while the compact view asset types stay a
            // comma string.
            await using var site = await Site.StartAsync(settings: new Dictionary<string, string>
            {
                ["Galvera:AllowedDerivatives"] = "webimage,mini",
                ["Galvera:DisableGalveraAddAssetCommand"] = "true",
                ["Galvera:CompactViewOptions:AssetTypes"] = "image,document"
            });

            var shell = JsonDocument.Parse(await site.Client().GetStringAsync("/episerver/shell")).RootElement;

            var menu = Assert.Single(shell.GetProperty("menu").EnumerateArray());
            // Text, URL and policy are joined so that one assert compares all three.
            Assert.Equal("Galvera /galvera/admin galvera:admin", $"{menu.GetProperty("text")} {menu.GetProperty("url")} {menu.GetProperty("authorizationPolicy")}");
            var gadget = Assert.Single(shell.GetProperty("gadgets").EnumerateArray());
            Assert.Equal("Galvera workspace", gadget.GetProperty("title").GetString());
            // The gadget is offered in both the CMS and the Commerce asset areas.
            Assert.Equal("""["/episerver/cms/assets","/episerver/commerce/assets"]""", gadget.GetProperty("plugInAreas").GetRawText());
            Assert.Equal("""["webimage","mini"]""", gadget.GetProperty("settings").GetProperty("AllowedDerivatives").GetRawText());
            Assert.Equal("image,document", gadget.GetProperty("settings").GetProperty("CompactViewOptions").GetProperty("assetTypes").GetString());
            var module = Assert.Single(shell.GetProperty("modules").EnumerateArray());
            // The Galvera base data type comes once, then, for image and then document, the CMS
            // base type and the Galvera content type, all lower-cased.
            Assert.Equal("galvera.contenttypes.galveraassetdata,episerver.core.imagedata,galvera.contenttypes.galveraimageasset,episerver.core.mediadata,galvera.contenttypes.galveradocumentasset",
                module.GetProperty("availableTypes").GetString());
            Assert.True(module.GetProperty("disableGalveraAddAssetCommand").GetBoolean());
        }

        [Theory]
        [InlineData("image", typeof(ImageData), typeof(GalveraImageAsset))]
        [InlineData("video", typeof(VideoData), typeof(GalveraVideoAsset))]
        [InlineData("audio", typeof(MediaData), typeof(GalveraAudioAsset))]
        [InlineData("document", typeof(MediaData), typeof(GalveraDocumentAsset))]
        public void The_module_names_the_real_content_types_of_each_asset_type(string assetType, System.Type baseType, System.Type contentType)
        {
            // Only the compact view options matter here, and the second argument is null.
            var model = new GalveraModuleViewModel(new ShellModule("Galvera", "", ""), null, new CompactViewOptions { AssetTypes = assetType }, new GalveraOptions());

            // Audio and document have no CMS base type of their own, so MediaData is named for
            // them.
            Assert.Equal(new[] { typeof(GalveraAssetData), baseType, contentType }
                .Select(t => t.FullName.ToLowerInvariant()), model.AvailableTypes.Split(','));
        }

        [Fact]
        public async Task The_admin_page_shows_the_kept_state_to_admins_only()
        {
            await using var site = await Site.StartAsync();
            // Loading one asset makes the site fetch and store a token and create its tables,
            // which the page then reports.
            await site.Get<IGalveraAssetLoader>().GetMedia("sunset");

            var page = await site.Client("WebAdmins").GetStringAsync("/galvera/admin");
            // The page shows the configured base URL and whether a token is stored.
            Assert.Contains($"<tr><th>Galvera base URL</th><td>{site.GalveraUrl}</td></tr><tr><th>Token stored</th><td>yes</td></tr>", page);
            Assert.Contains("<tr><th>Table GalveraStorageDatas</th><td>valid layout</td></tr><tr><th>Table GalveraConfiguration</th><td>valid layout</td></tr>", page);

            // Editors are refused, and anonymous callers get Unauthorized.
            Assert.Equal(HttpStatusCode.Forbidden, (await site.Client("CmsEditors").GetAsync("/galvera/admin")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await site.Client().GetAsync("/galvera/admin")).StatusCode);
        }
    }
}
