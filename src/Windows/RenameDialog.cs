/*
 * Lets the user rename an existing file on disk, keeping its folder and extension, and reports
 * problems inside the dialog. The static Rename method builds the dialog, shows it modally and
 * returns NewPath only when Apply has set DialogResult to true. Apply cleans up the typed name and
 * checks it, leaving the dialog open with an inline message whenever a check fails; any edit to
 * the text hides that message again. The styles and brushes are looked up with FindResource, so
 * the constructor throws if any of those keys cannot be found.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenneNex.Services;

namespace FenneNex.Windows
{
    /// <summary>
    /// Tiny dark "Rename" prompt for a saved recording. Shows the name without its
    /// extension (locked, dimmed) so you can't accidentally break the file type;
    /// the new file keeps the same folder and extension.
    /// </summary>
    public class RenameDialog : Window
    {
        /// <summary>
        /// Source path for the dialog's whole lifetime; the target's folder and extension are taken
        /// from it.
        /// </summary>
        private readonly string _path;
        private readonly TextBox _box;
        private readonly TextBlock _error;

        /// <summary>The chosen full path after <see cref="DialogResult"/> is true.</summary>
        public string NewPath { get; private set; }

        /// <summary>Shows the dialog; returns the new path, or null if cancelled / failed.</summary>
        public static string Rename(Window owner, string path)
        {
            // A missing source file returns null without showing the dialog, the same result as a
            // cancel.
            if (!File.Exists(path)) return null;
            var dlg = new RenameDialog(path);
            // Without a visible owner the dialog centres on the screen instead of on the owner.
            if (owner != null && owner.IsVisible) dlg.Owner = owner;
            else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            bool? ok = dlg.ShowDialog();
            // ShowDialog may return false or null; either one gives the caller null.
            return ok == true ? dlg.NewPath : null;
        }

        private RenameDialog(string path)
        {
            _path = path;
            Title = "Rename recording";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            // CenterOwner only takes effect when Owner is set; Rename switches to CenterScreen
            // otherwise.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = (Brush)FindResource("BrBg");
            Foreground = (Brush)FindResource("BrText");

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = "New name",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // Locked extension on the right; the editable base name fills the rest.
            var row = new DockPanel();
            var ext = new TextBlock
            {
                Text = Path.GetExtension(path),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Style = (Style)FindResource("Dim")
            };
            // The extension is docked right and added before the box, so the box as the last child
            // fills the remaining width.
            DockPanel.SetDock(ext, Dock.Right);
            row.Children.Add(ext);
            // For "clip.mp4" the box holds the editable "clip" and the label shows a fixed ".mp4".
            _box = new TextBox { Text = Path.GetFileNameWithoutExtension(path) };
            row.Children.Add(_box);
            panel.Children.Add(row);

            _error = new TextBlock
            {
                Foreground = (Brush)FindResource("BrRec"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(_error);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            var cancel = new Button { Content = "Cancel", Style = (Style)FindResource("BtnGhost"), IsCancel = true };
            var ok = new Button { Content = "Rename", Style = (Style)FindResource("BtnPrimary"), IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
            // IsDefault lets Enter run Apply, and the IsCancel button closes the dialog with a
            // false result on Esc.
            ok.Click += (_, _) => Apply();
            buttons.Children.Add(cancel);
            buttons.Children.Add(ok);
            panel.Children.Add(buttons);

            Content = panel;
            // Selecting all the text lets typing replace the whole old name at once.
            Loaded += (_, _) => { _box.Focus(); _box.SelectAll(); Keyboard.Focus(_box); };
            _box.TextChanged += (_, _) => _error.Visibility = Visibility.Collapsed;
        }

        private void ShowError(string msg)
        {
            // The message stays visible until the text changes or a later check fails.
            _error.Text = msg;
            _error.Visibility = Visibility.Visible;
        }

        private void Apply()
        {
            // For example "  take 2.  " becomes "take 2".
            string raw = (_box.Text ?? "").Trim().TrimEnd('.');
            // With no extension ext is empty, EndsWith("") is true and the Substring call removes
            // nothing.
            string ext = Path.GetExtension(_path);
            // Don't let the extension ride along in the name ("clip.mp4" → "clip").
            if (raw.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                raw = raw.Substring(0, raw.Length - ext.Length).TrimEnd();
            if (raw.Length == 0) { ShowError("Please type a name."); return; }
            if (raw.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { ShowError("A name can't contain any of these: \\ / : * ? \" < > |"); return; }

            // "take 2" in the same folder as "clip.mp4" gives "take 2.mp4" there.
            string target = Path.Combine(Path.GetDirectoryName(_path), raw + ext);
            // An unchanged name closes the dialog as cancelled, so nothing is moved and Rename
            // returns null.
            if (string.Equals(target, _path, StringComparison.Ordinal)) { DialogResult = false; return; }
            // True when the new name differs from the old one only in letter case, such as
            // "clip.mp4" to "Clip.mp4".
            bool caseOnly = string.Equals(target, _path, StringComparison.OrdinalIgnoreCase);
            // The existence check is skipped for a case-only change because File.Exists would find
            // the source file itself.
            if (!caseOnly && File.Exists(target))
            { ShowError($"\"{raw}{ext}\" already exists in this folder. Pick another name."); return; }

            try
            {
                if (caseOnly)
                {
                    // File names are case-insensitive here, so rename to a
                    // throwaway name first, then to the final one.
                    string temp = _path + ".renaming";
                    File.Move(_path, temp);
                    File.Move(temp, target);
                }
                else File.Move(_path, target);

                Log.Info($"Renamed {_path} -> {target}");
                NewPath = target;
                // Setting DialogResult closes the dialog; NewPath is assigned first so Rename can
                // read it.
                DialogResult = true;
            }
            catch (IOException ex)
            { ShowError("Couldn't rename — the file may be open in another program (close the player and try again). " + ex.Message); }
            catch (Exception ex)
            { ShowError("Couldn't rename: " + ex.Message); }
        }
    }
}
