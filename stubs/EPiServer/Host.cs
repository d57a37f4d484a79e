// Stand-in for the Optimizely CMS host: its in-memory content store read from the site's content file, its service
// registration (AddCms), its start (service locator, initialization modules), a plain sign-in scheme and the host
// routes under /episerver/ (render content, stream its binary, delete it, run a scheduled job, list the shell).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.Data;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.TypeScanner;
using EPiServer.Notification;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Navigation;
using EPiServer.Shell.ViewComposition;
using EPiServer.Web;
using EPiServer.Web.Mvc;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EPiServer
{
    /// <summary>The site's pages and blocks, read at start from the content file named by Cms:ContentFile.</summary>
    public class ContentStore : IContentRepository, IContentSoftLinkRepository, IContentVersionRepository
    {
        public record Entry(ContentData Content, string Url, CultureInfo Language, string PublishedBy, List<ContentReference> References);

        private readonly ConcurrentDictionary<int, Entry> _entries = new();
        private readonly IContentProviderManager _providers;

        public ContentStore(IConfiguration configuration, IHostEnvironment environment, IdentityMappingService identities, IContentProviderManager providers)
        {
            _providers = providers;
            var file = configuration["Cms:ContentFile"];
            if (file == null) return;

            foreach (var item in JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, file))).RootElement.EnumerateArray())
            {
                string Text(string name) => item.TryGetProperty(name, out var value) ? value.GetString() : null;
                var url = Text("url");
                ContentData content = url == null ? new BlockData() : new PageData();
                content.ContentLink = new ContentReference(item.GetProperty("id").GetInt32());
                // A new Guid is drawn on every start, so an item's ContentGuid changes between
                // runs, unlike the CMS, which stores it with the content.
                content.ContentGuid = Guid.NewGuid();
                content.Name = Text("name");
                content.ChangedBy = Text("changedBy");
                content.CreatedBy = Text("createdBy");
                var references = item.TryGetProperty("references", out var links)
                    ? links.EnumerateArray().Select(link => link.ValueKind == JsonValueKind.Number
                        ? new ContentReference(link.GetInt32())
                        : identities.Get(new Uri(link.GetString()), true).ContentLink).ToList()
                    : new List<ContentReference>();
                _entries[content.ContentLink.ID] = new Entry(content, url, new CultureInfo(Text("language") ?? "en"), Text("publishedBy"), references);
            }
        }

        public Entry Find(ContentReference contentLink) =>
            contentLink.ProviderName == null ? _entries.GetValueOrDefault(contentLink.ID) : null;

        private IContent LoadContent(ContentReference contentLink) => contentLink.ProviderName == null
            ? Find(contentLink)?.Content
            : _providers.ProviderMap.GetProvider(contentLink.ProviderName).GetContent(contentLink);

        /// <summary>
        /// A missing item throws KeyNotFoundException in this stub, whereas the CMS throws its own
        /// ContentNotFoundException.
        /// </summary>
        public T Get<T>(ContentReference contentLink) where T : IContentData =>
            (T)(LoadContent(contentLink) ?? throw new KeyNotFoundException($"Content {contentLink} was not found"));

        /// <summary>
        /// The language argument is ignored and the single stored entry is returned, unlike the
        /// CMS, which loads the requested language branch.
        /// </summary>
        public T Get<T>(ContentReference contentLink, CultureInfo language) where T : IContentData => Get<T>(contentLink);

        public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData
        {
            if (LoadContent(contentLink) is T typed)
            {
                content = typed;
                return true;
            }
            content = default;
            return false;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData =>
            _entries.Values.Select(e => e.Content).Where(c => contentLink.Equals(c.ParentLink)).OfType<T>().ToList();

        public T GetDefault<T>(ContentReference parentLink) where T : IContentData
        {
            var content = (ContentData)Activator.CreateInstance(typeof(T));
            content.ParentLink = parentLink;
            content.ContentGuid = Guid.NewGuid();
            return (T)(object)content;
        }

        /// <summary>
        /// The SaveAction is ignored: every save replaces the stored entry at once, with no
        /// versions. The CMS instead creates a version and publishes only when the action asks for
        /// it.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action)
        {
            content.ContentLink ??= new ContentReference(_entries.Keys.DefaultIfEmpty(1).Max() + 1);
            var existing = Find(content.ContentLink);
            _entries[content.ContentLink.ID] = new Entry((ContentData)content, existing?.Url, existing?.Language ?? CultureInfo.InvariantCulture,
                existing?.PublishedBy, existing?.References ?? new List<ContentReference>());
            return content.ContentLink;
        }

        /// <summary>
        /// forceDelete is ignored for local content. The entry is removed even when other content
        /// refers to it, and its children stay. The CMS deletes descendants too, and refuses
        /// referenced content unless forceDelete is true.
        /// </summary>
        public void Delete(ContentReference contentLink, bool forceDelete)
        {
            if (contentLink.ProviderName != null)
                _providers.ProviderMap.GetProvider(contentLink.ProviderName).Delete(contentLink, forceDelete);
            else
                _entries.TryRemove(contentLink.ID, out _);
        }

        private IEnumerable<Entry> Referring(ContentReference contentLink) =>
            _entries.Values.Where(e => e.References.Contains(contentLink)).ToList();

        /// <summary>
        /// includeDescendents is ignored here, so only items that list this exact link are
        /// returned.
        /// </summary>
        public IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool includeDescendents) =>
            Referring(contentLink).Select(e => new ReferenceInformation { OwnerID = e.Content.ContentLink, OwnerLanguage = e.Language }).ToList();

        /// <summary>
        /// reversed is ignored and the links pointing to the content are always returned, while the
        /// CMS returns the links the content itself owns when reversed is false.
        /// </summary>
        public IList<SoftLink> Load(ContentReference contentLink, bool reversed) =>
            Referring(contentLink).Select(e => new SoftLink { OwnerContentLink = e.Content.ContentLink, OwnerLanguage = e.Language }).ToList();

        public ContentVersion LoadPublished(ContentReference contentLink) =>
            Find(contentLink)?.PublishedBy is { } publisher ? new ContentVersion { StatusChangedBy = publisher } : null;
    }

    public static class CmsHost
    {
        public static IServiceCollection AddCms(this IServiceCollection services)
        {
            services.AddAuthentication(HeaderAuthenticationHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, HeaderAuthenticationHandler>(HeaderAuthenticationHandler.SchemeName, null);
            services.AddAuthorization();
            services.AddControllersWithViews();
            services.AddSingleton<ContentStore>();
            services.AddSingleton<IContentRepository>(sp => sp.GetRequiredService<ContentStore>());
            services.AddSingleton<IContentLoader>(sp => sp.GetRequiredService<ContentStore>());
            services.AddSingleton<IContentSoftLinkRepository>(sp => sp.GetRequiredService<ContentStore>());
            services.AddSingleton<IContentVersionRepository>(sp => sp.GetRequiredService<ContentStore>());
            services.AddSingleton<IdentityMappingService>();
            services.AddSingleton<IContentProviderManager, ContentProviderManager>();
            services.AddSingleton<IDatabaseExecutor, SqliteDatabaseExecutor>();
            services.AddSingleton<UrlResolver>();
            services.AddSingleton<IUrlResolver>(sp => sp.GetRequiredService<UrlResolver>());
            services.AddSingleton<ISiteDefinitionResolver, SiteDefinitionResolver>();
            services.AddSingleton<IContentTypeRepository, ContentTypeRepository>();
            services.AddSingleton<IContentFactory, ContentFactory>();
            services.AddSingleton<ITypeScannerLookup, TypeScannerLookup>();
            services.AddSingleton<IUrlSegmentGenerator, UrlSegmentGenerator>();
            services.AddSingleton<INotifier, Notifier>();
            services.AddSingleton<INotificationChannelOptionsRegistry, NotificationChannelOptionsRegistry>();
            services.AddSingleton<IContentStoreModelCreator, ContentStoreModelCreator>();
            services.AddTransient<IStartupFilter, CmsStartupFilter>();
            return services;
        }

        /// <summary>The host's routes under /episerver/.</summary>
        public static IEndpointRouteBuilder MapContent(this IEndpointRouteBuilder endpoints)
        {
            endpoints.MapGet("/episerver/content/{contentLink}/render", (HttpContext context, string contentLink, IContentLoader loader, ITypeScannerLookup scanner) =>
            {
                var content = loader.Get<IContent>(new ContentReference(contentLink));
                var result = new ViewComponentResult { ViewComponentType = FindComponent(content.GetType(), scanner), Arguments = new { currentContent = content } };
                return result.ExecuteResultAsync(new ActionContext(context, context.GetRouteData(), new ActionDescriptor()));
            });
            endpoints.MapGet("/episerver/content/{contentLink}/binary", (string contentLink, IContentLoader loader) =>
                Results.Stream(loader.Get<MediaData>(new ContentReference(contentLink)).BinaryData.OpenRead()));
            endpoints.MapDelete("/episerver/content/{contentLink}", (string contentLink, IContentRepository repository) =>
            {
                repository.Delete(new ContentReference(contentLink), true);
                return Results.NoContent();
            });
            endpoints.MapPost("/episerver/jobs/{name}", (string name, ITypeScannerLookup scanner) =>
            {
                var type = scanner.AllTypes.FirstOrDefault(t => t.GetCustomAttribute<ScheduledPlugInAttribute>()?.DisplayName == name);
                return type == null ? Results.NotFound() : Results.Text(((ScheduledJobBase)Activator.CreateInstance(type)).Execute());
            });
            endpoints.MapGet("/episerver/shell", (ITypeScannerLookup scanner) =>
            {
                var types = scanner.AllTypes.Where(t => !t.IsAbstract).ToList();
                return Results.Json(new
                {
                    menu = types.Where(t => t.IsDefined(typeof(MenuProviderAttribute)))
                        .SelectMany(t => ((IMenuProvider)Activator.CreateInstance(t)).GetMenuItems()).Select(i => (object)i),
                    gadgets = types.Where(t => t.IsDefined(typeof(ComponentAttribute))).Select(t => (ComponentDefinitionBase)Activator.CreateInstance(t))
                        .Select(c => new { c.ClientType, c.Title, c.Description, c.PlugInAreas, c.Categories, c.Settings }),
                    modules = types.Where(t => t.IsSubclassOf(typeof(ShellModule))).Select(t =>
                    {
                        var name = t.Assembly.GetName().Name;
                        return (object)((ShellModule)Activator.CreateInstance(t, name, "/EPiServer/" + name, "")).CreateViewModel(new ModuleTable(), null);
                    })
                });
            });
            return endpoints;
        }

        /// <summary>The partial view component of a content type, walking its base types, as the CMS template resolver does.</summary>
        private static Type FindComponent(Type contentType, ITypeScannerLookup scanner) => contentType == null ? null :
            scanner.AllTypes.FirstOrDefault(t => !t.IsAbstract && t.BaseType is { IsGenericType: true } b
                                                 && b.GetGenericTypeDefinition() == typeof(PartialContentComponent<>) && b.GenericTypeArguments[0] == contentType)
            ?? FindComponent(contentType.BaseType, scanner);

        /// <summary>At start: the service locator, the content store, then every [InitializableModule].</summary>
        private sealed class CmsStartupFilter : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
            {
                ServiceLocator.SetServiceProvider(app.ApplicationServices);
                app.ApplicationServices.GetRequiredService<ContentStore>();
                foreach (var type in app.ApplicationServices.GetRequiredService<ITypeScannerLookup>().AllTypes
                             .Where(t => t.IsDefined(typeof(InitializableModuleAttribute)) && typeof(IInitializableModule).IsAssignableFrom(t)))
                {
                    ((IInitializableModule)Activator.CreateInstance(type)).Initialize(new InitializationEngine());
                }
                next(app);
            };
        }
    }
}

namespace EPiServer.Security
{
    /// <summary>Plain stand-in sign-in: the header X-User names the user and X-Roles its roles (comma separated); without them the request is anonymous.</summary>
    public class HeaderAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        public const string SchemeName = "StandIn";

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string user = Request.Headers["X-User"];
            if (string.IsNullOrEmpty(user))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }
            var claims = Request.Headers["X-Roles"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(role => new Claim(ClaimTypes.Role, role)).Append(new Claim(ClaimTypes.Name, user));
            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
        }
    }
}
