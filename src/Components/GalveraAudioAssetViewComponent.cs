/*
 * Renders an audio asset as an HTML audio player whose source is the asset's Original URL.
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
	public class GalveraAudioAssetViewComponent : PartialContentComponent<GalveraAudioAsset>
	{
		protected override IViewComponentResult InvokeComponent(GalveraAudioAsset currentContent)
		{
			// AppendHtml writes the fixed markup unencoded, while Append HTML-encodes the URL. The
			// MIME type is always audio/mpeg, whatever the file format.
			var htmlContent = new HtmlContentBuilder()
				.AppendHtml("<audio controls class=\"audio\"><source src=\"")
				.Append(currentContent.Original)
				.AppendHtml("\" type=\"audio/mpeg\" /></audio>");

			return new HtmlContentViewComponentResult(htmlContent);
		}
	}
}
