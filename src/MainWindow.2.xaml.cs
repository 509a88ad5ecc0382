/*
 * Hosts the pages and connects the tray icon, hotkeys, recording service, webcam overlay and
 * screenshot tools. Page, tray and hotkey events funnel into ToggleRecordingAsync and the two
 * screenshot flows. The RecordingService singleton reports completion, failure and status through
 * events that are queued back onto the dispatcher. While a recording runs the window owns a
 * recording bar, an optional region frame, an auto-stop timer and a one-second tray refresh timer,
 * and CloseRecordingUi tears all of them down. UpdateTray reads live service state while busy and
 * the video page's options otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FenneNex.Pages;
using FenneNex.Services;
using FenneNex.Windows;

namespace FenneNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opened through the shell by OpenWebsite.
    /// </summary>
    public const string WebsiteUrl = "https://pelrivia.example";

    private readonly FenneNex.Services.TrayService _tray;
    private RecordingBarWindow? _bar;
    private RegionFrameWindow? _frame;
    private WebcamWindow? _camWin;
    /// <summary>
    /// Set when the overlay had to be closed for a recording, so CloseRecordingUi reopens it
    /// afterwards.
    /// </summary>
    private bool _reopenCamAfterRecording;
    public WebcamWindow? CameraWindow => _camWin;
    private DispatcherTimer? _autoStop;
    /// <summary>
    /// IsBusy only turns true once Start runs, so _starting blocks a second start during the delays
    /// and countdown before that. _exiting lets OnClosing really close the window instead of hiding
    /// it to the tray.
    /// </summary>
    private bool _starting, _exiting;
    /// <summary>
    /// The file a tray balloon click selects in Explorer; also updated when the page renames the
    /// saved file.
    /// </summary>
    private string? _lastSaved;

    private readonly HomePage _home = new();
    private readonly VideoRecorderPage _video = new();
    private readonly AudioRecorderPage _audio = new();
    private readonly HistoryPage _history = new();
    private readonly SettingsPage _settings = new();
    private readonly HotkeyManager _hotkeys = new();
    /// <summary>
    /// Runs only while recording, so the tray keeps showing the current elapsed time.
    /// </summary>
    private readonly DispatcherTimer _trayTick = new() { Interval = TimeSpan.FromSeconds(1) };

    // One-shot callback for the next recording's outcome.
    public event Action<string?, string?>? RecordingFinished;
    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "v" + (typeof(MainWindow).Assembly.GetName().Version?.ToString(3)) + " · © Pelrivia";
        PageHost.Content = _home;

        // Sidebar/footer navigation
        _home.Navigate += key =>
        {
            // Screenshot is a one-shot tool rather than a page. The other keys check a sidebar
            // button, and its Checked handler swaps the page.
            if (key == "screenshot") { TakeScreenshotFlow(); return; }
            (key == "video" ? NavVideo : key == "audio" ? NavAudio : key == "history" ? NavHistory : NavHome)
                .IsChecked = true;
        };

        // The task is discarded, so an exception escaping it is reported only as an unobserved
        // task exception.
        _video.RecordRequested += () => _ = ToggleRecordingAsync();
        _video.OptionsChanged += UpdateTray;
        _video.SavedFileRenamed += p => { _lastSaved = p; _history.Refresh(); };
        _video.WebcamChanged += SyncWebcamWindow;
        _settings.Saved += () => { _video.RefreshFolder(); UpdateTray(); };

        var svc = RecordingService.Instance;
        // These events can arrive off the UI thread, so each handler is queued on the dispatcher
        // before touching windows.
        svc.Completed += path => Dispatcher.BeginInvoke(new Action(() => OnRecordingCompleted(path)));
        svc.Failed += err => Dispatcher.BeginInvoke(new Action(() => OnRecordingFailed(err)));
        svc.StatusChanged += _ => Dispatcher.BeginInvoke(new Action(UpdateTray));

        _tray = new FenneNex.Services.TrayService();
        _tray.ShowRequested += ShowFromTray;
        _tray.StartStopRequested += () => _ = ToggleRecordingAsync();
        _tray.PauseRequested += () => _bar?.TogglePause();
        _tray.ScreenshotRequested += () =>
        {
            // During a recording the screenshot is taken straight from the capture area without
            // hiding anything or showing the snip overlay.
            if (RecordingService.Instance.IsBusy) TakeScreenshotQuick();
            else TakeScreenshotFlow();
        };
        _tray.SystemAudioToggled += () =>
        {
            // While busy the toggle goes to the live recording through the bar; otherwise it
            // changes the page option used by the next recording.
            if (RecordingService.Instance.IsBusy) _bar?.ToggleSystemAudio();
            else _video.SystemAudio = !_video.SystemAudio;
            UpdateTray();
        };
        _tray.MicToggled += () =>
        {
            if (RecordingService.Instance.IsBusy) _bar?.ToggleMic();
            else _video.Microphone = !_video.Microphone;
            UpdateTray();
        };
        // During a recording the webcam can only be toggled while the overlay window is open.
        // Changing the page's Webcam raises WebcamChanged, which runs SyncWebcamWindow.
        _tray.WebcamToggled += () => { if (!RecordingService.Instance.IsBusy || _camWin != null) _video.Webcam = !_video.Webcam; };
        _tray.ModeRequested += m => { _video.Mode = m; UpdateTray(); };
        _tray.SelectAreaRequested += () => { if (!RecordingService.Instance.IsBusy && _video.PickRegionOnScreen()) UpdateTray(); };
        _tray.OpenFolderRequested += VideoRecorderPage.OpenOutputFolder;
        _tray.ChangeFolderRequested += () => { if (_video.ChooseOutputFolder()) _settings.Reload(); };
        _tray.ExitRequested += ExitApp;
        _tray.BalloonClicked += () =>
        {
            if (_lastSaved is not null && File.Exists(_lastSaved))
                Process.Start("explorer.exe", "/select,\"" + _lastSaved + "\"");
        };

        _trayTick.Tick += (_, _) => UpdateTray();
        UpdateTray();

        Loaded += (_, _) =>
        {
            if (SettingsService.Current.WebcamOverlay) SyncWebcamWindow();
            if (!App.SelfTest) AdService.Start();
            _hotkeys.Attach(this);
            // Hotkeys mirror the tray actions, including the quick screenshot while recording.
            _hotkeys.StartStopPressed += () => _ = ToggleRecordingAsync();
            _hotkeys.PauseResumePressed += () => _bar?.TogglePause();
            _hotkeys.ScreenshotPressed += () =>
            {
                if (RecordingService.Instance.IsBusy) TakeScreenshotQuick();
                else TakeScreenshotFlow();
            };
        };
    }

    // --------------------------- navigation -------------------------------

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // This handler can fire while the XAML is still loading, before PageHost exists.
        if (PageHost is null) return;
        var tag = (sender as RadioButton)?.Tag as string ?? "home";
        if (tag == "screenshot")             // one-shot tool, not a page
        {
            // Checking Home re-enters this handler with tag "home", so the home page is shown
            // before the screenshot flow hides the window.
            NavHome.IsChecked = true;
            TakeScreenshotFlow();
            return;
        }
        PageHost.Content = tag switch
        {
            "video" => _video,
            "audio" => _audio,
            "history" => _history,
            "settings" => _settings,
            _ => _home
        };
        // History is reloaded on every visit so new files appear.
        if (tag == "history") _history.Refresh();
    }

    // ------------------------- tray state bridge ---------------------------

    private void UpdateTray()
    {
        var svc = RecordingService.Instance;
        var busy = svc.IsBusy;
        _tray.Update(
            recording: busy,
            paused: svc.IsPaused,
            elapsed: _bar?.Elapsed ?? TimeSpan.Zero,
            systemAudio: busy ? svc.SystemAudioOn : _video.SystemAudio,
            microphone: busy ? svc.MicOn : _video.Microphone,
            canToggleSystem: svc.CanToggleSystemAudio,
            canToggleMic: svc.CanToggleMic,
            mode: busy ? svc.CurrentMode : _video.Mode,
            webcam: _camWin != null || (busy && _video.Webcam));
    }

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Toggling Topmost brings the window above others without leaving it pinned on top.
        Topmost = true; Topmost = false;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Unless ExitApp set _exiting, closing only hides the window; the tray hint is shown once
        // and the fact is saved in settings.
        if (!_exiting && SettingsService.Current.CloseToTray)
        {
            e.Cancel = true;
            Hide();
            if (!SettingsService.Current.TrayHintShown)
            {
                _tray.Balloon("FenneNex is still running", "It lives in the taskbar tray. Right-click the icon to record, or choose Exit to quit.");
                SettingsService.Current.TrayHintShown = true;
                SettingsService.Save();
            }
            return;
        }
        base.OnClosing(e);
    }

    public void ExitApp()
    {
        if (RecordingService.Instance.IsBusy)
        {
            // Exiting mid-recording subscribes ExitApp to the one-shot RecordingFinished and stops
            // the recording; when the file is saved or the recording fails, ExitApp runs again,
            // finds the service idle and quits.
            RecordingFinished += (_, _) => ExitApp();
            RecordingService.Instance.Stop();
            return;
        }
        _exiting = true;
        Close();
        // Close with _exiting set goes through to OnClosed for cleanup; Shutdown is still required
        // because the application only shuts down explicitly.
        Application.Current.Shutdown();
    }

    // ----------------------- webcam overlay ---------------------------------

    private async void SyncWebcamWindow()
    {
        // async void with nothing awaiting it, so every exception must be caught and logged here.
        try
        {
            bool want = _video.Webcam && OsInfo.LiveCameraSupported;
            if (RecordingService.Instance.IsBusy &&
                RecordingService.Instance.CurrentMode == CaptureMode.Window)
                want = false;   // overlay can't sit on top of the captured window

            if (!want)
            {
                CloseWebcamWindow();
                UpdateTray();
                return;
            }

            // The camera picked on the page wins; the saved device is the fallback.
            var device = _video.SelectedCamera ?? SettingsService.Current.WebcamDevice;
            if (_camWin is null)
            {
                _camWin = new WebcamWindow(device);
                _camWin.TurnedOff += () => _video.Webcam = false;
                _camWin.Show();
                // An overlay opened mid-recording switches to recording mode at once, like one
                // that was already open.
                if (RecordingService.Instance.IsBusy) _camWin.SetRecordingMode(true);
            }
            else
            {
                await _camWin.SwitchCameraAsync(device);
            }
            UpdateTray();
        }
        catch (Exception ex) { Log.Error("Camera window", ex); }
    }

    private void CloseWebcamWindow()
    {
        _camWin?.Close();
        _camWin = null;
    }

    // ----------------------- record flow ------------------------------------

    public async Task ToggleRecordingAsync(bool skipCountdown = false)
    {
        // The same entry point stops a running recording, which is how tray, hotkey and page
        // buttons act as a toggle.
        if (RecordingService.Instance.IsBusy) { RecordingService.Instance.Stop(); return; }
        await StartVideoRecordingAsync(skipCountdown);
    }

    public async Task<bool> StartVideoRecordingAsync(bool skipCountdown = false)
    {
        if (RecordingService.Instance.IsBusy || _starting) return false;
        _starting = true;
        try
        {
            var cfg = _video.BuildConfig(out var error);
            if (cfg is null)
            {
                NavVideo.IsChecked = true;   // take them to the page that has Record
                ShowFromTray();
                _video.SetStatus(error ?? "Invalid configuration.");
                return false;
            }

            var settings = SettingsService.Current;
            bool wasVisible = IsVisible;
            if (settings.MinimizeToTrayOnRecord)
                Hide();
            else
                WindowState = WindowState.Minimized;
            // The 350 ms pause only follows a visible window and gives the hide or minimize time
            // to finish before capture starts.
            if (wasVisible) await Task.Delay(350);

            bool wantCountdown = settings.CountdownSeconds > 0 && !skipCountdown;
            // When the countdown window can be hidden from capture, recording starts first and the
            // countdown plays over it, so a 3-second countdown covers the first 3 seconds of the
            // file. Otherwise the countdown finishes before Start is called.
            bool preroll = wantCountdown && OsInfo.ExcludeFromCaptureSupported;
            if (wantCountdown && !preroll)
                await new CountdownWindow().RunAsync(settings.CountdownSeconds);

            // Webcam: keep the floating camera window on screen so it is captured, or
            // close it and reopen it after the recording.
            if (cfg.Webcam && OsInfo.LiveCameraSupported && cfg.Mode != CaptureMode.Window)
            {
                // In this branch the overlay window on screen is what shows the camera, so the
                // config's webcam flag is cleared.
                cfg.Webcam = false;
                if (_camWin is null) SyncWebcamWindow();
                if (_camWin is not null)
                {
                    // In region mode the overlay is moved inside the region so it ends up in the
                    // capture.
                    if (cfg.Mode == CaptureMode.Region && cfg.Region is { } reg) _camWin.EnsureInside(reg);
                    _camWin.SetRecordingMode(true);
                }
            }
            else if (_camWin is not null)
            {
                // Window mode or no live camera support: the overlay is closed, marked for
                // reopening, and given 300 ms to disappear before capture begins.
                CloseWebcamWindow();
                _reopenCamAfterRecording = true;
                await Task.Delay(300);
            }

            // A failed start goes through the same teardown and RecordingFinished callback as a
            // failed recording.
            try { RecordingService.Instance.Start(cfg); }
            catch (Exception ex)
            {
                Log.Error("Start failed", ex);
                OnRecordingFailed(ex.Message);
                return false;
            }

            if (preroll)
            {
                await new CountdownWindow().RunAsync(settings.CountdownSeconds);
                // If the recording was stopped during the countdown, no bar or frame is created.
                if (!RecordingService.Instance.IsBusy) return false;
            }

            // The frame is only drawn for region captures whose bounds the service reports as
            // non-empty.
            var bounds = RecordingService.Instance.CaptureBounds;
            if (cfg.Mode == CaptureMode.Region && !bounds.IsEmpty)
            {
                _frame = new RegionFrameWindow(bounds);
                _frame.Show();
            }
            _bar = new RecordingBarWindow();
            _bar.ScreenshotRequested += TakeScreenshotQuick;
            _bar.StopRequested += () => RecordingService.Instance.Stop();
            _bar.StateChanged += UpdateTray;
            _bar.Show();

            // For example, a value of 30 fires once after 30 minutes; the tick stops its own timer
            // before stopping the recording.
            if (settings.AutoStopMinutes > 0)
            {
                _autoStop = new DispatcherTimer { Interval = TimeSpan.FromMinutes(settings.AutoStopMinutes) };
                _autoStop.Tick += (_, _) => { _autoStop.Stop(); RecordingService.Instance.Stop(); };
                _autoStop.Start();
            }
            _trayTick.Start();
            UpdateTray();
            return true;
        }
        finally { _starting = false; }
    }

    private void OnRecordingCompleted(string path)
    {
        CloseRecordingUi();
        _lastSaved = path;
        _video.ShowSaved(path);
        _history.Refresh();
        _tray.Balloon("Recording saved", Path.GetFileName(path) + "\nClick to show it in its folder.");
        // The handlers are copied and cleared before invoking, so each one runs once. A handler
        // that subscribes again, as ExitApp does, is kept for the next recording.
        var cb = RecordingFinished; RecordingFinished = null; cb?.Invoke(path, null);
        // While exiting or self-testing the window is not brought back.
        if (_exiting || App.SelfTest) return;
        if (SettingsService.Current.ShowPreviewAfterRecording)
        {
            ShowFromTray();
            NavVideo.IsChecked = true;          // preview over the recorder, not the home page
            new PreviewWindow(path) { Owner = this }.Show();
        }
        else if (!SettingsService.Current.MinimizeToTrayOnRecord) ShowFromTray();
    }

    private void OnRecordingFailed(string err)
    {
        CloseRecordingUi();
        // A failure reaches RecordingFinished with a null path and the error text.
        var cb = RecordingFinished; RecordingFinished = null; cb?.Invoke(null, err);
        if (_exiting || App.SelfTest) return;
        ShowFromTray();
        NavVideo.IsChecked = true;
        _video.SetStatus("Recording failed: " + err + "  (details: " + Log.FilePath + ")");
        _tray.Balloon("Recording failed", err);
    }

    private void CloseRecordingUi()
    {
        _camWin?.SetRecordingMode(false);
        // An overlay closed for the recording is reopened here through SyncWebcamWindow, which
        // checks the current page settings again.
        if (_reopenCamAfterRecording) { _reopenCamAfterRecording = false; SyncWebcamWindow(); }
        _autoStop?.Stop(); _autoStop = null;
        _trayTick.Stop();
        _bar?.Close(); _bar = null;
        _frame?.Close(); _frame = null;
        UpdateTray();
    }

    // --------------------------- screenshots ---------------------------------

    private void TakeScreenshotFlow()
    {
        bool wasVisible = IsVisible;
        // The window is hidden first so it is not in the snip. The 150 ms sleep, only after a
        // visible window, blocks the UI thread to let the hide take effect.
        Hide();
        ScreenshotEditorWindow? editor = null;
        try
        {
            if (wasVisible) System.Threading.Thread.Sleep(150);
            var snip = new SnipWindow();
            if (snip.ShowDialog() == true && snip.Result is { } bmp)
            {
                string path;
                // The bitmap is disposed once it has been saved; the editor works from the saved
                // file.
                using (bmp) path = RecordingService.SaveScreenshot(bmp);
                editor = new ScreenshotEditorWindow(path);
                editor.Show();
                _history.Refresh();
            }
        }
        catch (Exception ex) { Log.Error("Screenshot failed", ex); }
        finally
        {
            // The main window comes back only if it was visible and no recording has started; the
            // editor is activated afterwards so it stays in front.
            if (wasVisible && !RecordingService.Instance.IsBusy) { Show(); Activate(); }
            editor?.Activate();
        }
    }

    private void TakeScreenshotQuick()
    {
        try
        {
            var region = RecordingService.Instance.CaptureBounds;
            // With no capture area from the service, the whole virtual desktop across all monitors
            // is captured.
            if (region.IsEmpty) region = System.Windows.Forms.SystemInformation.VirtualScreen;
            var path = RecordingService.TakeScreenshot(region);
            _history.Refresh();
            _tray.Balloon("Screenshot saved", Path.GetFileName(path));
        }
        catch (Exception ex) { Log.Error("Quick screenshot failed", ex); }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Releases hotkeys, the overlay window and the tray icon, and stops any audio recording
        // before the window goes away.
        _hotkeys.Dispose();
        CloseWebcamWindow();
        _tray.Dispose();
        _audio.StopIfRecording();
        base.OnClosed(e);
    }

    private void Website_Click(object sender, MouseButtonEventArgs e) => OpenWebsite();

    public static void OpenWebsite()
    {
        // UseShellExecute is needed to open a URL in the default browser, since it is not an
        // executable.
        try { Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("Open website failed", ex); }
    }
}
