/*
 * Checks that AppSettings gives defaults without a file or with a corrupt one, that saved values
 * load back unchanged, and that SettingsService writes nothing while ReadOnly is set. FilePath
 * lies under the config folder that TestSetup points XDG_CONFIG_HOME at.
 */
using System.IO;
using FenneNex.Models;
using FenneNex.Services;
using Xunit;

namespace FenneNex.Tests;

public class SettingsTests
{
    public SettingsTests()
    {
        // xUnit builds the class again for each test, so every test starts without a settings
        // file.
        if (File.Exists(AppSettings.FilePath)) File.Delete(AppSettings.FilePath);
    }

    [Fact]
    public void Load_WithoutAFile_GivesTheDefaults()
    {
        var s = AppSettings.Load();
        Assert.Equal(30, s.Framerate);
        Assert.True(s.CloseToTray);
        Assert.Equal("FullScreen", s.CaptureMode);
        // The default output folder only has to be set; its exact path is not checked.
        Assert.False(string.IsNullOrWhiteSpace(s.OutputFolder));
    }

    [Fact]
    public void Save_ThenLoad_KeepsTheValues()
    {
        var s = new AppSettings { Framerate = 60, HaloColor = "Red", WebcamWinLeft = 12.5, CloseToTray = false };
        s.Save();
        var back = AppSettings.Load();
        Assert.Equal(60, back.Framerate);
        Assert.Equal("Red", back.HaloColor);
        Assert.Equal(12.5, back.WebcamWinLeft);
        Assert.False(back.CloseToTray);
    }

    [Fact]
    public void Load_OfACorruptFile_GivesTheDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.FilePath)!);
        // Truncated JSON must fall back to the defaults, not throw.
        File.WriteAllText(AppSettings.FilePath, "{ \"Framerate\": ");
        Assert.Equal(30, AppSettings.Load().Framerate);
    }

    [Fact]
    public void Save_WhileReadOnly_WritesNothing()
    {
        // ReadOnly is static, so finally resets it; otherwise every later save in the run would
        // write nothing.
        SettingsService.ReadOnly = true;
        try
        {
            // Changing a value gives Save something to write, so a missing file shows that
            // ReadOnly blocked the write.
            SettingsService.Current.Quality = 5;
            SettingsService.Save();
            Assert.False(File.Exists(AppSettings.FilePath));
        }
        finally { SettingsService.ReadOnly = false; }
    }
}
