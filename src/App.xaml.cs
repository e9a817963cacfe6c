using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CalriNor.Services;

namespace CalriNor;

public partial class App : Application
{
    // Uptime counter, reset on every fresh start.
    static readonly Stopwatch Uptime = Stopwatch.StartNew();

    // Single instance: a second launch signals the running copy to come
    // forward and exits.
    const string MutexName = "Local\\CalriNor";
    const string ActivateEventName = "Local\\CalriNor.Activate";
    static Mutex? _instanceMutex;
    static EventWaitHandle? _activateEvent;

    public static bool LaunchedByAutoStart { get; private set; }
    public static bool Recovered { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LaunchedByAutoStart = e.Args.Contains("--autostart");
        Recovered = e.Args.Contains("--recovered");
        // Stop Windows from popping up its own error dialogs.
        SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX | SEM_NOOPENFILEERRORBOX);
        DiagLog.Init();

        // Crash handlers are installed only after the claim succeeds, so a duplicate launch that
        // exits never relaunches anything.
        if (!ClaimSingleInstance())
        {
            try
            {
                // Throws when the owner has no activation event, for example when it started
                // through the mutex-failure path. The duplicate exits either way.
                using var evt = EventWaitHandle.OpenExisting(ActivateEventName);
                evt.Set();
            } catch { }
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            // Marking the exception handled keeps WPF from running its own teardown.
            // CrashAndRelaunch ends the process itself.
            args.Handled = true;
            CrashAndRelaunch(args.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            CrashAndRelaunch(args.ExceptionObject as Exception ?? new Exception("Unknown fatal error"));
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // Log faulted tasks but never tear the whole player down over
            // one of them.
            args.SetObserved();
            DiagLog.Log($"Unobserved task exception: {args.Exception}");
        };

        if (Recovered) DiagLog.Log("Relaunched after a crash");

        MainWindow window = new();
        MainWindow = window;
        window.Show();
        window.Activate();
        ListenForActivation(window);
    }

    /// <summary>Claims the single-instance mutex. Returns false when another
    /// player already holds it.</summary>
    private bool ClaimSingleInstance()
    {
        try
        {
            _instanceMutex = new Mutex(true, MutexName, out bool createdNew);
            if (createdNew)
            {
                // Only the owner creates the event. AutoReset wakes the listener once per Set, so
                // each duplicate launch brings the window forward once.
                _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            DiagLog.Log($"Single-instance mutex unavailable: {ex.Message}");
            return true; // can't coordinate: run rather than silently not run
        }
    }

    private void ListenForActivation(MainWindow window)
    {
        if (_activateEvent == null) return;
        var thread = new Thread(() =>
        {
            try
            {
                // Blocks a background thread and marshals each wake-up to the UI thread. A wait on
                // a disposed handle throws, and the catch ends the loop.
                while (_activateEvent.WaitOne())
                    Dispatcher.BeginInvoke(new Action(window.ActivateFromSecondInstance));
            } catch { }
        })
        { IsBackground = true, Name = "TalviviaActivationListener" };
        thread.Start();
    }

    /// <summary>Fatal path: relaunch the player, loop-guarded so a recovered
    /// copy that crashes again soon after start isn't relaunched, then exit.</summary>
    private void CrashAndRelaunch(Exception exception)
    {
        try { DiagLog.Log($"FATAL: {exception}"); } catch { }
        // Relaunch unless this copy is itself a recovered relaunch that crashed within 60 seconds
        // of start. Uptime restarts in each process, so the guard covers only the first minute
        // after a recovery.
        if (!(Recovered && Uptime.Elapsed < TimeSpan.FromSeconds(60)))
        {
            // Released before the new process starts so that its own mutex claim gets createdNew
            // and it isn't shut down as a duplicate.
            ReleaseSingleInstance();
            try
            {
                // Passing --recovered arms the crash-loop guard in the relaunched copy.
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--autostart --recovered")
                { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                // Don't let a relaunch failure mask the original crash we're
                // actually exiting for: log it and still exit.
                try { DiagLog.Log("Relaunch after crash failed: " + ex.Message); } catch { }
            }
        }
        else
        {
            try { DiagLog.Log("Crash loop detected; not relaunching"); } catch { }
        }
        Environment.Exit(1);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _instanceMutex?.Dispose();
        _activateEvent?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Releases the single-instance claim so a relaunched process
    /// isn't taken for a duplicate and shut down.</summary>
    public static void ReleaseSingleInstance()
    {
        // Each step is guarded separately so one failure doesn't skip the rest. Nulling the fields
        // makes the later disposal in OnExit a no-op.
        try { _instanceMutex?.ReleaseMutex(); } catch { }
        try { _instanceMutex?.Dispose(); } catch { }
        try { _activateEvent?.Dispose(); } catch { }
        _instanceMutex = null;
        _activateEvent = null;
    }

    private const uint SEM_FAILCRITICALERRORS = 0x0001;
    private const uint SEM_NOGPFAULTERRORBOX = 0x0002;
    private const uint SEM_NOOPENFILEERRORBOX = 0x8000;

    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint uMode);
}
