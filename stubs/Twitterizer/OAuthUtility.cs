/*
 * Stand-in for the Twitterizer library (not served by NuGet): only the OAuth 1.0a request-token
 * and access-token exchange that TWLib calls, done for real over HTTP against ApiAddress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Twitterizer
{
    public class OAuthTokenResponse
    {
        public string Token { get; set; }
        public string TokenSecret { get; set; }
    }

    public static class OAuthUtility
    {
        /// <summary>
        /// Where the token exchange is sent; the program sets it from its settings.
        /// </summary>
        public static string ApiAddress = "https://api.twitter.com";

        private static readonly HttpClient Client = new HttpClient();

        public static OAuthTokenResponse GetRequestToken(string consumerKey, string consumerSecret, string callbackAddress)
        {
            return Exchange("/oauth/request_token", consumerKey, consumerSecret, new Dictionary<string, string> { { "oauth_callback", callbackAddress } });
        }

        public static OAuthTokenResponse GetAccessToken(string consumerKey, string consumerSecret, string requestToken, string verifier)
        {
            return Exchange("/oauth/access_token", consumerKey, consumerSecret, new Dictionary<string, string> { { "oauth_token", requestToken }, { "oauth_verifier", verifier } });
        }

        private static string Escape(string value) => Uri.EscapeDataString(value ?? "");

        private static OAuthTokenResponse Exchange(string path, string consumerKey, string consumerSecret, Dictionary<string, string> extra)
        {
            string url = ApiAddress.TrimEnd('/') + path;
            var oauth = new Dictionary<string, string>(extra)
            {
                { "oauth_consumer_key", consumerKey },
                { "oauth_nonce", Guid.NewGuid().ToString("N") },
                { "oauth_signature_method", "HMAC-SHA1" },
                { "oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() },
                { "oauth_version", "1.0" },
            };
            // The request token's secret is not known here, so the token secret part of the key
            // stays empty.
            string parameters = string.Join("&", oauth.Select(p => new[] { Escape(p.Key), Escape(p.Value) }).OrderBy(p => p[0], StringComparer.Ordinal).ThenBy(p => p[1], StringComparer.Ordinal).Select(p => p[0] + "=" + p[1]));
            string baseString = "POST&" + Escape(url) + "&" + Escape(parameters);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Escape(consumerSecret) + "&")))
            {
                oauth["oauth_signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.TryAddWithoutValidation("Authorization", "OAuth " + string.Join(", ", oauth.Select(p => Escape(p.Key) + "=\"" + Escape(p.Value) + "\"")));
            var response = Client.SendAsync(request).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"{path} failed ({(int)response.StatusCode}): {body}");
            }

            var values = body.Split('&').Select(p => p.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            values.TryGetValue("oauth_token", out var token);
            values.TryGetValue("oauth_token_secret", out var secret);
            // Only Token and TokenSecret are filled in this stub. Twitterizer's response also
            // carries the user id and screen name from an access-token answer, and those are
            // dropped here.
            return new OAuthTokenResponse { Token = token, TokenSecret = secret };
        }
    }
}
