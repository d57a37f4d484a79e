// Stand-in for Optimizely CMS: attributes, small contracts and their plain implementations
// (content types, blobs, logging, service location, scheduler, notifications, shell, routing),
// only the members that the Galvera add-on and the example call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

namespace EPiServer.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ContentTypeAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string GUID { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        public bool AvailableInEditMode { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AdministrationSettingsAttribute : Attribute
    {
        public bool Visible { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute { }
}

namespace EPiServer.DataAbstraction
{
    public class ContentType
    {
        public int ID { get; init; }
        public Type ModelType { get; init; }
    }

    public interface IContentTypeRepository
    {
        ContentType Load(Type modelType);
    }

    public class ContentTypeRepository : IContentTypeRepository
    {
        private readonly ConcurrentDictionary<Type, ContentType> _types = new();

        /// <summary>
        /// Any type gets a ContentType the first time it is asked for, numbered from how many are
        /// already known, whereas the CMS repository returns null for a model type it has not
        /// registered.
        /// </summary>
        public ContentType Load(Type modelType) =>
            _types.GetOrAdd(modelType, t => new ContentType { ID = _types.Count + 1, ModelType = t });
    }

    public class SoftLink
    {
        public ContentReference OwnerContentLink { get; init; }
        public CultureInfo OwnerLanguage { get; init; }
    }

    public class ReferenceInformation
    {
        public ContentReference OwnerID { get; init; }
        public CultureInfo OwnerLanguage { get; init; }
    }

    public interface IContentSoftLinkRepository
    {
        IList<SoftLink> Load(ContentReference contentLink, bool reversed);
    }
}

namespace EPiServer.DataAccess
{
    [Flags]
    public enum SaveAction { None = 0, Publish = 1, ForceCurrentVersion = 2 }
}

namespace EPiServer.Construction
{
    using EPiServer.DataAbstraction;

    public class BuildingContext(ContentType contentType)
    {
        public ContentType ContentType { get; } = contentType;
        public IContent Parent { get; set; }
    }

    public interface IContentFactory
    {
        IContentData CreateContent(ContentType contentType, BuildingContext buildingContext);
    }

    public class ContentFactory : IContentFactory
    {
        public IContentData CreateContent(ContentType contentType, BuildingContext buildingContext)
        {
            var content = (ContentData)Activator.CreateInstance(contentType.ModelType);
            content.ContentTypeID = contentType.ID;
            content.ParentLink = buildingContext.Parent?.ContentLink;
            return content;
        }
    }
}

namespace EPiServer.Framework.Blobs
{
    public abstract class Blob(Uri id)
    {
        public Uri ID { get; } = id;
        public abstract Stream OpenRead();
        public abstract Task<IFileInfo> AsFileInfoAsync(DateTimeOffset? lastModified = null);
    }
}

namespace EPiServer.Framework.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TemplateDescriptorAttribute : Attribute
    {
        public bool Inherited { get; set; }
    }
}

namespace EPiServer.Framework.TypeScanner
{
    public interface ITypeScannerLookup
    {
        IEnumerable<Type> AllTypes { get; }
    }

    /// <summary>The types of the loaded assemblies that build on the CMS.</summary>
    public class TypeScannerLookup : ITypeScannerLookup
    {
        public IEnumerable<Type> AllTypes => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && (a == typeof(TypeScannerLookup).Assembly
                                          || a.GetReferencedAssemblies().Any(n => n.Name == typeof(TypeScannerLookup).Assembly.GetName().Name)))
            .SelectMany(a => a.GetTypes());
    }
}

namespace EPiServer.Framework.Web.Resources
{
    public interface IClientResourceService { }
}

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute { }

    public interface IInitializableModule
    {
        void Initialize(Initialization.InitializationEngine context);
        void Uninitialize(Initialization.InitializationEngine context);
    }
}

namespace EPiServer.Framework.Initialization
{
    public class InitializationEngine { }
}

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Debug(string message);
        void Information(string message);
        void Warning(string message);
        void Error(string message, Exception exception);
        void Error(string message, params object[] args);
    }

    /// <summary>Loggers that write to the console; debug messages are left out.</summary>
    public static class LogManager
    {
        /// <summary>
        /// Without a type, the logger is named EPiServer here, whereas the CMS names it after the
        /// calling class.
        /// </summary>
        public static ILogger GetLogger(Type type = null) => new ConsoleLogger(type?.Name ?? "EPiServer");

        private sealed class ConsoleLogger(string name) : ILogger
        {
            public void Debug(string message) { }
            public void Information(string message) => Write("INFO", message);
            public void Warning(string message) => Write("WARN", message);
            public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);
            public void Error(string message, params object[] args) => Write("ERROR", string.Join(" ", args.Prepend(message)));
            private void Write(string level, string message) => Console.WriteLine($"{level} {name}: {message}");
        }
    }
}

namespace EPiServer.ServiceLocation
{
    public class ServiceLocator(IServiceProvider provider)
    {
        /// <summary>
        /// Stays null until SetServiceProvider is called, so Injected&lt;T&gt;.Service throws
        /// before that; the CMS sets it itself during startup.
        /// </summary>
        public static ServiceLocator Current { get; private set; }

        public static void SetServiceProvider(IServiceProvider serviceProvider) => Current = new ServiceLocator(serviceProvider);

        public T GetInstance<T>() => provider.GetRequiredService<T>();
    }

    public struct Injected<T>
    {
        public T Service => ServiceLocator.Current.GetInstance<T>();
    }
}

namespace EPiServer.PlugIn
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ScheduledPlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string GUID { get; set; }
        public int SortIndex { get; set; }
        public bool Restartable { get; set; }
    }
}

namespace EPiServer.Scheduler
{
    public abstract class ScheduledJobBase
    {
        public bool IsStoppable { get; protected set; }
        public virtual void Stop() { }
        public abstract string Execute();
        /// <summary>
        /// Here the status message is only logged, while the CMS also shows it as the job's status
        /// while the job runs.
        /// </summary>
        protected void OnStatusChanged(string statusMessage) => Logging.LogManager.GetLogger(GetType()).Information(statusMessage);
    }
}

namespace EPiServer.Notification
{
    public interface INotificationUser
    {
        string UserName { get; }
    }

    public class NotificationUser(string userName) : INotificationUser
    {
        public string UserName { get; } = userName;
    }

    public class NotificationMessage
    {
        public string ChannelName { get; set; }
        public string Content { get; set; }
        public IEnumerable<INotificationUser> Recipients { get; set; }
        public INotificationUser Sender { get; set; }
        public string Subject { get; set; }
        public string TypeName { get; set; }
    }

    public interface INotifier
    {
        Task PostNotificationAsync(NotificationMessage notification);
    }

    /// <summary>Writes each notification to the site's log and keeps it in <see cref="Posted"/>.</summary>
    public class Notifier : INotifier
    {
        private static readonly Logging.ILogger Logger = Logging.LogManager.GetLogger(typeof(Notifier));

        public List<NotificationMessage> Posted { get; } = new();

        /// <summary>
        /// The message is kept in memory and logged at once, unlike the CMS notifier, which stores
        /// it and delivers it later through its notification providers.
        /// </summary>
        public Task PostNotificationAsync(NotificationMessage notification)
        {
            lock (Posted) Posted.Add(notification);
            Logger.Information($"Notification on {notification.ChannelName} to {string.Join(", ", notification.Recipients.Select(r => r.UserName))}: {notification.Subject} - {notification.Content}");
            return Task.CompletedTask;
        }
    }

    public class NotificationChannelOptions(bool sendImmediately)
    {
        public bool SendImmediately { get; } = sendImmediately;
    }

    public interface INotificationChannelOptionsRegistry
    {
        NotificationChannelOptions Get(string channelName);
        void Add(string channelName, NotificationChannelOptions options);
    }

    public class NotificationChannelOptionsRegistry : INotificationChannelOptionsRegistry
    {
        private readonly ConcurrentDictionary<string, NotificationChannelOptions> _options = new();
        public NotificationChannelOptions Get(string channelName) => _options.GetValueOrDefault(channelName);
        public void Add(string channelName, NotificationChannelOptions options) => _options[channelName] = options;
    }
}

namespace EPiServer.Editor
{
    public static class PageEditing
    {
        public static string GetEditUrlForLanguage(ContentReference contentLink, string language) =>
            $"/episerver/cms/#context=epi.cms.contentdata:///{contentLink}&viewsetting=viewlanguage:///{language}";
    }
}

namespace EPiServer.Web
{
    public interface IUrlSegmentGenerator
    {
        string Create(string proposedSegment);
    }

    public class UrlSegmentGenerator : IUrlSegmentGenerator
    {
        public string Create(string proposedSegment) =>
            Regex.Replace((proposedSegment ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
    }

    public class SiteDefinition
    {
        public string Name { get; init; }
        public Uri SiteUrl { get; init; }
    }

    public interface ISiteDefinitionResolver
    {
        SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcardMapped);
    }

    /// <summary>One site, named by the settings Cms:Site:Name and Cms:Site:Url.</summary>
    public class SiteDefinitionResolver(Microsoft.Extensions.Configuration.IConfiguration configuration) : ISiteDefinitionResolver
    {
        /// <summary>
        /// Gives the same site from configuration for any content and ignores both arguments,
        /// unlike the CMS, which finds the site whose start page holds the content; a missing
        /// Cms:Site:Url makes the Uri constructor throw.
        /// </summary>
        public SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcardMapped) =>
            new SiteDefinition { Name = configuration["Cms:Site:Name"], SiteUrl = new Uri(configuration["Cms:Site:Url"]) };
    }

    public static class UriUtil
    {
        public static string Combine(string baseUri, string path) =>
            baseUri == null ? path : baseUri.TrimEnd('/') + "/" + path?.TrimStart('/');
    }
}

namespace EPiServer.Web.Routing
{
    public interface IUrlResolver
    {
        string GetUrl(ContentReference contentLink);
        string GetUrl(ContentReference contentLink, string language);
    }

    /// <summary>The URL of a page of the content file; a block has none.</summary>
    public class UrlResolver(ContentStore store) : IUrlResolver
    {
        public string GetUrl(ContentReference contentLink) => store.Find(contentLink)?.Url;
        /// <summary>
        /// The language is ignored here, while the CMS resolver returns the URL of the given
        /// language version.
        /// </summary>
        public string GetUrl(ContentReference contentLink, string language) => GetUrl(contentLink);
    }
}

namespace EPiServer.Web.Mvc
{
    public abstract class PartialContentComponent<T> : Microsoft.AspNetCore.Mvc.ViewComponent where T : IContentData
    {
        public Microsoft.AspNetCore.Mvc.IViewComponentResult Invoke(T currentContent) => InvokeComponent(currentContent);
        protected abstract Microsoft.AspNetCore.Mvc.IViewComponentResult InvokeComponent(T currentContent);
    }
}

namespace EPiServer.Shell.ViewComposition
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentAttribute : Attribute { }

    [Microsoft.AspNetCore.Mvc.NonViewComponent]
    public abstract class ComponentDefinitionBase(string clientType)
    {
        public string ClientType { get; } = clientType;
        public string Title { get; set; }
        public string Description { get; set; }
        public string[] PlugInAreas { get; set; }
        public string[] Categories { get; set; }
        public IDictionary<string, object> Settings { get; } = new Dictionary<string, object>();
    }
}

namespace EPiServer.Shell.Modules
{
    using EPiServer.Framework.Web.Resources;

    public class ModuleTable { }

    public class ShellModule(string name, string routeBasePath, string resourceBasePath)
    {
        public string Name { get; } = name;
        public string RouteBasePath { get; } = routeBasePath;
        public string ResourceBasePath { get; } = resourceBasePath;

        public virtual ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService clientResourceService) =>
            new ModuleViewModel(this, clientResourceService);
    }

    public class ModuleViewModel
    {
        public ModuleViewModel(ShellModule module, IClientResourceService clientResourceService) => ModuleName = module.Name;

        public string ModuleName { get; }
    }
}

namespace EPiServer.Shell.Navigation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MenuProviderAttribute : Attribute { }

    public interface IMenuProvider
    {
        IEnumerable<MenuItem> GetMenuItems();
    }

    public class MenuItem(string text, string path)
    {
        public string Text { get; } = text;
        public string Path { get; } = path;
        public int SortIndex { get; set; }
        public string AuthorizationPolicy { get; set; }
    }

    public class UrlMenuItem(string text, string path, string url) : MenuItem(text, path)
    {
        public string Url { get; } = url;
    }
}

namespace EPiServer.Cms.Shell.UI.Rest
{
    using EPiServer.Cms.Shell.UI.Rest.Models;

    public class DefaultQueryParameters
    {
        public IEnumerable<string> TypeIdentifiers { get; set; }
        public NameValueCollection AllParameters { get; set; }
    }

    public interface IContentStoreModelCreator
    {
        T CreateContentDataStoreModel<T>(IContent content, DefaultQueryParameters queryParameters) where T : ContentDataStoreModel, new();
    }

    public class ContentStoreModelCreator : IContentStoreModelCreator
    {
        public T CreateContentDataStoreModel<T>(IContent content, DefaultQueryParameters queryParameters) where T : ContentDataStoreModel, new() =>
            new T
            {
                Name = content.Name,
                ContentLink = content.ContentLink?.ToString(),
                ContentGuid = content.ContentGuid,
                TypeIdentifier = content.GetType().FullName.ToLowerInvariant()
            };
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.Models
{
    public class ContentDataStoreModel
    {
        public string Name { get; set; }
        public string ContentLink { get; set; }
        public Guid ContentGuid { get; set; }
        public string TypeIdentifier { get; set; }
    }
}
