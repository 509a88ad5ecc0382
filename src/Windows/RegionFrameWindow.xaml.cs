/*
 * Shows a dashed, borderless, topmost window just outside a recorded area given in physical
 * pixels. Once the native handle exists, it adds click-through, tool-window and no-activate
 * extended styles and excludes itself from capture. It then converts the physical bounds to DIPs
 * to size and place itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using FenneNex.Services;

// Persistent dashed frame around the recorded area, so feedback that something
// is being captured stays visible. Sized from the physical-pixel bounds so it
// hugs the recording area; capture-excluded and click-through, so it never
// enters the video.
namespace FenneNex.Windows
{
    public class RegionFrameWindow : Window
    {
        /// <summary>
        /// Applied on every side, so width and height each grow by 8 DIP.
        /// </summary>
        private const int Pad = 4;   // outset, so the dashes don't begin at the area edge
        private readonly System.Drawing.Rectangle _phys;

        public RegionFrameWindow(System.Drawing.Rectangle physicalBounds)
        {
            _phys = physicalBounds;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // WPF requires WindowStyle None for a window that allows transparency.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            ShowActivated = false;
            Focusable = false;
            IsHitTestVisible = false;

            var grid = new Grid();
            grid.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0xf7, 0x94, 0x1d)),  // project accent #f7941d
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Margin = new Thickness(1),
            });
            Content = grid;

            SourceInitialized += (_, __) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
                // OR-ing keeps the existing bits. WS_EX_TRANSPARENT lets clicks fall through to
                // what lies beneath, WS_EX_TOOLWINDOW keeps the window off the taskbar and
                // Alt+Tab, and WS_EX_NOACTIVATE leaves focus where it was.
                SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
                RecordingService.ExcludeFromCapture(hwnd);
                PlaceOnScreen();
            };
        }

        private void PlaceOnScreen()
        {
            var src = PresentationSource.FromVisual(this);
            double dx = src?.CompositionTarget?.TransformFromDevice.M11 ?? 1;
            double dy = src?.CompositionTarget?.TransformFromDevice.M22 ?? 1;
            // Example at 125% scaling (factor 0.8): a physical left of 300 becomes 240 DIP, and
            // subtracting Pad gives 236. A 1000 px width becomes 800 + 8 = 808 DIP.
            Left = _phys.Left * dx - Pad;
            Top = _phys.Top * dy - Pad;
            Width = _phys.Width * dx + 2 * Pad;
            Height = _phys.Height * dy + 2 * Pad;
        }

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll")] private static extern int GetWindowLong(nint h, int i);
        [DllImport("user32.dll")] private static extern int SetWindowLong(nint h, int i, int v);
    }
}
