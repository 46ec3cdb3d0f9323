namespace Elvoro.AvaloniaUI.Diagnostics;

/// <summary>Everything captured at the moment of a fatal crash, ready for persistence/presentation.</summary>
public sealed record CrashContext(
    Exception Exception,
    string Source,
    DateTimeOffset Timestamp,
    string AppVersion,
    string OsVersion,
    string? ProjectPathHash,
    string EmergencySaveOutcome,
    IReadOnlyList<string> RecentLogLines);
