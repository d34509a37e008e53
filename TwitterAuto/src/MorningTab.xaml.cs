/*
 * Runs the scheduled morning-greeting tab. It validates the schedule time into Config, saves the
 * shuffle and loop flags as soon as they are clicked, and switches a running state that locks the
 * settings and raises IsRunningChanged. It also keeps Hashtag current: UpdateHashtag builds the
 * day's tag and arms a one-shot timer that calls it again at the next midnight. InitUI must run
 * once to wire the run button inside TtbTweets and to start that first hashtag update. Log, ad and
 * profile calls pass to UCCustom.
 */
using Microsoft.Win32;
using MLib;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TwitterAuto
{
    /// <summary>
    /// Interaction logic for MorningTab.xaml
    /// </summary>
    public partial class MorningTab : UserControl
    {
        //====================================================================================================
        // public
        //====================================================================================================
        public bool IsRunning = false;
        public MorningConfigModel Config = new MorningConfigModel();
        public string Hashtag = "";
        System.Timers.Timer HashtagTimer;

        /// <summary>
        /// Fires once, 100 ms after each Start, because AutoReset is false.
        /// </summary>
        public System.Timers.Timer ActionTimer = new System.Timers.Timer()
        {
            Interval = 100,
            AutoReset = false,
        };

        //====================================================================================================
        // event
        //====================================================================================================
        public event EventHandler ConfigUpdated;
        public event EventHandler IsRunningChanged;

        //====================================================================================================
        // function
        //====================================================================================================
        public void InitUI()
        {
            TtbTweets.InitUI();

            // event
            TtbTweets.BtnRunTweet.Click += BtnRunTweet_Click;

            // start
            new Thread(() =>
            {
                UpdateHashtag();
            }).Start();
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
        public void UpdateConfig(bool isAuthenticated)
        {
            Dispatcher.Invoke(() =>
            {
                // enabled
                GrdSettings.IsEnabled = isAuthenticated;

                // settings
                TpkSchedule.Value = Config.Time;
                ChbShuff.IsChecked = Config.Shuff;
                ChbLoop.IsChecked = Config.Loop;
            });
        }
        public void UpdateTweetsList(List<TweetModel> list)
        {
            Dispatcher.Invoke(() =>
            {
                TtbTweets.TweetsList.Clear();
                foreach (var item in list)
                {
                    // Renumbers from 1 in list order, replacing any incoming Number.
                    item.Number = TtbTweets.TweetsList.Count + 1;
                    TtbTweets.TweetsList.Add(item);
                }
            });
        }
        public void UpdateUIByRunning(bool isRunning)
        {
            // The flag changes before the controls are updated; IsRunningChanged fires after the
            // synchronous dispatch completes.
            IsRunning = isRunning;

            Dispatcher.Invoke(() =>
            {
                // settings
                TpkSchedule.IsEnabled = !isRunning;
                ChbLoop.IsEnabled = !isRunning;
                ChbShuff.IsEnabled = !isRunning;
            });

            TtbTweets.UpdateUIByRunning(isRunning);

            // event
            IsRunningChanged?.Invoke(this, new EventArgs());
        }

        public void UpdateHashtag()
        {
            // 今日のハッシュタグを確定する
            DateTime now = DateTime.Now;
            string weekdayLetter = "";
            // Each weekday maps to a fixed one-letter suffix placed at the end of the tag.
            switch (now.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    weekdayLetter = "g";
                    break;
                case DayOfWeek.Tuesday:
                    weekdayLetter = "k";
                    break;
                case DayOfWeek.Wednesday:
                    weekdayLetter = "s";
                    break;
                case DayOfWeek.Thursday:
                    weekdayLetter = "m";
                    break;
                case DayOfWeek.Friday:
                    weekdayLetter = "k";
                    break;
                case DayOfWeek.Saturday:
                    weekdayLetter = "d";
                    break;
                case DayOfWeek.Sunday:
                    weekdayLetter = "n";
                    break;
            }
            // The tag joins the fixed prefix, the year minus 2018, the month and day as MMdd, the
            // lowercased first letter of the invariant-culture month abbreviation and the weekday
            // letter. Invariant culture keeps that letter the same on any machine locale; "Mar",
            // for example, gives "m".
            Hashtag = $"#おは戦{now.Year - 2018}{now.ToString("MMdd")}{now.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture)[0].ToString().ToLower()}{weekdayLetter}";
            Dispatcher.Invoke(() =>
            {
                TbxHashtag.Text = Hashtag;
            });

            // 明日の0時にハッシュタグの更新処理
            DateTime tomorrow = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0).AddDays(1);
            var timer = new System.Timers.Timer()
            {
                Interval = (tomorrow - now).TotalMilliseconds,
                AutoReset = false,
            };
            // A manual update replaces the pending midnight timer, so only one chain runs.
            HashtagTimer?.Dispose();
            HashtagTimer = timer;
            // Elapsed runs on a thread-pool thread, and each run schedules the next midnight, so
            // the tag renews daily for as long as the process lives.
            timer.Elapsed += (s, e) =>
            {
                UpdateHashtag();
            };
            timer.Start();
        }

        /// <summary>
        /// Only the schedule time needs checking here, because shuffle and loop are saved on their
        /// own clicks.
        /// </summary>
        private bool SaveSettings(out string error)
        {
            // time
            if (!TpkSchedule.Value.HasValue)
            {
                error = "スケジュールが無効です";
                return false;
            }

            // save
            Config.Time = TpkSchedule.Value.Value;

            // event
            ConfigUpdated?.Invoke(this, new EventArgs());

            error = "";
            return true;
        }

        //====================================================================================================
        // constructor
        //====================================================================================================
        public MorningTab()
        {
            InitializeComponent();
        }

        //====================================================================================================
        // event
        //====================================================================================================
        private void BtnRunTweet_Click(object sender, RoutedEventArgs e)
        {
            // save settings
            if (!IsRunning && !SaveSettings(out string error))
            {
                MessageBox.Show(error);
                return;
            }

            // Settings are validated only when starting; a click while running always stops.
            UpdateUIByRunning(!IsRunning);
        }
        private void ChbShuff_Click(object sender, RoutedEventArgs e)
        {
            Config.Shuff = ChbShuff.IsChecked.GetValueOrDefault();

            // event
            ConfigUpdated?.Invoke(this, new EventArgs());
        }
        private void ChbLoop_Click(object sender, RoutedEventArgs e)
        {
            Config.Loop = ChbLoop.IsChecked.GetValueOrDefault();

            // event
            ConfigUpdated?.Invoke(this, new EventArgs());
        }
        private void BtnUpdateHashtag_Click(object sender, RoutedEventArgs e)
        {
            // start
            new Thread(() =>
            {
                UpdateHashtag();
            }).Start();
        }
    }
}
