// STAND-IN for the Hardcodet WPF tray icon control, whose package no registry here serves. A small
// replacement holding only what FenneNex's TrayService calls, handing the real work on to Windows
// Forms' NotifyIcon: the icon and its tooltip, a WPF ContextMenu opened on right-click, left-click,
// double-click and balloon-click events, and balloon tips.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>Which mouse button opens the context menu.</summary>
    public enum PopupActivationMode { RightClick }

    public enum BalloonIcon { Info }

    public class TaskbarIcon : IDisposable
    {
        private readonly Forms.NotifyIcon _notify = new();

        public event EventHandler? TrayMouseDoubleClick;
        public event EventHandler? TrayLeftMouseUp;
        public event EventHandler? TrayBalloonTipClicked;

        public TaskbarIcon()
        {
            _notify.MouseUp += (_, e) =>
            {
                if (e.Button == Forms.MouseButtons.Left) TrayLeftMouseUp?.Invoke(this, EventArgs.Empty);
                else if (e.Button == Forms.MouseButtons.Right && MenuActivation == PopupActivationMode.RightClick)
                    OpenMenu();
            };
            _notify.MouseDoubleClick += (_, e) =>
            {
                if (e.Button == Forms.MouseButtons.Left) TrayMouseDoubleClick?.Invoke(this, EventArgs.Empty);
            };
            _notify.BalloonTipClicked += (_, _) => TrayBalloonTipClicked?.Invoke(this, EventArgs.Empty);
            _notify.Visible = true;
        }

        public System.Drawing.Icon? Icon
        {
            get => _notify.Icon;
            set => _notify.Icon = value;
        }

        public string ToolTipText
        {
            get => _notify.Text;
            set => _notify.Text = value;
        }

        public ContextMenu? ContextMenu { get; set; }

        public PopupActivationMode MenuActivation { get; set; }

        /// <summary>
        /// Left clicks are reported on button-up straight away; no wait to rule out a double click
        /// is made, which is what setting this asks for.
        /// </summary>
        public bool NoLeftClickDelay { get; set; }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol) =>
            _notify.ShowBalloonTip(5000, title, message, Forms.ToolTipIcon.Info);

        private void OpenMenu()
        {
            if (ContextMenu == null) return;
            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
            // A popup only closes on an outside click once its window is in the foreground.
            if (PresentationSource.FromVisual(ContextMenu) is HwndSource source)
                SetForegroundWindow(source.Handle);
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public void Dispose()
        {
            _notify.Visible = false;
            _notify.Dispose();
        }
    }
}
