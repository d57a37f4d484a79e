/*
 * Derivative names; the SNS controller checks all five as identities when an image is deleted or
 * archived.
 */
namespace Galvera
{
    public class DefaultDerivatives
    {
        public const string Mini = "mini";
        public const string WebImage = "webimage";
        public const string Thul = "thul";
        public const string Thumbnail = "thumbnail";
        public const string Original = "original";
    }
}
