/*
 * Covers the whole virtual screen with an overlay on which the user drags out a capture area,
 * shown as a modal dialog. Mouse down starts the drag, and each move redraws the rectangle and its
 * size label. Mouse up either cancels a tiny selection or converts it to physical pixels in
 * SelectedPhysical and sets DialogResult to true. Escape cancels with a null result.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

// Fullscreen drag-to-select overlay across all monitors (virtual screen). The drag
// rect is in device-independent pixels; we convert using the window's DPI to the
// physical pixels that ScreenRecorderLib expects.
namespace FenneNex.Windows
{
    public partial class RegionSelectorWindow : Window
    {
        /// <summary>
        /// Null after a cancel; otherwise the selection in virtual-screen physical pixels.
        /// </summary>
        public Rectangle? SelectedPhysical { get; private set; }

        public RegionSelectorWindow()
        {
            InitializeComponent();

            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;

            KeyDown += (_, e) =>
            {
                // Setting DialogResult closes a window shown with ShowDialog.
                if (e.Key == Key.Escape) { SelectedPhysical = null; DialogResult = false; }
            };
            // Keep focus on the window so Escape and mouse both work reliably.
            Loaded += (_, _) => { Focus(); Keyboard.Focus(this); };
        }

        private System.Windows.Point _start;
        private bool _dragging;

        private void Overlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _start = e.GetPosition(Overlay);
            _dragging = true;
            SelRect.Visibility = Visibility.Visible;
            SizeTag.Visibility = Visibility.Visible;
            // Capturing the mouse keeps move and up events arriving even if the pointer leaves the
            // overlay.
            Overlay.CaptureMouse();
            UpdateRect(_start);
        }

        private void Overlay_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            UpdateRect(e.GetPosition(Overlay));
        }

        private void Overlay_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            Overlay.ReleaseMouseCapture();

            var end = e.GetPosition(Overlay);
            // Building a Rect from two points normalises the corners, so a drag from (200,150) up
            // to (100,50) gives X=100, Y=50 and a size of 100 × 100.
            var rect = new Rect(_start, end);
            if (rect.Width < 10 || rect.Height < 10)
            {
                // Too small — treat as cancel.
                SelectedPhysical = null;
                DialogResult = false;
                return;
            }

            var source = PresentationSource.FromVisual(this);
            double dx = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            double dy = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

            // Adding the window position turns overlay-relative points into virtual-screen DIPs,
            // which are then scaled. At 150%, a left edge of 100 DIP on a window at 0 becomes 150
            // px.
            SelectedPhysical = new Rectangle(
                (int)Math.Round((Left + rect.X) * dx),
                (int)Math.Round((Top + rect.Y) * dy),
                (int)Math.Round(rect.Width * dx),
                (int)Math.Round(rect.Height * dy));

            DialogResult = true;
        }

        private void UpdateRect(System.Windows.Point current)
        {
            var rect = new Rect(_start, current);
            Canvas.SetLeft(SelRect, rect.X);
            Canvas.SetTop(SelRect, rect.Y);
            SelRect.Width = rect.Width;
            SelRect.Height = rect.Height;

            var source = PresentationSource.FromVisual(this);
            double dx = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            SizeText.Text = $"{(int)(rect.Width * dx)} × {(int)(rect.Height * dx)}";
            Canvas.SetLeft(SizeTag, rect.X);
            // The label sits 32 DIP above the selection, clamped to 0 so it stays visible when the
            // selection touches the top edge.
            Canvas.SetTop(SizeTag, Math.Max(0, rect.Y - 32));
        }
    }
}
