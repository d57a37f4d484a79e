using System.Collections.Generic;
using EPiServer.Core;

namespace Galvera
{
    /// <summary>
    /// A Galvera asset as CMS content, whatever media type it derives from
    /// </summary>
    public interface IGalveraAsset : IContent
    {
        string AssetId { get; set; }

        string AssetType { get; set; }

        string ImageUrl { get; set; }

        string TransformBaseUrl { get; set; }

        string Derivative { get; set; }

        string Original { get; set; }

        string Description { get; set; }

        /// <summary>
        /// Stored as one string joined with "~~".
        /// </summary>
        IList<string> Tags { get; set; }

        string FileSizeData { get; set; }

        long FileSize { get; }

        /// <summary>
        /// Save builds the stored options only from this JSON. Null or empty stores an empty
        /// dictionary.
        /// </summary>
        string PropertyOptionsDictionaryJson { get; set; }
    }
}
