/*
 * Base content type shared by the audio and document assets. It stores a remote asset as CMS media
 * together with its asset metadata. FileSize is derived from the size kept as text. Properties
 * marked Editable(false) are shown read-only to editors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using EPiServer.Core;
using EPiServer.DataAnnotations;

namespace Galvera.ContentTypes
{
    public abstract class GalveraAssetData : MediaData, IGalveraAsset
    {
        [Editable(false)]
        public virtual string AssetId { get; set; }

        [Editable(false)]
        public virtual string AssetType { get; set; }

        public virtual string ImageUrl { get; set; }

        public virtual string TransformBaseUrl { get; set; }

        [Editable(false)]
        public virtual string Derivative { get; set; }

        [Editable(false)]
        public virtual string Original { get; set; }

        public virtual string UserCreated { get; set; }

        public virtual bool MarkedAsArchived { get; set; }

        public virtual bool ShowWatermark { get; set; }

        public virtual bool LimitedUsage { get; set; }

        public virtual int Views { get; set; }

        public virtual int Downloads { get; set; }

        public virtual string Description { get; set; }

        public virtual IList<string> Tags { get; set; }

        [Editable(false)]
        public virtual string FileSizeData { get; set; }

        /// <summary>
        /// For example, "20480" gives 20480. A null or empty value gives 0. Non-numeric text makes
        /// long.Parse throw FormatException, and values beyond the long range throw
        /// OverflowException.
        /// </summary>
        public long FileSize =>
            string.IsNullOrEmpty(FileSizeData) ? 0 : long.Parse(FileSizeData);

        public virtual DateTime DatePublished { get; set; }

        /// <summary>
        /// Ignore keeps this property from being stored as a content property.
        /// </summary>
        [Ignore]
#pragma warning disable EPS0001
        [Editable(false)]
#pragma warning restore EPS0001
        public virtual string PropertyOptionsDictionaryJson { get; set; }
    }
}
