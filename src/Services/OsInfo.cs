using System;
using System.Runtime.InteropServices;

namespace FenneNex.Services
{
    /// <summary>
    /// The real Windows version. Environment.OSVersion can report 6.2.9200
    /// on anything newer than Windows 8.1 unless the app's manifest lists a higher
    /// compatibility GUID.
    /// </summary>
    public static class OsInfo
    {
        /// <summary>
        /// Read once, when the type is first used.
        /// </summary>
        public static readonly Version Version = Read();

        [DllImport("ntdll.dll", EntryPoint = "RtlGetVersion")]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX v);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            /// <summary>
            /// The field order and sizes follow the native OSVERSIONINFOEXW layout. Size is set to
            /// the marshaled size so the call knows which struct it got.
            /// </summary>
            public int dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szCSDVersion;
            public ushort wServicePackMajor, wServicePackMinor, wSuiteMask;
            public byte wProductType, wReserved;
        }

        private static Version Read()
        {
            try
            {
                var v = new OSVERSIONINFOEX { dwOSVersionInfoSize = Marshal.SizeOf<OSVERSIONINFOEX>() };
                // 0 is STATUS_SUCCESS. Any other result, or a failed call, falls back to
                // Environment.OSVersion, which may report the capped version.
                if (RtlGetVersion(ref v) == 0)
                    return new Version(v.dwMajorVersion, v.dwMinorVersion, v.dwBuildNumber);
            }
            catch { }
            return Environment.OSVersion.Version;
        }

        public static bool IsWin10 => Version.Major >= 10;
        public static int Build => Version.Build;

        /// <summary>Windows Graphics Capture of a single window needs build 18362 (Windows 10 1903).</summary>
        public static bool WindowCaptureSupported => IsWin10 && Build >= 18362;

        /// <summary>Live webcam preview needs build 17763 (Windows 10 1809).</summary>
        public static bool LiveCameraSupported => IsWin10 && Build >= 17763;

        /// <summary>SetWindowDisplayAffinity(WDA_EXCLUDEFROMCAPTURE), build 19041 (Windows 10 2004).</summary>
        public static bool ExcludeFromCaptureSupported => IsWin10 && Build >= 19041;

        /// <summary>
        /// Windows 11 still reports major 10 and is told apart only by build 22000 or later.
        /// Example: 10.0.22631 gives "Windows 11 (build 22631)".
        /// </summary>
        public static string Describe =>
            Version.Major >= 10 ? $"Windows {(Build >= 22000 ? "11" : "10")} (build {Build})"
                                : $"Windows {Version.Major}.{Version.Minor} (build {Build})";
    }
}
