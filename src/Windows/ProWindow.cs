/*
 * Builds the plan dialog entirely in code and rebuilds it after any action that changes the
 * licence. Build reads LicenseService each time, so the heading, the buy button and the key or
 * removal section follow the current plan, and the dialog's Content is replaced with the new
 * panel. A successful activation or a removal calls Build again with the result as its status
 * text. A refused key only updates the existing status line in red. ShowFor opens the dialog
 * modally, over a visible owner or centred on the screen.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenneNex.Services;

namespace FenneNex.Windows
{
    /// <summary>
    /// The plan dialog: the current plan, what Pro adds, buying, and activating or removing a key.
    /// </summary>
    public class ProWindow : Window
    {
        /// <summary>
        /// Kept so every rebuild shows the same opening message above the plan.
        /// </summary>
        private readonly string? _message;
        /// <summary>
        /// Reassigned on each Build, and the activate handler writes to whichever status line the
        /// current layout holds.
        /// </summary>
        private TextBlock _status = new();

        /// <summary>Shows the dialog, with an optional message on top (why it was opened).</summary>
        public static void ShowFor(Window? owner, string? message = null)
        {
            // The constructor is private, so every dialog is created here.
            var dlg = new ProWindow(message);
            // A hidden owner can't center the dialog, so it falls back to the screen center.
            if (owner != null && owner.IsVisible) dlg.Owner = owner;
            else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // ShowDialog blocks until the dialog closes, so ShowFor returns only then.
            dlg.ShowDialog();
        }

        private ProWindow(string? message)
        {
            _message = message;
            Title = "Pelrivia Screen Recorder Pro";
            Width = 480;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            // CenterOwner is the default, and ShowFor switches to CenterScreen when no visible
            // owner is set.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            // FindResource throws when a key is missing from the resources, so these brush keys
            // must exist.
            Background = (Brush)FindResource("BrBg");
            Foreground = (Brush)FindResource("BrText");
            // The first build has no status text.
            Build("");
        }

        /// <summary>Lays out the dialog for the current plan; status is the last action's result.</summary>
        private void Build(string status)
        {
            // A new panel is built each time, so a rebuild discards the previous controls,
            // including any text typed in the key box.
            var panel = new StackPanel { Margin = new Thickness(20) };
            TextBlock Line(string text, double top = 4) =>
                new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };

            if (!string.IsNullOrWhiteSpace(_message))
                panel.Children.Add(new TextBlock
                {
                    Text = _message, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 12)
                });

            var state = LicenseService.State;
            // The day count is singular only for exactly 1: a value of 1 reads "day left", while 0
            // or 2 read "days left".
            panel.Children.Add(new TextBlock
            {
                FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                Text = state switch
                {
                    PlanState.Pro => "Your plan: Pro",
                    PlanState.Trial => $"Your plan: Pro trial, {LicenseService.TrialDaysLeft} day" +
                                       (LicenseService.TrialDaysLeft == 1 ? "" : "s") + " left",
                    _ => "Your plan: Free"
                }
            });
            // The licensee and order number are shown only for Pro, not for the trial.
            if (state == PlanState.Pro)
                panel.Children.Add(Line("Licensed to " + LicenseService.LicensedTo + ", order " + LicenseService.OrderNo + "."));

            panel.Children.Add(new TextBlock { Text = "Pro adds", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
            // The limits are read from LicenseService, so this text follows whatever values it
            // holds.
            panel.Children.Add(Line($"• No time limit (Free stops after {LicenseService.FreeMinutes} minutes)"));
            panel.Children.Add(Line($"• Full size and frame rate (Free: up to {LicenseService.FreeMaxWidth} × " +
                                    $"{LicenseService.FreeMaxHeight} at {LicenseService.FreeMaxFps} fps)"));
            panel.Children.Add(Line("• No watermark in your videos"));
            panel.Children.Add(Line("• Your webcam in the video"));
            panel.Children.Add(Line("• No ads"));

            // Buying is offered on both the Free plan and the trial.
            if (state != PlanState.Pro)
            {
                var buy = new Button
                {
                    Content = "Buy Pro", Style = (Style)FindResource("BtnPrimary"),
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0)
                };
                buy.Click += (_, _) => OpenBuyPage();
                panel.Children.Add(buy);
            }

            panel.Children.Add(new TextBlock { Text = "This PC's id", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 0) });
            panel.Children.Add(new TextBlock { Text = "Quote it when you buy Pro or move a key to another PC.", Style = (Style)FindResource("Dim") });
            // Read-only text box, so the id can be selected and copied.
            panel.Children.Add(new TextBox { Text = LicenseService.MachineId, IsReadOnly = true, Margin = new Thickness(0, 4, 0, 0) });

            if (state == PlanState.Pro)
            {
                var remove = new Button
                {
                    Content = "Remove the licence from this PC", Style = (Style)FindResource("BtnGhost"),
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 16, 0, 0)
                };
                remove.Click += (_, _) =>
                {
                    // Nothing changes unless the user answers Yes.
                    if (MessageBox.Show(this, "Remove the Pro licence from this PC? You can activate it again with your key.",
                            Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    LicenseService.Deactivate();
                    // Rebuilding after removal switches the dialog to its non-Pro layout, with the
                    // message as status text.
                    Build("The licence was removed from this PC.");
                };
                panel.Children.Add(remove);
            }
            else
            {
                panel.Children.Add(new TextBlock { Text = "Licence key", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 0) });
                // AcceptsReturn and wrapping let a key be pasted across several lines, and the
                // text is passed to Activate as typed.
                var key = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48, Margin = new Thickness(0, 4, 0, 0) };
                panel.Children.Add(key);
                var activate = new Button
                {
                    Content = "Activate", Style = (Style)FindResource("BtnPrimary"),
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0)
                };
                // Activate says why a key is refused (Check's reason), or whom Pro is licensed to.
                activate.Click += (_, _) =>
                {
                    // On success the layout is rebuilt with Activate's message. On failure only
                    // the status line changes, so the typed key stays in the box.
                    if (LicenseService.Activate(key.Text, out var message)) Build(message);
                    else { _status.Text = message; _status.Foreground = (Brush)FindResource("BrRec"); }
                };
                panel.Children.Add(activate);
            }

            // Added after the sections above, so it sits below them. Its colour starts as the
            // window's foreground and turns red only for a refused key.
            _status = new TextBlock { Text = status, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(_status);

            // IsCancel lets Escape or this button close the dialog without a click handler.
            var close = new Button
            {
                Content = "Close", Style = (Style)FindResource("BtnGhost"), IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0)
            };
            panel.Children.Add(close);
            // Replacing Content swaps the whole layout at once, and SizeToContent then adjusts the
            // height.
            Content = panel;
        }

        private static void OpenBuyPage()
        {
            // UseShellExecute hands the link to the shell's default handler. A failure is only
            // logged, and the dialog stays open.
            try { Process.Start(new ProcessStartInfo(LicenseService.BuyLink()) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Error("Open buy page failed", ex); }
        }
    }
}
