/*
 * Holds the user's preferences as plain properties with defaults and round-trips them as JSON in a
 * settings file under the roaming application data folder. Load returns a fresh default object
 * when the file is missing, holds the JSON null, or fails to read or parse. Save creates the
 * folder first and rewrites the whole file. Both methods log and swallow every exception, so a
 * settings problem never reaches the caller as an exception.
 */
using System;
using System.IO;
using System.Text.Json;
using FenneNex.Services;

namespace FenneNex.Models;

/// <summary>
/// Everything the app remembers between runs, kept as JSON in %AppData%\FenneNex\settings.json.
/// </summary>
public class AppSettings
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneNex", "settings.json");

    /// <summary>
    /// Indented output is used only when saving. Load reads with default options, so property names
    /// in the file must match these names exactly, including case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // Video
    public string OutputFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "FenneNex");
    /// <summary>
    /// Properties absent from the file keep these initializer values, because deserialization
    /// starts from a new instance.
    /// </summary>
    public int Framerate { get; set; } = 30;
    public int Quality { get; set; } = 70;
    public bool HardwareEncoding { get; set; } = true;
    public bool ShowCursor { get; set; } = true;
    public bool HighlightClicks { get; set; }
    public int CountdownSeconds { get; set; } = 3;
    public int AutoStopMinutes { get; set; }
    public bool WatermarkEnabled { get; set; }
    public string WatermarkText { get; set; } = "";
    public string ScreenshotFormat { get; set; } = "png";

    /// <summary>"FullScreen", "Custom" or "Window".</summary>
    public string CaptureMode { get; set; } = "FullScreen";
    /// <summary>
    /// The region defaults to a 1280 × 720 area at the origin.
    /// </summary>
    public int RegionX { get; set; }
    public int RegionY { get; set; }
    public int RegionWidth { get; set; } = 1280;
    public int RegionHeight { get; set; } = 720;
    public bool CaptureSystemAudio { get; set; } = true;
    public bool CaptureMicrophone { get; set; }
    public string? MicrophoneDevice { get; set; }
    public bool HighlightCursor { get; set; }
    public string? HaloColor { get; set; }
    public string? HaloSize { get; set; }

    // Webcam
    public bool WebcamOverlay { get; set; }
    public string? WebcamDevice { get; set; }
    public string WebcamPosition { get; set; } = "BottomRight";
    public int WebcamWidth { get; set; } = 320;
    public bool WebcamMirror { get; set; } = true;
    public bool WebcamCircle { get; set; }
    public double WebcamWinWidth { get; set; } = 320;
    public double WebcamWinHeight { get; set; } = 240;
    public double? WebcamWinLeft { get; set; }
    public double? WebcamWinTop { get; set; }

    // Behaviour
    public bool MinimizeToTrayOnRecord { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool ShowPreviewAfterRecording { get; set; } = true;

    // Hints and questions already answered
    public bool TrayHintShown { get; set; }
    public bool RegisterBannerClosed { get; set; }
    public bool ShortcutAsked { get; set; }
    public string? UpdateNotified { get; set; }

    /// <summary>The saved settings; a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            // A file holding only the JSON literal null deserializes to null, hence the fallback
            // to defaults. An empty file throws instead and lands in the catch.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception ex) { Log.Error("Settings could not be read, using the defaults", ex); }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // GetDirectoryName is taken as non-null for this rooted path, and CreateDirectory does
            // nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // A failed write is logged and not retried, so the change is kept only in memory.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) { Log.Error("Settings could not be saved", ex); }
    }
}
