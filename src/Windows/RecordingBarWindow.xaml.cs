/*
 * Runs the floating toolbar shown during a recording, reading and driving the shared
 * RecordingService.Instance. A 500 ms timer refreshes the elapsed time and blinks the REC dot.
 * Elapsed time is the service's start time subtracted from now, minus the pauses this bar records
 * itself. The pause and audio toggles call into the service and then raise StateChanged, while
 * screenshot and stop are only forwarded as events for the owner to handle. Once loaded, the bar
 * places itself next to a captured region, or else in the corner of the primary work area.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FenneNex.Services;
using CaptureMode = FenneNex.Services.CaptureMode;

// Floating in-recording toolbar: REC dot + live time, system-sound and mic mute
// toggles, pause/resume, screenshot, stop. Positions itself near the captured
// region (below it, or above/inside when pressed against the screen's bottom)
// instead of always shoving itself into the corner.
namespace FenneNex.Windows
{
    public partial class RecordingBarWindow : Window
    {
        public event System.Action? ScreenshotRequested;
        public event System.Action? StopRequested;
        public event System.Action? StateChanged;

        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// Total time spent in finished pauses, subtracted from wall-clock time.
        /// </summary>
        private System.TimeSpan _pausedAccum = System.TimeSpan.Zero;
        /// <summary>
        /// Set only while paused; Elapsed uses it to freeze the displayed time at the moment the
        /// pause began.
        /// </summary>
        private DateTime? _pausedAt;

        public System.TimeSpan Elapsed
        {
            get
            {
                var rec = RecordingService.Instance;
                if (!rec.HasFirstFrame) return System.TimeSpan.Zero;
                var now = _pausedAt ?? DateTime.UtcNow;
                // Example: with the first frame at t=0 s and a pause from 30 s to 50 s, at t=60 s
                // this gives 60 − 20 = 40 s. While still paused at t=45 s, it gives 30 s.
                var e = now - rec.StartedUtc - _pausedAccum;
                // Clamped so that a start time later than now yields zero rather than a negative
                // span.
                return e < System.TimeSpan.Zero ? System.TimeSpan.Zero : e;
            }
        }

        public RecordingBarWindow()
        {
            InitializeComponent();
            // The window handle exists only from SourceInitialized onward, so capture exclusion is
            // applied there to keep the bar out of the video.
            SourceInitialized += (_, __) => RecordingService.ExcludeFromCapture(new WindowInteropHelper(this).Handle);
            // Placement waits for Loaded because it needs ActualWidth and ActualHeight.
            Loaded += (_, __) => PlaceBar();
            _timer.Tick += (_, __) =>
            {
                TimeText.Text = RecordingService.Instance.HasFirstFrame
                    ? Elapsed.ToString("hh\\:mm\\:ss")
                    : "Starting…";
                // Each tick switches the opacity between 1 and 0.25, so the dot blinks once per
                // second; while paused it stays solid.
                RecDot.Opacity = _pausedAt.HasValue ? 1 : (RecDot.Opacity > 0.5 ? 0.25 : 1);
            };
            _timer.Start();
            // Sets the audio buttons once at startup; after that they refresh only through the
            // toggle methods.
            RefreshAudioButtons();
        }

        private void PlaceBar()
        {
            var bounds = RecordingService.Instance.CaptureBounds;  // physical px
            var src = PresentationSource.FromVisual(this);
            // At 150% scaling M11 is about 0.667, so a region edge at physical x=1500 maps to 1000
            // DIP. The bar's own scale factor is applied to every value.
            double dx = src?.CompositionTarget?.TransformFromDevice.M11 ?? 1;  // physical → DIP
            double dy = src?.CompositionTarget?.TransformFromDevice.M22 ?? 1;
            var work = SystemParameters.WorkArea;

            if (RecordingService.Instance.CurrentMode == CaptureMode.Region && !bounds.IsEmpty)
            {
                // The region's own monitor bounds the bar, so a region on a second monitor keeps
                // the bar beside it.
                var wa = System.Windows.Forms.Screen.FromRectangle(bounds).WorkingArea;
                work = new Rect(wa.Left * dx, wa.Top * dy, wa.Width * dx, wa.Height * dy);
                double rx = bounds.Left * dx, ry = bounds.Top * dy;
                double rw = bounds.Width * dx, rh = bounds.Height * dy;
                // Centres the bar horizontally under the region before clamping.
                double centerX = rx + rw / 2 - ActualWidth / 2;

                double below = ry + rh + 10;                    // 10px DIP gap below region
                double above = ry - ActualHeight - 10;          // 10px DIP gap above region

                // Clamped into the work area, so a region near either side edge still leaves the
                // whole bar on screen.
                Left = Math.Max(work.Left, Math.Min(centerX, work.Right - ActualWidth));
                // Example: work-area bottom 1040, region bottom 1000, bar 40 high. Placing the bar
                // below (at 1010) would end at 1050, so it goes above the region if that fits, and
                // otherwise inside it.
                Top = below + ActualHeight <= work.Bottom ? below
                    : above >= work.Top ? above
                    : work.Bottom - ActualHeight - 12;          // fallback: inside, near bottom
            }
            else
            {
                // Other modes, or an empty region, use the bottom-right corner of the primary
                // monitor's work area with a 16 DIP margin.
                Left = work.Right - ActualWidth - 16;
                Top = work.Bottom - ActualHeight - 16;
            }
        }

        private void Bar_Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove is started only while the button is down, because it requires a held left
            // button.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Pause_Click(object sender, RoutedEventArgs e) => TogglePause();

        public void TogglePause()
        {
            var rec = RecordingService.Instance;
            // Only the Paused and Recording states act here; any other status changes nothing but
            // still raises StateChanged.
            if (rec.Status == ScreenRecorderLib.RecorderStatus.Paused)
            {
                if (_pausedAt.HasValue)
                {
                    // Adds the finished pause to the total before clearing it, so Elapsed resumes
                    // from where it froze.
                    _pausedAccum += DateTime.UtcNow - _pausedAt.Value;
                    _pausedAt = null;
                }
                rec.Resume();
                PauseIcon.Text = "⏸";
                RecDot.Fill = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
            }
            else if (rec.Status == ScreenRecorderLib.RecorderStatus.Recording)
            {
                _pausedAt = DateTime.UtcNow;
                rec.Pause();
                PauseIcon.Text = "▶";
                RecDot.Fill = new SolidColorBrush(Color.FromRgb(0xF5, 0xA5, 0x24));
            }
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Reflects the bar's own pause tracking, not the status the recorder reports.
        /// </summary>
        public bool IsPausedUi => _pausedAt.HasValue;

        private void Sys_Click(object sender, RoutedEventArgs e) => ToggleSystemAudio();
        private void Mic_Click(object sender, RoutedEventArgs e) => ToggleMic();

        public void ToggleSystemAudio()
        {
            var rec = RecordingService.Instance;
            // Flips the service's current state; the refresh then reads back whatever state the
            // service reports.
            rec.SetSystemAudio(!rec.SystemAudioOn);
            RefreshAudioButtons();
            StateChanged?.Invoke();
        }

        public void ToggleMic()
        {
            var rec = RecordingService.Instance;
            rec.SetMicrophone(!rec.MicOn);
            RefreshAudioButtons();
            StateChanged?.Invoke();
        }

        private void RefreshAudioButtons()
        {
            var rec = RecordingService.Instance;
            // A button is disabled when the service says its source cannot be toggled, and its
            // tooltip explains that the source was off at start.
            SysBtn.IsEnabled = rec.CanToggleSystemAudio;
            SysBtn.IsChecked = rec.SystemAudioOn;
            SysIcon.Text = rec.SystemAudioOn ? "🔊" : "🔇";
            SysBtn.ToolTip = !rec.CanToggleSystemAudio ? "Sound was off when recording started"
                : rec.SystemAudioOn ? "System sound: ON (click to mute)" : "System sound: OFF (click to record)";
            MicBtn.IsEnabled = rec.CanToggleMic;
            MicBtn.IsChecked = rec.MicOn;
            MicIcon.Text = "🎙";
            // The microphone keeps a single icon and shows muting by dimming it to 0.35 opacity.
            MicIcon.Opacity = rec.MicOn ? 1.0 : 0.35;
            MicBtn.ToolTip = !rec.CanToggleMic ? "Microphone was off when recording started"
                : rec.MicOn ? "Microphone: ON (click to mute)" : "Microphone: OFF (click to record)";
        }

        private void Screenshot_Click(object sender, RoutedEventArgs e) => ScreenshotRequested?.Invoke();
        private void Stop_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();

        protected override void OnClosed(System.EventArgs e)
        {
            // Stops the ticking so it no longer updates the controls of a closed window.
            _timer.Stop();
            base.OnClosed(e);
        }
    }
}
