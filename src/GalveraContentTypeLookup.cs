/*
 * Maps a Galvera asset type and derivative to the content class that represents it. On first use
 * it scans all known types for IGalveraAsset implementations whose GalveraContentTypeAttribute has
 * a non-blank AssetType. It then groups those classes by lowercased asset type and, within each
 * group, by lowercased derivative, ordered by the attribute's Order descending. Both structures
 * are built lazily and cached for the instance's lifetime.
 */
using EPiServer.Framework.TypeScanner;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvera
{
    public class GalveraContentTypeLookup : IGalveraContentTypeLookup
    {
        private readonly ITypeScannerLookup _typeScannerLookup;
        private Dictionary<Type, GalveraContentTypeAttribute> _galveraAssetDataTypes;
        private ILookup<string, ILookup<string, Type>> _lookup;

        public GalveraContentTypeLookup(ITypeScannerLookup typeScannerLookup)
        {
            _typeScannerLookup = typeScannerLookup;
        }

        public Dictionary<Type, GalveraContentTypeAttribute> GalveraAssetDataTypes => _galveraAssetDataTypes ?? (_galveraAssetDataTypes = BuildContentTypeDictionary());

        public ILookup<string, ILookup<string, Type>> Lookup => _lookup ?? (_lookup = BuildLookup());

        /// <summary>
        /// Matching ignores case. If "image" has classes for "thumbnail" and for no derivative,
        /// then "Thumbnail" returns the first, "large" falls back to the second, and an unknown
        /// asset type returns null.
        /// </summary>
        public Type GetType(string assetType, string derivative)
        {
            derivative = derivative?.ToLowerInvariant();
            assetType = assetType?.ToLowerInvariant();

            var innerGroup = Lookup[assetType].FirstOrDefault();

            Type mediaType = innerGroup?[derivative].FirstOrDefault();

            if (mediaType == null)
            {
                if (innerGroup == null)
                {
                    return null;
                }
                // The fallback is itself null when the group has no class without a derivative.
                mediaType = innerGroup[string.Empty].FirstOrDefault();
            }

            return mediaType;
        }

        private ILookup<string, ILookup<string, Type>> BuildLookup()
        {
            return GalveraAssetDataTypes
                    .GroupBy(x => x.Value.AssetType?.ToLowerInvariant())
                    .ToLookup(x => x.Key,
                              x => x.OrderByDescending(a => a.Value.Order).ToLookup(y => y.Value.Derivative?.ToLowerInvariant() ?? string.Empty, z => z.Key));
        }

        private Dictionary<Type, GalveraContentTypeAttribute> BuildContentTypeDictionary()
        {
            var assetData = new Dictionary<Type, GalveraContentTypeAttribute>();
            foreach (var assetType in _typeScannerLookup.AllTypes.Where(t => typeof(IGalveraAsset).IsAssignableFrom(t) && t != typeof(IGalveraAsset)))
            {
                var contentType = assetType.GetCustomAttributes(false).FirstOrDefault(a => a is GalveraContentTypeAttribute) as GalveraContentTypeAttribute;
                if (!string.IsNullOrWhiteSpace(contentType?.AssetType))
                {
                    assetData.Add(assetType, contentType);
                }
            }
            return assetData;
        }
    }
}
