/*
 * Backs the video-recording settings page: the constructor copies the saved settings into the
 * controls, and most later edits write straight back through SettingsService.Save. The _loading
 * flag marks programmatic updates so that change handlers neither save half-built values nor raise
 * events while fields are being filled. The host listens to the page's events and calls
 * BuildConfig to get a VideoJobConfig snapshot of the chosen capture mode, audio, webcam and
 * target. After a recording, ShowSaved records the file path, which the rename, play and reveal
 * handlers then act on.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenneNex.Models;
using FenneNex.Services;
using FenneNex.Windows;
using Point = System.Drawing.Point;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace FenneNex.Pages
{
    public partial class VideoRecorderPage : UserControl
    {
        /// <summary>
        /// Raised only by the REC button handler; the page starts nothing itself, it only signals.
        /// </summary>
        public event Action RecordRequested;
        /// <summary>
        /// Raised by Audio_Click, the Webcam setter and Mode_Changed, but not by the SystemAudio or
        /// Microphone setters.
        /// </summary>
        public event Action OptionsChanged;
        /// <summary>
        /// Raised by the Webcam setter and by a camera change while the overlay is on.
        /// </summary>
        public event Action WebcamChanged;
        public event Action DevicesLoaded; // fires after cameras/mics are re-enumerated

        /// <summary>
        /// Path of the last recording passed to ShowSaved; null until then, and the saved-file
        /// handlers also check that it still exists.
        /// </summary>
        private string _savedPath;
        /// <summary>
        /// Starts true so that change handlers fired while the constructor fills the controls skip
        /// saving and raising events; it is cleared once setup is done.
        /// </summary>
        private bool _loading = true;

        public VideoRecorderPage()
        {
            InitializeComponent();

            var settings = SettingsService.Current;
            SysAudioChk.IsChecked = settings.CaptureSystemAudio;
            MicChk.IsChecked = settings.CaptureMicrophone;
            CamChk.IsChecked = settings.WebcamOverlay;
            WBox.Text = settings.RegionWidth.ToString();
            HBox.Text = settings.RegionHeight.ToString();
            XBox.Text = settings.RegionX.ToString();
            YBox.Text = settings.RegionY.ToString();
            // Index 0 is the entry that SetRegion and Size_TextChanged fall back to when the size
            // stops matching a preset.
            PresetBox.SelectedIndex = 0;
            FolderBox.Text = settings.OutputFolder;

            // Only "Custom" and "Window" are recognised; any other stored value, including null,
            // opens in full-screen mode.
            Mode = settings.CaptureMode switch
            {
                "Custom" => CaptureMode.Region,
                "Window" => CaptureMode.Window,
                _ => CaptureMode.FullScreen
            };

            // The mode falls back in the controls only; because _loading is still true, the stored
            // setting is not rewritten here.
            if (!OsInfo.WindowCaptureSupported)
            {
                ModeWindow.Visibility = Visibility.Collapsed;
                if (Mode == CaptureMode.Window) Mode = CaptureMode.FullScreen;
            }

            if (!OsInfo.LiveCameraSupported)
            {
                CamHint.Text = "The webcam is added to the corner of the video. (A live camera window needs Windows 10 or newer.)";
            }

            // From here on, user edits are persisted.
            _loading = false;
            UpdateRegionLabel();

            // Enumeration runs on every Loaded, so DevicesLoaded fires again each time the page is
            // reloaded, and the folder box is re-read from settings.
            Loaded += (_, _) =>
            {
                PopulateDevices();
                PopulateWindows();
                FolderBox.Text = SettingsService.Current.OutputFolder; // in case it changed
            };
        }

        // ---- public props the host uses ---------------------------------------------------

        public CaptureMode Mode
        {
            // Region is checked first, then Window; if neither radio is checked, the mode reads as
            // full screen.
            get => ModeCustom.IsChecked == true ? CaptureMode.Region
                 : ModeWindow.IsChecked == true ? CaptureMode.Window
                 : CaptureMode.FullScreen;
            // The panels are switched here as well, so setting the mode in code updates what is
            // shown.
            set
            {
                (value == CaptureMode.Region ? ModeCustom
                    : value == CaptureMode.Window ? ModeWindow
                    : ModeFull).IsChecked = true;
                ApplyModeVisibility();
            }
        }

        /// <summary>
        /// These setters persist immediately but, unlike Audio_Click, raise no OptionsChanged.
        /// </summary>
        public bool SystemAudio { get => SysAudioChk.IsChecked == true; set { SysAudioChk.IsChecked = value; PersistAudio(); } }
        public bool Microphone { get => MicChk.IsChecked == true; set { MicChk.IsChecked = value; PersistAudio(); } }

        private void Audio_Click(object sender, RoutedEventArgs e)
        {
            PersistAudio();
            OptionsChanged?.Invoke();
        }

        public bool Webcam
        {
            // Reads false when the checkbox is disabled because no camera was found, even if it is
            // still checked.
            get => CamChk.IsChecked == true && CamChk.IsEnabled;
            set
            {
                // While disabled, writes are ignored entirely: no setting is saved and no event is
                // raised.
                if (!CamChk.IsEnabled) return;
                CamChk.IsChecked = value;
                SettingsService.Current.WebcamOverlay = value;
                SettingsService.Save();
                WebcamChanged?.Invoke();
                OptionsChanged?.Invoke();
            }
        }

        public bool WebcamAvailable => CamChk.IsEnabled;
        public string SelectedCamera => (CamBox.SelectedItem as ComboBoxItem)?.Tag as string;

        /// <summary>
        /// Routed through the Webcam setter so a click is saved and raises both events.
        /// </summary>
        private void Cam_Click(object sender, RoutedEventArgs e) => Webcam = CamChk.IsChecked == true;

        private void CamBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during the camera-list refill in PopulateDevices and when clearing leaves no
            // selection; WebcamChanged fires only if the overlay is on, otherwise only the saved
            // device changes.
            if (_loading || CamBox.SelectedItem == null) return;
            SettingsService.Current.WebcamDevice = SelectedCamera;
            SettingsService.Save();
            if (Webcam) WebcamChanged?.Invoke();
        }

        private void PersistAudio()
        {
            var s = SettingsService.Current;
            s.CaptureSystemAudio = SysAudioChk.IsChecked == true;
            s.CaptureMicrophone = MicChk.IsChecked == true;
            SettingsService.Save();
        }

        // ---- devices ----------------------------------------------------------------------

        private void PopulateDevices()
        {
            // The prior flag is restored afterwards rather than forced to false, on both the
            // success and failure paths.
            bool wasLoading = _loading;
            try
            {
                // The old display's device name is kept so it can be reselected after the rebuild;
                // FindIndex gives -1 when that screen is gone, and Math.Max turns this into index
                // 0.
                var prevDisp = (DisplayBox.SelectedItem as ComboBoxItem)?.Tag;
                DisplayBox.Items.Clear();
                foreach (var s in WinFormsScreen.AllScreens)
                {
                    DisplayBox.Items.Add(new ComboBoxItem
                    {
                        Content = (s.Primary ? "Main screen" : s.DeviceName.Replace(@"\\.\", "")) +
                                  $"  ({s.Bounds.Width} × {s.Bounds.Height})",
                        Tag = s.DeviceName
                    });
                }
                DisplayBox.SelectedIndex = Math.Max(0, DisplayBox.Items.Cast<ComboBoxItem>()
                    .ToList().FindIndex(i => Equals(i.Tag, prevDisp)));

                MicBox.Items.Clear();
                // The default entry's null tag matches a null saved device, because Equals(null,
                // null) is true; the loop uses a case-sensitive match, and the last match wins.
                MicBox.Items.Add(new ComboBoxItem { Content = "Default microphone", Tag = null });
                foreach (var m in RecordingService.GetMicrophones())
                    MicBox.Items.Add(new ComboBoxItem { Content = m.FriendlyName, Tag = m.DeviceName });
                MicBox.SelectedIndex = 0;
                var wantedMic = SettingsService.Current.MicrophoneDevice;
                for (int i = 0; i < MicBox.Items.Count; i++)
                    if (Equals((MicBox.Items[i] as ComboBoxItem)?.Tag, wantedMic)) MicBox.SelectedIndex = i;

                // Set before clearing so that CamBox_Changed does not save the first camera over
                // the stored WebcamDevice during the refill.
                _loading = true;
                CamBox.Items.Clear();
                foreach (var c in RecordingService.GetCameras())
                    CamBox.Items.Add(new ComboBoxItem { Content = c.FriendlyName, Tag = c.DeviceName });
                if (CamBox.Items.Count > 0)
                {
                    CamBox.SelectedIndex = 0;
                    var wantedCam = SettingsService.Current.WebcamDevice;
                    // Matched without regard to case; if no entry matches, the first camera stays
                    // selected, but the setting is not changed.
                    for (int i = 0; i < CamBox.Items.Count; i++)
                        if (string.Equals((CamBox.Items[i] as ComboBoxItem)?.Tag as string, wantedCam,
                                StringComparison.OrdinalIgnoreCase))
                            CamBox.SelectedIndex = i;
                    CamChk.IsEnabled = true;
                }
                else
                {
                    // With no cameras, Webcam and BuildConfig both report false; the stored
                    // WebcamOverlay setting is left as it was.
                    CamChk.IsChecked = false;
                    CamChk.IsEnabled = false;
                    CamHint.Text = "No camera found.";
                }
                _loading = wasLoading;

                // Raised only after all three lists are rebuilt; a failure skips it.
                DevicesLoaded?.Invoke();
            }
            catch (Exception ex)
            {
                // On failure the lists may be partly filled; the message is shown in the status
                // line.
                _loading = wasLoading;
                Log.Error("Device enumeration failed", ex);
                StatusText.Text = "Device enumeration failed: " + ex.Message;
            }
        }

        private void RefreshWindows_Click(object sender, RoutedEventArgs e) => PopulateWindows();

        private void PopulateWindows()
        {
            try
            {
                WindowBox.Items.Clear();
                foreach (var w in RecordingService.GetWindows())
                {
                    // Skips this app's own windows, so the page cannot offer them as capture
                    // targets.
                    if (w.Title.StartsWith("Pelrivia Screen Recorder")) continue; // the app itself
                    WindowBox.Items.Add(new ComboBoxItem
                    {
                        Content = w.Title.Length > 60 ? w.Title.Substring(0, 60) + "…" : w.Title,
                        Tag = w.Handle
                    });
                }
                // An empty list leaves nothing selected, which BuildConfig reports as an error.
                if (WindowBox.Items.Count > 0) WindowBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                Log.Error("Window list failed", ex);
            }
        }

        // ---- custom region ----------------------------------------------------------------

        private void Mode_Changed(object sender, RoutedEventArgs e)
        {
            // Panels are switched even while loading; only saving and events are skipped.
            ApplyModeVisibility();
            if (_loading) return;
            // These strings are the reverse of the constructor's mapping.
            SettingsService.Current.CaptureMode = Mode switch
            {
                CaptureMode.Region => "Custom",
                CaptureMode.Window => "Window",
                _ => "FullScreen"
            };
            SettingsService.Save();
            // The window list is filled on demand if it is empty when window mode is chosen.
            if (Mode == CaptureMode.Window && WindowBox.Items.Count == 0) PopulateWindows();
            OptionsChanged?.Invoke();
        }

        private void ApplyModeVisibility()
        {
            // Guards against calls that arrive before the named panels exist.
            if (FullPanel == null) return; // not built yet
            var m = Mode;
            FullPanel.Visibility = m == CaptureMode.FullScreen ? Visibility.Visible : Visibility.Collapsed;
            CustomPanel.Visibility = m == CaptureMode.Region ? Visibility.Visible : Visibility.Collapsed;
            WindowPanel.Visibility = m == CaptureMode.Window ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Preset_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A preset's tag is "WIDTHxHEIGHT"; an empty tag is the custom entry, which changes
            // nothing.
            if (_loading || PresetBox.SelectedItem is not ComboBoxItem item || string.IsNullOrEmpty(item.Tag as string)) return;
            var parts = ((string)item.Tag).Split('x');
            var b = WinFormsScreen.PrimaryScreen.Bounds;
            // The preset is clamped to the main screen and centred on it: 1280x720 on a 1920 ×
            // 1080 screen at (0,0) gives x = 320, y = 180, while 1920x1080 on a 1366 × 768 screen
            // is clamped to the whole screen.
            int w = Math.Min(int.Parse(parts[0]), b.Width);
            int h = Math.Min(int.Parse(parts[1]), b.Height);
            // keepPreset keeps the chosen preset selected; SetRegion's _loading stops
            // Size_TextChanged from resetting it.
            SetRegion(new Rectangle(b.Left + (b.Width - w) / 2, b.Top + (b.Height - h) / 2, w, h), keepPreset: true);
        }

        private void Center_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadRegion(out var r)) return;
            // The target screen is the one under the region's centre point, and the region is
            // re-centred on it with its size unchanged.
            var b = WinFormsScreen.FromPoint(new Point(r.X + r.Width / 2, r.Y + r.Height / 2)).Bounds;
            SetRegion(new Rectangle(b.Left + (b.Width - r.Width) / 2, b.Top + (b.Height - r.Height) / 2, r.Width, r.Height), keepPreset: true);
        }

        private void SelectRegion_Click(object sender, RoutedEventArgs e) => PickRegionOnScreen();

        /// Hides this app's window and shows the drag-a-rectangle overlay.
        /// Returns true if a region was chosen; false if cancelled.
        public bool PickRegionOnScreen()
        {
            // The host is hidden while the overlay is up and shown again in finally only if it was
            // visible before, even if the picker throws.
            var host = Window.GetWindow(this);
            bool wasVisible = host?.IsVisible == true;
            host?.Hide();
            try
            {
                var picker = new RegionSelectorWindow();
                if (picker.ShowDialog() == true && picker.SelectedPhysical is Rectangle r)
                {
                    // The mode switches to Region before the region is applied, so a picked area
                    // is always used as a custom region.
                    Mode = CaptureMode.Region;
                    SetRegion(r, keepPreset: false);
                    return true;
                }
                return false;
            }
            finally
            {
                if (wasVisible) host?.Show();
            }
        }

        /// Sets the fields (without firing change-loops), persists, and updates the label.
        private void SetRegion(Rectangle r, bool keepPreset)
        {
            // Each box's TextChanged would otherwise save a mixed rectangle, such as a new width
            // with the old X; instead the region is saved once after all four are set.
            bool was = _loading; _loading = true;
            WBox.Text = r.Width.ToString();
            HBox.Text = r.Height.ToString();
            XBox.Text = r.X.ToString();
            YBox.Text = r.Y.ToString();
            // A region picked on screen no longer matches a preset, so the custom entry is
            // selected.
            if (!keepPreset) PresetBox.SelectedIndex = 0;
            _loading = was;
            SaveRegion();
            UpdateRegionLabel();
        }

        private void Size_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            // Only width or height edits break the preset match; moving X or Y keeps it. The flag
            // wrap stops Preset_Changed from re-applying a preset.
            if (sender == WBox || sender == HBox)
            {
                _loading = true; PresetBox.SelectedIndex = 0; _loading = false; // typed size ⇒ custom preset
            }
            // Saves on every keystroke; partial or invalid text fails TryReadRegion, so the last
            // valid region stays saved.
            SaveRegion();
            UpdateRegionLabel();
        }

        private void SaveRegion()
        {
            if (!TryReadRegion(out var r)) return;
            var s = SettingsService.Current;
            s.RegionX = r.X; s.RegionY = r.Y; s.RegionWidth = r.Width; s.RegionHeight = r.Height;
            SettingsService.Save();
        }

        private bool TryReadRegion(out Rectangle r)
        {
            r = default;
            // Null-conditional reads allow calls before the boxes exist; any unparsable field
            // makes the whole region invalid.
            if (!int.TryParse(WBox?.Text, out int w) || !int.TryParse(HBox?.Text, out int h) ||
                !int.TryParse(XBox?.Text, out int x) || !int.TryParse(YBox?.Text, out int y))
                return false;
            // Only the 16-pixel minimum is enforced; negative X or Y and oversized regions pass
            // and are adjusted later by NormalizeRegion.
            if (w < 16 || h < 16) return false;
            r = new Rectangle(x, y, w, h);
            return true;
        }

        private void UpdateRegionLabel()
        {
            if (RegionLabel == null) return;
            if (!TryReadRegion(out var r))
            {
                RegionLabel.Text = "Enter a size (min 16 × 16) and position in screen pixels.";
                return;
            }
            // The label previews NormalizeRegion against the screen under the region's centre, but
            // the region saved and passed to BuildConfig is the unadjusted one.
            var screen = WinFormsScreen.FromPoint(new Point(r.X + r.Width / 2, r.Y + r.Height / 2)).Bounds;
            var fixedR = RecordingService.NormalizeRegion(r, screen);
            RegionLabel.Text = fixedR.Size == r.Size && fixedR.Location == r.Location
                ? $"Will record {fixedR.Width} × {fixedR.Height} at ({fixedR.X}, {fixedR.Y}). A dashed frame marks the area while recording."
                : $"Adjusted to fit the screen: {fixedR.Width} × {fixedR.Height} at ({fixedR.X}, {fixedR.Y}) (sizes are rounded to even numbers).";
        }

        // ---- output folder ----------------------------------------------------------------

        private void Browse_Click(object sender, RoutedEventArgs e) => ChooseOutputFolder();

        /// Opens the folder picker and saves the choice. Returns false if the user cancelled.
        public bool ChooseOutputFolder()
        {
            // Opens at the current folder, and the dialog is disposed when the method returns.
            using var dlg = new WinFormsFolderBrowserDialog
            {
                SelectedPath = SettingsService.Current.OutputFolder,
                Description = "Choose where recordings are saved"
            };
            // Anything but OK leaves the setting and the box untouched.
            if (dlg.ShowDialog() != WinFormsDialogResult.OK) return false;
            SettingsService.Current.OutputFolder = dlg.SelectedPath;
            SettingsService.Save();
            FolderBox.Text = dlg.SelectedPath;
            return true;
        }

        /// Called by the host when the folder setting changed elsewhere.
        public void RefreshFolder() => FolderBox.Text = SettingsService.Current.OutputFolder;

        private void OpenFolder_Click(object sender, RoutedEventArgs e) => OpenOutputFolder();

        public static void OpenOutputFolder()
        {
            try
            {
                var dir = SettingsService.Current.OutputFolder;
                // Creates the folder if it is missing before Explorer opens it; the quotes keep
                // paths with spaces intact; failures are only logged.
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Error("Open folder failed", ex); }
        }

        // ---- start / stop -----------------------------------------------------------------

        /// Snapshot of the current page state into a job config.
        public VideoJobConfig BuildConfig(out string error)
        {
            // Returns null with a message in error when the chosen mode lacks a valid target;
            // otherwise error stays null.
            error = null;
            var cfg = new VideoJobConfig
            {
                SystemAudio = SysAudioChk.IsChecked == true,
                Microphone = MicChk.IsChecked == true,
                MicrophoneDevice = (MicBox.SelectedItem as ComboBoxItem)?.Tag as string,
                Webcam = CamChk.IsChecked == true && CamChk.IsEnabled,
                WebcamDevice = (CamBox.SelectedItem as ComboBoxItem)?.Tag as string
            };

            switch (Mode)
            {
                case CaptureMode.Region:
                    if (!TryReadRegion(out var r))
                    {
                        error = "Enter a valid custom size (at least 16 × 16) or use \"Select area on screen\".";
                        return null;
                    }
                    cfg.Mode = CaptureMode.Region;
                    cfg.Region = r;
                    break;
                case CaptureMode.Window:
                    IntPtr h;
                    var wTag = (WindowBox.SelectedItem as ComboBoxItem)?.Tag;
                    // The tag must be the window handle added by PopulateWindows; with no
                    // selection, the config is refused.
                    if (wTag is IntPtr ip) h = ip;
                    else { error = "Pick a window to record."; return null; }
                    cfg.Mode = CaptureMode.Window;
                    cfg.WindowHandle = h;
                    break;
                default:
                    cfg.Mode = CaptureMode.FullScreen;
                    // May be null if no display is selected.
                    cfg.DisplayDeviceName = (DisplayBox.SelectedItem as ComboBoxItem)?.Tag as string;
                    break;
            }

            // Building the config also saves the audio, microphone and webcam choices; the region
            // and the webcam device are saved by their own handlers.
            var s = SettingsService.Current;
            s.CaptureSystemAudio = cfg.SystemAudio;
            s.CaptureMicrophone = cfg.Microphone;
            s.MicrophoneDevice = cfg.MicrophoneDevice;
            s.WebcamOverlay = cfg.Webcam;
            SettingsService.Save();
            return cfg;
        }

        public void SetStatus(string text) => StatusText.Text = text;

        /// Raised when the user renames the just-saved recording.
        public event Action<string> SavedFileRenamed;

        public void ShowSaved(string path)
        {
            // Stored so that rename, play and reveal act on this file; a rename calls this again
            // with the new path.
            _savedPath = path;
            SavedName.Text = Path.GetFileName(path);
            SavedName.ToolTip = path;
            SavedPanel.Visibility = Visibility.Visible;
            StatusText.Text = "Saved. Rename it below, or hit REC for another one.";
        }

        private void RenameSaved_Click(object sender, RoutedEventArgs e)
        {
            // If the file has gone, the saved panel is hidden instead of opening the rename
            // dialog.
            if (_savedPath == null || !File.Exists(_savedPath))
            {
                StatusText.Text = "That file is no longer there (moved or deleted).";
                SavedPanel.Visibility = Visibility.Collapsed;
                return;
            }
            // A null result means the dialog was cancelled, and nothing changes.
            var newPath = RenameDialog.Rename(Window.GetWindow(this), _savedPath);
            if (newPath == null) return;
            ShowSaved(newPath);
            StatusText.Text = "Renamed.";
            SavedFileRenamed?.Invoke(newPath);
        }

        private void PlaySaved_Click(object sender, RoutedEventArgs e)
        {
            // Opened through the shell with its default program; a missing file is ignored
            // silently.
            if (_savedPath != null && File.Exists(_savedPath))
                try { Process.Start(new ProcessStartInfo(_savedPath) { UseShellExecute = true }); }
                catch (Exception ex) { Log.Error("Play failed", ex); }
        }

        private void ShowSaved_Click(object sender, RoutedEventArgs e)
        {
            // Explorer's /select reveals the file itself; without it, the page falls back to
            // opening the output folder.
            if (_savedPath != null && File.Exists(_savedPath))
                Process.Start("explorer.exe", $"/select,\"{_savedPath}\"");
            else OpenOutputFolder();
        }

        private void Rec_Click(object sender, RoutedEventArgs e) => RecordRequested?.Invoke();
    }
}
