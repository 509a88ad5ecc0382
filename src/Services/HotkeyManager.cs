/*
 * Registers F8, F9 and F10 as global hotkeys on the window's handle, with no modifier keys. Attach
 * adds a message hook and registers the keys. Each WM_HOTKEY message carries the registration id
 * in wParam, and that id is mapped to one event. Dispose unregisters the keys and removes the
 * hook.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FenneNex.Services;

/// <summary>
/// Registers system-wide hotkeys (work even when the app window isn't focused):
///   F9  = Start / Stop
///   F10 = Pause / Resume
///   F8  = Screenshot
/// </summary>
public class HotkeyManager : IDisposable
{
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// These ids are returned in wParam and must be unique for the window.
    /// </summary>
    private const int ID_STARTSTOP = 9001;
    private const int ID_PAUSE = 9002;
    private const int ID_SHOT = 9003;
#pragma warning disable SA1310 // Field names should not contain underscore
    private const uint VK_F8 = 0x77;      // Windows virtual-key codes
    private const uint VK_F9 = 0x78;
    private const uint VK_F10 = 0x79;
#pragma warning restore SA1310

    public event Action? StartStopPressed;
    public event Action? PauseResumePressed;
    public event Action? ScreenshotPressed;

    private HwndSource? _source;
    private IntPtr _hwnd;

    public void Attach(Window window)
    {
        var helper = new WindowInteropHelper(window);
        // EnsureHandle creates the handle even if the window has not been shown yet, so
        // registration can happen before Show.
        _hwnd = helper.EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);

        // A modifier value of 0 means the bare key, with no Ctrl, Alt or Shift.
        RegisterHotKey(_hwnd, ID_STARTSTOP, 0, VK_F9);
        RegisterHotKey(_hwnd, ID_PAUSE, 0, VK_F10);
        RegisterHotKey(_hwnd, ID_SHOT, 0, VK_F8);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            switch (wParam.ToInt32())
            {
                case ID_STARTSTOP: StartStopPressed?.Invoke(); handled = true; break;
                case ID_PAUSE: PauseResumePressed?.Invoke(); handled = true; break;
                case ID_SHOT: ScreenshotPressed?.Invoke(); handled = true; break;
            }
        }
        // Only matching hotkey ids set handled; all other messages continue to WPF.
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // Stays zero until Attach runs, so Dispose without Attach skips unregistering.
        if (_hwnd != IntPtr.Zero)
        {
            UnregisterHotKey(_hwnd, ID_STARTSTOP);
            UnregisterHotKey(_hwnd, ID_PAUSE);
            UnregisterHotKey(_hwnd, ID_SHOT);
        }
        _source?.RemoveHook(WndProc);
    }
}
