/*
 * Start page whose buttons raise Navigate with a page key, plus two dismissible banners. The
 * shortcut banner appears only when the user hasn't been asked before, the app isn't installed and
 * no shortcuts exist yet. Both of its buttons set ShortcutAsked and save settings, so it is not
 * offered again. The registration banner is shown or hidden from outside through
 * ShowRegisterBanner, and closing it saves RegisterBannerClosed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using FenneNex.Services;

namespace FenneNex.Pages
{
    public partial class HomePage : System.Windows.Controls.UserControl
    {
        public event Action<string> Navigate;
        public HomePage()
        {
            InitializeComponent();
            if (!SettingsService.Current.ShortcutAsked && !InstallService.Installed && !InstallService.HasShortcuts)
                ShortcutBanner.Visibility = Visibility.Visible;
        }
        private void AddShortcuts_Click(object s, RoutedEventArgs e)
        {
            // The flag is saved before the shortcuts are created, so the banner won't return even
            // if creation fails.
            SettingsService.Current.ShortcutAsked = true;
            SettingsService.Save();
            try
            {
                InstallService.CreateShortcuts();
                ShortcutBannerTitle.Text = "Shortcuts added ✓";
                ShortcutBannerText.Text = "Pelrivia Screen Recorder is now on your Desktop and in the Start menu.";
            }
            catch (Exception ex)
            {
                Log.Error("Create shortcuts", ex);
                ShortcutBannerTitle.Text = "Could not add the shortcuts";
                ShortcutBannerText.Text = ex.Message;
            }
            // After either outcome, the banner stays open to show the result. The add button is
            // hidden, and the close button then just hides the banner.
            ShortcutBannerBtn.Visibility = Visibility.Collapsed;
            ShortcutBannerClose.ToolTip = "Hide";
        }
        private void CloseShortcut_Click(object s, RoutedEventArgs e)
        {
            SettingsService.Current.ShortcutAsked = true;
            SettingsService.Save();
            ShortcutBanner.Visibility = Visibility.Collapsed;
        }
        private void GoVideo(object s, RoutedEventArgs e) => Navigate?.Invoke("video");
        private void GoAudio(object s, RoutedEventArgs e) => Navigate?.Invoke("audio");
        private void GoScreenshot(object s, RoutedEventArgs e) => Navigate?.Invoke("screenshot");
        private void GoHistory(object s, RoutedEventArgs e) => Navigate?.Invoke("history");

        /// <summary>Shows or hides the registration banner.</summary>
        public void ShowRegisterBanner(bool show) =>
            RegisterBanner.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The register button leads to the "help" page.
        /// </summary>
        private void Register_Click(object s, RoutedEventArgs e) => Navigate?.Invoke("help");

        private void CloseBanner_Click(object s, RoutedEventArgs e)
        {
            SettingsService.Current.RegisterBannerClosed = true;
            SettingsService.Save();
            ShowRegisterBanner(false);
        }

        private void Website_Click(object sender, MouseButtonEventArgs e) => MainWindow.OpenWebsite();
    }
}
