using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;

using Avalonia.Threading;

using Microsoft.Extensions.Logging;

using Elvoro.AvaloniaUI.Composition;

namespace Elvoro.AvaloniaUI.Diagnostics;

/// <summary>
/// Process-wide fatal-exception handling: emergency-save orchestration (shell
/// supplies the actual flush callback via <see cref="EmergencySave"/>), a
/// structured crash report on disk, and a plain native notice so unexpected
/// failures never render as empty or frozen UI with the failure journaled to
/// the local log files.
/// </summary>
public static class CrashHandler
{
    /// <summary>
    /// Int rather than bool so Interlocked.Exchange can claim the one-shot fatal path atomically
    /// across threads.
    /// </summary>
    private static int _fatalHandled;
    /// <summary>
    /// Not atomic; only reached after _fatalHandled is claimed, so a single thread sets it.
    /// </summary>
    private static bool _emergencySaveAttempted;
    /// <summary>
    /// Cached on first use; if the first crash comes before AppLogging.Initialize, the no-op logger
    /// stays cached for the rest of the process.
    /// </summary>
    private static ILogger _log = null!;

    /// <summary>
    /// The shell supplies a delegate that performs the emergency save and
    /// returns what actually happened, as a <see cref="ProjectEmergencyFlushResult"/>:
    /// a clean save to the canonical project, a raw recovery copy written
    /// because the canonical save did not complete in time, nothing to save,
    /// an already-quarantined project, or a failed attempt. Left null when the
    /// crash happens before the shell has composed a workspace to save from —
    /// the crash report then records "no handler wired".
    /// </summary>
    public static Func<ProjectEmergencyFlushResult>? EmergencySave { get; set; }

    /// <summary>
    /// Optional provider of the current project path for the crash report,
    /// hashed before it is written anywhere. Raw paths embed usernames, so
    /// only the hash is logged/persisted (see <see cref="AppLogging.HashPath"/>).
    /// </summary>
    public static Func<string?>? ProjectPathProvider { get; set; }

    private static ILogger Log => _log ??= AppLogging.CreateLoggerSafe("Elvoro.Crash");

    /// <summary>
    /// Should be called after <see cref="AppLogging.Initialize"/> —
    /// <see cref="Log"/> resolves through <c>AppLogging.CreateLoggerSafe</c>,
    /// which returns a no-op logger if the pipeline isn't initialized yet
    /// rather than throwing; nothing is logged through <see cref="Log"/> until
    /// a crash handler actually fires.
    /// </summary>
    public static void Install()
    {
        // Runs on whatever thread threw, so this subscription never shows UI.
        System.AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    /// <summary>
    /// Subscribes to exceptions that escape callbacks on the UI-thread
    /// <see cref="Dispatcher"/>; those are handled as fatal with the UI thread
    /// still alive, so the native notice can be shown.
    /// </summary>
    public static void InstallDispatcher()
    {
        // Must be called once Dispatcher.UIThread exists; the exception is not marked handled, and
        // HandleFatal exits the process anyway.
        Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;
    }

    /// <summary>
    /// <see cref="System.AppDomain.UnhandledException"/> arrives on an arbitrary
    /// thread — never assume it's safe to touch Avalonia UI from here, so no
    /// notice is shown for this source.
    /// </summary>
    private static void OnAppDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // Non-Exception throw objects are wrapped so logging and the crash report always get an
        // Exception.
        var exception = e.ExceptionObject as Exception
            ?? new Exception($"Non-CLS exception object: {e.ExceptionObject}");

        HandleFatal(exception, source: "AppDomain.UnhandledException", uiThreadAlive: false);
    }

    private static void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        HandleFatal(e.Exception, source: "Dispatcher.UnhandledException", uiThreadAlive: true);
    }

    /// <summary>
    /// Unobserved faulted tasks are logged and recorded in a crash report,
    /// but never show a notice or end the process. Exceptions are marked
    /// observed afterwards so the runtime doesn't escalate them.
    /// </summary>
    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        HandleUnobservedTaskException(e.Exception);
        // Marked observed after logging and reporting, even when those steps fail.
        e.SetObserved();
    }

    /// <summary>
    /// Thin reusable entry for discarded infrastructure task failures that are
    /// captured explicitly at their boundary instead of leaking as runtime
    /// unobserved-task exceptions. This never aborts the process — only fatal
    /// handling does that, and this path is non-fatal recovery.
    /// </summary>
    internal static void HandleUnobservedTaskException(Exception exception)
    {
        try
        {
            // Logging is wrapped so a broken pipeline cannot turn recovered task failures into a
            // new exception.
            Log.LogError(exception, "Unobserved task exception (recovered, app continues)");
        }
        catch
        {
        }

        TryWriteCrashReport(exception,
            source: "TaskScheduler.UnobservedTaskException",
            saveOutcome: "n/a (non-fatal, app continues)");
    }

    /// <summary>
    /// One-shot fatal orchestration: emergency save → journal → crash report →
    /// native notice → terminate. Runs once regardless of which handler fired
    /// or how many times one re-enters.
    /// </summary>
    public static void HandleFatal(Exception exception, string source, bool uiThreadAlive)
    {
        // The first caller wins; later fatals from any thread or source return without saving,
        // reporting or exiting themselves.
        if (Interlocked.Exchange(ref _fatalHandled, 1) != 0)
        {
            // A second fatal (e.g., one thrown while building/showing this
            // notice) is intentionally swallowed — the process is already on
            // its way out; recursing here would only risk a deadlock.
            return;
        }

        string saveOutcome;
        try
        {
            // Save comes first, before logging and the report, so user work is flushed even if
            // later diagnostics steps hang or fail.
            saveOutcome = TryEmergencySave();
        }
        catch
        {
            saveOutcome = "FAILED (emergency-save handler threw)";
        }

        try
        {
            Log.LogCritical(exception, "FATAL from {Source}; emergency save: {Save}", source, saveOutcome);
        }
        catch
        {
        }

        // May be null on failure; the notice then falls back to the crash directory.
        var reportPath = TryWriteCrashReport(exception, source, saveOutcome);

        // Flush the Serilog pipeline (importantly its buffered rolling-file
        // state, where a crash's own log line may still sit in a buffer)
        // before Environment.Exit tears the process down — otherwise this
        // fatal's own log entry is the one most likely to be lost.
        try
        {
            // After shutdown, further logging through existing loggers goes nowhere, so nothing
            // below logs.
            AppLogging.Shutdown();
        }
        catch
        {
        }

        if (uiThreadAlive)
        {
            // Blocks until dismissed; the Windows message box has no timeout, while the mac and
            // Linux helpers wait at most 5 s.
            TryShowCrashNotice(reportPath, saveOutcome);
        }

        // 0x80004005 as a signed int is -2147467259, a failure exit code; Environment.Exit does
        // not return.
        Environment.Exit(unchecked((int)0x80004005));
    }

    private static string TryEmergencySave()
    {
        // Guard against a save handler that re-enters a crash path; combined with the one-shot
        // gate this makes at most one save attempt.
        if (_emergencySaveAttempted)
        {
            return "SKIPPED (already attempted — re-entrant crash)";
        }

        _emergencySaveAttempted = true;

        // Read once into a local so a concurrent reassignment cannot change the handler between
        // the null check and the call.
        var handler = EmergencySave;
        if (handler is null)
        {
            return "SKIPPED (no handler wired — crashed before the workspace loaded)";
        }

        try
        {
            var result = handler();
            // These strings are both persisted in the report and shown in the notice, so they must
            // not carry raw project content beyond the recovery path.
            return result.Outcome switch
            {
                ProjectEmergencyFlushOutcome.NothingToSave => "OK (nothing to save — no unsaved changes)",
                ProjectEmergencyFlushOutcome.Quarantined =>
                    "SKIPPED (project was already quarantined before the crash; last good save on disk is untouched)",
                ProjectEmergencyFlushOutcome.Saved => "OK (project flushed to disk)",
                ProjectEmergencyFlushOutcome.SavedToRecoveryCopy =>
                    $"PARTIAL (canonical save did not complete in time; a raw recovery copy was written to {result.RecoveryCopyPath ?? "an unknown path"} — your last verified save on disk is older)",
                ProjectEmergencyFlushOutcome.Failed => "FAILED (flush attempted but did not complete)",
                _ => "FAILED (unrecognized flush outcome)",
            };
        }
        catch (Exception saveException)
        {
            try
            {
                Log.LogError(saveException, "Emergency save failed during crash handling; journaling only");
            }
            catch
            {
            }

            // Don't drag the raw exception message (could contain a project
            // path) into persisted/displayed copy — type name only, consistent
            // with the rest of this handler's no-raw-paths posture.
            return "FAILED (" + saveException.GetType().Name + ")";
        }
    }

    /// <summary>
    /// Any failure yields null instead of throwing, since this runs inside fatal handling.
    /// </summary>
    private static string? TryWriteCrashReport(Exception exception, string source, string saveOutcome)
    {
        try
        {
            // Local time, unlike the UTC used for bug reports; the report carries its offset.
            var context = new CrashContext(
                Exception: exception,
                Source: source,
                Timestamp: DateTimeOffset.Now,
                AppVersion: AppVersion(),
                OsVersion: RuntimeInformation.OSDescription,
                ProjectPathHash: AppLogging.HashPath(SafeProjectPath()),
                EmergencySaveOutcome: saveOutcome,
                RecentLogLines: AppLogging.RecentLog.Snapshot());

            return CrashReport.WriteTo(AppLogging.CrashDirectory, context);
        }
        catch
        {
            return null;
        }
    }

    private static string? SafeProjectPath()
    {
        try
        {
            // The provider is shell code and may throw during a crash; the path is then treated as
            // absent and hashes to "(none)".
            return ProjectPathProvider?.Invoke();
        }
        catch
        {
            return null;
        }
    }

    private static string AppVersion()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
        return assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
    }

    private static void TryShowCrashNotice(string? reportPath, string saveOutcome)
    {
        // Without a report file, the directory is shown so the user still knows where to look.
        var location = reportPath ?? AppLogging.CrashDirectory;
        var message = $"Elvoro hit an unexpected error and needs to close.\n\nEmergency save: {saveOutcome}\n\nA diagnostic report was written to:\n{location}";

        try
        {
            if (OperatingSystem.IsWindows())
            {
                MessageBoxW(
                    IntPtr.Zero,
                    message,
                    "Elvoro crashed",
                    MB_OK | MB_ICONERROR | MB_TOPMOST);
            }
            else if (OperatingSystem.IsMacOS())
            {
                TryShowMacCrashNotice(message);
            }
            else if (OperatingSystem.IsLinux())
            {
                TryShowLinuxCrashNotice(message);
            }
            else
            {
                Console.Error.WriteLine(message);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Caps how long a helper process can hold up exit; after timeout the process keeps running
    /// while this one exits.
    /// </summary>
    private const int CrashNoticeProcessWaitTimeoutMilliseconds = 5000;

    private static void TryShowMacCrashNotice(string message)
    {
        try
        {
            // The message is embedded in an AppleScript string literal, so backslashes and quotes
            // must be escaped first.
            const string titleScript = "display alert \"Elvoro crashed\" message \"";
            const string tailScript = "\" as critical";
            var script = titleScript + EscapeForAppleScriptString(message) + tailScript;
            var startInfo = new ProcessStartInfo("osascript")
            {
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add("-e");
            startInfo.ArgumentList.Add(script);
            // ArgumentList passes the script as one argument with no shell, so message text cannot
            // split into extra arguments.
            using var process = Process.Start(startInfo);
            process?.WaitForExit(CrashNoticeProcessWaitTimeoutMilliseconds);
        }
        catch
        {
            Console.Error.WriteLine(message);
        }
    }

    /// <summary>
    /// Backslashes are escaped before quotes; doing it the other way would double the backslashes
    /// added for quotes.
    /// </summary>
    private static string EscapeForAppleScriptString(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);

    private static void TryShowLinuxCrashNotice(string message)
    {
        // zenity is tried first, then kdialog; a missing binary makes Process.Start throw and
        // moves on to the next.
        if (TryRunLinuxCrashNoticeCommand("zenity", "--error", "--title", "Elvoro crashed", "--text", message))
        {
            return;
        }

        if (TryRunLinuxCrashNoticeCommand("kdialog", "--title", "Elvoro crashed", "--error", message))
        {
            return;
        }

        Console.Error.WriteLine(message);
    }

    private static bool TryRunLinuxCrashNoticeCommand(string command, params string[] arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo(command)
            {
                UseShellExecute = false
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            process.WaitForExit(CrashNoticeProcessWaitTimeoutMilliseconds);
            // True once the tool starts, even if it exits with an error or the wait times out.
            return true;
        }
        catch
        {
            return false;
        }
    }

    private const uint MB_OK = 0x00000000;
    private const uint MB_ICONERROR = 0x00000010;
    private const uint MB_TOPMOST = 0x00040000;

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
