using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenneNex.Services;

/// <summary>One ad of the feed that AdService loads.</summary>
public class AdItem
{
    /// <summary>"image" (photo), "video" (mp4), "slides" (pictures shown in turn), or "text" (caption
    /// only, the default).</summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "text";
    /// <summary>
    /// Id and MediaRev together name the cached media file, so a new rev downloads again and the
    /// old file is removed.
    /// </summary>
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("media")] public string? Media { get; set; }
    [JsonPropertyName("media_rev")] public long? MediaRev { get; set; }
    [JsonPropertyName("slides")] public List<AdSlide>? Slides { get; set; }
    [JsonPropertyName("headline")] public string? Headline { get; set; }
    [JsonPropertyName("body")] public string? Body { get; set; }
    [JsonPropertyName("button")] public string? Button { get; set; }
    [JsonPropertyName("click_url")] public string? ClickUrl { get; set; }
    /// <summary>Seconds this ad stays up.</summary>
    [JsonPropertyName("duration")] public int Duration { get; set; } = 15;
    [JsonPropertyName("bg")] public string? Bg { get; set; }
    [JsonPropertyName("fg")] public string? Fg { get; set; }

    /// <summary>The downloaded copy of the media, filled in by the service (null = not available → skipped).</summary>
    [JsonIgnore] public string? LocalMedia { get; set; }
    /// <summary>The downloaded copies of the slides, in order, filled in by the service.</summary>
    [JsonIgnore] public List<string> LocalSlides { get; set; } = new();
}

/// <summary>One picture of a "slides" ad. Rev names its cached file, as MediaRev does for Media.</summary>
public class AdSlide
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("rev")] public long? Rev { get; set; }
}

public class AdFeed
{
    [JsonPropertyName("ads")] public List<AdItem> Ads { get; set; } = new();
    /// <summary>
    /// Values under 5 are raised to 5 minutes when applied to the timer.
    /// </summary>
    [JsonPropertyName("refresh_minutes")] public int RefreshMinutes { get; set; } = 30;
}
