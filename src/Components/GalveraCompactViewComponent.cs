/*
 * Registers an asset-pane component for CMS and Commerce that loads the client-side compact view.
 * Its settings are filled in the constructor from injected services: the compact view options and,
 * when configured, the allowed derivative names.
 */
using System;
using Galvera.Configuration;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ViewComposition;
using Microsoft.Extensions.Options;

namespace Galvera.Components
{
	[Component]
	public sealed class GalveraCompactViewComponent : ComponentDefinitionBase
	{
		public Injected<CompactViewOptions> InjectedCompactViewOptions { get; set; }
		public Injected<IOptions<GalveraOptions>> InjectedGalveraOptions { get; set; }

		public GalveraCompactViewComponent()
			: base("galvera/Components/GalveraCompactViewComponent")
		{
			Title = "Galvera workspace";
			Description = "Select assets using the Galvera Compact View UI. Drag and drop Galvera assets.";
			PlugInAreas = ["/episerver/cms/assets", "/episerver/commerce/assets"];
			Categories = ["cms", "commerce"];

			// Injected resolves the service from the service locator when accessed, so both
			// services must be registered before this component is constructed.
			Settings["CompactViewOptions"] = InjectedCompactViewOptions.Service;

			var allowedDerivativesString = InjectedGalveraOptions.Service.Value.AllowedDerivatives;
			if (!string.IsNullOrEmpty(allowedDerivativesString))
				Settings["AllowedDerivatives"] = allowedDerivativesString.Split(',');
		}
	}
}
