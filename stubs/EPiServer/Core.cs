// Stand-in for Optimizely CMS (EPiServer.Core): the content model, content providers and identity mapping,
// only the members that the Galvera add-on and the example call.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using EPiServer.Framework.Blobs;
using EPiServer.DataAccess;

namespace EPiServer.Core
{
    public class ContentReference : IEquatable<ContentReference>
    {
        public static readonly ContentReference RootPage = new ContentReference(1);

        public ContentReference(int id, string providerName = null) => (ID, ProviderName) = (id, providerName);

        /// <summary>Parses "id", "id_workId" or "id_workId_providerName".</summary>
        public ContentReference(string contentLink)
        {
            // The middle work-id part is read past and dropped, because this stub's
            // ContentReference holds no WorkID, unlike the CMS one, which keeps it and compares it
            // in Equals.
            var parts = contentLink.Split('_', 3);
            ID = int.Parse(parts[0]);
            ProviderName = parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null;
        }

        public int ID { get; }
        public string ProviderName { get; }

        public ContentReference ToReferenceWithoutVersion() => new ContentReference(ID, ProviderName);
        public bool Equals(ContentReference other) => other != null && other.ID == ID && other.ProviderName == ProviderName;
        public override bool Equals(object obj) => Equals(obj as ContentReference);
        public override int GetHashCode() => HashCode.Combine(ID, ProviderName);
        public override string ToString() => ProviderName == null ? ID.ToString() : $"{ID}__{ProviderName}";
    }

    public interface IContentData { }

    public interface IContent : IContentData
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        Guid ContentGuid { get; set; }
        ContentReference ParentLink { get; set; }
    }

    public interface IChangeTrackable
    {
        string ChangedBy { get; set; }
        string CreatedBy { get; set; }
    }

    public interface ILanguageSelector { }

    public enum VersionStatus { CheckedOut, Published }

    public abstract class ContentData : IContent, IChangeTrackable
    {
        public string Name { get; set; }
        public ContentReference ContentLink { get; set; }
        public Guid ContentGuid { get; set; }
        public ContentReference ParentLink { get; set; }
        public int ContentTypeID { get; set; }
        public string ChangedBy { get; set; }
        public string CreatedBy { get; set; }
        public VersionStatus Status { get; set; }
        public bool IsPendingPublish { get; set; }
        public bool IsReadOnly { get; private set; }
        public void MakeReadOnly() => IsReadOnly = true;
    }

    public class PageData : ContentData { }

    public class BlockData : ContentData { }

    public class ContentFolder : ContentData { }

    public class MediaData : ContentData
    {
        public Blob BinaryData { get; set; }
        public Uri BinaryDataContainer => new Uri($"epi.fx.blob://default/{ContentGuid:N}");
        public string RouteSegment { get; set; }
    }

    public class ImageData : MediaData { }

    public class VideoData : MediaData { }

    public class ContentVersion
    {
        public string StatusChangedBy { get; set; }
    }

    public interface IContentVersionRepository
    {
        ContentVersion LoadPublished(ContentReference contentLink);
    }

    public abstract class ContentProvider
    {
        private string _key;

        public virtual string ProviderKey => _key;

        public ContentReference EntryPoint { get; private set; }

        public virtual void Initialize(string key, NameValueCollection configParams)
        {
            _key = key;
            EntryPoint = new ContentReference(configParams["entryPoint"]);
        }

        protected abstract IContent LoadContent(ContentReference contentLink, ILanguageSelector languageSelector);

        public virtual ContentReference Save(IContent content, SaveAction action) => throw new NotSupportedException();

        public virtual void Delete(ContentReference contentLink, bool forceDelete) => throw new NotSupportedException();

        internal IContent GetContent(ContentReference contentLink) => LoadContent(contentLink, null);
    }

    public class ContentProviderMap
    {
        private readonly Dictionary<string, ContentProvider> _providers = new();

        public void AddProvider(ContentProvider provider) => _providers[provider.ProviderKey] = provider;

        public ContentProvider GetProvider(string providerName) => _providers.GetValueOrDefault(providerName);
    }

    public interface IContentProviderManager
    {
        ContentProviderMap ProviderMap { get; }
    }

    public class ContentProviderManager : IContentProviderManager
    {
        public ContentProviderMap ProviderMap { get; } = new();
    }

    public class MappedIdentity
    {
        public Uri ExternalIdentifier { get; init; }
        public ContentReference ContentLink { get; init; }
        public Guid ContentGuid { get; init; }

        public static Uri ConstructExternalIdentifier(string providerName, string providerUniqueId) =>
            new Uri($"epi.cms.identity://{providerName}/{providerUniqueId}");
    }

    /// <summary>Maps external identifiers (epi.cms.identity://provider/id) to content links of that provider, ids given in order.</summary>
    public class IdentityMappingService
    {
        /// <summary>
        /// Mappings live only in this in-memory list, with ids counted from 1 in each process, so
        /// they are lost on restart, unlike the CMS, which keeps them in its database.
        /// </summary>
        private readonly List<MappedIdentity> _identities = new();
        private int _lastId;

        public virtual MappedIdentity Get(Uri externalIdentifier, bool createMissingMapping = false)
        {
            lock (_identities)
            {
                var identity = _identities.FirstOrDefault(i => i.ExternalIdentifier == externalIdentifier);
                if (identity == null && createMissingMapping)
                {
                    identity = new MappedIdentity
                    {
                        ExternalIdentifier = externalIdentifier,
                        ContentLink = new ContentReference(++_lastId, externalIdentifier.Host),
                        ContentGuid = Guid.NewGuid()
                    };
                    _identities.Add(identity);
                }
                return identity;
            }
        }

        public virtual MappedIdentity Get(ContentReference contentLink)
        {
            lock (_identities) return _identities.FirstOrDefault(i => i.ContentLink.Equals(contentLink));
        }

        public virtual IEnumerable<MappedIdentity> List(string providerName)
        {
            lock (_identities) return _identities.Where(i => i.ContentLink.ProviderName == providerName).ToList();
        }

        public virtual void Delete(Uri externalIdentifier)
        {
            lock (_identities) _identities.RemoveAll(i => i.ExternalIdentifier == externalIdentifier);
        }
    }
}

namespace EPiServer
{
    using EPiServer.Core;
    using EPiServer.DataAbstraction;

    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContentData;
        T Get<T>(ContentReference contentLink, System.Globalization.CultureInfo language) where T : IContentData;
        bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
    }

    public interface IContentRepository : IContentLoader
    {
        T GetDefault<T>(ContentReference parentLink) where T : IContentData;
        ContentReference Save(IContent content, SaveAction action);
        void Delete(ContentReference contentLink, bool forceDelete);
        IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool includeDescendents);
    }

    public static class TypeExtensions
    {
        /// <summary>The type of a content instance; the stand-in creates no proxies, so it is the instance's own type.</summary>
        public static Type GetOriginalType(this object instance) => instance.GetType();
    }
}
