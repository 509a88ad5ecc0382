/*
 * Opens a camera, selects a colour stream and a suitable mode, and streams its frames to
 * subscribers as packed BGRA byte arrays. StartAsync picks the device, initialises MediaCapture,
 * sets the format and starts a frame reader whose callback is OnFrame. OnFrame takes the newest
 * frame, converts it when needed, copies its pixels and raises FrameArrived. StopAsync detaches
 * OnFrame, stops and releases the reader and capture, and clears both fields. Start failures
 * surface as InvalidOperationException with user-facing messages, while per-frame errors are only
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Devices.Enumeration;

namespace FenneNex.Services
{
    /// <summary>
    /// Captures the camera through Windows.Media.Capture.Frames and delivers each decoded
    /// BGRA frame through <see cref="FrameArrived"/>.
    /// </summary>
    public sealed class WebcamCapture
    {
        private MediaCapture _capture;
        private MediaFrameReader _reader;
        /// <summary>
        /// Holds 1 while OnFrame is processing a frame and 0 otherwise; it is swapped atomically so
        /// frames are handled one at a time.
        /// </summary>
        private int _busy;

        /// <summary>
        /// Latest frame, delivered as a PACKED BGRA byte buffer + width/height/stride.
        /// stride == width*4.
        /// </summary>
        public event Action<byte[], int, int, int> FrameArrived;

        /// <summary>
        /// Counts only frames delivered to FrameArrived; dropped or failed frames are not counted.
        /// </summary>
        public long FrameCount { get; private set; }

        public string DeviceName { get; private set; }

        public async Task StartAsync(string deviceHint)
        {
            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            if (devices.Count == 0)
            {
                throw new InvalidOperationException("No camera found.");
            }

            // Device choice goes in order: a case-insensitive match of the hint against the Id or
            // Name, then a front-panel camera, then the first device found. A null hint skips the
            // first step.
            DeviceInformation device =
                devices.FirstOrDefault(d => deviceHint != null &&
                    (string.Equals(d.Id, deviceHint, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(d.Name, deviceHint, StringComparison.OrdinalIgnoreCase)))
                ?? devices.FirstOrDefault(d => d.EnclosureLocation != null &&
                        d.EnclosureLocation.Panel == global::Windows.Devices.Enumeration.Panel.Front)
                ?? devices[0];

            DeviceName = device.Name;

            _capture = new MediaCapture();

            // Exclusive (non-shared) mode so the frame format can be set; frames are kept
            // in CPU memory because they are copied out as bytes.
            try
            {
                await _capture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = device.Id,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu, // we need the bytes on the CPU
                    SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                });
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial is rethrown with a message naming the privacy setting to turn on;
                // other initialisation errors pass through unchanged.
                throw new InvalidOperationException(
                    "Camera access is blocked. Turn on Settings → Privacy & security → Camera → \"Let desktop apps access your camera\".");
            }

            // Prefers a colour source on the preview stream, falls back to any colour source, and
            // fails when there is none.
            MediaFrameSource source = _capture.FrameSources.Values.FirstOrDefault(
                s => s.Info.MediaStreamType == MediaStreamType.VideoPreview &&
                     s.Info.SourceKind == MediaFrameSourceKind.Color)
                ?? _capture.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
                ?? throw new InvalidOperationException("The camera has no colour stream.");

            // All supported modes at 1280 or under, keeping only those that run at >= 24 fps;
            // the widest of them is requested.
            IEnumerable<MediaFrameFormat> okFormats = source.SupportedFormats
                .Where(f => f.VideoFormat.Width <= 1280 &&
                            f.FrameRate.Denominator != 0 &&
                            (double)f.FrameRate.Numerator / f.FrameRate.Denominator >= 24.0);
            // Example: from 1920x1080 at 30 fps, 1280x720 at 30 fps, 1280x720 at 15 fps and
            // 640x480 at 30 fps, the first and third are filtered out and 1280x720 at 30 fps wins.
            // Among equal widths, the earlier entry in SupportedFormats is kept.
            MediaFrameFormat best = okFormats.OrderByDescending(f => f.VideoFormat.Width).FirstOrDefault();

            // When no format qualifies, or setting the chosen one fails, the camera keeps its
            // current format.
            if (best != null)
            {
                try
                {
                    await source.SetFormatAsync(best);
                }
                catch
                {
                    // keep the camera's current format
                }
            }

            // Bgra8 is requested here, but OnFrame still converts any frame that arrives in
            // another format or alpha mode.
            _reader = await _capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            // Realtime mode favours the newest frame over delivering every frame, which matches
            // OnFrame taking only the latest one.
            _reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            _reader.FrameArrived += OnFrame;

            // On a failed start the capture objects stay in the fields, so StopAsync can still
            // release them.
            var status = await _reader.StartAsync();
            if (status != MediaFrameReaderStartStatus.Success)
            {
                throw new InvalidOperationException(
                    status == MediaFrameReaderStartStatus.ExclusiveControlNotAvailable
                        ? "The camera is being used by another app."
                        : "Camera could not start: " + status.ToString());
            }

            // If no format qualified, best is null and the size part of this log line is just "x".
            Log.Info($"Webcam started: {device.Name} {best?.VideoFormat.Width}x{best?.VideoFormat.Height}");
        }

        private void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
        {
            // If an earlier frame is still being processed, this one is dropped instead of queued;
            // the finally block resets the flag for the next frame.
            if (Interlocked.Exchange(ref _busy, 1) == 1)
            {
                return;
            }
            try
            {
                // Only the newest available frame is taken, and the using block releases it once
                // its pixels have been copied.
                using (var frame = sender.TryAcquireLatestFrame())
                {
                    SoftwareBitmap bmp = frame?.VideoMediaFrame?.SoftwareBitmap;
                    if (bmp == null)
                    {
                        return;
                    }

                    // Normalise to premultiplied BGRA8 once; everything downstream assumes it.
                    SoftwareBitmap owned = null;
                    if (bmp.BitmapPixelFormat != BitmapPixelFormat.Bgra8 ||
                        bmp.BitmapAlphaMode != BitmapAlphaMode.Premultiplied)
                    {
                        bmp = owned = SoftwareBitmap.Convert(bmp,
                            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
                    }

                    int w = bmp.PixelWidth;
                    int h = bmp.PixelHeight;
                    int stride = w * 4; // BGRA8 => 4 bytes/pixel, already packed (no padding)
                    // Example: a 1280x720 frame gives a stride of 5120 and a 3,686,400-byte
                    // buffer. A new array is allocated for every frame, so this class never writes
                    // into a buffer already handed to a subscriber.
                    byte[] buf = new byte[stride * h];
                    bmp.CopyToBuffer(buf.AsBuffer());
                    // Only a bitmap created by the conversion is disposed here; the original
                    // belongs to the frame.
                    owned?.Dispose();

                    FrameCount++;
                    // Subscribers run synchronously inside OnFrame while _busy is still 1, so slow
                    // handlers cause later frames to be dropped.
                    FrameArrived?.Invoke(buf, w, h, stride);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so one bad frame does not stop later ones.
                Log.Error("Webcam frame", e);
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        public async Task StopAsync()
        {
            try
            {
                if (_reader != null)
                {
                    // Unsubscribing first stops further OnFrame calls during shutdown.
                    _reader.FrameArrived -= OnFrame;
                    await _reader.StopAsync();
                    _reader.Dispose();
                }
                _capture?.Dispose();
            }
            catch (Exception e)
            {
                Log.Warn("Webcam stop: " + e.Message);
                // A failed stop still releases the reader and the camera.
                try { _reader?.Dispose(); } catch { }
                try { _capture?.Dispose(); } catch { }
            }
            finally
            {
                // With both fields cleared, a second StopAsync, or one called before any start,
                // does nothing; a later StartAsync creates fresh objects.
                _reader = null;
                _capture = null;
            }
        }
    }
}
