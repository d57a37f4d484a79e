/*
 * Registers what the add-on needs in the host's services: validated options, API and content
 * services, two authorization policies, this assembly's MVC parts, and a startup filter that makes
 * webhook bodies readable again. Singletons keep one instance and its state for the application's
 * life.
 */
using System;
using System.Linq;
using Galvera.Api;
using Galvera.Configuration;
using Galvera.Persistent;
using Galvera.Sitemaps;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Galvera
{
    public static class GalveraServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the add-on: its options (section "Galvera"), services, policies, controllers and view components
        /// </summary>
        public static IServiceCollection AddGalvera(this IServiceCollection services)
        {
            // Options come from the Galvera section and are checked against their data annotations
            // at start-up, so invalid settings stop the host from starting instead of failing on
            // first use.
            services.AddOptions<GalveraOptions>().BindConfiguration("Galvera").ValidateDataAnnotations().ValidateOnStart();
            // A missing CompactViewOptions subsection gives a default instance instead of null.
            services.AddSingleton(sp => sp.GetRequiredService<IConfiguration>().GetSection("Galvera:CompactViewOptions").Get<CompactViewOptions>() ?? new CompactViewOptions());
            services.AddSingleton<IsWebdamContext>(sp => () => sp.GetRequiredService<IOptions<GalveraOptions>>().Value.Webdam);

            services.AddSingleton<IApiClient, GalveraApi>();
            services.AddSingleton<IGalveraAssetLoader, GalveraAssetLoader>();
            services.AddSingleton<IGalveraAssetIdentityResolver, GalveraAssetIdentityResolver>();
            services.AddSingleton<IGalveraAssetMetadataMapper, GalveraAssetMetadataMapper>();
            services.AddSingleton<IGalveraContentTypeLookup, GalveraContentTypeLookup>();
            // AddHttpClient registers the content factory as a typed client that receives an
            // HttpClient from the client factory.
            services.AddHttpClient<IGalveraContentFactory, GalveraContentFactory>();
            services.AddSingleton<GalveraContentProvider>();
            services.AddSingleton<GalveraApplicationDbContext>();
            services.AddTransient<SitemapImageXmlGenerator>();
            services.AddSingleton<GalveraEpiNotifier>();
            services.AddTransient<GalveraContentDataFactory>();

            services.AddAuthorization(options =>
            {
                // galvera:edit admits editors and admins; galvera:admin, which
                // GalveraAdminController uses, admits only the two admin roles.
                options.AddPolicy("galvera:edit", policy => policy.RequireRole("CmsAdmins", "CmsEditors", "WebAdmins", "WebEditors"));
                options.AddPolicy("galvera:admin", policy => policy.RequireRole("CmsAdmins", "WebAdmins"));
            });

            var assembly = typeof(GalveraContentProvider).Assembly;
            services.AddControllersWithViews().ConfigureApplicationPartManager(manager =>
            {
                // The assembly is added only if no part with its name exists, so its controllers
                // and views are found once even if AddGalvera runs twice.
                if (manager.ApplicationParts.All(part => part.Name != assembly.GetName().Name))
                {
                    manager.ApplicationParts.Add(new AssemblyPart(assembly));
                }
            });

            services.AddTransient<IStartupFilter, SnsRequestBufferingStartupFilter>();
            return services;
        }

        /// <summary>
        /// The SNS webhook (byndersns) reads its body again from the start
        /// </summary>
        private sealed class SnsRequestBufferingStartupFilter : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
            {
                app.Use((context, nextMiddleware) =>
                {
                    // StartsWithSegments matches /byndersns and the paths below it, but not a
                    // longer first segment such as /byndersnsx.
                    if (context.Request.Path.StartsWithSegments("/byndersns"))
                    {
                        context.Request.EnableBuffering();
                    }

                    return nextMiddleware(context);
                });
                // Calling next after Use places this middleware ahead of the rest of the pipeline,
                // so buffering is on before any endpoint reads the body.
                next(app);
            };
        }
    }
}
