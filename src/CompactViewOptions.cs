/*
 * Settings for a compact view with their defaults: single-select mode, modal with header and
 * shadow DOM on, collections shown, autoload and full screen off, z-index 100.
 */
namespace Galvera
{
    public class CompactViewOptions
    {
        /// <summary>
        /// One comma-separated string; the default lists the same four values as DefaultAssetTypes.
        /// </summary>
        public string AssetTypes { get; set; } = "image,video,audio,document";
        public bool Autoload { get; set; } = false;
        public string Button { get; set; } = "Open Compact View";
        public bool Collections { get; set; } = true;
        public string DefaultEnvironment { get; set; } = "";
        public bool FullScreen { get; set; } = false;
        public bool Header { get; set; } = true;
        public string Language { get; set; } = "en_US";
        public bool Modal { get; set; } = true;
        public string Mode { get; set; } = "SingleSelect";
        public string SearchTerm { get; set; } = "";
        public bool ShadowDom { get; set; } = true;
        public int Zindex { get; set; } = 100;
    }
}
