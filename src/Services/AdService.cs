/*
 * Keeps a local cache of the ad feed and its media, and publishes the ads whose content can be
 * shown. Start publishes the last saved feed at once, then RefreshAsync runs now and on a timer.
 * Each refresh downloads the feed, fetches any missing media, saves the feed JSON, deletes cached
 * files the feed no longer names, and publishes on the UI thread. Cache file names include each
 * ad's id and revision, so a new revision is downloaded under a new name and the old file is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FenneNex.Services;

/// <summary>
/// Loads the ad feed, caches its image, video and slide media locally, and
/// publishes the ads that are ready to show.
/// </summary>
public static class AdService
{
    private const string DefaultFeed = "https://pelrivia.example/api/app-ads?app=recorder";
    private static string FeedUrl
    {
        get
        {
            // PELRIVIA_ADS_FEED overrides the feed URL.
            var url = Environment.GetEnvironmentVariable("PELRIVIA_ADS_FEED");
            // A variable that is blank or only whitespace falls back to the default; any other
            // value is trimmed.
            var feed = string.IsNullOrWhiteSpace(url) ? DefaultFeed : url.Trim();
            var v = typeof(AdService).Assembly.GetName().Version?.ToString(3);
            // Uses "&" when the URL already has a query, so "...?app=recorder" with version 1.2.3
            // becomes "...?app=recorder&v=1.2.3".
            return feed + (feed.Contains("?") ? "&" : "?") + "v=" + v;
        }
    }

    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                      "FenneNex", "ads");
    private static string FeedFile => Path.Combine(Dir, "feed.json");
    /// <summary>
    /// Shared by RefreshAsync and DownloadAsync but created only in Start. Calling RefreshAsync
    /// before Start throws inside its try and is logged as a failed refresh.
    /// </summary>
    private static HttpClient? _http;
    private static DispatcherTimer? _timer;

    /// <summary>Ads ready to show: text ads and every ad whose media is cached locally.</summary>
    public static List<AdItem> Current { get; private set; } = new();
    public static event Action<List<AdItem>>? AdsChanged;

    public static void Start()
    {
        try
        {
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls12;
            _http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "FenneNex/" + typeof(AdService).Assembly.GetName().Version?.ToString(3));
        }
        catch (Exception ex) { Log.Error("Ads: http init failed", ex); return; }

        var cached = LoadCachedFeed();
        // Shows cached ads before the network answers, and also when offline; Ready publishes only
        // ads whose files are still on disk.
        if (cached != null) Publish(Ready(cached));

        // Starts at 30 minutes; each successful refresh replaces this with the feed's own
        // interval.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _timer.Tick += (_, _) => { _ = RefreshAsync(); };
        _timer.Start();
        _ = RefreshAsync();
    }

    public static async Task RefreshAsync()
    {
        try
        {
            var json = await _http!.GetStringAsync(FeedUrl).ConfigureAwait(false);
            // A JSON null literal becomes an empty feed, which publishes an empty list.
            var doc = JsonSerializer.Deserialize<AdFeed>(json) ?? new AdFeed();
            doc.Ads = doc.Ads.Where(a => a.Type is "image" or "slides" or "text" or "video").ToList();

            Directory.CreateDirectory(Dir);
            // Downloads run one after another. Files already on disk are skipped, because a
            // changed revision changes the file name.
            foreach (var ad in doc.Ads)
                if (ad.Type == "slides")
                    for (var i = 0; i < (ad.Slides?.Count ?? 0); i++)
                    {
                        if (File.Exists(SlidePath(ad, i))) continue;
                        await DownloadAsync(ad, ad.Slides![i].Url, SlidePath(ad, i)).ConfigureAwait(false);
                    }
                else if (ad.Type != "text" && !string.IsNullOrEmpty(ad.Media) && !File.Exists(MediaPath(ad)))
                    await DownloadAsync(ad, ad.Media, MediaPath(ad)).ConfigureAwait(false);

            // The raw JSON is saved, unknown ad types included; when it is reloaded, Ready skips
            // those types.
            File.WriteAllText(FeedFile, json);
            CleanupMedia(doc);
            var ready = Ready(doc);
            // Sets a floor of five minutes: a RefreshMinutes of 0 or 2 becomes 5, and 45 stays 45.
            var refresh = Math.Max(5, doc.RefreshMinutes);
            // The awaits above resume off the UI thread, so the DispatcherTimer change and
            // AdsChanged are moved back to the dispatcher. With no Application, nothing is
            // published.
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                if (_timer != null) _timer.Interval = TimeSpan.FromMinutes(refresh);
                Publish(ready);
            });
        }
        catch (Exception ex) { Log.Info("Ads: refresh failed (offline?) " + ex.Message); }
    }

    private static async Task DownloadAsync(AdItem ad, string url, string target)
    {
        // Writing to a ".part" file means a partly downloaded file never has the target name,
        // which is what Ready checks for.
        var tmp = target + ".part";
        try
        {
            using var resp = await _http!.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            // The 60 MiB limit applies only when the response sends a Content-Length.
            if (resp.Content.Headers.ContentLength is > 60L * 1024 * 1024)
            { Log.Info($"Ads: media of ad {ad.Id} too big, skipped"); return; }
            using (var fs = File.Create(tmp))
                await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
            if (File.Exists(target)) File.Delete(target);
            File.Move(tmp, target);
        }
        catch (Exception ex)
        {
            // A failed download only leaves that ad out of the ready list until a later refresh
            // succeeds.
            Log.Info($"Ads: download of ad {ad.Id} failed: {ex.Message}");
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    private static string MediaPath(AdItem ad)
    {
        var ext = ".bin";
        // If the URL cannot be parsed, ".bin" is kept. Otherwise the extension comes from the URL
        // path, and an empty one becomes "" here.
        try { ext = Path.GetExtension(new Uri(ad.Media!).AbsolutePath); } catch { }
        // Five characters include the dot, so ".webm" and ".jpeg" are kept, while a missing or
        // longer extension becomes ".mp4" for video and ".img" for other types.
        if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = ad.Type == "video" ? ".mp4" : ".img";
        // Id 7, MediaRev 3 and ".PNG" give "ad7_3.png"; a null revision counts as 0.
        return Path.Combine(Dir, $"ad{ad.Id}_{ad.MediaRev ?? 0}{ext.ToLowerInvariant()}");
    }

    private static string SlidePath(AdItem ad, int i)
    {
        var ext = ".img";
        try { ext = Path.GetExtension(new Uri(ad.Slides![i].Url).AbsolutePath); } catch { }
        if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = ".img";
        // Id 7, slide revision 2, index 1 and ".jpg" give "ad7_2_s1.jpg".
        return Path.Combine(Dir, $"ad{ad.Id}_{ad.Slides![i].Rev ?? 0}_s{i}{ext.ToLowerInvariant()}");
    }

    private static List<AdItem> Ready(AdFeed feed)
    {
        var ready = new List<AdItem>();
        foreach (var ad in feed.Ads)
            if (ad.Type == "text")
            { if (!string.IsNullOrWhiteSpace(ad.Headline) || !string.IsNullOrWhiteSpace(ad.Body)) ready.Add(ad); }
            else if (ad.Type == "slides")
            {
                var paths = Enumerable.Range(0, ad.Slides?.Count ?? 0).Select(i => SlidePath(ad, i)).ToList();
                // A slides ad needs at least two slides, all cached, before it is shown.
                if (paths.Count >= 2 && paths.All(File.Exists)) { ad.LocalSlides = paths; ready.Add(ad); }
            }
            else if ((ad.Type is "image" or "video") && !string.IsNullOrEmpty(ad.Media))
            {
                var p = MediaPath(ad);
                if (File.Exists(p)) { ad.LocalMedia = p; ready.Add(ad); }
            }
        return ready;
    }

    private static AdFeed? LoadCachedFeed()
    {
        // A missing, unreadable or invalid feed file returns null, so Start publishes nothing.
        try { return File.Exists(FeedFile) ? JsonSerializer.Deserialize<AdFeed>(File.ReadAllText(FeedFile)) : null; }
        catch { return null; }
    }

    /// <summary>Drop cached media (old revisions included) that is no longer in the feed.</summary>
    private static void CleanupMedia(AdFeed feed)
    {
        try
        {
            // Paths are compared case-insensitively against the paths returned by
            // Directory.GetFiles.
            var keep = new HashSet<string>(feed.Ads.Where(a => a.Type is "image" or "video" && a.Media != null).Select(MediaPath),
                                           StringComparer.OrdinalIgnoreCase);
            foreach (var ad in feed.Ads.Where(a => a.Type == "slides"))
                for (var i = 0; i < (ad.Slides?.Count ?? 0); i++) keep.Add(SlidePath(ad, i));
            // Every other file in the folder is deleted, including leftover ".part" files.
            keep.Add(FeedFile);
            foreach (var f in Directory.GetFiles(Dir))
                if (!keep.Contains(f)) { try { File.Delete(f); } catch { } }
        }
        catch { }
    }

    /// <summary>
    /// Current and the event argument are the same list instance.
    /// </summary>
    private static void Publish(List<AdItem> ads) { Current = ads; AdsChanged?.Invoke(ads); }
}
