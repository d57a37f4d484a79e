/*
 * Renders any Galvera asset as a partial through a view named after its original type. For
 * example, GalveraAudioAsset content looks for a view named GalveraAudioAsset.
 */
using Galvera.ContentTypes;
using EPiServer;
using EPiServer.Framework.DataAnnotations;
using EPiServer.Web.Mvc;
using Microsoft.AspNetCore.Mvc;

namespace Galvera.Components
{
	[TemplateDescriptor(Inherited = true)]
	public class GalveraAssetDataViewComponent : PartialContentComponent<GalveraAssetData>
	{
		protected override IViewComponentResult InvokeComponent(GalveraAssetData currentContent)
		{
			return View(currentContent.GetOriginalType().Name, currentContent);
		}
	}
}
