/*
 * Scheduled job that reloads every stored asset row from the remote media and rewrites its fields,
 * in the same way as the SNS update but for all rows and also copying TransformBaseUrl. Stop sets
 * a flag that the loop checks before each row, so the job ends between rows and reports how many
 * it updated. Each row's media is fetched synchronously; rows whose media comes back null are
 * skipped and not counted.
 */
using System;
using Galvera.Extensions;
using Galvera.Persistent;
using EPiServer.Logging;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;

namespace Galvera
{
    [ScheduledPlugIn(DisplayName = "Galvera Update All Assets",
                     GUID = "4A0BAFD8-5BDF-498F-AC55-3A53FC7E027F",
                     SortIndex = 3000,
                     Restartable = true)]
    public class GalveraUpdateAssetsJob : ScheduledJobBase
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(GalveraUpdateAssetsJob));
        /// <summary>
        /// Set by Stop and read before each row in Execute.
        /// </summary>
        private bool _stopSignaled;

        public GalveraUpdateAssetsJob()
        {
            IsStoppable = true;
        }

        public override void Stop()
        {
            _stopSignaled = true;
        }

        public override string Execute()
        {
            var assetLoader = ServiceLocator.Current.GetInstance<IGalveraAssetLoader>();
            var dbContext = GalveraApplicationDbContext.GetWorker();

            long updatedCount = 0;
            try
            {
                var results = dbContext.FindAssets();

                foreach (var storageData in results)
                {
                    if (_stopSignaled)
                    {
                        return $"Stopped after updating: {updatedCount} assets.";
                    }

                    // Execute must return a string, so the async load is run synchronously;
                    // ConfigureAwait(false) keeps its continuation off the captured context.
                    var media = AsyncHelper.RunSync(async () =>
                    {
                        return await assetLoader.GetMedia(storageData.AssetId).ConfigureAwait(false);
                    });

                    // Reported before the update, so it shows rows finished so far, 0 on the first
                    // row.
                    OnStatusChanged($"Updating assets - {updatedCount} so far");
                    if (media != null)
                    {
                        storageData.AssetType = media.Type;
                        storageData.Name = $"{media.Name} - {storageData.Derivative}";
                        storageData.FileSize = media.FileSize;
                        storageData.Original = media.Original;
                        storageData.TransformBaseUrl = media.TransformBaseUrl;
                        storageData.VideoPreviewURLs = media.VideoPreviewURLs;
                        storageData.PropertyOptionsDictionary = media.PropertyOptionsDictionary;
                        storageData.Description = media.Description;
                        // Tags are joined with "~~"; null tags keep the old value.
                        if (media.Tags != null)
                        {
                            storageData.Tags = string.Join("~~", media.Tags);
                        }

                        // Only exact lowercase video or image types change ImageUrl; an empty
                        // image URL keeps the old one.
                        if (storageData.AssetType == DefaultAssetTypes.Video)
                        {
                            storageData.ImageUrl = media.Thumbnails.Thul;
                        }
                        
                        if (storageData.AssetType == DefaultAssetTypes.Image)
                        {
                            string imgUrl = media.Thumbnails.GetImageUrl(storageData.Derivative);
                            if (!string.IsNullOrEmpty(imgUrl))
                            {
                                storageData.ImageUrl = imgUrl;    
                            }

                        }
                        dbContext.UpdateAsset(storageData);
                        updatedCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop, yet the job still returns the Finished message with
                // the count reached, so the failure shows only in the log.
                Logger.Error("Error in Galvera updating job", ex);
            }

            return $"Finished after updating: {updatedCount} assets";
        }


    }
}
