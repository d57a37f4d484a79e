/*
 * Tests the Galvera SNS endpoint and the notifier that tells editors about changed assets. The
 * first test posts an archive message first without and then with a signature, and expects both to
 * be refused with no change to stored rows or posted notifications. The second works with
 * GalveraEpiNotifier directly: it picks receivers from the change-tracking fields of the pages in
 * the default content, and posts at most one notification per call after removing duplicate users
 * and links.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.Notification;
using Xunit;

namespace Galvera.Tests
{
    public class SnsTests
    {
        [Fact]
        public async Task A_message_without_a_valid_signature_is_refused_and_changes_nothing()
        {
            await using var site = await Site.StartAsync();
            // Stores a sunset row, so any change made by the message would show.
            site.Get<IContentLoader>().Get<IGalveraAsset>(new ContentReference(Site.Sunset));
            // Renames sunset on the server, so accepting the message could change the stored row.
            site.WriteMedia(sunsetName: "Archived");
            var message = new Dictionary<string, string>
            {
                ["Type"] = "Notification", ["MessageId"] = "1", ["TopicArn"] = "arn:aws:sns:us-east-1:1:galvera",
                ["Subject"] = "asset_bank.media.archived", ["Message"] = """{"media_id":"sunset"}""", ["Timestamp"] = "2026-12-10T10:00:00.000Z"
            };

            // First without any signature fields, then with them filled in but not valid.
            foreach (var signature in new[] { null, "d3Jvbmc=" })
            {
                if (signature != null)
                {
                    message["SignatureVersion"] = "1";
                    message["Signature"] = signature;
                    message["SigningCertURL"] = "https://sns.example.invalid/cert.pem";
                }
                // Posted as text/plain, the content type SNS uses for its posts.
                var response = await site.Client().PostAsync("/byndersns", new StringContent(JsonSerializer.Serialize(message), Encoding.UTF8, "text/plain"));
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            }

            // The stored name is still the one from the first load.
            Assert.Equal("Sunset - webimage", site.Rows("SELECT Name FROM GalveraStorageDatas")[0][0]);
            // The site's INotifier is a Notifier whose Posted list stays empty.
            Assert.Empty(((Notifier)site.Get<INotifier>()).Posted);
        }

        [Fact]
        public async Task The_changer_or_else_the_creator_and_another_publisher_receive_the_notification_each_once()
        {
            await using var site = await Site.StartAsync();
            var notifier = site.Get<GalveraEpiNotifier>();
            var pages = site.Get<IContentLoader>();
            // Gives the user names chosen for a page, or null when TryGetReceivers finds none.
            List<string> Receivers(int id) =>
                notifier.TryGetReceivers((IChangeTrackable)pages.Get<IContent>(new ContentReference(id)), new ContentReference(id), out var users) ? users.Select(u => u.UserName).ToList() : null;

            // On Home these are the changer ed and the different publisher pub.
            Assert.Equal(new[] { "ed", "pub" }, Receivers(5));
            // Block 7 was published by Ed, which matches the changer ed without regard to case, so
            // only ed is chosen.
            Assert.Equal(new[] { "ed" }, Receivers(7));
            // About has no changer, so its creator is chosen.
            Assert.Equal(new[] { "cre" }, Receivers(9));
            // Block 8 has no tracked users.
            Assert.Null(Receivers(8));

            var link = notifier.CreateLink("/edit/5", "Home");
            // ed is passed twice, and so is the link.
            await notifier.PostNotification("sunset", new INotificationUser[] { new NotificationUser("ed"), new NotificationUser("pub"), new NotificationUser("ed") }, new[] { link, link });
            // An empty receiver list posts nothing.
            await notifier.PostNotification("sunset", new List<INotificationUser>(), new[] { link });

            var posted = Assert.Single(((Notifier)site.Get<INotifier>()).Posted);
            Assert.Equal(GalveraEpiNotifier.NotificationChannelName, posted.ChannelName);
            // The duplicate recipient is dropped and the order is kept.
            Assert.Equal(new[] { "ed", "pub" }, posted.Recipients.Select(r => r.UserName));
            // Splitting on the link gives exactly two parts only when the link appears once.
            Assert.Single(posted.Content.Split(link).Skip(1));
            // The message links to the media on the Galvera server by its id.
            Assert.Contains($"href=\"{site.GalveraUrl}/media/?mediaId=sunset\"", posted.Content);
        }
    }
}
