using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenneNex.Services;

/// <summary>A newer version offered by the website.</summary>
public sealed class UpdateInfo
{
    public Version Version { get; set; } = new(0, 0, 0);
    public string VersionText => Version.ToString(3);
    public string Notes { get; set; } = "";
    /// <summary>The release's web page.</summary>
    public string Page { get; set; } = "";
    /// <summary>The download.</summary>
    public string Url { get; set; } = "";
    /// <summary>The download is an installer, offered to an installed copy; a portable copy gets the new exe.</summary>
    public bool IsSetup { get; set; }
}

/// <summary>Asks the website for a newer version, downloads it and starts it.</summary>
public static class UpdateService
{
    private const string DefaultApi = "https://pelrivia.example/api";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>This copy's version.</summary>
    public static Version Current { get; } = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>The website's API. PELRIVIA_API overrides it, as PELRIVIA_ADS_FEED does for the ads feed.</summary>
    public static string Api
    {
        get
        {
            var o = Environment.GetEnvironmentVariable("PELRIVIA_API");
            return (string.IsNullOrWhiteSpace(o) ? DefaultApi : o.Trim()).TrimEnd('/');
        }
    }

    /// <summary>
    /// The latest version, or null when it is not newer than this copy. A network error throws.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var url = $"{Api}/update?app=recorder&v={Current.ToString(3)}&installed={(InstallService.Installed ? "true" : "false")}";
        var info = await Http.GetFromJsonAsync<UpdateInfo>(url, JsonSerializerOptions.Web).ConfigureAwait(false)
                   ?? throw new InvalidDataException("Empty answer from " + url);
        // Versions are compared by their first three parts.
        info.Version = Three(info.Version);
        return info.Version > Three(Current) ? info : null;
    }

    private static Version Three(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>
    /// Downloads the update and returns its path: an installer goes into the temp folder, a
    /// portable exe beside the running one. The file is written as .part and renamed when complete.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<int> progress)
    {
        var name = Path.GetFileName(new Uri(info.Url).LocalPath);
        if (name.Length == 0) name = "FenneNex-" + info.VersionText + ".exe";
        var target = Path.Combine(info.IsSetup ? Path.GetTempPath() : InstallService.ExeDir, name);
        var part = target + ".part";
        var shown = -1;
        try
        {
            using (var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength ?? 0;
                using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var dst = File.Create(part);
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
                    done += n;
                    var pct = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
                    if (pct != shown) progress.Report(shown = pct);
                }
            }
            File.Move(part, target, overwrite: true);
        }
        catch
        {
            try { File.Delete(part); } catch { }
            throw;
        }
        if (shown != 100) progress.Report(100);
        return target;
    }

    /// <summary>
    /// Starts the downloaded update. An installer asks for elevation (a refused prompt throws
    /// Win32Exception 1223); a portable exe is told which copy it replaces.
    /// </summary>
    public static void Launch(string file, bool isSetup)
    {
        var psi = new ProcessStartInfo(file) { UseShellExecute = true };
        if (isSetup) psi.Verb = "runas";
        else psi.Arguments = $"--updated-from \"{InstallService.ExePath}\"";
        Process.Start(psi);
    }
}

public sealed class TicketSummary
{
    public string Subject { get; set; } = "";
    public int Number { get; set; }
    public string Status { get; set; } = "";
    public DateTime? Updated { get; set; }
    public int Unread { get; set; }
    /// <summary>
    /// Any other status, including an empty one, reads as waiting.
    /// </summary>
    public string StatusText => Status switch { "answered" => "Answered", "closed" => "Closed", _ => "Waiting for answer" };
    public string Line => $"#{Number} · {Subject}";
    /// <summary>
    /// The time part is omitted when Updated is null. One unread gives "1 new answer" and three
    /// give "3 new answers". Zero or fewer adds nothing.
    /// </summary>
    public string Detail => $"{StatusText}{(Updated is { } t ? " · " + t.ToLocalTime().ToString("d MMM yyyy HH:mm") : "")}"
        + (Unread > 0 ? $" · {Unread} new answer{(Unread == 1 ? "" : "s")}" : "");
}

public sealed class TicketMessage
{
    public string From { get; set; } = "";
    public bool Mine { get; set; }
    public DateTime At { get; set; }
    public string Body { get; set; } = "";
    public List<string> Files { get; set; } = new();
    /// <summary>
    /// ToLocalTime treats an unspecified DateTime kind as UTC.
    /// </summary>
    public string Header => $"{From} · {At.ToLocalTime():d MMM yyyy HH:mm}" + (Files.Count > 0 ? " · 📎 " + string.Join(", ", Files) : "");
}

public sealed class TicketThread
{
    public int Number { get; set; }
    public string Subject { get; set; } = "";
    public string Status { get; set; } = "";
    public List<TicketMessage> Messages { get; set; } = new();
}

public sealed class ApiResult
{
    public bool Ok { get; set; }
    public JsonElement Body { get; set; }
    public string Error { get; set; } = "";
    /// <summary>
    /// Body stays a default JsonElement, whose ValueKind is Undefined. Reading from it throws.
    /// </summary>
    public static ApiResult Fail(string e) => new() { Ok = false, Error = e };
}
