using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;

namespace Elvoro.AvaloniaUI.Shell.Files;

/// <summary>
/// The built-in sample projects that can be opened from the landing screen.
/// </summary>
public static class SampleProjectCatalog
{
    public const string GreatGatsbyId = "great-gatsby";
    public const string AnalyticsShowcaseId = "analytics-showcase";
    public const string ClauseTimelineId = "clause-timeline";

    public static IReadOnlyList<SampleProjectDescriptor> Samples { get; } = Array.Empty<SampleProjectDescriptor>();

    /// <summary>
    /// The sample list is empty, so this is currently false and the display name below is empty.
    /// </summary>
    public static bool IsAvailable => Samples.Count > 0;
    public static string LandingSampleDisplayName => Samples.Count > 0 ? Samples[0].DisplayName : string.Empty;
}

/// <summary>
/// A sample project that can be opened from the landing screen. Factory builds
/// the project; MaterializeMedia (optional) supplies bundled media to the opened
/// sample.
/// </summary>
public sealed record SampleProjectDescriptor(
    string Id,
    string DisplayName,
    string Description,
    Func<IMutationEvents, ProjectManager> Factory,
    Action<ProjectManager, string>? MaterializeMedia = null);
