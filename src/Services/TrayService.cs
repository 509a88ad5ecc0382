/*
 * Shows the app in the notification area as a tray icon whose image and tooltip switch between
 * idle and recording, with a right-click menu and info balloons. Menu clicks and icon clicks do no
 * work here. Each is forwarded as a parameterless event, or as ModeRequested carrying a capture
 * mode, for the owner to handle. The owner is expected to call Update after each state change so
 * headers, check marks and enabled states stay current, and to call Dispose to remove the icon.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;

namespace FenneNex.Services;

/// <summary>
/// System-tray presence: idle/recording icon, right-click menu, balloon notifications.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly TaskbarIcon _icon;
    /// <summary>
    /// Both images are created once in the constructor and swapped by Update. Dispose releases them
    /// after the tray icon.
    /// </summary>
    private readonly System.Drawing.Icon _idleIcon, _recIcon;
    /// <summary>
    /// These entries are kept as fields because Update rewrites their headers, check marks or
    /// enabled state. The other menu entries are built inline.
    /// </summary>
    private readonly MenuItem _recItem, _pauseItem, _shotItem, _sysItem, _micItem, _camItem, _fullItem, _customItem;

    public event Action? ShowRequested, StartStopRequested, PauseRequested,
                         ScreenshotRequested, SystemAudioToggled, MicToggled, WebcamToggled,
                         SelectAreaRequested, OpenFolderRequested, ChangeFolderRequested, ExitRequested, BalloonClicked;
    public event Action<CaptureMode>? ModeRequested;

    public TrayService()
    {
        _idleIcon = LoadIcon("app.ico");
        _recIcon = LoadIcon("app-rec.ico");

        // F9, F10 and F8 are display text only, since Item sets InputGestureText and this class
        // binds no keys.
        _recItem = Item("●  Start recording", "F9", () => StartStopRequested?.Invoke());
        _recItem.FontWeight = FontWeights.SemiBold;
        _pauseItem = Item("⏸  Pause", "F10", () => PauseRequested?.Invoke());
        _shotItem = Item("📷  Take screenshot", "F8", () => ScreenshotRequested?.Invoke());
        // None of these items is checkable, so a click only raises its event. Check marks change
        // only when Update sets IsChecked.
        _sysItem = Item("System sound", null, () => SystemAudioToggled?.Invoke()); _sysItem.IsCheckable = false;
        _micItem = Item("Microphone", null, () => MicToggled?.Invoke());
        _camItem = Item("Webcam", null, () => WebcamToggled?.Invoke());
        _fullItem = Item("Full screen", null, () => ModeRequested?.Invoke(CaptureMode.FullScreen));
        _customItem = Item("Custom size", null, () => ModeRequested?.Invoke(CaptureMode.Region));

        var area = new MenuItem { Header = "Capture area" };
        area.Items.Add(_fullItem);
        area.Items.Add(_customItem);
        area.Items.Add(Item("Select area on screen…", null, () => SelectAreaRequested?.Invoke()));

        var folder = new MenuItem { Header = "Output folder" };
        folder.Items.Add(Item("📂  Open output folder", null, () => OpenFolderRequested?.Invoke()));
        folder.Items.Add(Item("Change output folder…", null, () => ChangeFolderRequested?.Invoke()));

        var menu = new ContextMenu();
        menu.Items.Add(_recItem);
        menu.Items.Add(_pauseItem);
        menu.Items.Add(_shotItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(_sysItem);
        menu.Items.Add(_micItem);
        menu.Items.Add(_camItem);
        menu.Items.Add(area);
        menu.Items.Add(folder);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Show FenneNex", null, () => ShowRequested?.Invoke()));
        menu.Items.Add(Item("🌐  www.pelrivia.com", null, MainWindow.OpenWebsite));
        menu.Items.Add(Item("Exit", null, () => ExitRequested?.Invoke()));

        // NoLeftClickDelay makes the single-click handler fire at once instead of waiting to rule
        // out a double-click.
        _icon = new TaskbarIcon
        {
            Icon = _idleIcon,
            ToolTipText = "Pelrivia Screen Recorder",
            ContextMenu = menu,
            MenuActivation = PopupActivationMode.RightClick,
            NoLeftClickDelay = true,
        };
        // A double-click also produces left-button-up events, so one gesture can raise
        // ShowRequested more than once.
        _icon.TrayMouseDoubleClick += (_, _) => ShowRequested?.Invoke();
        _icon.TrayLeftMouseUp += (_, _) => ShowRequested?.Invoke();
        _icon.TrayBalloonTipClicked += (_, _) => BalloonClicked?.Invoke();
    }

    /// <summary>
    /// Builds a menu entry whose Click runs onClick. A null gesture becomes an empty string, so no
    /// shortcut text is shown.
    /// </summary>
    private static MenuItem Item(string header, string? gesture, Action onClick)
    {
        var mi = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
        mi.Click += (_, _) => onClick();
        return mi;
    }

    /// <summary>
    /// Reads an icon packed as a WPF resource under Assets, and the stream is disposed once the
    /// Icon is built. The 32x32 size selects the nearest image in a multi-size .ico. A missing
    /// resource fails here with an exception.
    /// </summary>
    private static System.Drawing.Icon LoadIcon(string name)
    {
        var uri = new Uri($"pack://application:,,,/Assets/{name}");
        using var s = System.Windows.Application.GetResourceStream(uri)!.Stream;
        return new System.Drawing.Icon(s, new System.Drawing.Size(32, 32));
    }

    /// <summary>
    /// Pushes the whole recorder state into the tray in one call. The toggleable flags matter only
    /// while recording. When idle, the sound and microphone items stay enabled; when recording,
    /// each is enabled only if its flag is true.
    /// </summary>
    public void Update(bool recording, bool paused, TimeSpan elapsed, bool sysOn, bool micOn, bool sysToggleable, bool micToggleable, CaptureMode mode, bool camOn)
    {
        _icon.Icon = recording ? _recIcon : _idleIcon;
        // Elapsed is formatted from its hours, minutes and seconds fields, so 1 h 2 min 5 s shows
        // as 01:02:05.
        _icon.ToolTipText = recording
            ? $"FenneNex — {(paused ? "Paused" : "Recording")} {elapsed:hh\\:mm\\:ss}"
            : "Pelrivia Screen Recorder — ready (F9 to record)";

        _recItem.Header = recording ? "■  Stop recording" : "●  Start recording";
        _pauseItem.IsEnabled = recording;
        // The pause header follows paused even when idle, but the item is disabled then.
        _pauseItem.Header = paused ? "▶  Resume" : "⏸  Pause";
        _sysItem.Header = "🔊  System sound: " + (sysOn ? "ON" : "OFF"); _sysItem.IsChecked = sysOn; _sysItem.IsEnabled = !recording || sysToggleable;
        _micItem.Header = "🎙  Microphone: " + (micOn ? "ON" : "OFF"); _micItem.IsChecked = micOn; _micItem.IsEnabled = !recording || micToggleable;
        _camItem.Header = "📹  Webcam: " + (camOn ? "ON" : "OFF"); _camItem.IsChecked = camOn;
        _fullItem.IsChecked = mode == CaptureMode.FullScreen;
        _customItem.IsChecked = mode == CaptureMode.Region;
        // The capture mode cannot be switched while recording.
        _fullItem.IsEnabled = _customItem.IsEnabled = !recording;
    }

    public void Balloon(string title, string text) => _icon.ShowBalloonTip(title, text, BalloonIcon.Info);

    public void Dispose()
    {
        // The tray icon is disposed before the images it displays.
        _icon.Dispose();
        _idleIcon.Dispose();
        _recIcon.Dispose();
    }
}
