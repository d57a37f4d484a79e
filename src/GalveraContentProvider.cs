/*
 * Serves Galvera assets as CMS content through a content provider registered under Key.
 * LoadContent resolves a content link to an asset ID and derivative. Unless BypassStorage is set,
 * it reads cached fields from local storage; without a stored row, it fetches the Media from the
 * Galvera loader. Either way, the content factory builds the MediaData. A first load with storage
 * enabled persists the result through Save, which inserts or updates a GalveraStorageData row
 * keyed by asset ID and derivative. Delete removes that row and the identity mapping.
 */
using Galvera.Api.Models;
using Galvera.ContentTypes;
using Galvera.Extensions;
using Galvera.Persistent;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Galvera
{
    public class GalveraContentProvider : ContentProvider
    {
        private readonly IGalveraContentFactory _galveraContentFactory;
        public const string Key = "galvera-assets-provider";
        /// <summary>
        /// Log entries use the logger named for GalveraUpdateAssetsJob, not for this class.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(GalveraUpdateAssetsJob));
        private readonly IdentityMappingService _identityMappingService;
        private readonly IGalveraAssetLoader _galveraAssetLoader;
        private readonly Configuration.GalveraOptions _galveraOptions;
        private readonly IGalveraAssetIdentityResolver _galveraAssetIdentityResolver;

        public GalveraContentProvider(
            IGalveraContentFactory galveraContentFactory,
            IdentityMappingService identityMappingService,
            IGalveraAssetLoader galveraAssetLoader,
            IOptions<Configuration.GalveraOptions> galveraOptions,
            IGalveraAssetIdentityResolver galveraAssetIdentityResolver)
        {
            _galveraContentFactory = galveraContentFactory;
            _identityMappingService = identityMappingService;
            _galveraAssetLoader = galveraAssetLoader;
            _galveraAssetIdentityResolver = galveraAssetIdentityResolver;
            _galveraOptions = galveraOptions.Value;
        }

        public override string ProviderKey => Key;

        protected override IContent LoadContent(ContentReference contentLink, ILanguageSelector languageSelector)
        {
            // Resolution runs outside the try, so a failure here is not logged by the catch below.
            var identity = _galveraAssetIdentityResolver.Get(contentLink);
            var context = GalveraApplicationDbContext.GetWorker();
            try
            {
                GalveraStorageData galveraStorageData = null;

                // With BypassStorage set, storage is neither read here nor written below, so every
                // load goes to the loader.
                if (!_galveraOptions.BypassStorage)
                {
                    galveraStorageData = context.FindAsset(identity.AssetId, identity.Derivative);
                }

                Media media = new Media();

                if (galveraStorageData != null)
                {
                    media.VideoPreviewURLs = galveraStorageData.VideoPreviewURLs;

                    media.Id = galveraStorageData.AssetId;
                    media.Type = galveraStorageData.AssetType;
                    media.FileSize = galveraStorageData.FileSize;
                    media.Name = galveraStorageData.Name;
                    media.Original = galveraStorageData.Original;
                    media.Description = galveraStorageData.Description;
                    if (!string.IsNullOrEmpty(galveraStorageData.Tags))
                    {
                        // Tags are stored as one string joined by "~~", matching Save; "red~~blue"
                        // becomes ["red", "blue"]. Blank stored tags leave media.Tags unset.
                        media.Tags = galveraStorageData.Tags.Split(new string[] { "~~" }, StringSplitOptions.None);
                    }
                    media.TransformBaseUrl = galveraStorageData.TransformBaseUrl;
                    media.PropertyOptionsDictionary = galveraStorageData.PropertyOptionsDictionary;
                }
                else
                {
                    // The loader call is awaited synchronously through AsyncHelper, because
                    // LoadContent returns a value rather than a task.
                    media = AsyncHelper.RunSync(async () =>
                      await _galveraAssetLoader.GetMedia(identity.AssetId).ConfigureAwait(false));
                }
                var mediaData = _galveraContentFactory.Create(EntryPoint, identity, media);

                if (galveraStorageData != null)
                {
                    // The stored name already carries the derivative suffix, since Save stores
                    // asset.Name; without this override, "Logo - thumb" would be rebuilt as "Logo
                    // - thumb - thumb".
                    mediaData.Name = galveraStorageData.Name;
                }

                // A stored ImageUrl overrides the URL the factory derived.
                if (galveraStorageData != null && !string.IsNullOrEmpty(galveraStorageData.ImageUrl))
                {
                    ((IGalveraAsset)mediaData).ImageUrl = galveraStorageData.ImageUrl;
                }

                // Only a load that found no stored row is persisted. The metadata is serialized to
                // JSON because Save rebuilds the stored dictionary from
                // PropertyOptionsDictionaryJson.
                if (galveraStorageData == null && !_galveraOptions.BypassStorage)
                {
                    ((IGalveraAsset)mediaData).PropertyOptionsDictionaryJson = JsonSerializer.Serialize(media.PropertyOptionsDictionary);
                    Save(mediaData, SaveAction.ForceCurrentVersion | SaveAction.Publish);
                }

                // The object is frozen only after Save, which may assign its ContentLink.
                mediaData.MakeReadOnly();

                return mediaData;
            }
            catch (Exception ex)
            {
                // The error is logged with the asset ID and derivative, then rethrown unchanged.
                Logger.Error($"GalveraContentProvider - error retrieving asset: {identity.AssetId} - {identity.Derivative}.", ex);
                throw;
            }
        }

        public override ContentReference Save(IContent content, SaveAction action)
        {
            var context = GalveraApplicationDbContext.GetWorker();

            // Only IGalveraAsset content can be stored; anything else throws ArgumentException.
            if (!(content is IGalveraAsset asset))
            {
                throw new ArgumentException("The content needs to be of type GalveraAssetData");
            }

            if (asset.ContentLink == null)
            {
                // A missing link is taken from the identity resolver, which creates a mapping when
                // none exists.
                var identity = _galveraAssetIdentityResolver.GetOrCreate(asset.AssetId, asset.Derivative);
                asset.ContentLink = identity.ContentLink;
            }

            var galveraStorageData = context.FindAsset(asset.AssetId, asset.Derivative);

            // A row that already exists for the asset and derivative is updated; otherwise a new
            // row is inserted.
            bool isNew = false;
            if (galveraStorageData == null)
            {
                galveraStorageData = new GalveraStorageData();
                isNew = true;
            }

            galveraStorageData.AssetId = asset.AssetId;
            galveraStorageData.AssetType = asset.AssetType;
            galveraStorageData.Name = asset.Name;
            galveraStorageData.ContentGuid = asset.ContentGuid;
            galveraStorageData.Derivative = asset.Derivative;
            galveraStorageData.FileSize = asset.FileSize;
            galveraStorageData.ImageUrl = asset.ImageUrl;
            galveraStorageData.Original = asset.Original;
            galveraStorageData.Description = asset.Description;
            galveraStorageData.TransformBaseUrl = asset.TransformBaseUrl;
            // Empty JSON gives an empty dictionary instead of a deserialization call.
            galveraStorageData.PropertyOptionsDictionary = string.IsNullOrEmpty(asset.PropertyOptionsDictionaryJson) ? new Dictionary<string, JsonElement>() : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(asset.PropertyOptionsDictionaryJson);
            // Null tags leave the stored tags as they were on update, and unset on insert.
            if (asset.Tags != null)
            {
                galveraStorageData.Tags = string.Join("~~", asset.Tags);
            }

            // Preview URLs are stored only for video assets.
            if (content is ContentTypes.GalveraVideoAsset galveraVideoAsset)
            {
                galveraStorageData.VideoPreviewURLs = galveraVideoAsset.VideoPreviewURLs;
            }

            if (isNew)
            {
                context.InsertAsset(galveraStorageData);
            }
            else
            {
                context.UpdateAsset(galveraStorageData);
            }
            return asset.ContentLink;
        }

        public override void Delete(ContentReference contentLink, bool forceDelete)
        {
            // The storage row is removed before the identity mapping; forceDelete is not read.
            var context = GalveraApplicationDbContext.GetWorker();
            var identity = _galveraAssetIdentityResolver.Get(contentLink);
            context.DeleteAsset(identity.AssetId, identity.Derivative);
            _identityMappingService.Delete(identity.ExternalIdentifier);
        }
    }
}
