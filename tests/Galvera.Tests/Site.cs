/*
 * Builds one isolated run of the example site for a test: a temporary folder holds the content
 * file, the media file, the served files and the SQLite database, a Galvera API server runs on a
 * free local port, and a WebApplicationFactory hosts the site against them. StartAsync creates a
 * Site by writing the files, starting the server and then the site, in that order, since
 * GalveraUrl is only known once the server runs. Restart keeps the folder and database, so
 * whatever the site stored survives it. Tests use Client, Get, Rows and Usages to act on that
 * state, and DisposeAsync removes it all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using EPiServer.ServiceLocation;
using GalveraStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galvera.Tests
{
    /// <summary>
    /// The example site as its Program joins it, on a new SQLite file and content file, beside the stand-in Galvera server.
    /// </summary>
    public sealed class Site : IAsyncDisposable
    {
        /// <summary>
        /// Identity URI of the sunset asset with the webimage derivative, as the content file
        /// references it.
        /// </summary>
        public const string Image = "epi.cms.identity://galvera-assets-provider/sunset/webimage";
        // content links in the order the content file names the assets
        public const string Sunset = "1__galvera-assets-provider", Intro = "2__galvera-assets-provider", SunsetMini = "3__galvera-assets-provider";

        /// <summary>
        /// Each Site gets its own folder, so runs share neither files nor database.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("galvera").FullName;
        public WebApplication Galvera { get; private set; }
        public WebApplicationFactory<Program> Factory { get; private set; }
        /// <summary>
        /// The server binds to port 0, so its real address is read from its URLs after it has
        /// started.
        /// </summary>
        public string GalveraUrl => Galvera.Urls.First();
        public IServiceProvider Services => Factory.Services;
        /// <summary>
        /// Kept so that each Restart applies the same settings and service hook again.
        /// </summary>
        private Dictionary<string, string> _settings;
        private Action<IServiceCollection> _configure;

        /// <summary>
        /// content replaces the default content file, settings are merged over the base settings,
        /// and configure runs on the site's services at every start.
        /// </summary>
        public static async Task<Site> StartAsync(string content = null, Dictionary<string, string> settings = null, Action<IServiceCollection> configure = null)
        {
            var site = new Site { _settings = settings ?? new Dictionary<string, string>(), _configure = configure };
            // The default content has pages 5 and 9 with URLs and blocks 7 and 8 without; each
            // references assets by identity URI or other content by id.
            File.WriteAllText(site.Path("content.json"), content ?? $$"""
                [ { "id": 5, "name": "Home", "url": "/", "changedBy": "ed", "publishedBy": "pub", "references": [ "{{Image}}", 7 ] },
                  { "id": 7, "name": "Teaser", "changedBy": "ed", "publishedBy": "Ed", "references": [ 8 ] },
                  { "id": 8, "name": "Inner", "references": [ "epi.cms.identity://galvera-assets-provider/intro/VIDEO" ] },
                  { "id": 9, "name": "About", "url": "/about/", "createdBy": "cre", "references": [ "epi.cms.identity://galvera-assets-provider/sunset/mini" ] } ]
                """);
            Directory.CreateDirectory(site.Path("files"));
            File.WriteAllText(site.Path("files/sunset.png"), "sunset bytes");
            // original.png holds the same bytes as sunset.png.
            File.Copy(site.Path("files/sunset.png"), site.Path("files/original.png"));
            // The server reads media.json and serves the files folder; media.json is written only
            // after the server starts, because its URLs need GalveraUrl.
            site.Galvera = GalveraApiServer.Create(["--urls", "http://127.0.0.1:0", "--Media", site.Path("media.json"), "--Files", site.Path("files")]);
            await site.Galvera.StartAsync();
            site.WriteMedia();
            // First start of the site, done through Restart while Factory is still null.
            site.Restart();
            return site;
        }

        public string Path(string name) => System.IO.Path.Combine(Folder, name);

        /// <summary>Writes the media file of the stand-in Galvera server; "{g}" stands for its URL.</summary>
        public void WriteMedia(string sunsetName = "Sunset", string webimage = "{g}/files/sunset.png", bool withSunset = true)
        {
            // The raw literal ends in a comma so that the other entries follow it inside one JSON
            // array.
            var sunset = $$"""
                { "id": "sunset", "name": "{{sunsetName}}", "type": "image", "fileSize": 12, "original": "{g}/files/original.png",
                  "thumbnails": { "webimage": "{{webimage}}", "mini": "{g}/files/mini.png", "thul": "{g}/files/thul.png", "square": "{g}/files/square.png" },
                  "property_Photographer": [ "Ann" ], "dateCreated": "2026-01-01" },
                """;
            var others = """
                { "id": "intro", "name": "Intro", "type": "video", "original": "{g}/files/intro.webm",
                  "videoPreviewURLs": [ "{g}/files/intro.webm", "{g}/files/intro.mp4" ], "thumbnails": { "thul": "{g}/files/thul.png" } },
                { "id": "jingle", "name": "Jingle", "type": "audio", "original": "{g}/files/jingle.mp3" },
                { "id": "brochure", "name": "Brochure", "type": "document", "original": "{g}/files/brochure.pdf" }
                """;
            // Each {g} becomes the server URL, and withSunset false leaves only intro, jingle and
            // brochure.
            File.WriteAllText(Path("media.json"), ("[" + (withSunset ? sunset : "") + others + "]").Replace("{g}", GalveraUrl));
        }

        /// <summary>Starts the site, again if it runs, on the same database.</summary>
        public void Restart()
        {
            // Disposing the old factory stops the running site before a new one opens the same
            // database.
            Factory?.Dispose();
            var settings = new Dictionary<string, string>
            {
                ["ConnectionStrings:EPiServerDB"] = "Data Source=" + Path("site.db"),
                ["Cms:ContentFile"] = Path("content.json"),
                ["Galvera:BaseUrl"] = GalveraUrl
            };
            // Test settings override base settings with the same key.
            foreach (var setting in _settings) settings[setting.Key] = setting.Value;
            // A new factory each time, so the site's services and anything they held in memory
            // start fresh.
            Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
                .ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(settings))
                .ConfigureServices(services => _configure?.Invoke(services)));
            Factory.StartServer();
        }

        public HttpClient Client(string roles = null)
        {
            var client = Factory.CreateClient();
            // Without roles no user headers are sent, so the request is anonymous.
            if (roles != null)
            {
                // The site takes the user name and roles from these headers.
                client.DefaultRequestHeaders.Add("X-User", "tester");
                client.DefaultRequestHeaders.Add("X-Roles", roles);
            }
            return client;
        }

        public T Get<T>() => Services.GetRequiredService<T>();

        /// <summary>
        /// Runs the SQL on a connection of its own, so it sees what the site has written; a
        /// statement that returns no rows, such as an UPDATE, gives an empty list.
        /// </summary>
        public List<object[]> Rows(string sql)
        {
            using var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path("site.db"));
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                // GetValues fills the row in column order, with NULL columns as DBNull.
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Reads every usage stored on the Galvera server with a token of its own, without going
        /// through the site.
        /// </summary>
        public async Task<JsonElement> Usages()
        {
            using var http = new HttpClient();
            // A token is requested with fixed client credentials, and the access_token from the
            // answer is then sent as a bearer token.
            var token = await http.PostAsync(GalveraUrl + "/v6/authentication/oauth2/token",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["client_id"] = "t", ["client_secret"] = "t" }));
            http.DefaultRequestHeaders.Add("Authorization", "Bearer " + JsonDocument.Parse(await token.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token"));
            return JsonDocument.Parse(await http.GetStringAsync(GalveraUrl + "/api/media/usage/")).RootElement;
        }

        public async ValueTask DisposeAsync()
        {
            Factory?.Dispose();
            await Galvera.DisposeAsync();
            // Pooled SQLite connections keep the database file open, and clearing the pools lets
            // the folder be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
