/*
 * Keeps an editable, numbered table of posts and raises events so the hosting window can store or
 * schedule them. TweetsList is the single shared state, and InitUI must bind it to the ListView
 * before rows appear. Toolbar and per-row buttons add, edit, confirm and delete rows. CSV import
 * and export run on worker threads, and any change to the bound collection or a row's editing flag
 * is passed back through Dispatcher.Invoke. Each row holds either up to four image paths,
 * separated by newlines, or one video/GIF path, never both. Number is kept equal to the row's
 * 1-based position.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.IO;
using Utilities = ULib.Utilities;
using MLib;
using TLib;
using SLib;
using TLGLib;
using CSVLib;
using Path = System.IO.Path;
using System.Linq;
using System.Text;
using MessageBox = System.Windows.MessageBox;
using static ULib.Utilities;
using static ULib.LOG;

namespace TwitterAuto
{
    /// <summary>
    /// TweetsTable.xaml の相互作用ロジック
    /// </summary>
    public partial class TweetsTable : UserControl
    {
        #region TweetsList

        /// <summary>
        /// Bound as the ListView's ItemsSource in InitUI. Each item's Number is its 1-based
        /// position, and adding and deleting rows both keep that true.
        /// </summary>
        public ObservableCollection<TweetModel> TweetsList = new ObservableCollection<TweetModel>();
        public List<TweetModel> IdleTweetsList = new List<TweetModel>();

        #endregion

        #region Event

        /// <summary>
        /// Raised with a row once it is confirmed: on the UI thread for a single row, or on a
        /// worker thread for the bulk confirm.
        /// </summary>
        public event EventHandler<TweetModel> TweetUpdated;
        /// <summary>
        /// Raised only after the row is removed and the rows below it are renumbered.
        /// </summary>
        public event EventHandler<TweetModel> TweetDeleted;
        /// <summary>
        /// Raised on the import worker thread, even when no rows were added.
        /// </summary>
        public event EventHandler TweetsImported;
        public event EventHandler TweetsDeleted;

        #endregion

        #region Public

        /// <summary>
        /// Goes through the Dispatcher, so it may be called from any thread.
        /// </summary>
        public void InitUI()
        {
            Dispatcher.Invoke(() =>
            {
                LsvTweetsList.ItemsSource = TweetsList;
            });
        }

        /// <summary>
        /// While running, the start button turns into a red stop button, the progress bar spins,
        /// and the editing buttons and the list are disabled. The media-add and export buttons are
        /// left as they are.
        /// </summary>
        public void UpdateUIByRunning(bool isRunning)
        {
            Dispatcher.Invoke(() =>
            {
                BtnRunTweet.Content = isRunning ? "◼ 停止" : "▶ スタート";
                BtnRunTweet.Foreground = isRunning ? Brushes.Red : Brushes.LimeGreen;
                PgbTweetProcess.IsIndeterminate = isRunning;
                BtnAddTweet.IsEnabled = !isRunning;
                BtnImportTweets.IsEnabled = !isRunning;
                BtnEditTweets.IsEnabled = !isRunning;
                BtnConfirmTweets.IsEnabled = !isRunning;
                BtnDeleteTweets.IsEnabled = !isRunning;
                LsvTweetsList.IsEnabled = !isRunning;
            });
        }

        #endregion

        #region Private

        /// <summary>
        /// Runs on the worker thread started by BtnImportTweets_Click, so only the collection
        /// changes are sent to the UI thread. A file that cannot be read is reported and changes
        /// nothing.
        /// </summary>
        private void ImportTweets(string filePath)
        {
            List<string[]> rows;
            try
            {
                rows = CSV.ReadFromFile(filePath, true, "UTF-8");
            }
            catch (Exception e)
            {
                MessageBox.Show("データのインポートに失敗しました - " + e.Message);
                AppendLog("Failed to import data - " + e.Message);
                return;
            }
            Dispatcher.Invoke(() =>
            {
                // Clearing first makes imported rows number from 1 again.
                TweetsList.Clear();
            });
            foreach (var row in rows)
            {
                // Rows with fewer than three fields are skipped, and fields after the third are
                // ignored. Column order is text, images, video, the same order ExportTweets
                // writes.
                if (row.Length >= 3)
                {
                    var text = row[0];
                    var images = row[1];
                    var video = row[2];
                    // A row whose three fields are all empty adds nothing and uses up no number.
                    // Otherwise Number is Count + 1 at that moment, so after two rows the next one
                    // gets 3.
                    if (!string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(images) || !string.IsNullOrEmpty(video))
                    {
                        var tweet = new TweetModel
                        {
                            Number = TweetsList.Count + 1,
                            Text = text,
                            Images = images,
                            Video = video,
                        };
                        Dispatcher.Invoke(() =>
                        {
                            TweetsList.Add(tweet);
                        });
                    }
                }
            }
            TweetsImported?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Writes a header line, then one comma-joined line per row with each field passed through
        /// ToCsvValue, in the column order ImportTweets reads. A write failure is shown in a
        /// message box and logged.
        /// </summary>
        private void ExportTweets(string filePath)
        {
            var lines = new List<string>
            {
                "テキスト,画像,ビデオ/GIF"
            };
            foreach (var tweet in Dispatcher.Invoke(() => TweetsList.ToList()))
            {
                var line = new List<string>();
                line.Add(tweet.Text.ToCsvValue());
                line.Add(tweet.Images.ToCsvValue());
                line.Add(tweet.Video.ToCsvValue());
                lines.Add(string.Join(",", line));
            }
            try
            {
                File.WriteAllLines(filePath, lines, Encoding.UTF8);
            }
            catch (Exception e)
            {
                MessageBox.Show("データのエクスポートに失敗しました - " + e.Message);
                AppendLog("Failed to export data - " + e.Message);
            }
        }

        #endregion

        #region Event handler

        #region Base

        public TweetsTable()
        {
            InitializeComponent();
        }

        #endregion

        #region ButtonCsv

        /// <summary>
        /// Each selected file becomes its own new row in editing state. The lookup key is "*" plus
        /// the lowercased extension, so "clip.MP4" becomes "*.mp4". Files in none of the image,
        /// video or GIF lists are skipped silently.
        /// </summary>
        private void BtnAddTweets_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Twitter Auto",
                Filter = "Media files (" + string.Join("; ", EXTENSION.MEDIA) + ") | " + string.Join("; ", EXTENSION.MEDIA),
                Multiselect = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                foreach (string filePath in dialog.FileNames)
                {
                    var extension = "*" + Path.GetExtension(filePath).ToLower();
                    if (EXTENSION.IMAGE.Contains(extension))
                    {
                        TweetsList.Add(new TweetModel
                        {
                            Number = TweetsList.Count + 1,
                            Images = filePath,
                            IsEditing = true
                        });
                    }
                    else if (EXTENSION.VIDEO.Contains(extension) || EXTENSION.GIF.Contains(extension))
                    {
                        TweetsList.Add(new TweetModel
                        {
                            Number = TweetsList.Count + 1,
                            Video = filePath,
                            IsEditing = true
                        });
                    }
                }
            }
        }

        #endregion

        #region ButtonAdd

        /// <summary>
        /// Appends a blank row in editing state with IDLE status, numbered one past the current
        /// count.
        /// </summary>
        private void BtnAddTweet_Click(object sender, RoutedEventArgs e)
        {
            TweetsList.Add(
                new TweetModel
                {
                    Number = TweetsList.Count + 1,
                    Status = STATUS_TYPE.IDLE,
                    IsEditing = true
                });
        }

        #endregion

        #region ButtonImport

        /// <summary>
        /// A non-empty table is replaced only if the user answers Yes; the default button is No.
        /// The CSV is then read on a new thread.
        /// </summary>
        private void BtnImportTweets_Click(object sender, RoutedEventArgs e)
        {
            if (TweetsList.Count > 0)
            {
                if (MessageBox.Show("現在のツイートのリストは削除されます。 続けますか？", "Twitter Auto", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "CSV ファイル（* .csv）|*.csv"
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            var path = dialog.FileName;
            new Thread(() =>
            {
                ImportTweets(path);
            }).Start();
        }

        #endregion

        #region ButtonExport

        /// <summary>
        /// The file is written on a new thread after the path is chosen.
        /// </summary>
        private void BtnExportTweets_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "CSV ファイル（* .csv）|*.csv",
                FileName = "TwitterAuto"
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            var path = dialog.FileName;
            new Thread(() =>
            {
                ExportTweets(path);
            }).Start();
        }

        #endregion

        #region ButtonEdit

        /// <summary>
        /// Puts every row back into editing and resets its status to IDLE, which unlocks its bound
        /// fields.
        /// </summary>
        private void BtnEditTweets_Click(object sender, RoutedEventArgs e)
        {
            foreach (var tweet in TweetsList)
            {
                tweet.IsEditing = true;
                tweet.Status = STATUS_TYPE.IDLE;
            }
        }

        #endregion

        #region ButtonConfirm

        /// <summary>
        /// Locks each row that has any text, image or video and raises TweetUpdated for it, all on
        /// a worker thread. Rows empty in all three stay editable and are not reported. IsEditing
        /// is set through the Dispatcher because it is bound to the row's controls.
        /// </summary>
        private void BtnConfirmTweets_Click(object sender, RoutedEventArgs e)
        {
            new Thread(() =>
            {
                foreach (var tweet in Dispatcher.Invoke(() => TweetsList.ToList()))
                {
                    if (!string.IsNullOrEmpty(tweet.Text) || !string.IsNullOrEmpty(tweet.Images) || !string.IsNullOrEmpty(tweet.Video))
                    {
                        Dispatcher.Invoke(() =>
                        {
                            tweet.IsEditing = false;
                        });
                        TweetUpdated?.Invoke(this, tweet);
                    }
                }
            }).Start();
        }

        #endregion

        #region ButtonDelete

        private void BtnDeleteTweets_Click(object sender, RoutedEventArgs e)
        {
            // Short-circuits: an empty table returns without asking. Otherwise the table is
            // cleared only on Yes.
            if (TweetsList.Count == 0 || MessageBox.Show("現在設定しているツイートが全て削除されます。よろしいですか？", "Twitter Auto", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            TweetsList.Clear();
            TweetsDeleted?.Invoke(this, new EventArgs());
        }

        #endregion

        #region TweetImages

        /// <summary>
        /// Blocks typing into the images box while the row has a video, which keeps images and
        /// video exclusive.
        /// </summary>
        private void TweetImages_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var control = sender as Control;
            var model = control.DataContext as TweetModel;
            if (!string.IsNullOrEmpty(model.Video))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Also swallows keys that produce no text input, such as Backspace, Delete and Enter.
        /// While a video is set, the images box cannot be changed from the keyboard at all.
        /// </summary>
        private void TweetImages_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var control = sender as Control;
            var model = control.DataContext as TweetModel;
            if (!string.IsNullOrEmpty(model.Video))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Appends the picked files to the row's existing images, but refuses while a video is set.
        /// The row comes from the DataContext of the button's parent Grid in the row template.
        /// </summary>
        private void BtnSelectTweetImages_Click(object sender, RoutedEventArgs e)
        {
            var tweet = ((sender as Button).Parent as Grid).DataContext as TweetModel;
            if (!string.IsNullOrEmpty(tweet.Video))
            {
                MessageBox.Show("画像と動画の両方を投稿することはできません。");
                return;
            }
            var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "Image files (" + string.Join("; ", EXTENSION.IMAGE) + ") |" + string.Join("; ", EXTENSION.IMAGE),
                Multiselect = true
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Images live in one string with paths separated by Environment.NewLine. Empty
                // entries are dropped before counting.
                var images = tweet.Images.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
                images.AddRange(dialog.FileNames);
                // Keeps the first four entries. For example, 3 existing plus 2 picked makes 5: the
                // message is shown, and the 3 existing paths and the first picked path remain.
                if (images.Count > 4)
                {
                    MessageBox.Show("アップロードできる画像は4つまでです。");
                    images.RemoveRange(4, images.Count - 4);
                }
                tweet.Images = string.Join(Environment.NewLine, images);
            }
        }

        #endregion

        #region TweetVideo

        /// <summary>
        /// Blocks typed text while images are present. Unlike the images box, key presses are not
        /// intercepted here.
        /// </summary>
        private void TweetVideo_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var control = sender as Control;
            var model = control.DataContext as TweetModel;
            if (!string.IsNullOrEmpty(model.Images))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Refuses while images are set. A single chosen file replaces any existing video path, and
        /// the filter lists video and GIF as separate choices.
        /// </summary>
        private void BtnSelectTweetVideo_Click(object sender, RoutedEventArgs e)
        {
            var tweet = ((sender as Button).Parent as Grid).DataContext as TweetModel;
            if (!string.IsNullOrEmpty(tweet.Images))
            {
                MessageBox.Show("画像と動画の両方を投稿することはできません。");
                return;
            }
            var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "Video files (" + string.Join("; ", EXTENSION.VIDEO) + ") | " + string.Join("; ", EXTENSION.VIDEO) + " | Gif files (" + string.Join("; ", EXTENSION.GIF) + ") | " + string.Join("; ", EXTENSION.GIF)
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tweet.Video = dialog.FileName;
            }
        }

        #endregion

        #region BtnControl

        private void BtnEditTweet_Click(object sender, RoutedEventArgs e)
        {
            // The row's action buttons sit in a StackPanel whose DataContext is that row's
            // TweetModel.
            var tweet = ((sender as Button).Parent as StackPanel).DataContext as TweetModel;
            tweet.IsEditing = true;
            tweet.Status = STATUS_TYPE.IDLE;
        }

        private void BtnConfirmTweet_Click(object sender, RoutedEventArgs e)
        {
            var tweet = ((sender as Button).Parent as StackPanel).DataContext as TweetModel;
            // A row with no text, images or video cannot be confirmed and stays editable.
            if (string.IsNullOrEmpty(tweet.Text) && string.IsNullOrEmpty(tweet.Images) && string.IsNullOrEmpty(tweet.Video))
            {
                MessageBox.Show("テキスト、画像、またはビデオを入力してください。");
                return;
            }
            tweet.IsEditing = false;
            TweetUpdated?.Invoke(this, tweet);
        }

        private void BtnDeleteTweet_Click(object sender, RoutedEventArgs e)
        {
            var tweet = ((sender as Button).Parent as StackPanel).DataContext as TweetModel;
            TweetsList.Remove(tweet);
            // The removed row had Number n at index n-1, and Remove shifts every later row down to
            // start at index n-1. For example, deleting row 2 of 4 moves rows 3 and 4 to indices 1
            // and 2, and they become 2 and 3.
            for (var i = tweet.Number - 1; i < TweetsList.Count; i++)
            {
                TweetsList[i].Number--;
            }
            TweetDeleted?.Invoke(this, tweet);
        }

        #endregion

        #region ButtonCopyCaption

        private void BtnCopyCaption_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("この投稿本文が全ての投稿に一括反映されます。よろしいですか？", "Twitter Auto", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The button lives in the row template, so its DataContext is the source row. Its text
            // is copied to every row still in editing, itself included, while locked rows keep
            // their text.
            var caption = ((sender as Control).DataContext as TweetModel).Text;
            foreach (var tweet in TweetsList.Where(p => p.IsEditing))
            {
                tweet.Text = caption;
            }
        }

        #endregion

        #endregion
    }
}
