using System;
using EPiServer.Core;

namespace Galvera.ContentTypes.Models
{
    /// <summary>
    /// An asset derivative and the content that stands for it in the CMS
    /// </summary>
    public class GalveraAssetIdentity
    {
        public string AssetId { get; set; }

        /// <summary>
        /// Everything after the first '/' of the identifier; it may itself be a URL.
        /// </summary>
        public string Derivative { get; set; }

        public ContentReference ContentLink { get; set; }

        public Guid ContentGuid { get; set; }

        public Uri ExternalIdentifier { get; set; }
    }
}
