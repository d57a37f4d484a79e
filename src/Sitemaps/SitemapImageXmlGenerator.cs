using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;

namespace Galvera.Sitemaps
{
    /// <summary>
    /// Builds a single image sitemap (a urlset with the image namespace) from content entries and
    /// can store it under the type "image".
    /// </summary>
    public class SitemapImageXmlGenerator
    {
        protected const int MaxSitemapEntryCount = 50000; // per https://support.google.com/webmasters/answer/183668
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(SitemapImageXmlGenerator));

        private readonly IUrlResolver _urlResolver;
        private readonly ISiteDefinitionResolver _siteDefinitionResolver;
        protected bool StopGeneration { get; private set; }

        public SitemapImageXmlGenerator(IUrlResolver urlResolver, ISiteDefinitionResolver siteDefinitionResolver) =>
            (_urlResolver, _siteDefinitionResolver) = (urlResolver, siteDefinitionResolver);

        /// <summary>
        /// Generates Google Sitemap XML File - https://support.google.com/webmasters/answer/183668
        /// </summary>
        /// <param name="entries">Sitemap of image urls</param>
        /// <param name="persistData">If true, store generated XML file otherwise just return it</param>
        /// <returns>True if generating sitemap is successful; False is generating sitemap is unsuccessful</returns>
        public virtual bool Generate(IEnumerable<SitemapEntryInfo> entries, bool persistData, out int entryCount)
        {
            try
            {
                // The out parameter is set first because the early null return must also assign
                // it.
                entryCount = 0;

                if (entries == null) { return false; }

                XNamespace ns = @"http://www.sitemaps.org/schemas/sitemap/0.9";
                XNamespace ns_image = @"http://www.google.com/schemas/sitemap-image/1.1";
                XElement xml = new XElement(ns + "urlset",
                    new XAttribute(XNamespace.Xmlns + "image", ns_image.NamespaceName));
                List<XElement> urlElements = new List<XElement>();

                foreach (var entry in entries)
                {
                    // Entries past the cap are dropped but the loop still runs to the end, so one
                    // error is logged for each extra entry and entryCount never exceeds the cap.
                    if (entryCount < MaxSitemapEntryCount)
                    {
                        urlElements.Add(
                            new XElement(ns + "url",
                                new XElement(ns + "loc", GetAbsoluteUrl(entry.ContentReference)),
                                new XElement(ns_image + "image", new XElement(ns_image + "loc", entry.AssetData.ImageUrl))));
                        entryCount++;
                    }
                    else
                    {
                        Logger.Error($"Galvera Sitemaps - too many entries. Max allowed is {MaxSitemapEntryCount}.");
                    }
                }

                xml.Add(urlElements);

                var sitemapData = new XDocument(new XDeclaration("1.0", "utf-8", null));
                sitemapData.Add(xml);

                var data = new GalveraSitemapData
                {
                    Type = "image"
                };

                using (var memoryStream = new MemoryStream())
                {
                    // UTF8Encoding(false) writes no byte-order mark, so the bytes begin directly
                    // with the declaration that names utf-8.
                    var writer = new XmlTextWriter(memoryStream, new UTF8Encoding(false));
                    sitemapData.Save(writer);
                    // Flush before ToArray, or buffered XML could be missing from the copied
                    // bytes.
                    writer.Flush();

                    data.Data = memoryStream.ToArray();
                }

                // Stop is checked only here. The document is still built in full, and the method
                // still returns true when saving is skipped.
                if (persistData && !StopGeneration)
                {
                    // persist data
                    data.ModifiedUtc = DateTime.UtcNow;
                    var context = Persistent.GalveraApplicationDbContext.GetWorker();
                    // Only one row exists per type. An existing row has its data and timestamp
                    // overwritten instead of getting a second row.
                    var original = context.FindSitemap("image");
                    if (original == null)
                    {
                        context.InsertSitemap(data);
                    }
                    else
                    {
                        original.Data = data.Data;
                        original.ModifiedUtc = data.ModifiedUtc;
                        context.UpdateSitemap(original);
                    }

                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Galvera Error on generating sitemap" + Environment.NewLine + ex);
                // Any failure resets the count to 0, even if entries were already added.
                entryCount = 0;
                return false;
            }
        }

        public void Stop()
        {
            // The flag is never cleared, so this instance skips persisting on every later call.
            StopGeneration = true;
        }

        /// <summary>
        /// Gets absolute URL for a ContentReference
        /// </summary>
        /// <param name="contentReference"></param>
        /// <returns></returns>
        protected string GetAbsoluteUrl(ContentReference contentReference)
        {
            Uri absoluteUrl;

            var siteDefinition = _siteDefinitionResolver.GetByContent(contentReference, true);
            var url = _urlResolver.GetUrl(contentReference);

            // Both branches rebuild the URL on the site definition's host. For an absolute URL
            // only AbsolutePath is kept, which drops its host, query string and fragment.
            if (!IsAbsoluteUrl(url, out absoluteUrl))
            {
                // if url was relative, add it to domain of current site
                url = UriUtil.Combine(siteDefinition?.SiteUrl.ToString(), url);
            }
            else
            {
                // if url was absolute, add the domain of site it was generated for to current site (as it may be not the current site)
                url = UriUtil.Combine(siteDefinition?.SiteUrl.ToString(), absoluteUrl.AbsolutePath);
            }

            return url;
        }

        protected bool IsAbsoluteUrl(string url, out Uri absoluteUri)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out absoluteUri);
        }
    }
}
