/*
 * Tests what AcquireAsync does when a second lease is requested for a root this process already
 * holds; both tests skip Windows. One test injects a delay function to count the retry waits and
 * check the final ProjectLeaseUnavailableException. The other lets the real Task.Delay run so that
 * cancellation can land during a wait. Each test works in its own GUID-named temp directory, which
 * is deleted in finally.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Elvoro.AvaloniaUI.Shell.Files;
using Xunit;

namespace Elvoro.AvaloniaUI.Tests.Projects;

public sealed class ProjectRootLeaseContentionTests
{
    [OSFact(SkipsWindows = true)]
    public async Task LeaseContention_RetriesBoundedly_ThenMapsToUnavailableWithoutLeakingLease()
    {
        string root = Path.Combine(Path.GetTempPath(), $"elvoro-lease-contention-{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        // Records each delay the retry loop asks for; the injected function then waits only 1 ms
        // instead of the requested 150 ms.
        ConcurrentBag<TimeSpan> requestedDelays = new();
        try
        {
            ProjectRootLease first = await ProjectRootLease.AcquireAsync(root);
            Task<ProjectRootLease> contention = ProjectRootLease.AcquireAsync(
                root,
                (delay, cancellationToken) =>
                {
                    requestedDelays.Add(delay);
                    return Task.Delay(1, cancellationToken);
                });

            ProjectLeaseUnavailableException thrown = await Assert.ThrowsAsync<ProjectLeaseUnavailableException>(() => contention);

            // Four attempts with no wait after the last failure give exactly three recorded
            // delays.
            Assert.Equal(ProjectRootLease.AcquisitionAttemptCount - 1, requestedDelays.Count);
            Assert.All(requestedDelays, delay => Assert.Equal(ProjectRootLease.AcquisitionRetryDelay, delay));
            // The last contention IOException travels as the inner exception.
            Assert.IsAssignableFrom<IOException>(thrown.InnerException);
            first.Dispose();
            // Zero after releasing the holder shows that the failed attempts registered no
            // ownership.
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
    public async Task LeaseContention_WhenCanceledDuringRetry_PropagatesCancellation()
    {
        string root = Path.Combine(Path.GetTempPath(), $"elvoro-lease-cancel-{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        try
        {
            ProjectRootLease first = await ProjectRootLease.AcquireAsync(root);
            using CancellationTokenSource cancellation = new(10);
            Task<ProjectRootLease> contention = ProjectRootLease.AcquireAsync(root, cancellationToken: cancellation.Token);

            await Assert.ThrowsAsync<TaskCanceledException>(() => contention);
            first.Dispose();
        }
        finally
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, recursive: true);
            }
        }
    }
}
