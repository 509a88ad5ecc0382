using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ScreenRecorderLib;
using FenneNex.Models;
using Size = ScreenRecorderLib.ScreenSize;
using Screen = System.Windows.Forms.Screen;

namespace FenneNex.Services;

/// <summary>The one engine: a Direct3D/WGC Desktop-Duplication recorder
/// built on ScreenRecorderLib.</summary>
public class RecordingService
{
    public static RecordingService Instance { get; } = new();

    private Recorder? _recorder;
    private string? _watermarkPng, _freeMarkPng; // temp overlays (watermark / free wordmark)
    private bool _audioTrack, _micOpen;          // which input tracks exist (fixed at start)
    private DateTime _recordCalledUtc;

    [StructLayout(LayoutKind.Sequential)]
    private struct WinRect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out WinRect rect);

    public RecorderStatus Status { get; private set; } = RecorderStatus.Idle;
    public string? CurrentFilePath { get; private set; }
    public DateTime StartedUtc { get; private set; }
    public bool HasFirstFrame { get; private set; }

    public event Action? FirstFrame;

    public Rectangle CaptureBounds { get; private set; }
    public CaptureMode CurrentMode { get; private set; }
    public bool SystemAudioOn { get; private set; }
    public bool MicOn { get; private set; }
    public bool CanToggleSystemAudio => _recorder != null && _audioTrack;
    public bool CanToggleMic => _recorder != null && _micOpen;

    public event Action<RecorderStatus>? StatusChanged;
    public event Action<string>? Completed, Failed;

    public bool IsBusy => _recorder != null;
    public bool IsPaused => Status == RecorderStatus.Paused;

    /// <summary>The output folder setting, or the default folder of a fresh AppSettings when it is blank.</summary>
    public static string OutputFolder => string.IsNullOrWhiteSpace(SettingsService.Current.OutputFolder)
        ? new AppSettings().OutputFolder : SettingsService.Current.OutputFolder;

    public void Start(VideoJobConfig cfg)
    {
        // A second Start while a recorder exists is ignored without error, so the running session
        // and its file path stay untouched.
        if (IsBusy) return;
        var s = SettingsService.Current;
        // A blank output folder setting falls back to the default folder of a fresh AppSettings.
        var folder = OutputFolder;
        Directory.CreateDirectory(folder);
        CurrentFilePath = Path.Combine(folder, $"Recording {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4");
        CurrentMode = cfg.Mode;

        var sources = new List<RecordingSourceBase>();
        switch (cfg.Mode)
        {
            // Window mode needs a real handle; without one this case is skipped and the default
            // branch records a full display.
            case CaptureMode.Window when cfg.WindowHandle != IntPtr.Zero:
                sources.Add(new WindowRecordingSource(cfg.WindowHandle)
                { IsCursorCaptureEnabled = s.ShowCursor, IsBorderRequired = false });
                CaptureBounds = Rectangle.Empty;
                break;
            case CaptureMode.Region when cfg.Region is { } r:
                // The monitor is picked by the region's centre point, so any part lying on another
                // monitor is cut away by NormalizeRegion.
                var anchor = Screen.FromPoint(new Point(r.Left + r.Width / 2, r.Top + r.Height / 2));
                var region = NormalizeRegion(r, anchor.Bounds);
                // DisplayRecordingSource.SourceRect is in monitor-relative physical pixels.
                sources.Add(new DisplayRecordingSource(anchor.DeviceName)
                {
                    IsCursorCaptureEnabled = s.ShowCursor,
                    IsBorderRequired = false,
                    SourceRect = new ScreenRect(region.Left - anchor.Bounds.Left, region.Top - anchor.Bounds.Top,
                                                region.Width, region.Height)
                });
                CaptureBounds = region;
                break;
            default:
                // An unknown or missing device name falls back to the primary screen.
                var scr = Screen.AllScreens.FirstOrDefault(x => x.DeviceName == cfg.DisplayDeviceName)
                          ?? Screen.PrimaryScreen!;
                sources.Add(new DisplayRecordingSource(scr.DeviceName)
                { IsCursorCaptureEnabled = s.ShowCursor, IsBorderRequired = false });
                CaptureBounds = scr.Bounds;
                // The default branch also receives Window and Region requests that failed their
                // guards, so the mode is reported as FullScreen.
                CurrentMode = CaptureMode.FullScreen;
                break;
        }

        var overlays = new List<RecordingOverlayBase>();
        if (cfg.Webcam)
        {
            var cam = new VideoCaptureOverlay
            {
                AnchorPoint = s.WebcamPosition switch
                {
                    "TopLeft" => Anchor.TopLeft,
                    "TopRight" => Anchor.TopRight,
                    "BottomLeft" => Anchor.BottomLeft,
                    _ => Anchor.BottomRight,
                },
                Offset = new Size(24, 24),
                Size = new Size(s.WebcamWidth, 0), // height derived from aspect ratio
            };
            if (!string.IsNullOrEmpty(cfg.WebcamDevice)) cam.DeviceName = cfg.WebcamDevice;
            overlays.Add(cam);
        }
        if (s.WatermarkEnabled && !string.IsNullOrWhiteSpace(s.WatermarkText))
        {
            _watermarkPng = CreateWatermarkPng(s.WatermarkText);
            overlays.Add(new ImageOverlay
            {
                SourcePath = _watermarkPng,
                AnchorPoint = Anchor.TopRight,
                Offset = new Size(16, 16),
            });
        }
        // Free plan: the wordmark is composited into the recording itself
        // (bottom-right) and cannot be toggled off.
        bool freePlan = !LicenseService.IsPro;
        if (freePlan)
        {
            _freeMarkPng = CreateWatermarkPng("Pelrivia Screen Recorder");
            overlays.Add(new ImageOverlay
            {
                SourcePath = _freeMarkPng,
                AnchorPoint = Anchor.BottomRight,
                Offset = new Size(16, 16),
            });
        }

        // Audio: the MP4 gets one track per open device. The live toggles
        // change only VOLUME (dynamic options) — the track structure is fixed
        // at start.
        _audioTrack = cfg.SystemAudio || cfg.Microphone;
        _micOpen = cfg.Microphone;
        SystemAudioOn = cfg.SystemAudio;
        MicOn = cfg.Microphone;

        var options = new RecorderOptions
        {
            SourceOptions = new SourceOptions { RecordingSources = sources },
            OutputOptions = new OutputOptions
            {
                RecorderMode = RecorderMode.Video,
                Stretch = StretchMode.Uniform,
                OutputFrameSize = freePlan ? FreeFrameSize(cfg) : null // null = native
            },
            AudioOptions = new AudioOptions
            {
                IsAudioEnabled = _audioTrack,
                IsOutputDeviceEnabled = _audioTrack,
                IsInputDeviceEnabled = _micOpen,
                AudioInputDevice = _micOpen && !string.IsNullOrEmpty(cfg.MicrophoneDevice)
                                   ? cfg.MicrophoneDevice : null,
                OutputVolume = cfg.SystemAudio ? 1f : 0f,
                InputVolume = 1f,
                Bitrate = AudioBitrate.bitrate_128kbps,
                Channels = AudioChannels.Stereo
            },
            VideoEncoderOptions = new VideoEncoderOptions
            {
                Encoder = new H264VideoEncoder
                {
                    BitrateMode = H264BitrateControlMode.Quality,
                    EncoderProfile = H264Profile.Main  // widest hardware-encoder compatibility
                },
                Quality = s.Quality,
                Framerate = freePlan ? Math.Min(s.Framerate, 30) : s.Framerate, // free cap = 30 fps
                IsFixedFramerate = true,
                IsHardwareEncodingEnabled = s.HardwareEncoding,
                IsMp4FastStartEnabled = true
            },
            MouseOptions = new MouseOptions
            {
                IsMousePointerEnabled = s.ShowCursor,
                IsMouseClicksDetected = s.HighlightClicks,
                MouseLeftClickDetectionColor = "#FFDD00",
                MouseRightClickDetectionColor = "#3B82F6",
                MouseClickDetectionRadius = 26,
                MouseClickDetectionDuration = 120,
                // Hook = native WH_MOUSE_LL events.
                MouseClickDetectionMode = MouseDetectionMode.Hook
            },
            OverlayOptions = new OverLayOptions { Overlays = overlays }
        };

        Log.Info($"Start: mode={CurrentMode} bounds={CaptureBounds} sys={cfg.SystemAudio} mic={cfg.Microphone} " +
                 $"cam={cfg.Webcam} fps={s.Framerate} q={s.Quality} hw={s.HardwareEncoding} " +
                 $"plan={LicenseService.State} -> {CurrentFilePath}");
        var rec = Recorder.CreateRecorder(options);
        // Status/events are routed through the recorder that raised them, so
        // a late event from an abandoned recorder can never clobber a newer
        // session (or let Finish() dispose the wrong instance).
        rec.OnRecordingComplete += (_, e) =>
        {
            Log.Info($"Complete: {e.FilePath}");
            // Finish runs before Completed fires, so listeners already see Idle and may start a
            // new session. An abandoned recorder's late event reaches no listener.
            bool current = _recorder == rec;
            Finish(rec);
            if (current) Completed?.Invoke(e.FilePath);
        };
        rec.OnRecordingFailed += (_, e) =>
        {
            Log.Error($"Engine failed: {e.Error}");
            bool current = _recorder == rec;
            Finish(rec);
            // A blank engine error is replaced so Failed never carries an empty message.
            if (current) Failed?.Invoke(string.IsNullOrWhiteSpace(e.Error) ? "Unknown recording error." : e.Error);
        };
        rec.OnStatusChanged += (_, e) =>
        {
            // Status events from a recorder that is no longer current are dropped.
            if (_recorder != rec) return;
            Status = e.Status;
            StatusChanged?.Invoke(e.Status);
        };
        // First-frame confirmation: the toolbar stays in "waiting" state
        // until the engine has actually captured a frame.
        EventHandler<FrameRecordedEventArgs>? onFrame = null;
        onFrame = (_, _) =>
        {
            // Unsubscribing first keeps later frames from re-running this handler.
            rec.OnFrameRecorded -= onFrame;          // one-shot
            if (_recorder != rec || HasFirstFrame) return;
            StartedUtc = DateTime.UtcNow;            // elapsed counts from first frame
            HasFirstFrame = true;
            Log.Info($"First frame after {(StartedUtc - _recordCalledUtc).TotalMilliseconds:0} ms");
            FirstFrame?.Invoke();
        };
        rec.OnFrameRecorded += onFrame;
        // The recorder is published before Record() so that events raised during Record() pass the
        // "_recorder == rec" checks.
        _recorder = rec;
        // Reset before Record() so the first-frame handler of this session can fire once.
        HasFirstFrame = false;
        // StartedUtc is provisional until the first frame resets it; _recordCalledUtc stays fixed
        // to measure startup latency.
        StartedUtc = _recordCalledUtc = DateTime.UtcNow;
        Status = RecorderStatus.Recording;
        StatusChanged?.Invoke(Status);
        try
        {
            rec.Record(CurrentFilePath!);
        }
        catch
        {
            // Record() synchronously rejected the options — undo the publish
            // so the UI does not stick in "recording" with no file behind it.
            _recorder = null;
            Status = RecorderStatus.Idle;
            StatusChanged?.Invoke(Status);
            // A failing Dispose is swallowed so the original exception is what gets rethrown.
            try { rec.Dispose(); } catch { }
            DeleteOverlays();
            throw;
        }
    }

    /// <summary>
    /// The actual Paused/Recording status arrives later through OnStatusChanged, not here.
    /// </summary>
    public void Pause() { if (Status == RecorderStatus.Recording) _recorder?.Pause(); }
    public void Resume() { if (Status == RecorderStatus.Paused) _recorder?.Resume(); }

    public void Stop()
    {
        // While the engine is finishing, repeated Stop calls are ignored.
        if (_recorder == null || Status == RecorderStatus.Finishing) return;
        Log.Info("Stop requested");
        _recorder.Stop(); // engine finalizes the file; Completed/Failed fires
    }

    /// <summary>Live volume toggles: the track structure stays fixed, only
    /// the VOLUME changes.</summary>
    public void SetSystemAudio(bool on)
    {
        // Without an audio track the call does nothing and SystemAudioOn keeps its value.
        if (!CanToggleSystemAudio) return;
        SystemAudioOn = on;
        ApplyVolumes();
    }

    public void SetMicrophone(bool on)
    {
        if (!CanToggleMic) return;
        MicOn = on;
        ApplyVolumes();
    }

    private void ApplyVolumes()
    {
        try
        {
            var opts = new DynamicAudioOptions { OutputVolume = SystemAudioOn ? 1f : 0f };
            // Input volume is only sent when a microphone track was opened at start.
            if (_micOpen) opts.InputVolume = MicOn ? 1f : 0f;
            _recorder?.GetDynamicOptionsBuilder()
                      .SetDynamicAudioOptions(opts)
                      .Apply();
            Log.Info($"Live audio: sys={SystemAudioOn} mic={MicOn}");
        }
        catch (Exception ex)
        {
            // The flags keep their new values even when applying them fails.
            Log.Error("Live audio change failed", ex); // non-fatal
        }
    }

    /// <summary>Physical-pixel region normalized for the encoder: inside the
    /// monitor, non-trivial, and even-width/height (H.264 rejects odd sizes).</summary>
    public static Rectangle NormalizeRegion(Rectangle r, Rectangle screen)
    {
        r.Intersect(screen);
        // A region smaller than 16 px on either side after clipping is replaced by the whole
        // monitor.
        if (r.Width < 16 || r.Height < 16) r = screen;
        // Clearing the low bit rounds down to even, e.g. 1001x603 becomes 1000x602.
        return new Rectangle(r.Left, r.Top, r.Width & ~1, r.Height & ~1);
    }

    /// <summary>WDA_EXCLUDEFROMCAPTURE — keeps the recorder's own toolbar out
    /// of recordings and screenshots on Windows 10 2004+. Silently a no-op
    /// elsewhere.</summary>
    public static void ExcludeFromCapture(IntPtr hwnd)
    {
        // On unsupported systems the window simply stays visible in captures.
        if (!OsInfo.ExcludeFromCaptureSupported) return;
        try { Recorder.SetExcludeFromCapture(hwnd, true); }
        catch (Exception ex) { Log.Error("ExcludeFromCapture", ex); }
    }

    /// <summary>Clears the recorder fields only when `rec` is the CURRENT one,
    /// then disposes it on a background task after a short delay rather than
    /// inside the recorder's own event handler.</summary>
    private void Finish(Recorder rec)
    {
        // Only a matching recorder is cleared, so a finished old instance cannot detach a newer
        // session, set it Idle or delete its overlays.
        if (_recorder == rec)
        {
            _recorder = null;
            Status = RecorderStatus.Idle;
            StatusChanged?.Invoke(Status);
            // Safe right away: _recorder is already cleared, so a new session can
            // no longer write its watermark into these files.
            DeleteOverlays();
        }
        // The delayed dispose works on the captured instance, not on _recorder.
        _ = Task.Run(async () =>
        {
            await Task.Delay(500);
            try { rec.Dispose(); } catch { }
        });
    }

    /// <summary>Deletes the temp watermark and free-mark PNGs, if any.</summary>
    private void DeleteOverlays()
    {
        if (_watermarkPng != null) { try { File.Delete(_watermarkPng); } catch { } _watermarkPng = null; }
        if (_freeMarkPng != null) { try { File.Delete(_freeMarkPng); } catch { } _freeMarkPng = null; }
    }

    /// <summary>Free-plan output cap: at most 1280x720. null = native size.
    /// Window mode may not expose bounds, so the size falls back to the
    /// actual window.</summary>
    private Size? FreeFrameSize(VideoJobConfig cfg)
    {
        // Window mode leaves CaptureBounds empty, so the window rectangle is read directly.
        int w = CaptureBounds.Width, h = CaptureBounds.Height;
        if ((w <= 0 || h <= 0) && cfg.WindowHandle != IntPtr.Zero &&
            GetWindowRect(cfg.WindowHandle, out var wr)) { w = wr.Right - wr.Left; h = wr.Bottom - wr.Top; }
        // With no usable size the cap is applied as a fixed 1280x720 frame.
        if (w <= 0 || h <= 0) return new Size(1280, 720); // unknown size: safe default
        // The tighter axis decides the scale, e.g. 1366x768 gives min(0.937, 0.9375) = 0.937, so
        // the output is 1280x720.
        double scale = Math.Min(1, Math.Min(1280.0 / w, 720.0 / h));
        // Sources already within 1280x720 keep their native size.
        if (scale >= 1) return null;
        // Halving, rounding and doubling gives an even size, e.g. 719.6 becomes 720. The minimum
        // of 2 keeps extreme aspect ratios from reaching 0.
        int W = Math.Max(2, (int)Math.Round(w * scale / 2) * 2); // even size
        int H = Math.Max(2, (int)Math.Round(h * scale / 2) * 2);
        return new Size(W, H);
    }

    // ---- watermark: own draw-and-save pass with real transparency ---------
    private static string CreateWatermarkPng(string text)
    {
        // The 1x1 bitmap only provides a Graphics for measuring the text.
        using var probe = new Bitmap(1, 1);
        using var pg = Graphics.FromImage(probe);
        using var font = new Font("Segoe UI", 20, FontStyle.Bold);
        var size = pg.MeasureString(text, font);
        // The 20x10 padding holds the text at (10,5) and its shadow offset by 2 px.
        using var bmp = new Bitmap((int)Math.Ceiling(size.Width) + 20, (int)Math.Ceiling(size.Height) + 10);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Both brushes are semi-transparent, and the PNG keeps that alpha over the video.
            using var shadow = new SolidBrush(Color.FromArgb(120, 0, 0, 0));
            using var fore = new SolidBrush(Color.FromArgb(190, 255, 255, 255));
            g.DrawString(text, font, shadow, 12, 7);
            g.DrawString(text, font, fore, 10, 5);
        }
        // A GUID name lets the watermark and the free mark coexist in the temp folder.
        var path = Path.Combine(Path.GetTempPath(), $"pelrivia_wm_{Guid.NewGuid():N}.png");
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    public static string SaveScreenshot(Bitmap image)
    {
        var s = SettingsService.Current;
        var folder = OutputFolder;
        Directory.CreateDirectory(folder);
        // Any format other than "jpg" (in any case) saves as PNG.
        bool jpg = s.ScreenshotFormat.Equals("jpg", StringComparison.OrdinalIgnoreCase);
        // The name has one-second resolution, so a second screenshot within the same second gets
        // " (2)", " (3)" … instead of overwriting the first.
        string name = $"Screenshot {DateTime.Now:yyyy-MM-dd HH-mm-ss}", ext = jpg ? "jpg" : "png";
        var path = Path.Combine(folder, $"{name}.{ext}");
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{name} ({n}).{ext}");
        if (jpg)
        {
            // JPEG has no alpha: composite transparent areas onto white first.
            using var flat = new Bitmap(image.Width, image.Height);
            using (var gFlat = Graphics.FromImage(flat))
            {
                gFlat.Clear(Color.White);
                gFlat.DrawImage(image, 0, 0, image.Width, image.Height);
            }
            flat.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        else
        {
            image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        return path;
    }

    public static string TakeScreenshot(Rectangle physicalArea)
    {
        var s = SettingsService.Current;
        var folder = OutputFolder;
        Directory.CreateDirectory(folder);
        var ext = s.ScreenshotFormat.Equals("jpg", StringComparison.OrdinalIgnoreCase) ? "jpg" : "png";
        var name = $"Screenshot {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
        var path = Path.Combine(folder, $"{name}.{ext}");
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{name} ({n}).{ext}");

        // physicalArea must have a positive width and height, or the Bitmap constructor throws.
        using var bmp = new Bitmap(physicalArea.Width, physicalArea.Height);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(physicalArea.Left, physicalArea.Top, 0, 0, bmp.Size);
        bmp.Save(path, ext == "jpg" ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    public static List<RecordableDisplay> GetDisplays() => Recorder.GetDisplays();
    public static List<RecordableWindow> GetWindows() =>
        Recorder.GetWindows().Where(w => w.IsValidWindow() && !string.IsNullOrWhiteSpace(w.Title)).ToList();
    public static List<RecordableCamera> GetCameras() => Recorder.GetSystemVideoCaptureDevices();
    public static List<AudioDevice> GetMicrophones() =>
        Recorder.GetSystemAudioDevices(AudioDeviceSource.InputDevices);
}
