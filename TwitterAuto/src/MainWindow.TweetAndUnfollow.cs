/*
 * Runs the posting and unfollow tabs of the main window for the current account, moving settings,
 * schedules and posts between the on-screen lists, the SQL store and CSV files. Each edit changes
 * the bound list or the TweetConfig object on the UI thread first, then saves it to the database
 * on a short-lived background thread, and that background work reaches back into the UI through
 * Dispatcher.Invoke. Starting a posting run checks and saves the settings before TweetTimer is
 * enabled, and editing is locked while IsTweetRunning is set. Unfollowing is driven by
 * UnfollowTimer: each tick unfollows one account from a batch it fetches, honours a daily pause
 * window and sets the delay before the next tick.
 */
using CSVLib;
using MLib;
using SLib;
using System;
using System.Windows.Input;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using ULib;

namespace TwitterAuto
{
    public partial class MainWindow : Window
    {
        #region Common

        /// <summary>
        /// Reads the time mode from the radio buttons, checks the fields that mode needs, and saves
        /// the config with an insert or an update. TweetTimeType is assigned before any check, so
        /// on failure the in-memory config keeps the new mode while nothing is saved. For example,
        /// min "5" and max "3", or min "0", fail, while "5" and "5" pass.
        /// </summary>
        private bool SaveTweetScheduleSettings(out string error)
        {
            TweetConfig.TweetTimeType = RdbTweetInterval.IsChecked == true ? TIME_TYPE.INTERVAL : RdbTweetSchedule.IsChecked == true ? TIME_TYPE.SCHEDULE : TIME_TYPE.NONE;

            // Interval bounds are copied into the config only after both fields parse, the minimum
            // is positive and the minimum is no greater than the maximum.
            if (TweetConfig.TweetTimeType == TIME_TYPE.INTERVAL)
            {
                if (!int.TryParse(TbxTweetIntervalMin.Text, out int intervalMin) || !int.TryParse(TbxTweetIntervalMax.Text, out int intervalMax) || intervalMin <= 0 || intervalMin > intervalMax)
                {
                    error = "間隔が無効です";
                    return false;
                }
                TweetConfig.IntervalMin = intervalMin;
                TweetConfig.IntervalMax = intervalMax;
            }
            else if (TweetConfig.TweetTimeType == TIME_TYPE.SCHEDULE)
            {
                // Only confirmed schedules count; rows still being edited are ignored, so a list
                // made up only of unconfirmed rows is rejected.
                if (TweetScheduleList.Where(s => s.IsEditing == false).Count() == 0)
                {
                    error = "スケジュールはありません";
                    return false;
                }
            }
            else
            {
                error = "「ランダムな間隔」または「スケジュール」を選択してください";
                return false;
            }

            // The repost interval is checked and stored only when reposting is enabled, and it
            // follows the same rules as the posting interval.
            if (ChbTweetRT.IsChecked == true)
            {
                if (!int.TryParse(TbxTweetRTIntervalMin.Text, out int intervalMin) || !int.TryParse(TbxTweetRTIntervalMax.Text, out int intervalMax) || intervalMin <= 0 || intervalMin > intervalMax)
                {
                    error = "RT間隔が無効です";
                    return false;
                }
                TweetConfig.RTIntervalMin = intervalMin;
                TweetConfig.RTIntervalMax = intervalMax;
            }

            // Upsert: the config row is inserted the first time and updated after that.
            if (SQL.CheckTweetConfigExist(AccountModel)) SQL.UpdateTweetConfig(TweetConfig, AccountModel);
            else SQL.InsertTweetConfig(TweetConfig, AccountModel);

            error = "";
            return true;
        }

        /// <summary>
        /// Runs on a background thread and replaces the account's posts with the CSV rows, clearing
        /// both the on-screen list and the stored rows once the file is read; a file that cannot be
        /// read is logged and changes nothing. List changes go through Dispatcher.Invoke because the
        /// list is bound to the UI.
        /// </summary>
        private void ImportTweets(string filePath)
        {
            List<string[]> rows;
            try
            {
                rows = CSV.ReadFromFile(filePath, true, "UTF-8");
            }
            catch (System.Exception ex)
            {
                AddTweetLog("データのインポートに失敗しました - " + ex.Message);
                LOG.AppendLog("Failed to import data - " + ex.Message);
                return;
            }
            Dispatcher.Invoke(() => TweetsList.Clear());
            SQL.DeleteAllTweets(AccountModel);

            foreach (string[] csv in rows)
            {
                // Rows with fewer than three columns are skipped, and so are rows whose text,
                // image and video columns are all empty, so numbering stays 1-based with no gaps.
                if (csv.Length >= 3)
                {
                    string text = csv[0];
                    string images = csv[1];
                    string video = csv[2];

                    if (!string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(images) || !string.IsNullOrEmpty(video))
                    {
                        // Number is read from the list count before each synchronous add, so the
                        // rows kept are numbered 1, 2, 3 in file order.
                        TweetModel tweet = new TweetModel()
                        {
                            Number = TweetsList.Count + 1,
                            Text = text,
                            Images = images,
                            Video = video,
                        };

                        Dispatcher.Invoke(() => TweetsList.Add(tweet));
                        SQL.InsertTweet(tweet, AccountModel);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a header row and then one row per post, with text, images and video passed
        /// through ToCsvValue and joined with commas. Encoding.UTF8 writes a byte-order mark.
        /// </summary>
        private void ExportTweets(string filePath)
        {
            List<string> lines = new List<string>() { "テキスト,画像,ビデオ/GIF" };
            foreach (TweetModel tweet in Dispatcher.Invoke(() => TweetsList.ToList()))
            {
                List<string> line = new List<string>();
                line.Add(Utilities.ToCsvValue(tweet.Text));
                line.Add(Utilities.ToCsvValue(tweet.Images));
                line.Add(Utilities.ToCsvValue(tweet.Video));

                lines.Add(string.Join(",", line));
            }
            // A write failure is not rethrown; it is logged both to the posting tab's log and to
            // the application log.
            try
            {
                File.WriteAllLines(filePath, lines, Encoding.UTF8);
            }
            catch (System.Exception ex)
            {
                AddTweetLog("データのエクスポートに失敗しました - " + ex.Message);
                LOG.AppendLog("Failed to export data - " + ex.Message);
            }
        }

        private void AddTweetLog(string history) => UCCustomTweet.AddLog(history);

        #endregion

        #region Tweet

        /// <summary>
        /// Loads this account's config, falling back to defaults when none is stored, along with
        /// its schedules and posts, then fills the controls on the UI thread. The database reads
        /// happen before Dispatcher.Invoke so the UI thread does not wait on them.
        /// </summary>
        private void UpdateTweetConfig()
        {
            TweetConfig = SQL.GetTweetConfig(AccountModel) ?? new TweetConfigModel();
            List<ScheduleModel> schedules = new List<ScheduleModel>();
            List<TweetModel> tweets = new List<TweetModel>();
            SQL.ReadSchedulesTable(ref schedules, AccountModel);
            SQL.ReadTweetsTable(ref tweets, AccountModel);

            // The posting controls are enabled only when the account has a RestID.
            bool isEnable = !string.IsNullOrEmpty(AccountModel.RestID);
            Dispatcher.Invoke(() =>
            {
                GrdTweetTime.IsEnabled = isEnable;
                GrdTweetMode.IsEnabled = isEnable;
                GrdTweetControl.IsEnabled = isEnable;

                TbxTweetIntervalMin.Text = TweetConfig.IntervalMin.ToString();
                TbxTweetIntervalMax.Text = TweetConfig.IntervalMax.ToString();
                RdbTweetInterval.IsChecked = TweetConfig.TweetTimeType == TIME_TYPE.INTERVAL;
                RdbTweetSchedule.IsChecked = TweetConfig.TweetTimeType == TIME_TYPE.SCHEDULE;
                ChbTweetShuff.IsChecked = TweetConfig.Shuff;
                ChbTweetLoop.IsChecked = TweetConfig.Loop;
                ChbTweetRT.IsChecked = TweetConfig.Retweet;
                TbxTweetRTIntervalMin.Text = TweetConfig.RTIntervalMin.ToString();
                TbxTweetRTIntervalMax.Text = TweetConfig.RTIntervalMax.ToString();

                TweetScheduleList.Clear();
                // Schedules are shown sorted by time and given fresh indexes starting at 1, so
                // stored indexes are not trusted. Posts keep their stored order and are renumbered
                // the same way.
                foreach (ScheduleModel schedule in schedules.OrderBy(s => s.Time))
                {
                    schedule.Index = TweetScheduleList.Count + 1;
                    TweetScheduleList.Add(schedule);
                }

                TweetsList.Clear();
                foreach (TweetModel tweet in tweets)
                {
                    tweet.Number = TweetsList.Count + 1;
                    TweetsList.Add(tweet);
                }
            });
        }

        /// <summary>
        /// Sets IsTweetRunning and switches the controls between their running and idle states.
        /// While a run is active, every control that edits the list or the timing is disabled.
        /// </summary>
        private void UpdateUIByTweetRunning(bool isRunning)
        {
            IsTweetRunning = isRunning;
            Dispatcher.Invoke(() =>
            {
                BtnRunTweet.Content = isRunning ? "◼ 停止" : "▶ スタート";
                BtnRunTweet.Foreground = isRunning ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.LimeGreen;
                PgbTweetProcess.IsIndeterminate = isRunning;
                // The tab header shows the running marker while either posting or the repost timer
                // is active, so stopping posting alone does not clear it.
                TbiTweet.Header = (isRunning || TweetRTTimer.Enabled) ? "▶ 自動ツイート" : "自動ツイート";

                GrdTweetInterval.IsEnabled = !isRunning;
                GrdTweetSchedule.IsEnabled = !isRunning;
                StpTweetRTInterval.IsEnabled = !isRunning;
                BtnAddTweets.IsEnabled = !isRunning;
                BtnAddTweet.IsEnabled = !isRunning;
                BtnImportTweets.IsEnabled = !isRunning;
                BtnEditTweets.IsEnabled = !isRunning;
                BtnConfirmTweets.IsEnabled = !isRunning;
                BtnDeleteTweets.IsEnabled = !isRunning;
            });
            UpdateAccountByRunning();
        }

        /// <summary>
        /// Saves the chosen time mode at once on a background thread, without checking the interval
        /// or schedule fields.
        /// </summary>
        private void RdbTweetTimeType_Click(object sender, RoutedEventArgs e)
        {
            TweetConfig.TweetTimeType = RdbTweetInterval.IsChecked == true ? TIME_TYPE.INTERVAL : RdbTweetSchedule.IsChecked == true ? TIME_TYPE.SCHEDULE : TIME_TYPE.NONE;
            new Thread(() =>
            {
                if (SQL.CheckTweetConfigExist(AccountModel)) SQL.UpdateTweetConfig(TweetConfig, AccountModel);
                else SQL.InsertTweetConfig(TweetConfig, AccountModel);
            }).Start();
        }

        /// <summary>
        /// A new schedule starts in edit mode and is stored only when it is confirmed.
        /// </summary>
        private void BtnAddSchedule_Click(object sender, RoutedEventArgs e)
        {
            TweetScheduleList.Add(new ScheduleModel()
            {
                Index = TweetScheduleList.Count + 1,
                IsEditing = true,
            });
        }

        private void BtnEditSchedule_Click(object sender, RoutedEventArgs e)
        {
            ScheduleModel schedule = (sender as System.Windows.Controls.Button).DataContext as ScheduleModel;
            schedule.IsEditing = true;
        }

        /// <summary>
        /// Confirming checks the time against the already confirmed schedules. The row being
        /// confirmed is still in edit mode, so it never matches itself. A duplicate time leaves the
        /// row in edit mode and saves nothing.
        /// </summary>
        private void BtnConfirmSchedule_Click(object sender, RoutedEventArgs e)
        {
            ScheduleModel schedule = (sender as System.Windows.Controls.Button).DataContext as ScheduleModel;

            int count = TweetScheduleList.Where(s => s.IsEditing == false && s.Time == schedule.Time).Count();
            if (count > 0)
            {
                System.Windows.MessageBox.Show("スケジュールはすでに存在します");
                return;
            }
            schedule.IsEditing = false;

            new Thread(() =>
            {
                if (SQL.CheckScheduleExist(schedule, AccountModel)) SQL.UpdateSchedule(schedule, AccountModel);
                else SQL.InsertSchedule(schedule, AccountModel);
            }).Start();
        }

        /// <summary>
        /// Removes the row from the list at once, deletes it from the database if it was stored,
        /// then lowers the Index of every later row by one. For example, deleting Index 2 out of 4
        /// leaves three rows, and the loop runs for i from 1 to 2, turning the old indexes 3 and 4
        /// into 2 and 3.
        /// </summary>
        private void BtnDeleteSchedule_Click(object sender, RoutedEventArgs e)
        {
            ScheduleModel schedule = (sender as System.Windows.Controls.Button).DataContext as ScheduleModel;
            TweetScheduleList.Remove(schedule);

            new Thread(() =>
            {
                if (SQL.CheckScheduleExist(schedule, AccountModel)) SQL.DeleteSchedule(schedule, AccountModel);

                for (int i = schedule.Index - 1; i < TweetScheduleList.Count; i++)
                {
                    // The index change runs on the UI thread because the rows are bound to the
                    // view; Invoke is synchronous, so each pass sees the current value of i.
                    Dispatcher.Invoke(() => TweetScheduleList[i].Index--);
                }
            }).Start();
        }

        /// <summary>
        /// Adds one post per selected file, each in edit mode and unsaved.
        /// </summary>
        private void BtnAddTweets_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog()
            {
                Title = "Twitter Auto",
                Filter = $"Media files ({string.Join("; ", EXTENSION.MEDIA)}) | {string.Join("; ", EXTENSION.MEDIA)}",
                Multiselect = true,
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                foreach (string fileName in dialog.FileNames)
                {
                    // The extension is lowercased and prefixed with "*" so it matches the wildcard
                    // patterns in the EXTENSION lists. Files that match none of the image, video
                    // or GIF lists are skipped.
                    string extension = "*" + Path.GetExtension(fileName).ToLower();
                    if (EXTENSION.IMAGE.Contains(extension))
                        TweetsList.Add(new TweetModel() { Number = TweetsList.Count + 1, Images = fileName, IsEditing = true });
                    else if (EXTENSION.VIDEO.Contains(extension) || EXTENSION.GIF.Contains(extension))
                        TweetsList.Add(new TweetModel() { Number = TweetsList.Count + 1, Video = fileName, IsEditing = true });
                }
            }
        }

        /// <summary>
        /// A blank post starts in edit mode with IDLE status and a timestamp, and it is stored only
        /// on confirm.
        /// </summary>
        private void BtnAddTweet_Click(object sender, RoutedEventArgs e)
        {
            TweetsList.Add(new TweetModel()
            {
                Timestamp = ULib.Utilities.GetLongTimestamp(),
                Number = TweetsList.Count + 1,
                Text = "",
                Images = "",
                Video = "",
                Status = STATUS_TYPE.IDLE,
                IsEditing = true
            });
        }

        /// <summary>
        /// Putting a post back into edit mode also resets its status to IDLE.
        /// </summary>
        private void BtnEditTweet_Click(object sender, RoutedEventArgs e)
        {
            if (IsTweetRunning)
            {
                System.Windows.MessageBox.Show("このアクションは、自動ツイートの実行中は実行できません。", "Twitter Auto");
                return;
            }

            // The clicked button sits in a StackPanel whose DataContext is the post.
            TweetModel tweet = ((sender as System.Windows.Controls.Button).Parent as StackPanel).DataContext as TweetModel;
            tweet.IsEditing = true;
            tweet.Status = STATUS_TYPE.IDLE;
        }

        /// <summary>
        /// A post needs text, images or a video before it leaves edit mode and is saved.
        /// </summary>
        private void BtnConfirmTweet_Click(object sender, RoutedEventArgs e)
        {
            if (IsTweetRunning)
            {
                System.Windows.MessageBox.Show("このアクションは、自動ツイートの実行中は実行できません。", "Twitter Auto");
                return;
            }

            TweetModel tweet = ((sender as System.Windows.Controls.Button).Parent as StackPanel).DataContext as TweetModel;
            if (string.IsNullOrEmpty(tweet.Text) && string.IsNullOrEmpty(tweet.Images) && string.IsNullOrEmpty(tweet.Video))
            {
                System.Windows.MessageBox.Show("テキスト、画像、またはビデオを入力してください。", "Twitter Auto");
                return;
            }
            tweet.IsEditing = false;

            new Thread(() =>
            {
                if (SQL.CheckTweetExist(tweet, AccountModel)) SQL.UpdateTweet(tweet, AccountModel);
                else SQL.InsertTweet(tweet, AccountModel);
            }).Start();
        }

        /// <summary>
        /// Uses the same remove-then-renumber steps as deleting a schedule, shifting Number down by
        /// one for every post after the removed one.
        /// </summary>
        private void BtnDeleteTweet_Click(object sender, RoutedEventArgs e)
        {
            if (IsTweetRunning)
            {
                System.Windows.MessageBox.Show("このアクションは、自動ツイートの実行中は実行できません。", "Twitter Auto");
                return;
            }

            TweetModel tweet = ((sender as System.Windows.Controls.Button).Parent as StackPanel).DataContext as TweetModel;
            TweetsList.Remove(tweet);

            new Thread(() =>
            {
                if (SQL.CheckTweetExist(tweet, AccountModel)) SQL.DeleteTweet(tweet, AccountModel);

                for (int i = tweet.Number - 1; i < TweetsList.Count; i++)
                {
                    Dispatcher.Invoke(() => TweetsList[i].Number--);
                }
            }).Start();
        }

        /// <summary>
        /// After a confirmation, copies the clicked post's text to every post currently in edit
        /// mode, the clicked post included. Confirmed posts are left unchanged, and nothing is
        /// saved until those posts are confirmed.
        /// </summary>
        private void BtnCopyCaption_Click(object sender, RoutedEventArgs e)
        {
            if (IsTweetRunning)
            {
                System.Windows.MessageBox.Show("このアクションは、自動ツイートの実行中は実行できません。", "Twitter Auto");
                return;
            }

            if (System.Windows.MessageBox.Show("この投稿本文が全ての投稿に一括反映されます。よろしいですか？", "Twitter Auto", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            string caption = ((sender as System.Windows.Controls.Button).DataContext as TweetModel).Text;
            foreach (var tweet in TweetsList.Where(p => p.IsEditing == true))
            {
                tweet.Text = caption;
            }
        }

        /// <summary>
        /// The replace warning appears only when posts already exist, and No is the default button.
        /// The import then runs on a background thread.
        /// </summary>
        private void BtnImportTweets_Click(object sender, RoutedEventArgs e)
        {
            if (TweetsList.Count > 0 && System.Windows.MessageBox.Show("現在のツイートのリストは削除されます。 続けますか？", "Twitter Auto", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog()
            {
                Filter = "CSV ファイル（* .csv）|*.csv",
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            string filePath = dialog.FileName;
            new Thread(() => ImportTweets(filePath)).Start();
        }

        private void BtnExportTweets_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog()
            {
                Filter = "CSV ファイル（* .csv）|*.csv",
                FileName = "TwitterAuto",
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            string filePath = dialog.FileName;
            new Thread(() => ExportTweets(filePath)).Start();
        }

        /// <summary>
        /// The shuffle, loop and repost checkboxes each save the whole config at once on a
        /// background thread.
        /// </summary>
        private void ChbTweetShuff_Click(object sender, RoutedEventArgs e)
        {
            TweetConfig.Shuff = ChbTweetShuff.IsChecked == true;
            new Thread(() =>
            {
                if (SQL.CheckTweetConfigExist(AccountModel)) SQL.UpdateTweetConfig(TweetConfig, AccountModel);
                else SQL.InsertTweetConfig(TweetConfig, AccountModel);
            }).Start();
        }

        private void ChbTweetLoop_Click(object sender, RoutedEventArgs e)
        {
            TweetConfig.Loop = ChbTweetLoop.IsChecked == true;
            new Thread(() =>
            {
                if (SQL.CheckTweetConfigExist(AccountModel)) SQL.UpdateTweetConfig(TweetConfig, AccountModel);
                else SQL.InsertTweetConfig(TweetConfig, AccountModel);
            }).Start();
        }

        private void ChbTweetRT_Click(object sender, RoutedEventArgs e)
        {
            TweetConfig.Retweet = ChbTweetRT.IsChecked == true;
            new Thread(() =>
            {
                if (SQL.CheckTweetConfigExist(AccountModel)) SQL.UpdateTweetConfig(TweetConfig, AccountModel);
                else SQL.InsertTweetConfig(TweetConfig, AccountModel);
            }).Start();

            // Turning reposting off stops the repost timer and clears the pending repost list. It
            // also refreshes the running UI with the current state, so only the tab header's
            // marker changes.
            if (TweetConfig.Retweet == false)
            {
                TweetRTTimer.Stop();
                UpdateUIByTweetRunning(IsTweetRunning);
                TweetRTInfoList.Clear();
            }
        }

        /// <summary>
        /// Puts every post into edit mode and resets its status. Unlike the single-post actions,
        /// this one does not check whether a run is active.
        /// </summary>
        private void BtnEditTweets_Click(object sender, RoutedEventArgs e)
        {
            foreach (TweetModel tweet in TweetsList)
            {
                tweet.IsEditing = true;
                tweet.Status = STATUS_TYPE.IDLE;
            }
        }

        /// <summary>
        /// Confirms and saves every post on one background thread. Posts with no text, images or
        /// video stay in edit mode and are not saved.
        /// </summary>
        private void BtnConfirmTweets_Click(object sender, RoutedEventArgs e)
        {
            new Thread(() =>
            {
                foreach (TweetModel tweet in Dispatcher.Invoke(() => TweetsList.ToList()))
                {
                    if (string.IsNullOrEmpty(tweet.Text) && string.IsNullOrEmpty(tweet.Images) && string.IsNullOrEmpty(tweet.Video))
                        continue;

                    Dispatcher.Invoke(() => tweet.IsEditing = false);

                    if (SQL.CheckTweetExist(tweet, AccountModel))
                        SQL.UpdateTweet(tweet, AccountModel);
                    else
                        SQL.InsertTweet(tweet, AccountModel);
                }
            }).Start();
        }

        /// <summary>
        /// An empty list returns at once with no prompt. Otherwise the UI list is cleared first and
        /// the stored rows are deleted on a background thread.
        /// </summary>
        private void BtnDeleteTweets_Click(object sender, RoutedEventArgs e)
        {
            if (TweetsList.Count == 0 || System.Windows.MessageBox.Show("現在設定しているツイートが全て削除されます。よろしいですか？", "Twitter Auto", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            TweetsList.Clear();
            new Thread(() => SQL.DeleteAllTweets(AccountModel)).Start();
        }

        /// <summary>
        /// Images and a video are mutually exclusive on a post, so choosing images is refused while
        /// a video is set.
        /// </summary>
        private void BtnSelectTweetImages_Click(object sender, RoutedEventArgs e)
        {
            Grid grid = ((sender as System.Windows.Controls.Button).Parent as Grid);
            TweetModel tweet = grid.DataContext as TweetModel;

            if (!string.IsNullOrEmpty(tweet.Video))
            {
                System.Windows.MessageBox.Show("画像と動画の両方を投稿することはできません。");
                return;
            }

            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog()
            {
                Filter = $"Image files ({string.Join("; ", EXTENSION.IMAGE)}) |{string.Join("; ", EXTENSION.IMAGE)}",
                Multiselect = true,
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Images are stored as one string of paths separated by new lines. The new files
                // are appended and the total is capped at four: with 3 existing and 2 chosen, the
                // count of 5 triggers the warning and the last chosen file is dropped.
                List<string> imageList = tweet.Images.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
                imageList.AddRange(dialog.FileNames);
                if (imageList.Count > 4)
                {
                    System.Windows.MessageBox.Show("アップロードできる画像は4つまでです。");
                    imageList.RemoveRange(4, imageList.Count - 4);
                }
                tweet.Images = string.Join(Environment.NewLine, imageList);
            }
        }

        /// <summary>
        /// The chosen video or GIF replaces any earlier one, and the choice is refused while images
        /// are set.
        /// </summary>
        private void BtnSelectTweetVideo_Click(object sender, RoutedEventArgs e)
        {
            Grid grid = ((sender as System.Windows.Controls.Button).Parent as Grid);
            TweetModel tweet = grid.DataContext as TweetModel;

            if (!string.IsNullOrEmpty(tweet.Images))
            {
                System.Windows.MessageBox.Show("画像と動画の両方を投稿することはできません。");
                return;
            }

            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog()
            {
                Filter = $"Video files ({string.Join("; ", EXTENSION.VIDEO)}) | {string.Join("; ", EXTENSION.VIDEO)} | Gif files ({string.Join("; ", EXTENSION.GIF)}) | {string.Join("; ", EXTENSION.GIF)}",
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tweet.Video = dialog.FileName;
            }
        }

        /// <summary>
        /// Typing into the images box is blocked while the post has a video.
        /// </summary>
        private void TweetImages_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            System.Windows.Controls.TextBox textBox = (sender as System.Windows.Controls.TextBox);
            TweetModel tweet = textBox.DataContext as TweetModel;

            if (!string.IsNullOrEmpty(tweet.Video)) e.Handled = true;
        }

        /// <summary>
        /// Also blocks keys that raise no text input, such as Backspace and Delete, so the images
        /// box cannot be changed at all while a video is set.
        /// </summary>
        private void TweetImages_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            System.Windows.Controls.TextBox textBox = (sender as System.Windows.Controls.TextBox);
            TweetModel tweet = textBox.DataContext as TweetModel;

            if (!string.IsNullOrEmpty(tweet.Video)) e.Handled = true;
        }

        /// <summary>
        /// Typing into the video box is blocked while the post has images.
        /// </summary>
        private void TweetVideo_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            System.Windows.Controls.TextBox textBox = (sender as System.Windows.Controls.TextBox);
            TweetModel tweet = textBox.DataContext as TweetModel;

            if (!string.IsNullOrEmpty(tweet.Images)) e.Handled = true;
        }

        /// <summary>
        /// Flips the running state before any checks. A failed check jumps to StopRunning, which
        /// returns the UI to idle, and CancelProcess is set whenever the new state is stopped.
        /// </summary>
        private void BtnRunTweet_Click(object sender, RoutedEventArgs e)
        {
            UpdateUIByTweetRunning(!IsTweetRunning);
            Twitter.CancelProcess = !IsTweetRunning;

            if (IsTweetRunning)
            {
                // A run needs at least one confirmed post, a signed-in account and settings that
                // pass validation and have been saved.
                if (TweetsList.Where(t => t.IsEditing == false).Count() == 0)
                {
                    System.Windows.MessageBox.Show("ツイートリストは空です。");
                    goto StopRunning;
                }
                if (!Twitter.AccountInfor.IsAuthenticated)
                {
                    System.Windows.MessageBox.Show("Twitterアカウントにログインしてください。");
                    goto StopRunning;
                }
                if (!SaveTweetScheduleSettings(out string error))
                {
                    System.Windows.MessageBox.Show(error);
                    goto StopRunning;
                }

                // A new run starts unpaused with an empty repost list; the list is cleared under
                // TweetRTInfoObject.
                IsTweetPausing = false;
                lock (TweetRTInfoObject)
                {
                    TweetRTInfoList.Clear();
                }
            }

            // A 100 ms interval makes the first tick come almost at once after start. Stopping
            // disables the timer with the same assignment.
            TweetTimer.Interval = 100;
            TweetTimer.Enabled = IsTweetRunning;
            return;

        StopRunning:
            UpdateUIByTweetRunning(false);
        }

        /// <summary>
        /// Success means the reply call returned a non-empty result. The second argument is always
        /// passed empty, and the error text comes back through out.
        /// </summary>
        private bool ReplyTweet(string status, string owner, string tweetId, out string error)
        {
            var result = TwitterV2.ReplyTweet(status, "", tweetId, out error);
            return string.IsNullOrEmpty(result) == false;
        }

        #endregion

        #region Unfollow

        /// <summary>
        /// Attaches the timer tick and the shared login, logout, profile and friend-update
        /// handlers. Each call adds them again, so a second call would make each event run its
        /// handler twice.
        /// </summary>
        private void InitUnfollow()
        {
            UnfollowTimer.Elapsed += UnfollowTimer_Elapsed;
            UCCustomUnfollow.BtnLogin.Click += BtnLogin_Click;
            UCCustomUnfollow.BtnLogout.Click += BtnLogout_Click;
            UCCustomUnfollow.ImgProfile.MouseLeftButtonUp += ImgProfile_MouseLeftButtonUp;
            UCCustomUnfollow.BtnUpdateFriend.Click += BtnUpdateFriend_Click;
        }

        /// <summary>
        /// Each tick performs at most one unfollow, then restarts UnfollowTimer with the next delay
        /// or stops the run. A tick that arrives after the run has been turned off goes straight to
        /// StopRunning.
        /// </summary>
        private void UnfollowTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (IsUnfollowRunning)
            {
                DateTime now = DateTime.Now;
                if (REG.Settings.PauseInDuration)
                {
                    // Times are compared as minutes since midnight. With a pause from 22:30 to
                    // 06:00, start is 1350 and end is 360; because end is less than start the
                    // window wraps past midnight, so 23:00 (1380) and 05:00 (300) both pause.
                    int start = REG.Settings.PauseBeginHour * 60 + REG.Settings.PauseBeginMinute;
                    int end = REG.Settings.PauseEndHour * 60 + REG.Settings.PauseEndMinute;
                    int cur = now.Hour * 60 + now.Minute;
                    if (end >= start)
                    {
                        if (cur >= start && cur <= end)
                        {
                            // The pause message is logged only on the tick that enters the window.
                            // Later ticks in the window only reschedule.
                            if (IsUnfollowPausing) goto WaitingUntilNextProcess;
                            AddUnfollowLog(string.Format("{0:D2}:{1:D2}～{2:D2}:{3:D2}は動作を停止します", REG.Settings.PauseBeginHour, REG.Settings.PauseBeginMinute, REG.Settings.PauseEndHour, REG.Settings.PauseEndMinute));
                            IsUnfollowPausing = true;
                            goto WaitingUntilNextProcess;
                        }
                    }
                    else
                    {
                        if (cur >= start || cur <= end)
                        {
                            if (IsUnfollowPausing) goto WaitingUntilNextProcess;
                            AddUnfollowLog(string.Format("{0:D2}:{1:D2}～{2:D2}:{3:D2}は動作を停止します", REG.Settings.PauseBeginHour, REG.Settings.PauseBeginMinute, REG.Settings.PauseEndHour, REG.Settings.PauseEndMinute));
                            IsUnfollowPausing = true;
                            goto WaitingUntilNextProcess;
                        }
                    }
                }
                // Reached only outside the window, or when pausing is off, so the pause message
                // will be logged again the next time the window is entered.
                IsUnfollowPausing = false;

                if (UnfollowIdsList.Count == 0)
                {
                    // With oldest-first sorting, the full following list is fetched with -1,
                    // reversed and trimmed to Limit. Otherwise only Limit ids are fetched. A
                    // failed fetch stops the run.
                    if (UnfollowConfig.SortOldest)
                    {
                        List<string> ids = new List<string>();
                        if (!GetFollowingIdsList(ref ids, -1)) goto StopRunning;
                        ids.Reverse();
                        UnfollowIdsList.AddRange(ids.GetRange(0, Math.Min(ids.Count, UnfollowConfig.Limit)));
                    }
                    else if (!GetFollowingIdsList(ref UnfollowIdsList, UnfollowConfig.Limit)) goto StopRunning;
                    
                    // An empty fetch is logged and treated as a finished batch, so the loop
                    // setting decides whether to wait and try again.
                    if (UnfollowIdsList.Count == 0)
                    {
                        AddUnfollowLog("フォローがいません");
                        goto DelayNextProcess;
                    }
                }

                // The id is removed before the unfollow call, so a failed id is not retried in
                // this batch.
                string id = UnfollowIdsList.First();
                UnfollowIdsList.RemoveAt(0);

                if (TwitterV2.UnfollowUser(id, out string log))
                {
                    AddUnfollowLog($"[{id}] 成功したアンフォロー");
                    UnfollowCount++;
                    AddUnfollowLog(string.Format("{0}件中{1}件のアンフォロー完了", UnfollowConfig.Limit, UnfollowCount));
                }
                else
                {
                    // A failed unfollow adds to the log only when CheckTwitterKeyLimited reports a
                    // limit message.
                    if (CheckTwitterKeyLimited(out string limitLog)) AddUnfollowLog(limitLog);
                }

            DelayNextProcess:
                if (!IsUnfollowRunning) goto StopRunning;

                // An emptied batch ends the run unless looping is on. Looping resets the counter
                // and waits LoopDelay minutes, for example 7 × 60 × 1000 = 420000 ms. Between
                // unfollows the delay is given in seconds.
                if (UnfollowIdsList.Count == 0)
                {
                    if (!UnfollowConfig.Loop) goto StopRunning;

                    UnfollowCount = 0;
                    UnfollowTimer.Interval = Utilities.Random(UnfollowConfig.LoopDelayMin, UnfollowConfig.LoopDelayMax) * 60 * 1000;
                }
                else UnfollowTimer.Interval = Utilities.Random(UnfollowConfig.IntervalMin, UnfollowConfig.IntervalMax) * 1000;

                UnfollowTimer.Start();
                return;

            // While paused, the timer keeps ticking at the normal unfollow interval so it can see
            // when the window ends. If the run was stopped meanwhile, control falls through to
            // StopRunning.
            WaitingUntilNextProcess:
                if (IsUnfollowRunning)
                {
                    UnfollowTimer.Interval = Utilities.Random(UnfollowConfig.IntervalMin, UnfollowConfig.IntervalMax) * 1000;
                    UnfollowTimer.Start();
                    return;
                }
            }

        StopRunning:
            UpdateUIByUnfollowRunning(false);
        }

        #endregion
    }
}
