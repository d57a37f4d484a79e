/*
 * Endpoint, restricted by the galvera:edit policy, that returns the remote asset behind a stored
 * content item as JSON. It loads the CMS content by reference, then fetches the current media from
 * the asset loader using the stored AssetId. It merges the two: most fields come from the media,
 * while the selected derivative and thumbnail come from the stored content. Derivatives are filled
 * in only when single-select mode is off. A missing content item or missing media gives 404.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Galvera.Api.Models;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Galvera.ContentTypes;
using EPiServer.Security;
using Galvera.Configuration;
using Galvera.Extensions;
using Microsoft.Extensions.Options;

namespace Galvera.Api
{
    [Authorize(Policy = "galvera:edit")]
    public class GalveraApiController(IContentLoader contentLoader, IGalveraAssetLoader galveraAssetLoader, IOptions<GalveraOptions> galveraOptions)
        : Controller
    {
        /// <summary>
        /// The options value is read once, when the controller is constructed.
        /// </summary>
        private readonly GalveraOptions _galveraOptions = galveraOptions.Value;

        [HttpGet("bynderapi/getexistingasset")]
        public async Task<ActionResult> GetExistingAsset(string contentLink)
        {
            var link = new ContentReference(contentLink);
            var content = contentLoader.Get<IGalveraAsset>(link);

            if (content == null)
                return NotFound();

            var media = await galveraAssetLoader.GetMedia(content.AssetId);

            if (media == null)
				return NotFound();

            // The anonymous object is serialized as-is, so these property names are the JSON keys.
            // type is upper-cased and selectedDerivative lower-cased. derivatives is an
            // ExpandoObject so keys can be added at run time. previewUrls is a one-slot array that
            // stays [null] when there is no preview.
            var result = new
            {
                assetId = media.Id,
                description = media.Description,
                derivatives = new ExpandoObject(),
                name = media.Name,
                url = media.Original,
                type = media.Type.ToUpperInvariant(),
                previewUrls = new string[1],
                selectedDerivative = content.Derivative.ToLowerInvariant(),
                thumbnailUrl = content.ImageUrl
            };

            if (media.VideoPreviewURLs != null && media.VideoPreviewURLs.Any())
            {
                // Only the first preview URL is kept; any others are dropped.
                result.previewUrls[0] = media.VideoPreviewURLs[0];
            }

            if (!_galveraOptions.SingleSelectFileMode)
            {
                // MapDerivatives adds entries to the expando. In single-select mode the client
                // gets an empty derivatives object.
                media.MapDerivatives(result.derivatives);
            }

            // Serialized with default JsonSerializer options and returned as raw application/json
            // content.
            return Content(JsonSerializer.Serialize(result), "application/json");
        }
    }
}
