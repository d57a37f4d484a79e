/*
 * Renders a document asset as a link to its Original URL, with the asset name as the link text.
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
	public class GalveraDocumentAssetViewComponent : PartialContentComponent<GalveraDocumentAsset>
	{
		protected override IViewComponentResult InvokeComponent(GalveraDocumentAsset currentContent)
		{
			// Append HTML-encodes both the URL and the name. AppendHtml writes the surrounding
			// tags unencoded.
			var htmlContent = new HtmlContentBuilder()
				.AppendHtml("<a href=\"")
				.Append(currentContent.Original)
				.AppendHtml("\" class=\"document\">")
				.Append(currentContent.Name)
				.AppendHtml("</a>");

			return new HtmlContentViewComponentResult(htmlContent);
		}
	}
}
