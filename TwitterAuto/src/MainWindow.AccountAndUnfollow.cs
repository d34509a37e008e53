/*
 * Drives the main window's account sign-in and the manual unfollow run. A selected or newly
 * signed-in account lands in the shared AccountModel. CheckAccountAuthenticated refreshes it from
 * the v1 client, stores it, and fans out profile and config reloads on worker threads, which post
 * UI changes through Dispatcher. The unfollow button validates and saves UnfollowConfig, resets
 * the run state and arms UnfollowTimer, while GetFollowingIdsList pages through the followed ids
 * and stops as soon as IsUnfollowRunning goes false. UpdateAccountByRunning locks account
 * switching while any automation runs, and startup in Initialize must finish the database upgrade
 * and key setup before any Init* method runs.
 */
using MLib;
using Newtonsoft.Json.Linq;
using SLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TALib;
using TLGLib;
using TLib;
using ULib;

namespace TwitterAuto
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Appends followed-account ids to the caller's list without clearing it first. A limit of
        /// zero or less means no cap. Returns false when the run is stopped or a page request
        /// fails, and true once the cursor runs out or the cap is hit. For example, with limit 2500
        /// and 1000-id pages, the third page is cut off partway, after 500 ids.
        /// </summary>
        private bool GetFollowingIdsList(ref List<string> list, int limit)
        {
            // Cursor paging starts at "-1", and the service returns "0" once there are no more
            // pages.
            string nextCursor = "-1";
            while (!(nextCursor == "0"))
            {
                // Checked before every page request, so pressing stop ends the fetch after at most
                // one more page.
                if (!IsUnfollowRunning) return false;

                var obj = Twitter.GetFollowingIds(AccountModel.ScreenName, nextCursor, 1000);
                if (obj == null)
                {
                    AddUnfollowLog("新しいフォロワーを獲得できませんでした");
                    return false;
                }
            
                var idsArray = (JArray)obj.SelectToken("ids", false);
                if (idsArray != null)
                {
                    foreach (var idsItem in idsArray)
                    {
                        string id = (string)idsItem;
                        list.Add(id);
                        // The cap is checked after each id rather than after each page, so the
                        // list never grows past the limit.
                        if (limit > 0 && list.Count >= limit)
                        {
                            return true;
                        }
                    }
                }

                nextCursor = (string)obj.SelectToken("next_cursor_str", false);
                // Waits one second between page requests to pace the calls.
                Thread.Sleep(1000);
            }

            return true;
        }

        /// <summary>
        /// Reads the unfollow fields in order: limit, then interval, then loop delay. It reports
        /// the first invalid one through error and writes nothing to UnfollowConfig until every
        /// check passes. A bad loop delay therefore leaves the stored limit and interval unchanged.
        /// </summary>
        private bool SaveUnfollowSettings(out string error)
        {
            // Zero, negative and non-numeric input are all rejected.
            if (!int.TryParse(TbxUnfollowLimit.Text, out int limit) || limit <= 0)
            {
                error = "アンフォロー上限回数が無効です";
                return false;
            }

            // Min must be at least 1, and max may equal min but not be lower. For example, min 30
            // and max 20 fails, while 30 and 30 passes.
            if (!int.TryParse(TbxUnfollowIntervalMin.Text, out int interval_min) ||
                !int.TryParse(TbxUnfollowIntervalMax.Text, out int interval_max) ||
                interval_min <= 0 || interval_max < interval_min)
            {
                error = "アンフォロー間隔が無効です";
                return false;
            }

            int loop_delay_min = 0;
            int loop_delay_max = 0;
            // Loop delays are parsed and checked only when looping is on. Otherwise any text in
            // those boxes is ignored.
            if (ChbUnfollowLoop.IsChecked == true)
            {
                if (!int.TryParse(TbxUnfollowLoopDelayMin.Text, out loop_delay_min) ||
                    !int.TryParse(TbxUnfollowLoopDelayMax.Text, out loop_delay_max) ||
                    loop_delay_min <= 0 || loop_delay_max < loop_delay_min)
                {
                    error = "ループ遅延時間が無効です";
                    return false;
                }
            }

            UnfollowConfig.Limit = limit;
            UnfollowConfig.IntervalMin = interval_min;
            UnfollowConfig.IntervalMax = interval_max;
            UnfollowConfig.Loop = ChbUnfollowLoop.IsChecked.GetValueOrDefault();
            // When looping is off, the loop delay values already in UnfollowConfig are kept and
            // saved as they were.
            if (UnfollowConfig.Loop)
            {
                UnfollowConfig.LoopDelayMin = loop_delay_min;
                UnfollowConfig.LoopDelayMax = loop_delay_max;
            }
            UnfollowConfig.SortOldest = ChbUnfollowSortOldest.IsChecked.GetValueOrDefault();

            // Upsert: updates the account's existing row, or inserts one on the first save.
            if (SQL.CheckUnfollowConfigExist(AccountModel))
            {
                SQL.UpdateUnfollowConfig(UnfollowConfig, AccountModel);
            }
            else
            {
                SQL.InsertUnfollowConfig(UnfollowConfig, AccountModel);
            }

            error = "";
            return true;
        }

        private void AddUnfollowLog(string history)
        {
            UCCustomUnfollow.AddLog(history);
        }

        /// <summary>
        /// Runs on a worker thread started by UpdateConfigByAccount, so the control writes go
        /// through the Dispatcher. It falls back to default settings when the account has no stored
        /// row.
        /// </summary>
        private void UpdateUnfollowConfig()
        {
            UnfollowConfig = SQL.GetUnfollowConfig(AccountModel) ?? new UnfollowConfigModel();

            // The controls are enabled only once a signed-in account has a RestID. After logout
            // the model is empty, so they are disabled.
            bool isEnable = !string.IsNullOrEmpty(AccountModel.RestID);
            Dispatcher.Invoke(delegate
            {
                GrdUnfollowControl.IsEnabled = isEnable;
                TbxUnfollowLimit.Text = UnfollowConfig.Limit.ToString();
                TbxUnfollowIntervalMin.Text = UnfollowConfig.IntervalMin.ToString();
                TbxUnfollowIntervalMax.Text = UnfollowConfig.IntervalMax.ToString();
                ChbUnfollowLoop.IsChecked = UnfollowConfig.Loop;
                TbxUnfollowLoopDelayMin.Text = UnfollowConfig.LoopDelayMin.ToString();
                TbxUnfollowLoopDelayMax.Text = UnfollowConfig.LoopDelayMax.ToString();
                ChbUnfollowSortOldest.IsChecked = UnfollowConfig.SortOldest;
            });
        }

        /// <summary>
        /// Sets the flag before touching the UI, so the tab header and UpdateAccountByRunning
        /// already see the new state.
        /// </summary>
        private void UpdateUIByUnfollowRunning(bool isRunning)
        {
            IsUnfollowRunning = isRunning;

            Dispatcher.Invoke(delegate
            {
                BtnRunUnfollow.Content = (isRunning ? "◼ 停止" : "▶ スタート");
                BtnRunUnfollow.Foreground = (isRunning ? Brushes.Red : Brushes.LimeGreen);
                PgbUnfollowProcess.IsIndeterminate = isRunning;
                // The tab header shows the running marker while either the manual or the automatic
                // unfollow is active.
                TbiUnfollow.Header = (IsUnfollowRunning || IsAutoUnfollowRunning ? "▶ 自動アンフォロー" : "自動アンフォロー");
                // The settings fields are locked during a run, so they cannot drift from the
                // values saved when it started.
                TbxUnfollowLimit.IsEnabled = !isRunning;
                TbxUnfollowIntervalMin.IsEnabled = !isRunning;
                TbxUnfollowIntervalMax.IsEnabled = !isRunning;
                ChbUnfollowLoop.IsEnabled = !isRunning;
                TbxUnfollowLoopDelayMin.IsEnabled = !isRunning;
                TbxUnfollowLoopDelayMax.IsEnabled = !isRunning;
                ChbUnfollowSortOldest.IsEnabled = !isRunning;
            });

            UpdateAccountByRunning();
        }

        /// <summary>
        /// Toggles between start and stop. The state flips first, and any failed check on start
        /// flips it back. Starting signs-in is checked, then settings are saved, then the pause
        /// flag, id list and counter are reset. Stopping skips all of this and only disables the
        /// timer.
        /// </summary>
        private void BtnRunUnfollow_Click(object sender, RoutedEventArgs e)
        {
            UpdateUIByUnfollowRunning(!IsUnfollowRunning);
            if (IsUnfollowRunning)
            {
                if (!Twitter.AccountInfor.IsAuthenticated)
                {
                    MessageBox.Show("Twitterアカウントにログインしてください。");
                    // エラー発生時は停止状態に戻す
                    UpdateUIByUnfollowRunning(false);
                    return;
                }

                if (!SaveUnfollowSettings(out string error))
                {
                    MessageBox.Show(error);
                    UpdateUIByUnfollowRunning(false);
                    return;
                }

                IsUnfollowPausing = false;
                UnfollowIdsList.Clear();
                UnfollowCount = 0;
            }

            // The 100 ms interval makes the first timer tick fire almost at once after start.
            UnfollowTimer.Interval = 100;
            UnfollowTimer.Enabled = IsUnfollowRunning;
        }

        /// <summary>
        /// Called once from the Initialize worker thread. Calling it again would subscribe each
        /// handler twice.
        /// </summary>
        private void InitAccount()
        {
            UpdateProfile();

            AslAccountSelect.NewAccountSelected += AslAccountSelect_NewAccountSelected;
            AslAccountSelect.AccountSelected += AslAccountSelect_AccountSelected;
            TwlLogin.BtnSend.Click += BtnTwlLoginSend_Click;

            UpdateAccountTimer.Elapsed += UpdateAccountTimer_Elapsed;
        }

        /// <summary>
        /// Gets a key set through TwitterApp.GetNew and, through chained assignment, writes each
        /// value to both the v2 client and the saved settings, then saves them. If no key set comes
        /// back, the application shuts down.
        /// </summary>
        private void UpdateTwitterKey()
        {
            TwitterKey twitterKeys = TwitterApp.GetNew(ULib.REG.Settings.ConsumerKeyV2, ULib.REG.Settings.ConsumerSecretV2, ULib.REG.Settings.BearerTokenV2);
            if (twitterKeys == null)
            {
                System.Windows.MessageBox.Show("Cannot get twitter key", ULib.REG.Settings.AppName);
                System.Windows.Application.Current.Shutdown();
                return;
            }
            TwitterV2.AccountInfor.OAuthInfor.ConsumerKey = (ULib.REG.Settings.ConsumerKeyV2 = twitterKeys.ConsumerKey);
            TwitterV2.AccountInfor.OAuthInfor.ConsumerSecret = (ULib.REG.Settings.ConsumerSecretV2 = twitterKeys.ConsumerSecret);
            TwitterV2.AccountInfor.OAuthInfor.BearerToken = (ULib.REG.Settings.BearerTokenV2 = twitterKeys.BearerToken);
            ULib.REG.Settings.Save();
        }

        /// <summary>
        /// Returns true with a re-login message when the v2 client reports it is limited. Before
        /// returning, it sends a notification and refreshes the stored keys, so the user has to
        /// sign in again with the new keys.
        /// </summary>
        private bool CheckTwitterKeyLimited(out string message)
        {
            if (TwitterV2.AppLimited)
            {
                Telegram.SendMessage("App limited!!!", out string error, null, null);
                TwitterApp.UpdateTwitterKeys(out error);
                UpdateTwitterKey();
                message = "アカウントを再ログインしてください。";
                return true;
            }
            message = "";
            return false;
        }

        private void UpdateAccountTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckAccountAuthenticated();
        }

        /// <summary>
        /// Used by the account timer, the refresh button, account selection and the v1 PIN step. On
        /// success it copies the v1 client's tokens and profile fields into AccountModel, reloads
        /// every tab, and upserts the account row. On failure AccountModel is left unchanged.
        /// </summary>
        private bool CheckAccountAuthenticated()
        {
            if (Twitter.UpdateAccountInfor())
            {
                AccountModel.AccessToken = Twitter.AccountInfor.OAuthInfor.AccessToken;
                AccountModel.AccessTokenSecret = Twitter.AccountInfor.OAuthInfor.AccessSecret;
                AccountModel.RestID = Twitter.AccountInfor.ID;
                AccountModel.ScreenName = Twitter.AccountInfor.ScreenName;
                AccountModel.Name = Twitter.AccountInfor.Name;
                AccountModel.ProfileImage = Twitter.AccountInfor.ProfileImage;
                AccountModel.FollowersCount = Twitter.AccountInfor.FollowersCount;
                AccountModel.FollowingCount = Twitter.AccountInfor.FollowingCount;
                // The profile refresh runs before the database write. Its worker threads read
                // AccountModel, which already holds the new fields.
                UpdateProfile();
                if (SQL.CheckAccountExist(AccountModel))
                {
                    SQL.UpdateAccount(AccountModel);
                }
                else
                {
                    SQL.InsertAccount(AccountModel);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Verifies the v2 client and stores only its token pair on the shared AccountModel. The
        /// profile fields still come from the v1 check.
        /// </summary>
        private bool CheckAccountAuthenticatedV2()
        {
            if (TwitterV2.UpdateAccountInfor())
            {
                AccountModel.AccessTokenV2 = TwitterV2.AccountInfor.OAuthInfor.AccessToken;
                AccountModel.AccessTokenSecretV2 = TwitterV2.AccountInfor.OAuthInfor.AccessSecret;
                if (SQL.CheckAccountExist(AccountModel))
                {
                    SQL.UpdateAccount(AccountModel);
                }
                else
                {
                    SQL.InsertAccount(AccountModel);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reloads every tab's profile display and settings for the current AccountModel. Both
        /// calls only start threads and return at once.
        /// </summary>
        private void UpdateProfile()
        {
            UpdateProfileUI();
            UpdateConfigByAccount();
        }

        /// <summary>
        /// Each tab is updated on its own thread, so they finish in no set order and each one reads
        /// AccountModel when it runs.
        /// </summary>
        private void UpdateProfileUI()
        {
            new Thread(() =>
            {
                UCCustomTweet.UpdateProfile(AccountModel);
            }).Start();
            new Thread(() =>
            {
                TabMorning.UpdateProfile(AccountModel);
            }).Start();
            new Thread(() =>
            {
                UCCustomDMNewFollower.UpdateProfile(AccountModel);
            }).Start();
            new Thread(() =>
            {
                UCCustomDMFollower.UpdateProfile(AccountModel);
            }).Start();
            new Thread(() =>
            {
                UCCustomLike.UpdateProfile(AccountModel);
            }).Start();
            new Thread(() =>
            {
                UCCustomFollow.UpdateProfile(AccountModel);
            }).Start();
            new Thread(() =>
            {
                UCCustomUnfollow.UpdateProfile(AccountModel);
            }).Start();
            new Thread(() =>
            {
                UCCustomReply.UpdateProfile(AccountModel);
            }).Start();
            new Thread(() =>
            {
                UCCustomRetweet.UpdateProfile(AccountModel);
            }).Start();
            new Thread(() =>
            {
                TabMultiAction.UpdateProfile(AccountModel);
            }).Start();
            new Thread(() =>
            {
                TabComment.UpdateProfile(AccountModel);
            }).Start();
        }

        /// <summary>
        /// One thread per feature loads that feature's config for the current account. No thread
        /// waits on another.
        /// </summary>
        private void UpdateConfigByAccount()
        {
            new Thread(() =>
            {
                UpdateTweetConfig();
            }).Start();
            new Thread(() =>
            {
                UpdateDMNewFollowerConfig();
            }).Start();
            new Thread(() =>
            {
                UpdateDMFollowerConfig();
            }).Start();
            new Thread(() =>
            {
                UpdateLikeConfig();
            }).Start();
            new Thread(() =>
            {
                UpdateLikeNewTweetConfig();
            }).Start();
            new Thread(() =>
            {
                UpdateFollowConfig();
            }).Start();
            new Thread(() =>
            {
                UpdateUnfollowConfig();
            }).Start();
            new Thread(() =>
            {
                UpdateAutoUnfollowConfig();
            }).Start();
            new Thread(() =>
            {
                UpdateReplyConfig();
            }).Start();
            new Thread(() =>
            {
                UpdateRetweetUserConfig();
            }).Start();
            new Thread(() =>
            {
                UpdateRetweetTweetConfig();
            }).Start();
            new Thread(() =>
            {
                TabMorning.Config = SQL.GetMorningConfig(AccountModel) ?? new MorningConfigModel();
                // As in the other loaders, the tab is enabled only when the account has a RestID.
                TabMorning.UpdateConfig(!string.IsNullOrEmpty(AccountModel.RestID));
                List<TweetModel> list = new List<TweetModel>();
                SQL.ReadMorningTweetsTable(ref list, AccountModel);
                TabMorning.UpdateTweetsList(list);
            }).Start();
            new Thread(() =>
            {
                TabMultiAction.Config = SQL.GetMultiActionConfig(AccountModel) ?? new MultiActionConfigModel();
                TabMultiAction.UpdateConfig(!string.IsNullOrEmpty(AccountModel.RestID));
                List<ReplyModel> list = new List<ReplyModel>();
                SQL.ReadMultiActionRepliesTable(ref list, AccountModel);
                TabMultiAction.UpdateRepliesList(list);
            }).Start();
            new Thread(() =>
            {
                TabComment.Config = SQL.GetCommentConfig(AccountModel) ?? new CommentConfigModel();
                TabComment.UpdateConfig(!string.IsNullOrEmpty(AccountModel.RestID));
                List<ReplyModel> list = new List<ReplyModel>();
                SQL.ReadCommentRepliesTable(ref list, AccountModel);
                TabComment.UpdateRepliesList(list);
            }).Start();
        }

        /// <summary>
        /// Account switching is allowed only when the license is not expired and no feature, timer
        /// or tab is currently running. Each running-state change calls this again to re-evaluate.
        /// </summary>
        private void UpdateAccountByRunning()
        {
            UpdateProfileEnabled((LicenseStatus != LLib.LICENSE_STATUS.EXPIRED && !IsTweetRunning && !TweetRTTimer.Enabled && !TabMorning.IsRunning && !IsDMNewFollowerRunning && !IsDMFollowerRunning && !IsFollowRunning && !IsLikeRunning && !IsLikeNewTweetRunning && !IsUnfollowRunning && !IsAutoUnfollowRunning && !IsReplyRunning && !TabComment.IsRunning && !IsRetweetUserRunning && !IsRetweetTweetRunning && !TabMultiAction.IsRunning) ? true : false);
        }

        private void UpdateProfileEnabled(bool isEnabled)
        {
            Dispatcher.Invoke(() =>
            {
                UCCustomTweet.GrdAccount.IsEnabled = isEnabled;
                TabMorning.UCCustom.GrdAccount.IsEnabled = isEnabled;
                UCCustomDMNewFollower.GrdAccount.IsEnabled = isEnabled;
                UCCustomDMFollower.GrdAccount.IsEnabled = isEnabled;
                UCCustomLike.GrdAccount.IsEnabled = isEnabled;
                UCCustomFollow.GrdAccount.IsEnabled = isEnabled;
                UCCustomUnfollow.GrdAccount.IsEnabled = isEnabled;
                UCCustomReply.GrdAccount.IsEnabled = isEnabled;
                UCCustomRetweet.GrdAccount.IsEnabled = isEnabled;
                TabMultiAction.UCCustom.GrdAccount.IsEnabled = isEnabled;
                TabComment.UCCustom.GrdAccount.IsEnabled = isEnabled;
            });
        }

        /// <summary>
        /// Starts the first, v1 sign-in stage. It clears IsLoggingInV2 so the PIN handler routes to
        /// v1, gets a request token, then loads the authorize page in the embedded browser so the
        /// user can read a PIN.
        /// </summary>
        private void InitTwitterLogin()
        {
            IsLoggingInV2 = false;
            // Runs outside the try block below, so a failure here is not caught by either of this
            // method's handlers.
            SuppressCookiePersistence();
            try
            {
                // If getting the request token fails, the message is shown and the browser is not
                // navigated.
                Twitter.AccountInfor.OAuthInfor.UpdateTokenResponse();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            string uriString = REG.Settings.TwitterApiUrl + "/oauth/authenticate?oauth_token=" + Twitter.AccountInfor.OAuthInfor.GetTokenResponse();
            try
            {
                Dispatcher.Invoke(() =>
                {
                    TwlLogin.WbrAuthBrowser.Navigate(new Uri(uriString));
                });
            }
            catch (Exception ex2)
            {
                MessageBox.Show(ex2.Message);
            }
        }

        /// <summary>
        /// Second stage, run only after the v1 PIN has succeeded. It sets IsLoggingInV2 so the next
        /// PIN goes to the v2 client.
        /// </summary>
        private void InitTwitterLoginV2()
        {
            IsLoggingInV2 = true;
            try
            {
                TwitterV2.AccountInfor.OAuthInfor.UpdateTokenResponse();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            string uriString = REG.Settings.TwitterApiUrl + "/oauth/authenticate?oauth_token=" + TwitterV2.AccountInfor.OAuthInfor.GetTokenResponse();
            try
            {
                Dispatcher.Invoke(() =>
                {
                    TwlLogin.WbrAuthBrowser.Navigate(new Uri(uriString));
                });
            }
            catch (Exception ex2)
            {
                MessageBox.Show(ex2.Message);
            }
        }

        /// <summary>
        /// Sets a WinINet option for the process through InternetSetOption, passing the 4-byte int
        /// flag. A false return becomes an exception built from the last Win32 error.
        /// </summary>
        private static void SuppressCookiePersistence()
        {
            int flag = 3;
            if (!InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SUPPRESS_BEHAVIOR, ref flag, 4))
            {
                throw Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
        }

        /// <summary>
        /// Shows the account picker at once, then loads the account list and its states off the UI
        /// thread.
        /// </summary>
        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                AslAccountSelect.Visibility = Visibility.Visible;
            });
            new Thread(() =>
            {
                AslAccountSelect.InitAccountsList();
                AslAccountSelect.UpdateAccountStates(Twitter);
            }).Start();
        }

        /// <summary>
        /// Stops periodic re-checks first, so a pending tick does not write the old account back.
        /// Then it reloads every tab with an empty model, which disables the controls that need a
        /// RestID.
        /// </summary>
        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            UpdateAccountTimer.Stop();
            AccountModel = new AccountModel();
            UpdateProfile();
        }

        private void BtnUpdateFriend_Click(object sender, RoutedEventArgs e)
        {
            new Thread(() =>
            {
                CheckAccountAuthenticated();
            }).Start();
        }

        /// <summary>
        /// Swaps the picker for the PIN login panel and starts the v1 request-token flow on a
        /// worker thread.
        /// </summary>
        private void AslAccountSelect_NewAccountSelected(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                AslAccountSelect.Visibility = Visibility.Hidden;
                TwlLogin.Visibility = Visibility.Visible;
            });
            new Thread(() =>
            {
                InitTwitterLogin();
            }).Start();
        }

        /// <summary>
        /// Loads the stored tokens into both clients before checking, because both checks use those
        /// tokens. The &amp;&amp; means the v2 check is skipped when the v1 check fails.
        /// </summary>
        private void AslAccountSelect_AccountSelected(object sender, AccountModel e)
        {
            AccountModel = e;
            Dispatcher.Invoke(() =>
            {
                AslAccountSelect.Visibility = Visibility.Hidden;
            });
            Twitter.AccountInfor.OAuthInfor.AccessToken = AccountModel.AccessToken;
            Twitter.AccountInfor.OAuthInfor.AccessSecret = AccountModel.AccessTokenSecret;
            TwitterV2.AccountInfor.OAuthInfor.AccessToken = AccountModel.AccessTokenV2;
            TwitterV2.AccountInfor.OAuthInfor.AccessSecret = AccountModel.AccessTokenSecretV2;
            new Thread(() =>
            {
                if (CheckAccountAuthenticated() && CheckAccountAuthenticatedV2())
                {
                    // Stop followed by Start restarts the periodic check from the beginning of its
                    // interval.
                    UpdateAccountTimer.Stop();
                    UpdateAccountTimer.Start();
                }
                else
                {
                    // On failure the picker is shown again so another account can be chosen.
                    Dispatcher.Invoke(() =>
                    {
                        AslAccountSelect.Visibility = Visibility.Visible;
                    });
                    MessageBox.Show("再ログインするか、別のアカウントを使用してください。");
                }
            }).Start();
        }

        /// <summary>
        /// The PIN is read on the UI thread before the worker starts. In the v2 stage, success
        /// hides the panel and starts the periodic check, and failure restarts the v2 flow. In the
        /// v1 stage, success moves on to the v2 flow, and failure restarts v1. Either way, the
        /// input is disabled while the request runs and then re-enabled and cleared.
        /// </summary>
        private void BtnTwlLoginSend_Click(object sender, RoutedEventArgs e)
        {
            string code = TwlLogin.TbxCode.Text;
            new Thread(() =>
            {
                if (IsLoggingInV2)
                {
                    Dispatcher.Invoke(() =>
                    {
                        TwlLogin.BtnSend.IsEnabled = false;
                        TwlLogin.TbxCode.IsEnabled = false;
                    });
                    TwitterV2.AccountInfor.OAuthInfor.UpdatePin(code);
                    // The token exchange must come after UpdatePin, since it uses the PIN just
                    // set.
                    TwitterV2.AccountInfor.OAuthInfor.UpdateTokenResponse2();
                    if (CheckAccountAuthenticatedV2())
                    {
                        Dispatcher.Invoke(() =>
                        {
                            TwlLogin.TbxStatusBar.Text = "正常にログインしました。";
                            TwlLogin.Visibility = Visibility.Hidden;
                        });
                        UpdateAccountTimer.Stop();
                        UpdateAccountTimer.Start();
                    }
                    else
                    {
                        Dispatcher.Invoke(() =>
                        {
                            TwlLogin.TbxStatusBar.Text = "ログインに失敗しました。";
                        });
                        InitTwitterLoginV2();
                    }
                    Dispatcher.Invoke(() =>
                    {
                        TwlLogin.BtnSend.IsEnabled = true;
                        TwlLogin.TbxCode.IsEnabled = true;
                        TwlLogin.TbxCode.Clear();
                    });
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        TwlLogin.BtnSend.IsEnabled = false;
                        TwlLogin.TbxCode.IsEnabled = false;
                    });
                    Twitter.AccountInfor.OAuthInfor.UpdatePin(code);
                    Twitter.AccountInfor.OAuthInfor.UpdateTokenResponse2();
                    // Starts from an empty model, so nothing from a previously loaded account is
                    // carried into the new sign-in.
                    AccountModel = new AccountModel();
                    if (CheckAccountAuthenticated())
                    {
                        InitTwitterLoginV2();
                    }
                    else
                    {
                        Dispatcher.Invoke(() =>
                        {
                            TwlLogin.TbxStatusBar.Text = "ログインに失敗しました。";
                        });
                        InitTwitterLogin();
                    }
                    Dispatcher.Invoke(() =>
                    {
                        TwlLogin.BtnSend.IsEnabled = true;
                        TwlLogin.TbxCode.IsEnabled = true;
                        TwlLogin.TbxCode.Clear();
                    });
                }
            }).Start();
        }

        /// <summary>
        /// Opens the account's public profile page in the default handler. Failures are logged, not
        /// shown.
        /// </summary>
        private void ImgProfile_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("https://twitter.com/" + AccountModel.ScreenName);
            }
            catch (Exception ex)
            {
                LOG.AppendLog("Failed to open user profile - " + ex.Message);
            }
        }

        /// <summary>
        /// Sets TLS 1.2 for outgoing requests and creates the work folder and log before anything
        /// else. The rest runs on a worker thread: database init, a 200 ms poll until its upgrade
        /// is done, key updates and checks, then hiding the upgrade overlay. The feature Init*
        /// calls come after that, with InitAccount first.
        /// </summary>
        private void Initialize()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Directory.CreateDirectory(WorkDirectory);
            LOG.InitLogger(WorkDirectory);
            new Thread(() =>
            {
                SQL.Initialize(WorkDirectory);
                while (!SQL.CheckUpgradeFinished())
                {
                    Thread.Sleep(200);
                }
                // A failed key update shuts the application down and skips every Init* call.
                if (!TwitterApp.UpdateTwitterKeys(out string error))
                {
                    System.Windows.MessageBox.Show(error, ULib.REG.Settings.AppName);
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                if (!TwitterApp.CheckExist(ULib.REG.Settings.ConsumerKeyV2, ULib.REG.Settings.ConsumerSecretV2, ULib.REG.Settings.BearerTokenV2))
                {
                    UpdateTwitterKey();
                }
                Dispatcher.Invoke(() =>
                {
                    GrdUpgradeDB.Visibility = Visibility.Hidden;
                });
                InitAccount();
                InitLicense();
                InitTweet();
                InitMorning();
                InitDMNewFollower();
                InitDMFollower();
                InitLike();
                InitLikeNewTweet();
                InitFollow();
                InitUnfollow();
                InitAutoUnfollow();
                InitReply();
                InitComment();
                InitRetweetUser();
                InitRetweetTweet();
                InitMultiAction();
            }).Start();
        }

        /// <summary>
        /// A named mutex allows one instance per app name. WaitOne(0) does not block, and if
        /// another process holds the mutex this instance shuts down.
        /// </summary>
        private void InitMutex()
        {
            Mutex = new Mutex(false, ULib.REG.Settings.AppName);
            if (!Mutex.WaitOne(0, false))
            {
                Mutex.Close();
                Mutex = null;
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Schedules the next license check from the result: one hour after a passing check, five
        /// minutes after a failed check that sets isBD. The intervals are in milliseconds. Start is
        /// called on every path, so the timer is always re-armed.
        /// </summary>
        private void BDTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!PNV.CheckLicense(ULib.REG.Settings.AppName, out bool isBD))
            {
                if (!isBD)
                {
                    Dispatcher.Invoke((Action)delegate
                    {
                    });
                }
                else
                {
                    BDTimer.Interval = 300000.0;
                }
            }
            else
            {
                BDTimer.Interval = 3600000.0;
            }
            BDTimer.Start();
        }
    }
}
