/*
 * Sends CMS notifications that a Galvera asset was deleted or archived, and chooses who receives
 * them. The constructor registers the "Galvera.Assets" channel only when the registry has none
 * under that name. TryGetReceivers gathers the content's last changer, or its creator, and
 * optionally its publisher. PostNotification builds an HTML message linking to the asset in
 * Galvera plus the given content links, then posts it through the notifier.
 */
using Galvera.Configuration;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.Notification;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Galvera
{
    public class GalveraEpiNotifier
    {
        private readonly GalveraOptions _galveraOptions;
        private readonly INotifier _notifier;
        private readonly INotificationChannelOptionsRegistry _notificationChannelOptionsRegistry;
        private readonly IContentVersionRepository _contentVersionRepository;

        private static readonly ILogger Logger = LogManager.GetLogger(typeof(GalveraEpiNotifier));
        public const string NotificationChannelName = "Galvera.Assets";
        private static readonly INotificationUser _notificationSender = new NotificationUser("SystemNotificationSender");

        public GalveraEpiNotifier(
            IOptions<GalveraOptions> options,
            INotifier notifier,
            INotificationChannelOptionsRegistry notificationChannelOptionsRegistry,
            IContentVersionRepository contentVersionRepository
        )
        {
            _galveraOptions = options.Value;
            _notifier = notifier;
            _notificationChannelOptionsRegistry = notificationChannelOptionsRegistry;
            _contentVersionRepository = contentVersionRepository;

            // Add the notification channel only if it's not already registered
            if (_notificationChannelOptionsRegistry.Get(NotificationChannelName) == null)
            {
                _notificationChannelOptionsRegistry.Add(NotificationChannelName, new NotificationChannelOptions(true));
                Logger.Debug("Registered notification channel 'Galvera.Assets' with immediate delivery option.");
            }
        }

        public async Task PostNotification(string mediaId, IList<INotificationUser> recipients, IList<string> links)
        {
            // A null or empty recipient list sends nothing.
            if (recipients == null || recipients.Count < 1)
            {
                return;
            }
            // mediaId is appended after "/media/?mediaId=" as is, without URL encoding.
            var baseUrl = _galveraOptions.BaseUrl + "/media/?mediaId=" + mediaId;

            // Links are deduplicated and comma-joined, so links must not be null; recipients are
            // deduplicated by user name, keeping the first of each.
            var notification = new NotificationMessage
            {
                ChannelName = NotificationChannelName,
                Content = "The following " + CreateLink(baseUrl, "Galvera asset") + " has been deleted/archived. Please update your content in Episerver and replace the asset. " + string.Join(", ", links.Distinct()),
                Recipients = recipients.GroupBy(x => x.UserName).Select(y => y.First()),
                Sender = _notificationSender,
                Subject = "Galvera asset deleted/archived",
                TypeName = "GalveraAsset"
            };

            await _notifier.PostNotificationAsync(notification).ConfigureAwait(false);
        }

        public string CreateLink(string url, string linkText)
        {
            // Both url and linkText are inserted without HTML encoding.
            return $"<a style=\"color:#0000FF;text-decoration:underline;\" href=\"{url}\">{linkText}</a>";
        }

        public bool TryGetReceivers(IChangeTrackable trackable, ContentReference contentLink, out List<NotificationUser> recipients, bool getPublisher = true)
        {
            var result = false;

            recipients = new List<NotificationUser>(2);

            string changer = null;

            // ChangedBy takes precedence; CreatedBy is used only when ChangedBy is blank.
            if (!string.IsNullOrWhiteSpace(trackable.ChangedBy))
            {
                changer = trackable.ChangedBy;
                recipients.Add(new NotificationUser(changer));
                result = true;
            }
            else if (!string.IsNullOrWhiteSpace(trackable.CreatedBy))
            {
                changer = trackable.CreatedBy;
                recipients.Add(new NotificationUser(changer));
                result = true;
            }

            if (getPublisher)
            {
                var versionData = _contentVersionRepository.LoadPublished(contentLink);
                var publisher = versionData?.StatusChangedBy;
                // The publisher is added unless blank or equal to the changer ignoring case, so
                // the list holds at most two users, and false is returned when none are found.
                if (!string.IsNullOrWhiteSpace(publisher) && !publisher.Equals(changer, System.StringComparison.OrdinalIgnoreCase))
                {
                    recipients.Add(new NotificationUser(publisher));
                    result = true;
                }
            }

            if (!result)
            {
                Logger.Warning($"Failed to get notification users for content id: {contentLink?.ID}.");
            }

            return result;
        }
    }
}
