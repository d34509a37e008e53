/*
 * Sends a text message through a bot HTTP endpoint, taking the credential and channel from stored
 * user settings when the caller passes null. Returns true on an ok reply; otherwise it returns
 * false, sets error and writes a log entry.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RQLib;
using System;
using TLGLib.Properties;

namespace TLGLib
{
    public static class Telegram
    {
        public static readonly Settings Settings = Settings.Default;
        public static bool SendMessage(string content, out string error, string botApi = null, string channelId = null)
        {
            botApi = botApi ?? Settings.BotAPI;
            // Only null falls back to the settings, so an empty string from the caller is used as
            // given.
            channelId = channelId ?? Settings.ChannelID;

            // Only the message text is escaped; the credential and channel ID are inserted into
            // the URL unchanged.
            var url = "https://api.telegram.org/bot" + botApi + "/sendMessage?chat_id=" + channelId + "&text=" + Uri.EscapeDataString(content);
            try
            {
                var j = JObject.Parse(REST.Request(url).Content);
                // A missing ok token casts to null, so it counts as a failure too.
                if ((bool?)j.SelectToken("ok") != true)
                {
                    // Uses the whole reply as JSON when it has no description.
                    error = "Send message failed - " + ((string)j.SelectToken("description") ?? JsonConvert.SerializeObject(j));
                    ULib.LOG.AppendLog("SendMessage(" + channelId + ", " + content + ") - " + JsonConvert.SerializeObject(j));
                    return false;
                }
                else
                {
                    error = "";
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                ULib.LOG.AppendLog("SendMessage(" + channelId + ", " + content + ") - " + ex.Message);
                return false;
            }
        }
    }
}
