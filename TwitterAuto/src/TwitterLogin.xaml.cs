/*
 * Wraps an embedded browser with refresh and close buttons and an address box showing the current
 * page; a progress bar spins while a page loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;


namespace TwitterAuto
{
    public partial class TwitterLogin : UserControl
    {
        public TwitterLogin()
        {
            InitializeComponent();
        }

        #region BrowserControl

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            WbrAuthBrowser.Refresh();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from the stop script is ignored, so the control is always hidden
                // afterwards.
                WbrAuthBrowser.InvokeScript("eval", "document.execCommand('Stop');");
            }
            catch { }
            Visibility = Visibility.Collapsed;
        }

        private void WbrAuthBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            PrbProgressBar.IsIndeterminate = true;
            PrbProgressBar.Visibility = Visibility.Visible;
        }

        private void WbrAuthBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            TbxBrowserUri.Text = WbrAuthBrowser.Source.AbsoluteUri;
            // Only stops the spinning; the progress bar stays visible.
            PrbProgressBar.IsIndeterminate = false;
        }

        #endregion

    }
}
