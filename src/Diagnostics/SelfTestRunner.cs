/*
 * Runs an end-to-end check of capture and ends the app with its result. It forces a few settings
 * without saving them, opens the main window, records video through it, takes a screenshot,
 * records audio, and gathers one PASS or FAIL line per check. Each check goes through the local
 * Check function, which logs the line, keeps it for the report and clears allPass on any failure.
 * The video and audio checks await completion sources fed by events and bounded by Within, so a
 * recorder that hangs becomes a FAIL instead of a stall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using FenneNex.Services;

namespace FenneNex.Diagnostics;

/// <summary>
/// "--selftest": records a short video through the main window, takes a screenshot and records a
/// short audio take, checks each file, writes PASS/FAIL lines to the log and a report file
/// ("--report &lt;file&gt;", else one in the temp folder), and ends the app with 0 when all pass, 1 otherwise.
/// </summary>
public static class SelfTestRunner
{
    public static async Task RunAsync(string[] args)
    {
        var lines = new List<string>();
        bool allPass = true;
        // allPass is combined with &=, so one failure keeps it false for the rest of the run.
        void Check(string name, bool pass, string detail)
        {
            var line = $"{(pass ? "PASS" : "FAIL")} {name}: {detail}";
            lines.Add(line);
            Log.Info("Self-test " + line);
            allPass &= pass;
        }

        // A --report given as the last argument has no value after it, so the report falls back to
        // a timestamped file in the temp folder.
        var rIdx = Array.IndexOf(args, "--report");
        var report = rIdx >= 0 && rIdx + 1 < args.Length
            ? args[rIdx + 1]
            : Path.Combine(Path.GetTempPath(), $"FenneNex selftest {DateTime.Now:yyyy-MM-dd HH-mm-ss}.txt");

        // The user's settings are read but never written; recordings go to a temporary folder.
        SettingsService.ReadOnly = true;
        var s = SettingsService.Current;
        // A fresh folder per run, named with a 32-digit GUID, keeps this run's recordings apart
        // from earlier runs.
        s.OutputFolder = Path.Combine(Path.GetTempPath(), "FenneNex selftest " + Guid.NewGuid().ToString("N"));
        // These values override whatever the user saved, and because ReadOnly is set above they
        // are not written back.
        s.CaptureMode = "FullScreen";
        s.WebcamOverlay = false;
        s.CloseToTray = false;

        try
        {
            // The video check records through this window, so the window is created, made the
            // application's main window and shown first.
            var main = new MainWindow();
            Application.Current.MainWindow = main;
            main.Show();

            await CheckVideoAsync(main, Check);

            // PrimaryScreen is taken as non-null. The screenshot passes only when the returned
            // path exists and the file is not empty.
            var shot = RecordingService.TakeScreenshot(System.Windows.Forms.Screen.PrimaryScreen!.Bounds);
            Check("Screenshot", File.Exists(shot) && new FileInfo(shot).Length > 0, shot);

            await CheckAudioAsync(Check);
        }
        catch (Exception ex)
        {
            // Any exception skips the remaining checks but still counts as a FAIL, so the report
            // is still written and the exit code is 1.
            Log.Error("Self-test", ex);
            Check("Self-test", false, ex.Message);
        }

        // The summary line always goes last, after every check line.
        lines.Add(allPass ? "All checks passed." : "Some checks failed.");
        // A report that cannot be written is only logged, and the exit code still reflects the
        // checks.
        try { File.WriteAllLines(report, lines); }
        catch (Exception ex) { Log.Error("Self-test report could not be written", ex); }
        Log.Info("Self-test report: " + report);

        int code = allPass ? 0 : 1;
        Environment.ExitCode = code;
        Application.Current.Shutdown(code);
    }

    private static async Task CheckVideoAsync(MainWindow main, Action<string, bool, string> check)
    {
        var rec = RecordingService.Instance;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // event handler that completes the source. TrySetResult ignores any later raise of the
        // event.
        var firstFrame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        rec.FirstFrame += () => firstFrame.TrySetResult();
        var finished = new TaskCompletionSource<(string? Path, string? Error)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is subscribed before recording starts, so a failure raised during the start
        // is already captured when the start returns false.
        main.RecordingFinished += (path, error) => finished.TrySetResult((path, error));

        if (!await main.StartVideoRecordingAsync(skipCountdown: true))
        {
            // When the start fails and RecordingFinished has already fired, its error is reported;
            // otherwise a generic reason is given.
            check("Video", false, finished.Task.IsCompleted ? finished.Task.Result.Error ?? "" : "the recording did not start");
            return;
        }
        // HasFirstFrame covers a frame that arrived before this point. Otherwise the first frame
        // must come within 15 seconds.
        if (!rec.HasFirstFrame && !await Within(firstFrame.Task, 15))
        {
            rec.Stop();
            check("Video", false, "no frame was captured within 15 seconds");
            return;
        }
        // The recording runs two more seconds after the first frame and is then stopped. The saved
        // path arrives through RecordingFinished.
        await Task.Delay(TimeSpan.FromSeconds(2));
        rec.Stop();
        await CheckSavedAsync("Video", finished.Task, check);
    }

    private static async Task CheckAudioAsync(Action<string, bool, string> check)
    {
        // The using declaration disposes the recorder when the method ends, after the saved result
        // has been awaited.
        using var audio = new AudioOnlyRecorder();
        var done = new TaskCompletionSource<(string? Path, string? Error)>(TaskCreationOptions.RunContinuationsAsynchronously);
        audio.Completed += path => done.TrySetResult((path, null));
        audio.Failed += error => done.TrySetResult((null, error));

        // When recording does not start, no Stop is sent, and the check waits only for a Completed
        // or Failed event. Without one, it fails after 30 seconds.
        audio.Start(systemAudio: true, microphone: false, micDeviceId: null);
        if (audio.IsRecording)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            audio.Stop();
        }
        await CheckSavedAsync("Audio", done.Task, check);
    }

    /// <summary>Passes when the saved file (or the error) arrives within 30 seconds and the file exists.</summary>
    private static async Task CheckSavedAsync(string name, Task<(string? Path, string? Error)> saved,
                                              Action<string, bool, string> check)
    {
        if (!await Within(saved, 30))
        {
            check(name, false, "nothing was saved within 30 seconds");
            return;
        }
        // The task has finished here, so Result does not block. The check passes only for a path
        // that exists, and the detail shows the path, else the error.
        var (file, error) = saved.Result;
        check(name, file != null && File.Exists(file), file ?? error ?? "no file");
    }

    /// <summary>
    /// WhenAny returns whichever task finishes first, and comparing it to task tells completion
    /// from timeout. The delay is not cancelled when the task wins, and the task is not cancelled
    /// when it loses.
    /// </summary>
    private static async Task<bool> Within(Task task, int seconds) =>
        await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) == task;
}
