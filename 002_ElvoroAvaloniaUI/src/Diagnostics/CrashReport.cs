/*
 * Builds a plain-text crash report from a CrashContext and can save it as a file. Build writes the
 * context fields first, then the exception chain with stack traces through ExceptionPrivacy, then
 * the captured log lines under fixed section headers. WriteTo calls Build and returns the path it
 * wrote.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Elvoro.AvaloniaUI.Diagnostics;

public static class CrashReport
{
    public const string ExceptionHeader = "=== EXCEPTION ===";
    public const string RecentLogHeader = "=== RECENT LOG ===";

    public static string WriteTo(string directory, CrashContext ctx)
    {
        if (directory == null) throw new ArgumentNullException(nameof(directory));
        if (ctx == null) throw new ArgumentNullException(nameof(ctx));

        // CreateDirectory does nothing when the directory already exists, so repeated crashes
        // reuse it.
        Directory.CreateDirectory(directory);
        // The name carries the time to the millisecond in invariant culture, so two reports whose
        // Timestamp matches to the millisecond share one path, and the later write replaces the
        // earlier file.
        string path = Path.Combine(directory,
            "crash-" + ctx.Timestamp.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".txt");
        File.WriteAllText(path, Build(ctx));
        return path;
    }

    public static string Build(CrashContext ctx)
    {
        if (ctx == null) throw new ArgumentNullException(nameof(ctx));

        var sb = new StringBuilder(2048);
        sb.AppendLine("ELVORO CRASH REPORT");
        sb.AppendLine("=====================");
        sb.Append("Timestamp:        ").AppendLine(ctx.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture));
        sb.Append("Source:           ").AppendLine(ctx.Source);
        sb.Append("App version:      ").AppendLine(ctx.AppVersion);
        sb.Append("OS version:       ").AppendLine(ctx.OsVersion);
        sb.Append("Project (hashed): ").AppendLine(ctx.ProjectPathHash);
        sb.Append("Emergency save:   ").AppendLine(ctx.EmergencySaveOutcome);
        sb.AppendLine();

        sb.AppendLine(ExceptionHeader);
        AppendExceptionChain(sb, ctx.Exception);
        sb.AppendLine();

        sb.AppendLine(RecentLogHeader);
        // An empty log list gets a placeholder line, so the section is never left blank.
        if (ctx.RecentLogLines.Count == 0)
        {
            sb.AppendLine("(no log lines captured)");
        }
        else
        {
            foreach (var line in ctx.RecentLogLines)
                sb.AppendLine(line);
        }

        return sb.ToString();
    }

    private static void AppendExceptionChain(StringBuilder sb, System.Exception exception)
        => ExceptionPrivacy.AppendTypeChainWithStackTraces(sb, exception);
}
