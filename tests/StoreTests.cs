/*
 * Exercises the SQL store and the CSV reader against real files in new temporary folders. xUnit
 * builds a new SQLTests instance for every test, and each instance initializes the store in its
 * own folder, so one test's rows never reach another. The two fixed accounts, alice and bob, show
 * that rows are kept per account. Every check goes through SQL's static methods and reads tables
 * back into lists passed by ref. CSVTests writes a file using the export's value escaping and
 * checks that ReadFromFile returns the same fields.
 */
using CSVLib;
using MLib;
using SLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ULib;
using Xunit;

namespace Tests
{
    public class SQLTests
    {
        /// <summary>
        /// Only RestID and ScreenName are set. The same two objects are reused across calls, and
        /// Alice's AccessToken is changed in place before UpdateAccount.
        /// </summary>
        private readonly AccountModel Alice = new AccountModel { RestID = "1", ScreenName = "alice" };
        private readonly AccountModel Bob = new AccountModel { RestID = "2", ScreenName = "bob" };
        /// <summary>
        /// A new folder for each test-class instance. Store_KeepsRowsAcrossSecondInitialize
        /// initializes this same folder a second time to check that rows persist.
        /// </summary>
        private readonly string Folder = Support.NewFolder();

        public SQLTests()
        {
            // Points the static store at this instance's folder, replacing whatever folder the
            // previous test used, so it must run before any SQL call in the tests.
            SQL.Initialize(Folder);
        }

        [Fact]
        public void Accounts_InsertExistUpdateReadDelete()
        {
            // Checked before any insert, which also proves that a fresh folder starts with no
            // accounts.
            Assert.False(SQL.CheckAccountExist(Alice));
            SQL.InsertAccount(Alice);
            SQL.InsertAccount(Bob);
            Assert.True(SQL.CheckAccountExist(Alice));

            Alice.AccessToken = "token-a";
            SQL.UpdateAccount(Alice);
            var list = new List<AccountModel>();
            // ReadAccountsTable fills the passed list. The expected order, alice then bob, follows
            // insertion order, and list[0] holding token-a shows that UpdateAccount stored the
            // in-memory change.
            SQL.ReadAccountsTable(ref list);
            Assert.Equal(new[] { "alice", "bob" }, list.Select(a => a.ScreenName));
            Assert.Equal("token-a", list[0].AccessToken);

            // Deleting alice leaves bob, so the delete matches one account rather than clearing
            // the table.
            SQL.DeleteAccount(Alice);
            Assert.False(SQL.CheckAccountExist(Alice));
            Assert.True(SQL.CheckAccountExist(Bob));
        }

        [Fact]
        public void Config_StoredPerAccount()
        {
            // With no row stored yet, the getter returns null rather than a default config.
            Assert.Null(SQL.GetRetweetTweetConfig(Alice));
            Assert.False(SQL.CheckRetweetTweetConfigExist(Alice));

            SQL.InsertRetweetTweetConfig(new RetweetTweetConfigModel { Tweets = new List<string> { "https://x/status/1" }, Limit = 3 }, Alice);
            // The update replaces the whole stored config: Tweets becomes only status/2, Limit
            // becomes 5 and Loop becomes true, as the checks below confirm.
            SQL.UpdateRetweetTweetConfig(new RetweetTweetConfigModel { Tweets = new List<string> { "https://x/status/2" }, Limit = 5, Loop = true }, Alice);
            // Bob's config sets no Tweets, yet the last assertion reads it back as an empty list
            // rather than null.
            SQL.InsertRetweetTweetConfig(new RetweetTweetConfigModel { Limit = 9 }, Bob);

            Assert.True(SQL.CheckRetweetTweetConfigExist(Alice));
            var config = SQL.GetRetweetTweetConfig(Alice);
            Assert.Equal(new[] { "https://x/status/2" }, config.Tweets);
            Assert.Equal(5, config.Limit);
            Assert.True(config.Loop);
            Assert.Equal(9, SQL.GetRetweetTweetConfig(Bob).Limit);
            Assert.Empty(SQL.GetRetweetTweetConfig(Bob).Tweets);
        }

        [Fact]
        public void TweetsAndSchedules_KeepTheirOrderThroughUpdateAndDelete()
        {
            var first = new TweetModel { Text = "one" };
            var second = new TweetModel { Text = "two", Images = "a.png\r\nb.png" };
            // This tweet has no Text, and it reads back as an empty string.
            var third = new TweetModel { Video = "v.mp4", AutoRT = true };
            foreach (var t in new[] { first, second, third }) SQL.InsertTweet(t, Alice);
            SQL.InsertTweet(new TweetModel { Text = "bob's" }, Bob);

            first.Text = "one, edited";
            // The Timestamp checks below show that each row read back keeps the Timestamp held by
            // its model object.
            SQL.UpdateTweet(first, Alice);
            SQL.DeleteTweet(second, Alice);
            Assert.False(SQL.CheckTweetExist(second, Alice));
            Assert.True(SQL.CheckTweetExist(third, Alice));

            var tweets = new List<TweetModel>();
            SQL.ReadTweetsTable(ref tweets, Alice);
            // After the edit and the delete, alice has "one, edited" and the empty text of the
            // third tweet, in insertion order.
            Assert.Equal(new[] { "one, edited", "" }, tweets.Select(t => t.Text));
            Assert.Equal(new[] { first.Timestamp, third.Timestamp }, tweets.Select(t => t.Timestamp));
            Assert.True(tweets[1].AutoRT);

            // Only alice's rows are removed. The same list is then reused for bob, which works
            // because alice's read left it empty.
            SQL.DeleteAllTweets(Alice);
            tweets.Clear();
            SQL.ReadTweetsTable(ref tweets, Alice);
            Assert.Empty(tweets);
            SQL.ReadTweetsTable(ref tweets, Bob);
            Assert.Single(tweets);

            var morning = new ScheduleModel { Time = DateTime.Today.AddHours(8) };
            SQL.InsertSchedule(morning, Alice);
            morning.Time = DateTime.Today.AddHours(9);
            // The time moves from 8:00 to 9:00. Single() below also proves that the update changed
            // the existing row instead of adding a second one.
            SQL.UpdateSchedule(morning, Alice);
            var schedules = new List<ScheduleModel>();
            SQL.ReadSchedulesTable(ref schedules, Alice);
            Assert.Equal(9, schedules.Single().Time.Hour);
            SQL.DeleteSchedule(morning, Alice);
            Assert.False(SQL.CheckScheduleExist(morning, Alice));
        }

        [Fact]
        public void MultiActionAndCommentTabs_KeepConfigAndRepliesPerAccount()
        {
            SQL.InsertMultiActionConfig(new MultiActionConfigModel { Type = 1, Usernames = new List<string> { "carol" }, IsFollow = true }, Alice);
            // No comment config was inserted for alice, yet GetCommentConfig returns this one
            // afterwards, so here the update also creates the row.
            SQL.UpdateCommentConfig(new CommentConfigModel { Users = new List<string> { "dave" }, Shuff = true }, Alice);
            var kept = new ReplyModel { Text = "thanks!" };
            var edited = new ReplyModel { Text = "first" };
            SQL.InsertMultiActionReplies(new List<ReplyModel> { kept, edited, new ReplyModel { Text = "gone" } }, Alice);
            edited.Text = "edited";
            SQL.UpdateMultiActionReply(edited, Alice);
            var replies = new List<ReplyModel>();
            SQL.ReadMultiActionRepliesTable(ref replies, Alice);
            // By insertion order, replies[2] is "gone". Deleting it leaves "thanks!" and "edited".
            SQL.DeleteMultiActionReply(replies[2], Alice);
            SQL.InsertCommentReply(new ReplyModel { Text = "nice" }, Alice);

            Assert.True(SQL.CheckMultiActionConfigExist(Alice));
            Assert.Equal(new[] { "carol" }, SQL.GetMultiActionConfig(Alice).Usernames);
            Assert.True(SQL.GetMultiActionConfig(Alice).IsFollow);
            Assert.Equal(new[] { "dave" }, SQL.GetCommentConfig(Alice).Users);
            Assert.Null(SQL.GetCommentConfig(Bob));
            replies.Clear();
            SQL.ReadMultiActionRepliesTable(ref replies, Alice);
            Assert.Equal(new[] { "thanks!", "edited" }, replies.Select(r => r.Text));
            replies.Clear();
            // Comment replies are stored apart from multi-action replies, so only "nice" comes
            // back.
            SQL.ReadCommentRepliesTable(ref replies, Alice);
            Assert.Equal("nice", replies.Single().Text);

            SQL.DeleteAllMultiActionReplies(Alice);
            replies.Clear();
            SQL.ReadMultiActionRepliesTable(ref replies, Alice);
            Assert.Empty(replies);
        }

        [Fact]
        public void MorningTweets_InsertManyAfterDeleteAll()
        {
            SQL.InsertMorningTweet(new TweetModel { Text = "old" }, Alice);
            // "old" is cleared first, so only a and b remain.
            SQL.DeleteAllMorningTweets(Alice);
            SQL.InsertMorningTweets(new List<TweetModel> { new TweetModel { Text = "a" }, new TweetModel { Text = "b" } }, Alice);

            var list = new List<TweetModel>();
            SQL.ReadMorningTweetsTable(ref list, Alice);
            Assert.Equal(new[] { "a", "b" }, list.Select(t => t.Text));
            // The two tweets were inserted in one call yet still get distinct timestamps.
            Assert.NotEqual(list[0].Timestamp, list[1].Timestamp);
        }

        [Fact]
        public void LatestMarks_ArePerKindUserAndAccount()
        {
            // Null before any insert for this user and account.
            Assert.Null(SQL.GetLatestLikeTweet("carol", Alice));
            SQL.InsertLatestLikeTweet("carol", "100", Alice);
            SQL.UpdateLatestLikeTweet("carol", "105", Alice);
            SQL.InsertLatestRTTweet("carol", "200", Alice);
            SQL.InsertLatestCommentTweet("carol", "300", Alice);
            // Bob's mark for the same user is kept apart from Alice's, as the last check shows.
            SQL.InsertLatestLikeTweet("carol", "999", Bob);

            Assert.True(SQL.CheckLatestLikeTweetExist("carol", Alice));
            Assert.False(SQL.CheckLatestRTTweetExist("dave", Alice));
            Assert.Equal("105", SQL.GetLatestLikeTweet("carol", Alice));
            Assert.Equal("200", SQL.GetLatestRTTweet("carol", Alice));
            Assert.Equal("300", SQL.GetLatestCommentTweet("carol", Alice));
            Assert.Equal("999", SQL.GetLatestLikeTweet("carol", Bob));
        }

        [Fact]
        public void FollowingUsers_ReadByCutOffBatchAndCursor()
        {
            // before and after bracket the inserts by one unit each, so the cut-off argument can
            // leave out or take in all three rows.
            var before = Utilities.GetLongTimestamp() - 1;
            foreach (var id in new[] { "u1", "u2", "u3" }) SQL.InsertFollowingUser(id, Alice);
            SQL.InsertFollowingUser("b1", Bob);
            var after = Utilities.GetLongTimestamp() + 1;

            var users = new Dictionary<string, long>();
            // With a cut-off earlier than the inserts, nothing comes back.
            SQL.ReadFollowingUsers(ref users, 0, before, 10, Alice);
            Assert.Empty(users);

            // A batch size of 2 returns the first two inserted, u1 and u2.
            SQL.ReadFollowingUsers(ref users, 0, after, 2, Alice);
            Assert.Equal(new[] { "u1", "u2" }, users.Keys);

            var next = new Dictionary<string, long>();
            // Passing the largest value already read as the start returns only the row after it,
            // so the dictionary values act as a paging cursor.
            SQL.ReadFollowingUsers(ref next, users.Values.Max(), after, 2, Alice);
            Assert.Equal(new[] { "u3" }, next.Keys);

            SQL.DeleteFollowingUser("u1", Alice);
            users.Clear();
            SQL.ReadFollowingUsers(ref users, 0, after, 10, Alice);
            Assert.Equal(new[] { "u2", "u3" }, users.Keys);
        }

        [Fact]
        public void Store_KeepsRowsAcrossSecondInitialize()
        {
            SQL.InsertAccount(Alice);
            SQL.InsertCommentReply(new ReplyModel { Text = "hi" }, Alice);
            // Re-initializing the same folder keeps the existing accounts and replies rather than
            // recreating empty tables.
            SQL.Initialize(Folder);

            Assert.True(SQL.CheckAccountExist(Alice));
            var replies = new List<ReplyModel>();
            SQL.ReadCommentRepliesTable(ref replies, Alice);
            Assert.Equal("hi", replies.Single().Text);
        }
    }

    public class CSVTests
    {
        [Fact]
        public void ReadFromFile_ReadsBackWhatTheExportWrites()
        {
            // The fields include a comma, a CRLF inside a value, embedded quotes and empty values,
            // which are the cases the escaping has to survive.
            var rows = new[]
            {
                new[] { "hello, world", "a.png\r\nb.png", "" },
                new[] { "say \"hi\"", "", "clip.mp4" },
            };
            var path = Path.Combine(Support.NewFolder(), "tweets.csv");
            // Writes a header line, the two escaped rows, and a bare one-field line "short".
            File.WriteAllLines(path, new[] { "テキスト,画像,ビデオ/GIF" }.Concat(rows.Select(r => string.Join(",", r.Select(v => v.ToCsvValue())))).Append("short"), Encoding.UTF8);

            // true skips the header, as the count of 3 shows. The last assertion passes false and
            // gets the header back as the first row.
            var read = CSV.ReadFromFile(path, true, "UTF-8");

            Assert.Equal(3, read.Count);
            Assert.Equal(rows[0], read[0]);
            Assert.Equal(rows[1], read[1]);
            // A line with fewer fields comes back as a one-element row and is not padded.
            Assert.Equal(new[] { "short" }, read[2]);
            Assert.Equal("テキスト", CSV.ReadFromFile(path, false, "UTF-8")[0][0]);
        }
    }
}
