using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TALib;
using TLib;
using ULib;
using Xunit;

namespace Tests
{
    public class TwitterTests
    {
        [Fact]
        public void SignIn_WithPinFromPage_FillsAccountInfor_AndWrongPinFails()
        {
            using var standIn = new StandIn();
            // Calls Login rather than SignIn, so the test can check UpdateAccountInfor's return
            // value itself.
            var twitter = new Twitter { AccountInfor = new AccountInfor { OAuthInfor = StandIn.Keys(standIn.V1) } };
            standIn.Login(twitter.AccountInfor.OAuthInfor, "alice");

            Assert.True(twitter.UpdateAccountInfor());
            Assert.True(twitter.AccountInfor.IsAuthenticated);
            Assert.Equal("alice", twitter.AccountInfor.ScreenName);
            Assert.Equal(standIn.Api.State.Users.Single().Id, twitter.AccountInfor.ID);
            Assert.StartsWith("https://", twitter.AccountInfor.ProfileImage);

            var other = new Twitter { AccountInfor = new AccountInfor { OAuthInfor = StandIn.Keys(standIn.V1) } };
            other.AccountInfor.OAuthInfor.UpdateTokenResponse();
            var pin = standIn.Pin(other.AccountInfor.OAuthInfor.GetTokenResponse(), "bob");
            // Picks whichever of the two values differs from the page's PIN, so the token exchange
            // is sure to fail and AccessToken stays empty.
            other.AccountInfor.OAuthInfor.UpdatePin(pin == "1234567" ? "7654321" : "1234567");
            other.AccountInfor.OAuthInfor.UpdateTokenResponse2();
            Assert.Equal("", other.AccountInfor.OAuthInfor.AccessToken);
            // Without an access token, UpdateAccountInfor returns false and the account stays
            // unauthenticated.
            Assert.False(other.UpdateAccountInfor());
            Assert.False(other.AccountInfor.IsAuthenticated);
        }

        [Fact]
        public void Posting_TextImagesAndChunkedVideo_AndDuplicateRefused()
        {
            using var standIn = new StandIn();
            var (twitter, v2) = standIn.SignIn("alice");
            var dir = Support.NewFolder();
            File.WriteAllBytes(Path.Combine(dir, "a.png"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(dir, "b.png"), new byte[] { 4, 5 });
            // Just over 2 MiB of bytes from a Random seeded with 1, so the file content is the
            // same on every run.
            var video = new byte[2 * 1024 * 1024 + 100];
            new System.Random(1).NextBytes(video);
            File.WriteAllBytes(Path.Combine(dir, "clip.mp4"), video);

            var id = v2.Tweet("hello", new JArray(), out var posted);
            // The returned id matches id_str in the JSON handed back through out.
            Assert.Equal(id, (string)JObject.Parse(posted)["id_str"]);

            var images = new JArray(v2.UploadMedia(Path.Combine(dir, "a.png"), out _), v2.UploadMedia(Path.Combine(dir, "b.png"), out _));
            var imagesId = v2.Tweet("two images", images, out _);
            var videoMedia = v2.UploadChunkedMedia(Path.Combine(dir, "clip.mp4"), out var error);
            // error is passed as the assertion message, so a failed upload shows its cause.
            Assert.False(string.IsNullOrEmpty(videoMedia), error);
            var videoId = v2.Tweet("", new JArray(videoMedia), out _);

            // The media ids on the image tweet read back in upload order under
            // extended_entities.media.
            Assert.Equal(images.Select(m => (string)m), twitter.GetTweetInfor(imagesId, out _).SelectToken("extended_entities.media").Select(m => (string)m["id_str"]));
            Assert.Equal(videoMedia, (string)twitter.GetTweetInfor(videoId, out _).SelectToken("extended_entities.media[0].id_str"));
            // The timeline lists the newest tweet first: video, then images, then the text tweet.
            Assert.Equal(new[] { videoId, imagesId, id }, twitter.GetUserTimeline("alice", true, 10, "", out _).Select(t => (string)t["id_str"]));

            // Posting the same text again gives an empty id, and the error JSON carries 187 as its
            // first code.
            Assert.Equal("", v2.Tweet("hello", new JArray(), out var duplicate));
            Assert.Equal(187, (int)JObject.Parse(duplicate)["errors"][0]["code"]);

            // A stopped posting job sets the flag on the first client; a morning video still uploads.
            twitter.CancelProcess = true;
            Assert.NotEqual("", v2.UploadChunkedMedia(Path.Combine(dir, "clip.mp4"), out error));
        }

        [Fact]
        public void LikeRetweetUnretweetFollowAndUnfollow_AreSeenAfterwards()
        {
            using var standIn = new StandIn();
            var (bob, bobV2) = standIn.SignIn("bob");
            var (twitter, v2) = standIn.SignIn("alice");
            // Bob posts the tweet, so alice acts on someone else's tweet.
            var tweetId = bobV2.Tweet("bob's news", new JArray(), out _);

            Assert.True(v2.LikeTweet(tweetId, out _));
            Assert.True((bool)twitter.GetTweetInfor(tweetId, out _)["favorited"]);
            // A second like of the same tweet returns false.
            Assert.False(v2.LikeTweet(tweetId, out _));

            Assert.True(v2.Retweet(tweetId, out _));
            Assert.True((bool)twitter.GetTweetInfor(tweetId, out _)["retweeted"]);
            // While the retweet stands, alice's timeline holds one entry whose retweeted_status
            // points at bob's tweet. Unretweeting empties the timeline again.
            Assert.Equal(tweetId, (string)twitter.GetUserTimeline("alice", true, 10, "", out _).Single().SelectToken("retweeted_status.id_str"));
            Assert.True(v2.Unretweet(tweetId, out _));
            Assert.False((bool)twitter.GetTweetInfor(tweetId, out _)["retweeted"]);
            Assert.Empty(twitter.GetUserTimeline("alice", true, 10, "", out _));

            Assert.True(v2.FollowUser(bob.AccountInfor.ID, out _));
            Assert.True(bobV2.FollowUser(twitter.AccountInfor.ID, out _));
            var connections = twitter.GetFriendship(new List<string> { bob.AccountInfor.ID }, out _).Single()["connections"].Select(c => (string)c);
            // Connections are given from alice's side: she follows bob and he follows her, in that
            // order.
            Assert.Equal(new[] { "following", "followed_by" }, connections);
            // Asks for the first page, cursor -1, with up to 20 users. alice is bob's only
            // follower.
            var followers = bob.GetFollowers("bob", "-1", 20)["users"].Single();
            Assert.Equal("alice", (string)followers["screen_name"]);

            Assert.True(v2.UnfollowUser(bob.AccountInfor.ID, out _));
            // Once alice unfollows, only followed_by remains.
            Assert.Equal(new[] { "followed_by" }, twitter.GetFriendship(new List<string> { bob.AccountInfor.ID }, out _).Single()["connections"].Select(c => (string)c));
        }

        [Fact]
        public void Paging_SearchTimelineAndFollowingIds()
        {
            using var standIn = new StandIn();
            var (carol, _) = standIn.SignIn("carol");
            var (dave, _) = standIn.SignIn("dave");
            var (twitter, v2) = standIn.SignIn("alice");
            // The five ids are reversed to newest first, the order search returns them in. The
            // unrelated tweet must never appear in the results.
            var ids = Enumerable.Range(1, 5).Select(i => v2.Tweet($"topic #{i}", new JArray(), out _)).Reverse().ToList();
            v2.Tweet("unrelated", new JArray(), out _);

            var seen = new List<string>();
            string maxId = "0";
            // Reads pages of two until next_results is missing, taking max_id for each next page
            // from that query string. The cap of ten pages ends the loop if next_results never
            // disappears.
            for (int pages = 0; pages < 10; pages++)
            {
                var result = twitter.GetRecentSearch("topic", 2, maxId);
                seen.AddRange(result["statuses"].Select(s => (string)s["id_str"]));
                var next = (string)result.SelectToken("search_metadata.next_results");
                if (next == null) break;
                maxId = Regex.Match(next, @"(?<=max_id=)\d+").Value;
            }
            Assert.Equal(ids, seen);

            var timeline = twitter.GetUserTimeline("alice", true, 4, "", out _).Select(t => (string)t["id_str"]).ToList();
            // The second page starts at the last id of the first, so that id may come back twice.
            // Distinct still counts six tweets: five topic tweets plus the unrelated one.
            timeline.AddRange(twitter.GetUserTimeline("alice", true, 4, timeline.Last(), out _).Select(t => (string)t["id_str"]));
            Assert.Equal(6, timeline.Distinct().Count());

            // erin is signed in here so that her user exists before alice follows her.
            foreach (var user in new[] { carol, dave, standIn.SignIn("erin").Item1 }) v2.FollowUser(user.AccountInfor.ID, out _);
            var following = new List<string>();
            var cursor = "-1";
            // Cursor paging starts at -1 and ends when next_cursor_str is 0.
            while (cursor != "0")
            {
                var page = twitter.GetFollowingIds("alice", cursor, 2);
                following.AddRange(page["ids"].Select(i => (string)i));
                cursor = (string)page["next_cursor_str"];
            }
            Assert.Equal(3, following.Distinct().Count());
        }

        [Fact]
        public void GuestLookup_TellsNormalFromRestrictedUsers()
        {
            using var standIn = new StandIn();
            standIn.SignIn("normal");
            standIn.SignIn("flagged");
            standIn.SignIn("gone");
            standIn.Api.State.Users.Single(u => u.ScreenName == "flagged").Interstitial = "sensitive_media";
            standIn.Api.State.Users.Single(u => u.ScreenName == "gone").Suspended = true;
            // A fresh client with app keys only and no sign-in.
            var twitter = new Twitter { AccountInfor = new AccountInfor { OAuthInfor = StandIn.Keys(standIn.V1) } };

            // Before a guest token is fetched, the lookup returns null.
            Assert.Null(twitter.GetUserByScreenName("normal", out _));
            Assert.True(twitter.UpdateGuestToken(out _));
            var normal = twitter.GetUserByScreenName("normal", out _);
            Assert.Equal("User", (string)normal["__typename"]);
            // A normal user has an empty interstitial type, the flagged user carries the value set
            // above, and the suspended user comes back as UserUnavailable.
            Assert.Equal("", (string)normal.SelectToken("legacy.profile_interstitial_type"));
            Assert.Equal("sensitive_media", (string)twitter.GetUserByScreenName("flagged", out _).SelectToken("legacy.profile_interstitial_type"));
            Assert.Equal("UserUnavailable", (string)twitter.GetUserByScreenName("gone", out _)["__typename"]);
        }

        [Fact]
        public void AppLimited_AfterTheAppBudgetIsUsed()
        {
            using var standIn = new StandIn();
            var (_, v2) = standIn.SignIn("alice");
            // Set after SignIn. With a budget of 1, the first tweet below succeeds and the second
            // is refused.
            standIn.V2.Budget = 1;

            Assert.True(v2.Tweet("first", new JArray(), out _) != "");
            Assert.False(v2.AppLimited);
            Assert.Equal("", v2.Tweet("second", new JArray(), out var error));
            // AppLimited turns true only on the refused call, whose error carries code 88.
            Assert.True(v2.AppLimited);
            Assert.Equal(88, (int)JObject.Parse(error)["errors"][0]["code"]);
        }

        [Fact]
        public void Requests_GoThroughTheProxyWhileUseProxyIsOn()
        {
            using var standIn = new StandIn();
            var (twitter, _) = standIn.SignIn("alice");
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the
            // proxy setting.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            string requestLine = null;
            // The fake proxy accepts one connection, records its first request line and answers
            // 502, so UpdateAccountInfor returns false.
            var thread = new Thread(() =>
            {
                using var client = proxy.AcceptTcpClient();
                var stream = client.GetStream();
                requestLine = new StreamReader(stream).ReadLine();
                var answer = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                stream.Write(answer, 0, answer.Length);
            });
            thread.Start();

            REG.Settings.ProxyAddress = "127.0.0.1";
            REG.Settings.ProxyPort = ((IPEndPoint)proxy.LocalEndpoint).Port;
            REG.Settings.UseProxy = true;
            Assert.False(twitter.UpdateAccountInfor());
            // Waits up to five seconds for the thread to record the request line before it is
            // checked.
            thread.Join(5000);
            proxy.Stop();
            // An HTTP request sent through a proxy carries the absolute URL in its request line,
            // which shows the call went to the proxy.
            Assert.Equal($"GET {standIn.Host.Url}/1.1/account/verify_credentials.json HTTP/1.1", requestLine);

            REG.Settings.UseProxy = false;
            // With the proxy off, the same client succeeds again, so the earlier failure came from
            // the proxy alone.
            Assert.True(twitter.UpdateAccountInfor());
        }
    }

    public class TALibTests
    {
        [Fact]
        public void TwitterApp_KeyListCheckExistAndGetNew()
        {
            using var standIn = new StandIn();
            var app = new TwitterApp();
            // Fetches the key list from KeyServiceUrl, which StandIn pointed at its /keys path.
            Assert.True(app.UpdateTwitterKeys(out var error), error);

            Assert.True(app.CheckExist(standIn.V1.ConsumerKey, standIn.V1.ConsumerSecret, standIn.V1.BearerToken));
            // A wrong secret alone is enough for CheckExist to fail.
            Assert.False(app.CheckExist(standIn.V1.ConsumerKey, "wrong", standIn.V1.BearerToken));
            // GetNew returns an app other than the one it is given: V2 for V1's keys, and V1 for
            // keys that match no listed app.
            Assert.Equal(standIn.V2.ConsumerKey, app.GetNew(standIn.V1.ConsumerKey, standIn.V1.ConsumerSecret, standIn.V1.BearerToken).ConsumerKey);
            Assert.Equal(standIn.V1.ConsumerKey, app.GetNew("YOUR_CONSUMER_KEY_V2", "YOUR_CONSUMER_SECRET_V2", "YOUR_BEARER_TOKEN_V2").ConsumerKey);

            // Removing the second app and refreshing leaves only V1, so GetNew has no other app to
            // offer for V1 and returns null.
            standIn.Api.State.Apps.RemoveAt(1);
            Assert.True(app.UpdateTwitterKeys(out _));
            Assert.Null(app.GetNew(standIn.V1.ConsumerKey, standIn.V1.ConsumerSecret, standIn.V1.BearerToken));

            REG.Settings.KeyServiceUrl = standIn.Host.Url + "/missing";
            Assert.False(app.UpdateTwitterKeys(out error));
            Assert.NotEqual("", error);
        }

        [Fact]
        public void PNV_CheckLicense_FailsWithNoAnswer()
        {
            // The log is redirected first so that the failure line written by CheckLicense can be
            // read back.
            var log = Support.CaptureLog();
            // With no answer, the check returns false and sets isBD to true.
            Assert.False(PNV.CheckLicense("TwitterAuto", out var isBD));
            Assert.True(isBD);
            Assert.Contains("CheckLicense() - ", log());
        }
    }
}
