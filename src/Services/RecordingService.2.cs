/*
 * Records the screen through ScreenRecorderLib and saves still screenshots to the configured
 * output folder. Start builds one capture source (a region, a window or a display), optional
 * webcam and watermark overlays, and audio and encoder options. It then wires the engine callbacks
 * and publishes the recorder before calling Record. Every callback compares its engine with
 * _recorder, so only the current recording changes shared state or raises events, and Finish
 * clears that state and disposes the engine later. Live audio toggles only change volumes on a
 * track that Start opened, and static helpers normalize regions, write screenshots under unique
 * names and list devices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ScreenRecorderLib;
using FenneNex.Models;
using Screen = System.Windows.Forms.Screen;

namespace FenneNex.Services;

public class RecordingService
{
    /// <summary>
    /// Shared instance that holds all of the recording state below.
    /// </summary>
    public static RecordingService Instance { get; } = new();

    /// <summary>
    /// Non-null exactly while a recording is active. IsBusy, the Can* toggles and the callbacks'
    /// current-recorder checks all depend on it.
    /// </summary>
    private ScreenRecorderLib.Recorder? _recorder;
    /// <summary>
    /// Temp PNG owned by the current recording. It is deleted by Finish, or by the Start rollback
    /// when Record throws.
    /// </summary>
    private string? _watermarkPng;
    /// <summary>
    /// Fixed at Start: _audioTrack says whether the audio track and loopback device were opened,
    /// and _micOpen whether the input device was. Together they limit what can be toggled later,
    /// while SystemAudioOn and MicOn only track the current volumes.
    /// </summary>
    private bool _audioTrack;
    private bool _micOpen;

    /// <summary>
    /// Time Record was called, used only to log the delay until the first frame.
    /// </summary>
    private DateTime _recordCalledUtc;

    public RecorderStatus Status { get; private set; } = RecorderStatus.Idle;
    public string? CurrentFilePath { get; private set; }

    /// <summary>UTC time when the first frame was actually recorded.</summary>
    public DateTime StartedUtc { get; private set; }
    /// <summary>
    /// Reset to false by Start and set once by the first frame callback.
    /// </summary>
    public bool HasFirstFrame { get; private set; }
    public event Action? FirstFrame;

    public Rectangle CaptureBounds { get; private set; }
    public CaptureMode CurrentMode { get; private set; }

    /// <summary>System-audio (what's playing) capture toggle, effective immediately even mid-recording.</summary>
    public bool SystemAudioOn { get; private set; }
    public bool MicOn { get; private set; }

    public event Action<RecorderStatus>? StatusChanged;
    public event Action<string>? Completed;
    public event Action<string>? Failed;

    public bool IsBusy => _recorder != null;
    public bool IsPaused => Status == RecorderStatus.Paused;

    /// <summary>Whether the live system-audio flag can be toggled (it was an armed sound track).</summary>
    public bool CanToggleSystemAudio => _recorder != null && _audioTrack;
    public bool CanToggleMic => _recorder != null && _micOpen;

    public void Start(VideoJobConfig cfg)
    {
        // A second Start during an active recording is ignored silently.
        if (IsBusy) return;
        var settings = SettingsService.Current;

        // A blank folder setting falls back to the folder of a default AppSettings.
        var outDir = string.IsNullOrWhiteSpace(settings.OutputFolder) ? new AppSettings().OutputFolder : settings.OutputFolder;
        Directory.CreateDirectory(outDir);
        CurrentFilePath = Path.Combine(outDir, $"Recording {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4");
        CurrentMode = cfg.Mode;

        // --- Sources: one display or one window.
        var sources = new List<RecordingSourceBase>();
        switch (cfg.Mode)
        {
            // This case needs a non-null Region, and Window needs a non-zero handle. Otherwise the
            // default branch records a whole display and rewrites CurrentMode to FullScreen, so
            // CurrentMode names what is really captured.
            case CaptureMode.Region when cfg.Region is { } r:
                // The region is clamped to its screen and snapped down to even dimensions.
                var target = Screen.FromPoint(new Point(r.Left + r.Width / 2, r.Top + r.Height / 2));
                r = NormalizeRegion(r, target.Bounds);
                sources.Add(new DisplayRecordingSource(target.DeviceName)
                {
                    // Crop relative to the target screen's top-left corner.
                    SourceRect = new ScreenRect(r.Left - target.Bounds.Left, r.Top - target.Bounds.Top, r.Width, r.Height),
                    IsCursorCaptureEnabled = settings.ShowCursor,
                    IsBorderRequired = false,
                });
                CaptureBounds = r;
                break;

            case CaptureMode.Window when cfg.WindowHandle != IntPtr.Zero:
                sources.Add(new WindowRecordingSource(cfg.WindowHandle)
                {
                    IsCursorCaptureEnabled = settings.ShowCursor,
                    IsBorderRequired = false,
                });
                // A window's extent is not known here, so it is reported as empty.
                CaptureBounds = Rectangle.Empty;
                break;

            default:
                // An unknown or missing device name falls back to the primary screen.
                var display = Screen.AllScreens.FirstOrDefault(x => x.DeviceName == cfg.DisplayDeviceName) ?? Screen.PrimaryScreen!;
                sources.Add(new DisplayRecordingSource(display.DeviceName)
                {
                    IsCursorCaptureEnabled = settings.ShowCursor,
                    IsBorderRequired = false,
                });
                CaptureBounds = display.Bounds;
                CurrentMode = CaptureMode.FullScreen;
                break;
        }

        // --- Overlays: webcam + watermark.
        var overlays = new List<RecordingOverlayBase>();
        if (cfg.Webcam)
        {
            // Any position string outside the three listed anchors places the webcam bottom-right.
            VideoCaptureOverlay cam = new()
            {
                AnchorPoint = settings.WebcamPosition switch
                {
                    "TopLeft" => Anchor.TopLeft,
                    "TopRight" => Anchor.TopRight,
                    "BottomLeft" => Anchor.BottomLeft,
                    _ => Anchor.BottomRight,
                },
                Offset = new ScreenSize(24, 24),
                Size = new ScreenSize(settings.WebcamWidth, 0),
            };
            if (!string.IsNullOrEmpty(cfg.WebcamDevice)) cam.DeviceName = cfg.WebcamDevice;
            overlays.Add(cam);
        }
        if (settings.WatermarkEnabled && !string.IsNullOrWhiteSpace(settings.WatermarkText))
        {
            // The path is kept so the file can be removed once this recording ends.
            _watermarkPng = CreateWatermarkPng(settings.WatermarkText);
            overlays.Add(new ImageOverlay
            {
                SourcePath = _watermarkPng,
                AnchorPoint = Anchor.TopRight,
                Offset = new ScreenSize(16, 16),
            });
        }

        // The sound track is opened if either source is wanted; the toggles are then applied
        // as volumes, which can also be changed live while recording.
        _audioTrack = cfg.SystemAudio || cfg.Microphone;
        // With only the microphone wanted, the track and loopback device still open but
        // OutputVolume starts at 0. This lets SetSystemAudio turn speaker capture on later without
        // a restart.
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
            },
            AudioOptions = new AudioOptions
            {
                IsAudioEnabled = _audioTrack,
                IsOutputDeviceEnabled = _audioTrack,
                IsInputDeviceEnabled = _micOpen,
                AudioInputDevice = _micOpen && !string.IsNullOrEmpty(cfg.MicrophoneDevice) ? cfg.MicrophoneDevice : null,
                OutputVolume = cfg.SystemAudio ? 1.0f : 0.0f,
                InputVolume = 1.0f,
                Bitrate = AudioBitrate.bitrate_128kbps,
                Channels = AudioChannels.Stereo,
            },
            VideoEncoderOptions = new VideoEncoderOptions
            {
                Encoder = new H264VideoEncoder
                {
                    BitrateMode = H264BitrateControlMode.Quality,
                    EncoderProfile = H264Profile.Main,
                },
                Quality = settings.Quality,
                Framerate = settings.Framerate,
                IsFixedFramerate = true,
                IsHardwareEncodingEnabled = settings.HardwareEncoding,
                IsMp4FastStartEnabled = true,
            },
            MouseOptions = new MouseOptions
            {
                IsMousePointerEnabled = settings.ShowCursor,
                IsMouseClicksDetected = settings.HighlightClicks,
                MouseLeftClickDetectionColor = "#FFDD00",
                MouseRightClickDetectionColor = "#3B82F6",
                MouseClickDetectionRadius = 26,
                MouseClickDetectionDuration = 120,
                MouseClickDetectionMode = MouseDetectionMode.Hook,
            },
            OverlayOptions = new OverLayOptions { Overlays = overlays },
        };

        Log.Info($"Start: mode={CurrentMode} bounds={CaptureBounds} sys={cfg.SystemAudio} mic={cfg.Microphone} " +
                 $"cam={cfg.Webcam} fps={settings.Framerate} q={settings.Quality} hw={settings.HardwareEncoding} -> {CurrentFilePath}");

        var rec = Recorder.CreateRecorder(options);
        // current is read before Finish because Finish clears _recorder, after which the check
        // would always fail. Events from a replaced recorder still dispose it but raise nothing.
        rec.OnRecordingComplete += (_, e) =>
        {
            Log.Info($"Complete: {e.FilePath}");
            bool current = _recorder == rec;
            Finish(rec);
            if (current) Completed?.Invoke(e.FilePath);
        };
        rec.OnRecordingFailed += (_, e) =>
        {
            // A blank engine error is turned into a generic message before Failed is raised.
            Log.Error($"Engine failed: {e.Error}", null);
            bool current = _recorder == rec;
            Finish(rec);
            if (current) Failed?.Invoke(string.IsNullOrWhiteSpace(e.Error) ? "Unknown recording error." : e.Error);
        };
        rec.OnStatusChanged += (_, e) =>
        {
            // Status reports from an engine that is no longer current are dropped.
            if (_recorder != rec) return;
            Status = e.Status;
            StatusChanged?.Invoke(e.Status);
        };

        // Declared as null first so the lambda can refer to itself and unsubscribe after the first
        // frame.
        EventHandler<FrameRecordedEventArgs>? onFrame = null;
        onFrame = (_, _) =>
        {
            rec.OnFrameRecorded -= onFrame;
            if (_recorder != rec || HasFirstFrame) return;
            StartedUtc = DateTime.UtcNow;
            HasFirstFrame = true;
            Log.Info($"First frame after {(StartedUtc - _recordCalledUtc).TotalMilliseconds:0} ms");
            FirstFrame?.Invoke();
        };
        rec.OnFrameRecorded += onFrame;

        // Publish the recorder and seed status before the Record() call.
        _recorder = rec;
        // StartedUtc is seeded with the call time, so readers get a value before the first frame
        // replaces it with the real start.
        HasFirstFrame = false;
        StartedUtc = _recordCalledUtc = DateTime.UtcNow;
        Status = RecorderStatus.Recording;
        StatusChanged?.Invoke(Status);
        try
        {
            rec.Record(CurrentFilePath);
        }
        catch
        {
            // Rollback if Record throws: clears the published recorder and status, disposes the
            // engine, deletes the watermark, then rethrows to the caller.
            _recorder = null;
            Status = RecorderStatus.Idle;
            StatusChanged?.Invoke(Status);
            try { rec.Dispose(); } catch { /* ignore */ }
            if (_watermarkPng != null) { try { File.Delete(_watermarkPng); } catch { /* ignore */ } _watermarkPng = null; }
            throw;
        }
    }

    /// <summary>
    /// Each call acts only in the matching state; the new status arrives later through
    /// OnStatusChanged.
    /// </summary>
    public void Pause() { if (Status == RecorderStatus.Recording) _recorder?.Pause(); }
    public void Resume() { if (Status == RecorderStatus.Paused) _recorder?.Resume(); }

    public void Stop()
    {
        // Ignored when idle or already finishing. The end of the recording is reported through the
        // complete or failed callback, not here.
        if (_recorder == null || Status == RecorderStatus.Finishing) return;
        Log.Info("Stop requested");
        _recorder.Stop();
    }

    /// <summary>Toggle system-audio (speaker) capture live - no restart, nothing lost.</summary>
    public void SetSystemAudio(bool on)
    {
        // Does nothing unless an audio track was opened at Start.
        if (!CanToggleSystemAudio) return;
        SystemAudioOn = on;
        ApplyVolumes();
    }

    /// <summary>Toggle microphone capture live - per-device, so the loopback device stays open.</summary>
    public void SetMicrophone(bool on)
    {
        // Does nothing unless the input device was opened at Start.
        if (!CanToggleMic) return;
        MicOn = on;
        ApplyVolumes();
    }

    /// <summary>
    /// Sends the full set of current volumes (on is 1, off is 0) on each call. Input volume is
    /// included only when the microphone was opened, and failures are logged, not thrown.
    /// </summary>
    private void ApplyVolumes()
    {
        try
        {
            var opts = new DynamicAudioOptions { OutputVolume = SystemAudioOn ? 1.0f : 0.0f };
            if (_micOpen) opts.InputVolume = MicOn ? 1.0f : 0.0f;
            _recorder?.GetDynamicOptionsBuilder().SetDynamicAudioOptions(opts).Apply();
            Log.Info($"Live audio: sys={SystemAudioOn} mic={MicOn}");
        }
        catch (Exception ex) { Log.Error("Live audio change failed", ex); }
    }

    /// <summary>Clamp a selection into the screen, force an even width/height.</summary>
    public static Rectangle NormalizeRegion(Rectangle r, Rectangle screen)
    {
        // Example: (10,10,101,51) on a 1920x1080 screen stays in bounds and becomes 100x50. A
        // selection lying fully off-screen intersects to empty and then falls below 16, so the
        // whole screen is used.
        r.Intersect(screen);
        if (r.Width < 16 || r.Height < 16) r = screen;
        // Clearing the lowest bit rounds odd sizes down to even, so 101 becomes 100.
        return new Rectangle(r.Left, r.Top, r.Width & ~1, r.Height & ~1);
    }

    /// <summary>
    /// Exclude a window from all capture sources; no-op where the OS does not support it.
    /// </summary>
    public static void ExcludeFromCapture(IntPtr hwnd)
    {
        // Returns early where the OS flag says exclusion is unsupported, and engine errors are
        // only logged.
        if (!OsInfo.ExcludeFromCaptureSupported) return;
        try { ScreenRecorderLib.Recorder.SetExcludeFromCapture(hwnd, true); }
        catch (Exception ex) { Log.Error("ExcludeFromCapture", ex); }
    }

    /// <summary>
    /// Runs from both the complete and failed callbacks; a recorder that is no longer current
    /// leaves _recorder, the status and the watermark as they are.
    /// </summary>
    private void Finish(Recorder rec)
    {
        // A recorder that is no longer current is still disposed below.
        if (_recorder == rec)
        {
            _recorder = null;
            Status = RecorderStatus.Idle;
            StatusChanged?.Invoke(Status);
            if (_watermarkPng != null)
            {
                try { File.Delete(_watermarkPng); } catch { /* ignore */ }
                _watermarkPng = null;
            }
        }
        // Dispose the engine after a short delay.
        _ = Task.Run(async () =>
        {
            // The engine is disposed on a background task after 500 ms, not inside its own
            // callback. Dispose errors are swallowed.
            await Task.Delay(500);
            try { rec.Dispose(); } catch { /* ignore */ }
        });
    }

    private static string CreateWatermarkPng(string text)
    {
        // The 1x1 bitmap only measures the text. The final bitmap adds 20 px of width and 10 px of
        // height of padding, and the dark shadow is drawn 2 px down-right before the white text.
        using var measure = new Bitmap(1, 1);
        using var g0 = Graphics.FromImage(measure);
        using var font = new Font("Segoe UI", 20, FontStyle.Bold);
        var size = g0.MeasureString(text, font);
        using var bmp = new Bitmap((int)Math.Ceiling(size.Width) + 20, (int)Math.Ceiling(size.Height) + 10);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var shadow = new SolidBrush(Color.FromArgb(120, 0, 0, 0));
            using var fore = new SolidBrush(Color.FromArgb(190, 255, 255, 255));
            g.DrawString(text, font, shadow, 12, 7);
            g.DrawString(text, font, fore, 10, 5);
        }
        // A new GUID per call gives each watermark its own temp file.
        var path = Path.Combine(Path.GetTempPath(), $"pelrivia_wm_{Guid.NewGuid():N}.png");
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    public static string SaveScreenshot(Bitmap image)
    {
        var settings = SettingsService.Current;
        var outDir = string.IsNullOrWhiteSpace(settings.OutputFolder) ? new AppSettings().OutputFolder : settings.OutputFolder;
        Directory.CreateDirectory(outDir);
        // The format setting is checked case-insensitively, and anything other than "jpg" saves as
        // PNG.
        var isJpeg = settings.ScreenshotFormat.Equals("jpg", StringComparison.OrdinalIgnoreCase);
        // A second screenshot within the same second gets " (2)", " (3)" … instead of overwriting.
        string name = $"Screenshot {DateTime.Now:yyyy-MM-dd HH-mm-ss}", ext = isJpeg ? "jpg" : "png";
        var path = Path.Combine(outDir, $"{name}.{ext}");
        // Collisions get numbered names: if "name.png" exists, "name (2).png" is tried, then "name
        // (3).png", and so on.
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(outDir, $"{name} ({n}).{ext}");
        if (isJpeg)
        {
            // JPEG has no alpha channel, so the image is first drawn onto white and transparent
            // areas come out white.
            using var flat = new Bitmap(image.Width, image.Height);
            using (var g = Graphics.FromImage(flat))
            {
                g.Clear(Color.White);
                g.DrawImage(image, 0, 0, image.Width, image.Height);
            }
            flat.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        else
        {
            image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        return path;
    }

    /// <summary>GDI screenshot of a physical-pixel screen rect.</summary>
    public static string TakeScreenshot(Rectangle physicalArea)
    {
        var settings = SettingsService.Current;
        var outDir = string.IsNullOrWhiteSpace(settings.OutputFolder) ? new AppSettings().OutputFolder : settings.OutputFolder;
        Directory.CreateDirectory(outDir);
        var ext = settings.ScreenshotFormat.Equals("jpg", StringComparison.OrdinalIgnoreCase) ? "jpg" : "png";
        var name = $"Screenshot {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
        var path = Path.Combine(outDir, $"{name}.{ext}");
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(outDir, $"{name} ({n}).{ext}");
        // Copies the given physical-pixel rectangle straight from the screen. There is no white
        // flattening step here, so both formats save the captured bitmap directly.
        using var bmp = new Bitmap(physicalArea.Width, physicalArea.Height);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(physicalArea.Left, physicalArea.Top, 0, 0, bmp.Size);
        bmp.Save(path, ext == "jpg" ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    // --- Device enumeration helpers (engine-native).
    public static List<RecordableDisplay> GetDisplays() => Recorder.GetDisplays();
    /// <summary>
    /// Only valid windows with a non-blank title are listed.
    /// </summary>
    public static List<RecordableWindow> GetWindows() =>
        Recorder.GetWindows().Where(w => w.IsValidWindow() && !string.IsNullOrWhiteSpace(w.Title)).ToList();
    public static List<RecordableCamera> GetCameras() => Recorder.GetSystemVideoCaptureDevices();
    public static List<AudioDevice> GetMicrophones() => Recorder.GetSystemAudioDevices(AudioDeviceSource.InputDevices);
}
