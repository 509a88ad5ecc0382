/*
 * Binds a recorder settings page to the saved settings: the constructor copies the stored values
 * into the controls, and nearly every control handler writes its change straight back through
 * SettingsService.Save. Device, display and window lists are filled on Loaded, or by BuildConfig
 * if a recording starts before that. BuildConfig turns the current capture mode, region, window or
 * display, plus audio and webcam choices, into a VideoJobConfig or an error message. The _loading
 * flag keeps handlers that check it from saving while the code itself is setting control values.
 * Events tell the host when to record, when options or the webcam changed, and when a saved file
 * was renamed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenneNex.Models;
using FenneNex.Services;
using FenneNex.Windows;
using AudioDevice = ScreenRecorderLib.AudioDevice;
using CaptureMode = FenneNex.Services.CaptureMode;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using MessageBox = System.Windows.MessageBox;
using Point = System.Drawing.Point;
using RecordableCamera = ScreenRecorderLib.RecordableCamera;
using RecordableWindow = ScreenRecorderLib.RecordableWindow;
using Screen = System.Windows.Forms.Screen;

namespace FenneNex.Pages;

/// <summary>Video recorder page (toolbox style): capture area (full screen / custom size / window),
/// audio sources, optional webcam overlay, save folder.</summary>
public partial class VideoRecorderPage : UserControl
{
    /// <summary>
    /// Raised only by the REC button; the host starts the recording, usually after calling
    /// BuildConfig.
    /// </summary>
    public event Action? RecordRequested;
    public event Action? OptionsChanged;
    /// <summary>
    /// Raised when the webcam choice or the selected camera changes, so the host can start or stop
    /// its preview.
    /// </summary>
    public event Action? WebcamChanged;
    /// <summary>
    /// Raised at the end of a PopulateDevices run that completes without an exception.
    /// </summary>
    public event Action? DevicesLoaded;
    /// <summary>
    /// Carries the new full path after a successful rename of the last saved video.
    /// </summary>
    public event Action<string>? SavedFileRenamed;

    /// <summary>
    /// Starts true so that control changes made while the constructor runs do not save settings;
    /// handlers that check it skip their save while it is set.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Full path of the last saved video, set by ShowSaved and used by the rename, play and reveal
    /// buttons.
    /// </summary>
    private string? _savedPath;

    public VideoRecorderPage()
    {
        InitializeComponent();
        var s = SettingsService.Current;
        SysAudioChk.IsChecked = s.CaptureSystemAudio;
        MicChk.IsChecked = s.CaptureMicrophone;
        CamChk.IsChecked = s.WebcamOverlay;

        HaloChk.IsChecked = s.HighlightCursor;
        // Builds one radio-button swatch per halo colour; the one matching the saved colour (or
        // "Yellow" when none is saved) starts checked.
        foreach (var (name, color) in CursorHaloWindow.Colors)
        {
            var dot = new System.Windows.Controls.RadioButton
            {
                Style = (Style)FindResource("Swatch"), GroupName = "halo-colour", Tag = name, ToolTip = name,
                Background = new SolidColorBrush(color),
                IsChecked = name == (s.HaloColor ?? "Yellow"),
            };
            AutomationProperties.SetName(dot, name);
            // Spaces are stripped so that a colour name with spaces still gives a single-word
            // automation id.
            AutomationProperties.SetAutomationId(dot, "HaloColor" + name.Replace(" ", ""));
            // Attached after IsChecked is set, so the initial check does not run the handler.
            dot.Checked += HaloColor_Checked;
            HaloColors.Children.Add(dot);
        }
        foreach (var (name, _) in CursorHaloWindow.Sizes)
            HaloSizeBox.Items.Add(new ComboBoxItem { Content = name, Tag = name });
        // FindIndex returns -1 for an unknown saved size, and Math.Max turns that into the first
        // entry.
        HaloSizeBox.SelectedIndex = Math.Max(0, Array.FindIndex(CursorHaloWindow.Sizes,
            z => z.Name == (s.HaloSize ?? "Medium")));
        HaloOptions.IsEnabled = s.HighlightCursor;
        // webcam is a Pro feature: block the free plan from switching it on
        CamChk.Checked += (_, _) =>
        {
            // Pro users keep the check, and the !IsLoaded test lets checks made before the page is
            // loaded through.
            if (LicenseService.IsPro || !IsLoaded) return;
            CamChk.IsChecked = false;
            // Only a stored "on" value is cleared and announced, so repeated attempts do not save
            // again.
            if (SettingsService.Current.WebcamOverlay)
            {
                SettingsService.Current.WebcamOverlay = false;
                SettingsService.Save();
                WebcamChanged?.Invoke();
            }
            ProWindow.ShowFor(Window.GetWindow(this), "The webcam in the video is a Pro feature.");
        };
        WBox.Text = s.RegionWidth.ToString();
        HBox.Text = s.RegionHeight.ToString();
        XBox.Text = s.RegionX.ToString();
        YBox.Text = s.RegionY.ToString();
        PresetBox.SelectedIndex = 0;
        FolderBox.Text = s.OutputFolder;
        // The stored strings "Custom" and "Window" map to Region and Window; any other value,
        // including an unknown one, falls back to full screen.
        Mode = s.CaptureMode switch
        {
            "Custom" => CaptureMode.Region,
            "Window" => CaptureMode.Window,
            _ => CaptureMode.FullScreen,
        };

        if (!OsInfo.WindowCaptureSupported)
        {
            ModeWindow.Visibility = Visibility.Collapsed;   // window capture API is Win10 2004+
            // A saved Window mode cannot be used once its option is hidden, so it falls back to
            // full screen.
            if (Mode == CaptureMode.Window) Mode = CaptureMode.FullScreen;
        }
        if (!OsInfo.LiveCameraSupported)
            CamHint.Text = "The webcam is added to the corner of the video. (A live camera window needs Windows 10 or newer.)";

        _loading = false;
        UpdateRegionLabel();
        // Device and window enumeration waits until the page is loaded; the folder is read again
        // because settings can change between construction and display.
        Loaded += (_, _) =>
        {
            PopulateDevices();
            PopulateWindows();
            FolderBox.Text = SettingsService.Current.OutputFolder;
        };
    }

    // ------------------------------------------------------------ public

    public CaptureMode Mode
    {
        // Full screen is the answer whenever neither the custom nor the window option is checked.
        get => ModeCustom.IsChecked == true ? CaptureMode.Region
             : ModeWindow.IsChecked == true ? CaptureMode.Window
             : CaptureMode.FullScreen;
        set
        {
            (value == CaptureMode.Region ? ModeCustom : value == CaptureMode.Window ? ModeWindow : ModeFull).IsChecked = true;
            ApplyModeVisibility();
        }
    }

    /// <summary>Whether to also capture the system audio.</summary>
    public bool SystemAudio
    {
        get => SysAudioChk.IsChecked == true;
        // Setting either audio flag saves both flags together through PersistAudio.
        set { SysAudioChk.IsChecked = value; PersistAudio(); }
    }

    /// <summary>Whether to also capture the microphone.</summary>
    public bool Microphone
    {
        get => MicChk.IsChecked == true;
        set { MicChk.IsChecked = value; PersistAudio(); }
    }

    private void Halo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Ignores clicks that arrive before the page is loaded.
        if (!IsLoaded) return;
        SettingsService.Current.HighlightCursor = HaloChk.IsChecked == true;
        SettingsService.Save();
        // The colour and size options can be used only while the halo itself is on.
        HaloOptions.IsEnabled = HaloChk.IsChecked == true;
        OptionsChanged?.Invoke();
    }

    private void HaloColor_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        // Takes the colour name from the swatch's Tag, which the constructor set to the colour
        // name.
        if (!IsLoaded || (sender as System.Windows.Controls.RadioButton)?.Tag is not string name) return;
        SettingsService.Current.HaloColor = name;
        SettingsService.Save();
        CursorHaloWindow.Preview();
    }

    private void HaloSize_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || (HaloSizeBox.SelectedItem as ComboBoxItem)?.Tag is not string name) return;
        SettingsService.Current.HaloSize = name;
        SettingsService.Save();
        CursorHaloWindow.Preview();
    }

    private void Audio_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        PersistAudio();
        OptionsChanged?.Invoke();
        // device selection itself is read at record time (BuildConfig)
    }

    /// <summary>Optional webcam picture-in-picture bubble (toolbox style).</summary>
    public bool Webcam
    {
        // A disabled box (no camera found) counts as off even if it is still checked.
        get => CamChk.IsChecked == true && CamChk.IsEnabled;
        set
        {
            // Ignored when no camera was detected, so no setting is saved and no event is raised.
            if (!CamChk.IsEnabled) return;
            CamChk.IsChecked = value;
            SettingsService.Current.WebcamOverlay = value;
            SettingsService.Save();
            WebcamChanged?.Invoke();
            OptionsChanged?.Invoke();
        }
    }

    /// <summary>Whether a camera was detected.</summary>
    public bool WebcamAvailable => CamChk.IsEnabled;

    public string? SelectedCamera => (CamBox.SelectedItem as ComboBoxItem)?.Tag as string;

    private void Cam_Click(object? sender, RoutedEventArgs e)
    {
        // On the free plan a check is not stored here; the CamChk.Checked handler reverts it and
        // shows the upgrade window.
        if (CamChk.IsChecked == true && !LicenseService.IsPro)
        {
            // free plan → webcam is Pro (the Checked handler shows the window)
            return;
        }
        // Goes through the Webcam setter, which saves the setting and raises both WebcamChanged
        // and OptionsChanged.
        Webcam = CamChk.IsChecked == true;
    }

    /// <summary>Free-plan limits hint under the REC button (pro users: hidden).</summary>
    public void UpdatePlanHint()
    {
        // Only the Free state shows the hint; every other plan state hides it.
        if (LicenseService.State == PlanState.Free)
        {
            PlanHint.Text = "Free version: videos up to 10 min, 720p, with a small watermark. " +
                            "Webcam is Pro.  ⭐ Upgrade to Pro →";
            PlanHint.Visibility = Visibility.Visible;
        }
        else PlanHint.Visibility = Visibility.Collapsed;
        // Keeps the screen-reader name in step with the visible hint text.
        AutomationProperties.SetName(PlanHint, PlanHint.Text);
    }

    private void PlanHint_Click(object sender, MouseButtonEventArgs e)
        => ProWindow.ShowFor(Window.GetWindow(this), null);

    private void CamBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips selections made while the list is being filled.
        if (_loading || CamBox.SelectedItem == null) return;
        SettingsService.Current.WebcamDevice = SelectedCamera;
        SettingsService.Save();
        if (Webcam) WebcamChanged?.Invoke();   // start/stop the preview with the new camera
    }

    private void PersistAudio()
    {
        var s = SettingsService.Current;
        s.CaptureSystemAudio = SysAudioChk.IsChecked == true;
        s.CaptureMicrophone = MicChk.IsChecked == true;
        SettingsService.Save();
    }

    // ------------------------------------------------------------ devices

    private void PopulateDevices()
    {
        // Remembers the caller's flag so it can be restored on both the normal path and the
        // exception path.
        bool wasLoading = _loading;
        try
        {
            var prevDisp = (DisplayBox.SelectedItem as ComboBoxItem)?.Tag;   // keep current selection across refreshes
            DisplayBox.Items.Clear();
            foreach (var screen in Screen.AllScreens)
            {
                DisplayBox.Items.Add(new ComboBoxItem
                {
                    Content = $"{(screen.Primary ? "Main screen" : screen.DeviceName.Replace(@"\\.\", ""))}  " +
                              $"({screen.Bounds.Width} × {screen.Bounds.Height})",
                    Tag = screen.DeviceName,
                });
            }
            // When the previously selected display is gone, FindIndex gives -1 and Math.Max
            // selects the first display.
            DisplayBox.SelectedIndex = Math.Max(0, DisplayBox.Items.Cast<ComboBoxItem>().ToList()
                .FindIndex(i => Equals(i.Tag, prevDisp)));

            MicBox.Items.Clear();
            // The default entry has a null Tag, so a null saved microphone matches it through
            // Equals(null, null).
            MicBox.Items.Add(new ComboBoxItem { Content = "Default microphone", Tag = null });
            foreach (AudioDevice mic in RecordingService.GetMicrophones())
                MicBox.Items.Add(new ComboBoxItem { Content = mic.FriendlyName, Tag = mic.DeviceName });
            MicBox.SelectedIndex = 0;
            string savedMic = SettingsService.Current.MicrophoneDevice;
            // The loop does not stop at the first match, so the last matching entry wins;
            // microphone names are compared exactly.
            for (int i = 0; i < MicBox.Items.Count; i++)
                if (Equals((MicBox.Items[i] as ComboBoxItem)?.Tag, savedMic)) MicBox.SelectedIndex = i;

            _loading = true;    // the camera selection must not mark settings dirty either
            CamBox.Items.Clear();
            foreach (RecordableCamera cam in RecordingService.GetCameras())
                CamBox.Items.Add(new ComboBoxItem { Content = cam.FriendlyName, Tag = cam.DeviceName });
            if (CamBox.Items.Count > 0)
            {
                CamBox.SelectedIndex = 0;
                string savedCam = SettingsService.Current.WebcamDevice;
                // Camera names are compared without regard to case, and the first camera stays
                // selected when the saved one is missing.
                for (int i = 0; i < CamBox.Items.Count; i++)
                    if (string.Equals((CamBox.Items[i] as ComboBoxItem)?.Tag as string, savedCam,
                                      StringComparison.OrdinalIgnoreCase)) CamBox.SelectedIndex = i;
                CamChk.IsEnabled = true;
            }
            else
            {
                // With no camera the box is unchecked and disabled, which makes Webcam and
                // WebcamAvailable report false.
                CamChk.IsChecked = false;
                CamChk.IsEnabled = false;
                CamHint.Text = "No camera found.";
            }
            _loading = wasLoading;
            DevicesLoaded?.Invoke();
        }
        catch (Exception ex)
        {
            // A throw here skips the remaining lists and DevicesLoaded, but not the _loading restore.
            _loading = wasLoading;
            Log.Error("Device enumeration failed", ex);
            StatusText.Text = "Device enumeration failed: " + ex.Message;
        }
    }

    private void RefreshWindows_Click(object sender, RoutedEventArgs e) => PopulateWindows();

    /// <summary>Fill the window list.</summary>
    private void PopulateWindows()
    {
        try
        {
            WindowBox.Items.Clear();
            foreach (RecordableWindow w in RecordingService.GetWindows())
            {
                // Windows whose title starts with this fixed prefix are left out of the list.
                if (w.Title.StartsWith("Pelrivia Screen Recorder")) continue;
                WindowBox.Items.Add(new ComboBoxItem
                {
                    Content = w.Title.Length > 60 ? w.Title.Substring(0, 60) + "…" : w.Title,
                    Tag = w.Handle,
                });
            }
            // Leaves nothing selected when the list is empty, which makes BuildConfig report "Pick
            // a window to record."
            if (WindowBox.Items.Count > 0) WindowBox.SelectedIndex = 0;
        }
        catch (Exception ex) { Log.Error("Window list failed", ex); }
    }

    // ------------------------------------------------------------ region

    private void Mode_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // Runs before the _loading check so the panels follow the mode even while the constructor
        // is setting it.
        ApplyModeVisibility();
        if (_loading) return;
        SettingsService.Current.CaptureMode = Mode switch
        {
            CaptureMode.Region => "Custom",
            CaptureMode.Window => "Window",
            _ => "FullScreen",
        };
        SettingsService.Save();
        // Fills the window list the first time Window mode is chosen while the list is still
        // empty.
        if (Mode == CaptureMode.Window && WindowBox.Items.Count == 0) PopulateWindows();
        OptionsChanged?.Invoke();
    }

    private void ApplyModeVisibility()
    {
        // Returns early if the named panels are not set yet, which can happen when a handler fires
        // during InitializeComponent.
        if (FullPanel == null) return;
        FullPanel.Visibility = Mode == CaptureMode.FullScreen ? Visibility.Visible : Visibility.Collapsed;
        CustomPanel.Visibility = Mode == CaptureMode.Region ? Visibility.Visible : Visibility.Collapsed;
        WindowPanel.Visibility = Mode == CaptureMode.Window ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Preset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || (PresetBox.SelectedItem as ComboBoxItem)?.Tag is not string tag || tag.Length == 0) return;
        // The Tag has the form "WIDTHxHEIGHT". For example, "1280x720" on a 1920 × 1080 primary
        // screen at (0, 0) gives a region of 1280 × 720 at (320, 180).
        var parts = tag.Split('x');
        var screen = Screen.PrimaryScreen!.Bounds;
        // Each side is capped at the primary screen's size, so a preset larger than the screen
        // fills it.
        int w = Math.Min(int.Parse(parts[0]), screen.Width);
        int h = Math.Min(int.Parse(parts[1]), screen.Height);
        SetRegion(new Rectangle(screen.Left + (screen.Width - w) / 2, screen.Top + (screen.Height - h) / 2, w, h),
                  keepPreset: true);
    }

    private void Center_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadRegion(out var r)) return;
        // Centres the region on the screen that holds its centre point. For example, 800 × 600 on
        // a 1920 × 1080 screen at (0, 0) moves to (560, 240).
        var screen = Screen.FromPoint(new Point(r.X + r.Width / 2, r.Y + r.Height / 2)).Bounds;
        SetRegion(new Rectangle(screen.Left + (screen.Width - r.Width) / 2,
                                screen.Top + (screen.Height - r.Height) / 2, r.Width, r.Height), true);
    }

    private void SelectRegion_Click(object sender, RoutedEventArgs e) => PickRegionOnScreen();

    /// <summary>Drag-select an area on a screen (the app hides for it, re-shows after).</summary>
    public bool PickRegionOnScreen()
    {
        var win = Window.GetWindow(this);
        // The window is hidden during the pick so it does not cover the screen; the finally block
        // shows it again only if it was visible before, even when the picker throws.
        bool wasVisible = win?.IsVisible == true;
        win?.Hide();
        try
        {
            var picker = new RegionSelectorWindow();
            // Requires both a confirming result and a non-null selected rectangle.
            if (picker.ShowDialog() == true && picker.SelectedPhysical is { } r)
            {
                Mode = CaptureMode.Region;
                SetRegion(r, keepPreset: false);
                return true;
            }
            return false;
        }
        finally { if (wasVisible) win?.Show(); }
    }

    private void SetRegion(Rectangle r, bool keepPreset)
    {
        bool wasLoading = _loading;
        // Setting the four boxes would otherwise run Size_TextChanged, which saves and resets the
        // preset once per box.
        _loading = true;
        WBox.Text = r.Width.ToString();
        HBox.Text = r.Height.ToString();
        XBox.Text = r.X.ToString();
        YBox.Text = r.Y.ToString();
        if (!keepPreset) PresetBox.SelectedIndex = 0;
        _loading = wasLoading;
        // Saved once, after all four values are in place.
        SaveRegion();
        UpdateRegionLabel();
    }

    private void Size_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        // Only width and height changes reset the preset box to its first entry; moving X or Y
        // keeps the preset.
        if (sender == WBox || sender == HBox)    // width/height change invalidates the preset
        {
            _loading = true;
            PresetBox.SelectedIndex = 0;
            _loading = false;
        }
        SaveRegion();
        UpdateRegionLabel();
    }

    private void SaveRegion()
    {
        // Invalid input is not saved, so the last valid region stays in the settings.
        if (!TryReadRegion(out var r)) return;
        var s = SettingsService.Current;
        s.RegionX = r.X; s.RegionY = r.Y; s.RegionWidth = r.Width; s.RegionHeight = r.Height;
        SettingsService.Save();
    }

    private bool TryReadRegion(out Rectangle r)
    {
        r = default;
        // All four boxes must parse as integers; the null-conditional reads cope with being called
        // before the boxes exist.
        if (!int.TryParse(WBox?.Text, out int w) || !int.TryParse(HBox?.Text, out int h) ||
            !int.TryParse(XBox?.Text, out int x) || !int.TryParse(YBox?.Text, out int y))
            return false;
        // Width and height must each be at least 16; negative X and Y are allowed.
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
        // Uses the bounds of the screen that holds the region's centre, as Center_Click does.
        var bounds = Screen.FromPoint(new Point(r.X + r.Width / 2, r.Y + r.Height / 2)).Bounds;
        Rectangle n = RecordingService.NormalizeRegion(r, bounds);
        // The "adjusted" text appears whenever NormalizeRegion returns a different size or
        // position from the one typed.
        RegionLabel.Text = n.Size == r.Size && n.Location == r.Location
            ? $"Will record {n.Width} × {n.Height} at ({n.X}, {n.Y}). A dashed frame marks the area while recording."
            : $"Adjusted to fit the screen: {n.Width} × {n.Height} at ({n.X}, {n.Y}) (sizes are rounded to even numbers).";
    }

    private void Browse_Click(object sender, RoutedEventArgs e) => ChooseOutputFolder();

    /// <summary>Open the folder picker. True if changed.</summary>
    public bool ChooseOutputFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            SelectedPath = SettingsService.Current.OutputFolder,
            Description = "Choose where recordings are saved",
        };
        // Any result other than OK, such as cancel, leaves the settings unchanged and returns
        // false.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return false;
        SettingsService.Current.OutputFolder = dialog.SelectedPath;
        SettingsService.Save();
        FolderBox.Text = dialog.SelectedPath;
        return true;
    }

    /// <summary>Refresh the folder text (after Settings changed it).</summary>
    public void RefreshFolder() => FolderBox.Text = SettingsService.Current.OutputFolder;

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => OpenOutputFolder();

    /// <summary>Open the save folder in Explorer.</summary>
    public static void OpenOutputFolder()
    {
        try
        {
            string folder = SettingsService.Current.OutputFolder;
            // Creates the folder first so Explorer has something to open, and does nothing if it
            // already exists.
            System.IO.Directory.CreateDirectory(folder);
            // The folder is quoted so that paths with spaces reach Explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Error("Open folder failed", ex); }
    }

    // ------------------------------------------------------------ recording

    /// <summary>Build a recording config from the toolbox settings (null if invalid; message set).</summary>
    public VideoJobConfig? BuildConfig(out string? error)
    {
        error = null;
        // A recording started from the tray or F9 before the page was ever shown: fill the lists
        // now, so the saved microphone and camera are read rather than none.
        if (MicBox.Items.Count == 0) PopulateDevices();
        var cfg = new VideoJobConfig
        {
            SystemAudio = SysAudioChk.IsChecked == true,
            Microphone = MicChk.IsChecked == true,
            MicrophoneDevice = (MicBox.SelectedItem as ComboBoxItem)?.Tag as string,
            Webcam = CamChk.IsChecked == true && CamChk.IsEnabled,
            WebcamDevice = (CamBox.SelectedItem as ComboBoxItem)?.Tag as string,
        };
        switch (Mode)
        {
            case CaptureMode.Region:
                if (!TryReadRegion(out var region))
                {
                    error = "Enter a valid custom size (at least 16 × 16) or use \"Select area on screen\".";
                    return null;
                }
                cfg.Mode = CaptureMode.Region;
                cfg.Region = region;
                break;
            case CaptureMode.Window:
                // Fails when nothing is selected or the Tag is not a window handle.
                if ((WindowBox.SelectedItem as ComboBoxItem)?.Tag is not IntPtr handle)
                {
                    error = "Pick a window to record.";
                    return null;
                }
                cfg.Mode = CaptureMode.Window;
                cfg.WindowHandle = handle;
                break;
            default:
                cfg.Mode = CaptureMode.FullScreen;
                // A null display name is possible when no display is selected.
                cfg.DisplayDeviceName = (DisplayBox.SelectedItem as ComboBoxItem)?.Tag as string;
                break;
        }

        // Reached only for a valid config; an invalid region or window returns before any setting
        // is saved.
        var s = SettingsService.Current;   // remember the toggles for next time
        s.CaptureSystemAudio = cfg.SystemAudio;
        s.CaptureMicrophone = cfg.Microphone;
        s.MicrophoneDevice = cfg.MicrophoneDevice;
        s.WebcamOverlay = cfg.Webcam;
        SettingsService.Save();
        return cfg;
    }

    public void SetStatus(string text) => StatusText.Text = text;

    /// <summary>Show the last saved video with a rename box + play/reveal buttons.</summary>
    public void ShowSaved(string path)
    {
        _savedPath = path;
        // The panel shows only the file name, and the full path appears in the tooltip.
        SavedName.Text = System.IO.Path.GetFileName(path);
        SavedName.ToolTip = path;
        SavedPanel.Visibility = Visibility.Visible;
        StatusText.Text = "Saved. Rename it below, or hit REC for another one.";
    }

    private void RenameSaved_Click(object sender, RoutedEventArgs e)
    {
        // A file moved or deleted since the save hides the panel instead of opening the rename
        // dialog.
        if (_savedPath == null || !System.IO.File.Exists(_savedPath))
        {
            StatusText.Text = "That file is no longer there (moved or deleted).";
            SavedPanel.Visibility = Visibility.Collapsed;
            return;
        }
        string? path = RenameDialog.Rename(Window.GetWindow(this), _savedPath);
        // A null result from the dialog returns with nothing changed.
        if (path == null) return;
        // ShowSaved switches to the new path; its status text is then replaced with "Renamed."
        ShowSaved(path);
        StatusText.Text = "Renamed.";
        SavedFileRenamed?.Invoke(path);
    }

    private void PlaySaved_Click(object sender, RoutedEventArgs e)
    {
        if (_savedPath != null && System.IO.File.Exists(_savedPath))
        {
            // Opens the file with its associated program through the shell.
            try { Process.Start(new ProcessStartInfo(_savedPath) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Error("Play failed", ex); }
        }
    }

    private void ShowSaved_Click(object sender, RoutedEventArgs e)
    {
        if (_savedPath != null && System.IO.File.Exists(_savedPath))
            Process.Start("explorer.exe", $"/select,\"{_savedPath}\"");   // highlight the file
        else OpenOutputFolder();
    }

    private void Rec_Click(object sender, RoutedEventArgs e) => RecordRequested?.Invoke();
}
