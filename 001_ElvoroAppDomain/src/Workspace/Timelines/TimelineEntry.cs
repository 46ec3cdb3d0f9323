using Elvoro.Core.Ids;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.AppDomain.Workspace.Managers;

namespace Elvoro.AppDomain.Workspace.Timelines;

/// <summary>A workspace timeline: which options were chosen at the forks on its path.</summary>
public sealed class TimelineEntry : IUnique
{
    /// <summary>
    /// Shown when no options were picked, so this title is the path without forks.
    /// </summary>
    public const string DefaultMainTitle = "Main";
    /// <summary>
    /// Fallback when picked options exist but every label is blank.
    /// </summary>
    public const string DefaultChoiceTitle = "Unlabeled path";

    public TimelineEntry(
        TimelineEntryId id,
        string? customTitle,
        IReadOnlyList<FocusId> pickedChoiceFocusIds)
    {
        Id = id;
        CustomTitle = customTitle;
        PickedChoiceFocusIds = pickedChoiceFocusIds;
    }

    public TimelineEntryId Id { get; }

    Guid IUnique.Id => Id.Value;

    /// <summary>The name the user gave this timeline, or <c>null</c> to show the auto-generated one.</summary>
    public string? CustomTitle { get; private set; }

    /// <summary>The chosen focus of each fork along this path, in order.</summary>
    public IReadOnlyList<FocusId> PickedChoiceFocusIds { get; }

    /// <summary>Names the timeline; a blank name clears the custom title again.</summary>
    public void Rename(string? title)
    {
        // Whitespace-only input clears the title instead of storing an empty one. Other input is
        // stored trimmed, so "  Act II " becomes "Act II".
        CustomTitle = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
    }

    /// <summary>
    /// The name a timeline shows while it has no custom title, built from the
    /// labels of its picked options: <paramref name="forkSourceByOptionId"/> maps
    /// a picked option to its fork's source focus for the lane-switch label.
    /// </summary>
    public static string AutoTitle(
        IReadOnlyList<Focus> picked,
        IReadOnlyDictionary<FocusId, FocusId> forkSourceByOptionId)
    {
        if (picked.Count == 0)
            return DefaultMainTitle;
        // Options found in the map get the label form that takes the fork source focus. Options
        // not in the map use the plain label.
        IEnumerable<string> labels = picked
            .Select(choice => forkSourceByOptionId.TryGetValue(choice.Id, out FocusId sourceId)
                ? choice.ChoiceLabel(sourceId)
                : choice.ChoiceLabel());
        // Blank labels are dropped before joining, so they never leave an empty part between
        // separators. Labels "A", "", "B" give "A / B".
        string title = string.Join(" / ", labels.Where(label => !string.IsNullOrWhiteSpace(label)));
        return string.IsNullOrWhiteSpace(title) ? DefaultChoiceTitle : title;
    }

}

/// <summary>One fork of the story thread: the focus switching away, and all options tied to it.</summary>
public sealed record TimelineForkGroup(Focus Source, IReadOnlyList<Focus> Options);
