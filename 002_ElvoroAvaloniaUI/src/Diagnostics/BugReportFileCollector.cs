using System.Text;

using Elvoro.License.Contracts.Wire;

namespace Elvoro.AvaloniaUI.Diagnostics;

/// <summary>
/// Picks recent diagnostic-log and crash-report files out of Elvoro's
/// diagnostics directories for inclusion in a bug report, and reads each
/// one's text, subject to per-file and aggregate size caps.
/// </summary>
/// <remarks>
/// Policy:
/// <list type="bullet">
///   <item><description>Only files modified in the last 10 minutes before the report.</description></item>
///   <item><description>Up to 16 files total, taken in order of last write time.</description></item>
///   <item><description>A per-file cap of 2 097 152 raw UTF-8 bytes and a cumulative cap of
///     8 388 608 raw UTF-8 bytes. Files that don't fit whole are skipped rather than truncated.</description></item>
///   <item><description>Files containing a NUL byte or malformed UTF-8 are skipped.</description></item>
/// </list>
/// A missing, unreadable or locked file is simply skipped.
/// </remarks>
internal static class BugReportFileCollector
{
    /// <summary>
    /// Applied after ordering by write time, so with more than 16 candidates the oldest 16 in the
    /// window are read and newer ones are dropped.
    /// </summary>
    private const int MaxFileCount = 16;
    /// <summary>
    /// 2 MiB; compared against raw on-disk bytes, not decoded characters.
    /// </summary>
    private const int MaxFileBytes = 2 * 1024 * 1024;
    /// <summary>
    /// 8 MiB total; with the per-file cap this allows at least four maximum-size files.
    /// </summary>
    private const int MaxAggregateBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Strict UTF-8 (no BOM on output, throwing fallback) for content
    /// validation — malformed bytes throw <see cref="DecoderFallbackException"/>,
    /// which <see cref="TryReadText"/> catches and skips.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static IReadOnlyList<BugReportTextFile> Collect(DateTimeOffset reportedUtc, string logDirectory, string crashDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(crashDirectory);

        // Window is 10 minutes before the report time; AddCandidates also rejects files stamped
        // after the current clock.
        var windowStartUtc = reportedUtc.UtcDateTime - TimeSpan.FromMinutes(10);
        var candidates = new List<(string path, DateTime lastWriteUtc)>();

        // Pattern matches the file names produced from LogFileNameTemplate with Serilog's inserted
        // date and sequence suffix.
        AddCandidates(candidates, logDirectory, "elvoro-*.log", windowStartUtc);
        AddCandidates(candidates, crashDirectory, "crash-*.txt", windowStartUtc);

        // Capacity hint only; the list may end up shorter because files fail reading or caps.
        var files = new List<BugReportTextFile>(Math.Min(candidates.Count, MaxFileCount));
        var aggregateBytes = 0;
        foreach (var candidate in candidates
            .OrderBy(candidate => candidate.lastWriteUtc)
            .Take(MaxFileCount))
        {
            // Written as "aggregate > limit - count" rather than "aggregate + count > limit" to
            // avoid int overflow; a file that doesn't fit is skipped but later smaller files may
            // still be added.
            if (!TryReadText(candidate.path, out var content, out var byteCount)
                || byteCount > MaxFileBytes
                || aggregateBytes > MaxAggregateBytes - byteCount)
            {
                continue;
            }

            // Only the bare file name is sent, never the directory, which would include the user's
            // profile path.
            files.Add(new BugReportTextFile(Path.GetFileName(candidate.path), content));
            aggregateBytes += byteCount;
        }

        return files;
    }

    /// <summary>
    /// Scans a diagnostics directory for candidate files written inside the
    /// report window, recording each one's last-write time for the selection
    /// ordering.
    /// </summary>
    private static void AddCandidates(ICollection<(string path, DateTime lastWriteUtc)> candidates, string directory, string pattern, DateTime cutoffUtc)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            foreach (var candidatePath in Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly))
            {
                var fileName = Path.GetFileName(candidatePath);
                // Skips entries whose name comes out blank; the second comparison is of the same
                // expression and always equal.
                if (string.IsNullOrWhiteSpace(fileName) || !string.Equals(fileName, Path.GetFileName(candidatePath), StringComparison.Ordinal))
                {
                    continue;
                }

                var lastWriteUtc = File.GetLastWriteTimeUtc(candidatePath);
                // Future-dated files are excluded, so a skewed file clock cannot bypass the time
                // window.
                if (lastWriteUtc < cutoffUtc || lastWriteUtc > DateTime.UtcNow)
                {
                    continue;
                }

                candidates.Add((candidatePath, lastWriteUtc));
            }
        }
        catch (IOException)
        {
            // Directory vanished or is momentarily locked — skip, report goes out without log attachments rather than failing entirely.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reads a file's bytes as strict UTF-8 text, returning the raw byte length
    /// read from disk together with the decoded content. Rejects (returns
    /// <c>false</c>, skip-without-throw): files over the per-file cap, any NUL
    /// byte, malformed UTF-8 (<c>DecoderFallbackException</c>), and any
    /// IO/access error.
    /// </summary>
    private static bool TryReadText(string path, out string content, out int byteCount)
    {
        content = string.Empty;
        byteCount = 0;

        try
        {
            // Reads the whole file even when it will be rejected for size; a file still being
            // written by the log sink may be locked and throw IOException.
            var bytes = File.ReadAllBytes(path);
            // Size is checked again here so oversized files are rejected before decoding; NUL
            // bytes mark binary content.
            if (bytes.Length > MaxFileBytes
                || bytes.AsSpan().Contains((byte)0))
            {
                return false;
            }

            // Throws DecoderFallbackException on malformed bytes; a UTF-8 BOM at the start would
            // be decoded into the content.
            content = StrictUtf8.GetString(bytes);
            byteCount = bytes.Length;
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }
}
