/*
 * Private model types used by the beta-reading view model: records for comparison groups,
 * timelines, group rows and feedback buckets; a case-insensitive comparer for scene/target key
 * pairs; and a mutable builder for the comment tree. Callers fill each builder's Children, Groups
 * and Questions, then call Build on the root, which recurses and drops empty branches.
 */
using Avalonia.Threading;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Workspace.Items.Scenes;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Shell;
using System.ComponentModel;
using System.Windows.Input;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    private sealed record CompareGroupModel(Guid GroupId, string Label, int ResponseCount);
    private sealed record CompareTimelineModel(Guid StoryRouteId, string Label, int ResponseCount);

    /// <summary>
    /// Pairs match when both strings are equal ignoring case, so ("S1","Key") and ("s1","KEY")
    /// count as one entry. The hash uses the same case-insensitive hashing so that equal pairs
    /// always hash alike.
    /// </summary>
    private sealed class OrphanLabelEqualityComparer : IEqualityComparer<(string SceneId, string TargetKey)>
    {
        public bool Equals((string SceneId, string TargetKey) left, (string SceneId, string TargetKey) right) =>
            string.Equals(left.SceneId, right.SceneId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(left.TargetKey, right.TargetKey, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string SceneId, string TargetKey) value) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(value.SceneId), StringComparer.OrdinalIgnoreCase.GetHashCode(value.TargetKey));
    }

    private sealed record GroupRowModel(Guid? GroupId, string Name, string Description, BetaFeedbackGroupTally Tally)
    {
        /// <summary>
        /// A null GroupId is the aggregate row and gets the fixed key "all-feedback". Real groups
        /// use the hyphenated "D" Guid form, which cannot collide with that literal.
        /// </summary>
        public string RowKey => GroupId?.ToString("D") ?? "all-feedback";
    }

    private sealed partial record FeedbackBucket(
        string Title,
        IReadOnlyList<SceneData> Scenes,
        IReadOnlyList<BetaFeedbackEntry> Entries,
        IReadOnlyList<BetaFeedbackEntry> AggregateEntries,
        IReadOnlyList<BetaFeedbackEntry> AllEntries,
        Guid? FolderTargetId,
        Guid TargetId,
        BetaFeedbackTargetDescriptor Target)
    {
        public string DisplayLabel => FormatTargetLabel(Target);
        public string AxisLabel => Target.Title;
    }

    private sealed record CommentNodeBuilder(
        string NodeKey,
        string Title,
        string PositionText,
        ICommand? OpenCommand = null,
        BetaCommentNodeKind Kind = BetaCommentNodeKind.Folder,
        string LevelName = "",
        IReadOnlyList<IIdentifiedPickerEntity>? RetargetChoices = null,
        ICommand? RetargetCommand = null)
    {
        /// <summary>
        /// These lists are filled after construction and are read only when Build runs.
        /// </summary>
        public List<CommentNodeBuilder> Children { get; } = [];
        public List<BetaCommentGroupVm> Groups { get; } = [];
        public List<BetaQuestionCardVm> Questions { get; } = [];

        public BetaCommentNodeVm? Build()
        {
            // Children are built depth-first, and OfType drops the null results from empty
            // subtrees.
            var children = Children.Select(child => child.Build()).OfType<BetaCommentNodeVm>().ToList();
            // A node with no surviving children, groups or questions yields null, so its parent
            // omits it. A folder whose scenes have no feedback therefore disappears entirely.
            if (children.Count == 0 && Groups.Count == 0 && Questions.Count == 0)
                return null;

            return new BetaCommentNodeVm(NodeKey, Title, PositionText, children, Groups, Kind, OpenCommand, Questions, LevelName, RetargetChoices, RetargetCommand);
        }
    }
}
