/*
 * Renders a video asset as an HTML5 video player whose source is the first preview URL containing
 * "mp4".
 */
using System.Linq;
using Galvera.ContentTypes;
using EPiServer.Framework.DataAnnotations;
using EPiServer.Web.Mvc;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;

namespace Galvera.Components
{
	[TemplateDescriptor(Inherited = true)]
	public class GalveraVideoAssetViewComponent : PartialContentComponent<GalveraVideoAsset>
	{
		protected override IViewComponentResult InvokeComponent(GalveraVideoAsset currentContent)
		{
			// The match is a plain substring test, so any URL with "mp4" anywhere in it qualifies.
			// With no list or no match, mp4VideoUrl is null. The type is always declared as
			// video/mp4.
			var mp4VideoUrl = currentContent.VideoPreviewURLs?.FirstOrDefault(url => url.Contains("mp4"));

			var htmlContent = new HtmlContentBuilder()
				.AppendHtml("<video controls class=\"video\">")
				.AppendHtml("<source src=\"")
				.Append(mp4VideoUrl)
				.AppendHtml("\" type=\"video/mp4\" />")
				.AppendHtml("</video>");

			return new HtmlContentViewComponentResult(htmlContent);
		}
	}
}
