/*
 * Licence handling and two timer-driven auto-like jobs for the main window. A stored key is
 * rechecked on LicenseTimer; if the check fails the window drops to trial, where TrialServerTimer
 * refreshes trial terms from the server and TrialTimer counts down locally from CreateAt plus
 * TrialDays. The two like jobs ("new tweets from listed users" and "search / quotes / user list")
 * work the same way. Each tick likes at most one queued id, then sets its own timer's Interval and
 * calls Start to schedule the next tick. The id queues, indexes and counters persist between
 * ticks, and the running flags are rechecked at each step so a stop takes effect on the next tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using Newtonsoft.Json.Linq;
using ULib;
using LLib;
using TLib;
using SLib;
using MLib;
using System.Windows.Media;
using System.Windows.Controls;

namespace TwitterAuto
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Keeps the last five characters and replaces every non-hyphen before them with ※, so the
        /// dash layout stays visible. For example "ABCD-EFGH-IJKL" becomes "※※※※-※※※※-IJKL". Null,
        /// empty and keys of five or fewer characters are returned unchanged.
        /// </summary>
        private string HideLicenseKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length <= 5)
            {
                return key;
            }
            return Regex.Replace(key.Substring(0, key.Length - 5), "[^-]", "※") + key.Substring(key.Length - 5, 5);
        }

        /// <summary>
        /// An empty key fails at once without contacting the server. The machine id is computed
        /// only when REG.Settings.MachineID is empty and is then kept there for every later check
        /// and trial call.
        /// </summary>
        private bool CheckLicenseKey(string key, out string message)
        {
            if (string.IsNullOrEmpty(key))
            {
                message = "ライセンスキーが空です";
                return false;
            }
            // GetTrialServerSettings and BtnDeactivate_Click read MachineID without filling it, so
            // they depend on this method having run at least once.
            if (string.IsNullOrEmpty(REG.Settings.MachineID))
            {
                REG.Settings.MachineID = HWInfo.GetDeviceId();
            }
            return LICENSE.CheckLicenseKey(key, REG.Settings.MachineID, out message);
        }

        /// <summary>
        /// Every path shown sets retry to false, so in TrialServerTimer_Elapsed the test "!success
        /// &amp;&amp; !retry" comes down to "!success".
        /// </summary>
        private void GetTrialServerSettings(out bool success, out bool retry)
        {
            var settings = LICENSE.CheckTrial(REG.Settings.MachineID, REG.Settings.Edition, out var error);
            // A null reply, meaning no server answer, counts as failure with no retry, and the
            // stored trial settings stay as they were.
            if (settings == null)
            {
                success = false;
                retry = false;
                return;
            }
            // Only an explicit "error": true counts as failure. A missing or false "error" field
            // is treated as success.
            success = (bool?)settings.SelectToken("error", false) != true;
            retry = false;
            if (success)
            {
                // Fields missing from the reply keep their previous stored values, and the trial
                // settings are saved only on success.
                REG.Settings.TrialDays = (int?)settings.SelectToken("trial_limit", false) ?? REG.Settings.TrialDays;
                REG.Settings.TrialMessage = (string)settings.SelectToken("message", false) ?? REG.Settings.TrialMessage;
                var installed = (long?)settings.SelectToken("installed_time", false);
                // installed_time is multiplied by 1000 to match CreateAt, which TrialTimer_Elapsed
                // combines with TrialDays × 86,400,000.
                if (installed != null) REG.Settings.CreateAt = installed.Value * 1000;
                REG.SaveTrialSettings();
            }
        }

        /// <summary>
        /// The config "interval" is in minutes and is applied to both the licence and trial-server
        /// timers. For example 30 gives 1,800,000 ms. A missing, zero or negative interval leaves
        /// both timers unchanged.
        /// </summary>
        private void UpdateConfig()
        {
            var config = LICENSE.GetConfig(REG.Settings.MachineID, REG.Settings.Edition);
            // When the config request returns null, neither the timer intervals nor any tab's ads
            // are refreshed.
            if (config != null)
            {
                var interval = (double?)config.SelectToken("interval", false);
                if (interval != null && interval > 0)
                {
                    LicenseTimer.Interval = (double)interval * 60 * 1000;
                    TrialServerTimer.Interval = (double)interval * 60 * 1000;
                }
                var banner = (string)config.SelectToken("ads.banner", false);
                var url = (string)config.SelectToken("ads.url", false);
                // Every tab gets the same banner, url and current LicenseStatus. A tab added to
                // the window must be added to this list to receive ads.
                UCCustomTweet.UpdateAds(LicenseStatus, banner, url);
                TabMorning.UpdateAds(LicenseStatus, banner, url);
                UCCustomDMNewFollower.UpdateAds(LicenseStatus, banner, url);
                UCCustomDMFollower.UpdateAds(LicenseStatus, banner, url);
                UCCustomLike.UpdateAds(LicenseStatus, banner, url);
                UCCustomFollow.UpdateAds(LicenseStatus, banner, url);
                UCCustomUnfollow.UpdateAds(LicenseStatus, banner, url);
                UCCustomReply.UpdateAds(LicenseStatus, banner, url);
                UCCustomRetweet.UpdateAds(LicenseStatus, banner, url);
                TabMultiAction.UpdateAds(LicenseStatus, banner, url);
                TabComment.UpdateAds(LicenseStatus, banner, url);
            }
        }

        /// <summary>
        /// Called from timer and worker threads, so the button is changed only inside
        /// Dispatcher.Invoke.
        /// </summary>
        private void CheckUpdate()
        {
            var update = LICENSE.GetUpdate(REG.Settings.Edition);
            if (update != null)
            {
                var newVersion = (string)update.SelectToken("version", false);
                Dispatcher.Invoke(() =>
                {
                    BtnUpdate.Content = "🗘 Update (ver " + newVersion + ")";
                    // The comparison is plain string inequality, not version ordering. Any
                    // non-empty server version different from Version shows the button, including
                    // an older one.
                    BtnUpdate.Visibility = !string.IsNullOrEmpty(newVersion) && newVersion != Version ? Visibility.Visible : Visibility.Collapsed;
                });
            }
        }

        /// <summary>
        /// On failure LicenseTimer is not restarted, so the key is not rechecked until a new
        /// activation starts it again. Config and update checks run after either outcome.
        /// </summary>
        private void LicenseTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            var success = CheckLicenseKey(REG.Settings.LicenseKey, out var message);
            UpdateLicenseInfo(success, message);
            if (!success)
            {
                // Trial mode starts both trial timers. The trial-server timer re-arms itself on
                // each success.
                TrialServerTimer.Start();
                TrialTimer.Start();
                UpdateUIByLicense(LICENSE_STATUS.TRIAL);
            }
            else
            {
                UpdateUIByLicense(LICENSE_STATUS.ACTIVATED);
                LicenseTimer.Start();
            }
            UpdateConfig();
            CheckUpdate();
        }

        /// <summary>
        /// On failure TrialServerTimer is not restarted, so server polling stops along with the
        /// countdown once the trial is marked expired.
        /// </summary>
        private void TrialServerTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            GetTrialServerSettings(out var success, out var retry);
            if (!success && !retry)
            {
                TrialTimer.Stop();
                UpdateUIByLicense(LICENSE_STATUS.EXPIRED);
            }
            else
            {
                TrialServerTimer.Start();
                UpdateConfig();
                CheckUpdate();
            }
        }

        /// <summary>
        /// Leaving trial status stops both trial timers, which is how activation ends the countdown
        /// even if a tick is already queued.
        /// </summary>
        private void TrialTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (LicenseStatus != LICENSE_STATUS.TRIAL)
            {
                TrialServerTimer.Stop();
                TrialTimer.Stop();
                return;
            }
            // Without an install time there is nothing to count from. The tick returns without
            // stopping or restarting anything.
            if (REG.Settings.CreateAt <= 0) return;
            // Remaining trial time in milliseconds. For example, if now is 100,000,000 ms before
            // CreateAt + TrialDays days, the label shows "01日 03:46:40".
            var timestamp = REG.Settings.CreateAt + REG.Settings.TrialDays * 24L * 3600L * 1000L - Utilities.GetLongTimestamp();
            if (timestamp <= 0)
            {
                TrialServerTimer.Stop();
                TrialTimer.Stop();
                UpdateUIByLicense(LICENSE_STATUS.EXPIRED);
                return;
            }
            var timeSpan = TimeSpan.FromMilliseconds((double)timestamp);
            // The check at the top of the method means the Trial branch of this expression is the
            // one normally taken here.
            Dispatcher.Invoke(() => LblAppLicense.Content = "(" + (LicenseStatus == LICENSE_STATUS.ACTIVATED ? "Activated" :
                LicenseStatus == LICENSE_STATUS.TRIAL ? "Trial - " + string.Format("{0:D2}日 {1:D2}:{2:D2}:{3:D2}", timeSpan.Days, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds) :
                "Expired") + ")");
        }

        /// <summary>
        /// The text box is read on the UI thread before the worker thread starts, because the
        /// thread cannot touch the control. The key is stored only after the server accepts it.
        /// </summary>
        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            var license = TbxLicenseKey.Text;
            new Thread(() =>
            {
                var success = CheckLicenseKey(license, out var message);
                UpdateLicenseInfo(success, message);
                if (success)
                {
                    REG.Settings.LicenseKey = license;
                    REG.SaveLicense();
                    UpdateUIByLicense(LICENSE_STATUS.ACTIVATED);
                    UpdateConfig();
                    // Stopping the trial timers before starting LicenseTimer prevents a pending
                    // trial tick from switching the UI back to trial or expired.
                    TrialServerTimer.Stop();
                    TrialTimer.Stop();
                    LicenseTimer.Start();
                }
            }).Start();
        }

        /// <summary>
        /// The stored key is cleared and trial mode restored only when the server confirms the
        /// reset. On failure everything stays activated and only the message is shown.
        /// </summary>
        private void BtnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            new Thread(() =>
            {
                var success = LICENSE.ResetLicenseKey(REG.Settings.LicenseKey, REG.Settings.MachineID, out var message);
                UpdateLicenseInfo(success, message);
                if (success)
                {
                    REG.Settings.LicenseKey = "";
                    REG.SaveLicense();
                    UpdateUIByLicense(LICENSE_STATUS.TRIAL);
                    UpdateConfig();
                    LicenseTimer.Stop();
                    TrialServerTimer.Start();
                    TrialTimer.Start();
                }
            }).Start();
        }

        /// <summary>
        /// The checkbox saves as soon as it is clicked. The pause begin and end times are saved
        /// only by BtnSaveSettings_Click.
        /// </summary>
        private void ChbPauseInDuration_Click(object sender, RoutedEventArgs e)
        {
            REG.Settings.PauseInDuration = ChbPauseInDuration.IsChecked ?? false;
            REG.Settings.Save();
        }

        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // Both time pickers must hold a value; with either empty nothing is saved.
            if (TpkPauseBegin.Value == null || TpkPauseEnd.Value == null)
            {
                MessageBox.Show("一時停止の時間を入力してください。");
                return;
            }
            REG.Settings.PauseInDuration = ChbPauseInDuration.IsChecked ?? false;
            REG.Settings.PauseBeginHour = TpkPauseBegin.Value.Value.Hour;
            REG.Settings.PauseBeginMinute = TpkPauseBegin.Value.Value.Minute;
            REG.Settings.PauseEndHour = TpkPauseEnd.Value.Value.Hour;
            REG.Settings.PauseEndMinute = TpkPauseEnd.Value.Value.Minute;
            REG.Settings.Save();
            MessageBox.Show("すべての設定が保存されます。");
        }

        #region Like New Tweet
        /// <summary>
        /// Subscribe only once. A second subscription would run two handlers per tick and like two
        /// tweets each time.
        /// </summary>
        private void InitLikeNewTweet()
        {
            LikeNewTweetTimer.Elapsed += LikeNewTweetTimer_Elapsed;
        }

        /// <summary>
        /// One tick likes at most one tweet. The order is: pause check, refill the queue from the
        /// next user when it is empty, like the head of the queue, record the watermark, then
        /// schedule the next tick. Delays here are in minutes.
        /// </summary>
        private void LikeNewTweetTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!IsLikeNewTweetRunning)
            {
                UpdateUIByLikeNewTweetRunning(false);
                return;
            }
            var time = DateTime.Now;
            // Pause
            if (REG.Settings.PauseInDuration)
            {
                // Times are converted to minutes of the day. For example 23:00 is 1380 and 06:00
                // is 360. When end is before begin the window wraps past midnight, so the second
                // branch pauses when current ≥ 1380 or ≤ 360. Both ends are inclusive.
                int beginTime = REG.Settings.PauseBeginHour * 60 + REG.Settings.PauseBeginMinute,
                    endTime = REG.Settings.PauseEndHour * 60 + REG.Settings.PauseEndMinute,
                    currTime = time.Hour * 60 + time.Minute;
                if (endTime >= beginTime)
                {
                    if (currTime >= beginTime && currTime <= endTime) // Pausing
                    {
                        if (!IsLikeNewTweetPausing)
                        {
                            AddLikeNewTweetLog($"{REG.Settings.PauseBeginHour:D2}:{REG.Settings.PauseBeginMinute:D2}～{REG.Settings.PauseEndHour:D2}:{REG.Settings.PauseEndMinute:D2}は動作を停止します");
                            // The queue is cleared when a pause starts, so the next active tick
                            // fetches the user's timeline again instead of liking tweets queued
                            // before the pause.
                            IsLikeNewTweetPausing = true; LikeNewTweetIdsList.Clear();
                        }
                    }
                    else
                    {
                        IsLikeNewTweetPausing = false;
                    }
                }
                else
                {
                    if (currTime >= beginTime || currTime <= endTime) // Pausing
                    {
                        if (!IsLikeNewTweetPausing)
                        {
                            AddLikeNewTweetLog($"{REG.Settings.PauseBeginHour:D2}:{REG.Settings.PauseBeginMinute:D2}～{REG.Settings.PauseEndHour:D2}:{REG.Settings.PauseEndMinute:D2}は動作を停止します");
                            IsLikeNewTweetPausing = true; LikeNewTweetIdsList.Clear();
                        }
                    }
                    else
                    {
                        IsLikeNewTweetPausing = false;
                    }
                }
            }
            else
            {
                IsLikeNewTweetPausing = false;
            }

            if (IsLikeNewTweetPausing)
            {
                if (IsLikeNewTweetRunning)
                {
                    // While paused, the timer keeps polling at a random IntervalMin–IntervalMax
                    // minutes and leaves the pause once the clock moves out of the window.
                    LikeNewTweetTimer.Interval = Utilities.Random(LikeNewTweetConfig.IntervalMin, LikeNewTweetConfig.IntervalMax) * 60 * 1000;
                    LikeNewTweetTimer.Start();
                    return;
                }
                UpdateUIByLikeNewTweetRunning(false);
                return;
            }

            string screen_name, tweetId;
            // An empty queue moves on to the next user. StartNextLikeNewTweetUser resets the index
            // to -1, so the increment here yields 0 for the first user.
            if (LikeNewTweetIdsList.Count == 0) // No tweets
            {
                LikeNewTweetIndex++;
                if (LikeNewTweetIndex >= LikeNewTweetConfig.Users.Count) // The End
                {
                    StartNextLikeNewTweetUser();
                    return;
                }
                screen_name = LikeNewTweetConfig.Users[LikeNewTweetIndex];
                // Only the remaining budget for this round (Limit − LikeNewTweetCount) is
                // requested, so the queue never holds more tweets than can still be liked.
                bool res = GetLikeNewTweetUserTimeline(ref LikeNewTweetIdsList, screen_name, LikeNewTweetConfig.Limit - LikeNewTweetCount);
                // A failed fetch or a stop request stops the whole job rather than skipping the
                // user.
                if (!res)
                {
                    UpdateUIByLikeNewTweetRunning(false);
                    return;
                }
                if (LikeNewTweetIdsList.Count == 0)
                {
                    AddLikeNewTweetLog($"[{screen_name}]新しいツイートはありません");
                    StartNextLikeNewTweetUser();
                    return;
                }
            }
            else screen_name = LikeNewTweetConfig.Users[LikeNewTweetIndex];
            tweetId = LikeNewTweetIdsList.First();
            LikeNewTweetIdsList.RemoveAt(0);
            // The id is removed from the queue before the like is tried, so a failed like is not
            // retried.
            if (TwitterV2.LikeTweet(tweetId, out var error)) // Success like
            {
                // The liked id becomes the user's watermark. The queue is ordered oldest first, so
                // the watermark only moves forward, and later fetches stop at ids at or below it.
                if (SQL.CheckLatestLikeTweetExist(screen_name, AccountModel)) SQL.UpdateLatestLikeTweet(screen_name, tweetId, AccountModel);
                else SQL.InsertLatestLikeTweet(screen_name, tweetId, AccountModel);
                LikeNewTweetCount++;
                AddLikeNewTweetLog($"[{screen_name}][{tweetId}] 成功したいいね");
                // When the round limit is reached, the count resets and the next tick waits
                // MonitoringInterval minutes. The index and any queued ids are kept, so liking
                // resumes where it stopped.
                if (LikeNewTweetCount >= LikeNewTweetConfig.Limit)
                {
                    LikeNewTweetCount = 0;
                    LikeNewTweetTimer.Interval = LikeNewTweetConfig.MonitoringInterval * 1000 * 60;
                    LikeNewTweetTimer.Start();
                    return;
                }
            }
            else // Failed to like
            {
                if (CheckTwitterKeyLimited(out var limitedError)) AddLikeNewTweetLog(limitedError);
            }
            if (!IsLikeNewTweetRunning)
            {
                UpdateUIByLikeNewTweetRunning(false);
                return;
            }
            // Work remains when ids are still queued or later users are left. Otherwise
            // StartNextLikeNewTweetUser starts a new round.
            if (LikeNewTweetIdsList.Count != 0 || LikeNewTweetIndex < LikeNewTweetConfig.Users.Count - 1)
            {
                LikeNewTweetTimer.Interval = Utilities.Random(LikeNewTweetConfig.IntervalMin, LikeNewTweetConfig.IntervalMax) * 60 * 1000;
                LikeNewTweetTimer.Start();
                return;
            }
            StartNextLikeNewTweetUser();
        }

        /// <summary>
        /// After the last user, the index goes back to -1 and the count to 0, and the next tick
        /// waits MonitoringInterval minutes. For example with three users, index 2 resets.
        /// Otherwise the next user is tried after one second.
        /// </summary>
        private void StartNextLikeNewTweetUser()
        {
            if (!IsLikeNewTweetRunning)
            {
                UpdateUIByLikeNewTweetRunning(false);
                return;
            }
            if (LikeNewTweetIndex >= LikeNewTweetConfig.Users.Count - 1)
            {
                LikeNewTweetIndex = -1;
                LikeNewTweetCount = 0;
                LikeNewTweetTimer.Interval = LikeNewTweetConfig.MonitoringInterval * 1000 * 60;
            }
            else
            {
                LikeNewTweetTimer.Interval = 1000;
            }
            LikeNewTweetTimer.Start();
        }

        /// <summary>
        /// Pages through the user's timeline 200 at a time. It stops on an empty page, when it
        /// reaches the stored watermark, or once limit ids are queued. It returns false only on a
        /// fetch error or a stop request.
        /// </summary>
        private bool GetLikeNewTweetUserTimeline(ref List<string> list, string screen_name, int limit)
        {
            // Latest
            var latest = SQL.GetLatestLikeTweet(screen_name, AccountModel);
            // An empty or unparsable watermark leaves latestId at 0. The empty case is handled by
            // the branch inside the loop before latestId is used.
            long.TryParse(latest, out var latestId);
            // Get tweets
            var max_id = "";
            while (true)
            {
                if (!IsLikeNewTweetRunning) return false;
                var statuses = Twitter.GetUserTimeline(screen_name, true, 200, max_id, out var msg);
                if (statuses == null)
                {
                    AddLikeNewTweetLog(msg);
                    return false;
                }
                if (statuses.Count == 0) return true;
                foreach (JObject status in statuses)
                {
                    var id = (string)status.SelectToken("id_str", false);
                    // With no watermark yet, the newest tweet's id is stored and nothing is
                    // queued. The first run for a user only sets the baseline, and only tweets
                    // posted after it are liked later.
                    if (string.IsNullOrEmpty(latest))
                    {
                        latest = id;
                        if (SQL.CheckLatestLikeTweetExist(screen_name, AccountModel)) SQL.UpdateLatestLikeTweet(screen_name, latest, AccountModel);
                        else SQL.InsertLatestLikeTweet(screen_name, latest, AccountModel);
                        return true;
                    }
                    // Ids are compared as numbers. An id that does not parse skips this stop test
                    // and is processed like the others.
                    if (long.TryParse(id, out var idVal) && idVal <= latestId) return true;
                    // max_id follows every status, liked or not, so the next page continues after
                    // the last one seen.
                    max_id = id;
                    if ((bool?)status.SelectToken("favorited", false) != true)
                    {
                        // Inserting at the front builds the queue oldest first. This order keeps
                        // the watermark update after each like moving forward.
                        list.Insert(0, id);
                        if (list.Count >= limit) return true;
                    }
                }
                // Waits one second between page requests.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// The prefix marks entries from this job in the Like tab's log, which it shares with the
        /// other like job.
        /// </summary>
        private void AddLikeNewTweetLog(string log)
        {
            UCCustomLike.AddLog("【特定のユーザーのツイートをいいね】" + log);
        }

        /// <summary>
        /// Users are split on line breaks and commas, trimmed, and empty entries dropped. For
        /// example "alice, bob" on one line and "carol" on the next give three users. Users is
        /// assigned before validation, so a later validation failure still leaves the new list in
        /// the config.
        /// </summary>
        private bool SaveLikeNewTweetSettings(out string error)
        {
            LikeNewTweetConfig.Users = TbxLikeNewTweetUsers.Text.Split(new string[] { Environment.NewLine, "," }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).Where(u => !string.IsNullOrEmpty(u)).ToList();
            if (LikeNewTweetConfig.Users.Count == 0)
            {
                error = "ユーザーは空です"; return false;
            }
            if (!int.TryParse(TbxLikeNewTweetMonitorInterval.Text, out var monitorInterval) || monitorInterval <= 0)
            {
                error = "ツイｰト監視が無効です"; return false;
            }
            if (!int.TryParse(TbxLikeNewTweetLimit.Text, out var limit) || limit <= 0)
            {
                error = "回数が無効です"; return false;
            }
            // The minimum must be positive and the maximum at least the minimum. Equal values give
            // a fixed interval.
            if (!int.TryParse(TbxLikeNewTweetIntervalMin.Text, out var intervalMin) || !int.TryParse(TbxLikeNewTweetIntervalMax.Text, out var intervalMax) || intervalMin <= 0 || intervalMax < intervalMin)
            {
                error = "間隔が無効です"; return false;
            }
            LikeNewTweetConfig.MonitoringInterval = monitorInterval;
            LikeNewTweetConfig.Limit = limit;
            LikeNewTweetConfig.IntervalMin = intervalMin;
            LikeNewTweetConfig.IntervalMax = intervalMax;
            // The config row is updated if it exists and inserted otherwise, one per account.
            if (SQL.CheckLikeNewTweetConfigExist(AccountModel)) SQL.UpdateLikeNewTweetConfig(LikeNewTweetConfig, AccountModel);
            else SQL.InsertLikeNewTweetConfig(LikeNewTweetConfig, AccountModel);
            error = "";
            return true;
        }

        /// <summary>
        /// With no stored config the defaults of LikeNewTweetConfigModel are shown. The controls
        /// are disabled when the account has no RestID.
        /// </summary>
        private void UpdateLikeNewTweetConfig()
        {
            LikeNewTweetConfig = SQL.GetLikeNewTweetConfig(AccountModel) ?? new LikeNewTweetConfigModel();
            var isEnable = !string.IsNullOrEmpty(AccountModel.RestID);
            Dispatcher.Invoke(() =>
            {
                GrdLikeNewTweetControl.IsEnabled = isEnable;
                TbxLikeNewTweetUsers.Text = string.Join(Environment.NewLine, LikeNewTweetConfig.Users);
                TbxLikeNewTweetMonitorInterval.Text = LikeNewTweetConfig.MonitoringInterval.ToString();
                TbxLikeNewTweetLimit.Text = LikeNewTweetConfig.Limit.ToString();
                TbxLikeNewTweetIntervalMin.Text = LikeNewTweetConfig.IntervalMin.ToString();
                TbxLikeNewTweetIntervalMax.Text = LikeNewTweetConfig.IntervalMax.ToString();
            });
        }

        private void UpdateUIByLikeNewTweetRunning(bool isRunning)
        {
            // The flag is set before the UI dispatch, so a worker thread checking it sees a stop
            // request straight away.
            IsLikeNewTweetRunning = isRunning;
            Dispatcher.Invoke(() =>
            {
                BtnRunLikeNewTweet.Content = isRunning ? "◼ 停止" : "▶ スタート";
                BtnRunLikeNewTweet.Foreground = isRunning ? Brushes.Red : Brushes.LimeGreen;
                PgbLikeNewTweetProcess.IsIndeterminate = isRunning;
                // The tab header shows the running mark while either like job is active.
                TbiLike.Header = IsLikeNewTweetRunning || IsLikeRunning ? "▶ 自動いいね" : "自動いいね";
                TbxLikeNewTweetUsers.IsEnabled = !isRunning;
                TbxLikeNewTweetMonitorInterval.IsEnabled = !isRunning;
                TbxLikeNewTweetLimit.IsEnabled = !isRunning;
                TbxLikeNewTweetIntervalMin.IsEnabled = !isRunning;
                TbxLikeNewTweetIntervalMax.IsEnabled = !isRunning;
            });
            UpdateAccountByRunning();
        }
        #endregion

        #region Like
        private void InitLike()
        {
            LikeTimer.Elapsed += LikeTimer_Elapsed;
            UCCustomLike.BtnLogin.Click += BtnLogin_Click;
            UCCustomLike.BtnLogout.Click += BtnLogout_Click;
            UCCustomLike.ImgProfile.MouseLeftButtonUp += ImgProfile_MouseLeftButtonUp;
            UCCustomLike.BtnUpdateFriend.Click += BtnUpdateFriend_Click;
        }

        /// <summary>
        /// The same single-like-per-tick design as the new-tweet job. Here the like and pause
        /// intervals are in seconds and the loop delay is in minutes. The pause does not clear
        /// LikeIdsList, so queued ids are liked after the pause.
        /// </summary>
        private void LikeTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!IsLikeRunning)
            {
                UpdateUIByLikeRunning(false);
                return;
            }
            var time = DateTime.Now;
            // Pause
            if (REG.Settings.PauseInDuration)
            {
                int beginTime = REG.Settings.PauseBeginHour * 60 + REG.Settings.PauseBeginMinute,
                    endTime = REG.Settings.PauseEndHour * 60 + REG.Settings.PauseEndMinute,
                    currTime = time.Hour * 60 + time.Minute;
                if (endTime >= beginTime)
                {
                    if (currTime >= beginTime && currTime <= endTime) // Pausing
                    {
                        if (!IsLikePausing)
                        {
                            AddLikeLog($"{REG.Settings.PauseBeginHour:D2}:{REG.Settings.PauseBeginMinute:D2}～{REG.Settings.PauseEndHour:D2}:{REG.Settings.PauseEndMinute:D2}は動作を停止します");
                            IsLikePausing = true;
                        }
                    }
                    else
                    {
                        IsLikePausing = false;
                    }
                }
                else
                {
                    if (currTime >= beginTime || currTime <= endTime) // Pausing
                    {
                        if (!IsLikePausing)
                        {
                            AddLikeLog($"{REG.Settings.PauseBeginHour:D2}:{REG.Settings.PauseBeginMinute:D2}～{REG.Settings.PauseEndHour:D2}:{REG.Settings.PauseEndMinute:D2}は動作を停止します");
                            IsLikePausing = true;
                        }
                    }
                    else
                    {
                        IsLikePausing = false;
                    }
                }
            }
            else
            {
                IsLikePausing = false;
            }

            if (IsLikePausing)
            {
                if (IsLikeRunning)
                {
                    LikeTimer.Interval = Utilities.Random(LikeConfig.IntervalMin, LikeConfig.IntervalMax) * 1000;
                    LikeTimer.Start();
                    return;
                }
                UpdateUIByLikeRunning(false);
                return;
            }

            if (LikeIdsList.Count == 0) // No tweets
            {
                // Type 0 searches a keyword, type 1 collects quotes of one tweet, and type 2 walks
                // LikerTweets. Any other value stops the job.
                switch (LikeConfig.Type)
                {
                    case 0: // Search
                        // The search and quote types fetch the full Limit each time, not the
                        // remaining budget.
                        if (!GetRecentSearchIdsList(ref LikeIdsList, LikeConfig.Keyword, LikeConfig.Limit))
                        {
                            UpdateUIByLikeRunning(false);
                            return;
                        }
                        if (LikeIdsList.Count == 0) AddLikeLog("ツイートはありません");
                        break;
                    case 1: // Comment
                        if (!GetQuoteIdsList(ref LikeIdsList, LikeConfig.CommentTweet, LikeConfig.Limit))
                        {
                            UpdateUIByLikeRunning(false);
                            return;
                        }
                        if (LikeIdsList.Count == 0) AddLikeLog("コメントはありません");
                        break;
                    case 2: // Like user's tweets
                        LikeIndex++;
                        // Going past the last entry hands over to StartNextLikeUser, which resets
                        // the index for a new pass.
                        if (LikeIndex >= LikeConfig.LikerTweets.Count) // The End
                        {
                            StartNextLikeUser();
                            return;
                        }
                        var user = LikeConfig.LikerTweets[LikeIndex];
                        // For type 2 only the remaining budget is requested. For example Limit 10
                        // with 4 done asks for 6.
                        bool res = GetLikerTweetIdsList(ref LikeIdsList, user, LikeConfig.Limit - LikeCount);
                        if (!res)
                        {
                            UpdateUIByLikeRunning(false);
                            return;
                        }
                        if (LikeIdsList.Count == 0)
                        {
                            AddLikeLog($"[{user}]ツイートはありません");
                            // After the last user this goes on to the same loop-or-stop
                            // decision as a finished user below.
                            if (LikeIndex < LikeConfig.LikerTweets.Count - 1)
                            {
                                StartNextLikeUser();
                                return;
                            }
                        }
                        break;
                    default:
                        UpdateUIByLikeRunning(false);
                        return;
                }
            }
            // The search and quote fetches can return nothing. In that case no like is tried, and
            // the tick goes straight to the loop-or-stop decision below.
            if (LikeIdsList.Count != 0)
            {
                string id = LikeIdsList.First();
                LikeIdsList.RemoveAt(0);
                if (TwitterV2.LikeTweet(id, out var error)) // Success like
                {
                    LikeCount++;
                    AddLikeLog($"[{id}] 成功したいいね");
                    // Logs progress as "liked so far out of Limit".
                    AddLikeLog($"{LikeConfig.Limit}件中{LikeCount}件のいいね完了");
                }
                else // Failed to like
                {
                    if (CheckTwitterKeyLimited(out var limitedError)) AddLikeLog(limitedError);
                }
            }
            if (!IsLikeRunning)
            {
                UpdateUIByLikeRunning(false);
                return;
            }
            // While ids remain, the next like comes after a random IntervalMin–IntervalMax
            // seconds.
            if (LikeIdsList.Count != 0) // Haven't finished
            {
                LikeTimer.Interval = Utilities.Random(LikeConfig.IntervalMin, LikeConfig.IntervalMax) * 1000;
            }
            else // All tweets liked!
            {
                if (LikeConfig.Type == 2) // Get user's tweets
                {
                    if (LikeIndex < LikeConfig.LikerTweets.Count - 1) // Get next
                    {
                        StartNextLikeUser();
                        return;
                    }
                    else // The End
                    {
                        // Without Loop the job stops once the last user's tweets are done.
                        if (!LikeConfig.Loop)
                        {
                            UpdateUIByLikeRunning(false);
                            return;
                        }
                        // Loop
                        LikeCount = 0;
                        // With Loop the count resets and the next pass starts after a random
                        // LoopDelayMin–LoopDelayMax minutes.
                        LikeTimer.Interval = Utilities.Random(LikeConfig.LoopDelayMin, LikeConfig.LoopDelayMax) * 60 * 1000;
                    }
                }
                else // Recent Search; Quote;
                {
                    // The search and quote types also stop here unless Loop is set. When looping
                    // they fetch again after the loop delay.
                    if (!LikeConfig.Loop)
                    {
                        UpdateUIByLikeRunning(false);
                        return;
                    }
                    // Loop
                    LikeCount = 0;
                    LikeTimer.Interval = Utilities.Random(LikeConfig.LoopDelayMin, LikeConfig.LoopDelayMax) * 60 * 1000;
                }
            }
            LikeTimer.Start();
        }

        /// <summary>
        /// Always waits one second, unlike the new-tweet job. After the last user it resets the
        /// index to -1 and the count to 0, so the next tick's type-2 branch begins again at user 0.
        /// </summary>
        private void StartNextLikeUser()
        {
            if (!IsLikeRunning)
            {
                UpdateUIByLikeRunning(false);
                return;
            }
            if (LikeIndex >= LikeConfig.LikerTweets.Count - 1)
            {
                LikeIndex = -1;
                LikeCount = 0;
            }
            LikeTimer.Interval = 1000;
            LikeTimer.Start();
        }

        /// <summary>
        /// Pages through search results 100 at a time and queues ids that are not yet queued and
        /// marked "favorited": false. A missing favorited field excludes the tweet. It returns once
        /// limit ids are queued or when no further page is offered.
        /// </summary>
        private bool GetRecentSearchIdsList(ref List<string> list, string keyword, int limit)
        {
            var max_id = "0";
            while (true)
            {
                if (!IsLikeRunning) return false;
                var result = Twitter.GetRecentSearch(keyword, 100, max_id);
                if (result == null)
                {
                    AddLikeLog("ツイートリストの取得に失敗しました");
                    return false;
                }
                var statuses = (JArray)result.SelectToken("statuses", false);
                if (statuses != null)
                {
                    foreach (JObject status in statuses)
                    {
                        var id = (string)status.SelectToken("id_str", false);
                        var favorited = (bool?)status.SelectToken("favorited", false);
                        if (!list.Contains(id) && favorited == false)
                        {
                            list.Add(id);
                            if (list.Count >= limit) return true;
                        }
                    }
                }
                var next = (string)result.SelectToken("search_metadata.next_results", false);
                if (string.IsNullOrEmpty(next)) return true;
                // The next page is read from next_results. For example "?max_id=123&q=x" gives
                // "123". If no max_id is found, the collection ends.
                var match = Regex.Match(next, @"(?<=max_id=)\d+");
                if (match.Success) max_id = match.Value;
                else return true;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Takes the digits after "/status/" in the URL as the tweet id. For example
        /// ".../status/12345" gives "12345". It then searches for that id and keeps only results
        /// whose quoted_status_id_str equals it.
        /// </summary>
        private bool GetQuoteIdsList(ref List<string> list, string tweetUrl, int limit)
        {
            var mat = Regex.Match(tweetUrl, @"(?<=\/status\/)\d+");
            if (!mat.Success)
            {
                AddLikeLog("ツイートが無効です");
                return false;
            }
            var idStr = mat.Value;
            var max_id = "0";
            while (true)
            {
                if (!IsLikeRunning) return false;
                var result = Twitter.GetRecentSearch(idStr, 100, max_id);
                if (result == null)
                {
                    AddLikeLog("見積もりリストの取得に失敗しました");
                    return false;
                }
                var statuses = (JArray)result.SelectToken("statuses", false);
                if (statuses != null)
                {
                    foreach (JObject status in statuses)
                    {
                        var id = (string)status.SelectToken("id_str", false);
                        var favorited = (bool?)status.SelectToken("favorited", false);
                        var qsid = (string)status.SelectToken("quoted_status_id_str", false);
                        // Beyond the search filters, a result must quote exactly this tweet. Other
                        // tweets that only contain the id as text are skipped.
                        if (!list.Contains(id) && favorited == false && qsid == idStr)
                        {
                            list.Add(id);
                            if (list.Count >= limit) return true;
                        }
                    }
                }
                var next = (string)result.SelectToken("search_metadata.next_results", false);
                if (string.IsNullOrEmpty(next)) return true;
                mat = Regex.Match(next, @"(?<=max_id=)\d+");
                if (mat.Success) max_id = mat.Value;
                else return true;
                // Waits one second between page requests, as the search collector does.
                Thread.Sleep(1000);
            }
        }
        #endregion
    }
}
