/*
 * Opens one video camera through Windows media capture and hands its frames to subscribers as
 * tightly packed, premultiplied BGRA byte arrays. StartAsync picks a device and initializes it for
 * exclusive, CPU-side video. It then chooses a colour source and format and starts a real-time
 * frame reader whose callback is OnFrame. OnFrame copies each frame out, converting the pixel
 * format when needed, and raises FrameArrived on the reader's callback thread; frames that arrive
 * while one is still being handled are dropped. StopAsync stops the reader and releases both
 * objects.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace FenneNex.Services;

/// <summary>
/// Webcam capture. Frames (packed BGRA, premultiplied) are raised through <see cref="FrameArrived"/>.
/// </summary>
public sealed class WebcamCapture
{
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    /// <summary>
    /// Holds 1 while OnFrame is handling a frame and 0 otherwise. It is swapped atomically so
    /// overlapping callbacks can tell whether to drop their frame.
    /// </summary>
    private int _busy;

    /// <summary>Raised with the latest packed-BGRA frame: data, width, height, stride.</summary>
    public event Action<byte[], int, int, int>? FrameArrived;
    /// <summary>
    /// Counts only frames copied out successfully. Dropped frames, and frames that fail before the
    /// copy completes, are not counted.
    /// </summary>
    public long FrameCount { get; private set; }
    public string? DeviceName { get; private set; }

    public async Task StartAsync(string deviceHint)
    {
        // Throws if no video capture device exists. The hint matches either the device Id or its
        // display name, ignoring case. A null hint skips straight to the front-panel check.
        var devs = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
        if (devs.Count == 0) throw new InvalidOperationException("No camera found.");
        // Explicit pick > front panel > first device.
        var dev = devs.FirstOrDefault(d => deviceHint is not null && (string.Equals(d.Id, deviceHint, StringComparison.OrdinalIgnoreCase)
                                                                      || string.Equals(d.Name, deviceHint, StringComparison.OrdinalIgnoreCase)))
               ?? devs.FirstOrDefault(d => d.EnclosureLocation is { Panel: Windows.Devices.Enumeration.Panel.Front })
               ?? devs[0];
        DeviceName = dev.Name;

        // The capture object is stored before initialization, so StopAsync can still release it if
        // initialization throws.
        _capture = new MediaCapture();
        try
        {
            // The Cpu memory preference makes frames arrive as SoftwareBitmaps that OnFrame can
            // copy into a byte array.
            await _capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = dev.Id,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
            });
        }
        catch (UnauthorizedAccessException)
        {
            // A denied camera privacy permission surfaces as UnauthorizedAccessException and is
            // rethrown with instructions for the user.
            throw new InvalidOperationException("Camera access is blocked. Turn on Settings → Privacy & security → Camera → \"Let desktop apps access your camera\".");
        }

        // Prefer the colour preview stream, otherwise any colour stream.
        var src = (_capture.FrameSources.Values.FirstOrDefault(s => s.Info.MediaStreamType == MediaStreamType.VideoPreview
                                                                 && s.Info.SourceKind == MediaFrameSourceKind.Color))
               ?? _capture.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
               ?? throw new InvalidOperationException("The camera has no colour stream.");

        // Widest format up to 1280 pixels at 24 fps or more.
        var fmt = src.SupportedFormats
            .Where(f => f.VideoFormat.Width <= 1280 && f.FrameRate.Denominator != 0 && (double)f.FrameRate.Numerator / f.FrameRate.Denominator >= 24)
            .OrderByDescending(f => f.VideoFormat.Width)
            .FirstOrDefault();
        // The frame rate is a fraction: 30000/1001 ≈ 29.97 passes, 15/1 fails, and a zero
        // denominator is excluded before dividing. If no format qualifies, or setting it throws,
        // the source keeps its current format. When none was chosen, the log line below shows
        // blank dimensions.
        if (fmt is not null) { try { await src.SetFormatAsync(fmt); } catch { } }

        _reader = await _capture.CreateFrameReaderAsync(src, MediaEncodingSubtypes.Bgra8);
        // Realtime mode lets the reader skip stale frames instead of queuing them.
        _reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
        _reader.FrameArrived += OnFrame;
        var status = await _reader.StartAsync();
        if (status != MediaFrameReaderStartStatus.Success)
            throw new InvalidOperationException(status == MediaFrameReaderStartStatus.ExclusiveControlNotAvailable
                ? "The camera is being used by another app."
                : "Camera could not start: " + status);
        Log.Info($"Webcam started: {dev.Name} {fmt?.VideoFormat.Width}x{fmt?.VideoFormat.Height}");
    }

    /// <summary>
    /// Runs on the reader's callback thread, so subscribers must marshal any UI work themselves.
    /// </summary>
    private void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;   // drop if the previous frame is still being handled
        try
        {
            // Only the newest frame is taken, and it is disposed when the method leaves.
            using var f = sender.TryAcquireLatestFrame();
            var sb = f?.VideoMediaFrame?.SoftwareBitmap;
            if (sb is null) return;
            SoftwareBitmap? converted = null;
            if (sb.BitmapPixelFormat != BitmapPixelFormat.Bgra8 || sb.BitmapAlphaMode != BitmapAlphaMode.Premultiplied)
                sb = converted = SoftwareBitmap.Convert(sb, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

            int w = sb.PixelWidth, h = sb.PixelHeight;
            // The stride is exactly width × 4. For example, 1280×720 gives 5120 bytes per row and
            // a 3,686,400-byte array, with no row padding.
            int stride = w * 4;
            var data = new byte[stride * h];
            sb.CopyToBuffer(data.AsBuffer());
            // Only the converted copy is owned here, so only it is disposed. The original bitmap
            // belongs to the frame.
            converted?.Dispose();
            FrameCount++;
            // This is invoked synchronously while _busy is still 1, so a slow handler causes later
            // frames to be dropped.
            FrameArrived?.Invoke(data, w, h, stride);
        }
        catch (Exception ex) { Log.Error("Webcam frame", ex); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>
    /// Errors from stopping are ignored so the reader and capture are still disposed. Once both
    /// fields are null, a further call does nothing.
    /// </summary>
    public async Task StopAsync()
    {
        if (_reader is not null) { try { await _reader.StopAsync(); } catch { } _reader.Dispose(); }
        _capture?.Dispose();
        _reader = null; _capture = null;
    }
}
