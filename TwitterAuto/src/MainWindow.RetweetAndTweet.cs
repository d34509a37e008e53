/*
 * Automates retweeting and posting for the signed-in account from timer callbacks. Each retweet
 * job has a run button that toggles a running flag, validates the form and stores it per account,
 * resets its counters, and arms its timer for a first tick after 100 ms. Each tick handler does
 * one unit of work, then either sets the next delay and restarts its timer or calls the matching
 * UpdateUIBy... method to end the run. The watched-user job goes through the configured screen
 * names in turn and retweets new original tweets newer than a stored last-retweeted id. The
 * posting job draws from a pool of prepared tweets, uploads media, posts, and can queue each
 * posted id so a second timer re-shares it; all tick handlers honour the same daily pause window
 * from REG.Settings.
 */
using MLib;
using Newtonsoft.Json.Linq;
using SLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TLib;
using ULib;

namespace TwitterAuto
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        #region リツイート & いいね

        #region リツイート

        #region リツイート一つのツイート

        /// <summary>
        /// Adds the fixed-tweet label to each entry because the watched-user job writes to the same
        /// UCCustomRetweet log.
        /// </summary>
        private void AddRetweetTweetLog(string log) => UCCustomRetweet.AddLog($"【特定のツイートを繰り返しRT】{log}");

        /// <summary>
        /// Copies the form into RetweetTweetConfig and stores it for AccountModel. Returns false
        /// with a message at the first invalid field. Values parsed before that field are already
        /// in RetweetTweetConfig, but nothing reaches the database.
        /// </summary>
        private bool SaveRetweetTweetSettings(out string error)
        {
            // Entries may be separated by line breaks or commas, and each is trimmed, so "a, ,b"
            // gives two items.
            RetweetTweetConfig.Tweets = TbxRetweetTweetURLs.Text
                .Split(new string[] { Environment.NewLine, "," }, StringSplitOptions.RemoveEmptyEntries)
                .Select(u => u.Trim())
                .Where(u => !string.IsNullOrEmpty(u))
                .ToList();
            if (RetweetTweetConfig.Tweets.Count == 0)
            {
                error = "ツイｰトURLは空です";
                return false;
            }

            if (!int.TryParse(TbxRetweetTweetLimit.Text, out var limit) || limit <= 0)
            {
                error = "RT回数が無効です";
                return false;
            }
            RetweetTweetConfig.Limit = limit;

            // Both bounds must parse and the minimum must be at least 1. The maximum may equal the
            // minimum, which gives a fixed gap, but may not be smaller: 5 and 3 is rejected.
            if (!int.TryParse(TbxRetweetTweetIntervalMin.Text, out var min) ||
                !int.TryParse(TbxRetweetTweetIntervalMax.Text, out var max) ||
                min <= 0 || max < min)
            {
                error = "RT間隔が無効です";
                return false;
            }
            RetweetTweetConfig.IntervalMin = min;
            RetweetTweetConfig.IntervalMax = max;

            RetweetTweetConfig.Loop = ChbRetweetTweetLoop.IsChecked ?? false;
            // Loop delays are checked and stored only when looping is on; otherwise the stored
            // values stay as they were.
            if (RetweetTweetConfig.Loop)
            {
                if (!int.TryParse(TbxRetweetTweetLoopDelayMin.Text, out var loopDelayMin) ||
                    !int.TryParse(TbxRetweetTweetLoopDelayMax.Text, out var loopDelayMax) ||
                    loopDelayMin <= 0 || loopDelayMax < loopDelayMin)
                {
                    error = "ループ間隔が無効です";
                    return false;
                }
                RetweetTweetConfig.LoopDelayMin = loopDelayMin;
                RetweetTweetConfig.LoopDelayMax = loopDelayMax;
            }

            // Updates the account's row if one exists, otherwise inserts one, so each account
            // keeps a single settings record.
            if (SQL.CheckRetweetTweetConfigExist(AccountModel))
                SQL.UpdateRetweetTweetConfig(RetweetTweetConfig, AccountModel);
            else
                SQL.InsertRetweetTweetConfig(RetweetTweetConfig, AccountModel);
            error = "";
            return true;
        }

        /// <summary>
        /// Loads this account's settings, or a default model when none are stored, and writes them
        /// to the form through the dispatcher so it can be called off the UI thread. The controls
        /// stay disabled while the account has no RestID.
        /// </summary>
        private void UpdateRetweetTweetConfig()
        {
            RetweetTweetConfig = SQL.GetRetweetTweetConfig(AccountModel) ?? new RetweetTweetConfigModel();
            var isEnable = !string.IsNullOrEmpty(AccountModel.RestID);
            Dispatcher.Invoke(() =>
            {
                GrdRetweetTweetControl.IsEnabled = isEnable;
                TbxRetweetTweetURLs.Text = string.Join(Environment.NewLine, RetweetTweetConfig.Tweets);
                TbxRetweetTweetLimit.Text = RetweetTweetConfig.Limit.ToString();
                TbxRetweetTweetIntervalMin.Text = RetweetTweetConfig.IntervalMin.ToString();
                TbxRetweetTweetIntervalMax.Text = RetweetTweetConfig.IntervalMax.ToString();
                ChbRetweetTweetLoop.IsChecked = RetweetTweetConfig.Loop;
                TbxRetweetTweetLoopDelayMin.Text = RetweetTweetConfig.LoopDelayMin.ToString();
                TbxRetweetTweetLoopDelayMax.Text = RetweetTweetConfig.LoopDelayMax.ToString();
            });
        }

        /// <summary>
        /// Sets the flag before touching the UI, because the shared tab header checks both retweet
        /// flags. Inputs are locked while running so the form keeps matching the saved settings the
        /// job uses.
        /// </summary>
        private void UpdateUIByRetweetTweetRunning(bool isRunning)
        {
            IsRetweetTweetRunning = isRunning;
            Dispatcher.Invoke(() =>
            {
                BtnRunRetweetTweet.Content = isRunning ? "◼ 停止" : "▶ スタート";
                BtnRunRetweetTweet.Foreground = isRunning ? Brushes.Red : Brushes.LimeGreen;
                PgbRetweetTweetProcess.IsIndeterminate = isRunning;
                TbiRetweet.Header = (IsRetweetUserRunning || IsRetweetTweetRunning) ? "▶ 自動リツイート" : "自動リツイート";
                TbxRetweetTweetURLs.IsEnabled = !isRunning;
                TbxRetweetTweetLimit.IsEnabled = !isRunning;
                TbxRetweetTweetIntervalMin.IsEnabled = !isRunning;
                TbxRetweetTweetIntervalMax.IsEnabled = !isRunning;
                ChbRetweetTweetLoop.IsEnabled = !isRunning;
                TbxRetweetTweetLoopDelayMin.IsEnabled = !isRunning;
                TbxRetweetTweetLoopDelayMax.IsEnabled = !isRunning;
            });
            // Called after the flag changes so it sees the new running state.
            UpdateAccountByRunning();
        }

        #endregion

        #region リツイート特定ユーザーツイート

        /// <summary>
        /// Hooks the watched-user timer and sends the retweet panel's login, logout, profile and
        /// friend-update controls to the same handlers that InitTweet attaches for the tweet panel.
        /// </summary>
        private void InitRetweetUser()
        {
            RetweetUserTimer.Elapsed += RetweetUserTimer_Elapsed;

            UCCustomRetweet.BtnLogin.Click += BtnLogin_Click;
            UCCustomRetweet.BtnLogout.Click += BtnLogout_Click;
            UCCustomRetweet.ImgProfile.MouseLeftButtonUp += ImgProfile_MouseLeftButtonUp;
            UCCustomRetweet.BtnUpdateFriend.Click += BtnUpdateFriend_Click;
        }

        /// <summary>
        /// Runs one tick of the watched-user job and makes at most one retweet. State kept between
        /// ticks: RetweetUserIndex (current user, -1 before the first), RetweetUserIdsList (queued
        /// ids for that user, oldest first) and RetweetUserCount (retweets in this cycle). Every
        /// exit either restarts the timer or reaches return_function, which ends the run.
        /// </summary>
        private void RetweetUserTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (IsRetweetUserRunning)
            {
                #region 一時停止

                var now = DateTime.Now;
                if (REG.Settings.PauseInDuration)
                {
                    // Converts times to minutes since midnight so the window can be compared as
                    // plain integers.
                    var beginMin = REG.Settings.PauseBeginHour * 60 + REG.Settings.PauseBeginMinute;
                    var endMin = REG.Settings.PauseEndHour * 60 + REG.Settings.PauseEndMinute;
                    var nowMin = now.Hour * 60 + now.Minute;
                    // Handles a window within one day. With 09:00 (540) to 17:30 (1050), the job
                    // pauses while nowMin is from 540 to 1050 inclusive.
                    if (endMin >= beginMin)
                    {
                        if (nowMin >= beginMin && nowMin <= endMin)
                        {
                            if (!IsRetweetUserPausing)
                            {
                                AddRetweetUserLog($"{REG.Settings.PauseBeginHour:D2}:{REG.Settings.PauseBeginMinute:D2}～{REG.Settings.PauseEndHour:D2}:{REG.Settings.PauseEndMinute:D2}は動作を停止します");
                                IsRetweetUserPausing = true;
                            }

                            // Reads the flag again, because the run button can clear it while this
                            // tick is running.
                            if (!IsRetweetUserRunning)
                                goto return_function;

                            // Retweet gaps are in minutes (value × 60 × 1000 ms). During the
                            // pause, the tick waits one normal gap and then checks the window
                            // again.
                            RetweetUserTimer.Interval = Utilities.Random(RetweetUserConfig.IntervalMin, RetweetUserConfig.IntervalMax) * 60 * 1000;
                            RetweetUserTimer.Start();
                            return;
                        }
                    }
                    else
                    {
                        // When the end is before the begin, the window crosses midnight. With
                        // 23:00 (1380) to 06:00 (360), the job pauses when nowMin ≥ 1380 or ≤ 360;
                        // for example 02:00 gives 120.
                        if (nowMin >= beginMin || nowMin <= endMin)
                        {
                            if (!IsRetweetUserPausing)
                            {
                                AddRetweetUserLog($"{REG.Settings.PauseBeginHour:D2}:{REG.Settings.PauseBeginMinute:D2}～{REG.Settings.PauseEndHour:D2}:{REG.Settings.PauseEndMinute:D2}は動作を停止します");
                                IsRetweetUserPausing = true;
                            }

                            if (!IsRetweetUserRunning)
                                goto return_function;

                            RetweetUserTimer.Interval = Utilities.Random(RetweetUserConfig.IntervalMin, RetweetUserConfig.IntervalMax) * 60 * 1000;
                            RetweetUserTimer.Start();
                            return;
                        }
                    }
                }
                // Clearing the flag outside the window makes the pause message appear once per
                // pause period.
                IsRetweetUserPausing = false;

                #endregion

                #region Twitterからリストを整理

                // When the current user's queue is empty, moves to the next user and fetches only
                // as many tweets as the cycle still allows: with Limit 10 and 3 done, at most 7.
                if (RetweetUserIdsList.Count == 0)
                {
                    RetweetUserIndex++;
                    if (RetweetUserIndex >= RetweetUserConfig.Users.Count)
                        goto all_twitter_done;

                    var screen_name = RetweetUserConfig.Users[RetweetUserIndex];
                    // A false result means the job was stopped or the fetch failed (already
                    // logged), and either ends the run.
                    if (!GetUserTimeline(ref RetweetUserIdsList, screen_name, RetweetUserConfig.Limit - RetweetUserCount))
                        goto return_function;

                    if (RetweetUserIdsList.Count == 0)
                    {
                        AddRetweetUserLog($"[{screen_name}]新しいツイートはありません");
                        // A user with nothing new is skipped, the same way as a user whose queue
                        // is used up.
                        goto all_twitter_done;
                    }
                }

                #endregion

                #region リツイート

                // Takes the oldest queued id and removes it before the call, so a failed retweet
                // is not retried.
                var screenName = RetweetUserConfig.Users[RetweetUserIndex];
                var tweetId = RetweetUserIdsList.First();
                RetweetUserIdsList.RemoveAt(0);

                if (TwitterV2.Retweet(tweetId, out var result))
                {
                    // After a success, this id becomes the user's stored mark, so later fetches
                    // stop at it. The queue runs oldest first, so the mark only moves forward.
                    if (SQL.CheckLatestRTTweetExist(screenName, AccountModel))
                        SQL.UpdateLatestRTTweet(screenName, tweetId, AccountModel);
                    else
                        SQL.InsertLatestRTTweet(screenName, tweetId, AccountModel);
                    ++RetweetUserCount;
                    AddRetweetUserLog($"[{screenName}][{tweetId}] 成功したRT");
                    AddRetweetUserLog($"{RetweetUserConfig.Limit}件中{RetweetUserCount}件のRT完了");
                    // Once the cycle limit is reached, the count resets and the job waits
                    // MonitoringInterval minutes. The index and queue are kept, so the next tick
                    // continues with the tweets still queued.
                    if (RetweetUserCount >= RetweetUserConfig.Limit)
                    {
                        RetweetUserCount = 0;
                        RetweetUserTimer.Interval = RetweetUserConfig.MonitoringInterval * 60000;
                        RetweetUserTimer.Start();
                        return;
                    }
                }
                else if (CheckTwitterKeyLimited(out var limitedError))
                    AddRetweetUserLog(limitedError);

                if (!IsRetweetUserRunning)
                    goto return_function;
                // If ids remain or another user follows, the job waits a normal random gap in
                // minutes.
                if ((RetweetUserIdsList.Count != 0 || RetweetUserIndex < RetweetUserConfig.Users.Count - 1))
                {
                    RetweetUserTimer.Interval = Utilities.Random(RetweetUserConfig.IntervalMin, RetweetUserConfig.IntervalMax) * 60 * 1000;
                    RetweetUserTimer.Start();
                    return;
                }

                #endregion

                #region 次のユーザー設定へ

                // Reached when the current user has nothing left to retweet.
                all_twitter_done:
                if (!IsRetweetUserRunning)
                    goto return_function;
                // After the last user, the index goes back to -1 and the count to 0, and the job
                // waits MonitoringInterval minutes before the next pass. Otherwise it moves to the
                // next user after 1 s.
                if (RetweetUserIndex >= RetweetUserConfig.Users.Count - 1)
                {
                    RetweetUserIndex = -1;
                    RetweetUserCount = 0;
                    RetweetUserTimer.Interval = RetweetUserConfig.MonitoringInterval * 60000;
                }
                else
                    RetweetUserTimer.Interval = 1000;
                RetweetUserTimer.Start();
                return;

                #endregion
            }

            // Shared exit that marks the job stopped and refreshes the UI.
            return_function:
            UpdateUIByRetweetUserRunning(false);
        }

        /// <summary>
        /// Fills list with ids of screen_name's own tweets that are newer than the stored mark,
        /// oldest at index 0. It reads 200 per page, newest first, starts each further page from
        /// the last id seen, and waits 1 s between pages. Returns true when it reaches the mark,
        /// runs out of timeline or collects limit ids. Returns false when the job is stopped or a
        /// fetch fails.
        /// </summary>
        private bool GetUserTimeline(ref List<string> list, string screen_name, int limit)
        {
            var latestRetweet = SQL.GetLatestRTTweet(screen_name, AccountModel);
            // With no stored id the parse fails and leaves 0; that case is handled by the
            // first-visit branch below.
            long.TryParse(latestRetweet, out long latestRetweetLong);
            var maximumId = "";
            while (true)
            {
                if (!IsRetweetUserRunning)
                    return false;
                var timeline = Twitter.GetUserTimeline(screen_name, true, 200, maximumId, out var error);
                if (timeline == null)
                {
                    AddRetweetUserLog(error);
                    return false;
                }
                if (timeline.Count == 0)
                    return true;
                foreach (JObject tweet in timeline)
                {
                    var id = (string)tweet.SelectToken("id_str", false);
                    // On the first visit to a user, stores the newest id as the mark and queues
                    // nothing, so only tweets posted after that are retweeted.
                    if (string.IsNullOrEmpty(latestRetweet))
                    {
                        latestRetweet = id;
                        if (SQL.CheckLatestRTTweetExist(screen_name, AccountModel))
                            SQL.UpdateLatestRTTweet(screen_name, latestRetweet, AccountModel);
                        else
                            SQL.InsertLatestRTTweet(screen_name, latestRetweet, AccountModel);
                        return true;
                    }
                    // Pages run newest first, so the first id at or below the mark ends the scan.
                    if (long.TryParse(id, out long idLong) && idLong <= latestRetweetLong)
                        return true;
                    // Set before the filters below, so the next page starts after this tweet even
                    // when it is skipped.
                    maximumId = id;
                    // Skips the user's own retweets and tweets this account has already retweeted.
                    if (tweet.SelectToken("retweeted_status", false) != null)
                        continue;
                    if ((bool?)tweet.SelectToken("retweeted", false) == true)
                        continue;
                    // Inserting at the front reverses the newest-first order, so the queue is used
                    // oldest first.
                    list.Insert(0, id);
                    if (list.Count >= limit)
                        return true;
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Uses a label that separates this job's lines from the fixed-tweet job in the shared log.
        /// </summary>
        private void AddRetweetUserLog(string log) => UCCustomRetweet.AddLog($"【特定のユーザーのツイートをRT】{log}");

        /// <summary>
        /// Same parsing and checks as SaveRetweetTweetSettings. Users is assigned first, but the
        /// four numbers are copied only after every check passes. Stores one row per account.
        /// </summary>
        private bool SaveRetweetUserSettings(out string error)
        {
            RetweetUserConfig.Users = TbxRetweetUserUsers.Text
                .Split(new string[] { Environment.NewLine, "," }, StringSplitOptions.RemoveEmptyEntries)
                .Select(u => u.Trim())
                .Where(u => !string.IsNullOrEmpty(u))
                .ToList();
            if (RetweetUserConfig.Users.Count == 0)
            {
                error = "ユーザーは空です";
                return false;
            }

            // Used as minutes (× 60000 ms) for the wait between passes and after the cycle limit,
            // so it must be positive.
            if (!int.TryParse(TbxRetweetUserMonitorInterval.Text, out var monitorInterval) || monitorInterval <= 0)
            {
                error = "ツイｰト監視が無効です";
                return false;
            }

            if (!int.TryParse(TbxRetweetUserLimit.Text, out var limit) || limit <= 0)
            {
                error = "RT回数が無効です";
                return false;
            }

            if (!int.TryParse(TbxRetweetUserIntervalMin.Text, out var min) ||
                !int.TryParse(TbxRetweetUserIntervalMax.Text, out var max) ||
                min <= 0 || max < min)
            {
                error = "RT間隔が無効です";
                return false;
            }
            RetweetUserConfig.MonitoringInterval = monitorInterval;
            RetweetUserConfig.Limit = limit;
            RetweetUserConfig.IntervalMin = min;
            RetweetUserConfig.IntervalMax = max;
            if (SQL.CheckRetweetUserConfigExist(AccountModel))
                SQL.UpdateRetweetUserConfig(RetweetUserConfig, AccountModel);
            else
                SQL.InsertRetweetUserConfig(RetweetUserConfig, AccountModel);
            error = "";
            return true;
        }

        /// <summary>
        /// Loads this account's settings or defaults and fills the form on the UI thread. The
        /// controls stay disabled without a RestID.
        /// </summary>
        private void UpdateRetweetUserConfig()
        {
            RetweetUserConfig = SQL.GetRetweetUserConfig(AccountModel) ?? new RetweetUserConfigModel();
            var isEnable = !string.IsNullOrEmpty(AccountModel.RestID);
            Dispatcher.Invoke(() =>
            {
                GrdRetweetUserControl.IsEnabled = isEnable;
                TbxRetweetUserUsers.Text = string.Join(Environment.NewLine, RetweetUserConfig.Users);
                TbxRetweetUserMonitorInterval.Text = RetweetUserConfig.MonitoringInterval.ToString();
                TbxRetweetUserLimit.Text = RetweetUserConfig.Limit.ToString();
                TbxRetweetUserIntervalMin.Text = RetweetUserConfig.IntervalMin.ToString();
                TbxRetweetUserIntervalMax.Text = RetweetUserConfig.IntervalMax.ToString();
            });
        }

        /// <summary>
        /// Same pattern as UpdateUIByRetweetTweetRunning: the flag is set first for the shared tab
        /// header, then the inputs are locked.
        /// </summary>
        private void UpdateUIByRetweetUserRunning(bool isRunning)
        {
            IsRetweetUserRunning = isRunning;
            Dispatcher.Invoke(() =>
            {
                BtnRunRetweetUser.Content = isRunning ? "◼ 停止" : "▶ スタート";
                BtnRunRetweetUser.Foreground = isRunning ? Brushes.Red : Brushes.LimeGreen;
                PgbRetweetUserProcess.IsIndeterminate = isRunning;
                TbiRetweet.Header = (IsRetweetUserRunning || IsRetweetTweetRunning) ? "▶ 自動リツイート" : "自動リツイート";
                TbxRetweetUserUsers.IsEnabled = !isRunning;
                TbxRetweetUserMonitorInterval.IsEnabled = !isRunning;
                TbxRetweetUserLimit.IsEnabled = !isRunning;
                TbxRetweetUserIntervalMin.IsEnabled = !isRunning;
                TbxRetweetUserIntervalMax.IsEnabled = !isRunning;
            });
            UpdateAccountByRunning();
        }

        #endregion

        /// <summary>
        /// Toggles the job. The flag flips first so the UI responds at once; if the login check or
        /// validation fails, return_function flips it back. A new start clears the pause flag, the
        /// queue, the index (-1, so the first tick moves to user 0) and the count. Stopping
        /// disables the timer, and a tick already running sees the flag and ends.
        /// </summary>
        private void BtnRunRetweetUser_Click(object sender, RoutedEventArgs e)
        {
            UpdateUIByRetweetUserRunning(!IsRetweetUserRunning);
            if (IsRetweetUserRunning)
            {
                if (!Twitter.AccountInfor.IsAuthenticated)
                {
                    MessageBox.Show("Twitterアカウントにログインしてください。");
                    goto return_function;
                }
                if (SaveRetweetUserSettings(out var error) == false)
                {
                    MessageBox.Show(error);
                    goto return_function;
                }
                IsRetweetUserPausing = false;
                RetweetUserIdsList.Clear();
                RetweetUserIndex = -1;
                RetweetUserCount = 0;
            }
            // 100 ms makes the first tick almost immediate.
            RetweetUserTimer.Interval = 100;
            RetweetUserTimer.Enabled = IsRetweetUserRunning;
            return;

            return_function:
            UpdateUIByRetweetUserRunning(false);
        }

        /// <summary>
        /// Same toggle for the fixed-tweet job. A new start resets its pause flag, index (-1) and
        /// count before the first tick after 100 ms.
        /// </summary>
        private void BtnRunRetweetTweet_Click(object sender, RoutedEventArgs e)
        {
            UpdateUIByRetweetTweetRunning(!IsRetweetTweetRunning);
            if (IsRetweetTweetRunning)
            {
                if (!Twitter.AccountInfor.IsAuthenticated)
                {
                    MessageBox.Show("Twitterアカウントにログインしてください。");
                    goto return_function;
                }
                if (!SaveRetweetTweetSettings(out var error))
                {
                    MessageBox.Show(error);
                    goto return_function;
                }
                IsRetweetTweetPausing = false;
                RetweetTweetIndex = -1;
                RetweetTweetCount = 0;
            }

            RetweetTweetTimer.Interval = 100;
            RetweetTweetTimer.Enabled = IsRetweetTweetRunning;
            return;

            return_function:
            UpdateUIByRetweetTweetRunning(false);
        }

        #endregion

        #endregion

        #region ツイート

        /// <summary>
        /// Binds both list views on the UI thread, so later edits to these collections appear in
        /// the lists. Also hooks both timers and the tweet panel's account controls.
        /// </summary>
        private void InitTweet()
        {
            Dispatcher.Invoke(() =>
            {
                LsvTweetScheduleList.ItemsSource = TweetScheduleList;
                LsvTweetsList.ItemsSource = TweetsList;
            });

            TweetTimer.Elapsed += TweetTimer_Elapsed;
            TweetRTTimer.Elapsed += TweetRTTimer_Elapsed;

            UCCustomTweet.BtnLogin.Click += BtnLogin_Click;
            UCCustomTweet.BtnLogout.Click += BtnLogout_Click;
            UCCustomTweet.ImgProfile.MouseLeftButtonUp += ImgProfile_MouseLeftButtonUp;
            UCCustomTweet.BtnUpdateFriend.Click += BtnUpdateFriend_Click;
        }

        /// <summary>
        /// Runs one tick of the posting job: checks the pause window, posts at most one prepared
        /// tweet, then sets the next delay or ends the run through is_done.
        /// </summary>
        private void TweetTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            #region 一時停止

            var now = DateTime.Now;
            if (REG.Settings.PauseInDuration)
            {
                var beginMin = REG.Settings.PauseBeginHour * 60 + REG.Settings.PauseBeginMinute;
                var endMin = REG.Settings.PauseEndHour * 60 + REG.Settings.PauseEndMinute;
                var nowMin = now.Hour * 60 + now.Minute;
                if (endMin >= beginMin)
                {
                    if (nowMin >= beginMin && nowMin <= endMin)
                    {
                        if (IsTweetPausing == false)
                        {
                            AddTweetLog($"{REG.Settings.PauseBeginHour:D2}:{REG.Settings.PauseBeginMinute:D2}～{REG.Settings.PauseEndHour:D2}:{REG.Settings.PauseEndMinute:D2}は動作を停止します");
                            IsTweetPausing = true;
                        }

                        // Reads the flag again, because the run button can clear it during the
                        // tick.
                        if (IsTweetRunning == false)
                            goto is_done;

                        // While paused, the tick checks again after a random
                        // IntervalMin..IntervalMax value scaled by 1000 ms.
                        TweetTimer.Interval = Utilities.Random(TweetConfig.IntervalMin, TweetConfig.IntervalMax) * 1000;
                        TweetTimer.Start();
                        return;
                    }
                }
                else
                {
                    if (nowMin >= beginMin || nowMin <= endMin)
                    {
                        if (IsTweetPausing == false)
                        {
                            AddTweetLog($"{REG.Settings.PauseBeginHour:D2}:{REG.Settings.PauseBeginMinute:D2}～{REG.Settings.PauseEndHour:D2}:{REG.Settings.PauseEndMinute:D2}は動作を停止します");
                            IsTweetPausing = true;
                        }

                        if (IsTweetRunning == false)
                            goto is_done;

                        TweetTimer.Interval = Utilities.Random(TweetConfig.IntervalMin, TweetConfig.IntervalMax) * 1000;
                        TweetTimer.Start();
                        return;
                    }
                }

            }
            // Cleared outside the window so the pause message is logged once per pause period.
            IsTweetPausing = false;

            #endregion

            #region ツイート

            // Finds schedule entries that are not being edited and match the current hour and
            // minute. Date and seconds are ignored, so an entry at 08:30 matches during 08:30
            // every day.
            var dueSchedules = TweetScheduleList.Where(s => s.IsEditing == false && s.Time.Hour == now.Hour && s.Time.Minute == now.Minute);
            // Type 0 posts on every tick. Type 1 posts only in a minute with at least one match,
            // and posts a single tweet however many entries match.
            if (TweetConfig.TweetTimeType != TIME_TYPE.SCHEDULE || dueSchedules.Count() > 0) //ランダム方式、または分毎の設定件数が一つ以上
            {
                var errorText = "";

                #region ツイートリストを更新
                // When the pool is empty, refills it with every prepared tweet not being edited
                // and resets each one to IDLE. This runs on the UI thread because TweetsList and
                // its items are bound to LsvTweetsList.
                if (IdleTweetsList.Count == 0)
                {
                    Dispatcher.Invoke(() =>
                    {
                        foreach (var tweetModel in TweetsList.Where(t => t.IsEditing == false))
                        {
                            tweetModel.Status = STATUS_TYPE.IDLE;
                            IdleTweetsList.Add(tweetModel);
                        }
                    });
                }
                if (IdleTweetsList.Count == 0)
                    goto is_done;
                #endregion

                #region ランダム選択
                // With Shuff on, picks a random index from 0 to Count-1; otherwise takes the
                // tweets in list order.
                var currentTweet = TweetConfig.Shuff
                    ? IdleTweetsList.ElementAt(Utilities.Random(0, IdleTweetsList.Count - 1))
                    : IdleTweetsList.First();
                #endregion

                #region ツイート内容を設定
                // Removed before posting, so the tweet is not picked again until the pool refills,
                // whether or not the post succeeds.
                IdleTweetsList.Remove(currentTweet);
                #endregion

                #region ツイート
                // After a success, errorText holds the posting response, which is read below for
                // the new id.
                var isSuccess = HandleTweet(currentTweet, out errorText);
                Dispatcher.Invoke(() => { currentTweet.Status = isSuccess ? STATUS_TYPE.SUCCESS : STATUS_TYPE.ERROR; });
                if (isSuccess)
                {
                    if (TweetConfig.Retweet)
                    {
                        if (currentTweet.AutoRT)
                        {
                            string id = null;
                            try
                            {
                                // Reads id_str of the new post. If parsing fails, id stays null
                                // and nothing is queued for re-sharing.
                                id = (string)JObject.Parse(errorText).SelectToken("id_str", false);
                            }
                            catch { }
                            if (string.IsNullOrEmpty(id) == false)
                            {
                                lock (TweetRTInfoObject)
                                {
                                    // Queues the tweet for TweetRTTimer. Interval is a tick count
                                    // from RTIntervalMin..RTIntervalMax, and the Timestamp links
                                    // back to the prepared tweet so later AutoRT changes or
                                    // deletion are noticed. Guarded by TweetRTInfoObject because
                                    // the re-share timer walks this list.
                                    TweetRTInfoList.Add(new TweetRTInfo()
                                    {
                                        TweetID = id,
                                        TweetModelTimestamp = currentTweet.Timestamp,
                                        Interval = Utilities.Random(TweetConfig.RTIntervalMin, TweetConfig.RTIntervalMax),
                                    });
                                }
                                // Starts the re-share timer only if it is not already running.
                                if (TweetRTTimer.Enabled == false)
                                    TweetRTTimer.Start();
                            }
                        }
                    }
                }
                else
                {
                    if (CheckTwitterKeyLimited(out var limitedError))
                        AddTweetLog(limitedError);
                    try
                    {
                        var jObject = JObject.Parse(errorText);
                        var errors = (JArray)jObject.SelectToken("errors", false) ?? new JArray();
                        foreach (var item in errors)
                        {
                            // Error code 187 is logged as a duplicate and jumps to next_tweet,
                            // which tries another tweet after 1 s instead of waiting the normal
                            // delay. Any failure to parse errorText is ignored.
                            if ((int?)item.SelectToken("code", false) == 187)
                            {
                                AddTweetLog($"[{currentTweet.Number}] ステータスが重複しています");
                                goto next_tweet;
                            }
                        }

                    }
                    catch { }
                }
                // Every other result is logged and follows the normal schedule.
                AddTweetLog($"[{currentTweet.Number}] {(isSuccess ? "成功" : $"エラー - {errorText}")}");
                goto schedule_next;
                #endregion

                #region 終了状態をチェック
                // The run ends when the pool is empty and looping is off, or when every prepared
                // tweet is in ERROR status.
                next_tweet: if (IsTweetRunning == false)
                    return;
                if ((IdleTweetsList.Count == 0 && TweetConfig.Loop == false) ||
                    TweetsList.Count(t => t.Status != STATUS_TYPE.ERROR) == 0)
                    goto is_done;
                TweetTimer.Interval = 1000;
                TweetTimer.Start();
                return;
                #endregion
            }

            // Sets the delay before the next tick, unless the job was stopped.
            schedule_next:
            if (IsTweetRunning == false)
                return;
            if (IdleTweetsList.Count == 0 && TweetConfig.Loop == false)
                goto is_done;
            // Random mode waits IntervalMin..IntervalMax minutes.
            if (TweetConfig.TweetTimeType == TIME_TYPE.INTERVAL)//ランダム方式
                TweetTimer.Interval = Utilities.Random(TweetConfig.IntervalMin, TweetConfig.IntervalMax) * 60 * 1000;
            else if (TweetConfig.TweetTimeType == TIME_TYPE.SCHEDULE)//時間方式
            {
                // Time mode wakes at the start of the next minute: from 10:15:42.300 the target is
                // 10:16:00, so 17,700 ms. This keeps one tick per minute, so every scheduled
                // minute is checked.
                var now1 = DateTime.Now;
                var nextTime = new DateTime(now1.Year, now1.Month, now1.Day, now1.Hour, now1.Minute, 0).AddMinutes(1);
                TweetTimer.Interval = (nextTime - now1).TotalMilliseconds;
            }
            else
                goto is_done;
            TweetTimer.Start();
            return;
            #endregion

            // Shared exit that marks the posting job stopped.
            is_done:
            UpdateUIByTweetRunning(false);
        }

        /// <summary>
        /// On each tick, adds one to the counter of every queued posted tweet. When a counter
        /// reaches its Interval, it resets to 0, a new Interval is drawn, and that tweet is
        /// re-shared. Counts are in ticks of TweetRTTimer. The whole pass holds TweetRTInfoObject
        /// so TweetTimer_Elapsed cannot add to the list mid-walk.
        /// </summary>
        private void TweetRTTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Turning off Retweet stops the timer, drops every queued entry and refreshes the UI
            // with the running flag unchanged.
            if (TweetConfig.Retweet == false)
            {
                TweetRTTimer.Stop();
                UpdateUIByTweetRunning(IsTweetRunning);
                lock (TweetRTInfoObject)
                {
                    TweetRTInfoList.Clear();
                }
                return;
            }

            lock (TweetRTInfoObject)
            {
                var i = 0;
                while (i < TweetRTInfoList.Count)
                {
                    #region リツイート
                    // Checked again for each entry, so turning it off takes effect in the middle
                    // of a pass.
                    if (TweetConfig.Retweet == false)
                    {
                        TweetRTTimer.Stop();
                        UpdateUIByTweetRunning(IsTweetRunning);
                        TweetRTInfoList.Clear();
                        return;
                    }
                    var tweetRTInfo = TweetRTInfoList[i];
                    tweetRTInfo.Count++;
                    if (tweetRTInfo.Count >= tweetRTInfo.Interval)
                    {
                        tweetRTInfo.Interval = Utilities.Random(TweetConfig.RTIntervalMin, TweetConfig.RTIntervalMax);
                        tweetRTInfo.Count = 0;
                        // Found by Timestamp. The entry is dropped when its prepared tweet is gone
                        // or AutoRT is off, and the timer stops once the list is empty.
                        var tweetModel = TweetsList.Where(t => t.Timestamp == tweetRTInfo.TweetModelTimestamp).FirstOrDefault();
                        if (tweetModel is null || tweetModel.AutoRT == false)
                        {
                            TweetRTInfoList.RemoveAt(i);
                            if (TweetRTInfoList.Count == 0)
                            {
                                TweetRTTimer.Stop();
                                UpdateUIByTweetRunning(IsTweetRunning);
                                return;
                            }
                            // Offsets the i++ below, so the element that moved into slot i is not
                            // skipped.
                            i--;
                        }
                        else
                        {
                            // Network calls run on their own thread, so neither the lock nor the
                            // timer thread waits on them. The closure captures this entry and its
                            // prepared tweet.
                            new Thread(() =>
                            {
                                // If the lookup fails, info is null and the tweet is retweeted
                                // directly.
                                var info = Twitter.GetTweetInfor(tweetRTInfo.TweetID, out var errorText);
                                if (info != null)
                                {
                                    // A tweet this account has already retweeted is unretweeted
                                    // first so it can be retweeted again. If the unretweet fails,
                                    // this round gives up and the next try comes after the new
                                    // Interval.
                                    if ((bool?)info.SelectToken("retweeted", false) == true)
                                    {
                                        if (TwitterV2.Unretweet(tweetRTInfo.TweetID, out errorText) == false)
                                        {
                                            if (CheckTwitterKeyLimited(out var error))
                                                AddTweetLog(error);
                                            return;
                                        }
                                    }
                                }
                                if (TwitterV2.Retweet(tweetRTInfo.TweetID, out _))
                                    AddTweetLog($"[{tweetModel.Number}][{tweetRTInfo.TweetID}] 成功");
                                else if (CheckTwitterKeyLimited(out var error))
                                    AddTweetLog(error);
                            }).Start();
                        }
                    }
                    i++;
                    #endregion
                }
            }
        }

        /// <summary>
        /// Uploads the media, then posts the text with the collected media ids, and returns true
        /// when the post call returns a non-empty result. A video takes priority and Images is
        /// ignored when Video is set. error holds the text of the last call made, or the
        /// interruption message when the job stops between steps.
        /// </summary>
        private bool HandleTweet(TweetModel tweet, out string error)
        {
            #region 投稿
            JArray mediaIds = new JArray();
            if (!string.IsNullOrEmpty(tweet.Video))
            {
                var id = TwitterV2.UploadChunkedMedia(tweet.Video, out error);
                if (string.IsNullOrEmpty(id))
                    return false;
                mediaIds.Add(id);
            }
            else if (!string.IsNullOrEmpty(tweet.Images))
            {
                // Images holds one path per line. Each is uploaded in order, ids keep that order,
                // and the first failed upload aborts with that upload's error.
                foreach (var imagePath in tweet.Images.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Checked before each upload so a stop request takes effect between files.
                    if (IsTweetRunning == false)
                    {
                        error = "割り込み";
                        return false;
                    }
                    var id = TwitterV2.UploadMedia(imagePath, out error);
                    if (string.IsNullOrEmpty(id))
                        return false;
                    mediaIds.Add(id);
                }
            }

            // Final check before posting. Media uploaded before a stop is not attached to any
            // post.
            if (IsTweetRunning == false)
            {
                error = "割り込み";
                return false;
            }

            var result = TwitterV2.Tweet(tweet.Text, mediaIds, out error);
            if (string.IsNullOrEmpty(result))
                return false;

            return true;
            #endregion
        }

        #endregion
    }
}
