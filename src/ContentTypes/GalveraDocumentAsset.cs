using System.ComponentModel.DataAnnotations;
using EPiServer.Core;
using EPiServer.DataAnnotations;

namespace Galvera.ContentTypes
{
    /// <summary>
    /// The class corresponding to the Galvera document content type
    /// </summary>
    [GalveraContentType(
        DisplayName = "Galvera document asset",
        GUID = "{ED952B62-7295-4E75-947D-5B24DADC7900}",
        Description = "Galvera document asset",
        Order = -1,
        AssetType = "document",
        AvailableInEditMode = false)]
    [AdministrationSettings(Visible = false)]
    public class GalveraDocumentAsset : GalveraAssetData
    {
    }
}
