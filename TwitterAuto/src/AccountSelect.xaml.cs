/*
 * Shows stored accounts in an overlay list and reports the user's choices to its host.
 * InitAccountsList fills AccountsList from the SQL store, and Loaded binds that list to the view.
 * UpdateAccountStates then sets each account's Restricted flag from a user lookup. Selection,
 * new-account requests and store deletions run on new threads, so handlers of NewAccountSelected
 * and AccountSelected run off the UI thread. Clicking the dimmed background hides the overlay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using MLib;
using TLib;
using ULib;
using SLib;
using System.Threading;

namespace TwitterAuto
{
    /// <summary>
    /// AccountSelect.xaml の相互作用ロジック
    /// </summary>
    public partial class AccountSelect : UserControl
    {
        #region Event selected account

        public event EventHandler NewAccountSelected;

        public event EventHandler<AccountModel> AccountSelected;

        #endregion

        #region Private

        /// <summary>
        /// Changed only through the Dispatcher, because loading and state updates may come from
        /// worker threads.
        /// </summary>
        private ObservableCollection<AccountModel> AccountsList = new ObservableCollection<AccountModel>();

        private void Initialize()
        {
            LsvAccounts.ItemsSource = AccountsList;
        }

        #endregion

        #region Public

        #region AccountsList

        /// <summary>
        /// When the store holds no accounts, the list stays empty and the new-account path starts
        /// instead.
        /// </summary>
        public void InitAccountsList()
        {
            this.Dispatcher.Invoke(() =>
            {
                AccountsList.Clear();
            });

            List<AccountModel> accountsList = new List<AccountModel>();
            SQL.ReadAccountsTable(ref accountsList);
            if (accountsList.Count == 0)
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Called with a null sender and null args, so NewAccountSelected receives null
                    // EventArgs in this case.
                    BtnNewAccount_Click(null, null);
                });
                return;
            }
            this.Dispatcher.Invoke(() =>
            {
                foreach (var account in accountsList)
                {
                    AccountsList.Add(account);
                }
            });
        }

        /// <summary>
        /// Makes one lookup per account and returns without changes if the guest token cannot be
        /// obtained. A null lookup result leaves that account's flag as it was.
        /// </summary>
        public void UpdateAccountStates(Twitter twitter)
        {
            string error;
            if (!twitter.UpdateGuestToken(out error))
            {
                return;
            }
            var accounts = this.Dispatcher.Invoke(() => new List<AccountModel>(AccountsList));
            foreach (var account in accounts)
            {
                var json = twitter.GetUserByScreenName(account.ScreenName, out error);
                if (json != null)
                {
                    // An account is restricted when its typename is UserUnavailable or
                    // profile_interstitial_type is non-empty; otherwise the flag is cleared.
                    if ((string)json.SelectToken("__typename", false) == "UserUnavailable")
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            account.Restricted = true;
                        });
                        continue;
                    }
                    else if (!string.IsNullOrEmpty((string)json.SelectToken("legacy.profile_interstitial_type", false)))
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            account.Restricted = true;
                        });
                        continue;
                    }
                    this.Dispatcher.Invoke(() =>
                    {
                        account.Restricted = false;
                    });
                }
            }
        }

        #endregion

        #endregion

        #region Event handler

        #region Base

        public AccountSelect()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Initialize();
        }

        #endregion

        #region AccountItem buttons

        /// <summary>
        /// Removes the account from the view at once, then deletes it from the store on a
        /// background thread, and only if it exists there.
        /// </summary>
        private void BtnDeleteAccount_Click(object sender, RoutedEventArgs e)
        {
            var account = (sender as Button).DataContext as AccountModel;
            this.Dispatcher.Invoke(() =>
            {
                AccountsList.Remove(account);
            });
            new Thread(() =>
            {
                if (SQL.CheckAccountExist(account))
                {
                    SQL.DeleteAccount(account);
                }
            }).Start();
        }

        #endregion

        #region Controls

        private void BtnNewAccount_Click(object sender, RoutedEventArgs e)
        {
            new Thread(() =>
            {
                NewAccountSelected?.Invoke(this, e);
            }).Start();
        }

        /// <summary>
        /// The white panel is a sibling of this background grid, so clicks inside the panel do not
        /// reach this handler.
        /// </summary>
        private void GrdBackground_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Visibility = Visibility.Collapsed;
        }

        private void LsvAccounts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early if the list field is not assigned yet. A cleared selection gives null
            // and raises nothing.
            if (LsvAccounts == null)
            {
                return;
            }
            var account = LsvAccounts.SelectedItem as AccountModel;
            if (account != null)
            {
                new Thread(() =>
                {
                    AccountSelected?.Invoke(this, account);
                }).Start();
            }
        }

        #endregion

        #endregion
    }
}
