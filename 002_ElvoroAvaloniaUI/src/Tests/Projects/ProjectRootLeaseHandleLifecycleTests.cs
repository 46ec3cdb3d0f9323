/*
 * Checks that Dispose releases the OS handle and the ownership record together. The first test
 * runs once for each inline FileShare value. It confirms that the lock file can't be opened in any
 * share mode while a lease is held, then does 20 acquire/dispose cycles, checking a count of one
 * and exclusion each time. The second test uses the test hook to observe the gap between handle
 * close and ownership removal, then reacquires at once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Elvoro.AvaloniaUI.Shell.Files;
using Xunit;

namespace Elvoro.AvaloniaUI.Tests.Projects;

public sealed class ProjectRootLeaseHandleLifecycleTests
{
    [Theory]
    [InlineData(FileShare.None)]
    [InlineData(FileShare.ReadWrite)]
    public async Task LeaseAcquisition_RepeatedAfterDispose_HasNoResidualHandleAccess(FileShare otherShare)
    {
        string root = Path.Combine(Path.GetTempPath(), $"elvoro-lease-cycle-{Guid.NewGuid():N}");
        string lockPath = Path.Combine(root, ".elvoro", "lock");
        Directory.CreateDirectory(root);
        try
        {
            ProjectRootLease first = await ProjectRootLease.AcquireAsync(root);
            // False means every share-mode attempt hit a contention error.
            Assert.False(CanOpenEveryWay(lockPath, otherShare));
            first.Dispose();
            Assert.Equal(0, ProjectRootLease.ActiveLeaseCountForTests(root));

            // The using declaration disposes each lease at the end of the iteration, so a count of
            // one each cycle proves the previous registration was removed.
            for (int cycle = 0; cycle < 20; cycle++)
            {
                using ProjectRootLease lease = await ProjectRootLease.AcquireAsync(root);
                Assert.Equal(1, ProjectRootLease.ActiveLeaseCountForTests(root));
                Assert.False(CanOpenEveryWay(lockPath, otherShare));
            }

            Assert.Equal(0, ProjectRootLease.ActiveLeaseCountForTests(root));
        }
        finally
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, recursive: true);
            }
        }
    }

    [OSFact(SkipsWindows = true)]
    public async Task LeaseAcquisition_IsReadyImmediatelyAfterHandleCloseBeforeReleaseCompletes()
    {
        string root = Path.Combine(Path.GetTempPath(), $"elvoro-lease-release-gap-{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        try
        {
            ProjectRootLease first = await ProjectRootLease.AcquireAsync(root);
            first.AfterHandleCloseBeforeReleaseForTests = () =>
            {
                // The hook runs after the stream closes but before TryRemove, so the count is
                // still 1 here. A throw would leave Dispose, though its finally still clears
                // ownership.
                if (ProjectRootLease.ActiveLeaseCountForTests(root) != 1)
                {
                    throw new InvalidOperationException("Ownership must stay registered while the handle closes.");
                }
            };

            first.Dispose();

            // Ownership is gone once Dispose returns, and the next acquire must succeed right
            // away.
            Assert.Equal(0, ProjectRootLease.ActiveLeaseCountForTests(root));
            using ProjectRootLease next = await ProjectRootLease.AcquireAsync(root);
        }
        finally
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, recursive: true);
            }
        }
    }

    /// <summary>
    /// Tries ReadWrite, Read and None in turn. It returns true on the first open that succeeds and
    /// skips contention errors; any other IOException propagates.
    /// </summary>
    private static bool CanOpenEveryWay(string lockPath, FileShare otherShare)
    {
        foreach (FileShare share in new[] { FileShare.ReadWrite, FileShare.Read, FileShare.None })
        {
            try
            {
                using FileStream stream = new(lockPath, FileMode.Open, FileAccess.ReadWrite, share);
            }
            catch (IOException exception)
                when (IsLockContention(exception))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    private static bool IsLockContention(IOException exception)
    {
        // Uses the same low-word codes as ProjectRootLease.IsLockContention: EWOULDBLOCK, sharing
        // violation and lock violation.
        int win32 = exception.HResult & 0xFFFF;
        return win32 == 11 || win32 == 32 || win32 == 33;
    }
}
