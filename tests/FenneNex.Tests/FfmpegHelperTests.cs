/*
 * Checks FfmpegHelper's trim and GIF export on a clip that ffmpeg itself generates, then checks
 * that both calls return false, not an exception, for a missing input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using FenneNex.Services;
using Xunit;

namespace FenneNex.Tests;

/// <summary>The engine of the preview window's trim and GIF export, with Debian's ffmpeg as tools/ffmpeg.exe.</summary>
public class FfmpegHelperTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = TestSetup.NewDir();

    private string MakeClip()
    {
        var clip = Path.Combine(_dir, "clip.mp4");
        // Four seconds of a generated test pattern at 320x240 and 10 frames per second, with a
        // keyframe every 5 frames.
        var p = Process.Start(new ProcessStartInfo(FfmpegHelper.FfmpegPath!,
            $"-y -f lavfi -i testsrc=duration=4:size=320x240:rate=10 -c:v mpeg4 -g 5 \"{clip}\"") { RedirectStandardError = true })!;
        // Reading stderr to the end before WaitForExit keeps ffmpeg from blocking on a full pipe.
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return clip;
    }

    [Fact]
    public async Task TrimAndGif_OfAClip_WriteAShorterMp4AndAGif()
    {
        Assert.True(FfmpegHelper.IsAvailable);
        var clip = MakeClip();
        var trimmed = Path.Combine(_dir, "clip (trimmed).mp4");
        var gif = Path.Combine(_dir, "clip.gif");

        Assert.True(await FfmpegHelper.TrimAsync(clip, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), trimmed));
        Assert.True(await FfmpegHelper.ToGifAsync(clip, gif, 5, 160));

        // One second cut from a four-second clip must be non-empty and at most half the source
        // size.
        Assert.InRange(new FileInfo(trimmed).Length, 1, new FileInfo(clip).Length / 2);
        // GIF files start with the ASCII signature GIF8, as in GIF87a or GIF89a.
        Assert.Equal("GIF8", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(gif), 0, 4));
    }

    [Fact]
    public async Task AMissingInput_GivesFalse()
    {
        var missing = Path.Combine(_dir, "missing.mp4");
        Assert.False(await FfmpegHelper.TrimAsync(missing, TimeSpan.Zero, TimeSpan.FromSeconds(1), Path.Combine(_dir, "out.mp4")));
        // Called with only two arguments, so the helper's default values apply.
        Assert.False(await FfmpegHelper.ToGifAsync(missing, Path.Combine(_dir, "out.gif")));
    }
}
