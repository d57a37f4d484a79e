/*
 * Content type attribute carrying the asset type and derivative a class represents.
 */
using EPiServer.DataAnnotations;

namespace Galvera
{
    public class GalveraContentTypeAttribute : ContentTypeAttribute
    {
        public string Derivative { get; set; }
        public string AssetType { get; set; }
    }
}
