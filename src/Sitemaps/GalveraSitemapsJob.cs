/*
 * Scheduled job that builds the image sitemap from every asset mapped to the Galvera content
 * provider. For each image asset it takes the content that references it: content with a URL
 * becomes an entry directly, while a block without one is followed up through its own referrers
 * until content with a URL is reached. All entries go to the XML generator, which persists the
 * result, and the job reports the generated entries against the assets it processed.
 */
using System;
using System.Collections.Generic;
using Galvera.ContentTypes;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;

namespace Galvera.Sitemaps
{
    [ScheduledPlugIn(DisplayName = "Galvera Generate Sitemaps",
                     GUID = "E20127FE-3B94-4096-B8EF-F6282D28A8BB",
                     SortIndex = 2900,
                     Restartable = true)]
    public class GalveraSitemapsJob : ScheduledJobBase
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(GalveraSitemapsJob));
        /// <summary>
        /// Set by Stop and checked before each identity.
        /// </summary>
        private bool _stopSignaled;

        private Injected<IContentRepository> ContentRepository { get; set; }
        private Injected<IUrlResolver> UrlResolver { get; set; }
        private Injected<SitemapImageXmlGenerator> SitemapImageXmlGenerator { get; set; }
        private Injected<IdentityMappingService> IdentityMappingService { get; set; }
        
        public GalveraSitemapsJob()
        {
            IsStoppable = true;
        }

        public override void Stop()
        {
            _stopSignaled = true;
        }

        public override string Execute()
        {
            long count = 0;
            long failedCount = 0;

            var identities = IdentityMappingService.Service.List(GalveraContentProvider.Key);
            var entryInfos = new List<SitemapEntryInfo>();
            foreach (var id in identities)
            {
                try
                {
                    // The check sits inside the loop, so a stop returns at once with the counts so
                    // far and no sitemap is generated or saved.
                    if (_stopSignaled)
                    {
                        return $"Job was stopped after updating: {count} assets with usages. Failed: {failedCount}";
                    }

                    var referenceInformations = ContentRepository.Service.GetReferencesToContent(id.ContentLink, true);

                    var assetData = ContentRepository.Service.Get<IGalveraAsset>(id.ContentLink);
                    // Non-image assets are skipped and neither counted nor failed; Equals here is
                    // ordinal and case-sensitive. Any exception while loading or reading the asset
                    // is counted as failed by the catch.
                    if (!assetData.AssetType.Equals(DefaultAssetTypes.Image))
                    {
                        continue;
                    }
                    
                    Logger.Debug("Galvera Sitemap Job - Asset ID " + assetData.AssetId);

                    foreach (var referenceInformation in referenceInformations)
                    {
                        var url = UrlResolver.Service.GetUrl(referenceInformation.OwnerID, referenceInformation.OwnerLanguage.Name);
                        // A null URL means the referrer can't be listed itself;
                        // GetBlockAssetUsages walks from it to owners that have a URL, and only
                        // entries with a reference are kept.
                        if (url == null)
                        {
                            var entries = new List<SitemapEntryInfo>();
                            GetBlockAssetUsages(assetData, referenceInformation.OwnerID, ref entries);

                            foreach (var entry in entries)
                            {
                                if (entry.ContentReference != null)
                                {
                                    entryInfos.Add(entry);
                                    Logger.Information($"Added Galvera sitemap entry {entry.AssetData.AssetId} using {entry.ContentReference}");
                                }
                            }

                            continue;
                        }
                                                                                                 
                        entryInfos.Add(new SitemapEntryInfo { AssetData = assetData, ContentReference = referenceInformation.OwnerID });
                        Logger.Information("Added Galvera sitemap entry. Asset ID " + assetData.AssetId);
                    }
                    // Counts assets, not entries: two image assets each referenced by three pages
                    // give six entries but a count of 2.
                    count++;
                }
                catch (Exception e)
                {
                    // One asset's failure is logged and counted, and the loop goes on to the next
                    // identity.
                    failedCount++;
                    Logger.Error("Galvera sitemap Job Failed", e);
                }
            }

            // Receives every collected entry, even none, with persistData set, and reports its
            // entry count through sitemapEntries.
            SitemapImageXmlGenerator.Service.Generate(entryInfos, persistData: true, out var sitemapEntries);
            var failedString = string.Empty;
            if (failedCount > 0)
            {
                failedString = $"{failedCount} failed, see log for details.";
            }

            return $"Finished after adding: {sitemapEntries}/{count} entries to the sitemap. {failedString}";
        }

        /// <summary>
        /// Adds an entry for each referrer of the block that has a URL, recursing into referrers
        /// without one. blockPath holds the blocks on the current chain, so with block A inside B
        /// inside A the second A is rejected and the walk ends.
        /// </summary>
        private void GetBlockAssetUsages(IGalveraAsset assetData, ContentReference contentReference, ref List<SitemapEntryInfo> usages, ISet<ContentReference> blockPath = null)
        {
            // Only blocks are walked; other content without a URL adds nothing.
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
                    GetBlockAssetUsages(assetData, referenceInformation.OwnerID, ref usages, blockPath);
                    continue;
                }
                usages.Add(new SitemapEntryInfo
                {
                    AssetData = assetData,
                    ContentReference = referenceInformation.OwnerID
                });
            }

            // Removing the block once its referrers are done lets a separate chain pass through it
            // again, so a block reached two ways adds entries from both.
            blockPath.Remove(contentReference);
        }
    }

    /// <summary>
    /// Pairs an image asset with one content item whose URL lists it in the sitemap.
    /// </summary>
    public class SitemapEntryInfo
    {
        public ContentReference ContentReference { get; set; }
        public IGalveraAsset AssetData { get; set; }
    }
}
