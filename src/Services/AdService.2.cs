using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FenneNex.Services;

/// <summary>
/// The sponsor ads shown while recording. The feed is cached on disk (a recording that
/// starts offline still shows the last-known ads), and its photos/videos are downloaded
/// too, so a recording never depends on the network.
/// </summary>
public static class AdService
{
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "FenneNex", "ads");
    private static string FeedFile => Path.Combine(Dir, "feed.json");

    /// <summary>The default feed. PELRIVIA_ADS_FEED overrides it with another URL.</summary>
    private const string DefaultFeed = "https://ads.example/api/app-ads?app=recorder";
    private static string FeedUrl
    {
        get
        {
            var o = Environment.GetEnvironmentVariable("PELRIVIA_ADS_FEED");
            string url = string.IsNullOrWhiteSpace(o) ? DefaultFeed : o.Trim();
            var v = typeof(AdService).Assembly.GetName().Version; // cache-bust per app version
            // The version is shown as three parts; a URL that already has a query string gets the
            // value added with '&'.
            return url + (url.Contains("?") ? "&" : "?") + "v=" + v?.ToString(3);
        }
    }

    private static HttpClient? _http;
    private static DispatcherTimer? _timer;

    /// <summary>The ads currently playable, in feed order.</summary>
    public static List<AdItem> Current { get; private set; } = new();
    public static event Action<List<AdItem>>? AdsChanged;

    public static void Start()
    {
        try
        {
            // OR-ing TLS 1.2 into the protocol setting keeps the protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            _http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("FenneNex/" + typeof(AdService).Assembly.GetName().Version?.ToString(3));
        }
        catch (Exception ex) { Log.Error("Ads: http init failed", ex); return; }

        // Fast start from the feed we already have.
        var cached = LoadCachedFeed();
        // Cached ads are published before any network call, so a recording that starts offline
        // still has ads.
        if (cached != null) Publish(Ready(cached));

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _timer.Tick += (_, _) => _ = RefreshAsync();
        _timer.Start();
        // Discarded on purpose: RefreshAsync catches and logs all of its own errors.
        _ = RefreshAsync();
    }

    /// <summary>Download the feed and its media. Anything that fails keeps the previous ads in place.</summary>
    public static async Task RefreshAsync()
    {
        try
        {
            var json = await _http!.GetStringAsync(FeedUrl).ConfigureAwait(false);
            var feed = JsonSerializer.Deserialize<AdFeed>(json) ?? new AdFeed();
            // Unknown ad types are dropped before download, caching and cleanup, so their files
            // are never kept.
            feed.Ads = feed.Ads.Where(a => a.Type is "image" or "text" or "video").ToList();
            Directory.CreateDirectory(Dir);
            foreach (var ad in feed.Ads)
                if (ad.Type != "text" && !string.IsNullOrEmpty(ad.Media) && !File.Exists(MediaPath(ad)))
                    await DownloadAsync(ad).ConfigureAwait(false);
            // The feed is written only after the downloads, so the cache never holds a feed that
            // failed to parse.
            File.WriteAllText(FeedFile, json);
            // Cleanup comes after the new feed is saved and keeps only files the new feed names.
            CleanupMedia(feed);
            var ready = Ready(feed);
            int refresh = Math.Max(5, feed.RefreshMinutes);
            // The timer and AdsChanged handlers belong to the UI thread, and the code above runs
            // on pool threads after ConfigureAwait(false).
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                if (_timer != null) _timer.Interval = TimeSpan.FromMinutes(refresh);
                Publish(ready);
            });
        }
        catch (Exception ex) { Log.Info("Ads: refresh failed (offline?) " + ex.Message); }
    }

    private static async Task DownloadAsync(AdItem ad)
    {
        string target = MediaPath(ad), tmp = target + ".part";
        try
        {
            using var resp = await _http!.GetAsync(ad.Media, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            // With no Content-Length header the size is unknown, and the download goes ahead
            // without a limit; the cap is 60 MiB.
            if (resp.Content.Headers.ContentLength > 60L << 20) { Log.Info($"Ads: media of ad {ad.Id} too big, skipped"); return; }
            // Writing to a .part file and then renaming means a broken download never leaves a
            // half-written file at the real path, which File.Exists would count as ready.
            using (var fs = File.Create(tmp)) await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
            if (File.Exists(target)) File.Delete(target);
            File.Move(tmp, target);
        }
        catch (Exception ex)
        {
            Log.Info($"Ads: download of ad {ad.Id} failed: {ex.Message}");
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>The local path of an ad's media. The rev in the name makes a changed creative a new file.</summary>
    private static string MediaPath(AdItem ad)
    {
        string ext = ".bin";
        // Media that is not an absolute URI keeps ".bin".
        try { ext = Path.GetExtension(new Uri(ad.Media!).AbsolutePath); } catch { }
        // Extensions longer than five characters, dot included, are replaced by a fallback based
        // on the ad type.
        if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = ad.Type == "video" ? ".mp4" : ".img";
        return Path.Combine(Dir, $"ad{ad.Id}_{ad.MediaRev ?? 0}{ext.ToLowerInvariant()}");
    }

    /// <summary>The ads that can actually be shown: text ads, plus media that downloaded.</summary>
    private static List<AdItem> Ready(AdFeed feed)
    {
        var ready = new List<AdItem>();
        foreach (var ad in feed.Ads)
        {
            if (ad.Type == "text")
            {
                // A text ad needs a headline or a body; with neither it is left out.
                if (!string.IsNullOrWhiteSpace(ad.Headline) || !string.IsNullOrWhiteSpace(ad.Body)) ready.Add(ad);
            }
            else if (!string.IsNullOrEmpty(ad.Media))
            {
                string p = MediaPath(ad);
                // LocalMedia is set on the feed object itself, so only ads whose file exists are
                // playable.
                if (File.Exists(p)) { ad.LocalMedia = p; ready.Add(ad); }
            }
        }
        return ready;
    }

    private static AdFeed? LoadCachedFeed()
    {
        try { return File.Exists(FeedFile) ? JsonSerializer.Deserialize<AdFeed>(File.ReadAllText(FeedFile)) : null; }
        catch { return null; }
    }

    /// <summary>Delete media files no feed entry references anymore.</summary>
    private static void CleanupMedia(AdFeed feed)
    {
        try
        {
            var keep = new HashSet<string>(feed.Ads.Where(a => a.Type != "text" && a.Media != null)
                .Select(MediaPath), StringComparer.OrdinalIgnoreCase);
            // The feed file sits in the same folder, so it must be listed here or it would be
            // deleted too.
            keep.Add(FeedFile);
            foreach (var f in Directory.GetFiles(Dir))
                if (!keep.Contains(f)) { try { File.Delete(f); } catch { } }
        }
        catch { }
    }

    private static void Publish(List<AdItem> ads) { Current = ads; AdsChanged?.Invoke(ads); }
}
