using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using FenneNex.Services;

// Translucent circle that follows the mouse pointer while recording, so viewers can find it.
// Click-through and never activated. Unlike the recording bar it is NOT excluded from capture:
// it is meant to be in the video.
namespace FenneNex.Windows
{
    public class CursorHaloWindow : Window
    {
        /// <summary>The colours offered on the video page.</summary>
        public static readonly (string Name, Color Color)[] Colors =
        {
            ("Yellow", Color.FromRgb(0xFF, 0xD6, 0x00)),
            ("Red", Color.FromRgb(0xE5, 0x39, 0x35)),
            ("Green", Color.FromRgb(0x43, 0xA0, 0x47)),
            ("Blue", Color.FromRgb(0x1E, 0x88, 0xE5)),
            ("Pink", Color.FromRgb(0xEC, 0x40, 0x7A)),
        };

        /// <summary>The sizes offered on the video page: name and diameter in DIP.</summary>
        public static readonly (string Name, double Diameter)[] Sizes =
        {
            ("Small", 40), ("Medium", 60), ("Large", 90),
        };

        private static CursorHaloWindow? _preview;
        private readonly DispatcherTimer _follow = new() { Interval = TimeSpan.FromMilliseconds(15) };

        public CursorHaloWindow(Color color, double diameter)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            ShowActivated = false;
            Focusable = false;
            IsHitTestVisible = false;
            Width = Height = diameter;
            Content = new Ellipse { Fill = new SolidColorBrush(color) { Opacity = 0.45 } };

            _follow.Tick += (_, _) => FollowPointer();
            SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                // Clicks pass through to what is under the halo; it stays out of Alt+Tab and never
                // takes focus.
                SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
                FollowPointer();
            };
        }

        /// <summary>A halo of the colour and size in the settings ("Yellow" and "Medium" when unset).</summary>
        public static CursorHaloWindow FromSettings()
        {
            var s = SettingsService.Current;
            var color = Array.Find(Colors, c => c.Name == (s.HaloColor ?? "Yellow"));
            var size = Array.Find(Sizes, z => z.Name == (s.HaloSize ?? "Medium"));
            // An unknown saved name falls back to Yellow and Medium.
            return new CursorHaloWindow(color.Name != null ? color.Color : Colors[0].Color,
                                        size.Name != null ? size.Diameter : Sizes[1].Diameter);
        }

        /// <summary>Shows the halo at the pointer and keeps it there until Close.</summary>
        public void Start()
        {
            Show();
            _follow.Start();
        }

        /// <summary>Briefly shows a halo with the current settings, one at a time.</summary>
        public static void Preview()
        {
            _preview?.Close();
            var halo = _preview = FromSettings();
            halo.Start();
            var done = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            done.Tick += (_, _) =>
            {
                done.Stop();
                halo.Close();
                if (_preview == halo) _preview = null;
            };
            done.Start();
        }

        private void FollowPointer()
        {
            // The pointer position is in physical pixels; the window is placed in DIP.
            var p = System.Windows.Forms.Control.MousePosition;
            var src = PresentationSource.FromVisual(this);
            double dx = src?.CompositionTarget?.TransformFromDevice.M11 ?? 1;
            double dy = src?.CompositionTarget?.TransformFromDevice.M22 ?? 1;
            Left = p.X * dx - Width / 2;
            Top = p.Y * dy - Height / 2;
        }

        protected override void OnClosed(EventArgs e)
        {
            _follow.Stop();
            base.OnClosed(e);
        }

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll")] private static extern int GetWindowLong(nint h, int i);
        [DllImport("user32.dll")] private static extern int SetWindowLong(nint h, int i, int v);
    }
}
