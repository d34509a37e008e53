/*
 * The second Twitter client, signed with the second app's keys: everything that writes (posts,
 * replies, likes, retweets, follows, uploads). Each call returns false or empty on failure with
 * Twitter's answer as its text; a post's text is the posted status.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace TLib
{
    public class TwitterV2 : Twitter
    {
        /// <summary>
        /// One MiB per APPEND request. A file of 2,500,000 bytes is sent as three chunks, with
        /// segment indexes 0, 1 and 2; the last chunk holds the remaining 402,848 bytes.
        /// </summary>
        private const int CHUNK_SIZE = 1024 * 1024;

        /// <summary>
        /// Any JSON answer counts as success, because Call turns an empty successful body into an
        /// empty object. A failed call gives null, so this returns false with Twitter's answer or
        /// the transport error in text.
        /// </summary>
        private bool Post(string path, Dictionary<string, string> parameters, out string text) =>
            Call<JToken>(Method.Post, Api(path), parameters, out text) != null;

        public bool LikeTweet(string id, out string error) => Post("/1.1/favorites/create.json", new Dictionary<string, string> { { "id", id } }, out error);

        /// <summary>
        /// The tweet id goes in the path and there are no parameters. Send replaces the null with
        /// an empty dictionary, so only the oauth_ values are signed.
        /// </summary>
        public bool Retweet(string id, out string error) => Post($"/1.1/statuses/retweet/{id}.json", null, out error);

        public bool Unretweet(string id, out string error) => Post($"/1.1/statuses/unretweet/{id}.json", null, out error);

        public bool FollowUser(string userId, out string error) => Post("/1.1/friendships/create.json", new Dictionary<string, string> { { "user_id", userId } }, out error);

        public bool UnfollowUser(string userId, out string error) => Post("/1.1/friendships/destroy.json", new Dictionary<string, string> { { "user_id", userId } }, out error);

        /// <summary>
        /// Posts the text with the uploaded media; returns the new id_str, or "" on failure.
        /// </summary>
        public string Tweet(string text, JArray mediaIds, out string result)
        {
            var parameters = new Dictionary<string, string> { { "status", text ?? "" } };
            // Media ids are read as strings and joined with commas, so ["11","22"] becomes
            // "11,22". With no ids, media_ids is left out.
            if (mediaIds != null && mediaIds.Count > 0)
            {
                parameters["media_ids"] = string.Join(",", mediaIds.Select(m => (string)m));
            }
            return Update(parameters, out result);
        }

        /// <summary>
        /// Replies to tweetId; with an owner the text starts with the mention.
        /// </summary>
        public string ReplyTweet(string status, string owner, string tweetId, out string result)
        {
            // With owner "abc" and status "hi", the posted text is "@abc hi".
            return Update(new Dictionary<string, string>
            {
                { "status", string.IsNullOrEmpty(owner) ? status : "@" + owner + " " + status },
                { "in_reply_to_status_id", tweetId },
                { "auto_populate_reply_metadata", "true" },
            }, out result);
        }

        private string Update(Dictionary<string, string> parameters, out string result)
        {
            // result always receives the answer text. A failed post, or an answer without id_str,
            // gives "".
            var status = Call<JObject>(Method.Post, Api("/1.1/statuses/update.json"), parameters, out result);
            return (string)status?["id_str"] ?? "";
        }

        /// <summary>
        /// Uploads one image in a single request; returns its media id, or "" on failure.
        /// </summary>
        public string UploadMedia(string path, out string error)
        {
            try
            {
                var media = new Dictionary<string, byte[]> { { "media", File.ReadAllBytes(path) } };
                // Passing media makes Send build a multipart body and sign over no parameters.
                return (string)Call<JObject>(Method.Post, Upload("/1.1/media/upload.json"), null, out error, null, media)?["media_id_string"] ?? "";
            }
            catch (IOException e)
            {
                error = e.Message;
                return "";
            }
        }

        /// <summary>
        /// Uploads a video or GIF in chunks (INIT, APPEND, FINALIZE) and waits while Twitter
        /// processes it.
        /// </summary>
        public string UploadChunkedMedia(string path, out string error)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (IOException e)
            {
                error = e.Message;
                return "";
            }
            string url = Upload("/1.1/media/upload.json");
            // The extension is lower-cased. ".gif" picks image/gif and tweet_gif, ".mov" picks
            // video/quicktime, and any other extension is sent as video/mp4 with tweet_video.
            string extension = Path.GetExtension(path).ToLower();
            var init = Call<JObject>(Method.Post, url, new Dictionary<string, string>
            {
                { "command", "INIT" }, { "total_bytes", data.Length.ToString() },
                { "media_type", extension == ".gif" ? "image/gif" : extension == ".mov" ? "video/quicktime" : "video/mp4" },
                { "media_category", extension == ".gif" ? "tweet_gif" : "tweet_video" },
            }, out error);
            string mediaId = (string)init?["media_id_string"];
            // Without a media id there is nothing to append to, and error still holds the INIT
            // answer.
            if (string.IsNullOrEmpty(mediaId))
            {
                return "";
            }

            // Chunks start at each multiple of CHUNK_SIZE below the length, so an empty file sends
            // no APPEND and goes straight to FINALIZE.
            for (int index = 0; index * CHUNK_SIZE < data.Length; index++)
            {
                var chunk = new Dictionary<string, byte[]> { { "media", data.Skip(index * CHUNK_SIZE).Take(CHUNK_SIZE).ToArray() } };
                // The first refused chunk stops the upload and returns "", with that chunk's
                // answer in error.
                if (Call<JToken>(Method.Post, url, new Dictionary<string, string> { { "command", "APPEND" }, { "media_id", mediaId }, { "segment_index", index.ToString() } }, out error, null, chunk) == null)
                {
                    return "";
                }
            }

            var state = Call<JObject>(Method.Post, url, new Dictionary<string, string> { { "command", "FINALIZE" }, { "media_id", mediaId } }, out error);
            // Polling goes on only while processing_info.state is pending or in_progress. An
            // answer without processing_info ends the loop at once.
            while ((string)state?.SelectToken("processing_info.state") == "pending" || (string)state?.SelectToken("processing_info.state") == "in_progress")
            {
                // Waits the number of seconds Twitter asks for, or one second when
                // check_after_secs is missing.
                Thread.Sleep(((int?)state.SelectToken("processing_info.check_after_secs") ?? 1) * 1000);
                // STATUS is a GET, so its parameters travel in the query string.
                state = Call<JObject>(Method.Get, url, new Dictionary<string, string> { { "command", "STATUS" }, { "media_id", mediaId } }, out error);
            }
            // A failed FINALIZE or STATUS call, or a "failed" state, gives "". Any other state, or
            // none, returns the media id.
            return state == null || (string)state.SelectToken("processing_info.state") == "failed" ? "" : mediaId;
        }
    }
}
