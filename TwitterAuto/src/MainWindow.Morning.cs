/*
 * Connects the morning-posting tab to the local database and to its timer. Edits in the tab are
 * saved on background threads, and each handler first checks whether a row exists to choose
 * between update and insert. Starting the tab arms a timer for the next occurrence of the
 * configured hour and minute. Each time it fires, one queued tweet is posted with its media and
 * the hashtag, marked success or error, and the timer is re-armed. The init methods attach every
 * handler, so they must run before these events can fire.
 */
using MLib;
using Newtonsoft.Json.Linq;
using SLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using TLib;
using ULib;
using Utilities = ULib.Utilities;

namespace TwitterAuto
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        #region Common

        #region EventControl

        #region TabMorning_IsRunningChanged

        /// <summary>
        /// Runs when the tab starts or stops. It updates the header marker on the UI thread, then
        /// refuses to start without a logged-in account by reverting the tab to stopped.
        /// </summary>
        private void TabMorning_IsRunningChanged(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                TbiMorning.Header = TabMorning.IsRunning ? "▶ おは戦" : "おは戦";
            });

            UpdateAccountByRunning();

            if (TabMorning.IsRunning && string.IsNullOrEmpty(AccountModel.RestID))
            {
                MessageBox.Show("Twitterアカウントにログインしてください。");
                TabMorning.UpdateUIByRunning(false);
                return;
            }

            // Picks the next firing time. Example: configured 07:30 and now 08:00, so today's
            // 07:30 has passed and the target moves to tomorrow, giving an interval of 23.5 hours
            // in milliseconds. Because the test is <=, a start at exactly 07:30:00 also waits a
            // day.
            DateTime now = DateTime.Now;
            DateTime nextTime = new DateTime(now.Year, now.Month, now.Day, TabMorning.Config.Time.Hour, TabMorning.Config.Time.Minute, 0);

            if (nextTime <= now)
            {
                nextTime = nextTime.AddDays(1);
            }

            TabMorning.ActionTimer.Interval = (nextTime - now).TotalMilliseconds;
            // The timer is enabled only while running, so a stop also disables any pending shot.
            TabMorning.ActionTimer.Enabled = TabMorning.IsRunning;
        }

        #endregion

        #region TabMorning_ConfigUpdated

        /// <summary>
        /// Saving runs on a new thread so database work never blocks the UI. Rows are keyed by the
        /// current account.
        /// </summary>
        private void TabMorning_ConfigUpdated(object sender, EventArgs e)
        {
            new Thread(() =>
            {
                if (SQL.CheckMorningConfigExist(AccountModel))
                {
                    SQL.UpdateMorningConfig(TabMorning.Config, AccountModel);
                }
                else
                {
                    SQL.InsertMorningConfig(TabMorning.Config, AccountModel);
                }
            }).Start();
        }

        #endregion

        #region TabMorning_TweetUpdated

        /// <summary>
        /// Saves one edited tweet for the current account, updating the stored row if one exists
        /// and inserting it otherwise.
        /// </summary>
        private void TabMorning_TweetUpdated(object sender, TweetModel e)
        {
            new Thread(() =>
            {
                if (SQL.CheckMorningTweetExist(e, AccountModel))
                {
                    SQL.UpdateMorningTweet(e, AccountModel);
                }
                else
                {
                    SQL.InsertMorningTweet(e, AccountModel);
                }
            }).Start();
        }

        #endregion

        #region TabMorning_TweetDeleted

        /// <summary>
        /// Deletes only a tweet that is already stored. An unsaved tweet needs no database work.
        /// </summary>
        private void TabMorning_TweetDeleted(object sender, TweetModel e)
        {
            new Thread(() =>
            {
                if (SQL.CheckMorningTweetExist(e, AccountModel))
                {
                    SQL.DeleteMorningTweet(e, AccountModel);
                }
            }).Start();
        }

        #endregion

        #region TabMorning_TweetsImported

        /// <summary>
        /// Replaces the stored list wholesale by clearing it first. The current tweets are copied
        /// on the UI thread, which owns the collection, and inserted in one batch. An empty list
        /// leaves the table cleared.
        /// </summary>
        private void TabMorning_TweetsImported(object sender, EventArgs e)
        {
            new Thread(() =>
            {
                SQL.DeleteAllMorningTweets(AccountModel);

                List<TweetModel> tweets = new List<TweetModel>();

                Dispatcher.Invoke(() =>
                {
                    tweets.AddRange(TabMorning.TtbTweets.TweetsList);
                });

                if (tweets.Count > 0)
                {
                    SQL.InsertMorningTweets(tweets, AccountModel);
                }
            }).Start();
        }

        #endregion

        #region TabMorning_TweetsDeleted

        /// <summary>
        /// Mirrors a clear of the whole list by removing every stored tweet for the account.
        /// </summary>
        private void TabMorning_TweetsDeleted(object sender, EventArgs e)
        {
            new Thread(() =>
            {
                SQL.DeleteAllMorningTweets(AccountModel);
            }).Start();
        }

        #endregion

        #endregion

        #endregion

        #region Morning

        #region InitMorning

        /// <summary>
        /// Prepares the tab and attaches all its handlers. The login, logout, profile and friend
        /// controls share their handlers with the multi-action tab.
        /// </summary>
        private void InitMorning()
        {
            TabMorning.InitUI();

            TabMorning.ConfigUpdated += TabMorning_ConfigUpdated;
            TabMorning.IsRunningChanged += TabMorning_IsRunningChanged;
            TabMorning.TtbTweets.TweetUpdated += TabMorning_TweetUpdated;
            TabMorning.TtbTweets.TweetDeleted += TabMorning_TweetDeleted;
            TabMorning.TtbTweets.TweetsImported += TabMorning_TweetsImported;
            TabMorning.TtbTweets.TweetsDeleted += TabMorning_TweetsDeleted;

            TabMorning.UCCustom.BtnLogin.Click += BtnLogin_Click;
            TabMorning.UCCustom.BtnLogout.Click += BtnLogout_Click;
            TabMorning.UCCustom.ImgProfile.MouseLeftButtonUp += ImgProfile_MouseLeftButtonUp;
            TabMorning.UCCustom.BtnUpdateFriend.Click += BtnUpdateFriend_Click;

            TabMorning.ActionTimer.Elapsed += MorningTimer_Elapsed;
        }

        #endregion

        #region MorningTimer_Elapsed

        /// <summary>
        /// Called on a timer thread, so tweet status changes and reads of the full list go through
        /// the Dispatcher.
        /// </summary>
        private void MorningTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            string error = "";

            // Noneの場合はステータスを初期化する
            if (TabMorning.TtbTweets.IdleTweetsList.Count == 0)
            {
                // The idle queue is empty because every tweet has been used, so it is refilled
                // with all tweets not being edited, each reset to idle. This is how a looping run
                // starts over.
                Dispatcher.Invoke(() =>
                {
                    foreach (TweetModel tweet in TabMorning.TtbTweets.TweetsList.Where(t => !t.IsEditing))
                    {
                        tweet.Status = STATUS_TYPE.IDLE;
                        TabMorning.TtbTweets.IdleTweetsList.Add(tweet);
                    }
                });
                if (TabMorning.TtbTweets.IdleTweetsList.Count == 0)
                {
                    TabMorning.UpdateUIByRunning(false);
                    return;
                }
            }

            // Noneツイートの中からランダムで選択する
            TweetModel currentTweet = TabMorning.Config.Shuff ? TabMorning.TtbTweets.IdleTweetsList.ElementAt(Utilities.Random(0, TabMorning.TtbTweets.IdleTweetsList.Count - 1)) : TabMorning.TtbTweets.IdleTweetsList.First();
            // The chosen tweet is either random when Shuff is set or the head of the queue. It is
            // removed so it can't be picked again until the next refill.
            TabMorning.TtbTweets.IdleTweetsList.Remove(currentTweet);

            // On failure, error holds the service response or an upload message, which is examined
            // next.
            bool handle = HandleMorning(currentTweet, out error);

            Dispatcher.Invoke(() =>
            {
                currentTweet.Status = handle ? STATUS_TYPE.SUCCESS : STATUS_TYPE.ERROR;
            });

            bool isDuplicated = false;

            if (!handle)
            {
                // Any rate-limit information for the key is logged alongside the failure.
                if (CheckTwitterKeyLimited(out string limit))
                {
                    TabMorning.AddLog(limit);
                }

                // ステータスが重複している場合はエラーにしない
                try
                {
                    // The error text is parsed as JSON. An entry in "errors" with code 187 marks
                    // the status as a duplicate. Non-JSON error text throws into the empty catch
                    // and is treated as an ordinary error.
                    foreach (JToken token in (JArray)JObject.Parse(error).SelectToken("errors") ?? new JArray())
                    {
                        if ((int?)token.SelectToken("code") == 187)
                        {
                            TabMorning.AddLog($"[{currentTweet.Number}] ステータスが重複しています");
                            isDuplicated = true;
                            break;
                        }
                    }
                }
                catch { }
            }

            // A duplicate is logged only as a duplicate, not as an error. The run stops if nothing
            // is left to try. Otherwise the timer fires again in one second with another tweet
            // instead of waiting a day.
            if (isDuplicated)
            {
                if (TabMorning.IsRunning)
                {
                    if ((TabMorning.TtbTweets.IdleTweetsList.Count == 0 && !TabMorning.Config.Loop)
                        || TabMorning.TtbTweets.TweetsList.Count(t => t.Status != STATUS_TYPE.ERROR) == 0)
                    {
                        TabMorning.UpdateUIByRunning(false);
                        return;
                    }

                    TabMorning.ActionTimer.Interval = 1000;
                    TabMorning.ActionTimer.Start();
                }

                return;
            }

            // Logs the outcome for this tweet, including the error text on failure.
            TabMorning.AddLog($"[{currentTweet.Number}] {(handle ? "成功" : "エラー - " + error)}");

            if (TabMorning.IsRunning)
            {
                // Without Loop, the run stops after the last queued tweet. With Loop, the empty
                // queue is refilled on the next elapse.
                if (TabMorning.TtbTweets.IdleTweetsList.Count == 0 && !TabMorning.Config.Loop)
                {
                    TabMorning.UpdateUIByRunning(false);
                    return;
                }

                // Same next-occurrence calculation as at start, so each post lands at the
                // configured time on the following day.
                DateTime now = DateTime.Now;
                DateTime nextTime = new DateTime(now.Year, now.Month, now.Day, TabMorning.Config.Time.Hour, TabMorning.Config.Time.Minute, 0);

                if (nextTime <= now)
                {
                    nextTime = nextTime.AddDays(1);
                }

                TabMorning.ActionTimer.Interval = (nextTime - now).TotalMilliseconds;
                TabMorning.ActionTimer.Start();
            }
        }

        #endregion

        #region HandleMorning

        /// <summary>
        /// Builds the text as the hashtag alone when the tweet has no text, or as the text, a space
        /// and the hashtag. Video takes precedence over images. The method returns false at the
        /// first failed upload, passing that upload's error through. Success means the post call
        /// returned a non-empty result.
        /// </summary>
        private bool HandleMorning(TweetModel tweet, out string error)
        {
            var text = string.IsNullOrEmpty(tweet.Text) ? TabMorning.Hashtag : tweet.Text + " " + TabMorning.Hashtag;

            JArray medias = new JArray();

            if (!string.IsNullOrEmpty(tweet.Video)) // 動画をアップロードする
            {
                string mediaId = TwitterV2.UploadChunkedMedia(tweet.Video, out error);

                if (string.IsNullOrEmpty(mediaId))
                {
                    return false;
                }

                medias.Add(mediaId);
            }
            else if (!string.IsNullOrEmpty(tweet.Images)) // 画像をアップロードする
            {
                // Images are stored as newline-separated paths, and each is uploaded separately.
                // Blank lines are dropped.
                foreach (var image in tweet.Images.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A stop between uploads aborts with the interruption message, so nothing is
                    // posted.
                    if (!TabMorning.IsRunning)
                    {
                        error = "割り込み";
                        return false;
                    }

                    string mediaId = TwitterV2.UploadMedia(image, out error);

                    if (string.IsNullOrEmpty(mediaId))
                    {
                        return false;
                    }

                    medias.Add(mediaId);
                }
            }

            // Checks once more after the uploads so a stop during a long upload still prevents the
            // post.
            if (!TabMorning.IsRunning)
            {
                error = "割り込み";
                return false;
            }

            // ツイートする
            return !string.IsNullOrEmpty(TwitterV2.Tweet(text, medias, out error));
        }

        #endregion

        #endregion

        #region MultiAction

        #region InitMultiAction

        /// <summary>
        /// Gives the multi-action tab the same wiring as the morning tab, with its own reply list,
        /// config and timer handlers.
        /// </summary>
        private void InitMultiAction()
        {
            TabMultiAction.InitUI();

            TabMultiAction.ConfigUpdated += TabMultiAction_ConfigUpdated;
            TabMultiAction.IsRunningChanged += TabMultiAction_IsRunningChanged;
            TabMultiAction.RtbReply.ReplyUpdated += TabMultiAction_ReplyUpdated;
            TabMultiAction.RtbReply.ReplyDeleted += TabMultiAction_ReplyDeleted;
            TabMultiAction.RtbReply.RepliesImported += TabMultiAction_RepliesImported;
            TabMultiAction.RtbReply.RepliesDeleted += TabMultiAction_RepliesDeleted;

            TabMultiAction.UCCustom.BtnLogin.Click += BtnLogin_Click;
            TabMultiAction.UCCustom.BtnLogout.Click += BtnLogout_Click;
            TabMultiAction.UCCustom.ImgProfile.MouseLeftButtonUp += ImgProfile_MouseLeftButtonUp;
            TabMultiAction.UCCustom.BtnUpdateFriend.Click += BtnUpdateFriend_Click;

            TabMultiAction.ActionTimer.Elapsed += MultiActionTimer_Elapsed;
        }

        #endregion

        #endregion
    }
}
