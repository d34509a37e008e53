/*
 * Side panel shared by the tabs. It shows either a login button or the logged-in profile with
 * name, handle, follow counts and picture, and it passes log and ad calls to the embedded
 * LogUserControl. UpdateProfile marshals to the UI thread, so it can be called from worker
 * threads.
 */
using MLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace TwitterAuto
{
    /// <summary>
    /// Interaction logic for CustomUserControl.xaml
    /// </summary>
    public partial class CustomUserControl : UserControl
    {
        //====================================================================================================
        // function
        //====================================================================================================
        public void AddLog(string history)
        {
            UCLog.AddLog(history);
        }
        public void UpdateAds(LLib.LICENSE_STATUS license, string banner, string url)
        {
            UCLog.UpdateAds(license, banner, url);
        }
        public void UpdateProfile(AccountModel accountModel)
        {
            // 設定
            bool isAuth = !string.IsNullOrEmpty(accountModel.RestID);
            Dispatcher.Invoke(() =>
            {
                // visibility
                BtnLogin.Visibility = isAuth ? Visibility.Collapsed : Visibility.Visible;
                // The login button and the profile grid share one cell, so exactly one of them is
                // visible at a time.
                GrdProfile.Visibility = isAuth ? Visibility.Visible : Visibility.Collapsed;

                if (isAuth)
                {
                    // text
                    TbxScreenName.Text = accountModel.Name + " (@" + accountModel.ScreenName + ")";
                    TbxFollowersCount.Text = accountModel.FollowersCount.ToString();
                    TbxFollowingCount.Text = accountModel.FollowingCount.ToString();

                    // profile
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    // ProfileImage must be an absolute URI, otherwise the Uri constructor throws
                    // inside the dispatched call.
                    img.UriSource = new Uri(accountModel.ProfileImage, UriKind.Absolute);
                    img.EndInit();
                    ImgProfile.Source = img;
                }
            });
        }

        //====================================================================================================
        // constructor
        //====================================================================================================
        public CustomUserControl()
        {
            InitializeComponent();
        }

        //====================================================================================================
        // event
        //====================================================================================================
        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
        }
        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
        }
        private void ImgProfile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }
        private void BtnUpdateFriend_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
