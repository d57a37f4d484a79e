/*
 * Reads and writes the single stored configuration row that holds the OAuth tokens, and creates it
 * with Id 1 the first time it is needed.
 */
using System;
using Galvera.Api.Models;
using Galvera.Persistent;

namespace Galvera.Api
{
    /// <summary>
    /// The stored API configuration (the OAuth token) in the GalveraConfiguration table
    /// </summary>
    public static class GalveraConfigurationFactory
    {
        public static GalveraConfigurationData GetOrCreate()
        {
            var context = GalveraApplicationDbContext.GetWorker();
            var configuration = context.FindConfiguration();

            if (configuration == null)
            {
                configuration = new GalveraConfigurationData { Id = 1, LastUpdatedUtc = DateTime.UtcNow };
                context.InsertConfiguration(configuration);
            }

            return configuration;
        }

        public static void Save(Token token)
        {
            var configuration = GetOrCreate();
            // Only the access and refresh tokens are stored, not the computed expiry, so a token
            // that is loaded again counts as valid until the API refuses it.
            configuration.AccessToken = token.AccessToken;
            configuration.RefreshToken = token.RefreshToken;
            configuration.LastUpdatedUtc = DateTime.UtcNow;
            GalveraApplicationDbContext.GetWorker().UpdateConfiguration(configuration);
        }
    }
}
