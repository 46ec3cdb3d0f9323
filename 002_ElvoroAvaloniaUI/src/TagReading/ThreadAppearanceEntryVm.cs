using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.TagReading;

/// <summary>
/// One entry in the Tags window's "appearance of &lt;thread&gt;" read: the scene, its title, and — where
/// the thread is tied to one or more beats of that scene — those beats, in crawl order. Pure presentation
/// data for the thread's quiet hand on that scene's source strand; the source strand is resolved by the
/// Tags window on activation (the host frame lands on it) and is never stored on the entry.
/// </summary>
public sealed record ThreadAppearanceEntryVm(
    int SceneIndex,
    string SceneTitle,
    IReadOnlyList<string> BeatTitles,
    IReadOnlyList<string> RoleLabels,
    SceneId SceneId)
{
    /// <summary>The roles this thread plays in this scene (e.g. "POV", "plot"), joined; the row's subtitle.</summary>
    public string RoleSummary => RoleLabels.Count > 0 ? string.Join(", ", RoleLabels.Distinct()) : "mention";

    /// <summary>"1 beat" / "N beats" — how specifically this scene is tied to the thread.</summary>
    public string BeatSummary => BeatTitles.Count == 1 ? "1 beat" : $"{BeatTitles.Count} beats";
}
