/*
 * UI hint name for Galvera asset data, held as a string constant.
 */
namespace Galvera
{
    public class UIHints
    {
        public const string Galvera = "GalveraAssetData";
    }
}
