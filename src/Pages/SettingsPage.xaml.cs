/*
 * Edits the saved settings. LoadValues copies SettingsService.Current into the controls, and
 * Save_Click copies them back, saves, and raises Saved. Combo boxes hold indexes, so each setting
 * is mapped to an index and back. A stored value outside a mapping shows as that box's default
 * entry and is replaced by the default's value on the next Save. Browse saves only the output
 * folder, at once. Reload refreshes the controls only after the page has loaded, because Loaded
 * itself calls LoadValues.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using FenneNex.Models;
using FenneNex.Services;

namespace FenneNex.Pages
{
    public partial class SettingsPage : System.Windows.Controls.UserControl
    {
        public event Action Saved;
        public SettingsPage()
        {
            InitializeComponent();
            // The label shows the slider value truncated to an integer.
            QualitySlider.ValueChanged += (_, _) => QualityLabel.Text = $"{(int)QualitySlider.Value}";
            Loaded += (_, _) => LoadValues();
        }

        public void Reload()
        {
            if (IsLoaded) LoadValues();
        }

        private void LoadValues()
        {
            var s = SettingsService.Current;
            FolderBox.Text = s.OutputFolder;
            // 24 fps maps to index 0 and 60 fps to index 2. Any other rate, say 50, shows as index
            // 1 and is saved back as 30.
            FpsBox.SelectedIndex = s.Framerate == 24 ? 0 : s.Framerate == 60 ? 2 : 1;
            QualitySlider.Value = s.Quality;
            QualityLabel.Text = $"{s.Quality}";
            HwChk.IsChecked = s.HardwareEncoding;
            CursorChk.IsChecked = s.ShowCursor;
            ClicksChk.IsChecked = s.HighlightClicks;
            // 0 maps to index 0 and 5 to index 2. Any other countdown shows as index 1, which
            // saves as 3 seconds.
            CountdownBox.SelectedIndex = s.CountdownSeconds == 0 ? 0 : s.CountdownSeconds == 5 ? 2 : 1;
            // An unlisted duration such as 10 minutes shows as index 0 and is saved back as 0.
            AutoStopBox.SelectedIndex = s.AutoStopMinutes switch { 5 => 1, 15 => 2, 30 => 3, 60 => 4, _ => 0 };
            WmChk.IsChecked = s.WatermarkEnabled;
            WmText.Text = s.WatermarkText;
            // Any format other than "jpg" shows as png.
            ShotFmtBox.SelectedIndex = s.ScreenshotFormat == "jpg" ? 1 : 0;
            HideOnRecChk.IsChecked = s.MinimizeToTrayOnRecord;
            CloseTrayChk.IsChecked = s.CloseToTray;
            PreviewChk.IsChecked = s.ShowPreviewAfterRecording;
            // Shows the first three parts of the version, e.g. "v1.2.3".
            VersionNow.Text = "This copy: v" + UpdateService.Current.ToString(3);
            InstallInfo.Text = InstallService.Installed
                ? "Installed in " + InstallService.ExeDir + ". Uninstall it from Windows Settings → Apps."
                : "Portable copy (no install): " + InstallService.ExePath;
            // The shortcut row is shown only for portable copies.
            ShortcutRow.Visibility = InstallService.Installed ? Visibility.Collapsed : Visibility.Visible;
            ShortcutStatus.Text = InstallService.HasShortcuts ? "Already on your Desktop and in the Start menu ✓" : "";
            FfmpegStatus.Text = FfmpegHelper.IsAvailable
                ? "ffmpeg found — trim and GIF export enabled. (" + FfmpegHelper.FfmpegPath + ")"
                : "ffmpeg not found — place ffmpeg.exe in the app's 'tools' folder to enable trim and GIF export.";
        }

        private void Shortcuts_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InstallService.CreateShortcuts();
                // The asked flag is saved only once the shortcuts have been created.
                SettingsService.Current.ShortcutAsked = true;
                SettingsService.Save();
                ShortcutStatus.Text = "Added to your Desktop and the Start menu ✓";
            }
            catch (Exception ex)
            {
                Log.Error("Create shortcuts", ex);
                ShortcutStatus.Text = "Could not add the shortcuts: " + ex.Message;
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts at the current output folder and is disposed when the method ends.
            using var dlg = new FolderBrowserDialog { SelectedPath = SettingsService.Current.OutputFolder, Description = "Choose output folder" };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                FolderBox.Text = dlg.SelectedPath;
                // The chosen folder is saved at once.
                SettingsService.Current.OutputFolder = dlg.SelectedPath;
                SettingsService.Save();
                SavedText.Text = "Output folder saved ✓";
                // Only the folder is saved here. Other edits stay in the controls until Save is
                // clicked.
                Saved?.Invoke();
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var s = SettingsService.Current;
            // The folder text is stored as typed, without checking that it exists.
            s.OutputFolder = FolderBox.Text;
            s.Framerate = FpsBox.SelectedIndex == 0 ? 24 : FpsBox.SelectedIndex == 2 ? 60 : 30;
            s.Quality = (int)QualitySlider.Value;
            s.HardwareEncoding = HwChk.IsChecked == true;
            s.ShowCursor = CursorChk.IsChecked == true;
            s.HighlightClicks = ClicksChk.IsChecked == true;
            s.CountdownSeconds = CountdownBox.SelectedIndex == 0 ? 0 : CountdownBox.SelectedIndex == 2 ? 5 : 3;
            s.AutoStopMinutes = AutoStopBox.SelectedIndex switch { 1 => 5, 2 => 15, 3 => 30, 4 => 60, _ => 0 };
            s.WatermarkEnabled = WmChk.IsChecked == true;
            s.WatermarkText = WmText.Text;
            s.ScreenshotFormat = ShotFmtBox.SelectedIndex == 1 ? "jpg" : "png";
            s.MinimizeToTrayOnRecord = HideOnRecChk.IsChecked == true;
            s.CloseToTray = CloseTrayChk.IsChecked == true;
            s.ShowPreviewAfterRecording = PreviewChk.IsChecked == true;
            SettingsService.Save();
            SavedText.Text = "Saved ✓";
            Saved?.Invoke();
        }

        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Update checks need the hosting MainWindow; in any other host the button does
            // nothing.
            if (!(Window.GetWindow(this) is MainWindow main)) return;
            CheckUpdateBtn.IsEnabled = false;
            UpdateStatus.Text = "Checking…";
            // The button stays disabled while the check is awaited, so only one check runs at a
            // time, and the status shows the text the check returns.
            UpdateStatus.Text = await main.CheckForUpdatesAsync(manual: true);
            CheckUpdateBtn.IsEnabled = true;
        }
    }
}
