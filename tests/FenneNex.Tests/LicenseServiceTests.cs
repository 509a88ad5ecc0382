/*
 * Checks LicenseService against a state folder redirected through FENNENEX_STATE_DIR. It covers
 * activation refusing malformed keys with a reason and writing no license.key, and the trial days
 * derived from the start date in trial.txt. It also covers the free-tier time limit and its
 * PELRIVIA_FREE_SECONDS override. Each test gets a fresh folder, and Dispose clears both
 * variables.
 */
using System;
using System.IO;
using System.Text;
using FenneNex.Services;
using Xunit;

namespace FenneNex.Tests;

public class LicenseServiceTests : IDisposable
{
    private readonly string _state = TestSetup.NewDir();

    public LicenseServiceTests() => Environment.SetEnvironmentVariable("FENNENEX_STATE_DIR", _state);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("FENNENEX_STATE_DIR", null);
        Environment.SetEnvironmentVariable("PELRIVIA_FREE_SECONDS", null);
    }

    /// <summary>
    /// Base64url without padding: trailing '=' are removed and '+' and '/' become '-' and '_', as
    /// used to build the third refused key.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Each pair is a key and a fragment of the expected refusal: a wrong prefix, a key the service
    /// calls incomplete, and a prefixed two-part key it still calls not valid.
    /// </summary>
    public static TheoryData<string, string> RefusedKeys => new()
    {
        { "ABC-123", "It starts with SR1-" },
        { "SR1-abc.def.ghi", "The key is incomplete" },
        { "SR1-" + B64Url(Encoding.UTF8.GetBytes("{\"p\":\"fennenex\",\"plan\":\"pro\",\"m\":\"ANY\"}")) + "." + B64Url(new byte[256]),
          "This key is not valid. Copy the whole key again" },
    };

    [Theory]
    [MemberData(nameof(RefusedKeys))]
    public void Activate_RefusesABadKey_WithItsReason_AndWritesNoLicence(string key, string reason)
    {
        Assert.False(LicenseService.Activate(key, out var message));
        Assert.Contains(reason, message);
        // A refused key must leave the state folder without a licence file.
        Assert.False(File.Exists(Path.Combine(_state, "license.key")));
    }

    [Theory]
    [InlineData(null, PlanState.Trial, 30)]          // a new folder starts the trial
    [InlineData(-40, PlanState.Free, 0)]             // started 40 days ago: over
    [InlineData(5, PlanState.Free, 0)]               // a start in the future counts as over
    [InlineData("garbage", PlanState.Trial, 30)]     // an unreadable date restarts the trial today
    public void Refresh_CountsTheTrialFromTheStoredStart(object? start, PlanState state, int daysLeft)
    {
        // An int is a day offset from today, written as yyyy-MM-dd, a string is written as it
        // stands, and null leaves no file at all.
        var trial = Path.Combine(_state, "trial.txt");
        if (start is int days) File.WriteAllText(trial, DateTime.Today.AddDays(days).ToString("yyyy-MM-dd"));
        else if (start is string text) File.WriteAllText(trial, text);

        LicenseService.Refresh();

        Assert.Equal(state, LicenseService.State);
        Assert.Equal(daysLeft, LicenseService.TrialDaysLeft);
        // With no file or an unreadable one, Refresh is expected to store today as the new trial
        // start.
        if (start is null or string)
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), File.ReadAllText(trial));
    }

    [Fact]
    public void FreeLimit_IsTenMinutes_AndTheOverrideOnlyShortensIt()
    {
        // Ten minutes is the default. An override of 5 seconds is shorter and replaces it, while
        // 900 seconds (15 minutes) is longer and is ignored.
        Assert.Equal(TimeSpan.FromMinutes(10), LicenseService.FreeLimit);
        Environment.SetEnvironmentVariable("PELRIVIA_FREE_SECONDS", "5");
        Assert.Equal(TimeSpan.FromSeconds(5), LicenseService.FreeLimit);
        Environment.SetEnvironmentVariable("PELRIVIA_FREE_SECONDS", "900");
        Assert.Equal(TimeSpan.FromMinutes(10), LicenseService.FreeLimit);
    }
}
