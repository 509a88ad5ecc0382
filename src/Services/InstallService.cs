/*
 * Handles the shortcuts and leftover copies of the running executable. Installed and AllUsers read
 * a marker file beside the exe. DesktopLink and StartMenuLink resolve the two .lnk paths, which
 * move under a temp root when the test variable is set. Every shortcut read and write goes through
 * late-bound WScript.Shell COM objects, released in a finally block. For a copy without the
 * marker, TidyAfterUpdate finds strictly older exes of the same product, repoints any shortcut
 * that targets one of them, and then deletes them with retries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace FenneNex.Services
{
    public static class InstallService
    {
        /// <summary>
        /// Other exes count as this product only when their version-info ProductName equals this
        /// exact string.
        /// </summary>
        public const string Product = "Pelrivia Screen Recorder";
        public const string LinkName = Product + ".lnk";
        /// <summary>
        /// The marker's presence alone makes a copy count as installed, and its lines can also
        /// carry the Mode setting.
        /// </summary>
        public const string MarkerName = "install.ini";

        // The running exe.
        public static string ExePath { get; } =
            Process.GetCurrentProcess().MainModule?.FileName ?? "";
        /// <summary>
        /// Falls back to an empty string when no directory can be derived from ExePath.
        /// </summary>
        public static string ExeDir => Path.GetDirectoryName(ExePath) ?? "";

        /// <summary>
        /// This is not cached, so the marker file is checked again on each access.
        /// </summary>
        public static bool Installed => File.Exists(Path.Combine(ExeDir, MarkerName));

        /// <summary>True = for everyone, False = just this account. Portable counts as install.ini missing.</summary>
        public static bool AllUsers
        {
            // Any failure, including a missing marker, falls through to true. Only a whole line
            // equal to Mode=user after trimming, in any case, gives false. For example "
            // MODE=user " gives false, while "Mode = user" gives true.
            get
            {
                try
                {
                    foreach (var line in File.ReadAllLines(Path.Combine(ExeDir, MarkerName)))
                        if (line.Trim().Equals("Mode=user", System.StringComparison.OrdinalIgnoreCase))
                            return false;
                }
                catch { }
                return true;
            }
        }

        // Tests aim the two shortcut folders at a temp dir (PELRIVIA_SHORTCUT_ROOT). Normal users never set it.
        private static string TestRoot
        {
            get
            {
                // A whitespace-only value counts as unset, and a set value is trimmed before use.
                var root = System.Environment.GetEnvironmentVariable("PELRIVIA_SHORTCUT_ROOT");
                return string.IsNullOrWhiteSpace(root) ? null : root.Trim();
            }
        }

        /// <summary>
        /// Under a test root the shortcut goes in a "Desktop" subfolder; otherwise it goes in the
        /// current user's desktop folder.
        /// </summary>
        public static string DesktopLink => Path.Combine(TestRoot != null
            ? Path.Combine(TestRoot, "Desktop")
            : System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), LinkName);
        /// <summary>
        /// Programs is the current user's Start Menu programs folder, or a "StartMenu" subfolder
        /// under a test root.
        /// </summary>
        public static string StartMenuLink => Path.Combine(TestRoot != null
            ? Path.Combine(TestRoot, "StartMenu")
            : System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), LinkName);

        /// <summary>Both shortcuts exist and point at THIS exe.</summary>
        public static bool HasShortcuts => SamePath(LinkTarget(DesktopLink), ExePath)
                                        && SamePath(LinkTarget(StartMenuLink), ExePath);

        /// <summary>
        /// Both links are written without checking for existing ones, so any existing shortcut is
        /// overwritten. An exception from the first link stops the second, and nothing is logged.
        /// </summary>
        public static void CreateShortcuts()
        {
            foreach (var link in new[] { DesktopLink, StartMenuLink })
                WriteLink(link, ExePath);
            Log.Info("Shortcuts created for " + ExePath);
        }

        /// <summary>
        /// A null or empty path never matches, so a missing shortcut never counts as pointing
        /// anywhere. Both sides are normalised with GetFullPath and compared ignoring case.
        /// </summary>
        static bool SamePath(string a, string b) =>
            !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
            && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), System.StringComparison.OrdinalIgnoreCase);

        // Late-bound WScript.Shell.
        static object Shell() => Activator.CreateInstance(System.Type.GetTypeFromProgID("WScript.Shell"));
        /// <summary>
        /// Returns null when the .lnk does not exist or when any COM step throws. Callers therefore
        /// treat an unreadable shortcut the same as a missing one.
        /// </summary>
        public static string LinkTarget(string lnk)
        {
            if (!File.Exists(lnk)) return null;
            object shell = null, link = null;
            try
            {
                shell = Shell();
                // CreateShortcut on an existing path loads that shortcut; nothing is written until
                // Save is called.
                link = shell.GetType().InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                return link.GetType().InvokeMember("TargetPath",
                    System.Reflection.BindingFlags.GetProperty, null, link, null) as string;
            }
            catch { return null; }
            finally { Release(link); Release(shell); }
        }
        /// <summary>
        /// Errors from COM or Save propagate to the caller. The finally block only releases the COM
        /// objects.
        /// </summary>
        static void WriteLink(string lnk, string target)
        {
            // The target folder is created first so that Save has a place to write the file.
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            object shell = null, link = null;
            try
            {
                shell = Shell();
                link = shell.GetType().InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                var t = link.GetType();
                t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target });
                // Sets the shortcut's start folder to the exe's own folder.
                t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
                // ",0" selects the first icon embedded in the exe.
                t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
                t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link,
                    new object[] { "Record your screen, audio and webcam, or take a screenshot" });
                t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
            }
            finally { Release(link); Release(shell); }
        }
        /// <summary>
        /// FinalReleaseComObject drops every runtime reference at once, so the COM objects do not
        /// wait for garbage collection. Null and non-COM objects are ignored.
        /// </summary>
        static void Release(object o)
        {
            if (o != null && System.Runtime.InteropServices.Marshal.IsComObject(o))
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o);
        }

        // Another existing exe of this product - only a strictly older one counts.
        static bool IsOlderCopy(string path)
        {
            try
            {
                // The running exe and files that don't exist never count as older copies.
                if (SamePath(path, ExePath) || !File.Exists(path)) return false;
                var v = FileVersionInfo.GetVersionInfo(path);
                var cur = UpdateService.Current;
                // Only major, minor and build are compared; the revision is ignored. cur.Build is
                // -1 when the current version has two parts, so it is clamped to 0. Example: a
                // file at 1.4.2 against a current 1.5 becomes 1.4.2 < 1.5.0, which is true. An
                // equal version gives false, and an unreadable file throws and gives false.
                return v.ProductName == Product
                    && new System.Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart)
                       < new System.Version(cur.Major, cur.Minor, System.Math.Max(0, cur.Build));
            }
            catch { return false; }
        }

        /// <summary>
        /// After an update, shortcuts may still point at the older copy it came from.
        /// Repoint those shortcuts at this copy and delete the older file.
        /// </summary>
        /// <param name="oldExe">the exe that ran before the update;
        /// when it is known, only that file is touched and the folder is never scanned.</param>
        public static void TidyAfterUpdate(string oldExe)
        {
            try
            {
                // Installed copies are left alone.
                if (Installed) return; // the installer already put everything where it belongs
                var stale = new List<string>();
                // A known old exe is the only candidate. Without one, every *.exe in this folder
                // is tested.
                if (!string.IsNullOrEmpty(oldExe))
                { if (IsOlderCopy(oldExe)) stale.Add(oldExe); }
                else
                    stale.AddRange(Directory.GetFiles(ExeDir, "*.exe").Where(IsOlderCopy));
                if (stale.Count == 0) { Log.Info("After update: no older copy to remove"); return; }
                // repoint a shortcut only when it pointed at a file about to be deleted
                foreach (var lnk in new[] { DesktopLink, StartMenuLink })
                    if (stale.Any(o => SamePath(LinkTarget(lnk), o)))
                    { WriteLink(lnk, ExePath); Log.Info("Shortcut now opens " + ExePath + ": " + lnk); }
                // Deletion comes after repointing, so no shortcut is left aimed at a removed file.
                foreach (var old in stale)
                {
                    var deleted = false;
                    // Up to 20 tries at 500 ms each, about 10 seconds in all, gives the old
                    // process time to exit and release its file.
                    for (var i = 0; i < 20 && !deleted; i++)
                    {
                        try { File.Delete(old); deleted = true; Log.Info("Removed the old version " + old); }
                        catch (IOException) { Thread.Sleep(500); } // still in use
                        catch (System.UnauthorizedAccessException) { Thread.Sleep(500); }
                    }
                    // A file that cannot be deleted is only logged, and the loop moves on to the
                    // next stale copy.
                    if (!deleted) Log.Info("Could not remove the old version " + old);
                }
            }
            catch (System.Exception ex) { Log.Error("Tidy after update", ex); }
        }
    }
}
