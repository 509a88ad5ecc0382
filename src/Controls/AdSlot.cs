using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FenneNex.Services;

namespace FenneNex.Controls;

/// <summary>
/// The sidebar ad: shows AdService's ads one at a time, in feed order, each for its Duration.
/// Collapsed when there are no ads or when Suppressed (Pro).
/// </summary>
public class AdSlot : ContentControl
{
    private readonly DispatcherTimer _timer = new();
    private List<AdItem> _ads = new();
    private int _index, _slide;
    private bool _suppressed;

    public AdSlot()
    {
        Visibility = Visibility.Collapsed;
        Cursor = Cursors.Hand;
        _timer.Tick += (_, _) => Next();
        // AdService publishes on the UI thread.
        AdService.AdsChanged += _ => Restart();
        MouseLeftButtonUp += (_, _) =>
        {
            // Only http and https addresses are opened.
            if (_ads.Count > 0) MainWindow.OpenWebsitePage(_ads[_index].ClickUrl ?? "");
        };
        Restart();
    }

    /// <summary>True hides the slot and stops its rotation.</summary>
    public bool Suppressed
    {
        get => _suppressed;
        set
        {
            if (_suppressed == value) return;
            _suppressed = value;
            Restart();
        }
    }

    private void Restart()
    {
        _timer.Stop();
        _ads = AdService.Current;
        _index = _slide = 0;
        if (_suppressed || _ads.Count == 0)
        {
            Show(null);
            Visibility = Visibility.Collapsed;
            return;
        }
        Visibility = Visibility.Visible;
        ShowCurrent();
    }

    private void Next()
    {
        var ad = _ads[_index];
        // A slides ad shows its pictures in turn before the next ad comes up.
        if (ad.Type == "slides" && ++_slide < ad.LocalSlides.Count) { ShowCurrent(); return; }
        _slide = 0;
        _index = (_index + 1) % _ads.Count;
        ShowCurrent();
    }

    private void ShowCurrent()
    {
        var ad = _ads[_index];
        double seconds = Math.Max(1, ad.Duration);
        switch (ad.Type)
        {
            case "image":
                Show(Picture(ad.LocalMedia!));
                break;
            case "video":
                var video = new MediaElement
                {
                    Source = new Uri(ad.LocalMedia!), IsMuted = true, Stretch = Stretch.Uniform,
                    LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual,
                };
                video.MediaEnded += (_, _) => { video.Position = TimeSpan.Zero; video.Play(); };
                Show(video);
                video.Play();
                break;
            case "slides":
                Show(Picture(ad.LocalSlides[_slide]));
                seconds = Math.Max(1, seconds / ad.LocalSlides.Count);
                break;
            default:
                Show(Text(ad));
                break;
        }
        _timer.Interval = TimeSpan.FromSeconds(seconds);
        _timer.Start();
    }

    private void Show(UIElement? content)
    {
        // A video keeps its file open until closed.
        if (Content is Border { Child: MediaElement old }) old.Close();
        Content = content == null ? null : new Border { CornerRadius = new CornerRadius(6), ClipToBounds = true, Child = content };
    }

    private static Image Picture(string path)
    {
        // Read whole into memory, so the ad cache can delete the file later.
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(path);
        bmp.EndInit();
        return new Image { Source = bmp, Stretch = Stretch.Uniform, MaxHeight = 240 };
    }

    private static UIElement Text(AdItem ad)
    {
        var fg = ParseBrush(ad.Fg);
        var panel = new StackPanel();
        TextBlock Add(string? text, FontWeight weight, double top)
        {
            var tb = new TextBlock { Text = text, FontWeight = weight, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };
            if (fg != null) tb.Foreground = fg;
            if (!string.IsNullOrWhiteSpace(text)) panel.Children.Add(tb);
            return tb;
        }
        Add(ad.Headline, FontWeights.Bold, 0);
        Add(ad.Body, FontWeights.Normal, 4);
        Add(ad.Button is { Length: > 0 } b ? b + " ›" : null, FontWeights.SemiBold, 8).TextDecorations = TextDecorations.Underline;
        return new Border
        {
            Padding = new Thickness(10),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.FindResource("BrBorder"),
            Background = ParseBrush(ad.Bg) ?? Brushes.Transparent,
            Child = panel,
        };
    }

    /// <summary>A colour from the feed ("#RRGGBB" or a name); null when missing or not a colour.</summary>
    private static Brush? ParseBrush(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try { return (Brush?)new BrushConverter().ConvertFromString(value); }
        catch { return null; }
    }
}
