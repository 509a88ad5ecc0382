/*
 * Shows a camera's frames in a floating, topmost, borderless window. The FrameArrived handler
 * passes at most one frame at a time to the dispatcher, where it is copied into a WriteableBitmap.
 * That bitmap is painted through an ImageBrush onto a Rectangle. Size, position, mirror and round
 * shape are read from SettingsService.Current when the window is built, and saved back after
 * moves, resizes and menu toggles. ApplyShape must follow every size change, because round mode
 * forces the window square and both modes rebuild the frame's clip.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FenneNex.Services;

namespace FenneNex.Windows;

/// <summary>Always-on-top, borderless, resizable camera preview. Drag to move; drag the grip or scroll to resize.</summary>
public class WebcamWindow : Window
{
    private readonly WebcamCapture _cam = new();
    private readonly ImageBrush _brush = new() { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center };
    private readonly Rectangle _video = new();
    private readonly Border _frame;
    private readonly TextBlock _status;
    private readonly Grid _root = new();
    private readonly Button _closeBtn;
    private readonly Thumb _grip;
    private WriteableBitmap? _bmp;
    /// <summary>
    /// Holds 0 or 1. It is 1 while a render is queued on the dispatcher, and any frame that arrives
    /// in that time is dropped.
    /// </summary>
    private int _renderPending;

    /// <summary>
    /// Counts frames written into the bitmap. It is only incremented inside the dispatcher
    /// callback.
    /// </summary>
    public long FramesShown { get; private set; }
    public string? Error { get; private set; }
    public event Action? TurnedOff;
    private readonly MenuItem _mirrorItem, _circleItem;
    /// <summary>
    /// The MouseEnter handler reads this to keep the close button and grip hidden during recording.
    /// </summary>
    private bool _recordingMode;
    private string _device;

    public WebcamWindow(string device)
    {
        _device = device;
        var s = SettingsService.Current;
        Title = "Pelrivia Camera";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;       // resize via grip / wheel, not window chrome
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;                  // don't steal focus

        // A saved size below the minimum is raised to it, so a saved width of 80 opens at 120.
        Width = Math.Max(120, s.WebcamWinWidth);
        Height = Math.Max(90, s.WebcamWinHeight);
        MinWidth = 120; MinHeight = 90;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var wa = SystemParameters.WorkArea;
        // With no saved position, the window sits 24 units left of the work area's right edge and
        // 110 above its bottom. For example, right edge 1920 and width 320 give Left 1576.
        // KeepOnScreen then pulls saved positions back onto the screen.
        Left = s.WebcamWinLeft ?? (wa.Right - Width - 24);
        Top = s.WebcamWinTop ?? (wa.Bottom - Height - 110);
        KeepOnScreen();

        _video.Fill = _brush;
        _status = new TextBlock
        {
            Text = "Starting camera…", Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        // The status text shares the video's grid cell and covers it until the first frame hides
        // it.
        var canvas = new Grid();
        canvas.Children.Add(_video);
        canvas.Children.Add(_status);
        _frame = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(3, 78, 162)),
            BorderThickness = new Thickness(2),
            ClipToBounds = true, Child = canvas
        };
        _root.Children.Add(_frame);

        // close (✕) — hover only; hidden while recording so it never appears on-camera
        _closeBtn = new Button
        {
            Content = "✕", Width = 24, Height = 24, FontSize = 11,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0), ToolTip = "Turn off camera",
            Background = new SolidColorBrush(Color.FromArgb(204, 0, 0, 0)),
            Foreground = Brushes.White, BorderThickness = new Thickness(0), Visibility = Visibility.Hidden
        };
        // This only raises TurnedOff and leaves closing the window to whoever handles the event.
        _closeBtn.Click += (_, _) => TurnedOff?.Invoke();
        _root.Children.Add(_closeBtn);

        // resize grip (bottom-right corner)
        _grip = new Thumb
        {
            Width = 18, Height = 18, Cursor = System.Windows.Input.Cursors.SizeNWSE,
            Opacity = 0, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            ToolTip = "Drag to resize"
        };
        // The window grows by the drag delta and never drops below the minimum size. In round
        // mode, ApplyShape then squares it to the smaller side. Placement is saved once, on
        // DragCompleted, not on every delta.
        _grip.DragDelta += (_, e) =>
        {
            Width = Math.Max(MinWidth, Width + e.HorizontalChange);
            Height = Math.Max(MinHeight, Height + e.VerticalChange);
            ApplyShape();
        };
        _grip.DragCompleted += (_, _) => SavePlacement();
        _root.Children.Add(_grip);
        Content = _root;

        _mirrorItem = new MenuItem { Header = "Mirror (selfie view)", IsCheckable = true, IsChecked = s.WebcamMirror };
        _mirrorItem.Click += (_, _) => { SettingsService.Current.WebcamMirror = _mirrorItem.IsChecked; SettingsService.Save(); ApplyMirror(); };
        _circleItem = new MenuItem { Header = "Round shape", IsCheckable = true, IsChecked = s.WebcamCircle };
        _circleItem.Click += (_, _) => { SettingsService.Current.WebcamCircle = _circleItem.IsChecked; SettingsService.Save(); ApplyShape(); };
        var size = new MenuItem { Header = "Size" };
        // Each preset fixes the width and uses 4:3 for the height, or a square in round mode.
        // Medium gives 320×240, or 320×320 when round.
        foreach (var (label, w) in new[] { ("Small", 200.0), ("Medium", 320.0), ("Large", 480.0) })
        {
            var it = new MenuItem { Header = label };
            it.Click += (_, _) => { Width = w; Height = SettingsService.Current.WebcamCircle ? w : Math.Round(w * 3.0 / 4.0); ApplyShape(); KeepOnScreen(); SavePlacement(); };
            size.Items.Add(it);
        }
        var off = new MenuItem { Header = "Turn off camera" };
        off.Click += (_, _) => TurnedOff?.Invoke();
        ContextMenu = new ContextMenu();
        ContextMenu.Items.Add(_mirrorItem);
        ContextMenu.Items.Add(_circleItem);
        ContextMenu.Items.Add(size);
        ContextMenu.Items.Add(new Separator());
        ContextMenu.Items.Add(off);

        MouseEnter += (_, _) => { if (!_recordingMode) _closeBtn.Visibility = Visibility.Visible; _grip.Opacity = _recordingMode ? 0 : 0.6; };
        MouseLeave += (_, _) => { _closeBtn.Visibility = Visibility.Hidden; _grip.Opacity = 0; };
        // drag to move (but not when starting on the grip)
        MouseLeftButtonDown += (_, e) =>
        {
            // Presses that start on the grip are ignored so the Thumb gets its own drag. DragMove
            // throws if the button is no longer down, and the empty catch absorbs that. Placement
            // is saved once the move ends.
            if (e.OriginalSource is Thumb || e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
            try { DragMove(); } catch { }
            SavePlacement();
        };
        MouseWheel += (_, e) =>   // scroll to zoom
        {
            // Each wheel step scales both sides by 1.08 or its inverse, so 320×240 becomes
            // 345.6×259.2. Placement is saved on every step.
            var f = e.Delta > 0 ? 1.08 : 1 / 1.08;
            Width = Math.Max(MinWidth, Width * f); Height = Math.Max(MinHeight, Height * f);
            ApplyShape(); SavePlacement();
        };

        ApplyMirror(); ApplyShape();
        _cam.FrameArrived += OnFrame;
        // Capture starts only after the window is loaded and stops when it closes.
        Loaded += async (_, _) => await StartCameraAsync();
        Closed += async (_, _) => await _cam.StopAsync();
    }

    /// <summary>While recording, hide the on-camera close/resize chrome and remember we're recording.</summary>
    public void SetRecordingMode(bool recording)
    {
        _recordingMode = recording;
        // Both calls hide the chrome. After recording ends, it comes back on the next MouseEnter.
        _closeBtn.Visibility = System.Windows.Visibility.Hidden;
        _grip.Opacity = 0;
    }

    /// <summary>If this window sits outside the given screen (physical pixels), move it back inside.</summary>
    public void EnsureInside(System.Drawing.Rectangle physicalArea)
    {
        var src = PresentationSource.FromVisual(this);
        // TransformFromDevice turns physical pixels into device-independent units, and the factor
        // falls back to 1 without a presentation source. At 150% scaling the factor is about
        // 0.667, so a 1920-pixel-wide area becomes 1280 units.
        double sx = src?.CompositionTarget?.TransformFromDevice.M11 ?? 1, sy = src?.CompositionTarget?.TransformFromDevice.M22 ?? 1;
        var area = new Rect(physicalArea.Left * sx, physicalArea.Top * sy, physicalArea.Width * sx, physicalArea.Height * sy);
        var me = new Rect(Left, Top, Width, Height);
        if (area.Contains(me)) return;
        // shrink if huge, then bottom-right inside the area
        if (Width > area.Width * 0.6 || Height > area.Height * 0.6)
        {
            // If the window exceeds 60% of the area on either side, both sides shrink by one
            // factor so the tighter side becomes 35%. For an area of 1280×720 and a window of
            // 900×700, k is min(448/900, 252/700) = 0.36, giving 324×252.
            var k = Math.Min(area.Width * 0.35 / Width, area.Height * 0.35 / Height);
            Width = Math.Max(MinWidth, Width * k); Height = Math.Max(MinHeight, Height * k);
            ApplyShape();
        }
        // The window is then placed 16 units in from the area's bottom-right corner.
        Left = area.Right - Width - 16; Top = area.Bottom - Height - 16;
    }

    /// <summary>Switch to a different camera without closing the window.</summary>
    public async Task SwitchCameraAsync(string device)
    {
        // Switching to the same device, compared case-insensitively, does nothing, so capture is
        // not restarted.
        if (string.Equals(device, _device, StringComparison.OrdinalIgnoreCase)) return;
        _device = device;
        await _cam.StopAsync();
        // Clearing the bitmap makes OnFrame build a new one for the first frame from the new
        // device and hide the status text again.
        _bmp = null;
        _brush.ImageSource = null;
        _status.Visibility = Visibility.Visible;
        await StartCameraAsync();
    }

    private async Task StartCameraAsync()
    {
        // Start failures are caught, kept in Error, logged and shown in the status text. Nothing
        // is rethrown to the async Loaded handler.
        try { _status.Text = "Starting camera…"; await _cam.StartAsync(_device); }
        catch (Exception ex) { Error = ex.Message; Log.Error("Camera window", ex); _status.Text = "Camera unavailable:\n" + ex.Message; _status.Visibility = Visibility.Visible; }
    }

    private void OnFrame(byte[] px, int w, int h, int stride)
    {
        // Exchange returns the previous value, so a 1 means a render is still queued and this
        // frame is dropped. The finally block clears the flag even when writing fails.
        if (Interlocked.Exchange(ref _renderPending, 1) == 1) return; // drop frame, UI is busy
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // The bitmap is rebuilt only when the frame size changes. The pixels are written
                // as Pbgra32 at 96 DPI.
                if (_bmp is null || _bmp.PixelWidth != w || _bmp.PixelHeight != h)
                {
                    _bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);
                    _brush.ImageSource = _bmp;
                    _status.Visibility = Visibility.Collapsed;
                }
                _bmp.WritePixels(new Int32Rect(0, 0, w, h), px, stride, 0);
                FramesShown++;
            }
            catch (Exception ex) { Log.Error("Camera render", ex); }
            finally { Interlocked.Exchange(ref _renderPending, 0); }
        }));
    }

    private void ApplyMirror()
    {
        // The scale of -1 around the relative centre (0.5, 0.5) flips only the image horizontally,
        // not the frame.
        _brush.RelativeTransform = new ScaleTransform(SettingsService.Current.WebcamMirror ? -1 : 1, 1, 0.5, 0.5);
    }

    private void ApplyShape()
    {
        if (SettingsService.Current.WebcamCircle)
        {
            // 1:1 — the window is a square holding the circle
            var d = Math.Min(Width, Height);
            // In round mode the window squares to its smaller side. For 320×240 that gives
            // 240×240, a corner radius of 120 and an ellipse clip centred at (120, 120).
            Width = Height = d;
            _frame.CornerRadius = new CornerRadius(d / 2);
            _frame.Clip = new EllipseGeometry(new Point(d / 2, d / 2), d / 2, d / 2);
        }
        else
        {
            _frame.CornerRadius = new CornerRadius(12);
            // This clip uses the requested Width and Height. OnRenderSizeChanged later rebuilds it
            // from the actual size.
            _frame.Clip = new RectangleGeometry(new Rect(0, 0, Width, Height), 12, 12);
        }
    }

    private void KeepOnScreen()
    {
        // Clamping uses the rectangle around all monitors together, not any single monitor's
        // bounds.
        double vs = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
        var vr = vs + SystemParameters.VirtualScreenWidth; var vb = vt + SystemParameters.VirtualScreenHeight;
        Left = Math.Max(vs, Math.Min(Left, vr - Width));
        Top = Math.Max(vt, Math.Min(Top, vb - Height));
    }

    private void SavePlacement()
    {
        // Every call writes all four values and saves the whole settings store.
        var s = SettingsService.Current;
        s.WebcamWinLeft = Left; s.WebcamWinTop = Top;
        s.WebcamWinWidth = Width; s.WebcamWinHeight = Height;
        SettingsService.Save();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // Only the rounded-square clip is rebuilt here. In round mode the ellipse set by
        // ApplyShape stays as it is.
        if (!SettingsService.Current.WebcamCircle)                       // in rounded-square mode, geometry tracks size
            _frame.Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight), 12, 12);
    }
}
