/*
 * Keeps one running instance per user session with a named mutex, and relays requests between
 * processes through two named auto-reset events. A second launch signals the show event and shuts
 * down. The owning instance creates the main window and starts a background thread that waits on
 * both events, then queues a show or an exit on the UI dispatcher. Unhandled exceptions from the
 * UI, the AppDomain and unobserved tasks are logged. UI exceptions are marked handled and either
 * abort startup or show one warning.
 */
using System;
using System.Threading;
using System.Windows;
using App.Security;
using PiHeadTracker.Core;

namespace PiHeadTracker;

public partial class App : Application
{
    private const string InstanceMutexName = "PiHeadTracker.SingleInstance";
    private const string ShowEventName = "PiHeadTracker.ShowWindow";
    private const string ExitEventName = "PiHeadTracker.Exit";

    /// <summary>
    /// A relaunched process passes this flag so it waits up to 15 seconds for the previous owner to
    /// release the mutex instead of giving up at once.
    /// </summary>
    public const string RestartArgument = "--restart";

    private Mutex? _instanceMutex;
    private EventWaitHandle? _showEvent;
    private EventWaitHandle? _exitEvent;
    /// <summary>
    /// Set after the first post-startup UI exception, so the warning box appears at most once per
    /// run.
    /// </summary>
    private bool _crashShown;
    /// <summary>
    /// Set only at the very end of OnStartup; until then a UI exception counts as a failed start
    /// and exits with code 1.
    /// </summary>
    private bool _started;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnUiException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => ErrorLog.LogException("AppDomain", args.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            ErrorLog.LogException("Task", args.Exception);
            // Marking the exception observed stops the scheduler from escalating it after it has
            // been logged.
            args.SetObserved();
        };

        // --restart: the previous instance asked for a relaunch.
        var restarted = e.Args.Contains("--restart", StringComparer.OrdinalIgnoreCase);

        _instanceMutex = new Mutex(false, InstanceMutexName);
        bool owns;
        try
        {
            // With a zero timeout on a normal launch, an instance that is already running is
            // detected immediately.
            owns = _instanceMutex.WaitOne(restarted ? 15000 : 0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still passes ownership to this thread, so a previous instance
            // that crashed doesn't block startup.
            owns = true;
        }

        // Created before the ownership check because a losing process needs the shared named event
        // to signal the owner.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);

        if (!owns)
        {
            // Wakes the owner's listener thread so it shows its window; this process then quits
            // without creating one.
            _showEvent.Set();
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        var settings = AppSettings.Load();
        Localizer.Initialize(settings.Language);
        ErrorLog.LogInfo($"started {VersionInfo.GetVersionString()} on Windows {Environment.OSVersion.Version} [{Localizer.Culture.Name}]");

        var startHidden = e.Args.Contains("--hidden", StringComparer.OrdinalIgnoreCase);

        var window = new MainWindow();
        MainWindow = window;
        if (startHidden) window.StartHidden(); else window.Show();

        _exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName);
        // Index 0 is show and index 1 is exit; the WaitAny result below relies on this order.
        var handles = new WaitHandle[] { _showEvent, _exitEvent };
        var thread = new Thread(() =>
        {
            while (true)
            {
                var signalled = WaitHandle.WaitAny(handles);
                if (signalled != 0) break; // exit requested
                // Auto-reset events clear when WaitAny returns, so each Set from another process
                // shows the window once.
                Dispatcher.BeginInvoke(new Action(window.ShowFromTray));
            }
            Dispatcher.BeginInvoke(new Action(window.ExitApp));
        }) { IsBackground = true, Name = "cross-process" };
        thread.Start();
        _started = true;
    }

    private void OnUiException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        ErrorLog.LogException("UI", e.Exception);
        // Handled keeps the dispatcher running instead of letting the process terminate.
        e.Handled = true;

        if (!_started)
        {
            System.Windows.MessageBox.Show(
                Localizer.Translate("Pi Head Tracker could not start.") + "\n\n" + e.Exception.Message,
                "PiHeadTracker", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // Don't spam — subsequent ticks usually throw the same thing again.
        if (_crashShown) return;
        _crashShown = true;
        System.Windows.MessageBox.Show(
            Localizer.Translate("Something went wrong. Pi Head Tracker keeps running; the details are in the log."),
            "PiHeadTracker", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        (MainWindow as MainWindow)?.ExitApp();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ErrorLog.LogInfo("exiting");
        // The empty catch absorbs the exception ReleaseMutex throws when the calling thread does
        // not own the mutex.
        try { _instanceMutex?.ReleaseMutex(); } catch { }
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
