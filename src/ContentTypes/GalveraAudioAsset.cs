using System.ComponentModel.DataAnnotations;
using EPiServer.Core;
using EPiServer.DataAnnotations;

namespace Galvera.ContentTypes
{
    /// <summary>
    /// The class corresponding to the Galvera audio content type
    /// </summary>
	[GalveraContentType(
		DisplayName = "Galvera audio asset",
		GUID = "{FDF1C3F0-D20C-48B7-8950-79FF80662591}",
		Description = "Galvera audio asset",
		Order = -1,
		AssetType = "audio",
		AvailableInEditMode = false)]
	[AdministrationSettings(Visible = false)]
	public class GalveraAudioAsset : GalveraAssetData
	{
	}
}
