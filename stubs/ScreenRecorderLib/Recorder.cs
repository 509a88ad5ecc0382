// STAND-IN, not the real engine. ScreenRecorderLib (a Direct3D / Windows Graphics Capture screen
// recorder and H.264 encoder) is not served by any package registry here, and a renderer is not
// rebuilt. This library holds only the types and members that FenneNex calls, so the app builds and
// its recording flow runs: Record reports "Recording" and one frame, Pause/Resume report their
// status, Stop reports "Finishing", writes an EMPTY output file (nothing is captured or encoded)
// and reports completion. The window, camera and microphone lists and the capture exclusion come
// from Windows itself (user32, Windows.Devices.Enumeration, NAudio's MMDeviceEnumerator); the
// display list is empty.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NAudio.CoreAudioApi;
using Windows.Devices.Enumeration;

namespace ScreenRecorderLib
{
    public enum RecorderStatus { Idle, Recording, Paused, Finishing }

    public class RecordingCompleteEventArgs : EventArgs
    {
        public RecordingCompleteEventArgs(string filePath) => FilePath = filePath;
        public string FilePath { get; }
    }

    public class RecordingFailedEventArgs : EventArgs
    {
        public RecordingFailedEventArgs(string error) => Error = error;
        public string Error { get; }
    }

    public class RecordingStatusEventArgs : EventArgs
    {
        public RecordingStatusEventArgs(RecorderStatus status) => Status = status;
        public RecorderStatus Status { get; }
    }

    public class FrameRecordedEventArgs : EventArgs
    {
        public FrameRecordedEventArgs(int frameNumber) => FrameNumber = frameNumber;
        public int FrameNumber { get; }
    }

    public class Recorder : IDisposable
    {
        private readonly RecorderOptions _options;
        private string? _path;

        private Recorder(RecorderOptions options) => _options = options;

        public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
        public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;
        public event EventHandler<RecordingStatusEventArgs>? OnStatusChanged;
        public event EventHandler<FrameRecordedEventArgs>? OnFrameRecorded;

        public static Recorder CreateRecorder(RecorderOptions options) => new(options);

        public void Record(string path)
        {
            _path = path;
            OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(RecorderStatus.Recording));
            OnFrameRecorded?.Invoke(this, new FrameRecordedEventArgs(1));
        }

        public void Pause() => OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(RecorderStatus.Paused));

        public void Resume() => OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(RecorderStatus.Recording));

        public void Stop()
        {
            if (_path == null) return;
            OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(RecorderStatus.Finishing));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                File.WriteAllBytes(_path, Array.Empty<byte>());
            }
            catch (Exception ex)
            {
                OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(ex.Message));
                return;
            }
            OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(_path));
        }

        public DynamicOptionsBuilder GetDynamicOptionsBuilder() => new(_options);

        /// <summary>WDA_EXCLUDEFROMCAPTURE (0x11) keeps the window out of captures; WDA_NONE (0) lets it back in.</summary>
        public static void SetExcludeFromCapture(IntPtr hwnd, bool isExcluded)
        {
            if (!User32.SetWindowDisplayAffinity(hwnd, isExcluded ? 0x11u : 0u))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        public static List<RecordableDisplay> GetDisplays() => new();

        /// <summary>The visible top-level windows that have a title.</summary>
        public static List<RecordableWindow> GetWindows()
        {
            var windows = new List<RecordableWindow>();
            User32.EnumWindows((hwnd, _) =>
            {
                var title = new StringBuilder(512);
                if (User32.IsWindowVisible(hwnd) && User32.GetWindowText(hwnd, title, title.Capacity) > 0)
                    windows.Add(new RecordableWindow { Title = title.ToString(), Handle = hwnd });
                return true;
            }, IntPtr.Zero);
            return windows;
        }

        /// <summary>The cameras Windows lists; the id is the device name, as WebcamCapture matches it.</summary>
        public static List<RecordableCamera> GetSystemVideoCaptureDevices() =>
            DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask().GetAwaiter().GetResult()
                .Select(d => new RecordableCamera { FriendlyName = d.Name, DeviceName = d.Id }).ToList();

        /// <summary>The active capture endpoints; the endpoint id is the device name.</summary>
        public static List<AudioDevice> GetSystemAudioDevices(AudioDeviceSource source)
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(d => new AudioDevice { FriendlyName = d.FriendlyName, DeviceName = d.ID }).ToList();
        }

        public void Dispose() { }
    }

    internal static class User32
    {
        internal delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);
        [DllImport("user32.dll")]
        internal static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
    }

    public class DynamicOptionsBuilder
    {
        private readonly RecorderOptions _options;
        private DynamicAudioOptions? _audio;

        internal DynamicOptionsBuilder(RecorderOptions options) => _options = options;

        public DynamicOptionsBuilder SetDynamicAudioOptions(DynamicAudioOptions options)
        {
            _audio = options;
            return this;
        }

        /// <summary>Applies the new volumes to the running recording's audio options.</summary>
        public bool Apply()
        {
            if (_audio == null || _options.AudioOptions == null) return false;
            if (_audio.OutputVolume is { } o) _options.AudioOptions.OutputVolume = o;
            if (_audio.InputVolume is { } i) _options.AudioOptions.InputVolume = i;
            return true;
        }
    }

    public class DynamicAudioOptions
    {
        public float? OutputVolume { get; set; }
        public float? InputVolume { get; set; }
    }
}
