/*
 * Shows a seconds countdown in a window whose handle is excluded from screen capture, so a
 * countdown played during a recording stays out of the video.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using FenneNex.Services;

namespace FenneNex.Windows;

public partial class CountdownWindow : Window
{
    public CountdownWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) =>
            RecordingService.ExcludeFromCapture(new WindowInteropHelper(this).Handle);
    }

    public async Task RunAsync(int seconds)
    {
        Show();
        // For 3 this shows 3, 2 and 1, one second each; 0 or less closes the window at once.
        for (int i = seconds; i >= 1; i--)
        {
            Num.Text = i.ToString();
            await Task.Delay(1000);
        }
        Close();
    }
}
