/*
 * Renders an image asset as an img tag. The source is ImageUrl rather than Original, and the asset
 * name is the alt text.
 */
using Galvera.ContentTypes;
using EPiServer.Framework.DataAnnotations;
using EPiServer.Web.Mvc;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;

namespace Galvera.Components
{
	[TemplateDescriptor(Inherited = true)]
	public class GalveraImageAssetViewComponent : PartialContentComponent<GalveraImageAsset>
	{
		protected override IViewComponentResult InvokeComponent(GalveraImageAsset currentContent)
		{
			// Append HTML-encodes both ImageUrl and the name before they are placed in the
			// attributes.
			var htmlContent = new HtmlContentBuilder()
				.AppendHtml("<img src=\"")
				.Append(currentContent.ImageUrl)
				.AppendHtml("\" alt=\"")
				.Append(currentContent.Name)
				.AppendHtml("\" class=\"image\" />");

			return new HtmlContentViewComponentResult(htmlContent);
		}
	}
}
