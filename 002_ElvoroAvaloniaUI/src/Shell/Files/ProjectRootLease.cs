using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Elvoro.AvaloniaUI.Shell.Files;

/// <summary>
/// Per-project lease that holds an open handle on a lock file inside a reserved
/// control directory at the canonical project root, and records which root it owns.
///
/// <para>Only the canonical root is recorded, so relative or trailing-separator
/// spellings of the same directory map to one owner. The lock file is intentionally
/// left in place on release: the open handle is what carries the exclusion, not the
/// file's existence.</para>
///
/// <para>Each acquisition opens its own handle, even from the same process; an
/// existing handle is never reused or reference counted.
/// Dispose releases only this instance's OS handle.</para>
/// </summary>
internal sealed class ProjectRootLease : IDisposable
{
    /// <summary>
    /// Attempt count and delay are pinned by policy tests; changing them changes how long a
    /// contended open waits.
    /// </summary>
    internal const int AcquisitionAttemptCount = 4;
    internal static readonly TimeSpan AcquisitionRetryDelay = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Keyed by a per-instance id, not by root, so two leases on one root from this process both
    /// show up in the count.
    /// </summary>
    private static readonly ConcurrentDictionary<long, string> ActiveLeases = new();
    private static long _nextLeaseId;

    private const string ControlDirectoryName = ".elvoro";
    private const string LockFileName = "lock";
    private readonly FileStream _lockStream;
    private readonly long _leaseId;
    private bool _disposed;
    private readonly object _disposeSync = new();

    private ProjectRootLease(string root, FileStream lockStream)
    {
        Root = root;
        _lockStream = lockStream;
        _leaseId = Interlocked.Increment(ref _nextLeaseId);
        // Ids come from a process-wide increment, so a clash here is not expected.
        if (!ActiveLeases.TryAdd(_leaseId, root))
        {
            throw new InvalidOperationException(
                "Could not register project-root lease ownership.");
        }
    }

    /// <summary>Canonical absolute project root this lease pins.</summary>
    internal string Root { get; }

    /// <summary>Test-only seam after the OS handle closes and before ownership clears.</summary>
    internal Action? AfterHandleCloseBeforeReleaseForTests { private get; set; }

    internal static Task<ProjectRootLease> AcquireAsync(string root, CancellationToken cancellationToken = default)
    {
        return AcquireAsync(root, Task.Delay, FileShare.None, cancellationToken);
    }

    internal static Task<ProjectRootLease> AcquireAsync(
        string root,
        Func<TimeSpan, CancellationToken, Task> retryDelay,
        CancellationToken cancellationToken = default)
    {
        return AcquireAsync(root, retryDelay, FileShare.None, cancellationToken);
    }

    /// <summary>Acquires exclusion while permitting the caller to retire the lock file.</summary>
    internal static Task<ProjectRootLease> AcquireForRetirementAsync(
        string root,
        CancellationToken cancellationToken = default)
    {
        // FileShare.Delete lets the holder delete the lock file while keeping exclusion through
        // its open handle.
        return AcquireAsync(root, Task.Delay, FileShare.Delete, cancellationToken);
    }

    private static async Task<ProjectRootLease> AcquireAsync(
        string root,
        Func<TimeSpan, CancellationToken, Task> retryDelay,
        FileShare lockShare,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentNullException.ThrowIfNull(retryDelay);

        string canonicalRoot = CanonicalizeRoot(root);
        string controlDirectory = Path.Combine(canonicalRoot, ControlDirectoryName);
        // The control directory is created up front so OpenOrCreate below never fails on a missing
        // folder.
        Directory.CreateDirectory(controlDirectory);
        string lockPath = Path.Combine(controlDirectory, LockFileName);

        IOException? lastContention = null;
        for (int attempt = 0; attempt < AcquisitionAttemptCount; attempt++)
        {
            // Checked before every attempt, so a token cancelled during a wait stops the next try.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                FileStream lockStream = new(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    lockShare);
                return new ProjectRootLease(canonicalRoot, lockStream);
            }
            catch (IOException exception)
                when (IsLockContention(exception))
            {
                lastContention = exception;
                // No wait after the last attempt: contention there goes straight to the
                // unavailable exception.
                if (attempt >= AcquisitionAttemptCount - 1)
                {
                    break;
                }

                await retryDelay(AcquisitionRetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }

        // The loop exits only through a break after recorded contention, so lastContention is set
        // here.
        throw new ProjectLeaseUnavailableException(lastContention!);
    }

    public void Dispose()
    {
        lock (_disposeSync)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                // The handle closes before ownership clears, so the registration never disappears
                // while the file is still held.
                _lockStream.Dispose();
                AfterHandleCloseBeforeReleaseForTests?.Invoke();
            }
            finally
            {
                // Runs in finally so ownership clears even if closing the handle or the hook
                // throws.
                ActiveLeases.TryRemove(_leaseId, out _);
                _disposed = true;
            }
        }
    }

    internal static int ActiveLeaseCountForTests(string root)
    {
        string canonicalRoot = CanonicalizeRoot(root);
        int count = 0;
        foreach (string owned in ActiveLeases.Values)
        {
            // Compares ignoring case, so roots differing only in letter case count as one.
            if (string.Equals(owned, canonicalRoot, StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }

        return count;
    }

    private static string CanonicalizeRoot(string root)
    {
        string full = Path.GetFullPath(root);
        // Keep volume separators (``C:\``, ``/``); strip an interior trailing separator.
        string pathRoot = Path.GetPathRoot(full)!;
        // A bare volume root keeps its separator; trimming it would change which path it names.
        if (!string.Equals(full, pathRoot, StringComparison.OrdinalIgnoreCase))
        {
            return Path.TrimEndingDirectorySeparator(full);
        }

        return full;
    }

    private static bool IsLockContention(IOException exception)
    {
        int win32 = exception.HResult & 0xFFFF;
        return win32 == EWOULDBLOCK
            || win32 == ERROR_SHARING_VIOLATION
            || win32 == ERROR_LOCK_VIOLATION;
    }

    // POSIX and Win32 lock-contention codes carried in the low word of HRESULT.
    private const int EWOULDBLOCK = 11;
    private const int ERROR_SHARING_VIOLATION = 32;
    private const int ERROR_LOCK_VIOLATION = 33;
}
