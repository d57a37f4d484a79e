using EPiServer.Core;

namespace Galvera
{
    /// <summary>
    /// A page URL where an asset is used
    /// </summary>
    public class GalveraAssetUsageReference
    {
        public string AssetId { get; set; }

        public ContentReference ContentReference { get; set; }

        public string Url { get; set; }
    }
}
