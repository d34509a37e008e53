/*
 * Manages the editable list of reply texts shown in a list view, with rows that switch between
 * edit and display mode through IsEditing. Changes are reported through events rather than stored
 * here: ReplyUpdated on confirm, ReplyDeleted and RepliesDeleted on removal, RepliesImported after
 * a CSV load. Rows are numbered from 1 in list order, and deletion renumbers the rows that follow.
 * File import, export, confirm-all and renumbering run on new threads and go through the
 * Dispatcher for any change to the bound collection, so several events are raised off the UI
 * thread.
 */
using ULib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CSVLib;
using MLib;
using System.Text;

namespace TwitterAuto
{
    /// <summary>
    /// Interaction logic for ReplyTable.xaml
    /// </summary>
    public partial class ReplyTable : UserControl
    {
        public event EventHandler<ReplyModel> ReplyUpdated;
        public event EventHandler<ReplyModel> ReplyDeleted;
        public event EventHandler RepliesImported;
        public event EventHandler RepliesDeleted;

        /// <summary>
        /// Bound to LsvList by InitUI; Number on each item is expected to equal its index plus one.
        /// </summary>
        public ObservableCollection<ReplyModel> RepliesList = new ObservableCollection<ReplyModel>();
        public List<ReplyModel> IdleRepliesList = new List<ReplyModel>();

        public ReplyTable()
        {
            InitializeComponent();
        }

        public void InitUI()
        {
            this.Dispatcher.Invoke(() =>
            {
                LsvList.ItemsSource = RepliesList;
            });
        }

        /// <summary>
        /// Export is left enabled while running, since it only reads the list.
        /// </summary>
        public void UpdateUIByRunning(bool isRunning)
        {
            this.Dispatcher.Invoke(() =>
            {
                BtnAdd.IsEnabled = !isRunning;
                BtnImport.IsEnabled = !isRunning;
                BtnEditAll.IsEnabled = !isRunning;
                BtnConfirmAll.IsEnabled = !isRunning;
                BtnDeleteAll.IsEnabled = !isRunning;
                LsvList.IsEnabled = !isRunning;
            });
        }

        /// <summary>
        /// New rows start in edit mode and raise no event until they are confirmed with some text.
        /// </summary>
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            RepliesList.Add(new ReplyModel() { Number = RepliesList.Count + 1, Status = STATUS_TYPE.IDLE, IsEditing = true });
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            if (RepliesList.Count > 0 && MessageBox.Show("現在のコメントのリストは削除されます。 続けますか？", "Twitter Auto", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            var dialog = new System.Windows.Forms.OpenFileDialog() { Filter = "CSV ファイル（* .csv）|*.csv" };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            var filePath = dialog.FileName;

            // The picked file is read on a background thread; ImportReplies marshals every list
            // change back to the UI thread.
            new Thread(() =>
            {
                ImportReplies(filePath);
            }).Start();
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.SaveFileDialog() { Filter = "CSV ファイル（* .csv）|*.csv", FileName = "TwitterAuto" };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            var filePath = dialog.FileName;

            new Thread(() =>
            {
                ExportReplies(filePath);
            }).Start();
        }

        private void BtnEditAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var reply in RepliesList)
            {
                reply.IsEditing = true;
                reply.Status = STATUS_TYPE.IDLE;
            }
        }

        /// <summary>
        /// Runs on a background thread: rows with empty text are skipped and stay in edit mode, and
        /// ReplyUpdated is raised from that thread for each confirmed row.
        /// </summary>
        private void BtnConfirmAll_Click(object sender, RoutedEventArgs e)
        {
            new Thread(() =>
            {
                foreach (var reply in this.Dispatcher.Invoke(() => new List<ReplyModel>(RepliesList)))
                {
                    if (string.IsNullOrEmpty(reply.Text))
                    {
                        continue;
                    }
                    this.Dispatcher.Invoke(() =>
                    {
                        reply.IsEditing = false;
                    });
                    ReplyUpdated?.Invoke(this, reply);
                }
            }).Start();
        }

        private void BtnDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            if (RepliesList.Count == 0 || MessageBox.Show("現在設定しているリプが全て削除されます。よろしいですか？", "Twitter Auto", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            RepliesList.Clear();
            RepliesDeleted?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Editing resets Status to IDLE, just as the edit-all button does.
        /// </summary>
        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            var reply = (sender as Control).DataContext as ReplyModel;
            reply.IsEditing = true;
            reply.Status = STATUS_TYPE.IDLE;
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            var reply = (sender as Control).DataContext as ReplyModel;
            if (string.IsNullOrEmpty(reply.Text))
            {
                MessageBox.Show("テキストは空です。");
                return;
            }
            reply.IsEditing = false;
            ReplyUpdated?.Invoke(this, reply);
        }

        /// <summary>
        /// Renumbering assumes Number equals position. Example: deleting #2 out of four removes
        /// index 1, then the items now at indexes 1 and 2 go from 3 and 4 to 2 and 3.
        /// </summary>
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var reply = (sender as Control).DataContext as ReplyModel;
            RepliesList.Remove(reply);
            new Thread(() =>
            {
                for (var i = reply.Number - 1; i < RepliesList.Count; i++)
                {
                    // Invoke is synchronous, so the captured loop variable still holds the current
                    // index when the decrement runs.
                    this.Dispatcher.Invoke(() =>
                    {
                        RepliesList[i].Number--;
                    });
                }
                // Raised from the background thread, after renumbering is finished.
                ReplyDeleted?.Invoke(this, reply);
            }).Start();
        }

        /// <summary>
        /// Called on a worker thread. A file that cannot be read is reported and changes nothing.
        /// Otherwise the list is cleared, then the first column of each CSV row is added as a
        /// reply, skipping rows with no columns or an empty first cell.
        /// </summary>
        void ImportReplies(string filePath)
        {
            List<string[]> rows;
            try
            {
                rows = CSV.ReadFromFile(filePath, true, "UTF-8");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"データのインポートに失敗しました - {ex.Message}");
                LOG.AppendLog($"Failed to import data - {ex.Message}");
                return;
            }
            this.Dispatcher.Invoke(() =>
            {
                RepliesList.Clear();
            });

            foreach (var row in rows)
            {
                if (row.Length < 1)
                {
                    continue;
                }
                var comment = row[0];
                if (string.IsNullOrEmpty(comment))
                {
                    continue;
                }
                // Reading Count here is consistent, because each earlier Add finished
                // synchronously through Invoke before this row.
                var reply = new ReplyModel
                {
                    Number = RepliesList.Count + 1,
                    Text = comment
                };
                this.Dispatcher.Invoke(() =>
                {
                    RepliesList.Add(reply);
                });
            }

            RepliesImported?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Writes a header line and then one escaped value per reply, as UTF-8. A write failure is
        /// shown to the user and logged rather than thrown.
        /// </summary>
        void ExportReplies(string filePath)
        {
            var csv = new List<string>
            {
                "コメント"
            };

            foreach (var reply in this.Dispatcher.Invoke(() => new List<ReplyModel>(RepliesList)))
            {
                csv.Add(reply.Text.ToCsvValue());
            }

            try
            {
                System.IO.File.WriteAllLines(filePath, csv, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"データのエクスポートに失敗しました - {ex.Message}");
                LOG.AppendLog($"Failed to export data - {ex.Message}");
            }
        }
    }
}
