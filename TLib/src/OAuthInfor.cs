/*
 * The keys and tokens of one app and account. The PIN sign-in goes through TWLib: a request
 * token, the PIN the user reads on Twitter's page, then the access token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TWLib;
using ULib;

namespace TLib
{
    public class OAuthInfor
    {
        public string ConsumerKey { get; set; } = "";
        public string ConsumerSecret { get; set; } = "";
        public string BearerToken { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string AccessSecret { get; set; } = "";

        private readonly TwitterizerWrap TokenWrap = new TwitterizerWrap();
        private string Pin = "";

        /// <summary>
        /// Gets a request token for a PIN sign-in; throws when Twitter refuses.
        /// </summary>
        public void UpdateTokenResponse()
        {
            Twitterizer.OAuthUtility.ApiAddress = REG.Settings.TwitterApiUrl;
            TokenWrap.UpdateTokenResponse(ConsumerKey, ConsumerSecret, "oob");
        }

        public string GetTokenResponse() => TokenWrap.GetTokenResponse();

        public void UpdatePin(string pin)
        {
            Pin = pin;
        }

        /// <summary>
        /// Exchanges the request token and the PIN for the access token. A refused exchange leaves
        /// the account without tokens, so the next check of it fails.
        /// </summary>
        public void UpdateTokenResponse2()
        {
            try
            {
                Twitterizer.OAuthUtility.ApiAddress = REG.Settings.TwitterApiUrl;
                TokenWrap.UpdateTokenResponse2(ConsumerKey, ConsumerSecret, Pin);
                AccessToken = TokenWrap.GetTokenResponse2();
                AccessSecret = TokenWrap.GetTokenResponse2Secret();
            }
            catch (Exception e)
            {
                LOG.AppendLog("UpdateTokenResponse2() - " + e.Message);
                AccessToken = "";
                AccessSecret = "";
            }
        }

        /// <summary>
        /// The OAuth 1.0a HMAC-SHA1 signature of a request: method, address without query, and
        /// every query, form and oauth_ parameter.
        /// </summary>
        public static string Signature(string method, string url, IEnumerable<KeyValuePair<string, string>> parameters, string consumerSecret, string tokenSecret)
        {
            string normalized = string.Join("&", parameters
                .Select(p => new[] { Escape(p.Key), Escape(p.Value) })
                .OrderBy(p => p[0], StringComparer.Ordinal).ThenBy(p => p[1], StringComparer.Ordinal)
                .Select(p => p[0] + "=" + p[1]));
            string baseString = method.ToUpperInvariant() + "&" + Escape(url) + "&" + Escape(normalized);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Escape(consumerSecret) + "&" + Escape(tokenSecret))))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }
        }

        public static string Escape(string value) => Uri.EscapeDataString(value ?? "");

        /// <summary>
        /// The Authorization header of a signed request with these keys and tokens.
        /// </summary>
        internal string AuthorizationHeader(string method, string url, Dictionary<string, string> parameters)
        {
            var oauth = new Dictionary<string, string>
            {
                { "oauth_consumer_key", ConsumerKey },
                { "oauth_nonce", Guid.NewGuid().ToString("N") },
                { "oauth_signature_method", "HMAC-SHA1" },
                { "oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() },
                { "oauth_version", "1.0" },
            };
            if (!string.IsNullOrEmpty(AccessToken))
            {
                oauth["oauth_token"] = AccessToken;
            }
            oauth["oauth_signature"] = Signature(method, url, oauth.Concat(parameters), ConsumerSecret, AccessSecret);
            return "OAuth " + string.Join(", ", oauth.Select(p => Escape(p.Key) + "=\"" + Escape(p.Value) + "\""));
        }
    }

    public class AccountInfor
    {
        public OAuthInfor OAuthInfor { get; set; } = new OAuthInfor();
        public string ID { get; set; } = "";
        public string ScreenName { get; set; } = "";
        public string Name { get; set; } = "";
        public string ProfileImage { get; set; } = "";
        public int FollowersCount { get; set; }
        public int FollowingCount { get; set; }
        public bool IsAuthenticated { get; set; }
    }

    /// <summary>
    /// A tweet to reply to: its id and its author's screen name.
    /// </summary>
    public class TWEET_DATA
    {
        public string ID { get; set; }
        public string ScreenName { get; set; }
    }
}
