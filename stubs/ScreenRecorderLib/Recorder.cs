// STAND-IN, not the real engine. ScreenRecorderLib (a Direct3D / Windows Graphics Capture screen
// recorder and H.264 encoder) is not served by any package registry here, and a renderer is not
// rebuilt. This library holds only the types and members that FenneNex calls, so the app builds and
// its recording flow runs: Record reports "Recording" and one frame, Pause/Resume report their
// status, Stop reports "Finishing", writes an EMPTY output file (nothing is captured or encoded)
// and reports completion. The device and window lists are empty.
using System;
using System.Collections.Generic;
using System.IO;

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

        public static void SetExcludeFromCapture(IntPtr hwnd, bool isExcluded) { }

        public static List<RecordableDisplay> GetDisplays() => new();
        public static List<RecordableWindow> GetWindows() => new();
        public static List<RecordableCamera> GetSystemVideoCaptureDevices() => new();
        public static List<AudioDevice> GetSystemAudioDevices(AudioDeviceSource source) => new();

        public void Dispose() { }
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
