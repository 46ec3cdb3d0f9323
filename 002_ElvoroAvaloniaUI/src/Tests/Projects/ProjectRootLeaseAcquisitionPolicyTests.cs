/*
 * Pins the lease retry policy: a delay between 50 and 250 ms and exactly four attempts.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AppDomain.Project;
using Xunit;

namespace Elvoro.AvaloniaUI.Tests.Projects;

public sealed class ProjectRootLeaseAcquisitionPolicyTests
{
    [Fact]
    public void Acquisition_NonZeroAndNonPointSpinningRetryPolicy()
    {
        Assert.True(
            TimeSpan.FromMilliseconds(50) <= ProjectRootLease.AcquisitionRetryDelay
                && ProjectRootLease.AcquisitionRetryDelay <= TimeSpan.FromMilliseconds(250));
        // Four attempts mean three waits, so 3 × 150 ms = 450 ms before giving up.
        Assert.Equal(4, ProjectRootLease.AcquisitionAttemptCount);
    }
}
