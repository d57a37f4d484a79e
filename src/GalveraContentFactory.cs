/*
 * Builds a CMS MediaData object for one asset derivative from a Media record. Create first
 * resolves the content class for the media type and derivative and instantiates it under the
 * parent folder. It then copies the common asset fields and, depending on the concrete class, the
 * image, video, audio or document fields. Next it stamps the identity's link and GUID, marks the
 * content published and runs the metadata mapper. Finally it attaches a GalveraBlob that fetches
 * bytes over the shared HttpClient, from the image URL or, when that is empty, from the original
 * URL.
 */
using Galvera.Api.Models;
using Galvera.ContentTypes;
using Galvera.ContentTypes.Models;
using Galvera.Extensions;
using EPiServer;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAnnotations;
using EPiServer.Web;
using System;
using System.Linq;
using System.Net.Http;

namespace Galvera
{
    public class GalveraContentFactory : IGalveraContentFactory
    {
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentFactory _contentFactory;
        private readonly IGalveraAssetMetadataMapper _galveraAssetMetadataMapper;
        private readonly IGalveraContentTypeLookup _galveraContentTypeLookup;
        private readonly IContentLoader _contentLoader;
        private readonly IUrlSegmentGenerator _urlSegmentGenerator;
        private readonly HttpClient _httpClient;

        public GalveraContentFactory(
            IContentTypeRepository contentTypeRepository,
            IContentFactory contentFactory,
            IGalveraAssetMetadataMapper galveraAssetMetadataMapper,
            IGalveraContentTypeLookup galveraContentTypeLookup,
            IContentLoader contentLoader,
            IUrlSegmentGenerator urlSegmentGenerator,
            HttpClient httpClient
        )
        {
            _contentTypeRepository = contentTypeRepository;
            _contentFactory = contentFactory;
            _galveraAssetMetadataMapper = galveraAssetMetadataMapper;
            _galveraContentTypeLookup = galveraContentTypeLookup;
            _contentLoader = contentLoader;
            _urlSegmentGenerator = urlSegmentGenerator;
            _httpClient = httpClient;
        }

        public MediaData Create(ContentReference parent, GalveraAssetIdentity identity, Media media)
        {
            // A null media yields null instead of an exception, so callers must handle that case.
            if (media == null)
            {
                return null;
            }

            // Throws when no content class matches the media type and derivative; see the private
            // Create overload below.
            MediaData content = Create(parent, media.Type, identity.Derivative);

            // Common fields are mapped before the type-specific mappers because those mappers read
            // ImageUrl and Original as set here.
            MapAssetData((IGalveraAsset)content, media, identity.Derivative);

            // A class matching none of these cases keeps only the common fields.
            switch (content)
            {
                case GalveraImageAsset image:
                    MapImage(image, media, identity.Derivative);
                    break;
                case GalveraVideoAsset video:
                    MapVideo(video, media, identity.Derivative);
                    break;
                case GalveraAudioAsset audio:
                    MapAudio(audio, media, identity.Derivative);
                    break;
                case GalveraDocumentAsset document:
                    MapDocument(document, media, identity.Derivative);
                    break;
            }

            content.ContentLink = identity.ContentLink;
            content.ContentGuid = identity.ContentGuid;
            // Published status with no pending publish presents the object as the current version.
            content.Status = VersionStatus.Published;
            content.IsPendingPublish = false;


            // The mapper's result replaces content from here on.
            content = _galveraAssetMetadataMapper.MapMetadata((IGalveraAsset)content, media.PropertyOptionsDictionary) as MediaData;

            // ImageUrl takes precedence over Original as the blob source; for example, when the
            // derivative is itself an http URL, bytes are fetched from that URL and not from the
            // original file.
            var url = ((IGalveraAsset)content).Original;
            if (!string.IsNullOrEmpty(((IGalveraAsset)content).ImageUrl))
            {
                url = ((IGalveraAsset)content).ImageUrl;
            }

            if (!string.IsNullOrEmpty(url))
            {
                // The blob's own URI is the container's absolute path plus "/" plus the content
                // name, so a container path /c and the name "Logo - thumb" give /c/Logo - thumb;
                // the second URI is where the bytes come from.
                content.BinaryData = new GalveraBlob(_httpClient, new Uri(content.BinaryDataContainer,
                                      content.BinaryDataContainer.AbsolutePath + "/" + content.Name), new Uri(url));
            }

            return content;
        }

        /// <summary>
        /// Name joins the media name and the derivative, so "Logo" and "thumbnail" give "Logo -
        /// thumbnail". A derivative starting with "http" in any letter case is taken as a direct
        /// URL and becomes ImageUrl.
        /// </summary>
        protected virtual void MapAssetData(IGalveraAsset asset, Media media, string derivative)
        {
            asset.AssetId = media.Id;
            asset.AssetType = media.Type;
            asset.Derivative = derivative;
            asset.Description = media.Description;
            asset.Tags = media.Tags;
            asset.FileSizeData = media.FileSize.ToString();
            asset.Name = media.Name + " - " + derivative;
            asset.Original = media.Original;
            asset.TransformBaseUrl = media.TransformBaseUrl;
            if (!string.IsNullOrEmpty(asset.Derivative) && asset.Derivative.ToLowerInvariant().StartsWith("http"))
            {
                asset.ImageUrl = asset.Derivative;
            }
        }

        protected virtual void MapImage(GalveraImageAsset asset, Media media, string derivative)
        {
            // The original derivative always uses the source file URL, replacing any URL set by
            // MapAssetData. Other derivatives keep a direct URL, or else ask the thumbnails for
            // one by derivative name. derivative must not be null here, because Equals is called
            // on it.
            if (derivative.Equals(DefaultDerivatives.Original, StringComparison.InvariantCultureIgnoreCase))
            {
                asset.ImageUrl = media.Original;
            }
            else if (string.IsNullOrEmpty(asset.ImageUrl))
            {
                asset.ImageUrl = media.Thumbnails.GetImageUrl(derivative);
            }
            asset.RouteSegment = _urlSegmentGenerator.Create(asset.ImageUrl);
        }

        protected virtual void MapVideo(GalveraVideoAsset asset, Media media, string derivative)
        {
            if (media.Thumbnails != null)
            {
                asset.ImageUrl = media.Thumbnails.Thul;
            }
            asset.VideoPreviewURLs = media.VideoPreviewURLs;
            // The route segment comes from the first preview URL containing "mp4", else from the
            // first preview URL, else from null when there are no previews.
            asset.RouteSegment = _urlSegmentGenerator.Create(asset.VideoPreviewURLs?.FirstOrDefault(video => video.Contains("mp4")) ?? asset.VideoPreviewURLs?.FirstOrDefault());
        }

        protected virtual void MapAudio(GalveraAudioAsset asset, Media media, string derivative)
        {
            // ImageUrl is cleared first, so a direct-URL derivative from MapAssetData is dropped;
            // it is then set to the thumbnail only when thumbnails exist.
            asset.ImageUrl = string.Empty;
            if (media.Thumbnails != null)
            {
                asset.ImageUrl = media.Thumbnails.Thul;
            }
            asset.RouteSegment = _urlSegmentGenerator.Create(asset.Original);
        }

        protected virtual void MapDocument(GalveraDocumentAsset asset, Media media, string derivative)
        {
            // Same rule as audio: any direct-URL derivative is discarded, and the route segment
            // comes from the original file URL.
            asset.ImageUrl = string.Empty;
            if (media.Thumbnails != null)
            {
                asset.ImageUrl = media.Thumbnails.Thul;
            }
            asset.RouteSegment = _urlSegmentGenerator.Create(asset.Original);
        }

        private MediaData Create(ContentReference parent, string assetType, string derivative)
        {
            // The lookup falls back to the class registered with no derivative for this asset
            // type; a null result means the asset type itself is unknown.
            var type = _galveraContentTypeLookup.GetType(assetType, derivative);

            if (type == null)
            {
                throw new Exception("Unknown Galvera Asset Type");
            }

            var contentType = _contentTypeRepository.Load(type);

            // The parent reference must load as a ContentFolder for the building context.
            var buildingContext = new BuildingContext(contentType)
            {
                Parent = _contentLoader.Get<ContentFolder>(parent),
            };

            var content = _contentFactory.CreateContent(contentType, buildingContext) as MediaData;
            content.ContentTypeID = contentType.ID;
            return content;
        }
    }
}
