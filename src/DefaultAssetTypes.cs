/*
 * String constants for asset types, matched against the Type of loaded media.
 */
namespace Galvera
{
    public class DefaultAssetTypes
    {
        public const string Image = "image";
        public const string Video = "video";
        public const string Document = "document";
        public const string Audio = "audio";
    }
}
