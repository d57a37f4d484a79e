using Galvera.Configuration;
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell.Modules;
using System.Collections.Generic;

namespace Galvera
{
    /// <summary>
    /// Exposes the compact view options, the add-asset-command switch, and a comma-separated list
    /// of content type names derived from the configured asset types.
    /// </summary>
    public class GalveraModuleViewModel : ModuleViewModel
    {
        public GalveraModuleViewModel(ShellModule module, IClientResourceService clientResourceService, CompactViewOptions compactViewOptions, GalveraOptions galveraOptions)
            : base(module, clientResourceService)
        {
            Options = compactViewOptions;
            DisableGalveraAddAssetCommand = galveraOptions.DisableGalveraAddAssetCommand;

            var assetTypes = compactViewOptions.AssetTypes;

            // The generic Galvera asset type is always listed; each configured category adds a
            // core type and its Galvera type. Document and audio both add
            // episerver.core.mediadata, so with both set it appears twice. With only "image"
            // configured, the result is the asset data type, the core image type and the Galvera
            // image type.
            var allTypes = new List<string>
            {
                "galvera.contenttypes.galveraassetdata"
            };

            if (assetTypes.Contains("image"))
            {
                allTypes.Add("episerver.core.imagedata");
                allTypes.Add("galvera.contenttypes.galveraimageasset");
            }

            if (assetTypes.Contains("video"))
            {
                allTypes.Add("episerver.core.videodata");
                allTypes.Add("galvera.contenttypes.galveravideoasset");
            }

            if (assetTypes.Contains("document"))
            {
                allTypes.Add("episerver.core.mediadata");
                allTypes.Add("galvera.contenttypes.galveradocumentasset");
            }

            if (assetTypes.Contains("audio"))
            {
                allTypes.Add("episerver.core.mediadata");
                allTypes.Add("galvera.contenttypes.galveraaudioasset");
            }

            AvailableTypes = string.Join(",", allTypes);
        }

        public CompactViewOptions Options { get; set; }

        public string AvailableTypes { get; set; }

        public bool DisableGalveraAddAssetCommand { get; set; }
    }
}
