/*
 * Holds the settings and run state for a combined repost, like, follow and reply job, and leaves
 * the actual work to whoever listens to its events. Config is loaded into the controls by
 * UpdateConfig and read back only by SaveSettings, which runs when Start is pressed and after
 * which ConfigUpdated fires. Each checkbox or radio click also writes straight into Config and
 * raises the event. Callers fill the four target queues and the four done counters, then ask the
 * Check* predicates whether to fetch more targets, keep acting or stop. IsRunningChanged fires
 * whenever the run state toggles.
 */
using LLib;
using MLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TLib;
using ULib;

namespace TwitterAuto
{
    /// <summary>
    /// Interaction logic for MultiActionTab.xaml
    /// </summary>
    public partial class MultiActionTab : UserControl
    {
        public event EventHandler ConfigUpdated;
        public event EventHandler IsRunningChanged;

        public MultiActionConfigModel Config = new MultiActionConfigModel();

        /// <summary>
        /// Target queues, one per action, kept apart from the done counters below; the Check*
        /// methods compare both against Config.Limit.
        /// </summary>
        public List<string> RetweetIdsList = new List<string>();
        public List<string> LikeIdsList = new List<string>();
        public List<string> FollowIdsList = new List<string>();
        public List<TWEET_DATA> ReplyIdsList = new List<TWEET_DATA>();
        public int RetweetCount;
        public int LikeCount;
        public int FollowCount;
        public int ReplyCount;

        /// <summary>
        /// AutoReset is false, so each Start raises Elapsed once, 100 ms later, and nothing repeats
        /// unless it is started again.
        /// </summary>
        public Timer ActionTimer = new Timer() { Interval = 100, AutoReset = false };
        public int CurrentIndex = -1;
        public bool IsRunning = false;
        public bool IsPausing = false;

        public MultiActionTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must be called once before use, because the shuffle checkbox lives inside the reply
        /// table and gets its click handler only here.
        /// </summary>
        public void InitUI()
        {
            RtbReply.InitUI();
            RtbReply.ChbShuff.Click += ChbShuff_Click;
        }

        public void AddLog(string history)
        {
            UCCustom.AddLog(history);
        }

        public void UpdateAds(LICENSE_STATUS license, string banner, string url)
        {
            UCCustom.UpdateAds(license, banner, url);
        }

        public void UpdateProfile(AccountModel accountModel)
        {
            UCCustom.UpdateProfile(accountModel);
        }

        /// <summary>
        /// Wrapped in Dispatcher.Invoke so it can be called from worker threads. If Config.Type is
        /// neither 0 nor 1, both radio buttons end up unchecked.
        /// </summary>
        public void UpdateConfig(bool isAuthenticated)
        {
            this.Dispatcher.Invoke(() =>
            {
                GrdSettings.IsEnabled = isAuthenticated;
                RdbKeywords.IsChecked = Config.Type == 0;
                RdbFollower.IsChecked = Config.Type == 1;
                // Lists are joined with newlines, which SaveSettings splits on again, so a load
                // followed by a save returns the same items.
                TbxKeywords.Text = string.Join(Environment.NewLine, Config.Keywords);
                TbxUsernames.Text = string.Join(Environment.NewLine, Config.Usernames);
                ChbRetweet.IsChecked = Config.IsRetweet;
                ChbLike.IsChecked = Config.IsLike;
                ChbFollow.IsChecked = Config.IsFollow;
                ChbReply.IsChecked = Config.IsReply;
                TbxLimit.Text = Config.Limit.ToString();
                TbxIntervalMin.Text = Config.IntervalMin.ToString();
                TbxIntervalMax.Text = Config.IntervalMax.ToString();
                ChbLoop.IsChecked = Config.Loop;
                TbxLoopDelayMin.Text = Config.LoopDelayMin.ToString();
                TbxLoopDelayMax.Text = Config.LoopDelayMax.ToString();

                RtbReply.StpControl.IsEnabled = isAuthenticated;
                RtbReply.LsvList.IsEnabled = isAuthenticated;

                RtbReply.ChbShuff.IsChecked = Config.ShuffReply;
            });
        }

        /// <summary>
        /// Overwrites each model's Number with its 1-based position in the given order, so numbers
        /// stored in the models are ignored.
        /// </summary>
        public void UpdateRepliesList(List<ReplyModel> list)
        {
            this.Dispatcher.Invoke(() =>
            {
                RtbReply.RepliesList.Clear();
                foreach (var item in list)
                {
                    item.Number = RtbReply.RepliesList.Count + 1;
                    RtbReply.RepliesList.Add(item);
                }
            });
        }

        /// <summary>
        /// IsRunning is set before the dispatch, so a caller on another thread sees the new state
        /// at once. The reply table and IsRunningChanged are then updated on the calling thread.
        /// </summary>
        public void UpdateUIByRunning(bool isRunning)
        {
            IsRunning = isRunning;

            this.Dispatcher.Invoke(() =>
            {
                BtnRun.Content = isRunning ? "◼ 停止" : "▶ スタート";
                BtnRun.Foreground = isRunning ? Brushes.Red : Brushes.LimeGreen;
                PgbProcess.IsIndeterminate = isRunning;

                RdbKeywords.IsEnabled = !isRunning;
                RdbFollower.IsEnabled = !isRunning;
                TbxKeywords.IsEnabled = !isRunning;
                TbxUsernames.IsEnabled = !isRunning;
                ChbRetweet.IsEnabled = !isRunning;
                ChbLike.IsEnabled = !isRunning;
                ChbFollow.IsEnabled = !isRunning;
                ChbReply.IsEnabled = !isRunning;
                TbxLimit.IsEnabled = !isRunning;
                TbxIntervalMin.IsEnabled = !isRunning;
                TbxIntervalMax.IsEnabled = !isRunning;
                ChbLoop.IsEnabled = !isRunning;
                TbxLoopDelayMin.IsEnabled = !isRunning;
                TbxLoopDelayMax.IsEnabled = !isRunning;
            });

            RtbReply.UpdateUIByRunning(isRunning);

            IsRunningChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// True when every enabled action has enough queued targets to reach its limit. Disabled
        /// actions are ignored, so with no action enabled it returns true.
        /// </summary>
        public bool CheckAllFull()
        {
            if (Config.IsRetweet && !CheckRetweetFull())
            {
                return false;
            }
            if (Config.IsLike && !CheckLikeFull())
            {
                return false;
            }
            if (Config.IsFollow && !CheckFollowFull())
            {
                return false;
            }
            if (Config.IsReply && !CheckReplyFull())
            {
                return false;
            }
            return true;
        }

        public bool CheckAllDone()
        {
            if (Config.IsRetweet && !CheckRetweetDone())
            {
                return false;
            }
            if (Config.IsLike && !CheckLikeDone())
            {
                return false;
            }
            if (Config.IsFollow && !CheckFollowDone())
            {
                return false;
            }
            if (Config.IsReply && !CheckReplyDone())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True as soon as one enabled action still has work left but an empty queue. Actions that
        /// are already done never count as empty here.
        /// </summary>
        public bool CheckAnyEmpty()
        {
            if (Config.IsRetweet && !CheckRetweetDone() && CheckRetweetEmpty())
            {
                return true;
            }
            if (Config.IsLike && !CheckLikeDone() && CheckLikeEmpty())
            {
                return true;
            }
            if (Config.IsFollow && !CheckFollowDone() && CheckFollowEmpty())
            {
                return true;
            }
            if (Config.IsReply && !CheckReplyDone() && CheckReplyEmpty())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when every enabled action is both unfinished and has an empty queue. Any
        /// enabled action that is done or still has targets makes it false, and with no action
        /// enabled it returns true.
        /// </summary>
        public bool CheckAllEmpty()
        {
            if (Config.IsRetweet && (CheckRetweetDone() || !CheckRetweetEmpty()))
            {
                return false;
            }
            if (Config.IsLike && (CheckLikeDone() || !CheckLikeEmpty()))
            {
                return false;
            }
            if (Config.IsFollow && (CheckFollowDone() || !CheckFollowEmpty()))
            {
                return false;
            }
            if (Config.IsReply && (CheckReplyDone() || !CheckReplyEmpty()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when no enabled action can go on: each one has either reached the limit or has
        /// nothing queued.
        /// </summary>
        public bool CheckAllDoneOrEmpty()
        {
            if (Config.IsRetweet && !CheckRetweetDone() && !CheckRetweetEmpty())
            {
                return false;
            }
            if (Config.IsLike && !CheckLikeDone() && !CheckLikeEmpty())
            {
                return false;
            }
            if (Config.IsFollow && !CheckFollowDone() && !CheckFollowEmpty())
            {
                return false;
            }
            if (Config.IsReply && !CheckReplyDone() && !CheckReplyEmpty())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Full means the queue holds at least the remaining quota. Example: Limit 10, RetweetCount
        /// 3, 7 queued ids gives 7 &gt;= 10 - 3, so it is full; a negative remainder after
        /// overshooting is always full.
        /// </summary>
        public bool CheckRetweetFull()
        {
            return RetweetIdsList.Count >= Config.Limit - RetweetCount;
        }

        public bool CheckLikeFull()
        {
            return LikeIdsList.Count >= Config.Limit - LikeCount;
        }

        public bool CheckFollowFull()
        {
            return FollowIdsList.Count >= Config.Limit - FollowCount;
        }

        public bool CheckReplyFull()
        {
            return ReplyIdsList.Count >= Config.Limit - ReplyCount;
        }

        /// <summary>
        /// Done counters are compared with the same Config.Limit, so every action shares one limit.
        /// </summary>
        public bool CheckRetweetDone()
        {
            return RetweetCount >= Config.Limit;
        }

        public bool CheckLikeDone()
        {
            return LikeCount >= Config.Limit;
        }

        public bool CheckFollowDone()
        {
            return FollowCount >= Config.Limit;
        }

        public bool CheckReplyDone()
        {
            return ReplyCount >= Config.Limit;
        }

        public bool CheckRetweetEmpty()
        {
            return RetweetIdsList.Count == 0;
        }

        public bool CheckLikeEmpty()
        {
            return LikeIdsList.Count == 0;
        }

        public bool CheckFollowEmpty()
        {
            return FollowIdsList.Count == 0;
        }

        public bool CheckReplyEmpty()
        {
            return ReplyIdsList.Count == 0;
        }

        /// <summary>
        /// Validates and commits the form into Config, returning false with a message on the first
        /// problem. Only the source chosen by Config.Type is parsed, so the other list keeps its
        /// old value.
        /// </summary>
        bool SaveSettings(out string error)
        {
            if (Config.Type == 0)
            {
                // Splits on newlines and on commas and drops blank entries, so "a, b" on one line
                // gives two keywords, "a" and "b".
                Config.Keywords = TbxKeywords.Text.Split(new string[] { Environment.NewLine, "," }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).Where(u => !string.IsNullOrEmpty(u)).ToList();
                if (Config.Keywords.Count == 0)
                {
                    error = "キーワードは空です";
                    return false;
                }
            }
            else if (Config.Type == 1)
            {
                Config.Usernames = TbxUsernames.Text.Split(new string[] { Environment.NewLine, "," }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).Where(u => !string.IsNullOrEmpty(u)).ToList();
                if (Config.Usernames.Count == 0)
                {
                    error = "ユーザーは空です";
                    return false;
                }
            }
            else
            {
                error = "ラジオボタンを選択してください";
                return false;
            }

            if (!int.TryParse(TbxLimit.Text, out int limit) || limit <= 0)
            {
                error = "制限が無効です";
                return false;
            }

            // Min must be positive and strictly below max: 5 to 5 is rejected, while 5 to 6
            // passes.
            if (!int.TryParse(TbxIntervalMin.Text, out int min) || !int.TryParse(TbxIntervalMax.Text, out int max) || min <= 0 || min >= max)
            {
                error = "間隔が無効です";
                return false;
            }

            // Loop delays are checked and stored only when looping is on. With it off, whatever is
            // in those boxes is ignored and the old values stay.
            if (Config.Loop)
            {
                if (!int.TryParse(TbxLoopDelayMin.Text, out int loopMin) || !int.TryParse(TbxLoopDelayMax.Text, out int loopMax) || loopMin <= 0 || loopMin >= loopMax)
                {
                    error = "ループ遅延が無効です";
                    return false;
                }

                Config.LoopDelayMin = loopMin;
                Config.LoopDelayMax = loopMax;
            }

            // Numeric values are written only after every check passes. The keyword or username
            // list, however, is already assigned above, even when a later check fails.
            Config.Limit = limit;
            Config.IntervalMin = min;
            Config.IntervalMax = max;

            // Listeners are told only when validation succeeded.
            ConfigUpdated?.Invoke(this, new EventArgs());

            error = "";

            return true;
        }

        /// <summary>
        /// Stopping skips validation entirely; only a start has to pass SaveSettings first.
        /// </summary>
        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            if (!IsRunning && !SaveSettings(out var error))
            {
                MessageBox.Show(error);
                return;
            }
            UpdateUIByRunning(!IsRunning);
        }

        /// <summary>
        /// Checkbox and radio handlers write to Config at once and raise ConfigUpdated without
        /// going through SaveSettings.
        /// </summary>
        private void ChbRetweet_Click(object sender, RoutedEventArgs e)
        {
            Config.IsRetweet = ChbRetweet.IsChecked.GetValueOrDefault();
            ConfigUpdated?.Invoke(this, new EventArgs());
        }

        private void ChbLike_Click(object sender, RoutedEventArgs e)
        {
            Config.IsLike = ChbLike.IsChecked.GetValueOrDefault();
            ConfigUpdated?.Invoke(this, new EventArgs());
        }

        private void ChbFollow_Click(object sender, RoutedEventArgs e)
        {
            Config.IsFollow = ChbFollow.IsChecked.GetValueOrDefault();
            ConfigUpdated?.Invoke(this, new EventArgs());
        }

        private void ChbReply_Click(object sender, RoutedEventArgs e)
        {
            Config.IsReply = ChbReply.IsChecked.GetValueOrDefault();
            ConfigUpdated?.Invoke(this, new EventArgs());
        }

        private void ChbShuff_Click(object sender, RoutedEventArgs e)
        {
            Config.ShuffReply = RtbReply.ChbShuff.IsChecked.GetValueOrDefault();
            ConfigUpdated?.Invoke(this, new EventArgs());
        }

        private void ChbLoop_Click(object sender, RoutedEventArgs e)
        {
            Config.Loop = ChbLoop.IsChecked.GetValueOrDefault();
            ConfigUpdated?.Invoke(this, new EventArgs());
        }

        private void RdbKeywords_Click(object sender, RoutedEventArgs e)
        {
            Config.Type = 0;
            ConfigUpdated?.Invoke(this, new EventArgs());
        }

        private void RdbFollower_Click(object sender, RoutedEventArgs e)
        {
            Config.Type = 1;
            ConfigUpdated?.Invoke(this, new EventArgs());
        }
    }
}
