/*
 * The pieces of five jobs that start, store or run them: the auto-like run button and settings,
 * the like-new-tweets run button, the repeat-retweet tick, the multi-action tab (its stored
 * settings and replies, its start and its tick) and the comment tab (the same). They follow the
 * complete sibling jobs: a run button or tab event resets the job and arms its one-shot timer for
 * 100 ms, and each tick does one step, then sets the next delay or stops the job.
 */
using MLib;
using Newtonsoft.Json.Linq;
using SLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using TLib;
using ULib;

namespace TwitterAuto
{
    public partial class MainWindow : Window
    {
        #region Like

        /// <summary>
        /// Each message gets a fixed bracketed label in front before it is handed to
        /// UCCustomLike.AddLog, so entries from this job can be told apart in the shared log.
        /// </summary>
        private void AddLikeLog(string log) => UCCustomLike.AddLog("【キーワード・引用・ユーザーのツイートをいいね】" + log);

        /// <summary>
        /// Reads the like tab into LikeConfig and stores it for the account. Type 0 needs a
        /// keyword, type 1 a tweet URL with /status/, type 2 at least one user; loop delays are
        /// read only when looping.
        /// </summary>
        private bool SaveLikeSettings(out string error)
        {
            // Any radio state other than the three known ones yields -1, which reaches the final
            // else branch and is rejected. Fields of LikeConfig are assigned as each check passes.
            // On a false return, the type and its text may already be changed while Limit and the
            // intervals keep their previous values, and nothing is written to the database.
            LikeConfig.Type = RdbLikeKeyword.IsChecked == true ? 0 : RdbLikeComment.IsChecked == true ? 1 : RdbLikeUsers.IsChecked == true ? 2 : -1;
            if (LikeConfig.Type == 0)
            {
                LikeConfig.Keyword = TbxLikeKeyword.Text.Trim();
                if (string.IsNullOrEmpty(LikeConfig.Keyword))
                {
                    error = "キーワードは空です"; return false;
                }
            }
            else if (LikeConfig.Type == 1)
            {
                LikeConfig.CommentTweet = TbxLikeCommentTweet.Text.Trim();
                // The lookbehind takes the digits that follow "/status/". A text such as
                // "…/status/12345" passes with the id 12345, and a text without that segment is
                // rejected.
                if (!Regex.IsMatch(LikeConfig.CommentTweet, @"(?<=\/status\/)\d+"))
                {
                    error = "ツイートが無効です"; return false;
                }
            }
            else if (LikeConfig.Type == 2)
            {
                // Users may be separated by Environment.NewLine or commas, and blanks are dropped
                // after trimming. For example, "u1, u2" plus an empty line plus "u3" gives three
                // entries, and a text of only commas and spaces gives zero entries, which is
                // rejected below.
                LikeConfig.LikerTweets = TbxLikeUsers.Text.Split(new string[] { Environment.NewLine, "," }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).Where(u => !string.IsNullOrEmpty(u)).ToList();
                if (LikeConfig.LikerTweets.Count == 0)
                {
                    error = "ユーザーは空です"; return false;
                }
            }
            else
            {
                error = "ラジオボタンを選択してください"; return false;
            }
            // The run limit must parse as an integer and be at least 1.
            if (!int.TryParse(TbxLikeLimit.Text, out var limit) || limit <= 0)
            {
                error = "回数が無効です"; return false;
            }
            // Both bounds must parse, the minimum must be positive and the maximum may not be
            // below it. Min 2 with max 2 is accepted as a fixed interval, and min 3 with max 2 is
            // rejected.
            if (!int.TryParse(TbxLikeIntervalMin.Text, out var intervalMin) || !int.TryParse(TbxLikeIntervalMax.Text, out var intervalMax) || intervalMin <= 0 || intervalMax < intervalMin)
            {
                error = "間隔が無効です"; return false;
            }
            // An indeterminate (null) check box counts as not looping.
            var loop = ChbLikeLoop.IsChecked ?? false;
            if (loop)
            {
                // The loop delays are validated with the same rule as the intervals, and only when
                // looping. When looping is off, the previously stored loop delays stay in
                // LikeConfig untouched.
                if (!int.TryParse(TbxLikeLoopDelayMin.Text, out var loopDelayMin) || !int.TryParse(TbxLikeLoopDelayMax.Text, out var loopDelayMax) || loopDelayMin <= 0 || loopDelayMax < loopDelayMin)
                {
                    error = "ループ間隔が無効です"; return false;
                }
                LikeConfig.LoopDelayMin = loopDelayMin;
                LikeConfig.LoopDelayMax = loopDelayMax;
            }
            LikeConfig.Loop = loop;
            LikeConfig.Limit = limit;
            LikeConfig.IntervalMin = intervalMin;
            LikeConfig.IntervalMax = intervalMax;
            // The settings are inserted on the account's first save and updated in place after
            // that, so each account keeps one like configuration row.
            if (SQL.CheckLikeConfigExist(AccountModel)) SQL.UpdateLikeConfig(LikeConfig, AccountModel);
            else SQL.InsertLikeConfig(LikeConfig, AccountModel);
            // The out parameter must be assigned on every path, so success reports an empty error.
            error = "";
            return true;
        }

        private void UpdateLikeConfig()
        {
            // An account with nothing stored gets a default model, so the controls below are
            // filled with defaults rather than left unchanged.
            LikeConfig = SQL.GetLikeConfig(AccountModel) ?? new LikeConfigModel();
            // The whole like control grid is disabled for an account without a RestID.
            var isEnable = !string.IsNullOrEmpty(AccountModel.RestID);
            // The control updates go through Dispatcher.Invoke, so this method can be called from
            // a non-UI thread. LikeConfig itself is loaded on the calling thread first.
            Dispatcher.Invoke(() =>
            {
                GrdLikeControl.IsEnabled = isEnable;
                RdbLikeKeyword.IsChecked = LikeConfig.Type == 0;
                RdbLikeComment.IsChecked = LikeConfig.Type == 1;
                RdbLikeUsers.IsChecked = LikeConfig.Type == 2;
                TbxLikeKeyword.Text = LikeConfig.Keyword;
                TbxLikeCommentTweet.Text = LikeConfig.CommentTweet;
                TbxLikeUsers.Text = string.Join(Environment.NewLine, LikeConfig.LikerTweets);
                TbxLikeLimit.Text = LikeConfig.Limit.ToString();
                TbxLikeIntervalMin.Text = LikeConfig.IntervalMin.ToString();
                TbxLikeIntervalMax.Text = LikeConfig.IntervalMax.ToString();
                ChbLikeLoop.IsChecked = LikeConfig.Loop;
                TbxLikeLoopDelayMin.Text = LikeConfig.LoopDelayMin.ToString();
                TbxLikeLoopDelayMax.Text = LikeConfig.LoopDelayMax.ToString();
            });
        }

        /// <summary>
        /// The flag is set on the calling thread before the UI update is dispatched, so the timer
        /// and click handlers see the new state immediately.
        /// </summary>
        private void UpdateUIByLikeRunning(bool isRunning)
        {
            IsLikeRunning = isRunning;
            Dispatcher.Invoke(() =>
            {
                BtnRunLike.Content = isRunning ? "◼ 停止" : "▶ スタート";
                BtnRunLike.Foreground = isRunning ? Brushes.Red : Brushes.LimeGreen;
                PgbLikeProcess.IsIndeterminate = isRunning;
                // Two like jobs share this tab, so the header shows the running mark while either
                // IsLikeNewTweetRunning or IsLikeRunning is true.
                TbiLike.Header = IsLikeNewTweetRunning || IsLikeRunning ? "▶ 自動いいね" : "自動いいね";
                RdbLikeKeyword.IsEnabled = !isRunning;
                RdbLikeComment.IsEnabled = !isRunning;
                RdbLikeUsers.IsEnabled = !isRunning;
                TbxLikeKeyword.IsEnabled = !isRunning;
                TbxLikeCommentTweet.IsEnabled = !isRunning;
                TbxLikeUsers.IsEnabled = !isRunning;
                TbxLikeLimit.IsEnabled = !isRunning;
                TbxLikeIntervalMin.IsEnabled = !isRunning;
                TbxLikeIntervalMax.IsEnabled = !isRunning;
                ChbLikeLoop.IsEnabled = !isRunning;
                TbxLikeLoopDelayMin.IsEnabled = !isRunning;
                TbxLikeLoopDelayMax.IsEnabled = !isRunning;
            });
            // UpdateAccountByRunning runs after the flag changes, so it sees the new running
            // state.
            UpdateAccountByRunning();
        }

        /// <summary>
        /// The state is toggled first. When a start then fails the login or settings check, the
        /// jump to return_function switches it back to stopped and never touches the timer. A
        /// second click while running lands on the stop path.
        /// </summary>
        private void BtnRunLike_Click(object sender, RoutedEventArgs e)
        {
            UpdateUIByLikeRunning(!IsLikeRunning);
            if (IsLikeRunning)
            {
                if (!Twitter.AccountInfor.IsAuthenticated)
                {
                    MessageBox.Show("Twitterアカウントにログインしてください。");
                    goto return_function;
                }
                if (!SaveLikeSettings(out var error))
                {
                    MessageBox.Show(error);
                    goto return_function;
                }
                // The pause flag, the queued ids, the position and the count are cleared only when
                // starting, so each run begins from an empty queue.
                IsLikePausing = false;
                LikeIdsList.Clear();
                LikeIndex = -1;
                LikeCount = 0;
            }
            // Starting arms the first tick 100 ms later. Stopping disables the timer; the interval
            // is also reset then but has no effect.
            LikeTimer.Interval = 100;
            LikeTimer.Enabled = IsLikeRunning;
            return;

            return_function:
            UpdateUIByLikeRunning(false);
        }

        /// <summary>
        /// Queues ids of the user's tweets not yet liked, newest first, at most limit, reading the
        /// timeline 200 at a time. False when the job stops or a page cannot be read.
        /// </summary>
        private bool GetLikerTweetIdsList(ref List<string> list, string screen_name, int limit)
        {
            // An empty max_id asks for the newest page first.
            var max_id = "";
            while (list.Count < limit)
            {
                // The job state is checked before every page, so a stop during a long fetch ends
                // the loop at the next page.
                if (!IsLikeRunning) return false;
                var statuses = Twitter.GetUserTimeline(screen_name, true, 200, max_id, out var msg);
                // A null result means the timeline could not be read. Its message is logged and
                // the caller gets false.
                if (statuses == null)
                {
                    AddLikeLog(msg);
                    return false;
                }
                // An empty page means the timeline is exhausted; whatever has been queued so far
                // is kept and counts as success.
                if (statuses.Count == 0) return true;
                foreach (JObject status in statuses)
                {
                    var id = (string)status.SelectToken("id_str", false);
                    // max_id follows the last id seen, so the next request continues below it. The
                    // Contains check keeps a tweet that appears again on the next page from being
                    // queued twice.
                    max_id = id;
                    // A missing "favorited" field counts as not liked, so only a tweet explicitly
                    // marked as liked is skipped.
                    if ((bool?)status.SelectToken("favorited", false) != true && !list.Contains(id))
                    {
                        list.Add(id);
                        // The method returns as soon as limit ids are queued, even partway through
                        // a page.
                        if (list.Count >= limit) return true;
                    }
                }
                // This waits one second between pages and blocks whichever thread is calling.
                Thread.Sleep(1000);
            }
            return true;
        }

        /// <summary>
        /// This follows BtnRunLike_Click step by step for the like-new-tweets job: toggle first,
        /// undo on a failed login or settings check, reset state on start, and arm or disarm its
        /// own timer.
        /// </summary>
        private void BtnRunLikeNewTweet_Click(object sender, RoutedEventArgs e)
        {
            UpdateUIByLikeNewTweetRunning(!IsLikeNewTweetRunning);
            if (IsLikeNewTweetRunning)
            {
                if (!Twitter.AccountInfor.IsAuthenticated)
                {
                    MessageBox.Show("Twitterアカウントにログインしてください。");
                    goto return_function;
                }
                if (!SaveLikeNewTweetSettings(out var error))
                {
                    MessageBox.Show(error);
                    goto return_function;
                }
                IsLikeNewTweetPausing = false;
                LikeNewTweetIdsList.Clear();
                LikeNewTweetIndex = -1;
                LikeNewTweetCount = 0;
            }
            LikeNewTweetTimer.Interval = 100;
            LikeNewTweetTimer.Enabled = IsLikeNewTweetRunning;
            return;

            return_function:
            UpdateUIByLikeNewTweetRunning(false);
        }

        #endregion

        #region Retweet tweet

        /// <summary>
        /// Each call adds one more handler to Elapsed, so calling this twice would run every tick
        /// twice.
        /// </summary>
        private void InitRetweetTweet()
        {
            RetweetTweetTimer.Elapsed += RetweetTweetTimer_Elapsed;
        }

        /// <summary>
        /// One retweet a tick, going round the listed tweets. A tweet this account has retweeted
        /// is unretweeted first so it can be retweeted again. Limit retweets end a round: with
        /// Loop the next one starts after the loop delay, without it the job stops.
        /// </summary>
        private void RetweetTweetTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A job stopped between ticks ends through return_function, which also updates the UI.
            if (!IsRetweetTweetRunning)
                goto return_function;
            // While CheckPausing returns true the tick does no work, only re-arms itself. The
            // timer fires once per Start, so every path that keeps the job alive must call Start.
            if (CheckPausing(ref IsRetweetTweetPausing, AddRetweetTweetLog))
            {
                // Intervals here are in minutes. For example, a random value of 3 gives 3 * 60 *
                // 1000 = 180000 ms.
                RetweetTweetTimer.Interval = Utilities.Random(RetweetTweetConfig.IntervalMin, RetweetTweetConfig.IntervalMax) * 60 * 1000;
                RetweetTweetTimer.Start();
                return;
            }

            // The index wraps with modulo. From -1 with three tweets it goes 0, 1, 2, 0 and so on.
            // Tweets must hold at least one entry, because a count of zero makes the modulo throw.
            RetweetTweetIndex = (RetweetTweetIndex + 1) % RetweetTweetConfig.Tweets.Count;
            var url = RetweetTweetConfig.Tweets[RetweetTweetIndex];
            var mat = Regex.Match(url, @"(?<=\/status\/)\d+");
            // An entry without a /status/ id is logged and skipped, but still uses up this tick.
            if (!mat.Success)
            {
                AddRetweetTweetLog($"[{url}] ツイートが無効です");
            }
            else
            {
                var tweetId = mat.Value;
                // When the tweet info cannot be read, the retweeted check is skipped and a plain
                // retweet is tried.
                var info = Twitter.GetTweetInfor(tweetId, out _);
                // A successful unretweet makes this condition false, so control falls through to
                // the retweet in the same tick. A failed unretweet skips the retweet and counts
                // nothing.
                if (info != null && (bool?)info.SelectToken("retweeted", false) == true && !TwitterV2.Unretweet(tweetId, out _))
                {
                    // A limit message is logged only when CheckTwitterKeyLimited returns true;
                    // other failures leave no log here.
                    if (CheckTwitterKeyLimited(out var error))
                        AddRetweetTweetLog(error);
                }
                else if (TwitterV2.Retweet(tweetId, out _))
                {
                    // Only successful retweets count toward Limit, so failures make a round take
                    // more ticks.
                    ++RetweetTweetCount;
                    AddRetweetTweetLog($"[{tweetId}] 成功したRT");
                    AddRetweetTweetLog($"{RetweetTweetConfig.Limit}件中{RetweetTweetCount}件のRT完了");
                }
                else if (CheckTwitterKeyLimited(out var error))
                    AddRetweetTweetLog(error);
            }

            // The API calls above can take a while, so a stop pressed meanwhile is honoured before
            // the timer is re-armed.
            if (!IsRetweetTweetRunning)
                goto return_function;
            // When Limit is reached and Loop is set, the count starts over and the next round
            // waits a loop delay in minutes. The tweet index is not reset, so the next round
            // continues from the next tweet.
            if (RetweetTweetCount >= RetweetTweetConfig.Limit)
            {
                if (!RetweetTweetConfig.Loop)
                    goto return_function;
                RetweetTweetCount = 0;
                RetweetTweetTimer.Interval = Utilities.Random(RetweetTweetConfig.LoopDelayMin, RetweetTweetConfig.LoopDelayMax) * 60 * 1000;
            }
            else
                RetweetTweetTimer.Interval = Utilities.Random(RetweetTweetConfig.IntervalMin, RetweetTweetConfig.IntervalMax) * 60 * 1000;
            RetweetTweetTimer.Start();
            return;

            // Every path that ends the job converges here.
            return_function:
            UpdateUIByRetweetTweetRunning(false);
        }

        #endregion

        #region MultiAction

        /// <summary>
        /// Each save runs on its own thread, so the event raiser is not blocked. Config is read
        /// when that thread runs, not when the event fired, and two quick updates may reach the
        /// database in either order.
        /// </summary>
        private void TabMultiAction_ConfigUpdated(object sender, EventArgs e)
        {
            new Thread(() =>
            {
                if (SQL.CheckMultiActionConfigExist(AccountModel)) SQL.UpdateMultiActionConfig(TabMultiAction.Config, AccountModel);
                else SQL.InsertMultiActionConfig(TabMultiAction.Config, AccountModel);
            }).Start();
        }

        /// <summary>
        /// The reply is updated when it already exists for the account, otherwise inserted.
        /// </summary>
        private void TabMultiAction_ReplyUpdated(object sender, ReplyModel e)
        {
            new Thread(() =>
            {
                if (SQL.CheckMultiActionReplyExist(e, AccountModel)) SQL.UpdateMultiActionReply(e, AccountModel);
                else SQL.InsertMultiActionReply(e, AccountModel);
            }).Start();
        }

        /// <summary>
        /// The reply is deleted only when it exists for the account, so deleting an unsaved reply
        /// does nothing.
        /// </summary>
        private void TabMultiAction_ReplyDeleted(object sender, ReplyModel e)
        {
            new Thread(() =>
            {
                if (SQL.CheckMultiActionReplyExist(e, AccountModel)) SQL.DeleteMultiActionReply(e, AccountModel);
            }).Start();
        }

        /// <summary>
        /// An import replaces all stored replies. The table is cleared first, then the current list
        /// is written.
        /// </summary>
        private void TabMultiAction_RepliesImported(object sender, EventArgs e)
        {
            new Thread(() =>
            {
                SQL.DeleteAllMultiActionReplies(AccountModel);
                var replies = new List<ReplyModel>();
                // RepliesList is copied inside Dispatcher.Invoke, so it is read on the UI thread
                // and the database work uses the copy.
                Dispatcher.Invoke(() => replies.AddRange(TabMultiAction.RtbReply.RepliesList));
                // An empty import leaves the table empty, because no insert is attempted.
                if (replies.Count > 0) SQL.InsertMultiActionReplies(replies, AccountModel);
            }).Start();
        }

        /// <summary>
        /// All stored replies for the account are removed on a background thread.
        /// </summary>
        private void TabMultiAction_RepliesDeleted(object sender, EventArgs e)
        {
            new Thread(() => SQL.DeleteAllMultiActionReplies(AccountModel)).Start();
        }

        /// <summary>
        /// Marks the tab header, refuses to start without a signed-in account, and on start
        /// empties the queues and counters and arms the first tick.
        /// </summary>
        private void TabMultiAction_IsRunningChanged(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                TbiMultiAction.Header = TabMultiAction.IsRunning ? "▶ マルチアクション" : "マルチアクション";
            });

            UpdateAccountByRunning();

            // A start is refused when the account has no RestID. The like buttons check
            // Twitter.AccountInfor.IsAuthenticated instead.
            if (TabMultiAction.IsRunning && string.IsNullOrEmpty(AccountModel.RestID))
            {
                MessageBox.Show("Twitterアカウントにログインしてください。");
                TabMultiAction.UpdateUIByRunning(false);
                return;
            }

            if (TabMultiAction.IsRunning)
            {
                ResetMultiAction();
                TabMultiAction.IsPausing = false;
                // Only a start resets the queues and arms a 100 ms first tick. A stop just
                // disables the timer below, and the queues stay as they were until the next start.
                TabMultiAction.ActionTimer.Interval = 100;
            }
            TabMultiAction.ActionTimer.Enabled = TabMultiAction.IsRunning;
        }

        private void ResetMultiAction()
        {
            TabMultiAction.RetweetIdsList.Clear();
            TabMultiAction.LikeIdsList.Clear();
            TabMultiAction.FollowIdsList.Clear();
            TabMultiAction.ReplyIdsList.Clear();
            TabMultiAction.RetweetCount = 0;
            TabMultiAction.LikeCount = 0;
            TabMultiAction.FollowCount = 0;
            TabMultiAction.ReplyCount = 0;
            // CurrentIndex -1 means no keyword or user has been read yet. The refill loop
            // increments before use, so the first source read is index 0.
            TabMultiAction.CurrentIndex = -1;
        }

        /// <summary>
        /// One tick: refills the empty queues from the next keywords or users, then does one of
        /// each enabled action that still has work, and sets the next tick or ends the round.
        /// </summary>
        private void MultiActionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var tab = TabMultiAction;
            var config = tab.Config;
            // Returning without Start leaves the one-shot timer idle, which ends the job.
            if (!tab.IsRunning) return;
            if (CheckPausing(ref tab.IsPausing, tab.AddLog))
            {
                // Unlike the other jobs, the action interval here is in seconds. For example, 10
                // gives 10000 ms.
                tab.ActionTimer.Interval = Utilities.Random(config.IntervalMin, config.IntervalMax) * 1000;
                tab.ActionTimer.Start();
                return;
            }

            // Type 0 draws targets from keywords; any other type draws them from usernames.
            var sources = config.Type == 0 ? config.Keywords : config.Usernames;
            // Sources are read one after another while CheckAnyEmpty is true and any are left.
            // With three keywords and an empty like queue after keyword 0, keyword 1 is read in
            // the same tick. A source that fills everything stops the advance.
            while (tab.CheckAnyEmpty() && tab.CurrentIndex < sources.Count - 1)
            {
                tab.CurrentIndex++;
                if (!(config.Type == 0 ? GetMultiActionSearchTargets(sources[tab.CurrentIndex]) : GetMultiActionFollowerTargets(sources[tab.CurrentIndex])))
                {
                    // A failed fetch, or a stop during fetching, ends the job.
                    tab.UpdateUIByRunning(false);
                    return;
                }
            }

            // At most one of each enabled action runs per tick, in the order retweet, like,
            // follow, reply. Each id is removed before its call, so a failed id is dropped, not
            // retried.
            if (config.IsRetweet && !tab.CheckRetweetDone() && !tab.CheckRetweetEmpty())
            {
                var id = tab.RetweetIdsList[0];
                tab.RetweetIdsList.RemoveAt(0);
                var success = TwitterV2.Retweet(id, out var error);
                if (success) tab.RetweetCount++;
                AddMultiActionLog(success, $"[{id}] RT", error);
            }
            if (config.IsLike && !tab.CheckLikeDone() && !tab.CheckLikeEmpty())
            {
                var id = tab.LikeIdsList[0];
                tab.LikeIdsList.RemoveAt(0);
                var success = TwitterV2.LikeTweet(id, out var error);
                if (success) tab.LikeCount++;
                AddMultiActionLog(success, $"[{id}] いいね", error);
            }
            if (config.IsFollow && !tab.CheckFollowDone() && !tab.CheckFollowEmpty())
            {
                var id = tab.FollowIdsList[0];
                tab.FollowIdsList.RemoveAt(0);
                var success = TwitterV2.FollowUser(id, out var error);
                if (success)
                {
                    // Stored with the time of the follow, so the auto-unfollow job can undo it.
                    SQL.InsertFollowingUser(id, AccountModel);
                    tab.FollowCount++;
                }
                AddMultiActionLog(success, $"[{id}] フォロー", error);
            }
            if (config.IsReply && !tab.CheckReplyDone() && !tab.CheckReplyEmpty())
            {
                var target = tab.ReplyIdsList[0];
                tab.ReplyIdsList.RemoveAt(0);
                // When no reply text is available, the target is logged and dropped, and the job
                // keeps running.
                var reply = GetMultiActionReplyTemplate();
                if (reply == null)
                {
                    tab.AddLog("リプはありません");
                }
                else
                {
                    var success = ReplyTweet(reply.Text, target.ScreenName, target.ID, out var error);
                    if (success) tab.ReplyCount++;
                    AddMultiActionLog(success, $"[{target.ScreenName}][{target.ID}] リプ", error);
                }
            }

            // A stop pressed during the actions is honoured before re-arming.
            if (!tab.IsRunning) return;
            // A round ends when every action is done, or when every action is done or out of
            // targets with no source left. With two keywords, CurrentIndex 1, likes done and an
            // empty retweet queue, the round ends.
            if (tab.CheckAllDone() || (tab.CheckAllDoneOrEmpty() && tab.CurrentIndex >= sources.Count - 1))
            {
                // Without Loop the job logs completion and stops.
                if (!config.Loop)
                {
                    tab.AddLog("完了しました");
                    tab.UpdateUIByRunning(false);
                    return;
                }
                // With Loop the queues, counts and source index are cleared, and the next round
                // starts after a loop delay in minutes.
                ResetMultiAction();
                tab.ActionTimer.Interval = Utilities.Random(config.LoopDelayMin, config.LoopDelayMax) * 60 * 1000;
            }
            else
            {
                tab.ActionTimer.Interval = Utilities.Random(config.IntervalMin, config.IntervalMax) * 1000;
            }
            tab.ActionTimer.Start();
        }

        /// <summary>
        /// The action text gets a success or error suffix. Only a failure also checks for a key
        /// limit and logs its message.
        /// </summary>
        private void AddMultiActionLog(bool success, string action, string error)
        {
            TabMultiAction.AddLog(action + (success ? " 成功" : " エラー - " + error));
            if (!success && CheckTwitterKeyLimited(out var limited)) TabMultiAction.AddLog(limited);
        }

        /// <summary>
        /// Queues one author and, with a tweet, the tweet itself, for each enabled action whose
        /// queue is not full: tweets not yet retweeted or liked, authors not yet followed, and
        /// every tweet as a reply target.
        /// </summary>
        private void AddMultiActionTargets(JObject user, JObject status)
        {
            var tab = TabMultiAction;
            // A null user yields a null id and adds nothing.
            var userId = (string)user?.SelectToken("id_str", false);
            // The running account never targets itself.
            if (userId == null || userId == AccountModel.RestID) return;
            // A missing "following" field counts as not followed, so the author is queued.
            if (tab.Config.IsFollow && !tab.CheckFollowFull() && (bool?)user.SelectToken("following", false) != true && !tab.FollowIdsList.Contains(userId))
                tab.FollowIdsList.Add(userId);
            // A follower with no embedded latest tweet can still be queued for follow, but for
            // nothing else.
            if (status == null) return;
            var id = (string)status.SelectToken("id_str", false);
            // Retweet and like need the flag to be explicitly false; a missing field keeps the
            // tweet out of those queues.
            if (tab.Config.IsRetweet && !tab.CheckRetweetFull() && (bool?)status.SelectToken("retweeted", false) == false && !tab.RetweetIdsList.Contains(id))
                tab.RetweetIdsList.Add(id);
            if (tab.Config.IsLike && !tab.CheckLikeFull() && (bool?)status.SelectToken("favorited", false) == false && !tab.LikeIdsList.Contains(id))
                tab.LikeIdsList.Add(id);
            // Reply targets have no state check and are kept unique by tweet ID. The author's
            // screen name is stored with the target for the reply.
            if (tab.Config.IsReply && !tab.CheckReplyFull() && !tab.ReplyIdsList.Any(t => t.ID == id))
                tab.ReplyIdsList.Add(new TWEET_DATA { ID = id, ScreenName = (string)user.SelectToken("screen_name", false) });
        }

        /// <summary>
        /// Pages through recent tweets for the keyword until every queue is full or no page is
        /// left. False when the job stops or a page cannot be read.
        /// </summary>
        private bool GetMultiActionSearchTargets(string keyword)
        {
            var max_id = "0";
            // Pages are read until CheckAllFull is true or the search runs out.
            while (!TabMultiAction.CheckAllFull())
            {
                if (!TabMultiAction.IsRunning) return false;
                var result = Twitter.GetRecentSearch(keyword, 100, max_id);
                if (result == null)
                {
                    TabMultiAction.AddLog($"[{keyword}] ツイートリストの取得に失敗しました");
                    return false;
                }
                // A missing "statuses" array is treated as empty, so the page adds nothing.
                foreach (JObject status in (JArray)result.SelectToken("statuses", false) ?? new JArray())
                {
                    AddMultiActionTargets(status.SelectToken("user", false) as JObject, status);
                }
                // The next max_id is taken from the digits after "max_id=" in next_results. A
                // missing field becomes "", which fails to match and ends paging with success.
                var match = Regex.Match((string)result.SelectToken("search_metadata.next_results", false) ?? "", @"(?<=max_id=)\d+");
                if (!match.Success) return true;
                max_id = match.Value;
                Thread.Sleep(1000);
            }
            return true;
        }

        /// <summary>
        /// Pages through the user's followers, with the latest tweet of each, until every queue is
        /// full or no page is left. False when the job stops or a page cannot be read.
        /// </summary>
        private bool GetMultiActionFollowerTargets(string screenName)
        {
            // Cursor "-1" asks for the first page and "0" means no page is left, following the
            // Twitter cursoring convention.
            var cursor = "-1";
            while (cursor != "0" && !TabMultiAction.CheckAllFull())
            {
                if (!TabMultiAction.IsRunning) return false;
                var result = Twitter.GetFollowers(screenName, cursor, 200);
                if (result == null)
                {
                    TabMultiAction.AddLog($"[{screenName}] フォロワーの取得に失敗しました");
                    return false;
                }
                foreach (JObject user in (JArray)result.SelectToken("users", false) ?? new JArray())
                {
                    // Each follower is passed together with its embedded latest tweet, which may
                    // be absent.
                    AddMultiActionTargets(user, user.SelectToken("status", false) as JObject);
                }
                // A missing next_cursor_str becomes "0", which ends the loop after this page.
                cursor = (string)result.SelectToken("next_cursor_str", false) ?? "0";
                Thread.Sleep(1000);
            }
            return true;
        }

        /// <summary>
        /// Takes a reply text as CommentTab.GetReplyTemplate does: each confirmed reply once a
        /// round, shuffled when ShuffReply is on. Null when no reply is confirmed.
        /// </summary>
        private ReplyModel GetMultiActionReplyTemplate()
        {
            var table = TabMultiAction.RtbReply;
            // When the idle list runs out, it is refilled on the UI thread with every reply not
            // being edited, each marked IDLE.
            if (table.IdleRepliesList.Count == 0)
            {
                Dispatcher.Invoke(() =>
                {
                    foreach (var item in table.RepliesList.Where(r => !r.IsEditing))
                    {
                        item.Status = STATUS_TYPE.IDLE;
                        table.IdleRepliesList.Add(item);
                    }
                });
            }
            // Null comes back when every reply is being edited or the list is empty.
            if (table.IdleRepliesList.Count == 0) return null;
            // Without shuffling, replies go in list order. With A, B and C, the picks are A, B, C,
            // then a refill and A again.
            var found = TabMultiAction.Config.ShuffReply
                ? table.IdleRepliesList[Utilities.Random(0, table.IdleRepliesList.Count - 1)]
                : table.IdleRepliesList.First();
            // The chosen reply leaves the idle list, so it is not picked again until the next
            // refill.
            table.IdleRepliesList.Remove(found);
            return found;
        }

        #endregion

        #region Comment

        private void InitComment()
        {
            // The tab's UI is initialised before any handler is attached.
            TabComment.InitUI();

            TabComment.ConfigUpdated += TabComment_ConfigUpdated;
            TabComment.IsRunningChanged += TabComment_IsRunningChanged;
            TabComment.RtbReply.ReplyUpdated += TabComment_ReplyUpdated;
            TabComment.RtbReply.ReplyDeleted += TabComment_ReplyDeleted;
            TabComment.RtbReply.RepliesImported += TabComment_RepliesImported;
            TabComment.RtbReply.RepliesDeleted += TabComment_RepliesDeleted;

            // The login, logout, profile and update-friend controls inside the tab are routed to
            // this window's own handlers for them.
            TabComment.UCCustom.BtnLogin.Click += BtnLogin_Click;
            TabComment.UCCustom.BtnLogout.Click += BtnLogout_Click;
            TabComment.UCCustom.ImgProfile.MouseLeftButtonUp += ImgProfile_MouseLeftButtonUp;
            TabComment.UCCustom.BtnUpdateFriend.Click += BtnUpdateFriend_Click;

            // Each tick of the tab's timer runs CommentTimer_Elapsed.
            TabComment.ActionTimer.Elapsed += CommentTimer_Elapsed;
        }

        /// <summary>
        /// This stores the comment config the same way the multi-action config is stored: a
        /// background thread that updates or inserts.
        /// </summary>
        private void TabComment_ConfigUpdated(object sender, EventArgs e)
        {
            new Thread(() =>
            {
                if (SQL.CheckCommentConfigExist(AccountModel)) SQL.UpdateCommentConfig(TabComment.Config, AccountModel);
                else SQL.InsertCommentConfig(TabComment.Config, AccountModel);
            }).Start();
        }

        private void TabComment_ReplyUpdated(object sender, ReplyModel e)
        {
            new Thread(() =>
            {
                if (SQL.CheckCommentReplyExist(e, AccountModel)) SQL.UpdateCommentReply(e, AccountModel);
                else SQL.InsertCommentReply(e, AccountModel);
            }).Start();
        }

        private void TabComment_ReplyDeleted(object sender, ReplyModel e)
        {
            new Thread(() =>
            {
                if (SQL.CheckCommentReplyExist(e, AccountModel)) SQL.DeleteCommentReply(e, AccountModel);
            }).Start();
        }

        /// <summary>
        /// An import replaces all stored comment replies with a copy of the current list taken on
        /// the UI thread.
        /// </summary>
        private void TabComment_RepliesImported(object sender, EventArgs e)
        {
            new Thread(() =>
            {
                SQL.DeleteAllCommentReplies(AccountModel);
                var replies = new List<ReplyModel>();
                Dispatcher.Invoke(() => replies.AddRange(TabComment.RtbReply.RepliesList));
                if (replies.Count > 0) SQL.InsertCommentReplies(replies, AccountModel);
            }).Start();
        }

        private void TabComment_RepliesDeleted(object sender, EventArgs e)
        {
            new Thread(() => SQL.DeleteAllCommentReplies(AccountModel)).Start();
        }

        private void TabComment_IsRunningChanged(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                TbiComment.Header = TabComment.IsRunning ? "▶ 自動コメント" : "自動コメント";
            });

            UpdateAccountByRunning();

            // As with multi-action, a start needs a RestID, and a refused start is switched back
            // to stopped.
            if (TabComment.IsRunning && string.IsNullOrEmpty(AccountModel.RestID))
            {
                MessageBox.Show("Twitterアカウントにログインしてください。");
                TabComment.UpdateUIByRunning(false);
                return;
            }

            if (TabComment.IsRunning)
            {
                // On start, the queue, user position and count are cleared and the first tick is
                // set 100 ms ahead.
                TabComment.TweetIdsList.Clear();
                TabComment.UserIndex = -1;
                TabComment.Count = 0;
                TabComment.IsPausing = false;
                TabComment.ActionTimer.Interval = 100;
            }
            TabComment.ActionTimer.Enabled = TabComment.IsRunning;
        }

        /// <summary>
        /// One comment a tick, user by user through Config.Users, on tweets newer than the user's
        /// stored mark, oldest first. Waits MonitoringInterval minutes after the last user and
        /// after Limit comments, otherwise IntervalMin..IntervalMax minutes.
        /// </summary>
        private void CommentTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var tab = TabComment;
            var config = tab.Config;
            if (!tab.IsRunning) return;
            // A paused tick re-arms with the normal interval in minutes and does nothing else.
            if (CheckPausing(ref tab.IsPausing, tab.AddLog))
            {
                tab.ActionTimer.Interval = Utilities.Random(config.IntervalMin, config.IntervalMax) * 60 * 1000;
                tab.ActionTimer.Start();
                return;
            }

            // A new user's timeline is read only once the current queue is used up.
            if (tab.TweetIdsList.Count == 0)
            {
                tab.UserIndex++;
                // Running past the last user, including when Users is empty, jumps to next_user.
                // There the round resets and waits MonitoringInterval.
                if (tab.UserIndex >= config.Users.Count)
                    goto next_user;
                var screen_name = config.Users[tab.UserIndex];
                // Only the comments left in this run are requested. With Limit 10 and Count 7, at
                // most 3 tweets are queued.
                if (!GetCommentTweetsList(screen_name, config.Limit - tab.Count))
                {
                    tab.UpdateUIByRunning(false);
                    return;
                }
                // A user with nothing new moves on through next_user. When that user is not the
                // last, the next user is tried after only one second.
                if (tab.TweetIdsList.Count == 0)
                {
                    tab.AddLog($"[{screen_name}]新しいツイートはありません");
                    goto next_user;
                }
            }

            // A missing comment text stops the whole job before any target is taken.
            var reply = tab.GetReplyTemplate();
            if (reply == null)
            {
                tab.AddLog("コメント内容はありません");
                tab.UpdateUIByRunning(false);
                return;
            }
            // The mark is kept under the configured user name, while the reply goes to the screen
            // name stored with the tweet.
            var user = config.Users[tab.UserIndex];
            var target = tab.TweetIdsList[0];
            tab.TweetIdsList.RemoveAt(0);
            if (ReplyTweet(reply.Text, target.ScreenName, target.ID, out var error))
            {
                // The mark moves only on success, to the id just commented. Since the queue runs
                // oldest first, a later success also moves the mark past earlier failed tweets.
                if (SQL.CheckLatestCommentTweetExist(user, AccountModel)) SQL.UpdateLatestCommentTweet(user, target.ID, AccountModel);
                else SQL.InsertLatestCommentTweet(user, target.ID, AccountModel);
                tab.Count++;
                tab.AddLog($"[{user}][{target.ID}] 成功したコメント");
                tab.AddLog($"{config.Limit}件中{tab.Count}件のコメント完了");
                // On reaching Limit, the count restarts and the job waits MonitoringInterval
                // minutes. The user position and the remaining queue are kept, so the next tick
                // continues with them.
                if (tab.Count >= config.Limit)
                {
                    tab.Count = 0;
                    tab.ActionTimer.Interval = config.MonitoringInterval * 60 * 1000;
                    tab.ActionTimer.Start();
                    return;
                }
            }
            else
            {
                tab.AddLog($"[{user}][{target.ID}] エラー - {error}");
                if (CheckTwitterKeyLimited(out var limited)) tab.AddLog(limited);
            }

            if (!tab.IsRunning) return;
            // While tweets remain or later users exist, the next tick comes after a random
            // IntervalMin..IntervalMax minutes.
            if (tab.TweetIdsList.Count != 0 || tab.UserIndex < config.Users.Count - 1)
            {
                tab.ActionTimer.Interval = Utilities.Random(config.IntervalMin, config.IntervalMax) * 60 * 1000;
                tab.ActionTimer.Start();
                return;
            }

            // This point is reached past the last user, for a user with nothing new, or after the
            // last user's queue ends.
            next_user:
            if (!tab.IsRunning) return;
            // After the last user, the position returns to -1, the count clears and the job waits
            // MonitoringInterval minutes. Otherwise the next user is tried one second later.
            if (tab.UserIndex >= config.Users.Count - 1)
            {
                tab.UserIndex = -1;
                tab.Count = 0;
                tab.ActionTimer.Interval = config.MonitoringInterval * 60 * 1000;
            }
            else
                tab.ActionTimer.Interval = 1000;
            tab.ActionTimer.Start();
        }

        /// <summary>
        /// Queues the user's own tweets newer than the stored comment mark, oldest first, at most
        /// limit. The first visit stores the newest id as the mark and queues nothing. False when
        /// the job stops or a page cannot be read.
        /// </summary>
        private bool GetCommentTweetsList(string screen_name, int limit)
        {
            // latest is the stored mark for this user and account.
            var latest = SQL.GetLatestCommentTweet(screen_name, AccountModel);
            // A missing or unparsable mark leaves latestId at 0.
            long.TryParse(latest, out long latestId);
            var max_id = "";
            while (true)
            {
                if (!TabComment.IsRunning) return false;
                var timeline = Twitter.GetUserTimeline(screen_name, true, 200, max_id, out var error);
                if (timeline == null)
                {
                    TabComment.AddLog(error);
                    return false;
                }
                if (timeline.Count == 0) return true;
                foreach (JObject tweet in timeline)
                {
                    var id = (string)tweet.SelectToken("id_str", false);
                    // With no stored mark, the newest tweet becomes the mark and nothing is
                    // queued, so older tweets are never commented.
                    if (string.IsNullOrEmpty(latest))
                    {
                        SQL.InsertLatestCommentTweet(screen_name, id, AccountModel);
                        return true;
                    }
                    // Ids are compared as numbers. With mark 500 and a timeline of 530, 520, 500,
                    // the tweets 530 and 520 are queued and reading stops at 500.
                    if (long.TryParse(id, out long idLong) && idLong <= latestId) return true;
                    // max_id advances before the retweet check, so pages that hold only retweets
                    // still move paging forward.
                    max_id = id;
                    if (tweet.SelectToken("retweeted_status", false) != null) continue;
                    // Inserting at the front reverses the newest-first timeline. In the example,
                    // 520 comes before 530.
                    TabComment.TweetIdsList.Insert(0, new TWEET_DATA { ID = id, ScreenName = (string)tweet.SelectToken("user.screen_name", false) });
                    // Reading stops at limit. The tweets kept are the newest ones above the mark.
                    if (TabComment.TweetIdsList.Count >= limit) return true;
                }
                Thread.Sleep(1000);
            }
        }

        #endregion
    }
}
