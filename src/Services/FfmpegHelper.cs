using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace FenneNex.Services;

/// <summary>
/// Thin wrapper over a bundled/system ffmpeg.exe. Used for trimming, conversion
/// and the GIF post-processing step. If ffmpeg is not found, the recorder still
/// works — these operations just become unavailable.
/// </summary>
public static class FfmpegHelper
{
    /// <summary>Resolved ffmpeg path, or null if we can't find one.</summary>
    public static string? FfmpegPath { get; } = Locate();

    /// <summary>
    /// FfmpegPath is resolved once, at type initialisation. An ffmpeg added later is found only
    /// after a restart.
    /// </summary>
    public static bool IsAvailable => FfmpegPath != null;

    private static string? Locate()
    {
        var baseDir = AppContext.BaseDirectory;
        var bundled = Path.Combine(baseDir, "tools", "ffmpeg.exe");
        // The copy in "tools" beside the app wins over any copy on PATH.
        if (File.Exists(bundled)) return bundled;

        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            try
            {
                // Path.Combine throws on entries with invalid characters, and those entries are
                // skipped.
                var p = Path.Combine(dir.Trim(), "ffmpeg.exe");
                if (File.Exists(p)) return p;
            }
            catch { }
        }
        return null;
    }

    /// <summary>Trim an mp4 between two timestamps.</summary>
    public static async Task<bool> TrimAsync(string input, TimeSpan start, TimeSpan end, string output)
    {
        if (!IsAvailable) return false;
        // -ss and -to come before -i, so they act as input options. -c copy cuts without
        // re-encoding.
        var args = $"-y -ss {start:hh\\:mm\\:ss\\.fff} -to {end:hh\\:mm\\:ss\\.fff} " +
                   $"-i \"{input}\" -c copy \"{output}\"";
        return await RunAsync(args);
    }

    /// <summary>Convert an mp4 into an animated GIF using a palette for quality.</summary>
    public static async Task<bool> ToGifAsync(string input, string output, int fps = 12, int width = 640)
    {
        if (!IsAvailable) return false;
        // split sends one copy to palettegen and the other to paletteuse with that palette. A
        // height of -1 keeps the aspect ratio at the given width.
        var filter =
            $"fps={fps},scale={width}:-1:flags=lanczos,split[s0][s1];" +
            "[s0]palettegen[p];[s1][p]paletteuse";
        var args = $"-y -i \"{input}\" -vf \"{filter}\" \"{output}\"";
        return await RunAsync(args);
    }

    private static async Task<bool> RunAsync(string args)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = FfmpegPath!,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            using var proc = Process.Start(psi);
            // Drain stderr before waiting so the process can't block on a full pipe.
            await proc!.StandardError.ReadToEndAsync();
            await Task.Run(() => proc.WaitForExit());
            // Only exit code 0 counts as success. Any launch failure also returns false.
            return proc.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
