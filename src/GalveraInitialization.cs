/*
 * Runs at CMS start-up. When AutomaticMigration is set, it runs the create-table command of each
 * add-on table and of the sitemaps table. It then makes sure a folder named Galvera exists under
 * the root page and registers the Galvera content provider with that folder as its entry point.
 * The folder is found by name, so it is created and published only on the first start.
 */
using System.Collections.Specialized;
using System.Linq;
using Galvera.Configuration;
using Galvera.Persistent;
using Galvera.Sitemaps;
using EPiServer;
using EPiServer.Core;
using EPiServer.Data;
using EPiServer.DataAccess;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Options;

namespace Galvera
{
    /// <summary>
    /// At start: creates the add-on's tables (when AutomaticMigration) and registers the Galvera content provider
    /// </summary>
    [InitializableModule]
    public class GalveraInitialization : IInitializableModule
    {
        public const string EntryPointName = "Galvera";

        public void Initialize(InitializationEngine context)
        {
            var locator = ServiceLocator.Current;

            if (locator.GetInstance<IOptions<GalveraOptions>>().Value.AutomaticMigration)
            {
                var executor = locator.GetInstance<IDatabaseExecutor>();
                foreach (var table in GalveraSqlCreateTableCommand.All(executor, locator.GetInstance<GalveraApplicationDbContext>()))
                {
                    // Each start with the option on runs these commands again.
                    table.Execute();
                }
                new SitemapsSqlCreateTableCommand(executor).Execute();
            }

            var contentRepository = locator.GetInstance<IContentRepository>();
            var entryPoint = contentRepository.GetChildren<ContentFolder>(ContentReference.RootPage).FirstOrDefault(folder => folder.Name == EntryPointName);
            if (entryPoint == null)
            {
                entryPoint = contentRepository.GetDefault<ContentFolder>(ContentReference.RootPage);
                entryPoint.Name = EntryPointName;
                contentRepository.Save(entryPoint, SaveAction.Publish);
            }

            var provider = locator.GetInstance<GalveraContentProvider>();
            // The provider is initialized with its key and entry point before it is added to the
            // provider map, and the entry point is passed as the folder's ContentLink text.
            provider.Initialize(GalveraContentProvider.Key, new NameValueCollection { ["entryPoint"] = entryPoint.ContentLink.ToString() });
            locator.GetInstance<IContentProviderManager>().ProviderMap.AddProvider(provider);
        }

        public void Uninitialize(InitializationEngine context)
        {
        }
    }
}
