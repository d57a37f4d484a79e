/*
 * Adds one Galvera entry to the CMS shell menu at /global/cms/galvera, linking to /galvera/admin
 * and shown only to users meeting the galvera:admin policy.
 */
using System.Collections.Generic;
using EPiServer.Shell.Navigation;

namespace Galvera
{
    [MenuProvider]
    public class MenuProvider : IMenuProvider
    {
        public IEnumerable<MenuItem> GetMenuItems()
        {
            var settings = new UrlMenuItem("Galvera", "/global/cms/galvera", "/galvera/admin")
            {
                SortIndex = 200,
                AuthorizationPolicy = "galvera:admin"
            };
            
            return new List<MenuItem>
            {
                settings
            };
        }
    }
}
