/*
 * Options for the integration. ClientId, ClientSecret and BaseUrl are marked required for
 * data-annotation validation. Webdam and SingleSelectFileMode can only be turned on through the
 * fluent Use methods, which return the same instance for chaining.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvera.Configuration {
    public class GalveraOptions
    {
		public bool EnableDebug { get; set; }

		[Required]
        public string ClientId { get; set; }

		[Required]
		public string ClientSecret { get; set; }

		[Required]
		public string BaseUrl { get; set; }

		public string RedirectUrl { get; set; }

		public bool Webdam { get; private set; }

        public bool AutomaticMigration { get; set; } = true;

        public bool BypassStorage { get; set; }

        /// <summary>
        /// Comma-separated derivative names. GalveraCompactViewComponent splits this into an array.
        /// </summary>
        public string AllowedDerivatives { get; set; }

        public bool SingleSelectFileMode { get; private set; }

        public bool DisableGalveraAddAssetCommand { get; set; }

        public GalveraOptions UseWebdam()
        {
            Webdam = true;
            return this;
        }

        public GalveraOptions UseSingleSelectFileMode()
        {
            SingleSelectFileMode = true;
            // Single-select mode forces BypassStorage off. Setting BypassStorage to true after
            // this call turns it back on, so call order matters.
            BypassStorage = false;
            return this;
        }
    }
}
