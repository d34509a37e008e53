/*
 * Hosts the main window: it sizes and scales a layout designed for a 1920-pixel width, runs the
 * custom title bar and hidden Ctrl shortcuts, and launches the updater. It also holds the state
 * for each automated action as fields of this partial class. Each action usually has a config
 * model, a timer, and often a list of ids with a running index. Most task timers fire once, 100 ms
 * after being started. The license, trial, repost-info, account and BD timers use longer or
 * repeating intervals. Two API clients are built when the window is constructed, one of them from
 * the V2 settings.
 */
using MLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TALib;
using TLib;
using ULib;
using Settings = ULib.REG.Settings;

namespace TwitterAuto
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window
	{
		private AutoUnfollowConfigModel AutoUnfollowConfig = new AutoUnfollowConfigModel();
		/// <summary>
		/// AutoReset is false, so each task timer raises Elapsed once, about 100 ms after Start,
		/// and then stays stopped until it is started again; every task timer below follows this
		/// pattern.
		/// </summary>
		private Timer AutoUnfollowTimer = new Timer() { Interval = 100, AutoReset = false };

		private DMFollowerConfigModel DMFollowerConfig = new DMFollowerConfigModel();
		private Timer DMFollowerTimer = new Timer() { Interval = 100, AutoReset = false };
		private List<string> DMFollowerFollowersList = new List<string>();

		private DMNewFollowerConfigModel DMNewFollowerConfig = new DMNewFollowerConfigModel();
		private Timer DMNewFollowerTimer = new Timer() { Interval = 100, AutoReset = false };

		private FollowConfigModel FollowConfig = new FollowConfigModel();
		private Timer FollowTimer = new Timer() { Interval = 100, AutoReset = false };
		private List<string> FollowIdsList = new List<string>();
		/// <summary>
		/// Starts at -1, which is not a valid index into any list.
		/// </summary>
		private int FollowFollowerIndex = -1;

		// ライセンス
		private string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
		private LLib.LICENSE_STATUS LicenseStatus = LLib.LICENSE_STATUS.UNKNOWN;
		/// <summary>
		/// 300000 ms is five minutes, fired once per Start; TrialTimer instead repeats every
		/// second, and TrialServerTimer also fires once after five minutes.
		/// </summary>
		private Timer LicenseTimer = new Timer() { Interval = 300000, AutoReset = false };
		private Timer TrialTimer = new Timer() { Interval = 1000, AutoReset = true };
		private Timer TrialServerTimer = new Timer() { Interval = 300000, AutoReset = false };

		private LikeNewTweetConfigModel LikeNewTweetConfig = new LikeNewTweetConfigModel();
		private Timer LikeNewTweetTimer = new Timer() { Interval = 100, AutoReset = false };
		private List<string> LikeNewTweetIdsList = new List<string>();
		private int LikeNewTweetIndex = -1;

		private LikeConfigModel LikeConfig = new LikeConfigModel();
		private Timer LikeTimer = new Timer() { Interval = 100, AutoReset = false };
		private List<string> LikeIdsList = new List<string>();
		private int LikeIndex = -1;

		/// <summary>
		/// 返信のアイテム情報リスト
		/// </summary>
		private ObservableCollection<ReplyModel> RepliesList = new ObservableCollection<ReplyModel>();
		private List<ReplyModel> IdleRepliesList = new List<ReplyModel>();
		private ReplyConfigModel ReplyConfig = new ReplyConfigModel();
		private Timer ReplyTimer = new Timer() { Interval = 100, AutoReset = false };

		private List<TWEET_DATA> TweetDataList = new List<TWEET_DATA>();

		private RetweetTweetConfigModel RetweetTweetConfig = new RetweetTweetConfigModel();
		private Timer RetweetTweetTimer = new Timer() { Interval = 100, AutoReset = false };
		private int RetweetTweetIndex = -1;

		private RetweetUserConfigModel RetweetUserConfig = new RetweetUserConfigModel();
		private Timer RetweetUserTimer = new Timer() { Interval = 100, AutoReset = false };
		private List<string> RetweetUserIdsList = new List<string>();
		private int RetweetUserIndex = -1;

		// ツイートのアイテム情報リスト
		private ObservableCollection<ScheduleModel> TweetScheduleList = new ObservableCollection<ScheduleModel>();
		private ObservableCollection<TweetModel> TweetsList = new ObservableCollection<TweetModel>();
		private List<TweetModel> IdleTweetsList = new List<TweetModel>();
		private TweetConfigModel TweetConfig = new TweetConfigModel();
		private Timer TweetTimer = new Timer() { Interval = 100, AutoReset = false };
		/// <summary>
		/// Repeats every 60 seconds; as a System.Timers.Timer with no SynchronizingObject set here,
		/// its Elapsed handlers run on a thread-pool thread rather than the UI thread.
		/// </summary>
		private Timer TweetRTTimer = new Timer() { Interval = 60000, AutoReset = true };
		private List<TweetRTInfo> TweetRTInfoList = new List<TweetRTInfo>();
		private object TweetRTInfoObject = new object();

		private UnfollowConfigModel UnfollowConfig = new UnfollowConfigModel();
		private Timer UnfollowTimer = new Timer() { Interval = 100, AutoReset = false };
		private List<string> UnfollowIdsList = new List<string>();

		// Account Model
		private AccountModel AccountModel = new AccountModel();
		/// <summary>
		/// This client and the V2 client below take their consumer key, secret and bearer token
		/// from Settings when the field initializers run, which is before the constructor body.
		/// </summary>
		private Twitter Twitter = new Twitter()
		{
			AccountInfor = new AccountInfor()
			{
				OAuthInfor = new OAuthInfor()
				{
					ConsumerKey = Settings.ConsumerKey,
					ConsumerSecret = Settings.ConsumerSecret,
					BearerToken = Settings.BearerToken
				}
			}
		};

		private TwitterV2 TwitterV2 = new TwitterV2()
		{
			AccountInfor = new AccountInfor()
			{
				OAuthInfor = new OAuthInfor()
				{
					ConsumerKey = Settings.ConsumerKeyV2,
					ConsumerSecret = Settings.ConsumerSecretV2,
					BearerToken = Settings.BearerTokenV2
				}
			}
		};

		/// <summary>
		/// 3600000 ms is one hour; this timer repeats, whereas BDTimer uses the same hour but fires
		/// only once per Start.
		/// </summary>
		private Timer UpdateAccountTimer = new Timer() { Interval = 3600000, AutoReset = true };

		// BDタイマー
		private Timer BDTimer = new Timer() { Interval = 3600000, AutoReset = false };
		private TwitterApp TwitterApp = new TwitterApp();

		public MainWindow()
		{
			InitializeComponent();
			InitMutex();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Takes 85% of the work-area height and gives a 16:9 width; for a 1040-pixel-high work
			// area, Height is 884 and Width is 884 × 1920 / 1080 ≈ 1571.6, and the window is then
			// centred.
			Height = SystemParameters.WorkArea.Height * 0.85;
			Width = Height * 1920 / 1080;

			Left = SystemParameters.WorkArea.Width / 2 - Width / 2;
			Top = SystemParameters.WorkArea.Height / 2 - Height / 2;

			Initialize();
		}

		private void Window_StateChanged(object sender, EventArgs e)
		{
			// Switches the button between two glyph characters depending on whether the window is
			// now maximized.
			BtnWindowState.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// The layout is scaled uniformly against a 1920-pixel design width; at a width of
			// 1571.6 the scale is about 0.819 on both axes, so the content keeps its proportions.
			var scale = e.NewSize.Width / 1920;

			GrdMain.LayoutTransform = new ScaleTransform(scale, scale);
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// The mutex is released and closed only when it was set.
			if (Mutex != null)
			{
				Mutex.ReleaseMutex();
				Mutex.Close();
			}

			// Shutdown ends the whole application, not just this window.
			App.Current.Shutdown();
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// The comparison is exact, so Ctrl must be the only modifier held; Ctrl+Shift+P does
			// not match.
			if (Keyboard.Modifiers == ModifierKeys.Control)
			{
				switch (e.Key)
				{
					case Key.P:     // Proxy
						// Flips the proxy setting and reports the new state, showing the address
						// and port when it is turned on.
						Settings.UseProxy = !Settings.UseProxy;
						if (Settings.UseProxy)
						{
							MessageBox.Show("Turn on proxy: " + Settings.ProxyAddress + " - " + Settings.ProxyPort);
						}
						else
						{
							MessageBox.Show("Turn off proxy");
						}

						// Marking the key handled stops it from being routed on to the focused
						// control.
						e.Handled = true;
						break;

					case Key.T:
						BtnTest.Visibility = BtnTest.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

						e.Handled = true;
						break;

					case Key.I:
						MessageBox.Show("Proxy: " + (Settings.UseProxy ? "On" : "Off"));

						e.Handled = true;
						break;
				}
			}
		}

		private void GrdTitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ClickCount == 2)
			{
				// The click handler ignores its arguments, so passing nulls here is enough to
				// toggle maximized and normal.
				BtnWindowState_Click(null, null);
			}
		}

		private void GrdTitleBar_MouseMove(object sender, MouseEventArgs e)
		{
			if (Mouse.LeftButton == MouseButtonState.Pressed)
			{
				// DragMove moves the borderless window while the left button is held on the title
				// bar.
				DragMove();
			}
		}

		private void BtnWindowMinimize_Click(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Minimized;
		}

		private void BtnWindowState_Click(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
		}

		private void BtnWindowClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void BtnTest_Click(object sender, RoutedEventArgs e)
		{
			// Requests one fixed tweet id; the returned JSON is not used, and only the message box
			// confirms that the call returned.
			Twitter.GetTweetInfor("1681954139683815424", out _);
			MessageBox.Show("TEST");
		}

		private void BtnUpdate_Click(object sender, RoutedEventArgs e)
		{
			// Updaterを起動
			var appName = Settings.UpdateAppName + ".exe";

			// 稼働中のアップローダを全て終了
			foreach (var process in Process.GetProcessesByName(Settings.UpdateAppName))
			{
				// GetProcessesByName takes the name without ".exe", so appName is built
				// separately; every running instance with that name is killed before the launch.
				process.Kill();
			}

			// The updater path comes from the entry assembly's folder, not the current working
			// directory.
			try
			{
				// 起動
				Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), appName));
			}
			catch
			{
				// Any exception from Process.Start, such as a missing executable, ends here with a
				// message that the update cannot run and the developer should be contacted.
				MessageBox.Show("更新できません。 開発者に連絡してください。");
			}
		}
	}
}
