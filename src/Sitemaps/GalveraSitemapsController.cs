/*
 * Serves the stored image sitemap on the byndersitemaps route as UTF-8 XML, compressed and cached
 * for 600 seconds with a Content-Encoding vary.
 */
using Galvera.Infrastructure;
using Galvera.Persistent;
using EPiServer.Logging;
using Microsoft.AspNetCore.Mvc;

namespace Galvera.Sitemaps
{
    [Route("byndersitemaps")]
    public class GalveraSitemapsController : Controller
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(GalveraSitemapsController));

        [Compress]
        [ResponseCache(Duration = 600, VaryByHeader = "Content-Encoding")]
        public ActionResult Index()
        {
            var data = GalveraApplicationDbContext.GetWorker().FindSitemap("image");
            // A missing record and a record with null bytes both answer 404; only the second case
            // is logged.
            if (data == null)
            {
                return NotFound();
            }

            var bytes = data.Data;
            if (bytes == null)
            {
                Logger.Error("Galvera sitemap data not found");
                return new NotFoundResult();
            }

            return new FileContentResult(bytes, "text/xml; charset=utf-8");
        }
    }
}
