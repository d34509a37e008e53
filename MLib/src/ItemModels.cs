/*
 * Holds the account record, the rows of the post, schedule and reply lists, and log lines.
 * TweetModel, ScheduleModel and ReplyModel derive from NotifyModel and set each property except
 * Timestamp through SetProperty, so a bound row shows later changes. Timestamp is filled from
 * NextTimestamp as each object is built and is the key the store uses to find the item again, so
 * it has to stay the same between insert, update and delete. AccountModel and LogModel are plain
 * property bags that raise no change notice.
 */
using System;

namespace MLib
{
    public class AccountModel
    {
        public string RestID { get; set; } = "";
        public string ScreenName { get; set; } = "";
        public string Name { get; set; } = "";
        public string ProfileImage { get; set; } = "";
        public int FollowersCount { get; set; }
        public int FollowingCount { get; set; }
        public string AccessToken { get; set; } = "";
        public string AccessTokenSecret { get; set; } = "";
        public string AccessTokenV2 { get; set; } = "";
        public string AccessTokenSecretV2 { get; set; } = "";
        public bool Restricted { get; set; }
    }

    public class TweetModel : NotifyModel
    {
        /// <summary>
        /// Identifies the prepared post in the store and in TweetRTInfo.
        /// </summary>
        public long Timestamp { get; set; } = NextTimestamp();

        private int number;
        public int Number { get => number; set => SetProperty(ref number, value); }

        private string text = "";
        public string Text { get => text; set => SetProperty(ref text, value); }

        /// <summary>
        /// Up to four image paths, one a line.
        /// </summary>
        private string images = "";
        public string Images { get => images; set => SetProperty(ref images, value); }

        private string video = "";
        public string Video { get => video; set => SetProperty(ref video, value); }

        private string status = "idle";
        public string Status { get => status; set => SetProperty(ref status, value); }

        private bool isEditing;
        public bool IsEditing { get => isEditing; set => SetProperty(ref isEditing, value); }

        private bool autoRT;
        public bool AutoRT { get => autoRT; set => SetProperty(ref autoRT, value); }
    }

    public class ScheduleModel : NotifyModel
    {
        /// <summary>
        /// A plain auto-property, so setting it raises no PropertyChanged; when JSON is read back,
        /// the stored value replaces the freshly drawn one.
        /// </summary>
        public long Timestamp { get; set; } = NextTimestamp();

        private int index;
        public int Index { get => index; set => SetProperty(ref index, value); }

        /// <summary>
        /// Starts at midnight of the day the object is built.
        /// </summary>
        private DateTime time = DateTime.Today;
        public DateTime Time { get => time; set => SetProperty(ref time, value); }

        private bool isEditing;
        public bool IsEditing { get => isEditing; set => SetProperty(ref isEditing, value); }
    }

    public class ReplyModel : NotifyModel
    {
        public long Timestamp { get; set; } = NextTimestamp();

        private int number;
        public int Number { get => number; set => SetProperty(ref number, value); }

        private string text = "";
        public string Text { get => text; set => SetProperty(ref text, value); }

        private string status = "idle";
        public string Status { get => status; set => SetProperty(ref status, value); }

        private bool isEditing;
        public bool IsEditing { get => isEditing; set => SetProperty(ref isEditing, value); }
    }

    public class LogModel
    {
        /// <summary>
        /// Time is text, so it holds whatever format the caller writes into it.
        /// </summary>
        public string Time { get; set; }
        public string Content { get; set; }
    }
}
