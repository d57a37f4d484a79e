/*
 * Renders a plain HTML status table for admins. It shows the configured base URL, whether a token
 * is stored and when it was last updated, and whether each add-on table has the expected layout.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using Galvera.Configuration;
using Galvera.Persistent;
using EPiServer.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Galvera.Controllers
{
    /// <summary>
    /// The page of the admin menu item "Galvera": the state the add-on keeps
    /// </summary>
    [Authorize(Policy = "galvera:admin")]
    public class GalveraAdminController(IOptions<GalveraOptions> galveraOptions, GalveraApplicationDbContext dbContext, IDatabaseExecutor executor)
        : Controller
    {
        [HttpGet("galvera/admin")]
        public ActionResult Index()
        {
            var configuration = dbContext.FindConfiguration();
            // An empty or missing access token counts as no token, and the update time then shows
            // as a dash.
            var hasToken = !string.IsNullOrEmpty(configuration?.AccessToken);

            // The "u" format writes the update time as yyyy-MM-dd HH:mm:ssZ.
            var state = new Dictionary<string, string>
            {
                ["Galvera base URL"] = galveraOptions.Value.BaseUrl,
                ["Token stored"] = hasToken ? "yes" : "no",
                ["Token last updated (UTC)"] = hasToken ? configuration.LastUpdatedUtc.ToString("u") : "-"
            };
            foreach (var table in GalveraSqlCreateTableCommand.All(executor, dbContext))
            {
                state[$"Table {table.TableName}"] = table.IsValid() ? "valid layout" : "missing or another layout";
            }

            // Keys and values are HTML-encoded. A null value, such as an unset BaseUrl, becomes an
            // empty cell.
            var rows = string.Concat(state.Select(row => $"<tr><th>{HtmlEncoder.Default.Encode(row.Key)}</th><td>{HtmlEncoder.Default.Encode(row.Value ?? "")}</td></tr>"));
            return Content($"<!DOCTYPE html><html><head><title>Galvera</title></head><body><h1>Galvera</h1><table>{rows}</table></body></html>", "text/html");
        }
    }
}
