using System;
using System.ComponentModel.DataAnnotations;

namespace Galvera.Persistent
{
    public class GalveraConfigurationData
    {
        public int Id { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
    }
}
