/*
 * Shell module whose view model receives the compact view options and the Galvera options. Both
 * are resolved from the service locator each time CreateViewModel runs.
 */
using Galvera.Configuration;
using EPiServer.Framework.Web.Resources;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;

namespace Galvera
{
    public class GalveraModule : ShellModule
    {
        public GalveraModule(string name, string routeBasePath, string resourceBasePath)
            : base(name, routeBasePath, resourceBasePath)
        {
        }

        public override ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService service)
        {
            var compactViewOptions = ServiceLocator.Current.GetInstance<CompactViewOptions>();
            var galveraOptions = ServiceLocator.Current.GetInstance<Microsoft.Extensions.Options.IOptions<GalveraOptions>>();
            return new GalveraModuleViewModel(this, service, compactViewOptions, galveraOptions.Value);
        }
    }
}
