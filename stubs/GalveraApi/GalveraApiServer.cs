// Stand-in for the Galvera API service: it serves only what the add-on's client calls.
// - POST /v6/authentication/oauth2/token: any client id and secret get a new token (client credentials).
// - /api/...: only with a bearer token that it issued, else 401.
// - GET /api/v4/media/{id}/: the media of that id from the media JSON file (setting Media), re-read on each request; 404 when unknown.
// - /api/media/usage/: usages in memory; POST (form) adds or replaces one, GET lists, DELETE removes the ones that match.
// - /files/...: the asset files of the folder named by the setting Files.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;

namespace GalveraStandIn
{
    public static class GalveraApiServer
    {
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var tokens = new ConcurrentDictionary<string, bool>();
            var usages = new List<Dictionary<string, string>>();
            var mediaFile = Path.GetFullPath(app.Configuration["Media"] ?? "media.json");

            app.Use((context, next) =>
            {
                var token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
                if (context.Request.Path.StartsWithSegments("/api") && !tokens.ContainsKey(token))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return context.Response.CompleteAsync();
                }
                return next(context);
            });

            app.MapPost("/v6/authentication/oauth2/token", (HttpRequest request) =>
            {
                var form = request.Form;
                if (string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
                {
                    return Results.BadRequest(new { error = "invalid_client" });
                }
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = true;
                return Results.Json(new { access_token = token, token_type = "bearer", expires_in = 3600 });
            });

            app.MapGet("/api/v4/media/{id}/", (string id) =>
            {
                var media = JsonNode.Parse(File.ReadAllText(mediaFile)).AsArray()
                    .FirstOrDefault(item => (string)item["id"] == id);
                return media == null ? Results.NotFound() : Results.Text(media.ToJsonString(), "application/json");
            });

            const string usagePath = "/api/media/usage/";
            string[] usageKeys = ["integration_id", "asset_id", "uri"];

            app.MapPost(usagePath, (HttpRequest request) =>
            {
                var usage = request.Form.ToDictionary(field => field.Key, field => field.Value.ToString());
                lock (usages)
                {
                    usages.RemoveAll(u => usageKeys.All(key => u.GetValueOrDefault(key) == usage.GetValueOrDefault(key)));
                    usages.Add(usage);
                }
                return Results.Json(new { message = "Accepted", statusCode = 201 }, statusCode: 201);
            });

            bool Matches(Dictionary<string, string> usage, IQueryCollection query) =>
                usageKeys.All(key => !query.ContainsKey(key) || usage.GetValueOrDefault(key) == query[key]);

            app.MapGet(usagePath, (HttpRequest request) =>
            {
                lock (usages) return Results.Json(usages.Where(u => Matches(u, request.Query)).ToList());
            });

            app.MapDelete(usagePath, (HttpRequest request) =>
            {
                lock (usages) usages.RemoveAll(u => Matches(u, request.Query));
                return Results.Json(new { message = "Accepted", statusCode = 200 });
            });

            var files = Path.GetFullPath(app.Configuration["Files"] ?? "files");
            Directory.CreateDirectory(files);
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(files),
                RequestPath = "/files",
                ServeUnknownFileTypes = true
            });

            return app;
        }
    }
}
