/*
 * The first Twitter client: reads the signed-in account, timelines, searches, follows and
 * friendships, and looks users up as a guest. Every request goes through RQLib's REST.Request,
 * signed with OAuth 1.0a (or with the bearer token for guest calls), to the address in
 * REG.Settings, and through the proxy there while UseProxy is on. Answers are Twitter's v1.1
 * JSON; a failed call returns null with Twitter's answer, or the transport error, as its text.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using RQLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ULib;

namespace TLib
{
    public class Twitter
    {
        public AccountInfor AccountInfor { get; set; } = new AccountInfor();

        /// <summary>
        /// Set on the first client when the posting job starts or stops.
        /// </summary>
        public bool CancelProcess { get; set; }

        /// <summary>
        /// True after the API answered that the app itself, not the user, is over its limit.
        /// </summary>
        public bool AppLimited { get; private set; }

        private string GuestToken = "";

        protected static string Api(string path) => REG.Settings.TwitterApiUrl.TrimEnd('/') + path;

        protected static string Upload(string path) => REG.Settings.TwitterUploadUrl.TrimEnd('/') + path;

        /// <summary>
        /// Sends one request. GET parameters go in the query; POST parameters go in a form body,
        /// or with media in a multipart body (not signed, as OAuth leaves multipart bodies out).
        /// </summary>
        private RestResponse Send(Method method, string url, Dictionary<string, string> parameters = null, Dictionary<string, byte[]> media = null, Dictionary<string, string> headers = null)
        {
            parameters = parameters ?? new Dictionary<string, string>();
            headers = headers ?? new Dictionary<string, string>();
            if (!headers.ContainsKey("Authorization"))
            {
                headers["Authorization"] = AccountInfor.OAuthInfor.AuthorizationHeader(method.ToString(), url, media == null ? parameters : new Dictionary<string, string>());
            }
            string address = method == Method.Get && parameters.Count > 0
                ? url + "?" + string.Join("&", parameters.Select(p => OAuthInfor.Escape(p.Key) + "=" + OAuthInfor.Escape(p.Value)))
                : url;
            var proxy = REG.Settings.UseProxy ? new WebProxy(REG.Settings.ProxyAddress, REG.Settings.ProxyPort) : null;

            var response = REST.Request(address, method, parameters.ToDictionary(p => p.Key, p => (object)p.Value),
                media == null ? CONTENT_TYPES.FORM_URL_ENCODED : CONTENT_TYPES.FORM_DATA, headers, null, media, proxy);

            AppLimited = (int)response.StatusCode == 429 &&
                response.Headers?.FirstOrDefault(h => string.Equals(h.Name, "x-app-limit-24hour-remaining", StringComparison.OrdinalIgnoreCase))?.Value?.ToString() == "0";
            return response;
        }

        /// <summary>
        /// The answer as JSON on success; otherwise null, with the answer or the error as text.
        /// </summary>
        protected T Call<T>(Method method, string url, Dictionary<string, string> parameters, out string text, Dictionary<string, string> headers = null, Dictionary<string, byte[]> media = null) where T : JToken
        {
            try
            {
                var response = Send(method, url, parameters, media, headers);
                text = string.IsNullOrEmpty(response.Content) ? response.ErrorMessage ?? response.StatusCode.ToString() : response.Content;
                // An empty answer to a successful call (an upload chunk) reads as an empty object.
                return response.IsSuccessful ? JToken.Parse(string.IsNullOrEmpty(response.Content) ? "{}" : response.Content) as T : null;
            }
            catch (Exception e)
            {
                text = e.Message;
                LOG.AppendLog($"{method} {url} - {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Verifies the signed-in user and fills AccountInfor with its profile.
        /// </summary>
        public bool UpdateAccountInfor()
        {
            var user = Call<JObject>(Method.Get, Api("/1.1/account/verify_credentials.json"), null, out _);
            AccountInfor.IsAuthenticated = user != null;
            if (user == null)
            {
                return false;
            }
            AccountInfor.ID = (string)user["id_str"];
            AccountInfor.ScreenName = (string)user["screen_name"];
            AccountInfor.Name = (string)user["name"];
            AccountInfor.ProfileImage = (string)user["profile_image_url_https"];
            AccountInfor.FollowersCount = (int?)user["followers_count"] ?? 0;
            AccountInfor.FollowingCount = (int?)user["friends_count"] ?? 0;
            return true;
        }

        /// <summary>
        /// One page of the ids the user follows, newest first; next_cursor_str is "0" on the last.
        /// </summary>
        public JObject GetFollowingIds(string screenName, string cursor, int count)
        {
            return Call<JObject>(Method.Get, Api("/1.1/friends/ids.json"), new Dictionary<string, string>
            {
                { "screen_name", screenName }, { "cursor", cursor }, { "count", count.ToString() }, { "stringify_ids", "true" },
            }, out _);
        }

        /// <summary>
        /// One page of the user's followers, each with "following" and its latest "status".
        /// </summary>
        public JObject GetFollowers(string screenName, string cursor, int count)
        {
            return Call<JObject>(Method.Get, Api("/1.1/followers/list.json"), new Dictionary<string, string>
            {
                { "screen_name", screenName }, { "cursor", cursor }, { "count", count.ToString() },
            }, out _);
        }

        /// <summary>
        /// The signed-in user's connections ("following", "followed_by", ...) to each id.
        /// </summary>
        public JArray GetFriendship(List<string> ids, out string error)
        {
            return Call<JArray>(Method.Get, Api("/1.1/friendships/lookup.json"), new Dictionary<string, string> { { "user_id", string.Join(",", ids) } }, out error);
        }

        /// <summary>
        /// Recent tweets matching the query; maxId "0" or empty reads from the newest.
        /// </summary>
        public JObject GetRecentSearch(string query, int count, string maxId)
        {
            var parameters = new Dictionary<string, string> { { "q", query }, { "count", count.ToString() }, { "result_type", "recent" } };
            if (!string.IsNullOrEmpty(maxId) && maxId != "0")
            {
                parameters["max_id"] = maxId;
            }
            return Call<JObject>(Method.Get, Api("/1.1/search/tweets.json"), parameters, out _);
        }

        /// <summary>
        /// The user's tweets, newest first, older than maxId when one is given (the last id the
        /// caller has already seen).
        /// </summary>
        public JArray GetUserTimeline(string screenName, bool includeRetweets, int count, string maxId, out string error)
        {
            var parameters = new Dictionary<string, string> { { "screen_name", screenName }, { "count", count.ToString() }, { "include_rts", includeRetweets ? "true" : "false" } };
            if (long.TryParse(maxId, out long max))
            {
                parameters["max_id"] = (max - 1).ToString();
            }
            return Call<JArray>(Method.Get, Api("/1.1/statuses/user_timeline.json"), parameters, out error);
        }

        public JObject GetTweetInfor(string id, out string text)
        {
            return Call<JObject>(Method.Get, Api("/1.1/statuses/show.json"), new Dictionary<string, string> { { "id", id } }, out text);
        }

        public bool UpdateGuestToken(out string error)
        {
            var json = Call<JObject>(Method.Post, Api("/1.1/guest/activate.json"), null, out error, BearerHeaders());
            GuestToken = (string)json?["guest_token"] ?? "";
            return !string.IsNullOrEmpty(GuestToken);
        }

        /// <summary>
        /// The user's lookup as a guest: the result object, with __typename and legacy.
        /// </summary>
        public JObject GetUserByScreenName(string screenName, out string error)
        {
            var headers = BearerHeaders();
            headers["x-guest-token"] = GuestToken;
            var json = Call<JObject>(Method.Get, Api("/graphql/UserByScreenName"),
                new Dictionary<string, string> { { "variables", new JObject { { "screen_name", screenName } }.ToString(Newtonsoft.Json.Formatting.None) } }, out error, headers);
            return json?.SelectToken("data.user.result") as JObject;
        }

        private Dictionary<string, string> BearerHeaders() =>
            new Dictionary<string, string> { { "Authorization", "Bearer " + AccountInfor.OAuthInfor.BearerToken } };
    }
}
