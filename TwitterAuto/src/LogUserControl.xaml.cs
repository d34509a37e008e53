/*
 * Keeps a newest-first activity log capped at MAX_LOG entries, and an optional ad banner that
 * opens its link on click. The list is attached to the ListView on Loaded, so entries added
 * earlier are kept in the collection and appear once the control loads. AddLog is dispatched and
 * locked on the UI thread, so several worker threads can log at once.
 */
using MLib;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace TwitterAuto
{
    /// <summary>
    /// Interaction logic for LogUserControl.xaml
    /// </summary>
    public partial class LogUserControl : UserControl
    {
        //====================================================================================================
        // 定数
        //====================================================================================================
        const int MAX_LOG = 2000;

        //====================================================================================================
        // プロパティ
        //====================================================================================================
        ObservableCollection<LogModel> LogsList = new ObservableCollection<LogModel>();
        /// <summary>
        /// Serialises AddLog calls from different threads and the clear button, so an insert and
        /// its trimming are never interleaved.
        /// </summary>
        object LogObject = new object();

        //====================================================================================================
        // 初期化
        //====================================================================================================
        void Initialize()
        {
            // list
            Dispatcher.Invoke(() =>
            {
                LsvLogsList.ItemsSource = LogsList;
            });
        }
        public void AddLog(string history)
        {
            Dispatcher.Invoke(() =>
            {
                lock (LogObject)
                {
                    // New entries go to the top. At 2000 entries, one insert makes 2001 and the
                    // loop then removes the last, oldest item.
                    LogsList.Insert(0, new LogModel() { Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Content = history });
                    while (LogsList.Count > MAX_LOG)
                    {
                        LogsList.RemoveAt(LogsList.Count - 1);
                    }
                }
            });
        }
        public void UpdateAds(LLib.LICENSE_STATUS license, string banner, string url)
        {
            // ads
            if (license != LLib.LICENSE_STATUS.ACTIVATED && !string.IsNullOrEmpty(banner))
            {
                Dispatcher.Invoke(() =>
                {
                    ImgBanner.Source = new BitmapImage(new Uri(banner));
                    // Tag carries the click target for ImgBanner_MouseLeftButtonUp.
                    ImgBanner.Tag = url;
                    ImgBanner.Visibility = Visibility.Visible;
                });
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    ImgBanner.Visibility = Visibility.Collapsed;
                });
            }
        }

        //====================================================================================================
        // コンストラクタ
        //====================================================================================================
        public LogUserControl()
        {
            InitializeComponent();
        }

        //====================================================================================================
        // イベント
        //====================================================================================================
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Initialize();
        }
        private void BtnClearLog_Click(object sender, RoutedEventArgs e)
        {
            lock (LogObject)
            {
                LogsList.Clear();
            }
        }
        private void ImgBanner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ImgBanner.Tag != null && ImgBanner.Tag is string)
            {
                try
                {
                    // The URL is opened with the system's default handler, and any failure to
                    // start it is swallowed.
                    Process.Start(ImgBanner.Tag as string);
                }
                catch { }
            }
        }
    }
}
