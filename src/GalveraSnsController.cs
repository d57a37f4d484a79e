/*
 * Receives Amazon SNS messages posted to the byndersns route and keeps stored asset rows in step
 * with the remote media. The raw body is parsed and its signature checked. A subscription
 * confirmation is answered by fetching its SubscribeURL. A notification carrying a media_id waits,
 * reloads that media through the asset loader and rewrites every stored row for it. For deleted or
 * archived subjects it first gathers the content that links to each identity of the asset and
 * posts one CMS notification to the editors found. Any exception becomes a 400 response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using Amazon.SimpleNotificationService.Util;
using Galvera.Extensions;
using Galvera.Persistent;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using EPiServer.Logging;
using EPiServer.Notification;
using Microsoft.AspNetCore.Mvc;

namespace Galvera
{
    [Route("byndersns")]
    public class GalveraSnsController : Controller
    {
        private readonly IGalveraAssetLoader _assetLoader;
        private readonly IGalveraAssetIdentityResolver _galveraAssetIdentityResolver;
        private readonly IContentRepository _contentRepository;
        private readonly IContentSoftLinkRepository _contentSoftLinkRepository;
        private readonly GalveraEpiNotifier _notifier;
        /// <summary>
        /// Store of per-derivative asset rows; FindAssets returns all rows for one media ID.
        /// </summary>
        private readonly GalveraApplicationDbContext _dbContext;
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(GalveraSnsController));

        public GalveraSnsController(IGalveraAssetLoader assetLoader,
                                   IGalveraAssetIdentityResolver galveraAssetIdentityResolver,
                                   IContentRepository contentRepository,
                                   IContentSoftLinkRepository contentSoftLinkRepository,
                                   GalveraEpiNotifier notifier,
                                   GalveraApplicationDbContext dbContext)
        {
            _assetLoader = assetLoader;
            _galveraAssetIdentityResolver = galveraAssetIdentityResolver;
            _contentRepository = contentRepository;
            _contentSoftLinkRepository = contentSoftLinkRepository;
            _notifier = notifier;
            _dbContext = dbContext;
        }
        
        [HttpPost]
        public async System.Threading.Tasks.Task<ActionResult> Index()
        {
            try
            {
                Stream body = Request.Body;
                // Rewinds the body so it is read from the start even if something earlier already
                // read it; on a stream that can't seek, Seek throws and the catch answers 400.
                body.Seek(0, SeekOrigin.Begin);
                                    
                string requestBody = await new StreamReader(body).ReadToEndAsync();
                Logger.Debug("Galvera SNS - Request Body " + requestBody);
                var message = Message.ParseMessage(requestBody);

                // A failed check throws, so the catch logs it and answers 400 instead of acting on
                // an unverified message.
                if (!message.IsMessageSignatureValid())
                {
                    throw new Exception("Invalid Galvera SNS Signature");
                }

                // Confirmation only needs the GET to SubscribeURL; a failed status is logged, and
                // the request still ends with 200.
                if (message.Type == "SubscriptionConfirmation")
                {
                    string subscribeUrl = message.SubscribeURL;

                    using (var httpClient = new HttpClient())
                    {
                        var result = await httpClient.GetAsync(subscribeUrl);

                        if (result.IsSuccessStatusCode)
                        {
                            Logger.Information("Galvera SNS - Successfully subscribed to " + subscribeUrl);
                        }
                        else
                        {
                            Logger.Error("Galvera SNS - Error subscribing to " + subscribeUrl, await result.Content.ReadAsStringAsync());
                        }
                    }
                }

                if (message.Type == "Notification")
                {
                    Logger.Debug("Galvera SNS - Message " + message.MessageText);
                    Logger.Debug("Galvera SNS - Subject " + message.Subject);

                    // A JSON literal null parses to null and returns 200 below; JSON that is not
                    // an object makes AsObject throw, which ends in 400.
                    var jsonData = JsonNode.Parse(message.MessageText)?.AsObject();

                    if (jsonData == null)
                    {
                        return Ok();
                    }
                    
                    // A missing or empty media_id leaves nothing to update, and the request still
                    // returns 200.
                    string mediaId = jsonData["media_id"]?.ToString();

                    if (!string.IsNullOrEmpty(mediaId))
                    {
                        // Waits 20 seconds before reloading the media, so the response to SNS
                        // comes at least that late.
                        Thread.Sleep(TimeSpan.FromSeconds(20));                        
                        var galveraMedia = await _assetLoader.GetMedia(mediaId);
                        
                        // Media the loader can't return leaves stored rows and notifications
                        // untouched.
                        if (galveraMedia == null)
                        {
                            return Ok();
                        }

                        // Subjects are compared case-insensitively; only these two notify editors,
                        // and the rows are updated afterwards in every case.
                        if(message.Subject.Equals("asset_bank.media.deleted", StringComparison.InvariantCultureIgnoreCase)
                            || message.Subject.Equals("asset_bank.media.archived", StringComparison.InvariantCultureIgnoreCase))
                        {
                            await CreateEpiNotification(mediaId, galveraMedia);
                        }
                        
                        UpdateData(mediaId, galveraMedia);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Galvera SNS - Error", e);
                return BadRequest();
            }
            return Ok();
        }

        /// <summary>
        /// Copies the fresh media fields onto each stored row for the media ID and saves each
        /// through UpdateAsset. Name gets the row's derivative appended, so media named Beach on a
        /// mini row becomes "Beach - mini".
        /// </summary>
        private void UpdateData(string mediaId, Api.Models.Media galveraMedia)
        {
            Logger.Debug("Galvera SNS - Started updating asset: " + mediaId);

            var results = _dbContext.FindAssets(mediaId);

            foreach (var storageData in results)
            {
                storageData.AssetType = galveraMedia.Type;
                storageData.Name = $"{galveraMedia.Name} - {storageData.Derivative}";
                storageData.FileSize = galveraMedia.FileSize;
                storageData.Original = galveraMedia.Original;
                storageData.VideoPreviewURLs = galveraMedia.VideoPreviewURLs;
                storageData.PropertyOptionsDictionary = galveraMedia.PropertyOptionsDictionary;
                storageData.Description = galveraMedia.Description;
                // Tags are stored as one string joined by "~~", so tags a and b become "a~~b";
                // null tags keep the previous value.
                if (galveraMedia.Tags != null)
                {
                    storageData.Tags = string.Join("~~", galveraMedia.Tags);
                }

                // Type is compared with ==, so only an exact lowercase video or image picks a new
                // ImageUrl; other types keep their old one.
                if (storageData.AssetType == DefaultAssetTypes.Video)
                {
                    storageData.ImageUrl = galveraMedia.Thumbnails.Thul;
                }
                
                if (storageData.AssetType == DefaultAssetTypes.Image)
                {
                    // Image rows take the thumbnail URL for their own derivative; an empty result
                    // keeps the existing ImageUrl.
                    string imgUrl = galveraMedia.Thumbnails.GetImageUrl(storageData.Derivative);
                    if (!string.IsNullOrEmpty(imgUrl))
                    {
                        storageData.ImageUrl = imgUrl;    
                    }

                }
                Logger.Debug($"Galvera SNS - Queued for update ID: {mediaId} - derivative: {storageData.Derivative}");
                _dbContext.UpdateAsset(storageData);
            }

            Logger.Debug("Galvera SNS - Updated assets with ID: " + mediaId);
        }

        /// <summary>
        /// Builds the identity names for the asset, resolves each to its content, collects the
        /// content that soft-links to it, then posts one notification with all receivers and edit
        /// links.
        /// </summary>
        private async System.Threading.Tasks.Task CreateEpiNotification(string mediaId, Api.Models.Media galveraMedia)
        {
            Logger.Debug($"Galvera SNS - asset: {mediaId} is deleted/archived.");

            var identityList = new List<string>();
            // Images are looked up under the five default derivatives plus every named thumbnail
            // key; any other type uses one identity, its type upper-cased, so video becomes VIDEO.
            if (galveraMedia.Type.Equals(DefaultAssetTypes.Image, StringComparison.InvariantCultureIgnoreCase))
            {
                identityList.Add(DefaultDerivatives.WebImage);
                identityList.Add(DefaultDerivatives.Thumbnail);
                identityList.Add(DefaultDerivatives.Thul);
                identityList.Add(DefaultDerivatives.Mini);
                identityList.Add(DefaultDerivatives.Original);

                if (galveraMedia.Thumbnails.All != null)
                {
                    identityList.AddRange(galveraMedia.Thumbnails.All.Keys);
                }
            }
            else
            {
                identityList.Add(galveraMedia.Type.ToUpper());
            }

            var receivers = new List<INotificationUser>();
            var links = new List<string>();
            foreach (string identity in identityList)
            {
                // Identities that resolve to null have no content and are skipped.
                var assetIdentity = _galveraAssetIdentityResolver.GetOrCreate(mediaId, identity);
                if (assetIdentity == null)
                {
                    continue;
                }

                // The true argument asks for links pointing at this asset, so each
                // OwnerContentLink is the content that refers to it.
                IList<SoftLink> referrers = _contentSoftLinkRepository.Load(assetIdentity.ContentLink, true);

                if (referrers.Count == 0)
                {
                    continue;
                }

                foreach (var nextReferrer in referrers)
                {
                    var referrerContent = _contentRepository.Get<IContent>(nextReferrer.OwnerContentLink, nextReferrer.OwnerLanguage);

                    // Only change-trackable content for which the notifier finds receivers adds an
                    // edit link and its receivers; the link uses the version-less reference in the
                    // referrer's language.
                    if (referrerContent is IChangeTrackable changeTrackableContent
                        && _notifier.TryGetReceivers(changeTrackableContent, nextReferrer.OwnerContentLink, out var receiversForReferrer, true))
                    {
                        string url = PageEditing.GetEditUrlForLanguage(nextReferrer.OwnerContentLink.ToReferenceWithoutVersion(), nextReferrer.OwnerLanguage.Name);
                        links.Add(_notifier.CreateLink(url, referrerContent.Name));
                        receivers.AddRange(receiversForReferrer);
                    }
                }
            }
            
            // Called once after all identities, even when no receivers or links were collected.
            await _notifier.PostNotification(mediaId, receivers, links);
        }

    }
}
