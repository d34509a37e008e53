using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using TLib;
using TwitterStandIn;
using ULib;

namespace Tests
{
    /// <summary>
    /// The Twitter stand-in started in-process on a free port, with the program's settings pointed
    /// at it, and the PIN sign-in done through OAuthInfor as the program does it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly TwitterApi Api = new TwitterApi();
        public readonly App V1, V2;
        public readonly HttpHost Host;

        public StandIn()
        {
            V1 = Api.AddApp();
            V2 = Api.AddApp();
            Host = new HttpHost(Api.Handle);
            REG.Settings.TwitterApiUrl = Host.Url;
            REG.Settings.TwitterUploadUrl = Host.Url;
            REG.Settings.KeyServiceUrl = Host.Url + "/keys";
            REG.Settings.UseProxy = false;
        }

        public static OAuthInfor Keys(App app) => new OAuthInfor { ConsumerKey = app.ConsumerKey, ConsumerSecret = app.ConsumerSecret, BearerToken = app.BearerToken };

        /// <summary>
        /// Reads the PIN that the stand-in's sign-in page shows for the request token.
        /// </summary>
        public string Pin(string requestToken, string screenName)
        {
            var page = new HttpClient().GetStringAsync($"{Host.Url}/oauth/authenticate?oauth_token={requestToken}&screen_name={screenName}").Result;
            return Regex.Match(page, "id=\"oauth_pin\">(\\d+)<").Groups[1].Value;
        }

        public void Login(OAuthInfor oauth, string screenName)
        {
            oauth.UpdateTokenResponse();
            oauth.UpdatePin(Pin(oauth.GetTokenResponse(), screenName));
            oauth.UpdateTokenResponse2();
        }

        /// <summary>
        /// Both clients of one account, signed in as the program signs in.
        /// </summary>
        public (Twitter, TwitterV2) SignIn(string screenName)
        {
            var twitter = new Twitter { AccountInfor = new AccountInfor { OAuthInfor = Keys(V1) } };
            var v2 = new TwitterV2 { AccountInfor = new AccountInfor { OAuthInfor = Keys(V2) } };
            Login(twitter.AccountInfor.OAuthInfor, screenName);
            Login(v2.AccountInfor.OAuthInfor, screenName);
            twitter.UpdateAccountInfor();
            v2.UpdateAccountInfor();
            return (twitter, v2);
        }

        public void Dispose() => Host.Dispose();
    }
}
