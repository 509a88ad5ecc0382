using System.Drawing;

namespace FenneNex.Services
{
    /// <summary>What a recording captures. The pages store these as "FullScreen", "Custom" and "Window".</summary>
    public enum CaptureMode { FullScreen, Region, Window }

    /// <summary>Everything needed to start a recording. Plain data - no UI dependency for testability.</summary>
    public class VideoJobConfig
    {
        public CaptureMode Mode { get; set; }
        /// <summary>Device name of the chosen monitor</summary>
        public string DisplayDeviceName { get; set; }
        /// <summary>Screen coordinates of the area to record</summary>
        public Rectangle? Region { get; set; }
        public bool Microphone { get; set; }
        public string MicrophoneDevice { get; set; }
        public bool Webcam { get; set; }
        public string WebcamDevice { get; set; }
        /// <summary>Captures the system loopback (what the speakers play)</summary>
        public bool SystemAudio { get; set; } = true;
        /// <summary>HWND of the window to record</summary>
        public nint WindowHandle { get; set; } = 0;
    }
}
