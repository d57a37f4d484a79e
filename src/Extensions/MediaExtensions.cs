/*
 * Reads derivative image URLs from a media item's thumbnails. GetImageUrl looks a name up in the
 * three fixed properties first and then in the extra named derivatives. MapDerivatives calls it
 * for the fixed names and for every extra name, and copies each URL it finds onto a dynamic
 * object.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using Galvera.Api.Models;

namespace Galvera.Extensions
{
    public static class MediaExtensions
    {
        /// <summary>
        /// The image URL of a derivative: a default one or another named one
        /// </summary>
        public static string GetImageUrl(this Thumbnails thumbnails, string derivative)
        {
            if (thumbnails == null)
            {
                return null;
            }

            // The lowercased name is compared with the DefaultDerivatives constants. A null name
            // falls to the default branch and gives null.
            switch (derivative?.ToLowerInvariant())
            {
                case DefaultDerivatives.Mini:
                    return thumbnails.Mini;
                case DefaultDerivatives.WebImage:
                    return thumbnails.WebImage;
                case DefaultDerivatives.Thul:
                    return thumbnails.Thul;
                default:
                    // Extra names are looked up exactly as given, and only a JSON string value
                    // counts, so a number or object entry gives null.
                    return derivative != null && thumbnails.All != null
                           && thumbnails.All.TryGetValue(derivative, out var url) && url.ValueKind == JsonValueKind.String
                        ? url.GetString()
                        : null;
            }
        }

        /// <summary>
        /// Adds each derivative of the media, by name, with its URL
        /// </summary>
        public static void MapDerivatives(this Media media, ExpandoObject derivatives)
        {
            var thumbnails = media.Thumbnails;
            if (thumbnails == null)
            {
                return;
            }

            var named = (IDictionary<string, object>)derivatives;
            foreach (var derivative in new[] { DefaultDerivatives.Mini, DefaultDerivatives.WebImage, DefaultDerivatives.Thul }
                         .Concat(thumbnails.All?.Keys ?? Enumerable.Empty<string>()))
            {
                var url = thumbnails.GetImageUrl(derivative);
                if (url != null)
                {
                    // The indexer overwrites when a name repeats instead of throwing, and
                    // derivatives without a URL are left out.
                    named[derivative] = url;
                }
            }
        }
    }
}
