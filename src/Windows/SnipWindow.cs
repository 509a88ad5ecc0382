/*
 * Freezes the whole virtual desktop into one bitmap when constructed, shows it full size as a
 * borderless topmost overlay, and lets the user pick a rectangle, a free-form outline, a top-level
 * window or a monitor. The canvas works in DIPs, while the frozen bitmap, the window list and the
 * monitor bounds are in physical pixels. ScaleX/ScaleY and the three conversion helpers translate
 * between the two. Mouse handlers update a dimming mask and a size tag while the user picks, then
 * crop the frozen bitmap into Result and set DialogResult. Setting DialogResult closes a window
 * opened with ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using BmpRect = System.Drawing.Rectangle;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace FenneNex.Windows
{
    /// <summary>
    /// Full-virtual-screen snip overlay. Freezes the desktop at open.
    /// Modes: Rectangle / Freeform / Window / Full screen.
    /// Drag (or hover) to select, Esc to cancel. Result: <see cref="Result"/> is a
    /// cropped bitmap, or null when cancelled.
    /// </summary>
    public class SnipWindow : Window
    {
        public enum SnipMode { Rectangle, Freeform, Window, FullScreen }

        /// <summary>
        /// Static, so the last chosen mode carries over to the next overlay opened in the same
        /// process; Loaded restores it through SetMode.
        /// </summary>
        static SnipMode _lastMode = SnipMode.Rectangle;

        readonly Canvas _canvas = new Canvas();
        readonly Path _dim = new Path { Fill = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)), IsHitTestVisible = false };
        readonly Path _outline = new Path { Stroke = new SolidColorBrush(Color.FromRgb(247, 148, 29)), StrokeThickness = 2.0, IsHitTestVisible = false };
        readonly Border _sizeTag = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(221, 3, 78, 162)), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 4, 8, 4), IsHitTestVisible = false, Visibility = Visibility.Collapsed,
        };
        readonly TextBlock _sizeText = new TextBlock { Foreground = Brushes.White, FontSize = 12 };

        readonly Dictionary<SnipMode, RadioButton> _modeButtons = new Dictionary<SnipMode, RadioButton>();
        /// <summary>
        /// Free-form outline points in canvas DIPs, in drag order; the first point is always the
        /// mouse-down position.
        /// </summary>
        readonly List<Point> _free = new List<Point>();
        /// <summary>
        /// Physical-pixel bounds of the virtual screen; Left/Top can be negative when a monitor
        /// sits left of or above the primary.
        /// </summary>
        readonly BmpRect _virt;
        /// <summary>
        /// Snapshot taken once in the constructor, so every crop shows the desktop as it was at
        /// open, not as it is now.
        /// </summary>
        readonly Bitmap _frozen;
        /// <summary>
        /// Window rectangles in the order EnumWindows reports them (top of Z order first), captured
        /// before this overlay exists, so it never lists itself.
        /// </summary>
        readonly List<BmpRect> _windows;
        SnipMode _mode;
        bool _dragging;
        Point _start;
        BmpRect? _hoverWindow;

        /// <summary>
        /// Stays null after Cancel; otherwise holds the bitmap passed to Finish.
        /// </summary>
        public Bitmap Result { get; private set; }

        public SnipWindow()
        {
            // The capture must happen before the overlay is shown, or the overlay itself would end
            // up in the snapshot.
            _virt = System.Windows.Forms.SystemInformation.VirtualScreen;
            _frozen = new Bitmap(_virt.Width, _virt.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(_frozen))
                g.CopyFromScreen(_virt.Left, _virt.Top, 0, 0, _virt.Size);
            _windows = TopLevelWindows();

            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; Topmost = true;
            // These are DIP values, so the window covers the same area _virt describes in physical
            // pixels.
            Left = SystemParameters.VirtualScreenLeft; Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth; Height = SystemParameters.VirtualScreenHeight;
            Cursor = Cursors.Cross;

            // The image is stretched to the canvas size, so canvas DIP coordinates map onto bitmap
            // pixels through ScaleX/ScaleY alone.
            var bg = new Image { Source = ToBitmapSource(_frozen), Stretch = Stretch.Fill, IsHitTestVisible = false };
            bg.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = _canvas });
            bg.SetBinding(HeightProperty, new Binding("ActualHeight") { Source = _canvas });
            _canvas.Background = Brushes.Transparent;                 // so the canvas itself takes gestures
            _canvas.Children.Add(bg); _canvas.Children.Add(_dim); _canvas.Children.Add(_outline);
            _sizeTag.Child = _sizeText; _canvas.Children.Add(_sizeTag);

            var root = new Grid();
            root.Children.Add(_canvas);
            root.Children.Add(BuildToolbar());
            Content = root;

            _canvas.MouseLeftButtonDown += Down;
            _canvas.MouseMove += Move;
            _canvas.MouseLeftButtonUp += Up;
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) Cancel();
                else if (e.Key == Key.R) SetMode(SnipMode.Rectangle);
                else if (e.Key == Key.F) SetMode(SnipMode.Freeform);
                else if (e.Key == Key.W) SetMode(SnipMode.Window);
                else if (e.Key == Key.S) SetMode(SnipMode.FullScreen);
            };
            // Make sure the overlay holds keyboard focus, otherwise Esc/R/F/W/S are dead.
            Loaded += (_, __) => { Activate(); Focus(); Keyboard.Focus(this); SetMode(_lastMode); };
            // Result is a separate bitmap from Clone or a new Bitmap, so it is not disposed here.
            Closed += (_, __) => _frozen.Dispose();
        }

        FrameworkElement BuildToolbar()
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal };
            // Adds one mode button to the bar and records it in _modeButtons so SetMode can check
            // it when the mode changes by key.
            void add(SnipMode m, string glyph, string label, string key)
            {
                var rb = new RadioButton
                {
                    Style = (Style)FindResource("BtnTool"), GroupName = "snip",
                    Content = glyph + "  " + label, ToolTip = label + " snip (" + key + ")", Cursor = Cursors.Hand,
                };
                // Checking a button calls SetMode, which finds the button already checked and does
                // not set it again, so the two cannot loop.
                rb.Checked += (_, __) => SetMode(m);
                _modeButtons[m] = rb;
                bar.Children.Add(rb);
            }
            add(SnipMode.Rectangle, "▭", "Rectangle", "R");
            add(SnipMode.Freeform, "✎", "Free-form", "F");
            add(SnipMode.Window, "🗔", "Window", "W");
            add(SnipMode.FullScreen, "🖵", "Full screen", "S");
            bar.Children.Add(new System.Windows.Shapes.Rectangle { Width = 1, Fill = (Brush)FindResource("BrBorder"), Margin = new Thickness(8, 4, 8, 4) });
            var close = new Button
            {
                Style = (Style)FindResource("BtnGhost"), Content = "✕", ToolTip = "Cancel (Esc)", Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
            };
            close.Click += (_, __) => Cancel();
            bar.Children.Add(close);

            var hint = new TextBlock
            {
                Text = "Drag to snip · Esc to cancel", Foreground = (Brush)FindResource("BrTextDim"), FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0),
            };
            var stack = new StackPanel(); stack.Children.Add(bar); stack.Children.Add(hint);
            // Centre it near the top of the primary (work) area once its size is known.
            var wa = SystemParameters.WorkArea;
            var pill = new Border
            {
                Background = Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 8, 10, 8),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Cursor = Cursors.Arrow,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Opacity = 0.35 },
                Child = stack,
            };
            // WorkArea is relative to the primary screen origin, but the overlay's origin is the
            // virtual-screen corner. Example: VirtualScreenLeft -1920, work area 0..1920 wide,
            // pill 400 wide gives left = 0 + 1920 + 760 = 2680.
            return pill.Also(b => b.Loaded += (_, __) =>
            {
                double left = wa.Left - SystemParameters.VirtualScreenLeft + (wa.Width - b.ActualWidth) / 2;
                double top = wa.Top - SystemParameters.VirtualScreenTop + 16;
                b.Margin = new Thickness(Math.Max(0, left), top, 0, 0);
            });
        }

        void SetMode(SnipMode m)
        {
            _mode = m; _lastMode = m;
            if (_modeButtons.TryGetValue(m, out var rb) && rb.IsChecked != true) rb.IsChecked = true;   // keep highlight in sync
            // Switching mode mid-drag drops the gesture and capture so Up cannot finish with stale
            // points or a stale _start.
            _dragging = false; _canvas.ReleaseMouseCapture(); _free.Clear(); ShowSelection(null);
            Cursor = (m == SnipMode.Rectangle || m == SnipMode.Freeform) ? Cursors.Cross : Cursors.Hand;
            // Shows a highlight at once, without waiting for the mouse to move.
            if (m == SnipMode.Window || m == SnipMode.FullScreen) HoverAt(Mouse.GetPosition(_canvas));
        }

        void Cancel() { Result = null; DialogResult = false; }

        void Down(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(_canvas);
            // Window and full-screen modes finish on a single press; a press over no listed window
            // does nothing.
            if (_mode == SnipMode.Window || _mode == SnipMode.FullScreen)
            {
                var r = _mode == SnipMode.Window ? WindowAt(p) : ScreenAt(p);
                if (r != null) Finish(CropRect(r.Value));
                return;
            }
            // Capturing the mouse keeps Move/Up coming even when the pointer leaves the canvas or
            // passes over the toolbar.
            _start = p; _dragging = true; _free.Clear(); _free.Add(p);
            _canvas.CaptureMouse();
        }

        void Move(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(_canvas);
            if (!_dragging)
            {
                if (_mode == SnipMode.Window || _mode == SnipMode.FullScreen) HoverAt(p);
                return;
            }
            if (_mode == SnipMode.Rectangle)
            {
                // Rect(Point, Point) normalises any drag direction. Example: start (100,50), p
                // (40,80) gives X 40, Y 50, W 60, H 30.
                var r = new Rect(_start, p);
                ShowSelection(new RectangleGeometry(r));
                ShowSize(r);
            }
            else
            {
                // Keeps a point only once it is at least 2 DIPs from the last kept one, which
                // thins the outline on slow drags.
                if ((p - _free[_free.Count - 1]).Length >= 2) _free.Add(p);
                ShowSelection(FreeGeometry(false));
            }
        }

        void Up(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false; _canvas.ReleaseMouseCapture();
            Point p = e.GetPosition(_canvas);
            if (_mode == SnipMode.Rectangle)
            {
                var r = new Rect(_start, p);
                // A drag under 5 DIPs on either axis counts as a stray click; the selection is
                // cleared and the mode stays active.
                if (r.Width < 5 || r.Height < 5) { ShowSelection(null); return; }
                Finish(CropRect(ToPhysical(r)));
            }
            else
            {
                // The release point closes the outline; FreeGeometry(true) then joins it back to
                // the first point.
                _free.Add(p);
                var geo = FreeGeometry(true);
                // The same 5-DIP rule as rectangles, applied to the outline's bounding box.
                if (geo.Bounds.Width < 5 || geo.Bounds.Height < 5) { ShowSelection(null); return; }
                Finish(CropFreeform(geo));
            }
        }

        void HoverAt(Point p)
        {
            var r = _mode == SnipMode.Window ? WindowAt(p) : ScreenAt(p);
            _hoverWindow = r;
            // Hovering over no window clears the highlight, so the whole screen is dimmed.
            if (r == null) { ShowSelection(null); return; }
            var dip = ToDip(r.Value);
            ShowSelection(new RectangleGeometry(dip));
            ShowSize(dip);
        }

        void ShowSelection(Geometry sel)
        {
            // The dim covers the whole window, with the selection cut out of it by Exclude, so
            // only the selection shows undimmed.
            var full = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
            _dim.Data = sel != null ? new CombinedGeometry(GeometryCombineMode.Exclude, full, sel) : (Geometry)full;
            _outline.Data = sel;
            if (sel == null) _sizeTag.Visibility = Visibility.Collapsed;
        }

        void ShowSize(Rect dip)
        {
            var px = ToPhysical(dip);
            _sizeText.Text = $"{px.Width} × {px.Height}";
            _sizeTag.Visibility = Visibility.Visible;
            Canvas.SetLeft(_sizeTag, dip.X);
            // Places the tag 30 DIPs above the selection when there is room; near the top edge it
            // goes 6 DIPs inside it.
            Canvas.SetTop(_sizeTag, dip.Y >= 30 ? dip.Y - 30 : dip.Y + 6);
        }

        PathGeometry FreeGeometry(bool closed)
        {
            // The figure is filled, so the open outline drawn during a drag still shows its
            // enclosed area undimmed.
            var fig = new PathFigure { StartPoint = _free[0], IsClosed = closed, IsFilled = true };
            fig.Segments.Add(new PolyLineSegment(_free.Skip(1), true));
            return new PathGeometry(new[] { fig });
        }

        // ---------- coordinate helpers (canvas px are DIPs; physical = DIP × scale-per-axis) ----------
        double ScaleX => _virt.Width / Math.Max(1.0, _canvas.ActualWidth);
        double ScaleY => _virt.Height / Math.Max(1.0, _canvas.ActualHeight);

        /// <summary>
        /// Scales each edge and rounds it, then takes width and height as differences of rounded
        /// edges, at least 1. Example: virtual width 3840 over canvas 1920 gives ScaleX 2; dip X
        /// 10.3 maps to 21 plus _virt.Left.
        /// </summary>
        BmpRect ToPhysical(Rect dip)
        {
            int l = (int)Math.Round(dip.X * ScaleX), t = (int)Math.Round(dip.Y * ScaleY);
            int r = (int)Math.Round(dip.Right * ScaleX), b = (int)Math.Round(dip.Bottom * ScaleY);
            return new BmpRect(_virt.Left + l, _virt.Top + t, Math.Max(1, r - l), Math.Max(1, b - t));
        }
        /// <summary>
        /// Inverse of ToPhysical without rounding; used to draw physical window or monitor
        /// rectangles on the canvas.
        /// </summary>
        Rect ToDip(BmpRect px) =>
            new Rect((px.Left - _virt.Left) / ScaleX, (px.Top - _virt.Top) / ScaleY, px.Width / ScaleX, px.Height / ScaleY);
        System.Drawing.Point PhysicalPoint(Point dip) =>
            new System.Drawing.Point(_virt.Left + (int)Math.Round(dip.X * ScaleX), _virt.Top + (int)Math.Round(dip.Y * ScaleY));

        BmpRect? WindowAt(Point dip)
        {
            var pt = PhysicalPoint(dip);
            // The first match is the topmost listed window under the point.
            foreach (var r in _windows) if (r.Contains(pt)) return r;
            return null;
        }
        BmpRect? ScreenAt(Point dip)
        {
            var pt = PhysicalPoint(dip);
            // Gives the bounds of the monitor holding the point, so full-screen mode crops one
            // whole monitor.
            return System.Windows.Forms.Screen.FromPoint(pt).Bounds;
        }

        // ---------- cropping the frozen desktop ----------
        Bitmap CropRect(BmpRect physical)
        {
            // Clips to the captured area, then shifts into bitmap coordinates. Example: _virt.Left
            // -1920 and physical X -1800 give bitmap X 120.
            var src = BmpRect.Intersect(physical, _virt);
            src.Offset(-_virt.Left, -_virt.Top);
            // An empty intersection falls back to the whole frozen desktop.
            if (src.Width < 1 || src.Height < 1) src = new BmpRect(0, 0, _virt.Width, _virt.Height);
            return _frozen.Clone(src, PixelFormat.Format32bppArgb);
        }

        Bitmap CropFreeform(PathGeometry geo)
        {
            BmpRect b = ToPhysical(geo.Bounds);
            BmpRect area = BmpRect.Intersect(b, _virt);
            // Pixels outside the outline stay transparent after the Clear below. An empty area
            // still yields a 1×1 bitmap.
            var result = new Bitmap(Math.Max(1, area.Width), Math.Max(1, area.Height), PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(result))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(System.Drawing.Color.Transparent);
                using (var gp = new GraphicsPath())
                {
                    // Rebuilds the polygon from the raw points in physical pixels, relative to the
                    // result's top-left corner.
                    gp.AddPolygon(_free.Select(p => { var q = PhysicalPoint(p); return new PointF(q.X - area.Left, q.Y - area.Top); }).ToArray());
                    g.SetClip(gp);
                    // Copies the same area from the frozen bitmap; the clip keeps only pixels
                    // inside the polygon.
                    g.DrawImage(_frozen, new System.Drawing.Rectangle(0, 0, area.Width, area.Height),
                                new System.Drawing.Rectangle(area.Left - _virt.Left, area.Top - _virt.Top, area.Width, area.Height),
                                GraphicsUnit.Pixel);
                }
            }
            return result;
        }

        void Finish(Bitmap bmp) { Result = bmp; DialogResult = true; }

        static BitmapSource ToBitmapSource(Bitmap bmp)
        {
            // The bits are read as 32bpp ARGB, whose in-memory byte order matches WPF's Bgra32, so
            // the buffer is handed over unchanged.
            var data = bmp.LockBits(new BmpRect(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Buffer size is stride times height. Freezing makes the source unchangeable, so
                // the image control can hold it.
                var src = BitmapSource.Create(bmp.Width, bmp.Height, 96, 96, PixelFormats.Bgra32, null, data.Scan0, data.Stride * bmp.Height, data.Stride);
                src.Freeze();
                return src;
            }
            finally { bmp.UnlockBits(data); }
        }

        // ---------- top-level window enumeration ----------
        delegate bool EnumProc(IntPtr h, IntPtr lParam);
        struct RECT { public int L, T, R, B; }
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] static extern int GetWindowTextLength(IntPtr h);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int index);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int v, int size);

        static List<BmpRect> TopLevelWindows()
        {
            var list = new List<BmpRect>();
            EnumWindows((h, _) =>
            {
                try
                {
                    // Skips hidden and minimised windows, and windows with no title text.
                    if (!IsWindowVisible(h) || IsIconic(h) || GetWindowTextLength(h) == 0) return true;
                    int ex = GetWindowLong(h, -20); // GWL_EXSTYLE
                    // Skips windows whose extended style has bit 0x80 or 0x20 set.
                    if ((ex & 0x80) != 0 || (ex & 0x20) != 0) return true;
                    // Skips a window when DWM reports a nonzero value for attribute 14 into
                    // cloaked.
                    int cloaked = 0; if (DwmGetWindowAttribute(h, 14, out cloaked, 4) == 0 && cloaked != 0) return true;
                    // Tries DWM attribute 9 for the bounds first and falls back to GetWindowRect;
                    // if both fail the window is skipped.
                    RECT r; if (DwmGetWindowAttribute(h, 9, out r, Marshal.SizeOf<RECT>()) != 0 && !GetWindowRect(h, out r)) return true;
                    var rr = BmpRect.FromLTRB(r.L, r.T, r.R, r.B);
                    // Drops slivers smaller than 40×30 physical pixels, so they cannot catch a
                    // hover.
                    if (rr.Width >= 40 && rr.Height >= 30) list.Add(rr);
                }
                catch { }
                // Returning true keeps enumeration going even when one window throws or is
                // skipped.
                return true;
            }, IntPtr.Zero);
            return list;
        }
    }

    static class FluentExt
    {
        /// <summary>
        /// Runs the action on the object and returns the same object, so setup can be chained
        /// inside an expression, as BuildToolbar does.
        /// </summary>
        public static T Also<T>(this T o, Action<T> a) { a(o); return o; }
    }
}
