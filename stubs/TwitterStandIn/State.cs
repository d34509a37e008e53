/*
 * Part of the Twitter API stand-in: everything it keeps, built only from the requests it gets.
 */
using System.Collections.Generic;

namespace TwitterStandIn
{
    public class App
    {
        public string ConsumerKey, ConsumerSecret, BearerToken;
        /// <summary>Signed requests this app may still make before it is limited.</summary>
        public int Budget = int.MaxValue;
    }

    public class User
    {
        public string Id, ScreenName, Name;
        /// <summary>Set for a restricted profile, e.g. "sensitive_media"; empty for a normal one.</summary>
        public string Interstitial = "";
        public bool Suspended;
        public List<string> Following = new List<string>();
    }

    public class Tweet
    {
        public long Id;
        public string UserId, Text, QuotedId, RetweetOfId, InReplyToId;
        public List<string> MediaIds = new List<string>();
        public HashSet<string> LikedBy = new HashSet<string>();
    }

    public class Token
    {
        public string Secret, ConsumerKey, UserId, Pin;
    }

    public class Media
    {
        public long TotalBytes, Received;
        public bool Video, Finalized;
    }

    public class State
    {
        public List<App> Apps = new List<App>();
        public List<User> Users = new List<User>();
        public List<Tweet> Tweets = new List<Tweet>();
        public Dictionary<string, Token> RequestTokens = new Dictionary<string, Token>();
        public Dictionary<string, Token> AccessTokens = new Dictionary<string, Token>();
        public Dictionary<string, Media> Media = new Dictionary<string, Media>();
        public HashSet<string> GuestTokens = new HashSet<string>();
        public long NextId = 1600000000000000000;
    }
}
