/*
 * Part of the Twitter API stand-in: answers the paths TLib, TWLib's token exchange and TALib's
 * key list call, in Twitter's v1.1 shapes, from the State it keeps. Signed requests are checked
 * against the app's and the token's secrets; each app has a request budget, past which it is
 * answered as Twitter answers a limited app.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TLib;

namespace TwitterStandIn
{
    public class TwitterApi
    {
        public readonly State State = new State();
        private readonly Random Random = new Random();

        private string NewSecret() => Guid.NewGuid().ToString("N") + Random.Next(100000, 999999);

        public App AddApp()
        {
            var app = new App { ConsumerKey = NewSecret(), ConsumerSecret = NewSecret(), BearerToken = NewSecret() };
            lock (State) State.Apps.Add(app);
            return app;
        }

        public void Handle(System.Net.HttpListenerContext context)
        {
            var r = new Request(context);
            lock (State)
            {
                switch (r.Path)
                {
                    case "/keys":
                        Json(r, new JArray(State.Apps.Select(a => new JObject { ["consumer_key"] = a.ConsumerKey, ["consumer_secret"] = a.ConsumerSecret, ["bearer_token"] = a.BearerToken })));
                        return;
                    case "/oauth/request_token": RequestToken(r); return;
                    case "/oauth/authenticate":
                    case "/oauth/authorize": Authorize(r); return;
                    case "/oauth/access_token": AccessToken(r); return;
                    case "/1.1/guest/activate.json": GuestActivate(r); return;
                    case "/graphql/UserByScreenName": UserByScreenName(r); return;
                }
                var viewer = Authenticate(r);
                if (viewer != null) Api(r, viewer);
            }
        }

        #region OAuth

        private static string Form(params (string, string)[] values) => string.Join("&", values.Select(v => v.Item1 + "=" + Uri.EscapeDataString(v.Item2)));

        /// <summary>
        /// Checks the OAuth signature with the app's secret and the given token secret.
        /// </summary>
        private App CheckSignature(Request r, string tokenSecret)
        {
            var app = State.Apps.FirstOrDefault(a => r.OAuth.TryGetValue("oauth_consumer_key", out var key) && a.ConsumerKey == key);
            if (app == null) return null;
            var parameters = r.Query.Concat(r.Multipart ? new Dictionary<string, string>() : r.Form).Concat(r.OAuth.Where(p => p.Key != "oauth_signature"));
            // Only the signature is compared, and oauth_timestamp is never checked here. An old
            // request is therefore accepted, where Twitter refuses a timestamp too far from its
            // own clock.
            string expected = OAuthInfor.Signature(r.Method, r.BaseUrl + r.Path, parameters, app.ConsumerSecret, tokenSecret);
            return r.OAuth.TryGetValue("oauth_signature", out var signature) && signature == expected ? app : null;
        }

        private void RequestToken(Request r)
        {
            var app = CheckSignature(r, "");
            if (app == null) { Error(r, 401, 32, "Could not authenticate you."); return; }
            string token = NewSecret();
            State.RequestTokens[token] = new Token { Secret = NewSecret(), ConsumerKey = app.ConsumerKey, Pin = Random.Next(1000000, 9999999).ToString() };
            Text(r, Form(("oauth_token", token), ("oauth_token_secret", State.RequestTokens[token].Secret), ("oauth_callback_confirmed", "true")));
        }

        /// <summary>
        /// The sign-in page: asks for the screen name, signs that user in (making the user on
        /// first sight) and shows the PIN of the request token.
        /// </summary>
        private void Authorize(Request r)
        {
            if (!State.RequestTokens.TryGetValue(r["oauth_token"], out var token))
            {
                Html(r, 400, "<p>This page is no longer valid.</p>");
                return;
            }
            // Any screen name signs in here without a password, and an unknown one becomes a new
            // user. Twitter asks for the account's own credentials.
            string screenName = r["screen_name"];
            if (screenName == "")
            {
                Html(r, 200, $"<form method=\"get\"><input type=\"hidden\" name=\"oauth_token\" value=\"{r["oauth_token"]}\"/><input name=\"screen_name\"/><button>Authorize app</button></form>");
                return;
            }
            var user = FindUser(screenName);
            if (user == null)
            {
                user = new User { Id = (State.Users.Count + 100).ToString(), ScreenName = screenName, Name = screenName };
                State.Users.Add(user);
            }
            token.UserId = user.Id;
            // The PIN is always shown here. Twitter redirects to the oauth_callback address with
            // the verifier unless that callback is oob.
            Html(r, 200, $"<p>Next, return to the app and enter this PIN to complete the authorization process:</p><code id=\"oauth_pin\">{token.Pin}</code>");
        }

        private void AccessToken(Request r)
        {
            string requestToken = r.OAuth.TryGetValue("oauth_token", out var t) ? t : r["oauth_token"];
            string verifier = r.OAuth.TryGetValue("oauth_verifier", out var v) ? v : r["oauth_verifier"];
            var app = CheckSignature(r, "");
            if (app == null || !State.RequestTokens.TryGetValue(requestToken, out var token) || token.ConsumerKey != app.ConsumerKey
                || token.UserId == null || token.Pin != verifier)
            {
                Text(r, "Invalid oauth_verifier parameter", 401);
                return;
            }
            State.RequestTokens.Remove(requestToken);
            string access = token.UserId + "-" + NewSecret();
            State.AccessTokens[access] = new Token { Secret = NewSecret(), ConsumerKey = app.ConsumerKey, UserId = token.UserId };
            Text(r, Form(("oauth_token", access), ("oauth_token_secret", State.AccessTokens[access].Secret), ("user_id", token.UserId), ("screen_name", UserById(token.UserId).ScreenName)));
        }

        /// <summary>
        /// The signed-in user of a signed request, or null after answering the refusal.
        /// </summary>
        private User Authenticate(Request r)
        {
            State.AccessTokens.TryGetValue(r.OAuth.TryGetValue("oauth_token", out var t) ? t : "", out var token);
            var app = token == null ? null : CheckSignature(r, token.Secret);
            if (app == null || token.ConsumerKey != app.ConsumerKey)
            {
                Error(r, 401, 89, "Invalid or expired token.");
                return null;
            }
            // Every signed call spends one unit of a single budget per app, whatever its path, and
            // nothing here refills it. Twitter counts each endpoint separately and resets its
            // limits when their window ends.
            if (--app.Budget < 0)
            {
                r.Context.Response.AddHeader("x-app-limit-24hour-remaining", "0");
                Error(r, 429, 88, "Rate limit exceeded");
                return null;
            }
            return UserById(token.UserId);
        }

        private bool BearerValid(Request r) => State.Apps.Any(a => r.Header("Authorization") == "Bearer " + a.BearerToken);

        private void GuestActivate(Request r)
        {
            if (!BearerValid(r)) { Error(r, 401, 89, "Invalid or expired token."); return; }
            string guest = Random.Next(100000000, 999999999).ToString() + Random.Next(1000000, 9999999);
            State.GuestTokens.Add(guest);
            Json(r, new JObject { ["guest_token"] = guest });
        }

        private void UserByScreenName(Request r)
        {
            if (!BearerValid(r) || !State.GuestTokens.Contains(r.Header("x-guest-token"))) { Error(r, 403, 239, "Bad guest token."); return; }
            var user = FindUser((string)JObject.Parse(r["variables"])["screen_name"]);
            var data = new JObject();
            if (user != null)
            {
                data["user"] = new JObject
                {
                    ["result"] = user.Suspended
                        ? new JObject { ["__typename"] = "UserUnavailable", ["reason"] = "Suspended" }
                        : new JObject
                        {
                            ["__typename"] = "User", ["rest_id"] = user.Id,
                            ["legacy"] = new JObject { ["screen_name"] = user.ScreenName, ["name"] = user.Name, ["profile_interstitial_type"] = user.Interstitial },
                        },
                };
            }
            Json(r, new JObject { ["data"] = data });
        }

        #endregion

        #region API

        private User FindUser(string screenName) => State.Users.FirstOrDefault(u => string.Equals(u.ScreenName, screenName, StringComparison.OrdinalIgnoreCase));

        private User UserById(string id) => State.Users.FirstOrDefault(u => u.Id == id);

        private Tweet TweetById(string id) => State.Tweets.FirstOrDefault(t => t.Id.ToString() == id);

        private Tweet Original(Tweet t) => t.RetweetOfId == null ? t : TweetById(t.RetweetOfId);

        private void Api(Request r, User viewer)
        {
            var match = Regex.Match(r.Path, @"^/1\.1/statuses/(retweet|unretweet)/(\d+)\.json$");
            switch (match.Success ? match.Groups[1].Value : r.Path)
            {
                case "/1.1/account/verify_credentials.json": Json(r, UserJson(viewer, viewer, false)); return;
                case "/1.1/friends/ids.json": FriendIds(r); return;
                case "/1.1/followers/list.json": Followers(r, viewer); return;
                case "/1.1/friendships/lookup.json":
                    Json(r, new JArray(r["user_id"].Split(',').Select(UserById).Where(u => u != null).Select(u => new JObject
                    {
                        ["id_str"] = u.Id, ["screen_name"] = u.ScreenName,
                        ["connections"] = new JArray(new[] { viewer.Following.Contains(u.Id) ? "following" : null, u.Following.Contains(viewer.Id) ? "followed_by" : null }
                            .Where(c => c != null).DefaultIfEmpty("none")),
                    })));
                    return;
                case "/1.1/friendships/create.json":
                case "/1.1/friendships/destroy.json":
                    var target = UserById(r["user_id"]) ?? FindUser(r["screen_name"]);
                    if (target == null) { Error(r, 404, 50, "User not found."); return; }
                    viewer.Following.Remove(target.Id);
                    if (r.Path.Contains("create")) viewer.Following.Add(target.Id);
                    Json(r, UserJson(target, viewer, false));
                    return;
                case "/1.1/search/tweets.json": Search(r, viewer); return;
                case "/1.1/statuses/user_timeline.json": Timeline(r, viewer); return;
                case "/1.1/statuses/show.json":
                    var shown = TweetById(r["id"]);
                    if (shown == null) Error(r, 404, 144, "No status found with that ID.");
                    else Json(r, Status(shown, viewer));
                    return;
                case "/1.1/statuses/update.json": Update(r, viewer); return;
                case "/1.1/favorites/create.json":
                    var liked = TweetById(r["id"]);
                    if (liked == null) { Error(r, 404, 144, "No status found with that ID."); return; }
                    if (!Original(liked).LikedBy.Add(viewer.Id)) { Error(r, 403, 139, "You have already favorited this status."); return; }
                    Json(r, Status(liked, viewer));
                    return;
                case "retweet":
                case "unretweet":
                    var original = TweetById(match.Groups[2].Value);
                    if (original == null) { Error(r, 404, 144, "No status found with that ID."); return; }
                    original = Original(original);
                    var mine = State.Tweets.FirstOrDefault(t => t.RetweetOfId == original.Id.ToString() && t.UserId == viewer.Id);
                    if (match.Groups[1].Value == "unretweet")
                    {
                        State.Tweets.Remove(mine);
                        Json(r, Status(original, viewer));
                    }
                    else if (mine != null) Error(r, 403, 327, "You have already retweeted this Tweet.");
                    else Json(r, Status(Add(new Tweet { UserId = viewer.Id, RetweetOfId = original.Id.ToString(), Text = $"RT @{UserById(original.UserId).ScreenName}: {original.Text}" }), viewer));
                    return;
                case "/1.1/media/upload.json": Upload(r); return;
            }
            Error(r, 404, 34, "Sorry, that page does not exist.");
        }

        private Tweet Add(Tweet tweet)
        {
            tweet.Id = State.NextId++;
            State.Tweets.Add(tweet);
            return tweet;
        }

        /// <summary>
        /// A page of a list by Twitter's cursor: "-1" is the first page, "0" follows the last.
        /// </summary>
        private static (IEnumerable<T> page, string next) Page<T>(List<T> items, string cursor, int count)
        {
            int start = int.TryParse(cursor, out var c) && c > 0 ? c : 0;
            return (items.Skip(start).Take(count), start + count < items.Count ? (start + count).ToString() : "0");
        }

        private int Count(Request r, int fallback) => int.TryParse(r["count"], out var c) && c > 0 ? c : fallback;

        private void FriendIds(Request r)
        {
            var user = FindUser(r["screen_name"]);
            if (user == null) { Error(r, 404, 50, "User not found."); return; }
            var (page, next) = Page(Enumerable.Reverse(user.Following).ToList(), r["cursor"], Count(r, 5000));
            Json(r, new JObject { ["ids"] = new JArray(page), ["next_cursor_str"] = next, ["next_cursor"] = long.Parse(next) });
        }

        private void Followers(Request r, User viewer)
        {
            var user = FindUser(r["screen_name"]);
            if (user == null) { Error(r, 404, 50, "User not found."); return; }
            // count has no upper bound here, while Twitter's followers/list returns at most 200
            // users a page.
            var (page, next) = Page(State.Users.Where(u => u.Following.Contains(user.Id)).Reverse().ToList(), r["cursor"], Count(r, 20));
            Json(r, new JObject { ["users"] = new JArray(page.Select(u => UserJson(u, viewer, true))), ["next_cursor_str"] = next, ["next_cursor"] = long.Parse(next) });
        }

        private IEnumerable<Tweet> Before(IEnumerable<Tweet> tweets, Request r) =>
            tweets.Where(t => !long.TryParse(r["max_id"], out var max) || t.Id <= max).OrderByDescending(t => t.Id);

        private void Search(Request r, User viewer)
        {
            string q = r["q"];
            var matches = Before(State.Tweets.Where(t => t.RetweetOfId == null && t.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0), r).ToList();
            // count is not capped here, while Twitter's search returns at most 100 tweets a page.
            int count = Count(r, 15);
            var page = matches.Take(count).ToList();
            var metadata = new JObject { ["count"] = count, ["query"] = q };
            if (matches.Count > count)
            {
                metadata["next_results"] = $"?max_id={page.Last().Id - 1}&q={Uri.EscapeDataString(q)}&count={count}&include_entities=1&result_type=recent";
            }
            Json(r, new JObject { ["statuses"] = new JArray(page.Select(t => Status(t, viewer))), ["search_metadata"] = metadata });
        }

        private void Timeline(Request r, User viewer)
        {
            var user = FindUser(r["screen_name"]);
            if (user == null) { Error(r, 404, 34, "Sorry, that page does not exist."); return; }
            var tweets = State.Tweets.Where(t => t.UserId == user.Id && (r["include_rts"] != "false" || t.RetweetOfId == null));
            Json(r, new JArray(Before(tweets, r).Take(Math.Min(Count(r, 20), 200)).Select(t => Status(t, viewer))));
        }

        private void Update(Request r, User viewer)
        {
            string text = r["status"];
            var mediaIds = r["media_ids"].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            // The length of the text is not checked here, where Twitter refuses a status longer
            // than its character limit.
            if (text == "" && mediaIds.Count == 0) { Error(r, 400, 170, "Missing required parameter: status."); return; }
            if (State.Tweets.Any(t => t.UserId == viewer.Id && t.RetweetOfId == null && t.Text == text && text != "")) { Error(r, 403, 187, "Status is a duplicate."); return; }
            if (mediaIds.Any(id => !State.Media.TryGetValue(id, out var m) || !m.Finalized)) { Error(r, 400, 324, "Some of the submitted media ids are invalid."); return; }
            var quoted = Regex.Match(text, @"/status/(\d+)");
            Json(r, Status(Add(new Tweet
            {
                UserId = viewer.Id, Text = text, MediaIds = mediaIds,
                QuotedId = quoted.Success && TweetById(quoted.Groups[1].Value) != null ? quoted.Groups[1].Value : null,
                InReplyToId = TweetById(r["in_reply_to_status_id"])?.Id.ToString(),
            }), viewer));
        }

        /// <summary>
        /// A one-request image upload, or the INIT, APPEND, FINALIZE and STATUS commands of a
        /// chunked one. A video is processed after FINALIZE and can be posted once STATUS says so.
        /// </summary>
        private void Upload(Request r)
        {
            string command = r["command"];
            State.Media.TryGetValue(r["media_id"], out var media);
            if (command == "")
            {
                if (!r.Files.TryGetValue("media", out var file)) { Error(r, 400, 38, "media parameter is missing."); return; }
                string id = (State.NextId++).ToString();
                State.Media[id] = new Media { TotalBytes = file.Length, Received = file.Length, Finalized = true };
                Json(r, new JObject { ["media_id"] = long.Parse(id), ["media_id_string"] = id, ["size"] = file.Length });
            }
            else if (command == "INIT")
            {
                string id = (State.NextId++).ToString();
                State.Media[id] = new Media { TotalBytes = long.Parse(r["total_bytes"]), Video = r["media_type"].StartsWith("video") || r["media_type"] == "image/gif" };
                // The id never expires here, whatever expires_after_secs says, unlike Twitter's
                // uploaded media.
                Json(r, new JObject { ["media_id"] = long.Parse(id), ["media_id_string"] = id, ["expires_after_secs"] = 86400 });
            }
            else if (media == null || media.Finalized && command != "STATUS") Error(r, 400, 324, "Invalid media_id.");
            else if (command == "APPEND")
            {
                media.Received += r.Files.TryGetValue("media", out var chunk) ? chunk.Length : 0;
                r.Context.Response.StatusCode = 204;
            }
            else if (command == "FINALIZE")
            {
                if (media.Received != media.TotalBytes) { Error(r, 400, 324, "File size does not match."); return; }
                media.Finalized = !media.Video;
                var answer = new JObject { ["media_id_string"] = r["media_id"], ["size"] = media.TotalBytes };
                if (media.Video) answer["processing_info"] = new JObject { ["state"] = "pending", ["check_after_secs"] = 1 };
                Json(r, answer);
            }
            else
            {
                media.Finalized = media.Received == media.TotalBytes;
                Json(r, new JObject { ["media_id_string"] = r["media_id"], ["processing_info"] = new JObject { ["state"] = media.Finalized ? "succeeded" : "failed" } });
            }
        }

        private JObject UserJson(User user, User viewer, bool withStatus)
        {
            var json = new JObject
            {
                ["id"] = long.Parse(user.Id), ["id_str"] = user.Id, ["screen_name"] = user.ScreenName, ["name"] = user.Name,
                ["profile_image_url_https"] = $"https://pbs.twimg.com/profile_images/{user.Id}/normal.png",
                ["followers_count"] = State.Users.Count(u => u.Following.Contains(user.Id)),
                ["friends_count"] = user.Following.Count,
                ["following"] = viewer.Following.Contains(user.Id),
            };
            var latest = State.Tweets.Where(t => t.UserId == user.Id).OrderByDescending(t => t.Id).FirstOrDefault();
            if (withStatus && latest != null) json["status"] = Status(latest, viewer, false);
            return json;
        }

        /// <summary>
        /// A tweet as the viewer sees it: favorited and retweeted tell the viewer's own like and
        /// retweet of the original.
        /// </summary>
        private JObject Status(Tweet t, User viewer, bool withUser = true)
        {
            var original = Original(t);
            var json = new JObject
            {
                ["id"] = t.Id, ["id_str"] = t.Id.ToString(), ["text"] = t.Text, ["full_text"] = t.Text,
                ["favorited"] = original.LikedBy.Contains(viewer.Id),
                ["retweeted"] = State.Tweets.Any(x => x.RetweetOfId == original.Id.ToString() && x.UserId == viewer.Id),
                ["favorite_count"] = original.LikedBy.Count,
                ["retweet_count"] = State.Tweets.Count(x => x.RetweetOfId == original.Id.ToString()),
            };
            if (withUser) json["user"] = UserJson(UserById(t.UserId), viewer, false);
            if (t != original) json["retweeted_status"] = Status(original, viewer);
            if (t.QuotedId != null) json["quoted_status_id_str"] = t.QuotedId;
            if (t.InReplyToId != null) json["in_reply_to_status_id_str"] = t.InReplyToId;
            if (t.MediaIds.Count > 0) json["extended_entities"] = new JObject { ["media"] = new JArray(t.MediaIds.Select(m => new JObject { ["id_str"] = m })) };
            return json;
        }

        #endregion

        #region Answers

        private static void Json(Request r, JToken json) => HttpHost.Write(r.Context, json.ToString(Newtonsoft.Json.Formatting.None));

        private static void Text(Request r, string text, int status = 200)
        {
            r.Context.Response.StatusCode = status;
            HttpHost.Write(r.Context, text, "text/plain");
        }

        private static void Html(Request r, int status, string body)
        {
            r.Context.Response.StatusCode = status;
            HttpHost.Write(r.Context, "<html><body>" + body + "</body></html>", "text/html");
        }

        private static void Error(Request r, int status, int code, string message)
        {
            r.Context.Response.StatusCode = status;
            Json(r, new JObject { ["errors"] = new JArray(new JObject { ["code"] = code, ["message"] = message }) });
        }

        #endregion
    }
}
