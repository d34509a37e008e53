/*
 * Runs a timed auto-unfollow for the signed-in account and manages its settings and its start and
 * stop state. The run button flips IsAutoUnfollowRunning through UpdateUIByAutoUnfollowRunning,
 * validates and saves the settings, then starts AutoUnfollowTimer after 100 ms. Each Elapsed pass
 * reads stored follows older than the configured number of days, ten at a time, and unfollows at
 * most one user who does not follow back. It then rearms the timer with a random delay. The
 * running and pausing flags are shared between the button handler and the timer handler, and UI
 * changes are made through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Timers;
using MLib;
using SLib;
using ULib;
using Newtonsoft.Json.Linq;

namespace TwitterAuto
{
    public partial class MainWindow : Window
    {
        private bool IsAutoUnfollowRunning = false;
        /// <summary>
        /// Set on entering the quiet period so the pause message is logged once per period, not on
        /// every tick.
        /// </summary>
        private bool IsAutoUnfollowPausing = false;

        private void InitAutoUnfollow()
        {
            // Each call adds another subscription, so this must run only once or every tick would
            // run the handler several times.
            AutoUnfollowTimer.Elapsed += AutoUnfollowTimer_Elapsed;
        }

        private void AutoUnfollowTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Cursor passed to ReadFollowingUsers; after each batch it becomes the largest value
            // read, and it starts at zero on every tick.
            long lastId = 0;
            while (IsAutoUnfollowRunning)
            {
                DateTime now = DateTime.Now;
                if (REG.Settings.PauseInDuration)
                {
                    // Times are compared as minutes since midnight, e.g. 23:30 gives 1410.
                    int beginTime = REG.Settings.PauseBeginHour * 60 + REG.Settings.PauseBeginMinute;
                    int endTime = REG.Settings.PauseEndHour * 60 + REG.Settings.PauseEndMinute;
                    int checkTime = now.Hour * 60 + now.Minute;
                    // A window within one day is inclusive at both ends, e.g. 01:00–05:00 pauses
                    // for 60..300. A window over midnight, e.g. 22:00–06:00 (1320 and 360), pauses
                    // when the time is at least 1320 or at most 360.
                    if (endTime >= beginTime)
                    {
                        if (checkTime >= beginTime && checkTime <= endTime)
                        {
                            if (!IsAutoUnfollowPausing)
                            {
                                AddUnfollowLog($"{REG.Settings.PauseBeginHour:D2}:{REG.Settings.PauseBeginMinute:D2}～{REG.Settings.PauseEndHour:D2}:{REG.Settings.PauseEndMinute:D2}は動作を停止します");
                                IsAutoUnfollowPausing = true;
                            }
                            // Leaves the loop with the running flag still set, so the timer is
                            // rearmed and the quiet period is checked again on the next tick.
                            break;
                        }
                    }
                    else if (checkTime >= beginTime || checkTime <= endTime)
                    {
                        if (!IsAutoUnfollowPausing)
                        {
                            AddUnfollowLog($"{REG.Settings.PauseBeginHour:D2}:{REG.Settings.PauseBeginMinute:D2}～{REG.Settings.PauseEndHour:D2}:{REG.Settings.PauseEndMinute:D2}は動作を停止します");
                            IsAutoUnfollowPausing = true;
                        }
                        break;
                    }
                }
                // Clearing the flag outside the quiet period lets the next period log its message
                // again.
                IsAutoUnfollowPausing = false;
                Dictionary<string, long> followingUsers = new Dictionary<string, long>();
                // Asks for up to 10 stored follows of this account, with a cutoff of now minus Day
                // days converted by GetLongTimestamp.
                SQL.ReadFollowingUsers(ref followingUsers, lastId, Utilities.GetLongTimestamp(now.AddDays(-AutoUnfollowConfig.Day)), 10, AccountModel);
                if (followingUsers.Count == 0)
                {
                    // With no rows left, the pass ends, but the timer is still rearmed while
                    // running.
                    break;
                }
                lastId = followingUsers.Max(i => i.Value);
                JArray friends = Twitter.GetFriendship(followingUsers.Keys.ToList(), out string error);
                if (friends == null)
                {
                    AddUnfollowLog($"友情を得ることができませんでした - {error}");
                    UpdateUIByAutoUnfollowRunning(false);
                    // A failed lookup stops the whole run instead of retrying on the next tick.
                    return;
                }
                bool unfollowAttempted = false;
                foreach (JToken friend in friends)
                {
                    string userID = (string)friend.SelectToken("id_str");
                    JArray friendship = (JArray)friend.SelectToken("connections");
                    // The account itself, an entry without connections, or a user that is neither
                    // followed nor requested is only a stale row, so it is deleted without an API
                    // call.
                    if (userID == AccountModel.RestID || friendship == null ||
                        friendship.Count(i => i.ToString() == "following" || i.ToString() == "following_requested") == 0)
                    {
                        SQL.DeleteFollowingUser(userID, AccountModel);
                    }
                    else if (friendship.Count(i => i.ToString() == "followed_by") <= 0)
                    {
                        // Reached only when the account follows the user and the connections lack
                        // followed_by. On success the row is deleted; on failure the row stays and
                        // only a rate-limit result is logged.
                        if (TwitterV2.UnfollowUser(userID, out error))
                        {
                            SQL.DeleteFollowingUser(userID, AccountModel);
                            AddUnfollowLog($"[{userID}] 成功したアンフォロー");
                        }
                        else if (CheckTwitterKeyLimited(out string result))
                        {
                            AddUnfollowLog(result);
                        }
                        // Only one unfollow is attempted per tick, whether or not it succeeds, so
                        // unfollows are spaced by the random interval.
                        unfollowAttempted = true;
                        break;
                    }
                }
                if (unfollowAttempted)
                {
                    break;
                }
            }
            if (IsAutoUnfollowRunning)
            {
                // The interval settings are seconds; a random value between IntervalMin and
                // IntervalMax is multiplied by 1000, e.g. 30 to 60 gives about 30000–60000 ms.
                AutoUnfollowTimer.Interval = Utilities.Random(AutoUnfollowConfig.IntervalMin, AutoUnfollowConfig.IntervalMax) * 1000;
                AutoUnfollowTimer.Start();
            }
            else
            {
                // The run was stopped during this pass, so the controls are reset.
                UpdateUIByAutoUnfollowRunning(false);
            }
        }

        /// <summary>
        /// Day must be above zero, IntervalMin above zero and IntervalMax at least IntervalMin, so
        /// min 5 and max 3 are rejected. The config is changed only when all checks pass, then
        /// updated or inserted.
        /// </summary>
        private bool SaveAutoUnfollowSettings(out string error)
        {
            if (!int.TryParse(TbxAutoUnfollowDay.Text, out int day) || day <= 0)
            {
                error = "日が無効です";
                return false;
            }
            if (!int.TryParse(TbxAutoUnfollowIntervalMin.Text, out int intervalMin) ||
                !int.TryParse(TbxAutoUnfollowIntervalMax.Text, out int intervalMax) ||
                intervalMin <= 0 || intervalMax < intervalMin)
            {
                error = "間隔が無効です";
                return false;
            }
            AutoUnfollowConfig.Day = day;
            AutoUnfollowConfig.IntervalMin = intervalMin;
            AutoUnfollowConfig.IntervalMax = intervalMax;
            if (SQL.CheckAutoUnfollowConfigExist(AccountModel))
            {
                SQL.UpdateAutoUnfollowConfig(AutoUnfollowConfig, AccountModel);
            }
            else
            {
                SQL.InsertAutoUnfollowConfig(AutoUnfollowConfig, AccountModel);
            }
            error = "";
            return true;
        }

        private void UpdateAutoUnfollowConfig()
        {
            AutoUnfollowConfig = SQL.GetAutoUnfollowConfig(AccountModel);
            if (AutoUnfollowConfig == null)
            {
                // An account with no saved row gets a default model.
                AutoUnfollowConfig = new AutoUnfollowConfigModel();
            }
            // The controls are enabled only when the account has a RestID.
            bool isEnable = !string.IsNullOrEmpty(AccountModel.RestID);
            Dispatcher.Invoke(() =>
            {
                GrdAutoUnfollowControl.IsEnabled = isEnable;
                TbxAutoUnfollowDay.Text = AutoUnfollowConfig.Day.ToString();
                TbxAutoUnfollowIntervalMin.Text = AutoUnfollowConfig.IntervalMin.ToString();
                TbxAutoUnfollowIntervalMax.Text = AutoUnfollowConfig.IntervalMax.ToString();
            });
        }

        private void UpdateUIByAutoUnfollowRunning(bool isRunning)
        {
            IsAutoUnfollowRunning = isRunning;
            Dispatcher.Invoke(() =>
            {
                BtnRunAutoUnfollow.Content = isRunning ? "◼ 停止" : "▶ スタート";
                BtnRunAutoUnfollow.Foreground = isRunning ? Brushes.Red : Brushes.LimeGreen;
                PgbAutoUnfollowProcess.IsIndeterminate = isRunning;
                // The tab header shows the marker while either this run or IsUnfollowRunning is
                // active.
                TbiUnfollow.Header = IsUnfollowRunning || IsAutoUnfollowRunning ? "▶ 自動アンフォロー" : "自動アンフォロー";
                TbxAutoUnfollowDay.IsEnabled = !isRunning;
                TbxAutoUnfollowIntervalMin.IsEnabled = !isRunning;
                TbxAutoUnfollowIntervalMax.IsEnabled = !isRunning;
            });
            UpdateAccountByRunning();
        }

        private void BtnRunAutoUnfollow_Click(object sender, RoutedEventArgs e)
        {
            // The flag is flipped first, so a failed check below must flip it back.
            UpdateUIByAutoUnfollowRunning(!IsAutoUnfollowRunning);
            if (IsAutoUnfollowRunning)
            {
                if (!Twitter.AccountInfor.IsAuthenticated)
                {
                    MessageBox.Show("Twitterアカウントにログインしてください。");
                    UpdateUIByAutoUnfollowRunning(false);
                    return;
                }
                if (!SaveAutoUnfollowSettings(out string error))
                {
                    MessageBox.Show(error);
                    UpdateUIByAutoUnfollowRunning(false);
                    return;
                }
                // Clearing the flag makes a start during the quiet period log its message.
                IsAutoUnfollowPausing = false;
            }
            // The first tick comes after 100 ms; on stop, Enabled is false, and a pass in progress
            // ends at its next loop check.
            AutoUnfollowTimer.Interval = 100;
            AutoUnfollowTimer.Enabled = IsAutoUnfollowRunning;
        }
    }
}
