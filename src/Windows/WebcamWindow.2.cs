/*
 * Shows live camera frames in a borderless, topmost window that does not take focus, and keeps its
 * size, position, mirror and shape in SettingsService. Frames from WebcamCapture reach OnFrame,
 * which queues at most one render at a time through the Dispatcher and copies the pixels into a
 * WriteableBitmap painted by an ImageBrush on a Rectangle. Dragging, the mouse wheel, the resize
 * grip and the Size menu change the window's geometry, then call ApplyShape to re-clip the frame
 * and mostly SavePlacement to persist it. The camera starts on Loaded and stops on Closed, and
 * SwitchCameraAsync restarts it on another device.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using Thumb = System.Windows.Controls.Primitives.Thumb;
using FenneNex.Services;

namespace FenneNex.Windows;

/// <summary>
/// The camera shown while recording: a small always-on-top window pinned to a corner of
/// the desktop.
/// </summary>
public class WebcamWindow : Window
{
    private readonly WebcamCapture _cam = new();
    private readonly ImageBrush _brush = new() { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center };
    private readonly Rectangle _video = new();
    private readonly Grid _root = new();
    private readonly Border _frame;
    private readonly TextBlock _status;
    private readonly Button _closeBtn;
    private readonly Thumb _grip;
    private readonly MenuItem _mirrorItem, _circleItem;

    /// <summary>
    /// Null until the first frame arrives and again after a camera switch; it is replaced whenever
    /// the frame size changes.
    /// </summary>
    private WriteableBitmap? _bmp;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked; it is 1 while a render is queued or
    /// running.
    /// </summary>
    private int _renderPending;
    private bool _recordingMode;
    private string _device;
    public event Action? TurnedOff;

    public long FramesShown { get; private set; }
    public string? Error { get; private set; }

    public WebcamWindow(string device)
    {
        _device = device;
        var s = SettingsService.Current;

        Title = "Pelrivia Camera";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;                       // always above areas, regions and games
        ShowActivated = false;                // don't steal focus from the game

        // Saved sizes below 120x90, including zero, are raised to that minimum.
        Width = Math.Max(120, s.WebcamWinWidth);
        Height = Math.Max(90, s.WebcamWinHeight);
        MinWidth = 120;
        MinHeight = 90;

        // Default: bottom-right corner of the desktop, above the taskbar.
        WindowStartupLocation = WindowStartupLocation.Manual;
        var work = SystemParameters.WorkArea;
        // A saved position wins; otherwise it sits near the bottom-right, e.g. a work area ending
        // at 1920x1040 with a 320x240 window gives Left 1576 and Top 690.
        Left = s.WebcamWinLeft ?? (work.Right - Width - 24);
        Top = s.WebcamWinTop ?? (work.Bottom - Height - 110);
        // Pulls a saved position that lies beyond the virtual screen bounds back inside them.
        KeepOnScreen();

        _video.Fill = _brush;

        _status = new TextBlock
        {
            Text = "Starting camera…",
            Foreground = Brushes.White, FontSize = 12,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            Margin = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var content = new Grid();
        content.Children.Add(_video);
        content.Children.Add(_status);

        _frame = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x29, 0x3B)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x03, 0x4E, 0xA2)),
            BorderThickness = new Thickness(2),
            ClipToBounds = true,
            Child = content,
        };
        _root.Children.Add(_frame);

        _closeBtn = new Button
        {
            Content = "✕", Width = 24, Height = 24, FontSize = 11,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0),
            ToolTip = "Turn off camera",
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0)),
            Foreground = Brushes.White, BorderThickness = new Thickness(0),
            Visibility = Visibility.Collapsed,
        };
        // Only raises TurnedOff; the window does not close itself here.
        _closeBtn.Click += (_, _) => TurnedOff?.Invoke();
        _root.Children.Add(_closeBtn);

        // Resize grip (bottom-right), visible only on hover.
        _grip = new Thumb
        {
            Width = 18, Height = 18, Cursor = Cursors.SizeNWSE, Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            ToolTip = "Drag to resize",
        };
        _grip.DragDelta += (_, e) =>
        {
            // Each drag delta grows or shrinks the window, clamped to the minimum; in round mode
            // ApplyShape then squares it to the smaller side.
            Width = Math.Max(MinWidth, Width + e.HorizontalChange);
            Height = Math.Max(MinHeight, Height + e.VerticalChange);
            ApplyShape();
        };
        // Placement is saved once when the drag ends, not on every delta.
        _grip.DragCompleted += (_, _) => SavePlacement();
        _root.Children.Add(_grip);

        Content = _root;

        // Context menu on the window itself.
        _mirrorItem = new MenuItem { Header = "Mirror (selfie view)", IsCheckable = true, IsChecked = s.WebcamMirror };
        _mirrorItem.Click += (_, _) => { SettingsService.Current.WebcamMirror = _mirrorItem.IsChecked; SettingsService.Save(); ApplyMirror(); };
        _circleItem = new MenuItem { Header = "Round shape", IsCheckable = true, IsChecked = s.WebcamCircle };
        _circleItem.Click += (_, _) => { SettingsService.Current.WebcamCircle = _circleItem.IsChecked; SettingsService.Save(); ApplyShape(); };
        var sizeMenu = new MenuItem { Header = "Size" };
        foreach (var (label, sz) in new[] { ("Small", 200.0), ("Medium", 320.0), ("Large", 480.0) })
        {
            var mi = new MenuItem { Header = label };
            // Round mode gives a square, otherwise 4:3, e.g. Medium is 320x240; KeepOnScreen
            // follows because a larger window can run past the screen edge.
            mi.Click += (_, _) => { Width = sz; Height = SettingsService.Current.WebcamCircle ? sz : Math.Round(sz * 3.0 / 4.0); ApplyShape(); KeepOnScreen(); SavePlacement(); };
            sizeMenu.Items.Add(mi);
        }
        var hideItem = new MenuItem { Header = "Turn off camera" };
        hideItem.Click += (_, _) => TurnedOff?.Invoke();
        ContextMenu = new ContextMenu();
        ContextMenu.Items.Add(_mirrorItem);
        ContextMenu.Items.Add(_circleItem);
        ContextMenu.Items.Add(sizeMenu);
        ContextMenu.Items.Add(new Separator());
        ContextMenu.Items.Add(hideItem);

        // Hover affordances.
        MouseEnter += (_, _) => { if (!_recordingMode) _closeBtn.Visibility = Visibility.Visible; _grip.Opacity = _recordingMode ? 0 : 0.6; };
        // Unlike MouseEnter, leaving hides both controls whatever the recording mode.
        MouseLeave += (_, _) => { _closeBtn.Visibility = Visibility.Collapsed; _grip.Opacity = 0; };

        // Drag the whole window by its body; scroll wheel to resize.
        MouseLeftButtonDown += (_, e) =>
        {
            // Presses on the grip are ignored so resizing does not also move the window; DragMove
            // throws if the button is no longer down, which is swallowed.
            if (e.OriginalSource is Thumb || e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); } catch { }
            // DragMove returns only after the button is released, so the final position is what
            // gets saved.
            SavePlacement();
        };
        MouseWheel += (_, e) =>
        {
            // Each notch scales by 1.08, e.g. 320x240 becomes 345.6x259.2; once a side hits its
            // minimum the aspect ratio is no longer kept.
            double factor = e.Delta > 0 ? 1.08 : 1 / 1.08;
            Width = Math.Max(MinWidth, Width * factor);
            Height = Math.Max(MinHeight, Height * factor);
            ApplyShape();
            SavePlacement();
        };

        ApplyMirror();
        ApplyShape();

        _cam.FrameArrived += OnFrame;
        Loaded += async (_, _) => await StartCameraAsync();
        // The capture is stopped when the window closes, so it does not keep running after the
        // window is gone.
        Closed += async (_, _) => await _cam.StopAsync();
    }

    private async Task StartCameraAsync()
    {
        // On failure the message is kept in Error and shown in the status text instead of the
        // video.
        try { _status.Text = "Starting camera…"; await _cam.StartAsync(_device); }
        catch (Exception ex)
        {
            Error = ex.Message;
            Log.Error("Camera window", ex);
            _status.Text = "Camera unavailable:\n" + ex.Message;
            _status.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Swap to a different camera without closing the window.</summary>
    public async Task SwitchCameraAsync(string device)
    {
        // Selecting the same device again, compared case-insensitively, does nothing.
        if (string.Equals(device, _device, StringComparison.OrdinalIgnoreCase)) return;
        _device = device;
        await _cam.StopAsync();
        // Clearing the bitmap makes the next frame build a new one and hide the status text again.
        _bmp = null;
        _brush.ImageSource = null;
        _status.Visibility = Visibility.Visible;
        await StartCameraAsync();
    }

    private void OnFrame(byte[] px, int w, int h, int stride)
    {
        // One render in flight at a time -- the camera can outrun the UI.
        if (Interlocked.Exchange(ref _renderPending, 1) == 1) return;
        // Frames that arrive while a render is pending are dropped; the flag is cleared in finally
        // so a failed render cannot stop all later ones.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // The first frame, and any change in frame size, creates the bitmap and hides the
                // status text.
                if (_bmp == null || _bmp.PixelWidth != w || _bmp.PixelHeight != h)
                {
                    _bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);
                    _brush.ImageSource = _bmp;
                    _status.Visibility = Visibility.Collapsed;
                }
                // Copies the whole frame, using the caller's stride for each row, into the Pbgra32
                // bitmap.
                _bmp.WritePixels(new Int32Rect(0, 0, w, h), px, stride, 0);
                FramesShown++;
            }
            catch (Exception ex) { Log.Error("Camera render", ex); }
            finally { Interlocked.Exchange(ref _renderPending, 0); }
        }));
    }

    /// <summary>Hide UI affordances during recording (so they don't show in robot mode capture).</summary>
    public void SetRecordingMode(bool recording)
    {
        _recordingMode = recording;
        // Hides the controls right away; the flag keeps later hovers from showing them.
        _closeBtn.Visibility = Visibility.Collapsed;
        _grip.Opacity = 0;
    }

    /// <summary>Keep the camera inside the recorded area (single-window capture), so it really overlays the game.</summary>
    public void EnsureInside(System.Drawing.Rectangle physicalArea)
    {
        var dpi = PresentationSource.FromVisual(this);
        // Converts physical pixels to device-independent units, falling back to 1 when the window
        // has no PresentationSource; at 150% scaling M11 is 1/1.5, so a 1920-pixel area becomes
        // 1280 units.
        double sx = dpi?.CompositionTarget?.TransformFromDevice.M11 ?? 1;
        double sy = dpi?.CompositionTarget?.TransformFromDevice.M22 ?? 1;
        var area = new Rect(physicalArea.Left * sx, physicalArea.Top * sy,
                            physicalArea.Width * sx, physicalArea.Height * sy);
        var mine = new Rect(Left, Top, Width, Height);
        // A window already fully inside the area is left untouched.
        if (area.Contains(mine)) return;

        // Shrink if it can't fit, then pin to the bottom-right inside area.
        if (Width > area.Width * 0.6 || Height > area.Height * 0.6)
        {
            // Shrinks only beyond 60% of the area, down to 35% of the tighter side: in 1280x720,
            // 800x600 gives k = min(0.56, 0.42) = 0.42, or 336x252.
            double k = Math.Min(area.Width * 0.35 / Width, area.Height * 0.35 / Height);
            Width = Math.Max(MinWidth, Width * k);
            Height = Math.Max(MinHeight, Height * k);
            ApplyShape();
        }
        // Pinned 16 units from the area's bottom-right corner; this position is not saved.
        Left = area.Right - Width - 16;
        Top = area.Bottom - Height - 16;
    }

    private void ApplyMirror()
    {
        // Flips the brush horizontally around its centre, so only the picture is mirrored, not the
        // window.
        _brush.RelativeTransform = new ScaleTransform(SettingsService.Current.WebcamMirror ? -1 : 1, 1, 0.5, 0.5);
    }

    private void ApplyShape()
    {
        var s = SettingsService.Current;
        if (s.WebcamCircle)
        {
            // Round mode also resizes the window to a square of the smaller side, with the clip
            // circle filling it.
            double d = Math.Min(Width, Height);
            Width = Height = d;
            _frame.CornerRadius = new CornerRadius(d / 2);
            _frame.Clip = new EllipseGeometry(new Point(d / 2, d / 2), d / 2, d / 2);
        }
        else
        {
            _frame.CornerRadius = new CornerRadius(12);
            // Uses Width and Height as they are now; OnRenderSizeChanged refreshes the clip from
            // the actual rendered size.
            _frame.Clip = new RectangleGeometry(new Rect(0, 0, Width, Height), 12, 12);
        }
    }

    private void KeepOnScreen()
    {
        double vl = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
        double vr = vl + SystemParameters.VirtualScreenWidth, vb = vt + SystemParameters.VirtualScreenHeight;
        // Clamps so the whole window stays within the virtual screen, e.g. Left 1800 with width
        // 320 on a 1920-wide screen becomes 1600.
        Left = Math.Max(vl, Math.Min(Left, vr - Width));
        Top = Math.Max(vt, Math.Min(Top, vb - Height));
    }

    private void SavePlacement()
    {
        var s = SettingsService.Current;
        // All four values are written together and saved to disk on every call.
        s.WebcamWinLeft = Left; s.WebcamWinTop = Top;
        s.WebcamWinWidth = Width; s.WebcamWinHeight = Height;
        SettingsService.Save();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // In round mode the clip is left alone, since ApplyShape keeps the window square and sets
        // the circle itself.
        if (!SettingsService.Current.WebcamCircle)
            _frame.Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight), 12, 12);
    }
}
