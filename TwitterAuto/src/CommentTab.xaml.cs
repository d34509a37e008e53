/*
 * Holds the settings and run state for automatic commenting. It validates the user list, the
 * monitoring interval, the comment limit and the comment interval range into Config, and switches
 * between running and stopped. While running, the inputs are locked and IsRunningChanged is
 * raised. Reply templates live in RtbReply, and GetReplyTemplate hands them out one at a time,
 * refilling the idle list when it runs out. Log, ad and profile calls pass straight to UCCustom.
 * UI work goes through Dispatcher.Invoke, so these methods can be called from worker threads.
 */
using Microsoft.Win32;
using MLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TLib;

namespace TwitterAuto
{
    /// <summary>
    /// Interaction logic for CommentTab.xaml
    /// </summary>
    public partial class CommentTab : UserControl
    {
        //====================================================================================================
        // public
        //====================================================================================================
        public bool IsRunning = false;
        public bool IsPausing = false;
        public int Count = 0;

        public CommentConfigModel Config = new CommentConfigModel();
        public List<TWEET_DATA> TweetIdsList = new List<TWEET_DATA>();

        /// <summary>
        /// AutoReset is false, so the timer fires once, 100 ms after each Start, and has to be
        /// started again for every further tick.
        /// </summary>
        public System.Timers.Timer ActionTimer = new System.Timers.Timer()
        {
            Interval = 100,
            AutoReset = false,
        };
        public int UserIndex = -1;

        //====================================================================================================
        // event
        //====================================================================================================
        public event EventHandler ConfigUpdated;
        /// <summary>
        /// Raised at the end of UpdateUIByRunning, on whichever thread called it, after the
        /// controls have already been switched.
        /// </summary>
        public event EventHandler IsRunningChanged;

        //====================================================================================================
        // function
        //====================================================================================================
        public void InitUI()
        {
            // Call this once before use: Config.Shuff only follows the checkbox after this handler
            // is attached.
            RtbReply.InitUI();

            // event
            RtbReply.ChbShuff.Click += ChbShuff_Click;

            // ui
            Dispatcher.Invoke(() =>
            {
                RtbReply.LblTitle.Content = "コメント内容";
            });
        }
        public void AddLog(string history)
        {
            UCCustom.AddLog(history);
        }
        public void UpdateAds(LLib.LICENSE_STATUS license, string banner, string url)
        {
            UCCustom.UpdateAds(license, banner, url);
        }
        public void UpdateProfile(AccountModel accountModel)
        {
            UCCustom.UpdateProfile(accountModel);
        }
        /// <summary>
        /// Users are written one per line here, and SaveSettings splits on newlines, so the list
        /// survives a round trip. The whole settings grid stays disabled until authenticated.
        /// </summary>
        public void UpdateConfig(bool isAuthenticated)
        {
            Dispatcher.Invoke(() =>
            {
                // enabled
                GrdSettings.IsEnabled = isAuthenticated;

                // settings
                TbxUsers.Text = string.Join(Environment.NewLine, Config.Users);
                TbxMonitoringInterval.Text = Config.MonitoringInterval.ToString();
                TbxLimit.Text = Config.Limit.ToString();
                TbxIntervalMin.Text = Config.IntervalMin.ToString();
                TbxIntervalMax.Text = Config.IntervalMax.ToString();
            });
        }
        public void UpdateRepliesList(List<ReplyModel> list)
        {
            Dispatcher.Invoke(() =>
            {
                RtbReply.RepliesList.Clear();
                foreach (var item in list)
                {
                    // Items are renumbered from 1 in list order, whatever Number they came with;
                    // three incoming items become 1, 2 and 3.
                    item.Number = RtbReply.RepliesList.Count + 1;
                    RtbReply.RepliesList.Add(item);
                }
            });
        }
        public void UpdateUIByRunning(bool isRunning)
        {
            // The flag is set before the UI changes. Dispatcher.Invoke is synchronous, so the
            // event below fires only after the buttons and inputs are updated.
            IsRunning = isRunning;

            Dispatcher.Invoke(() =>
            {
                // header
                BtnRun.Content = isRunning ? "◼ 停止" : "▶ スタート";
                BtnRun.Foreground = isRunning ? Brushes.Red : Brushes.LimeGreen;
                PgbProcess.IsIndeterminate = isRunning;

                // settings
                TbxUsers.IsEnabled = !isRunning;
                TbxMonitoringInterval.IsEnabled = !isRunning;
                TbxLimit.IsEnabled = !isRunning;
                TbxIntervalMin.IsEnabled = !isRunning;
                TbxIntervalMax.IsEnabled = !isRunning;
            });

            RtbReply.UpdateUIByRunning(isRunning);

            // event
            IsRunningChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Each template is used once per round: the chosen item leaves IdleRepliesList. With three
        /// templates, the fourth call finds the list empty and refills it first. Null when nothing
        /// can be refilled.
        /// </summary>
        public ReplyModel GetReplyTemplate()
        {
            if (RtbReply.IdleRepliesList.Count == 0)
            {
                // まだ未使用の返信は空になっていたらリセットする
                Dispatcher.Invoke(() =>
                {
                    // Replies still being edited are skipped, and every refilled reply has its
                    // Status reset to IDLE.
                    foreach (var item in RtbReply.RepliesList.Where(r => !r.IsEditing))
                    {
                        item.Status = STATUS_TYPE.IDLE;
                        RtbReply.IdleRepliesList.Add(item);
                    }
                });
                if (RtbReply.IdleRepliesList.Count == 0) return null;
            }

            // With shuffle on, the index comes from ULib.Utilities.Random over 0 to Count-1; with
            // it off, the oldest idle entry is taken, so the order follows RepliesList.
            ReplyModel found = Config.Shuff
                ? RtbReply.IdleRepliesList.ElementAt(ULib.Utilities.Random(0, RtbReply.IdleRepliesList.Count() - 1))
                : RtbReply.IdleRepliesList.First();
            RtbReply.IdleRepliesList.Remove(found);
            return found;
        }

        private bool SaveSettings(out string error)
        {
            // users
            Config.Users = TbxUsers.Text.Split(new string[] { Environment.NewLine, "," }, StringSplitOptions.RemoveEmptyEntries)
                .Select(u => u.Trim())
                .Where(u => !string.IsNullOrEmpty(u))
                .ToList();
            // Config.Users is already overwritten at this point, even if a later check fails; the
            // numeric fields change only when every check passes.
            if (Config.Users.Count == 0)
            {
                error = "ユーザーは空です";
                return false;
            }

            int monitoringInterval;
            if (!int.TryParse(TbxMonitoringInterval.Text, out monitoringInterval) || monitoringInterval <= 0)
            {
                error = "ツイート監視の間隔は無効です";
                return false;
            }

            int limit;
            if (!int.TryParse(TbxLimit.Text, out limit) || limit <= 0)
            {
                error = "コメント回数は無効です";
                return false;
            }

            int intervalMin;
            int intervalMax;
            // Min must be positive and max at least min: 30 and 30 pass, while 60 and 30 are
            // rejected.
            if (!int.TryParse(TbxIntervalMin.Text, out intervalMin) || !int.TryParse(TbxIntervalMax.Text, out intervalMax)
                || intervalMin <= 0 || intervalMax < intervalMin)
            {
                error = "コメント間隔は無効です";
                return false;
            }

            // save
            Config.MonitoringInterval = monitoringInterval;
            Config.Limit = limit;
            Config.IntervalMin = intervalMin;
            Config.IntervalMax = intervalMax;

            // event
            ConfigUpdated?.Invoke(this, new EventArgs());

            error = "";
            return true;
        }

        //====================================================================================================
        // constructor
        //====================================================================================================
        public CommentTab()
        {
            InitializeComponent();
        }

        //====================================================================================================
        // event
        //====================================================================================================
        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            // save settings
            if (!IsRunning && !SaveSettings(out string error))
            {
                MessageBox.Show(error);
                return;
            }

            // Validation only guards starting; a click while running always stops.
            UpdateUIByRunning(!IsRunning);
        }
        private void ChbShuff_Click(object sender, RoutedEventArgs e)
        {
            // Shuffle is saved immediately on click, without waiting for the next start.
            Config.Shuff = RtbReply.ChbShuff.IsChecked.GetValueOrDefault();

            // event
            ConfigUpdated?.Invoke(this, new EventArgs());
        }
    }
}
