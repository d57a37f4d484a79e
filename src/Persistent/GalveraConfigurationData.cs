/*
 * Holds one stored configuration row with its API tokens and update time. Token builds a new
 * object on each read, or returns null when no access token is stored.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Galvera.Api.Models;

namespace Galvera.Persistent
{
    public class GalveraConfigurationData
    {
        public int Id { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
        public Token Token => string.IsNullOrEmpty(AccessToken) ? null : new Token { AccessToken = AccessToken, RefreshToken = RefreshToken };
    }
}
