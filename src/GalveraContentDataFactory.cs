/*
 * Converts a MediaData asset into the CMS shell's ContentDataStoreModel. It hands the asset to the
 * injected IContentStoreModelCreator along with a fixed, empty set of query parameters.
 */
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Core;
using System.Linq;

namespace Galvera
{
    public class GalveraContentDataFactory
    {
        private readonly IContentStoreModelCreator _contentStoreModelCreator;

        public GalveraContentDataFactory(
            IContentStoreModelCreator contentStoreModelCreator)
        {
            _contentStoreModelCreator = contentStoreModelCreator;
        }

        public EPiServer.Cms.Shell.UI.Rest.Models.ContentDataStoreModel Create(MediaData galveraAssetData)
        {
            // The parameters carry no type identifiers and an empty name-value collection, so no
            // request-specific filtering or options reach the store model creator.
            var defaultQueryParameters = new DefaultQueryParameters() { TypeIdentifiers = Enumerable.Empty<string>(), AllParameters = new System.Collections.Specialized.NameValueCollection() };
            return _contentStoreModelCreator.CreateContentDataStoreModel<EPiServer.Cms.Shell.UI.Rest.Models.ContentDataStoreModel>(galveraAssetData, defaultQueryParameters);
        }
    }

}
