/*
 * Lists the media files in the configured output folder, newest first and filtered by the search
 * box, and offers play, trim, rename and delete buttons on each row. Refresh rebuilds the whole
 * list from disk each time. It runs on load, after a search edit, after a rename or delete, and
 * from Highlight. Highlight stores a path so that the next Refresh marks the matching row as new,
 * then selects it and scrolls to it. The New button opens a drop-down menu, and the chosen item's
 * tag is passed out through NewRequested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenneNex.Services;
using FenneNex.Windows;

namespace FenneNex.Pages
{
    public partial class HistoryPage : UserControl
    {
        /// <summary>
        /// Full path of the file to mark as new. Refresh compares it case-insensitively with each
        /// file's full path, and it stays set across refreshes until ClearHighlight clears it.
        /// </summary>
        private string _highlight;
        /// <summary>
        /// Only files with these extensions are listed; each file's extension is lowercased before
        /// the check, so ".MP4" also matches.
        /// </summary>
        private static readonly string[] Extensions = { ".mp4", ".gif", ".mp3", ".wav", ".png", ".jpg" };

        public event Action<string> NewRequested;

        public HistoryPage()
        {
            InitializeComponent();
            // The list is rebuilt from disk whenever the control is loaded, not only the first
            // time.
            Loaded += (_, _) => Refresh();
        }

        /// <summary>Selects and scrolls to the given file in the list.</summary>
        public void Highlight(string path)
        {
            _highlight = path;
            // A search that doesn't match the highlighted file would hide it, so the filter is
            // cleared first.
            if (!string.IsNullOrEmpty(SearchBox.Text)) SearchBox.Text = "";
            Refresh();
        }

        public void ClearHighlight() => _highlight = null;

        public void Refresh()
        {
            var folder = SettingsService.Current.OutputFolder;
            FolderText.Text = folder;
            // A null search text counts as empty, which lists every file with a known extension.
            var q = SearchBox.Text?.Trim() ?? "";

            var items = new List<HistoryItem>();
            try
            {
                if (Directory.Exists(folder))
                {
                    // Keeps known extensions, then names containing the query in any case (query
                    // "clip" matches "MyClip.mp4"), then orders by last write time, newest first.
                    foreach (var fi in new DirectoryInfo(folder).GetFiles()
                        .Where(f => Extensions.Contains(f.Extension.ToLowerInvariant()))
                        .Where(f => q == "" || f.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                        .OrderByDescending(f => f.LastWriteTime))
                    {
                        var ext = fi.Extension.ToLowerInvariant();
                        items.Add(new HistoryItem
                        {
                            Path = fi.FullName,
                            Name = fi.Name,
                            Details = $"{fi.LastWriteTime:g}  ·  {FormatSize(fi.Length)}",
                            Icon = ext switch
                            {
                                ".mp3" or ".wav" => "🎙",
                                ".png" or ".jpg" => "📷",
                                ".gif" => "🎞",
                                _ => "🎬"
                            },
                            TrimVisible = ext == ".mp4" ? Visibility.Visible : Visibility.Collapsed,
                            IsNew = _highlight != null && string.Equals(fi.FullName, _highlight, StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }
            }
            catch { }

            // Any error while reading the folder is swallowed. The list then shows whatever rows
            // were collected before the error, which may be none.
            FileList.ItemsSource = items;
            // Only the first row flagged as new is selected.
            var hit = items.FirstOrDefault(i => i.IsNew);
            if (hit != null)
            {
                FileList.SelectedItem = hit;
                FileList.ScrollIntoView(hit);
            }
        }

        /// <summary>
        /// Uses 1024-based units: 1,610,612,736 bytes gives "1.5 GB" and 5,242,880 gives "5 MB",
        /// since the "0.#" format drops a zero decimal.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
            if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):0.#} MB";
            if (bytes >= 1024) return $"{bytes / 1024.0:0.#} KB";
            return $"{bytes} B";
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            // The menu opens directly below the New button.
            NewMenu.PlacementTarget = NewBtn;
            NewMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            NewMenu.IsOpen = true;
        }

        private void NewItem_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's string Tag is the value handed to NewRequested; items without a
            // string tag do nothing.
            if ((sender as MenuItem)?.Tag is string tag) NewRequested?.Invoke(tag);
        }

        private void Search_Changed(object sender, TextChangedEventArgs e) => Refresh();

        private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(SettingsService.Current.OutputFolder);
            // The folder is created first so Explorer always has a folder to open. The quotes keep
            // a path containing spaces as a single argument.
            Process.Start("explorer.exe", "\"" + SettingsService.Current.OutputFolder + "\"");
        }

        private void Play_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is string p && File.Exists(p))
                Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
        }

        private void Trim_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as Button)?.Tag is string p) || !File.Exists(p)) return;
            // The trim window is modal and owned by the window hosting this page.
            var win = new PreviewWindow(p) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            // If the file is already gone, the list is refreshed to drop the stale row. After a
            // rename, it refreshes only when the dialog returns a non-null result.
            if (!((sender as Button)?.Tag is string p) || !File.Exists(p)) { Refresh(); return; }
            if (RenameDialog.Rename(Window.GetWindow(this), p) != null) Refresh();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as Button)?.Tag is string p) || !File.Exists(p)) return;
            // Any answer other than Yes cancels the delete.
            if (MessageBox.Show(Window.GetWindow(this), "Delete " + Path.GetFileName(p) + "?", "Delete recording",
                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes) return;
            try { File.Delete(p); }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Could not delete " + Path.GetFileName(p) + ": " + ex.Message,
                    "Delete recording", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Runs whether or not the delete succeeded, so the list always matches the disk.
            Refresh();
        }
    }

    /// <summary>One row of the history list, bound by HistoryPage.xaml.</summary>
    public class HistoryItem
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public string Details { get; set; } = "";
        public string Icon { get; set; } = "";
        public Visibility TrimVisible { get; set; }
        /// <summary>
        /// True only for the row whose path matches the highlighted path.
        /// </summary>
        public bool IsNew { get; set; }
    }
}
