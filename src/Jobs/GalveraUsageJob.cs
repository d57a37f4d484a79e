using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galvera.Api;
using Galvera.ContentTypes;
using Galvera.Extensions;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;

namespace Galvera
{
    /// <summary>
    /// Scheduled job that rebuilds usage records in the asset bank from the CMS references to each
    /// mapped asset.
    /// </summary>
    [ScheduledPlugIn(DisplayName = "Galvera Sync Assets Usage",
                     GUID = "048C27D5-CD77-43CA-A6B2-C73B168069C7",
                     SortIndex = 3010,  
                     Restartable = true)]
    public class GalveraUsageJob : ScheduledJobBase
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(GalveraUsageJob));
        /// <summary>
        /// Checked only before each identity, so a stop leaves the current asset's usages complete.
        /// </summary>
        private bool _stopSignaled;

        private Injected<IContentRepository> ContentRepository { get; set; }
        private Injected<ISiteDefinitionResolver> SiteDefinitionResolver { get; set; }
        private Injected<UrlResolver> UrlResolver { get; set; }
        private Injected<IApiClient> GalveraApi { get; set; }
        private Injected<IsWebdamContext> IsWebdamContext { get; set; }

        private Injected<IdentityMappingService> IdentityMappingService { get; set; }
        
        public GalveraUsageJob()
        {
            IsStoppable = true;
        }

        public override void Stop()
        {
            _stopSignaled = true;
        }

        public override string Execute()
        {
            // The scheduler expects a string result, so the async body is run to completion here.
            return AsyncHelper.RunSync(ExecuteAsync);
        }
        
        public async Task<string> ExecuteAsync()
        {
            // Under Webdam the job returns before the asset bank is ever called.
            if (IsWebdamContext.Service.Invoke())
            {
                return "Webdam does not support assets usage";
            }

            var assetBankManager = await GalveraApi.Service.GetAssetBankManager();

            long count = 0;
            long failedCount = 0, createCount = 0;
            
            var identities = IdentityMappingService.Service.List(GalveraContentProvider.Key);
            var clearedAssetIds = new HashSet<string>(); // an asset has an identity for each derivative: clear its old usages once

            foreach (var id in identities)
            {
                try
                {
                    if (_stopSignaled)
                    {
                        return $"Job was stopped after updating: {count} assets with usages. Failed: {failedCount}";
                    }

                    // Passing true also includes references to descendants of the asset content.
                    var referenceInformations = ContentRepository.Service.GetReferencesToContent(id.ContentLink, true);

                    var assetData = ContentRepository.Service.Get<IGalveraAsset>(id.ContentLink);
                    var assetId = assetData.AssetId;
                    
                    Logger.Debug("Galvera Usage Job - Asset ID " + assetId);

                    // Deleting comes before any create for the asset, so each run replaces the old
                    // usages rather than adding to them.
                    if (clearedAssetIds.Add(assetId))
                        await assetBankManager.DeleteUsageAsync(assetId, null).ConfigureAwait(false);

                    foreach (var referenceInformation in referenceInformations)
                    {
                        var url = UrlResolver.Service.GetUrl(referenceInformation.OwnerID, referenceInformation.OwnerLanguage.Name);
                        // An owner without a URL is treated as a possible block. Usages are then
                        // taken from the routable content that uses it, through any chain of
                        // nested blocks.
                        if (url == null)
                        {
                            var blockUsages = new List<GalveraAssetUsageReference>();
                            GetBlockAssetUsages(assetId, referenceInformation.OwnerID, ref blockUsages);

                            foreach (var blockUsage in blockUsages)
                            {
                                if (blockUsage.Url != null)
                                {
                                    // The site is resolved from the content that holds the block,
                                    // not from the block. A null site sends a null name.
                                    var site = SiteDefinitionResolver.Service.GetByContent(blockUsage.ContentReference, true);
                                    await assetBankManager.CreateUsageAsync(blockUsage.AssetId, blockUsage.Url, site?.Name).ConfigureAwait(false);
                                    Logger.Information($"Updated usage for {blockUsage.AssetId} using URL {blockUsage.Url} and site {site?.Name}");
                                    createCount++;
                                }
                            }

                            // The block owner itself gets no usage of its own.
                            continue;
                        }

                        var siteDefinition = SiteDefinitionResolver.Service.GetByContent(referenceInformation.OwnerID, true);
                        await assetBankManager.CreateUsageAsync(assetId, url, siteDefinition?.Name).ConfigureAwait(false);
                        Logger.Information($"Updated usage for {assetId} using URL {url} and site {siteDefinition?.Name}");
                        createCount++;
                    }
                    // This counts identities, so an asset with several derivatives adds more than
                    // once.
                    count++;
                }
                catch (Exception e)
                {
                    // A failure on one identity is logged and counted, and the loop goes on with
                    // the next one.
                    failedCount++;
                    Logger.Error("Galvera Usage Job Failed", e);
                }
            }

            var failedString = string.Empty;
            if (failedCount > 0)
            {
                failedString = $"{failedCount} failed, see log for details.";
            }

            return $"Finished after updating: {count} assets and created {createCount} usages. {failedString}";
        }

        /// <summary>
        /// Adds to usages one entry for each routable item that reaches the block. Content that is
        /// not a block adds nothing. blockPath holds only the blocks on the chain being followed.
        /// </summary>
        private void GetBlockAssetUsages(string assetId, ContentReference contentReference, ref List<GalveraAssetUsageReference> usages, ISet<ContentReference> blockPath = null)
        {
            if (!ContentRepository.Service.TryGet(contentReference, out BlockData _))
            {
                return;
            }

            // blocks that are used in each other: a block already on the path followed here is not followed again
            if (!(blockPath ??= new HashSet<ContentReference>()).Add(contentReference))
            {
                return;
            }

            var references = ContentRepository.Service.GetReferencesToContent(contentReference, true);
            foreach (var referenceInformation in references)
            {
                var url = UrlResolver.Service.GetUrl(referenceInformation.OwnerID, referenceInformation.OwnerLanguage.Name);
                if (url == null)
                {
                    GetBlockAssetUsages(assetId, referenceInformation.OwnerID, ref usages, blockPath);
                    continue;
                }

                usages.Add(new GalveraAssetUsageReference
                {
                    AssetId = assetId,
                    ContentReference = referenceInformation.OwnerID,
                    Url =url
                });
            }

            // Removing the block on the way back limits the guard to the current chain. A block
            // reached by two chains is walked each time and can add the same URL twice.
            blockPath.Remove(contentReference);
        }

       
    }
}
