/*
 * The local store: one SQLite file in the folder Initialize is given. Every row belongs to an
 * account (its RestID). Settings and list items are kept as JSON; list items keep the order they
 * were first stored in. Calls come from many threads, so each runs under one lock on its own
 * connection.
 */
using Microsoft.Data.Sqlite;
using MLib;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace SLib
{
    /// <summary>
    /// Every public member that touches the database goes through Run, which opens a new connection
    /// per call and closes it before returning, so no connection is kept between calls.
    /// </summary>
    public static class SQL
    {
        /// <summary>
        /// Set only by Initialize, which has to run before any other member here.
        /// </summary>
        private static string ConnectionString;
        private static bool UpgradeFinished = false;
        /// <summary>
        /// One lock for all queries, so within this process at most one command runs at a time,
        /// whatever thread calls.
        /// </summary>
        private static readonly object SqlObject = new object();

        /// <summary>
        /// Kind tags that keep features apart in the shared configs, items and latest_tweets
        /// tables; other kinds appear as string literals below. TWEET tags both the tweet config
        /// and the tweet items, which sit in different tables and so do not clash.
        /// </summary>
        private const string TWEET = "tweet", MORNING_TWEET = "morning_tweet", SCHEDULE = "schedule",
            MULTI_ACTION_REPLY = "multi_action_reply", COMMENT_REPLY = "comment_reply";
        /// <summary>
        /// LIKE and COMMENT each tag a config and a latest_tweets entry, while RETWEET tags only
        /// latest_tweets entries; the retweet configs use their own literals.
        /// </summary>
        private const string LIKE = "like", RETWEET = "retweet", COMMENT = "comment";

        public static void Initialize(string directory)
        {
            // A fixed file name inside directory; SQLite creates the file on first open when it is
            // missing, though the directory must already exist.
            ConnectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "TwitterAuto.db") }.ToString();
            // IF NOT EXISTS lets this run on every start without touching stored rows. configs
            // keeps one row per account and kind, and latest_tweets one per account, kind and
            // screen name; items and following_users take an increasing id that later reads sort
            // by, and nothing makes an item's stamp unique.
            Execute(@"CREATE TABLE IF NOT EXISTS accounts (rest_id TEXT PRIMARY KEY, data TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS configs (account TEXT NOT NULL, kind TEXT NOT NULL, data TEXT NOT NULL, PRIMARY KEY (account, kind));
                CREATE TABLE IF NOT EXISTS items (id INTEGER PRIMARY KEY AUTOINCREMENT, account TEXT NOT NULL, kind TEXT NOT NULL, stamp INTEGER NOT NULL, data TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS latest_tweets (account TEXT NOT NULL, kind TEXT NOT NULL, screen_name TEXT NOT NULL, tweet_id TEXT NOT NULL, PRIMARY KEY (account, kind, screen_name));
                CREATE TABLE IF NOT EXISTS following_users (id INTEGER PRIMARY KEY AUTOINCREMENT, account TEXT NOT NULL, user_id TEXT NOT NULL, created_at INTEGER NOT NULL);");
            // Reached only when the CREATE statements did not throw; otherwise the flag stays
            // false for CheckUpgradeFinished to report.
            UpgradeFinished = true;
        }

        public static bool CheckUpgradeFinished() => UpgradeFinished;

        #region Helpers

        private static T Run<T>(string sql, System.Func<SqliteCommand, T> action, params object[] values)
        {
            lock (SqlObject)
            {
                using (var connection = new SqliteConnection(ConnectionString))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        for (int i = 0; i < values.Length; i++)
                        {
                            command.Parameters.AddWithValue("@p" + i, values[i]);
                        }
                        return action(command);
                    }
                }
            }
        }

        private static void Execute(string sql, params object[] values) => Run(sql, c => c.ExecuteNonQuery(), values);

        /// <summary>
        /// COUNT(*) comes back from SQLite as a 64-bit integer, hence the cast to long; one or more
        /// matches give true.
        /// </summary>
        private static bool Exists(string sql, params object[] values) => Run(sql, c => (long)c.ExecuteScalar() > 0, values);

        /// <summary>
        /// Collects only the first column of each row, in the order the SQL sets; no rows give an
        /// empty list rather than null.
        /// </summary>
        private static List<string> ReadStrings(string sql, params object[] values) => Run(sql, c =>
        {
            var list = new List<string>();
            using (var reader = c.ExecuteReader())
            {
                while (reader.Read()) list.Add(reader.GetString(0));
            }
            return list;
        }, values);

        private static bool CheckConfigExist(string kind, AccountModel account) =>
            Exists("SELECT COUNT(*) FROM configs WHERE account = @p0 AND kind = @p1", account.RestID, kind);

        /// <summary>
        /// Returns null when this account has no config of this kind yet; the primary key allows at
        /// most one row, so data[0] is the only match.
        /// </summary>
        private static T GetConfig<T>(string kind, AccountModel account) where T : class
        {
            var data = ReadStrings("SELECT data FROM configs WHERE account = @p0 AND kind = @p1", account.RestID, kind);
            return data.Count == 0 ? null : JsonConvert.DeserializeObject<T>(data[0]);
        }

        /// <summary>
        /// INSERT OR REPLACE swaps out any row with the same account and kind, so this both creates
        /// and overwrites; that is why each feature's Insert and Update config methods below make
        /// the same call.
        /// </summary>
        private static void SaveConfig(string kind, object config, AccountModel account) =>
            Execute("INSERT OR REPLACE INTO configs (account, kind, data) VALUES (@p0, @p1, @p2)", account.RestID, kind, JsonConvert.SerializeObject(config));

        private static bool CheckItemExist(string kind, long stamp, AccountModel account) =>
            Exists("SELECT COUNT(*) FROM items WHERE account = @p0 AND kind = @p1 AND stamp = @p2", account.RestID, kind, stamp);

        /// <summary>
        /// The stamp is kept in its own column beside the JSON so lookups by stamp need not parse
        /// data; calling this twice for one item stores two rows.
        /// </summary>
        private static void InsertItem(string kind, long stamp, object item, AccountModel account) =>
            Execute("INSERT INTO items (account, kind, stamp, data) VALUES (@p0, @p1, @p2, @p3)", account.RestID, kind, stamp, JsonConvert.SerializeObject(item));

        /// <summary>
        /// Only data changes, so id, and with it the item's place in ReadItems order, stays put;
        /// with no matching row nothing is written and no error is raised.
        /// </summary>
        private static void UpdateItem(string kind, long stamp, object item, AccountModel account) =>
            Execute("UPDATE items SET data = @p3 WHERE account = @p0 AND kind = @p1 AND stamp = @p2", account.RestID, kind, stamp, JsonConvert.SerializeObject(item));

        private static void DeleteItem(string kind, long stamp, AccountModel account) =>
            Execute("DELETE FROM items WHERE account = @p0 AND kind = @p1 AND stamp = @p2", account.RestID, kind, stamp);

        /// <summary>
        /// Clears one kind for one account; other kinds and other accounts keep their rows.
        /// </summary>
        private static void DeleteAllItems(string kind, AccountModel account) =>
            Execute("DELETE FROM items WHERE account = @p0 AND kind = @p1", account.RestID, kind);

        /// <summary>
        /// Appends to the list passed in instead of replacing it, so a caller passing a non-empty
        /// list gets its own entries followed by the stored ones; ORDER BY id gives first-insert
        /// order.
        /// </summary>
        private static void ReadItems<T>(string kind, ref List<T> list, AccountModel account)
        {
            foreach (var data in ReadStrings("SELECT data FROM items WHERE account = @p0 AND kind = @p1 ORDER BY id", account.RestID, kind))
            {
                list.Add(JsonConvert.DeserializeObject<T>(data));
            }
        }

        private static bool CheckLatestExist(string kind, string screenName, AccountModel account) =>
            Exists("SELECT COUNT(*) FROM latest_tweets WHERE account = @p0 AND kind = @p1 AND screen_name = @p2", account.RestID, kind, screenName);

        private static void SaveLatest(string kind, string screenName, string tweetId, AccountModel account) =>
            Execute("INSERT OR REPLACE INTO latest_tweets (account, kind, screen_name, tweet_id) VALUES (@p0, @p1, @p2, @p3)", account.RestID, kind, screenName, tweetId);

        /// <summary>
        /// Returns null when no id was saved for this user under this kind.
        /// </summary>
        private static string GetLatest(string kind, string screenName, AccountModel account)
        {
            var ids = ReadStrings("SELECT tweet_id FROM latest_tweets WHERE account = @p0 AND kind = @p1 AND screen_name = @p2", account.RestID, kind, screenName);
            return ids.Count == 0 ? null : ids[0];
        }

        #endregion

        #region Account

        public static bool CheckAccountExist(AccountModel account) => Exists("SELECT COUNT(*) FROM accounts WHERE rest_id = @p0", account.RestID);
        /// <summary>
        /// A plain INSERT, so a second call with the same RestID fails on the primary key rather
        /// than replacing the row; CheckAccountExist tells which of this and UpdateAccount fits.
        /// </summary>
        public static void InsertAccount(AccountModel account) => Execute("INSERT INTO accounts (rest_id, data) VALUES (@p0, @p1)", account.RestID, JsonConvert.SerializeObject(account));
        /// <summary>
        /// Updates nothing, without error, when no row has this RestID.
        /// </summary>
        public static void UpdateAccount(AccountModel account) => Execute("UPDATE accounts SET data = @p1 WHERE rest_id = @p0", account.RestID, JsonConvert.SerializeObject(account));
        /// <summary>
        /// Removes only the accounts row; the configs, items, latest_tweets and following_users
        /// rows stored under this RestID remain.
        /// </summary>
        public static void DeleteAccount(AccountModel account) => Execute("DELETE FROM accounts WHERE rest_id = @p0", account.RestID);

        public static void ReadAccountsTable(ref List<AccountModel> list)
        {
            // rowid follows insertion and UpdateAccount keeps it, so edits do not reorder the
            // list; entries are appended to what list already holds.
            foreach (var data in ReadStrings("SELECT data FROM accounts ORDER BY rowid"))
            {
                list.Add(JsonConvert.DeserializeObject<AccountModel>(data));
            }
        }

        #endregion

        #region Config

        /// <summary>
        /// Insert and Update are the same upsert for every config kind; the Check method only tells
        /// whether a row exists.
        /// </summary>
        public static bool CheckTweetConfigExist(AccountModel account) => CheckConfigExist(TWEET, account);
        public static TweetConfigModel GetTweetConfig(AccountModel account) => GetConfig<TweetConfigModel>(TWEET, account);
        public static void InsertTweetConfig(TweetConfigModel config, AccountModel account) => SaveConfig(TWEET, config, account);
        public static void UpdateTweetConfig(TweetConfigModel config, AccountModel account) => SaveConfig(TWEET, config, account);

        /// <summary>
        /// The config kind "morning" is a literal apart from MORNING_TWEET, which tags the morning
        /// post items.
        /// </summary>
        public static bool CheckMorningConfigExist(AccountModel account) => CheckConfigExist("morning", account);
        public static MorningConfigModel GetMorningConfig(AccountModel account) => GetConfig<MorningConfigModel>("morning", account);
        public static void InsertMorningConfig(MorningConfigModel config, AccountModel account) => SaveConfig("morning", config, account);
        public static void UpdateMorningConfig(MorningConfigModel config, AccountModel account) => SaveConfig("morning", config, account);

        public static bool CheckLikeConfigExist(AccountModel account) => CheckConfigExist(LIKE, account);
        public static LikeConfigModel GetLikeConfig(AccountModel account) => GetConfig<LikeConfigModel>(LIKE, account);
        public static void InsertLikeConfig(LikeConfigModel config, AccountModel account) => SaveConfig(LIKE, config, account);
        public static void UpdateLikeConfig(LikeConfigModel config, AccountModel account) => SaveConfig(LIKE, config, account);

        public static bool CheckLikeNewTweetConfigExist(AccountModel account) => CheckConfigExist("like_new_tweet", account);
        public static LikeNewTweetConfigModel GetLikeNewTweetConfig(AccountModel account) => GetConfig<LikeNewTweetConfigModel>("like_new_tweet", account);
        public static void InsertLikeNewTweetConfig(LikeNewTweetConfigModel config, AccountModel account) => SaveConfig("like_new_tweet", config, account);
        public static void UpdateLikeNewTweetConfig(LikeNewTweetConfigModel config, AccountModel account) => SaveConfig("like_new_tweet", config, account);

        public static bool CheckRetweetTweetConfigExist(AccountModel account) => CheckConfigExist("retweet_tweet", account);
        public static RetweetTweetConfigModel GetRetweetTweetConfig(AccountModel account) => GetConfig<RetweetTweetConfigModel>("retweet_tweet", account);
        public static void InsertRetweetTweetConfig(RetweetTweetConfigModel config, AccountModel account) => SaveConfig("retweet_tweet", config, account);
        public static void UpdateRetweetTweetConfig(RetweetTweetConfigModel config, AccountModel account) => SaveConfig("retweet_tweet", config, account);

        public static bool CheckRetweetUserConfigExist(AccountModel account) => CheckConfigExist("retweet_user", account);
        public static RetweetUserConfigModel GetRetweetUserConfig(AccountModel account) => GetConfig<RetweetUserConfigModel>("retweet_user", account);
        public static void InsertRetweetUserConfig(RetweetUserConfigModel config, AccountModel account) => SaveConfig("retweet_user", config, account);
        public static void UpdateRetweetUserConfig(RetweetUserConfigModel config, AccountModel account) => SaveConfig("retweet_user", config, account);

        public static bool CheckUnfollowConfigExist(AccountModel account) => CheckConfigExist("unfollow", account);
        public static UnfollowConfigModel GetUnfollowConfig(AccountModel account) => GetConfig<UnfollowConfigModel>("unfollow", account);
        public static void InsertUnfollowConfig(UnfollowConfigModel config, AccountModel account) => SaveConfig("unfollow", config, account);
        public static void UpdateUnfollowConfig(UnfollowConfigModel config, AccountModel account) => SaveConfig("unfollow", config, account);

        public static bool CheckAutoUnfollowConfigExist(AccountModel account) => CheckConfigExist("auto_unfollow", account);
        public static AutoUnfollowConfigModel GetAutoUnfollowConfig(AccountModel account) => GetConfig<AutoUnfollowConfigModel>("auto_unfollow", account);
        public static void InsertAutoUnfollowConfig(AutoUnfollowConfigModel config, AccountModel account) => SaveConfig("auto_unfollow", config, account);
        public static void UpdateAutoUnfollowConfig(AutoUnfollowConfigModel config, AccountModel account) => SaveConfig("auto_unfollow", config, account);

        public static bool CheckMultiActionConfigExist(AccountModel account) => CheckConfigExist("multi_action", account);
        public static MultiActionConfigModel GetMultiActionConfig(AccountModel account) => GetConfig<MultiActionConfigModel>("multi_action", account);
        public static void InsertMultiActionConfig(MultiActionConfigModel config, AccountModel account) => SaveConfig("multi_action", config, account);
        public static void UpdateMultiActionConfig(MultiActionConfigModel config, AccountModel account) => SaveConfig("multi_action", config, account);

        public static bool CheckCommentConfigExist(AccountModel account) => CheckConfigExist(COMMENT, account);
        public static CommentConfigModel GetCommentConfig(AccountModel account) => GetConfig<CommentConfigModel>(COMMENT, account);
        public static void InsertCommentConfig(CommentConfigModel config, AccountModel account) => SaveConfig(COMMENT, config, account);
        public static void UpdateCommentConfig(CommentConfigModel config, AccountModel account) => SaveConfig(COMMENT, config, account);

        #endregion

        #region Tweets, schedules, morning tweets and replies

        /// <summary>
        /// Items are matched by Timestamp, so a model has to keep the Timestamp it was inserted
        /// with for later updates and deletes to find its row.
        /// </summary>
        public static bool CheckTweetExist(TweetModel tweet, AccountModel account) => CheckItemExist(TWEET, tweet.Timestamp, account);
        public static void InsertTweet(TweetModel tweet, AccountModel account) => InsertItem(TWEET, tweet.Timestamp, tweet, account);
        public static void UpdateTweet(TweetModel tweet, AccountModel account) => UpdateItem(TWEET, tweet.Timestamp, tweet, account);
        public static void DeleteTweet(TweetModel tweet, AccountModel account) => DeleteItem(TWEET, tweet.Timestamp, account);
        public static void DeleteAllTweets(AccountModel account) => DeleteAllItems(TWEET, account);
        public static void ReadTweetsTable(ref List<TweetModel> list, AccountModel account) => ReadItems(TWEET, ref list, account);

        public static bool CheckScheduleExist(ScheduleModel schedule, AccountModel account) => CheckItemExist(SCHEDULE, schedule.Timestamp, account);
        public static void InsertSchedule(ScheduleModel schedule, AccountModel account) => InsertItem(SCHEDULE, schedule.Timestamp, schedule, account);
        public static void UpdateSchedule(ScheduleModel schedule, AccountModel account) => UpdateItem(SCHEDULE, schedule.Timestamp, schedule, account);
        public static void DeleteSchedule(ScheduleModel schedule, AccountModel account) => DeleteItem(SCHEDULE, schedule.Timestamp, account);
        public static void ReadSchedulesTable(ref List<ScheduleModel> list, AccountModel account) => ReadItems(SCHEDULE, ref list, account);

        /// <summary>
        /// Morning posts are TweetModels like regular posts, but their own kind keeps them out of
        /// ReadTweetsTable and DeleteAllTweets.
        /// </summary>
        public static bool CheckMorningTweetExist(TweetModel tweet, AccountModel account) => CheckItemExist(MORNING_TWEET, tweet.Timestamp, account);
        public static void InsertMorningTweet(TweetModel tweet, AccountModel account) => InsertItem(MORNING_TWEET, tweet.Timestamp, tweet, account);
        public static void UpdateMorningTweet(TweetModel tweet, AccountModel account) => UpdateItem(MORNING_TWEET, tweet.Timestamp, tweet, account);
        public static void DeleteMorningTweet(TweetModel tweet, AccountModel account) => DeleteItem(MORNING_TWEET, tweet.Timestamp, account);
        public static void DeleteAllMorningTweets(AccountModel account) => DeleteAllItems(MORNING_TWEET, account);
        public static void ReadMorningTweetsTable(ref List<TweetModel> list, AccountModel account) => ReadItems(MORNING_TWEET, ref list, account);

        /// <summary>
        /// Each insert takes the lock and opens a connection by itself, so the batch is not one
        /// transaction: a failure partway leaves the earlier rows stored.
        /// </summary>
        public static void InsertMorningTweets(List<TweetModel> tweets, AccountModel account)
        {
            foreach (var tweet in tweets) InsertMorningTweet(tweet, account);
        }

        /// <summary>
        /// Multi action replies and comment replies share ReplyModel and differ only by kind.
        /// </summary>
        public static bool CheckMultiActionReplyExist(ReplyModel reply, AccountModel account) => CheckItemExist(MULTI_ACTION_REPLY, reply.Timestamp, account);
        public static void InsertMultiActionReply(ReplyModel reply, AccountModel account) => InsertItem(MULTI_ACTION_REPLY, reply.Timestamp, reply, account);
        public static void UpdateMultiActionReply(ReplyModel reply, AccountModel account) => UpdateItem(MULTI_ACTION_REPLY, reply.Timestamp, reply, account);
        public static void DeleteMultiActionReply(ReplyModel reply, AccountModel account) => DeleteItem(MULTI_ACTION_REPLY, reply.Timestamp, account);
        public static void DeleteAllMultiActionReplies(AccountModel account) => DeleteAllItems(MULTI_ACTION_REPLY, account);
        public static void ReadMultiActionRepliesTable(ref List<ReplyModel> list, AccountModel account) => ReadItems(MULTI_ACTION_REPLY, ref list, account);

        public static void InsertMultiActionReplies(List<ReplyModel> replies, AccountModel account)
        {
            foreach (var reply in replies) InsertMultiActionReply(reply, account);
        }

        public static bool CheckCommentReplyExist(ReplyModel reply, AccountModel account) => CheckItemExist(COMMENT_REPLY, reply.Timestamp, account);
        public static void InsertCommentReply(ReplyModel reply, AccountModel account) => InsertItem(COMMENT_REPLY, reply.Timestamp, reply, account);
        public static void UpdateCommentReply(ReplyModel reply, AccountModel account) => UpdateItem(COMMENT_REPLY, reply.Timestamp, reply, account);
        public static void DeleteCommentReply(ReplyModel reply, AccountModel account) => DeleteItem(COMMENT_REPLY, reply.Timestamp, account);
        public static void DeleteAllCommentReplies(AccountModel account) => DeleteAllItems(COMMENT_REPLY, account);
        public static void ReadCommentRepliesTable(ref List<ReplyModel> list, AccountModel account) => ReadItems(COMMENT_REPLY, ref list, account);

        public static void InsertCommentReplies(List<ReplyModel> replies, AccountModel account)
        {
            foreach (var reply in replies) InsertCommentReply(reply, account);
        }

        #endregion

        #region Latest liked, retweeted and commented tweet of each user

        /// <summary>
        /// Insert and Update both call SaveLatest, so either one records the first id or replaces
        /// the one stored.
        /// </summary>
        public static bool CheckLatestLikeTweetExist(string screenName, AccountModel account) => CheckLatestExist(LIKE, screenName, account);
        public static void InsertLatestLikeTweet(string screenName, string tweetId, AccountModel account) => SaveLatest(LIKE, screenName, tweetId, account);
        public static void UpdateLatestLikeTweet(string screenName, string tweetId, AccountModel account) => SaveLatest(LIKE, screenName, tweetId, account);
        public static string GetLatestLikeTweet(string screenName, AccountModel account) => GetLatest(LIKE, screenName, account);

        public static bool CheckLatestRTTweetExist(string screenName, AccountModel account) => CheckLatestExist(RETWEET, screenName, account);
        public static void InsertLatestRTTweet(string screenName, string tweetId, AccountModel account) => SaveLatest(RETWEET, screenName, tweetId, account);
        public static void UpdateLatestRTTweet(string screenName, string tweetId, AccountModel account) => SaveLatest(RETWEET, screenName, tweetId, account);
        public static string GetLatestRTTweet(string screenName, AccountModel account) => GetLatest(RETWEET, screenName, account);

        public static bool CheckLatestCommentTweetExist(string screenName, AccountModel account) => CheckLatestExist(COMMENT, screenName, account);
        public static void InsertLatestCommentTweet(string screenName, string tweetId, AccountModel account) => SaveLatest(COMMENT, screenName, tweetId, account);
        public static void UpdateLatestCommentTweet(string screenName, string tweetId, AccountModel account) => SaveLatest(COMMENT, screenName, tweetId, account);
        public static string GetLatestCommentTweet(string screenName, AccountModel account) => GetLatest(COMMENT, screenName, account);

        #endregion

        #region Following users

        /// <summary>
        /// Keeps a user this account followed, with the time of the follow.
        /// </summary>
        public static void InsertFollowingUser(string userId, AccountModel account) =>
            Execute("INSERT INTO following_users (account, user_id, created_at) VALUES (@p0, @p1, @p2)", account.RestID, userId, ULib.Utilities.GetLongTimestamp());

        /// <summary>
        /// Reads up to count follows stored before the cut-off (Unix milliseconds) whose row id is
        /// past lastId, oldest first, as user id to row id; the largest row id read is the next
        /// cursor.
        /// </summary>
        public static void ReadFollowingUsers(ref Dictionary<string, long> users, long lastId, long cutoff, int count, AccountModel account)
        {
            // A ref parameter cannot be used inside a lambda, so the dictionary goes through a
            // local; both refer to the same object, so the rows read reach the caller.
            var result = users;
            // With follows of ids 3, 5 and 9 all before cutoff, lastId 3 and count 1 read only id
            // 5, and passing 5 next reads 9. A user stored twice within one read keeps the later
            // row id, since each row overwrites that key.
            Run("SELECT user_id, id FROM following_users WHERE account = @p0 AND id > @p1 AND created_at < @p2 ORDER BY id LIMIT @p3", c =>
            {
                using (var reader = c.ExecuteReader())
                {
                    while (reader.Read()) result[reader.GetString(0)] = reader.GetInt64(1);
                }
                // Run needs a result type; this value is thrown away.
                return 0;
            }, account.RestID, lastId, cutoff, count);
        }

        /// <summary>
        /// Removes every row for that user under this account, repeats included, whatever their
        /// time.
        /// </summary>
        public static void DeleteFollowingUser(string userId, AccountModel account) =>
            Execute("DELETE FROM following_users WHERE account = @p0 AND user_id = @p1", account.RestID, userId);

        #endregion
    }
}
