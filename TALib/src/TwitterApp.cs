/*
 * The list of Twitter app keys that the maker's key service hands out, at the address in
 * REG.Settings.KeyServiceUrl, and the choice of another key when one is used up.
 */
using Newtonsoft.Json.Linq;
using RQLib;
using System;
using System.Collections.Generic;
using System.Linq;
using ULib;

namespace TALib
{
    public class TwitterKey
    {
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public string BearerToken { get; set; }
    }

    public class TwitterApp
    {
        private List<TwitterKey> TwitterKeys = new List<TwitterKey>();

        public bool UpdateTwitterKeys(out string error)
        {
            try
            {
                var response = REST.Request(REG.Settings.KeyServiceUrl);
                if (!response.IsSuccessful)
                {
                    error = "キーを取得できませんでした - " + (response.ErrorMessage ?? response.StatusCode.ToString());
                    return false;
                }
                TwitterKeys = JArray.Parse(response.Content).Select(k => new TwitterKey
                {
                    ConsumerKey = (string)k["consumer_key"],
                    ConsumerSecret = (string)k["consumer_secret"],
                    BearerToken = (string)k["bearer_token"],
                }).ToList();
                error = "";
                return true;
            }
            catch (Exception e)
            {
                LOG.AppendLog("UpdateTwitterKeys() - " + e.Message);
                error = "キーを取得できませんでした - " + e.Message;
                return false;
            }
        }

        public bool CheckExist(string consumerKey, string consumerSecret, string bearerToken)
        {
            return TwitterKeys.Any(k => k.ConsumerKey == consumerKey && k.ConsumerSecret == consumerSecret && k.BearerToken == bearerToken);
        }

        /// <summary>
        /// A key of the list other than the one given, or null when there is none.
        /// </summary>
        public TwitterKey GetNew(string consumerKey, string consumerSecret, string bearerToken)
        {
            return TwitterKeys.FirstOrDefault(k => !(k.ConsumerKey == consumerKey && k.ConsumerSecret == consumerSecret && k.BearerToken == bearerToken));
        }
    }
}
