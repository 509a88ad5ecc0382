/*
 * Starts the application in one of three modes: a standalone screenshot editor when `--edit` names
 * an existing file, a self-test run, or the normal main window that can live in the tray. In
 * normal mode a named mutex allows one instance. A second launch signals a named auto-reset event
 * and exits. The running copy's background thread waits on that event and queues ShowFromTray onto
 * the dispatcher. Handlers log UI, domain and unobserved-task exceptions, and OnExit releases the
 * mutex.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenneNex.Services;
using FenneNex.Windows;

namespace FenneNex;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Every copy of the app opens these same two names, which is how a new launch finds and wakes
    /// the one already running.
    /// </summary>
    private const string MutexName = "PelriviaScreenRecorder_SingleInstance";
    private const string ShowEventName = "PelriviaScreenRecorder_ShowWindow";

    /// <summary>
    /// Static so the handle, and with it ownership, stays alive until OnExit releases it; it stays
    /// null in editor and self-test modes.
    /// </summary>
    private static Mutex? _instanceMutex;
    private EventWaitHandle? _showEvent;

    public static bool SelfTest { get; private set; }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        DispatcherUnhandledException += OnUiException;
        AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
            Log.Error("Unhandled (domain)", ev.ExceptionObject as Exception);
        // The exception is marked observed once it has been logged.
        TaskScheduler.UnobservedTaskException += (_, ev) => { Log.Error("Unobserved task", ev.Exception); ev.SetObserved(); };

        // Standalone editor mode
        var eIdx = Array.IndexOf(e.Args, "--edit");
        // Editor mode needs a file path right after `--edit` that exists; otherwise startup falls
        // through to the normal path with the arguments unchanged.
        if (eIdx >= 0 && eIdx + 1 < e.Args.Length && File.Exists(e.Args[eIdx + 1]))
        {
            base.OnStartup(e);
            // No mutex is taken here, so an editor can open beside a running instance, and closing
            // its window ends this process.
            ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose;
            Log.Info("Editor only: " + e.Args[eIdx + 1]);
            new ScreenshotEditorWindow(Path.GetFullPath(e.Args[eIdx + 1])).Show();
            return;
        }

        // Single instance — unless running a self-test, which should run even over a live instance.
        SelfTest = e.Args.Contains("--selftest");
        // The main window can hide to the tray, so the process only ends through an explicit
        // Shutdown call.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        // A portable update starts this copy with the path of the copy it replaces.
        var uIdx = Array.IndexOf(e.Args, "--updated-from");
        var oldExe = uIdx >= 0 && uIdx + 1 < e.Args.Length ? e.Args[uIdx + 1] : null;

        if (!SelfTest)
        {
            // Initial ownership is granted only when createdNew is true; otherwise this copy must
            // wait to own it. An AbandonedMutexException still means the wait acquired the mutex.
            _instanceMutex = new Mutex(true, MutexName, out var createdNew);
            // After an update the old copy is still exiting: wait for it to let go of the mutex
            // instead of handing over to it.
            if (!createdNew && oldExe != null)
                try { createdNew = _instanceMutex.WaitOne(TimeSpan.FromSeconds(10)); }
                catch (AbandonedMutexException) { createdNew = true; }
            if (!createdNew)
            {
                // Setting the event wakes the running instance's ShowSignal thread; any failure to
                // open it is ignored and this copy quits regardless.
                try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { /* ignore */ }
                Shutdown();
                return;
            }
        }

        base.OnStartup(e);
        Log.Info($"Startup v{typeof(App).Assembly.GetName().Version} args=[{string.Join(" ", e.Args)}]");

        if (SelfTest)
        {
            _ = FenneNex.Diagnostics.SelfTestRunner.RunAsync(e.Args);
            return;
        }

        // Runs on the thread pool so startup does not wait for it.
        if (oldExe != null) Task.Run(() => InstallService.TidyAfterUpdate(oldExe));

        var main = new MainWindow();
        MainWindow = main;
        // With `--tray` the window is created but stays hidden until the tray or a second launch
        // shows it.
        if (!e.Args.Contains("--tray"))
            main.Show();

        // Auto-reset, so each Set from a second launch releases exactly one wait and produces one
        // ShowFromTray. The thread is a background thread so it does not keep the process alive,
        // and BeginInvoke is needed because the window can only be touched on the UI thread.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        new Thread(() =>
        {
            while (_showEvent.WaitOne())
                Dispatcher.BeginInvoke(new Action(main.ShowFromTray));
        }) { IsBackground = true, Name = "ShowSignal" }.Start();
    }

    private void OnUiException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Unhandled UI exception", e.Exception);
        // In self-test the exception is left unhandled rather than hidden behind a dialog.
        if (SelfTest) return;
        e.Handled = true;
        System.Windows.MessageBox.Show(
            "Something went wrong:\n\n" + e.Exception.Message + "\n\nDetails were written to:\n" + Log.FilePath,
            "Pelrivia Screen Recorder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        Log.Info($"Exit code={e.ApplicationExitCode}");
        // ReleaseMutex throws when this thread does not own the mutex, for example in a copy that
        // lost the race and is shutting down, so failures are ignored.
        try { _instanceMutex?.ReleaseMutex(); } catch { /* ignore */ }
        base.OnExit(e);
    }
}
