/*
 * Drives the audio recorder page: it builds the microphone list on load, starts an
 * AudioOnlyRecorder with the chosen system-audio and microphone options, and updates the button,
 * status and running clock as a take moves from idle to recording to saving and back. A click
 * starts a take or, while recording, stops it, and clicks during saving are ignored. The
 * recorder's Completed and Failed events return the page to idle, and Completed also raises Saved
 * with the file path. Hosts can query IsRecording and end a take quietly with StopIfRecording.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using FenneNex.Services;

namespace FenneNex.Pages
{
    /// <summary>
    /// Audio-only recorder page: system audio and/or a microphone, with a running clock.
    /// </summary>
    public partial class AudioRecorderPage : UserControl
    {
        /// <summary>
        /// Ticks every 500 ms, so the clock refreshes twice a second and the live dot flips on each
        /// tick, giving one full blink per second.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// Recorder for the current or most recent take; Rec_Click creates a fresh instance for
        /// each start and never reuses one.
        /// </summary>
        private AudioOnlyRecorder _rec;
        private bool _blink;

        public event Action<string> Saved;

        public AudioRecorderPage()
        {
            InitializeComponent();
            _timer.Tick += (_, _) =>
            {
                // Ticks that arrive before any take or after a take ends change nothing.
                if (_rec?.IsRecording != true) return;
                Elapsed.Text = Clock(DateTime.UtcNow - _rec.StartedUtc);
                _blink = !_blink;
                LiveDot.Opacity = _blink ? 1.0 : 0.25;
            };
            Loaded += (_, _) => PopulateMics();
        }

        /// <summary>
        /// Under an hour the clock shows minutes and seconds, e.g. 75 s gives "01:15"; from one
        /// hour on, the hour is added, e.g. 3725 s gives "1:02:05".
        /// </summary>
        private static string Clock(TimeSpan t)
            => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");

        private void PopulateMics()
        {
            // Loaded can fire again when the page is reattached, so the list is built only once.
            if (MicBox.Items.Count > 0) return;
            // First entry = use the system default microphone (Tag null).
            MicBox.Items.Add(new ComboBoxItem { Content = "Default microphone", Tag = null });
            try
            {
                using var en = new MMDeviceEnumerator();
                // Only active capture endpoints are listed; each device's ID goes into the Tag,
                // which Rec_Click passes as the microphone choice, and each device object is
                // disposed once its name and ID are read.
                foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                    using (d) MicBox.Items.Add(new ComboBoxItem { Content = d.FriendlyName, Tag = d.ID });
            }
            catch { /* no devices/endpoints — keep only the default entry */ }
            // Entries added before a failure stay in the list, and the selection starts on the
            // default entry.
            MicBox.SelectedIndex = 0;
        }

        private void Show(string state, string status, bool bad = false)
        {
            // Maps the three states the page passes in ("idle", "recording", "saving") to the
            // button label, icons, enabled controls and status styling.
            bool rec = state == "recording", save = state == "saving";
            RecText.Text = rec ? "  STOP" : save ? "  SAVING…" : "  REC";
            RecDot.Visibility = rec ? Visibility.Collapsed : Visibility.Visible;
            StopSquare.Visibility = rec ? Visibility.Visible : Visibility.Collapsed;
            // While saving, the button stays disabled until Completed or Failed brings the page
            // back to idle.
            RecBtn.IsEnabled = !save;
            SourceCard.IsEnabled = state == "idle"; // sources can only be changed while idle
            LiveDot.Visibility = rec ? Visibility.Visible : Visibility.Collapsed;
            LiveDot.Opacity = 1.0;
            StatusText.Text = status;
            StatusText.Foreground = (Brush)FindResource(rec || bad ? "BrRec" : "BrTextDim");
            StatusText.FontWeight = rec ? FontWeights.SemiBold : FontWeights.Normal;
            // Keeps the button's accessible name in step with its visible label.
            RecBtn.SetValue(AutomationProperties.NameProperty,
                rec ? "Stop" : save ? "Saving" : "Record");
        }

        private void Rec_Click(object sender, RoutedEventArgs e)
        {
            if (_rec?.IsSaving == true) return; // ignore clicks while saving
            if (_rec?.IsRecording == true) { StopNow(); return; }

            _rec = new AudioOnlyRecorder();
            // Both handlers are posted through the dispatcher, so they touch controls on the UI
            // thread whichever thread raises the events.
            _rec.Completed += path => Dispatcher.BeginInvoke(new Action(() =>
            {
                Show("idle", "Saved: " + System.IO.Path.GetFileName(path));
                Saved?.Invoke(path);
            }));
            _rec.Failed += err => Dispatcher.BeginInvoke(new Action(() =>
            {
                // The timer is stopped here too, because a failure need not pass through StopNow,
                // the other place the timer stops.
                _timer.Stop();
                Show("idle", "Failed: " + err, bad: true);
            }));

            var rec = _rec;
            _rec.Start(
                SysChk.IsChecked == true,
                MicChk.IsChecked == true,
                (MicBox.SelectedItem as ComboBoxItem)?.Tag as string);

            // If Start leaves the recorder not recording, the page stays idle and the clock is not
            // started.
            if (rec.IsRecording)
            {
                Elapsed.Text = "00:00";
                Show("recording", "Recording… press STOP to finish.");
                _timer.Start();
            }
        }

        private void StopNow()
        {
            var rec = _rec;
            if (rec?.IsRecording != true) return;
            // Stopping the timer first keeps a late tick from overwriting the final time written
            // on the next line.
            _timer.Stop();
            Elapsed.Text = Clock(DateTime.UtcNow - rec.StartedUtc);
            Show("saving", "Stopped. Saving the recording…");
            // From here the page stays in the saving state until Completed or Failed returns it to
            // idle.
            rec.Stop();
        }

        /// <summary>True while an audio take is in progress.</summary>
        public bool IsRecording => _rec?.IsRecording == true;

        /// <summary>
        /// Finalises and saves any in-progress take quietly: no status is shown for it.
        /// </summary>
        public void StopIfRecording()
        {
            // Unlike StopNow, this leaves the timer and the controls as they are.
            if (_rec?.IsRecording == true)
                _rec.Stop(quiet: true);
        }
    }
}
