/*
 * The main window's shared state: the running, pausing and count fields of each job, the data
 * folder, the single-instance mutex and the wininet call that keeps the sign-in browser from
 * storing cookies. Also the licence wiring (timers, the key shown, the licence label, the
 * activate and deactivate buttons, the feature tabs closed on expiry), the daily pause window
 * that the jobs written here share, and the panels of the DM, follow and reply tabs, which hold
 * no job of their own.
 */
using LLib;
using MLib;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using ULib;

namespace TwitterAuto
{
    public partial class MainWindow : Window
    {
        #region State

        private bool IsTweetRunning = false;
        private bool IsTweetPausing = false;

        private bool IsLikeRunning = false;
        private bool IsLikePausing = false;
        private int LikeCount = 0;

        private bool IsLikeNewTweetRunning = false;
        private bool IsLikeNewTweetPausing = false;
        private int LikeNewTweetCount = 0;

        private bool IsRetweetUserRunning = false;
        private bool IsRetweetUserPausing = false;
        private int RetweetUserCount = 0;

        private bool IsRetweetTweetRunning = false;
        private bool IsRetweetTweetPausing = false;
        private int RetweetTweetCount = 0;

        private bool IsUnfollowRunning = false;
        private bool IsUnfollowPausing = false;
        private int UnfollowCount = 0;

        private bool IsDMNewFollowerRunning = false;
        private bool IsDMFollowerRunning = false;
        private bool IsFollowRunning = false;
        private bool IsReplyRunning = false;

        /// <summary>
        /// True during the second (v2) PIN step of the sign-in.
        /// </summary>
        private bool IsLoggingInV2 = false;

        private Mutex Mutex;

        /// <summary>
        /// The program's data folder: the store and the log.
        /// </summary>
        private string WorkDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TwitterAuto");

        private const int INTERNET_OPTION_SUPPRESS_BEHAVIOR = 81;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, ref int lpBuffer, int dwBufferLength);

        #endregion

        #region License

        /// <summary>
        /// Attaches the licence timers, shows the stored key and pause settings, runs the first
        /// licence check at once and starts the second check's timer.
        /// </summary>
        private void InitLicense()
        {
            LicenseTimer.Elapsed += LicenseTimer_Elapsed;
            TrialTimer.Elapsed += TrialTimer_Elapsed;
            TrialServerTimer.Elapsed += TrialServerTimer_Elapsed;
            BDTimer.Elapsed += BDTimer_Elapsed;

            Dispatcher.Invoke(() =>
            {
                TbxLicenseKey.Text = HideLicenseKey(REG.Settings.LicenseKey);
                ChbPauseInDuration.IsChecked = REG.Settings.PauseInDuration;
                TpkPauseBegin.Value = DateTime.Today.AddHours(REG.Settings.PauseBeginHour).AddMinutes(REG.Settings.PauseBeginMinute);
                TpkPauseEnd.Value = DateTime.Today.AddHours(REG.Settings.PauseEndHour).AddMinutes(REG.Settings.PauseEndMinute);
            });

            LicenseTimer_Elapsed(null, null);
            BDTimer.Start();
        }

        private void UpdateLicenseInfo(bool success, string message)
        {
            Dispatcher.Invoke(() =>
            {
                LblLicenseMessage.Text = message;
                LblLicenseMessage.Foreground = success ? Brushes.Green : Brushes.Red;
            });
        }

        /// <summary>
        /// Shows the licence state in the title bar and on the buttons and refreshes the ads; an
        /// expired licence stops the running jobs and closes the feature tabs and account switching.
        /// </summary>
        private void UpdateUIByLicense(LICENSE_STATUS status)
        {
            LicenseStatus = status;
            bool isExpired = status == LICENSE_STATUS.EXPIRED;
            Dispatcher.Invoke(() =>
            {
                LblAppLicense.Content = "(" + (status == LICENSE_STATUS.ACTIVATED ? "Activated" : status == LICENSE_STATUS.TRIAL ? "Trial" : "Expired") + ")";
                BtnActivate.IsEnabled = status != LICENSE_STATUS.ACTIVATED;
                BtnDeactivate.IsEnabled = status == LICENSE_STATUS.ACTIVATED;
                foreach (var tab in new[] { TbiTweet, TbiMorning, TbiLike, TbiRetweet, TbiUnfollow, TbiMultiAction, TbiComment, TbiDMNewFollower, TbiDMFollower, TbiFollow, TbiReply })
                {
                    tab.IsEnabled = !isExpired;
                }
                if (isExpired)
                {
                    TbiSettings.IsSelected = true;
                }
            });
            // The other states' callers refresh the config and ads right after this call.
            if (isExpired)
            {
                UpdateConfig();
                // Expiry stops every job through the stop path of its own button.
                TweetRTTimer.Stop();
                UpdateUIByTweetRunning(false);
                TabMorning.UpdateUIByRunning(false);
                UpdateUIByLikeRunning(false);
                UpdateUIByLikeNewTweetRunning(false);
                UpdateUIByRetweetUserRunning(false);
                UpdateUIByRetweetTweetRunning(false);
                UpdateUIByUnfollowRunning(false);
                UpdateUIByAutoUnfollowRunning(false);
                TabMultiAction.UpdateUIByRunning(false);
                TabComment.UpdateUIByRunning(false);
            }
            UpdateAccountByRunning();
        }

        #endregion

        /// <summary>
        /// True inside the daily pause window of the settings. The first tick in a window logs the
        /// pause once; a tick outside it clears isPausing.
        /// </summary>
        private bool CheckPausing(ref bool isPausing, Action<string> addLog)
        {
            if (REG.Settings.PauseInDuration)
            {
                var now = DateTime.Now;
                int beginTime = REG.Settings.PauseBeginHour * 60 + REG.Settings.PauseBeginMinute,
                    endTime = REG.Settings.PauseEndHour * 60 + REG.Settings.PauseEndMinute,
                    currTime = now.Hour * 60 + now.Minute;
                if (endTime >= beginTime ? currTime >= beginTime && currTime <= endTime : currTime >= beginTime || currTime <= endTime)
                {
                    if (!isPausing)
                    {
                        addLog($"{REG.Settings.PauseBeginHour:D2}:{REG.Settings.PauseBeginMinute:D2}～{REG.Settings.PauseEndHour:D2}:{REG.Settings.PauseEndMinute:D2}は動作を停止します");
                        isPausing = true;
                    }
                    return true;
                }
            }
            isPausing = false;
            return false;
        }

        #region DM new follower, DM follower, follow and reply

        private void InitDMNewFollower()
        {
            UCCustomDMNewFollower.BtnLogin.Click += BtnLogin_Click;
            UCCustomDMNewFollower.BtnLogout.Click += BtnLogout_Click;
            UCCustomDMNewFollower.ImgProfile.MouseLeftButtonUp += ImgProfile_MouseLeftButtonUp;
            UCCustomDMNewFollower.BtnUpdateFriend.Click += BtnUpdateFriend_Click;
        }

        private void InitDMFollower()
        {
            UCCustomDMFollower.BtnLogin.Click += BtnLogin_Click;
            UCCustomDMFollower.BtnLogout.Click += BtnLogout_Click;
            UCCustomDMFollower.ImgProfile.MouseLeftButtonUp += ImgProfile_MouseLeftButtonUp;
            UCCustomDMFollower.BtnUpdateFriend.Click += BtnUpdateFriend_Click;
        }

        private void InitFollow()
        {
            UCCustomFollow.BtnLogin.Click += BtnLogin_Click;
            UCCustomFollow.BtnLogout.Click += BtnLogout_Click;
            UCCustomFollow.ImgProfile.MouseLeftButtonUp += ImgProfile_MouseLeftButtonUp;
            UCCustomFollow.BtnUpdateFriend.Click += BtnUpdateFriend_Click;
        }

        private void InitReply()
        {
            UCCustomReply.BtnLogin.Click += BtnLogin_Click;
            UCCustomReply.BtnLogout.Click += BtnLogout_Click;
            UCCustomReply.ImgProfile.MouseLeftButtonUp += ImgProfile_MouseLeftButtonUp;
            UCCustomReply.BtnUpdateFriend.Click += BtnUpdateFriend_Click;
        }

        // These features store no settings, so each account starts from the defaults.
        private void UpdateDMNewFollowerConfig() => DMNewFollowerConfig = new DMNewFollowerConfigModel();

        private void UpdateDMFollowerConfig() => DMFollowerConfig = new DMFollowerConfigModel();

        private void UpdateFollowConfig() => FollowConfig = new FollowConfigModel();

        private void UpdateReplyConfig() => ReplyConfig = new ReplyConfigModel();

        #endregion
    }
}
