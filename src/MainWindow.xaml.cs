using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Threading.Tasks;
using Diag = System.Diagnostics;
using FenneNex.Models;
using FenneNex.Pages;
using FenneNex.Services;
using FenneNex.Windows;
using CaptureMode = FenneNex.Services.CaptureMode;

namespace FenneNex;

public partial class MainWindow : Window
{
    private readonly HomePage _home = new();
    private readonly VideoRecorderPage _video = new();
    private readonly AudioRecorderPage _audio = new();
    private readonly HistoryPage _history = new();
    private readonly SettingsPage _settings = new();
    private readonly HelpPage _help = new();
    private readonly TrayService _tray;
    private readonly HotkeyManager _hotkeys = new();
    private readonly DispatcherTimer _trayTick = new() { Interval = TimeSpan.FromSeconds(1) };
    private RecordingBarWindow? _bar;
    private RegionFrameWindow? _frame;
    private WebcamWindow? _camWin;
    private bool _reopenCamAfterRecording;
    private DispatcherTimer? _autoStop;
    private CursorHaloWindow? _halo;
    /// <summary>The floating cursor highlight window while recording.</summary>
    public CursorHaloWindow? MouseHighlight => _halo;

    /// <summary>Raised once when the current recording ends: (saved path, error).</summary>
    public event Action<string?, string?>? RecordingFinished;

    private bool _starting, _exiting;
    private string? _lastSaved;
    // How often the plan is re-checked while the app is open.
    private readonly DispatcherTimer _planTimer = new() { Interval = TimeSpan.FromHours(1) };
    private DispatcherTimer? _freeStop;
    private bool _freeLimitHit;
    private PlanState? _lastPlan;

    private int _lastUnread = -1;               // -1 = not checked yet
    private DispatcherTimer? _supportTimer;

    private UpdateInfo? _update;
    private string? _updateFile;
    private bool _updateBusy;
    private DispatcherTimer? _updateTimer;

    // Home address of the website.
    public const string WebsiteUrl = "https://pelrivia.com";

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "v" + typeof(MainWindow).Assembly.GetName().Version?.ToString(3) + " · © Pelrivia";

        PageHost.Content = _home;

        // Updates. Checked quietly a few seconds after startup, then every few hours.
        StartUpdateChecks();

        // Registration state and support replies.
        AccountService.Changed += () => Dispatcher.BeginInvoke(OnAccountChanged);
        // The first call sets the unread baseline that later balloons compare against.
        OnAccountChanged();
        StartSupportChecks();

        // Plan state ("Trial 7 days left", "Pro", "Upgrade"): live updates
        // plus a quiet re-check while the app is open.
        LicenseService.Changed += OnPlanChanged;
        LicenseService.Refresh();
        // Applied directly too, so the button and ad slot are set even if Refresh raises no
        // Changed.
        OnPlanChanged();
        _planTimer.Tick += (_, _) => LicenseService.Refresh();
        _planTimer.Start();

        // Navigation: any page can ask for a switch or a new recording.
        Action<string> navigate = key =>
        {
            if (key == "screenshot") { TakeScreenshotFlow(); return; }
            (key switch
            {
                "video" => NavVideo,
                "audio" => NavAudio,
                "history" => NavHistory,
                "help" => NavHelp,
                _ => NavHome
            }).IsChecked = true;
            if (key == "help") _help.FocusRegister();
        };
        _home.Navigate += navigate;
        _history.NewRequested += navigate;

        _video.RecordRequested += () => _ = ToggleRecordingAsync();
        _video.OptionsChanged += UpdateTray;
        _video.SavedFileRenamed += p => { _lastSaved = p; _history.Refresh(); };
        _video.WebcamChanged += () => SyncWebcamWindow();
        _settings.Saved += () => { _video.RefreshFolder(); UpdateTray(); };

        var rec = RecordingService.Instance;
        // Recorder events are marshalled to the UI thread with BeginInvoke before they touch
        // windows.
        rec.Completed += path => Dispatcher.BeginInvoke(() => OnRecordingCompleted(path));
        _audio.Saved += OnAudioSaved;
        rec.Failed += err => Dispatcher.BeginInvoke(() => OnRecordingFailed(err));
        rec.StatusChanged += _ => Dispatcher.BeginInvoke(UpdateTray);

        // Tray
        _tray = new TrayService();
        _tray.ShowRequested += ShowFromTray;
        _tray.StartStopRequested += () => _ = ToggleRecordingAsync();
        _tray.PauseRequested += () => _bar?.TogglePause();
        _tray.ScreenshotRequested += () =>
        {
            if (RecordingService.Instance.IsBusy) TakeScreenshotQuick();
            else TakeScreenshotFlow();
        };
        _tray.SystemAudioToggled += () =>
        {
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
        _tray.WebcamToggled += () =>
        {
            // While recording, the toggle acts only when the overlay window is open. Without one
            // there is nothing to switch live.
            if (RecordingService.Instance.IsBusy && _camWin == null) return;
            _video.Webcam = !_video.Webcam;     // fires WebcamChanged -> SyncWebcamWindow
        };
        _tray.ModeRequested += m => { _video.Mode = m; UpdateTray(); };
        _tray.SelectAreaRequested += () =>
        {
            if (!RecordingService.Instance.IsBusy && _video.PickRegionOnScreen())
                UpdateTray();
        };
        _tray.OpenFolderRequested += VideoRecorderPage.OpenOutputFolder;
        _tray.ChangeFolderRequested += () =>
        {
            if (_video.ChooseOutputFolder()) _settings.Reload();
        };
        _tray.ExitRequested += ExitApp;
        _tray.BalloonClicked += () =>
        {
            if (_lastSaved != null && File.Exists(_lastSaved))
                Diag.Process.Start("explorer.exe", $"/select,\"{_lastSaved}\"");
        };
        _trayTick.Tick += (_, _) => UpdateTray();
        UpdateTray();

        Loaded += (_, _) =>
        {
            if (SettingsService.Current.WebcamOverlay) SyncWebcamWindow();
            // Ads are not started in self-test runs.
            if (!App.SelfTest) AdService.Start();
        };

        // Hotkeys are attached once, here: Attach creates the window handle, so F9/F10/F8 work
        // from a --tray start before the window is ever shown.
        _hotkeys.Attach(this);
        _hotkeys.StartStopPressed += () => _ = ToggleRecordingAsync();
        _hotkeys.PauseResumePressed += () => _bar?.TogglePause();
        _hotkeys.ScreenshotPressed += () =>
        {
            if (RecordingService.Instance.IsBusy) TakeScreenshotQuick();
            else TakeScreenshotFlow();
        };
    }

    // --- Navigation ---

    // CHECKED (not Click): switching pages with keyboard arrows does not fire Click.
    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // NavHome is checked in XAML, so this fires inside InitializeComponent before PageHost,
        // declared later, exists.
        if (PageHost == null) return; // not built yet
        var tag = (sender as RadioButton)?.Tag as string ?? "home";
        // Screenshot is not a page. The selection snaps back to Home, which switches the content
        // to Home, and then the snip flow runs.
        if (tag == "screenshot") { NavHome.IsChecked = true; TakeScreenshotFlow(); return; }
        PageHost.Content = tag switch
        {
            "video" => _video,
            "audio" => _audio,
            "history" => _history,
            "settings" => _settings,
            "help" => _help,
            _ => _home
        };
        // OnAudioSaved checks NavHistory before calling Highlight. This clear therefore runs first
        // and the new highlight stays.
        if (tag == "history") { _history.ClearHighlight(); _history.Refresh(); }
    }

    // --- Tray ---

    private void UpdateTray()
    {
        var rec = RecordingService.Instance;
        bool busy = rec.IsBusy;
        // While busy, the tray shows the recorder's live state; otherwise it shows the video page
        // options. Webcam shows as on if the overlay is open or the running capture was set up
        // with the webcam.
        _tray.Update(
            busy,
            rec.IsPaused,
            _bar?.Elapsed ?? TimeSpan.Zero,
            busy ? rec.SystemAudioOn : _video.SystemAudio,
            busy ? rec.MicOn : _video.Microphone,
            rec.CanToggleSystemAudio,
            rec.CanToggleMic,
            busy ? rec.CurrentMode : _video.Mode,
            _camWin != null || (busy && _video.Webcam));
    }

    /// <summary>Bring the window back from the tray (and to the front).</summary>
    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost and clearing it right away lifts the window above others without leaving
        // it pinned there.
        Topmost = true;
        Topmost = false;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing hides to the tray unless ExitApp started the close. The hint balloon is shown
        // only once, then remembered in settings.
        if (!_exiting && SettingsService.Current.CloseToTray)
        {
            e.Cancel = true;
            Hide();
            if (!SettingsService.Current.TrayHintShown)
            {
                _tray.Balloon("FenneNex is still running",
                    "It lives in the taskbar tray. Right-click the icon to record, " +
                    "or choose Exit to quit.");
                SettingsService.Current.TrayHintShown = true;
                SettingsService.Save();
            }
        }
        else
            base.OnClosing(e);
    }

    public void ExitApp()
    {
        if (RecordingService.Instance.IsBusy)
        {
            // RecordingFinished is cleared before it is invoked, so this handler runs once.
            // ExitApp then runs again after the recording has ended and goes on to shut down.
            RecordingFinished += (_, _) => ExitApp();
            RecordingService.Instance.Stop();
            return;
        }
        // _exiting must be set before Close, or OnClosing would cancel and hide to the tray
        // instead. The completion handlers also check it and then show nothing.
        _exiting = true;
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    // --- Webcam ---

    private async void SyncWebcamWindow()
    {
        try
        {
            bool want = _video.Webcam && OsInfo.LiveCameraSupported;
            // In Window mode the overlay stays closed during recording, matching
            // StartVideoRecordingAsync, which uses no live camera there.
            if (RecordingService.Instance.IsBusy && RecordingService.Instance.CurrentMode == CaptureMode.Window)
                want = false;

            if (!want) { CloseWebcamWindow(); UpdateTray(); return; }

            // The page's camera choice wins over the saved device. Both may be null.
            string? device = _video.SelectedCamera ?? SettingsService.Current.WebcamDevice;
            if (_camWin == null)
            {
                _camWin = new WebcamWindow(device);
                _camWin.TurnedOff += () => _video.Webcam = false;
                _camWin.Show();
                // A window opened mid-recording starts in recording mode. CloseRecordingUi
                // switches it back.
                if (RecordingService.Instance.IsBusy) _camWin.SetRecordingMode(true);
            }
            else await _camWin.SwitchCameraAsync(device);
            UpdateTray();
        }
        catch (Exception ex)
        {
            Services.Log.Error("Camera window", ex);
        }
    }

    private void CloseWebcamWindow()
    {
        _camWin?.Close();
        _camWin = null;
    }

    public WebcamWindow? CameraWindow => _camWin;

    // --- Video recording ---

    /// <param name="skipCountdown">Start right away, without the on-screen countdown.</param>
    public async Task ToggleRecordingAsync(bool skipCountdown = false)
    {
        if (RecordingService.Instance.IsBusy) RecordingService.Instance.Stop();
        else await StartVideoRecordingAsync(skipCountdown);
    }

    /// <summary>Starts a video recording. Used by the main window and the widget.</summary>
    public async Task<bool> StartVideoRecordingAsync(bool skipCountdown = false)
    {
        // _starting covers the awaits below. IsBusy stays false until Start, so without it a
        // second hotkey or tray press during the delay or countdown would start a second
        // recording.
        if (RecordingService.Instance.IsBusy || _starting) return false;
        _starting = true;
        try
        {
            var cfg = _video.BuildConfig(out var err);
            if (cfg == null)
            {
                NavVideo.IsChecked = true;
                ShowFromTray();
                _video.SetStatus(err ?? "Invalid configuration.");
                return false;
            }

            var s = SettingsService.Current;

            // Get the app out of the way before recording: hide it to the tray or minimize it.
            bool wasVisible = IsVisible;
            if (s.MinimizeToTrayOnRecord) Hide(); else WindowState = WindowState.Minimized;

            if (wasVisible)
                await Task.Delay(350);   // give the window animation time to finish

            bool wantCountdown = s.CountdownSeconds > 0 && !skipCountdown;
            // Where windows can be kept out of the capture, the countdown runs after Start, while
            // capture is already running. Otherwise it runs before Start.
            bool prerollCountdown = wantCountdown && OsInfo.ExcludeFromCaptureSupported;
            if (wantCountdown && !prerollCountdown)
                await new CountdownWindow().RunAsync(s.CountdownSeconds);

            // Webcam is Pro-only. For non-Pro plans it is dropped from the config and the overlay
            // closed before the branch below could reopen it.
            if (!LicenseService.IsPro && cfg.Webcam) { cfg.Webcam = false; CloseWebcamWindow(); }

            if (cfg.Webcam && OsInfo.LiveCameraSupported && cfg.Mode != CaptureMode.Window)
            {
                // Live camera player inside the recording (not in "Window" mode).
                cfg.Webcam = false;                               // no extra capture needed
                // SyncWebcamWindow creates the window before its first await, so _camWin is
                // already set when it returns, unless the camera is unwanted or creation threw.
                if (_camWin == null) SyncWebcamWindow();
                if (_camWin != null)
                {
                    if (cfg.Mode == CaptureMode.Region && cfg.Region.HasValue)
                        _camWin.EnsureInside(cfg.Region.Value);   // camera inside the capture
                    _camWin.SetRecordingMode(true);
                }
            }
            else if (_camWin != null)
            {
                CloseWebcamWindow();
                // In Window mode, or without live camera support, the overlay is closed for the
                // capture. CloseRecordingUi reopens it when the recording ends.
                _reopenCamAfterRecording = true;
                await Task.Delay(300);       // let the camera free up
            }

            try
            {
                RecordingService.Instance.Start(cfg);
            }
            catch (Exception ex)
            {
                Services.Log.Error("Start failed", ex);
                OnRecordingFailed(ex.Message);
                return false;
            }

            if (prerollCountdown)
            {
                await new CountdownWindow().RunAsync(s.CountdownSeconds);

                // The user can stop, or the recorder can fail, during the countdown. Returning
                // here creates no bar, frame or timers after CloseRecordingUi has already run.
                if (!RecordingService.Instance.IsBusy)
                    return false;
            }

            // Subtle outline marking the recorded area (recorder's own process is excluded from capture).
            var b = RecordingService.Instance.CaptureBounds;
            // The outline is drawn only for region mode, and only when the recorder reports
            // bounds.
            if (cfg.Mode == CaptureMode.Region && !b.IsEmpty)
            {
                _frame = new RegionFrameWindow(b);
                _frame.Show();
            }
            if (s.HighlightCursor && cfg.Mode != CaptureMode.Window)
            {
                _halo = CursorHaloWindow.FromSettings();
                _halo.Start();
            }
            _bar = new RecordingBarWindow();
            _bar.ScreenshotRequested += TakeScreenshotQuick;
            _bar.StopRequested += () => RecordingService.Instance.Stop();
            _bar.StateChanged += UpdateTray;
            _bar.Show();

            // Reset for every recording, so an earlier limit stop does not make a later normal
            // stop show the Pro prompt.
            _freeLimitHit = false;
            if (!LicenseService.IsPro)
            {
                _freeStop = new DispatcherTimer { Interval = LicenseService.FreeLimit };
                // The flag is set before Stop so OnRecordingCompleted can tell a limit stop from a
                // user stop.
                _freeStop.Tick += (_, _) => { _freeStop.Stop(); _freeLimitHit = true; RecordingService.Instance.Stop(); };
                _freeStop.Start();
            }

            if (s.AutoStopMinutes > 0)
            {
                _autoStop = new DispatcherTimer { Interval = TimeSpan.FromMinutes(s.AutoStopMinutes) };
                _autoStop.Tick += (_, _) => { _autoStop.Stop(); RecordingService.Instance.Stop(); };
                _autoStop.Start();
            }

            _trayTick.Start();
            UpdateTray();
            return true;
        }
        finally
        {
            _starting = false;
        }
    }

    private void OnRecordingCompleted(string path)
    {
        CloseRecordingUi();
        _lastSaved = path;
        _video.ShowSaved(path);
        _history.Refresh();
        _tray.Balloon("Recording saved", Path.GetFileName(path) + "\nClick to show it in its folder.");
        // Detach before invoking, so each waiter hears about one recording end only, and a handler
        // that subscribes again is kept for the next recording.
        var waiting = RecordingFinished;
        RecordingFinished = null;
        waiting?.Invoke(path, null);

        if (_exiting || App.SelfTest) return;
        if (_freeLimitHit)
        {
            // The 10-minute free limit cut the recording off. Say so plainly
            // instead of leaving the user with a file that just stops.
            _freeLimitHit = false;
            ShowFromTray();
            NavVideo.IsChecked = true;
            ProWindow.ShowFor(this,
                "The free version records up to 10 minutes, " +
                "so the recording stopped. Your video was saved: " + Path.GetFileName(path));
        }
        else if (SettingsService.Current.ShowPreviewAfterRecording)
        {
            // Check the video before it ever leaves the computer.
            ShowFromTray();
            NavVideo.IsChecked = true;
            new PreviewWindow(path) { Owner = this }.Show();
        }
        else if (!SettingsService.Current.MinimizeToTrayOnRecord)
        {
            // If minimize-to-tray was on, keep it away so the user can resume
            // their work; otherwise surface the new recording.
            ShowFromTray();
        }
    }

    private void OnAudioSaved(string path)
    {
        if (_exiting) return;
        NavHistory.IsChecked = true;
        _history.Highlight(path);
        if (!IsVisible) _tray.Balloon("Audio saved", Path.GetFileName(path));
    }

    private void OnPlanChanged()
    {
        var state = LicenseService.State;
        PlanText.Text = state switch
        {
            PlanState.Trial => $"⭐ Pro trial · {LicenseService.TrialDaysLeft} day" +
                               (LicenseService.TrialDaysLeft == 1 ? "" : "s") + " left",
            PlanState.Pro => "✓ Pro",
            _ => "⭐ Upgrade to Pro"
        };
        // The accessible name is kept equal to the visible text, so screen readers announce the
        // current plan.
        System.Windows.Automation.AutomationProperties.SetName(PlanBtn, PlanText.Text);

        // Webcam ON/OFF follows the plan (see LicenseService.IsPro).
        _video.UpdatePlanHint();
        // OldState is true for Free. The webcam option is switched off then, but not during a
        // recording, so a running capture is left as it is.
        if (OldState(state) && _video.Webcam && !RecordingService.Instance.IsBusy)
            _video.Webcam = false;

        // Trial just ran out (the app was left open): say so once, gently.
        if (_lastPlan == PlanState.Trial && state == PlanState.Free && !App.SelfTest)
            _tray.Balloon("Your Pro trial has ended",
                "Pelrivia Screen Recorder keeps working as the free version. Click Upgrade to Pro to keep every feature.");
        _lastPlan = state;
        UpdateSidebarSlot();

        static bool OldState(PlanState s) => s == PlanState.Free;
    }

    private void SideNotice_Click(object sender, MouseButtonEventArgs e) => Update_Click(sender, e);

    /// <summary>
    /// One sidebar slot: free users see the ad there; Pro users have no ads
    /// and see a waiting update there instead.
    /// </summary>
    private void UpdateSidebarSlot()
    {
        // Only PlanState.Pro hides the ad. A trial still shows it and gets no sidebar update
        // notice.
        bool suppressAds = LicenseService.State == PlanState.Pro;
        AdSpace.Suppressed = suppressAds;

        bool notice = suppressAds && _update != null;
        if (notice)
        {
            SideNoticeTitle.Text = "New version v" + _update!.VersionText;
            SideNoticeText.Text = string.IsNullOrWhiteSpace(_update.Notes)
                ? "A new version of Pelrivia Screen Recorder is ready."
                : _update.Notes;
            SideNoticeHint.Text = UpdateText.Text.Length > 0 && !UpdateText.Text.StartsWith("⬆")
                ? UpdateText.Text   // download %, "click again", errors
                : "Click to update ›";
            SideNotice.Visibility = Visibility.Visible;
        }
        else
            SideNotice.Visibility = Visibility.Collapsed;
    }

    private void Plan_Click(object sender, RoutedEventArgs e) => ProWindow.ShowFor(this);

    // --- Support ---

    private void OnAccountChanged()
    {
        int unread = AccountService.Unread;
        NavHelp.Content = "❓  Help & support" + (unread > 0 ? $"  • {unread}" : "");
        // Offer registration until the user registers or closes the banner.
        _home.ShowRegisterBanner(!AccountService.IsRegistered
                                 && !SettingsService.Current.RegisterBannerClosed);

        // _lastUnread starts at -1, so the first call only records a baseline. Only a later rise
        // shows a balloon, and drops stay silent.
        if (_lastUnread >= 0 && unread > _lastUnread && !App.SelfTest)
        {
            _tray.Balloon("Pelrivia support answered you", "Open the app and go to Help & support to read the answer.");
        }
        _lastUnread = unread;
    }

    private void StartSupportChecks()
    {
        if (App.SelfTest) return;
        // First check a few seconds in, then every 30 minutes while the app is open.
        _supportTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _supportTimer.Tick += async (_, _) =>
        {
            // The first tick comes after 8 seconds. Setting Interval here makes every later tick
            // 30 minutes apart.
            _supportTimer.Interval = TimeSpan.FromMinutes(30);
            // Replies can only arrive for a registered user with a ticket that is not "closed", so
            // otherwise nothing is fetched.
            if (AccountService.IsRegistered && AccountService.Tickets.Any(t => t.Status != "closed"))
                await AccountService.RefreshAsync();
        };
        _supportTimer.Start();
    }

    // --- Updates ---

    private void StartUpdateChecks()
    {
        if (App.SelfTest) return;
        // First check a few seconds in, then every 6 hours while the app is open.
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _updateTimer.Tick += async (_, _) =>
        {
            // Same pattern: first check after 4 seconds, then every 6 hours.
            _updateTimer.Interval = TimeSpan.FromHours(6);
            await CheckForUpdatesAsync(false);
        };
        _updateTimer.Start();
    }

    /// <summary>
    /// Asks the website about a new version and returns a sentence describing
    /// the result. On a network error this returns a short explanation.
    /// </summary>
    public async Task<string> CheckForUpdatesAsync(bool manual)
    {
        try
        {
            // The check runs off the UI thread. The await resumes on the dispatcher, so the fields
            // below are only touched there.
            var info = await Task.Run(UpdateService.CheckAsync);
            if (info == null)
                return "You have the latest version (v" +
                       UpdateService.Current.ToString(3) + ").";

            // Finding the same version again keeps _updateFile, so a finished download is not
            // repeated. A different version drops it.
            if (_update == null || _update.Version != info.Version)
            {
                _update = info;
                _updateFile = null;        // a new version means a new download
            }
            ShowUpdateButton();

            // Tell the user once, about this version, rather than at every check.
            if (!manual && SettingsService.Current.UpdateNotified != info.VersionText)
            {
                SettingsService.Current.UpdateNotified = info.VersionText;
                SettingsService.Save();
                _tray.Balloon("Update available: v" + info.VersionText,
                    "Open Pelrivia Screen Recorder and click Update to get it.");
            }
            return "Version " + info.VersionText + " is available. " +
                   "Click the orange Update button on the left.";
        }
        catch (Exception ex)
        {
            Services.Log.Info("Update check failed (offline?) " + ex.Message);
            return "Could not check for updates. Check your internet connection.";
        }
    }

    private void ShowUpdateButton()
    {
        if (_update == null) return;
        UpdateBtn.Visibility = Visibility.Visible;
        UpdateBtn.IsEnabled = !_updateBusy;
        UpdateBtn.ToolTip = string.IsNullOrWhiteSpace(_update.Notes) ? null : _update.Notes;
        if (!_updateBusy)
            UpdateText.Text = _updateFile != null
                ? "▶ Start v" + _update.VersionText
                : "⬆ Update to v" + _update.VersionText;
        // Same for the update button, whose text changes with download state.
        System.Windows.Automation.AutomationProperties.SetName(UpdateBtn, UpdateText.Text);
        UpdateSidebarSlot();
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        var info = _update;
        if (info == null || _updateBusy)
            return;

        // The file is already downloaded: this click means "start the new version".
        if (_updateFile != null && File.Exists(_updateFile))
        {
            // Never swap the app out from under a live recording.
            if (RecordingService.Instance.IsBusy || _audio.IsRecording)
            {
                UpdateText.Text = "Stop the recording first, then click again";
                System.Windows.Automation.AutomationProperties.SetName(UpdateBtn, UpdateText.Text);
                UpdateSidebarSlot();
                return;
            }

            try
            {
                // ExitApp runs only if Launch did not throw. Audio is checked above because
                // ExitApp waits only for video recordings.
                UpdateService.Launch(_updateFile, info.IsSetup);
                ExitApp();
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // Not an error: UAC was shown and dismissed. Offer to try again.
                Services.Log.Info("Update: permission to install was not given");
                UpdateText.Text = "Windows needs your OK to install. Click to try again";
                System.Windows.Automation.AutomationProperties.SetName(UpdateBtn, UpdateText.Text);
                UpdateSidebarSlot();
            }
            catch (Exception ex)
            {
                // Could not start the new version: open its download page instead.
                Services.Log.Error("Update start failed", ex);
                // Any other launch failure opens the update's page, only if it is an http or https
                // address.
                OpenWebsitePage(info.Page);
            }
            return;
        }

        // _updateBusy blocks further clicks during the download. ShowUpdateButton also keeps the
        // button disabled while it is set.
        _updateBusy = true;
        UpdateBtn.IsEnabled = false;
        UpdateText.Text = "Downloading… 0%";
        try
        {
            UpdateSidebarSlot();
            // A Progress created on the UI thread posts its callbacks back to it, so the labels
            // can be set while the download runs in Task.Run.
            var progress = new Progress<int>(p =>
            {
                UpdateText.Text = $"Downloading… {p}%";
                SideNoticeHint.Text = UpdateText.Text;
            });
            _updateFile = await Task.Run(() => UpdateService.DownloadAsync(info, progress));
            // Busy is cleared before ShowUpdateButton, which rewrites the label only when not
            // busy. The label becomes "▶ Start".
            _updateBusy = false;
            ShowUpdateButton();
        }
        catch (Exception ex)
        {
            Services.Log.Error("Update download failed", ex);
            _updateBusy = false;
            UpdateBtn.IsEnabled = true;
            UpdateText.Text = "Download failed. Click to try again";
            System.Windows.Automation.AutomationProperties.SetName(UpdateBtn, UpdateText.Text);
            UpdateSidebarSlot();
        }
    }

    /// <summary>Opens a web page from the update information in the browser.</summary>
    internal static void OpenWebsitePage(string url)
    {
        // Only web addresses are opened, never local files or programs.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;
        try
        {
            Diag.Process.Start(new Diag.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void OnRecordingFailed(string err)
    {
        CloseRecordingUi();
        var waiting = RecordingFinished;
        RecordingFinished = null;
        waiting?.Invoke(null, err);

        if (_exiting || App.SelfTest) return;
        ShowFromTray();
        NavVideo.IsChecked = true;
        _video.SetStatus("Recording failed: " + err + "  (details: " + Services.Log.FilePath + ")");
        _tray.Balloon("Recording failed", err);
    }

    private void CloseRecordingUi()
    {
        // Recording mode is switched off before any reopen below, which creates a fresh window.
        _camWin?.SetRecordingMode(false);
        // Reopens the overlay that StartVideoRecordingAsync closed to free the camera.
        if (_reopenCamAfterRecording) { _reopenCamAfterRecording = false; SyncWebcamWindow(); }
        _autoStop?.Stop(); _autoStop = null;
        _freeStop?.Stop(); _freeStop = null;
        _halo?.Close(); _halo = null;
        // The tray stops ticking, and the final UpdateTray shows the idle state.
        _trayTick.Stop();
        _bar?.Close(); _bar = null;
        _frame?.Close(); _frame = null;
        UpdateTray();
    }

    // --- Screenshot ---

    private void TakeScreenshotFlow()
    {
        bool wasVisible = IsVisible;
        // The app hides before the snip overlay opens, so it is not in the picture.
        Hide();
        ScreenshotEditorWindow? editor = null;
        try
        {
            if (wasVisible) System.Threading.Thread.Sleep(150); // ensure that the screen has cleared up
            var snip = new SnipWindow();
            if (snip.ShowDialog() == true && snip.Result != null)
            {
                string path;
                // The captured image is disposed once saved. Only the file path is used
                // afterwards.
                using (snip.Result)
                    path = RecordingService.SaveScreenshot(snip.Result);

                editor = new ScreenshotEditorWindow(path);
                editor.Show();
                _history.Refresh();
            }
        }
        catch (Exception ex)
        {
            Services.Log.Error("Screenshot failed", ex);
        }
        finally
        {
            // Bring the app back if it was visible,
            // but not during a active recording: the screenshot chooser was disrupting the video when it came back before.
            if (wasVisible && !RecordingService.Instance.IsBusy)
            {
                Show();
                Activate();
            }
            // Also, keep the editor on top of everything when it opens.
            editor?.Activate();
        }
    }

    private void TakeScreenshotQuick()
    {
        try
        {
            var b = RecordingService.Instance.CaptureBounds;
            // If the recorder reports no bounds, the whole virtual screen across all monitors is
            // captured.
            if (b.IsEmpty) b = System.Windows.Forms.SystemInformation.VirtualScreen;
            var path = RecordingService.TakeScreenshot(b);
            _history.Refresh();
            _tray.Balloon("Screenshot saved", Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            Services.Log.Error("Quick screenshot failed", ex);
        }
    }

    // --- Misc ---
    protected override void OnClosed(EventArgs e)
    {
        _hotkeys.Dispose();
        CloseWebcamWindow();
        _tray.Dispose();
        // An audio recording still running when the window closes is stopped here.
        _audio.StopIfRecording();
        base.OnClosed(e);
        // ShutdownMode is OnExplicitShutdown, so a window closed for real (Close to tray off) ends
        // the app here. A Shutdown already under way (ExitApp, self-test) ignores this one.
        System.Windows.Application.Current.Shutdown();
    }

    private void Website_Click(object sender, MouseButtonEventArgs e) => OpenWebsite();

    public static void OpenWebsite()
    {
        try
        {
            Diag.Process.Start(new Diag.ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Services.Log.Error("Open website failed", ex);
        }
    }
}
