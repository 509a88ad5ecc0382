/*
 * Plays a finished recording in a MediaElement and offers trimming and GIF export through
 * FfmpegHelper. A 250 ms timer polls the player to move the scrubber and the time label. The
 * _seeking flag stops the timer from fighting a user's drag, and the seek itself is applied once,
 * when the drag ends. The trim end field is filled with the media's full length when it opens, and
 * either field can be overwritten from the current position. Both export buttons are disabled when
 * ffmpeg is not available.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FenneNex.Services;

// Preview window: plays the finished recording with MediaElement, scrubber +
// position labels, ffmpeg-backed trim (start/end fields with "set" buttons from
// the current position) and GIF export.
namespace FenneNex.Windows
{
    public partial class PreviewWindow : Window
    {
        private readonly string _file;
        /// <summary>
        /// Polled because MediaElement raises no event when its position changes; 250 ms keeps the
        /// label within a quarter second of playback.
        /// </summary>
        private readonly DispatcherTimer _tick = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(250) };
        /// <summary>
        /// Tracks whether the Play button started playback, since MediaElement has no playing state
        /// to query.
        /// </summary>
        private bool _playing;
        /// <summary>
        /// True while the scrubber thumb is held, so the timer does not snap it back to the playing
        /// position.
        /// </summary>
        private bool _seeking;

        public PreviewWindow(string filePath)
        {
            InitializeComponent();
            _file = filePath;
            Title = "Recording Preview — " + Path.GetFileName(filePath);
            Player.Source = new System.Uri(filePath);
            Player.Play();   // shows the first frame
            Player.Pause();

            if (!FfmpegHelper.IsAvailable)
            {
                TrimBtn.IsEnabled = false;
                GifBtn.IsEnabled = false;
                StatusText.Text = "Trim/GIF need ffmpeg.exe in the app's tools folder (not found).";
            }

            _tick.Tick += (_, __) =>
            {
                // NaturalDuration has no TimeSpan until the media has opened, so ticks before that
                // do nothing.
                if (_seeking || !Player.NaturalDuration.HasTimeSpan) return;
                var dur = Player.NaturalDuration.TimeSpan;
                Seek.Maximum = dur.TotalSeconds;
                Seek.Value = Player.Position.TotalSeconds;
                // Backslashes escape the colons in the custom TimeSpan format, giving text such as
                // 01:05 / 03:20.
                TimeLabel.Text = $"{Player.Position:mm\\:ss} / {dur:mm\\:ss}";
            };
            _tick.Start();
        }

        private void Player_MediaOpened(object sender, RoutedEventArgs e)
        {
            // Sets the end of the trim range to the whole clip, so trimming only the start needs
            // just one edit.
            if (Player.NaturalDuration.HasTimeSpan)
                TrimEnd.Text = Player.NaturalDuration.TimeSpan.ToString("hh\\:mm\\:ss");
        }

        private void Player_MediaEnded(object sender, RoutedEventArgs e)
        {
            _playing = false;
            PlayIcon.Text = "▶";
            // Rewinds and pauses so the next Play starts from the beginning. Clearing _playing
            // keeps the toggle in step with the icon.
            Player.Position = System.TimeSpan.Zero;
            Player.Pause();
        }

        private void Play_Click(object sender, RoutedEventArgs e)
        {
            if (_playing) { Player.Pause(); PlayIcon.Text = "▶"; }
            else { Player.Play(); PlayIcon.Text = "⏸"; }
            _playing = !_playing;
        }

        private void Seek_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) => _seeking = true;
        private void Seek_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // The player is moved only once, when the thumb is released, rather than on every
            // value change during the drag.
            Player.Position = System.TimeSpan.FromSeconds(Seek.Value);
            _seeking = false;
        }

        private void SetStart_Click(object sender, RoutedEventArgs e) => TrimStart.Text = Player.Position.ToString("hh\\:mm\\:ss");
        private void SetEnd_Click(object sender, RoutedEventArgs e) => TrimEnd.Text = Player.Position.ToString("hh\\:mm\\:ss");

        private async void Trim_Click(object sender, RoutedEventArgs e)
        {
            // Both fields are parsed as TimeSpan, so text such as 00:01:30 works. An unparsable
            // field, or an end that is not after the start, stops the method here before ffmpeg
            // runs.
            if (!System.TimeSpan.TryParse(TrimStart.Text, out var start) ||
                !System.TimeSpan.TryParse(TrimEnd.Text, out var end) || end <= start)
            { StatusText.Text = "Invalid trim range."; return; }
            // Written beside the source: Rec\clip.mp4 becomes Rec\clip (trimmed).mp4.
            var output = Path.Combine(Path.GetDirectoryName(_file),
                Path.GetFileNameWithoutExtension(_file) + " (trimmed).mp4");
            StatusText.Text = "Trimming…";
            // Disabled across the await so a second click cannot start an overlapping trim to the
            // same output.
            TrimBtn.IsEnabled = false;
            var ok = await FfmpegHelper.TrimAsync(_file, start, end, output);
            TrimBtn.IsEnabled = true;
            StatusText.Text = ok ? "Saved: " + Path.GetFileName(output) : "Trim failed.";
        }

        private async void Gif_Click(object sender, RoutedEventArgs e)
        {
            // Same folder and name as the recording with the extension swapped, e.g. clip.mp4
            // becomes clip.gif.
            var output = Path.ChangeExtension(_file, ".gif");
            StatusText.Text = "Exporting GIF… (this can take a while)";
            GifBtn.IsEnabled = false;
            var ok = await FfmpegHelper.ToGifAsync(_file, output, 12, 640);
            GifBtn.IsEnabled = true;
            StatusText.Text = ok ? "Saved: " + Path.GetFileName(output) : "GIF export failed.";
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
            => System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{_file}\"");

        private void Done_Click(object sender, RoutedEventArgs e) { Close(); }

        protected override void OnClosed(System.EventArgs e)
        {
            // Stopping the timer first keeps ticks from reading a player that is being closed;
            // Close then releases the media.
            _tick.Stop();
            Player.Stop();
            Player.Close();
            base.OnClosed(e);
        }
    }
}
