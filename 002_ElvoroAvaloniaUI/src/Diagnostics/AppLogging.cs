using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Elvoro.AvaloniaUI.Diagnostics;

/// <summary>
/// Single home for Elvoro's local diagnostics pipeline: rolling log files,
/// crash reports, and the small recent-log buffer that crash reports embed.
/// The log pipeline (Serilog file sink + in-memory ring buffer) is wired in
/// Program.Main before the application starts, so crashes thrown anywhere
/// later — including dispatcher callbacks on the UI thread — are captured.
/// </summary>
public static class AppLogging
{
    /// <summary>
    /// Guards only the first build of the pipeline; reads outside the lock are tolerated because a
    /// second caller either sees the factory or waits here and returns at the re-check.
    /// </summary>
    private static readonly object InitGate = new();
    private static ILoggerFactory? _factory;

    /// <summary>
    /// The in-memory ring buffer of recent events that crash reports embed.
    /// Receives every event that passes the pipeline's minimum level.
    /// </summary>
    public static RingBufferSink RecentLog { get; } = new(capacity: RecentLogCapacity);

    /// <summary>Capacity of <see cref="RecentLog"/>.</summary>
    public const int RecentLogCapacity = 200;

    /// <summary>Retained rolling-log count.</summary>
    public const int RetainedFileCountLimit = 7;
    /// <summary>Max size before a rollover.</summary>
    public const long FileSizeLimitBytes = 10 * 1024 * 1024;
    /// <summary>
    /// File-name template handed to Serilog's sink. Must stay in sync with the
    /// <c>elvoro-*.log</c> glob in <c>BugReportFileCollector</c>.
    /// </summary>
    public const string LogFileNameTemplate = "elvoro-.log";
    /// <summary>
    /// SafeException is not a Serilog built-in; it renders empty unless some enricher or log
    /// context supplies that property.
    /// </summary>
    internal const string FileOutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{SafeException:l}";

    /// <summary>Root data directory for all Elvoro local data.</summary>
    public static string RootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Elvoro");

    /// <summary>
    /// Log and crash directories sit side by side under the root, and the bug-report collector
    /// scans both.
    /// </summary>
    public static string LogDirectory => Path.Combine(RootDirectory, "logs");
    public static string CrashDirectory => Path.Combine(RootDirectory, "crashes");
    public static bool IsInitialized => _factory != null;

    /// <summary>
    /// Explicit, idempotent initializer called from <c>Program.Main</c> before
    /// the application starts, so any later code can resolve
    /// <see cref="ILoggerFactory"/>.
    /// </summary>
    public static void Initialize()
    {
        // Fast path with no lock once initialized; repeated calls are cheap no-ops.
        if (_factory is not null)
        {
            return;
        }

        lock (InitGate)
        {
            // Re-check under the lock so two threads racing past the first check build only one
            // logger and one factory.
            if (_factory is not null)
            {
                return;
            }

            // Events below Information never reach either the rolling files or the recent-log
            // buffer.
            const LogEventLevel minimum = LogEventLevel.Information;

            var logger = BuildLogger(LogDirectory, minimum);
            // Set as the global Serilog logger too, so Log.CloseAndFlush in Shutdown closes this
            // same pipeline.
            Log.Logger = logger;
            // dispose: true hands logger ownership to the factory; disposing the factory also
            // disposes the sinks.
            _factory = new SerilogLoggerFactory(logger, dispose: true);
        }
    }

    /// <summary>
    /// Builds the Serilog logger: rolling file sink + recent-log ring buffer.
    /// Degrades to ring-buffer-only if the log directory can't be created or
    /// the rolling file sink can't open at startup, so a bad filesystem never
    /// blocks app launch (consistent with the crash-handler posture).
    /// </summary>
    internal static Logger BuildLogger(string logDirectory, LogEventLevel minimum)
    {
        try
        {
            // Throws on an unusable path, which drops into the catch and the ring-buffer-only
            // configuration.
            Directory.CreateDirectory(logDirectory);

            // With rollOnFileSizeLimit, a day that passes 10 MiB continues in further numbered
            // files for that day; at most 7 files are kept in total, so heavy logging can push out
            // files from earlier days.
            return BaseConfiguration(minimum)
                .WriteTo.File(
                    Path.Combine(logDirectory, LogFileNameTemplate),
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    fileSizeLimitBytes: FileSizeLimitBytes,
                    retainedFileCountLimit: RetainedFileCountLimit,
                    outputTemplate: FileOutputTemplate)
                .WriteTo.Sink(RecentLog)
                .CreateLogger();
        }
        catch
        {
            // Rolling file sink unavailable — still capture recent lines in
            // memory so unexpected failures produce a useful preview in the
            // crash notice/report even when durable rolling logs cannot start.
            return BaseConfiguration(minimum)
                .WriteTo.Sink(RecentLog)
                .CreateLogger();
        }
    }

    /// <summary>
    /// Shared by both the file and fallback paths so the enrichment stays identical whether or not
    /// the file sink opens.
    /// </summary>
    private static LoggerConfiguration BaseConfiguration(LogEventLevel minimum) =>
        new LoggerConfiguration()
            .MinimumLevel.Is(minimum)
            .Enrich.FromLogContext()
            .Enrich.With(new ExceptionTypeChainEnricher());

    /// <summary>
    /// The app-wide <see cref="ILoggerFactory"/>. Throws if
    /// <see cref="Initialize"/> has not run (Program.Main calls it first) —
    /// the property intentionally creates nothing implicitly.
    /// </summary>
    public static ILoggerFactory Factory =>
        _factory ?? throw new InvalidOperationException(
            "AppLogging.Initialize() must be called (in Program.Main) before requesting a logger.");

    /// <summary>A typed <see cref="ILogger{TCategoryName}"/> from <see cref="Factory"/>.</summary>
    public static ILogger<T> CreateLogger<T>() => Factory.CreateLogger<T>();

    /// <summary>
    /// Like <see cref="CreateLogger{T}"/>, but never throws — returns a no-op
    /// logger if the pipeline isn't initialized yet. For code paths (e.g.
    /// <see cref="CrashHandler"/>'s handlers) that may legitimately run before
    /// <c>Program.Main</c> wiring completes, where a missing logger is a
    /// degraded experience (no log line) rather than a real error.
    /// </summary>
    public static ILogger<T> CreateLoggerSafe<T>() =>
        _factory is null ? NullLogger<T>.Instance : _factory.CreateLogger<T>();

    /// <summary>Like <see cref="CreateLogger{T}"/>, named for a non-generic category string.</summary>
    public static ILogger CreateLogger(string category) => Factory.CreateLogger(category);

    /// <summary>Like <see cref="CreateLoggerSafe{T}"/>, named for a non-generic category string.</summary>
    public static ILogger CreateLoggerSafe(string category) =>
        _factory is null ? NullLogger.Instance : Factory.CreateLogger(category);

    /// <summary>Hashes a project path before logging — raw paths embed
    /// usernames and are unnecessary for correlation.</summary>
    public static string HashPath(string? path)
    {
        // Null, empty and whitespace-only paths all map to the same "(none)" marker instead of a
        // hash.
        if (string.IsNullOrWhiteSpace(path))
        {
            return "(none)";
        }

        // Normalizing trailing separators and case makes "C:\Proj\" and "c:\proj" hash alike, so
        // one project correlates across log lines.
        var normalized = path.Trim().TrimEnd('/', '\\')
            .ToLowerInvariant();
        // Only the first 8 of the 32 SHA-256 bytes are kept, giving a 16-character lowercase hex
        // string; enough for correlation, not collision-proof.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(bytes, 0, 8).ToLowerInvariant();
    }

    /// <summary>
    /// Flushes and closes the Serilog pipeline so the rolling sink's buffered
    /// lines are handed off to the OS.
    /// </summary>
    public static void Shutdown()
    {
        // Runs on orderly shutdown and from crash handling before Environment.Exit.
        Log.CloseAndFlush();
    }
}
