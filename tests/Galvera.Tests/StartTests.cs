/*
 * Tests that starting a site creates three SQLite tables, that their layouts pass the context's
 * checks, and that the content provider is registered with a "Galvera" entry folder. Each test
 * starts its own site with Site.StartAsync and reads results through site.Rows or services from
 * site.Get. Restart shows that a stored value survives start-up and that a table with a rejected
 * layout is created again.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using Galvera.Persistent;
using Xunit;

namespace Galvera.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Sorting by name lets the tests compare against a fixed, ordered array.
        /// </summary>
        private const string Tables = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name";

        [Fact]
        public async Task Start_creates_the_tables_with_the_checked_layouts_registers_the_provider_and_keeps_rows_on_restart()
        {
            await using var site = await Site.StartAsync();

            // Each row comes back as objects, so column 0 is cast to string.
            Assert.Equal(new[] { "GalveraConfiguration", "GalveraSitemaps", "GalveraStorageDatas" }, site.Rows(Tables).ConvertAll(r => (string)r[0]));
            var db = site.Get<GalveraApplicationDbContext>();
            Assert.True(db.IsValidStorageDatasTable());
            Assert.True(db.IsValidConfigurationTable());
            var provider = Assert.IsType<GalveraContentProvider>(site.Get<IContentProviderManager>().ProviderMap.GetProvider(GalveraContentProvider.Key));
            Assert.Equal("Galvera", site.Get<IContentLoader>().Get<ContentFolder>(provider.EntryPoint).Name);

            var configuration = db.FindConfiguration();
            // Reading this value back after Restart shows that start-up keeps existing rows.
            configuration.AccessToken = "kept";
            db.UpdateConfiguration(configuration);
            site.Restart();
            Assert.Equal("kept", site.Get<GalveraApplicationDbContext>().FindConfiguration().AccessToken);
        }

        [Fact]
        public async Task Start_without_AutomaticMigration_creates_no_table()
        {
            await using var site = await Site.StartAsync(settings: new Dictionary<string, string> { ["Galvera:AutomaticMigration"] = "false" });

            Assert.Empty(site.Rows(Tables));
            Assert.False(site.Get<GalveraApplicationDbContext>().IsValidStorageDatasTable());
            // The provider is registered even when migration is off.
            Assert.NotNull(site.Get<IContentProviderManager>().ProviderMap.GetProvider(GalveraContentProvider.Key));
        }

        [Fact]
        public async Task Start_creates_again_a_table_whose_layout_is_rejected()
        {
            await using var site = await Site.StartAsync();
            // This three-column table fails the layout check, so Restart must create it again.
            site.Rows("DROP TABLE GalveraConfiguration; CREATE TABLE GalveraConfiguration (Id int, AccessToken text, RefreshToken text)");
            Assert.False(site.Get<GalveraApplicationDbContext>().IsValidConfigurationTable());

            site.Restart();

            Assert.True(site.Get<GalveraApplicationDbContext>().IsValidConfigurationTable());
        }
    }
}
