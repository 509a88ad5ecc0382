/*
 * Checks UpdateService against the local site. Offer writes the update.json that the site serves,
 * CheckAsync returns info for a newer version and null for the running one, and DownloadAsync
 * saves a served file into the temp folder while reporting progress. A server that does not answer
 * makes CheckAsync throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using FenneNex.Services;
using Xunit;

namespace FenneNex.Tests;

/// <summary>Through the website stand-in on 127.0.0.1.</summary>
public class UpdateServiceTests : IDisposable
{
    public UpdateServiceTests() => Environment.SetEnvironmentVariable("PELRIVIA_API", Site.Api);

    public void Dispose() => Environment.SetEnvironmentVariable("PELRIVIA_API", null);

    /// <summary>
    /// Each call overwrites update.json in the site's data folder, so the most recent Offer is what
    /// CheckAsync sees.
    /// </summary>
    private static void Offer(string version, string file = "update.bin") =>
        File.WriteAllText(Path.Combine(Site.Data, "update.json"),
            $"{{\"version\":\"{version}\",\"notes\":\"Faster.\",\"page\":\"https://pelrivia.example/new\",\"file\":\"{file}\"}}");

    /// <summary>
    /// Keeps every progress value so the test can check the last one.
    /// </summary>
    private sealed class Seen : IProgress<int>
    {
        public readonly List<int> Reports = new();
        public void Report(int value) => Reports.Add(value);
    }

    [Fact]
    public async Task Check_OfANewerVersion_GivesItsInfo()
    {
        Offer("9.8.7");
        var info = await UpdateService.CheckAsync();
        Assert.NotNull(info);
        Assert.Equal("9.8.7", info!.VersionText);
        Assert.Equal("Faster.", info.Notes);
        // The bare file name comes back as an address under the site's /api/files/ path.
        Assert.EndsWith("/api/files/update.bin", info.Url);
    }

    [Fact]
    public async Task Check_OfTheSameVersion_GivesNull()
    {
        Offer(UpdateService.Current.ToString(3));
        Assert.Null(await UpdateService.CheckAsync());
    }

    [Fact]
    public async Task Download_WritesExactlyTheServedBytes_AndReportsAHundred()
    {
        var bytes = new byte[300_000];
        // Seed 7 gives the same bytes on each run, and the GUID name keeps runs from clashing in
        // the shared temp folder.
        new Random(7).NextBytes(bytes);
        var name = "FenneNex-test-" + Guid.NewGuid().ToString("N") + ".exe";
        File.WriteAllBytes(Path.Combine(Site.Data, name), bytes);
        var seen = new Seen();

        var path = await UpdateService.DownloadAsync(
            new UpdateInfo { Version = new Version(9, 0, 0), Url = Site.Api + "/files/" + name, IsSetup = true }, seen);

        // The download keeps its served name in the temp folder, and the final report is 100.
        Assert.Equal(Path.Combine(Path.GetTempPath(), name), path);
        Assert.Equal(bytes, File.ReadAllBytes(path));
        Assert.Equal(100, seen.Reports[^1]);
        // No .part file may be left once the download completes.
        Assert.False(File.Exists(path + ".part"));
        File.Delete(path);
    }

    [Fact]
    public async Task Check_WhereNothingListens_Throws()
    {
        Environment.SetEnvironmentVariable("PELRIVIA_API", Site.Closed);
        // Unlike AccountService, CheckAsync lets the connection failure escape as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(UpdateService.CheckAsync);
    }
}
