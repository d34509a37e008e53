/*
 * The settings of each feature for one account, with the defaults a new account sees. Intervals
 * are in the units their tab reads them in.
 */
using System;
using System.Collections.Generic;

namespace MLib
{
    /// <summary>
    /// Every bool here defaults to false; each Min and Max pair holds the two ends of a range, 30
    /// to 60 for posting and 60 to 120 for the RT pair.
    /// </summary>
    public class TweetConfigModel
    {
        /// <summary>
        /// 0: random interval, 1: schedule.
        /// </summary>
        public int TweetTimeType { get; set; } = 0;
        public int IntervalMin { get; set; } = 30;
        public int IntervalMax { get; set; } = 60;
        public bool Shuff { get; set; }
        public bool Loop { get; set; }
        public bool Retweet { get; set; }
        public int RTIntervalMin { get; set; } = 60;
        public int RTIntervalMax { get; set; } = 120;
    }

    public class MorningConfigModel
    {
        /// <summary>
        /// DateTime.Today is read when each object is built, so a new config holds 07:00 on that
        /// day; a stored value keeps the date it was saved with.
        /// </summary>
        public DateTime Time { get; set; } = DateTime.Today.AddHours(7);
        public bool Shuff { get; set; }
        public bool Loop { get; set; }
    }

    public class LikeConfigModel
    {
        /// <summary>
        /// 0: keyword search, 1: quotes of one tweet, 2: tweets of the listed users.
        /// </summary>
        public int Type { get; set; } = 0;
        public string Keyword { get; set; } = "";
        public string CommentTweet { get; set; } = "";
        /// <summary>
        /// Lists start empty, so a freshly built object holds no null list.
        /// </summary>
        public List<string> LikerTweets { get; set; } = new List<string>();
        public int Limit { get; set; } = 10;
        public int IntervalMin { get; set; } = 30;
        public int IntervalMax { get; set; } = 60;
        public bool Loop { get; set; }
        public int LoopDelayMin { get; set; } = 30;
        public int LoopDelayMax { get; set; } = 60;
    }

    /// <summary>
    /// Shares its five members and their defaults with RetweetUserConfigModel; CommentConfigModel
    /// has the same set plus Shuff.
    /// </summary>
    public class LikeNewTweetConfigModel
    {
        public List<string> Users { get; set; } = new List<string>();
        public int MonitoringInterval { get; set; } = 60;
        public int Limit { get; set; } = 10;
        public int IntervalMin { get; set; } = 1;
        public int IntervalMax { get; set; } = 3;
    }

    /// <summary>
    /// Shares the Loop and LoopDelay members and their 30 to 60 delay defaults with
    /// LikeConfigModel, UnfollowConfigModel and MultiActionConfigModel, but its interval defaults
    /// are 1 to 3.
    /// </summary>
    public class RetweetTweetConfigModel
    {
        public List<string> Tweets { get; set; } = new List<string>();
        public int Limit { get; set; } = 10;
        public int IntervalMin { get; set; } = 1;
        public int IntervalMax { get; set; } = 3;
        public bool Loop { get; set; }
        public int LoopDelayMin { get; set; } = 30;
        public int LoopDelayMax { get; set; } = 60;
    }

    public class RetweetUserConfigModel
    {
        public List<string> Users { get; set; } = new List<string>();
        public int MonitoringInterval { get; set; } = 60;
        public int Limit { get; set; } = 10;
        public int IntervalMin { get; set; } = 1;
        public int IntervalMax { get; set; } = 3;
    }

    public class UnfollowConfigModel
    {
        /// <summary>
        /// Limit defaults to 100, where every other Limit in these models defaults to 10.
        /// </summary>
        public int Limit { get; set; } = 100;
        public int IntervalMin { get; set; } = 30;
        public int IntervalMax { get; set; } = 60;
        public bool Loop { get; set; }
        public int LoopDelayMin { get; set; } = 30;
        public int LoopDelayMax { get; set; } = 60;
        public bool SortOldest { get; set; }
    }

    public class AutoUnfollowConfigModel
    {
        /// <summary>
        /// Day defaults to 7; nothing here bounds it, so zero or a negative count is kept as given.
        /// </summary>
        public int Day { get; set; } = 7;
        public int IntervalMin { get; set; } = 30;
        public int IntervalMax { get; set; } = 60;
    }

    public class MultiActionConfigModel
    {
        /// <summary>
        /// 0: keywords, 1: followers of the listed users.
        /// </summary>
        public int Type { get; set; } = 0;
        /// <summary>
        /// Keywords and Usernames are kept side by side whatever Type holds, so changing Type loses
        /// neither list.
        /// </summary>
        public List<string> Keywords { get; set; } = new List<string>();
        public List<string> Usernames { get; set; } = new List<string>();
        /// <summary>
        /// The four Is flags are separate and each defaults to false, so a new config has all of
        /// them off.
        /// </summary>
        public bool IsRetweet { get; set; }
        public bool IsLike { get; set; }
        public bool IsFollow { get; set; }
        public bool IsReply { get; set; }
        public int Limit { get; set; } = 10;
        public int IntervalMin { get; set; } = 30;
        public int IntervalMax { get; set; } = 60;
        public bool Loop { get; set; }
        public int LoopDelayMin { get; set; } = 30;
        public int LoopDelayMax { get; set; } = 60;
        public bool ShuffReply { get; set; }
    }

    public class CommentConfigModel
    {
        public List<string> Users { get; set; } = new List<string>();
        public int MonitoringInterval { get; set; } = 60;
        public int Limit { get; set; } = 10;
        public int IntervalMin { get; set; } = 1;
        public int IntervalMax { get; set; } = 3;
        public bool Shuff { get; set; }
    }

    // The following features keep no settings of their own.
    public class DMNewFollowerConfigModel { }

    /// <summary>
    /// Has no members, so an instance serializes to an empty JSON object.
    /// </summary>
    public class DMFollowerConfigModel { }

    public class FollowConfigModel { }

    public class ReplyConfigModel { }
}
