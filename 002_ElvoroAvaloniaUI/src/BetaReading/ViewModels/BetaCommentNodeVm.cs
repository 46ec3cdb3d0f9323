/*
 * Builds one node of the beta-feedback tree: each node holds its own comment groups and question
 * cards, plus child nodes that are already built. At construction it copies its own items and
 * every descendant's items into flat subtree lists, and all counts and badge texts are summed from
 * those lists. The scope word, tooltip and count texts are worked out from the node's kind,
 * position and lists each time they are read. A picker selection is turned into a single call to
 * the retarget command, and the picker is then cleared.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed partial class BetaCommentNodeVm : ObservableObject
{
    public BetaCommentNodeVm(
        string nodeKey,
        string title,
        string positionText,
        IReadOnlyList<BetaCommentNodeVm> children,
        IReadOnlyList<BetaCommentGroupVm> groups,
        BetaCommentNodeKind kind = BetaCommentNodeKind.Folder,
        ICommand? openCommand = null,
        IReadOnlyList<BetaQuestionCardVm>? questions = null,
        string levelName = "",
        IReadOnlyList<IIdentifiedPickerEntity>? retargetChoices = null,
        ICommand? retargetCommand = null)
    {
        // A null levelName throws even though its default is an empty string. Missing retarget
        // choices become an empty list, which keeps CanRetarget false.
        LevelName = levelName ?? throw new ArgumentNullException(nameof(levelName));
        RetargetChoices = retargetChoices ?? Array.Empty<IIdentifiedPickerEntity>();
        RetargetCommand = retargetCommand;
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(positionText);
        ArgumentNullException.ThrowIfNull(children);
        ArgumentNullException.ThrowIfNull(groups);
        NodeKey = nodeKey;
        Title = title;
        PositionText = positionText;
        Children = children;
        Groups = groups;
        Questions = questions ?? Array.Empty<BetaQuestionCardVm>();
        Kind = kind;
        OpenCommand = openCommand;
        // The subtree lists are copied once with ToList from each child's own subtree list, so
        // children must be fully built first. Order is pre-order: this node's groups, then each
        // child's subtree in turn. For example, 1 own group and two children with 2 subtree groups
        // each gives 5.
        GroupsInSubtree = groups.Concat(children.SelectMany(child => child.GroupsInSubtree)).ToList();
        QuestionsInSubtree = Questions.Concat(children.SelectMany(child => child.QuestionsInSubtree)).ToList();
    }

    public BetaCommentNodeKind Kind { get; }
    public string LevelName { get; }

    /// <summary>
    /// The project's own word for this node, for empty-state copy: the level a parse placed it on,
    /// the world's word for story scopes, and a generic "folder" only where nothing was parsed.
    /// </summary>
    public string ScopeWord => Kind switch
    {
        BetaCommentNodeKind.Scene => "scene",
        BetaCommentNodeKind.Root or BetaCommentNodeKind.WholeStory => "story",
        _ => LevelName.Length > 0 ? LevelName.ToLowerInvariant() : "folder",
    };

    public bool IsFolder => Kind is BetaCommentNodeKind.Folder or BetaCommentNodeKind.OrphanFolder;
    public bool IsScene => Kind == BetaCommentNodeKind.Scene;
    public IReadOnlyList<IIdentifiedPickerEntity> RetargetChoices { get; }
    public ICommand? RetargetCommand { get; }
    /// <summary>
    /// Retargeting needs both a command and at least one choice.
    /// </summary>
    public bool CanRetarget => RetargetCommand is not null && RetargetChoices.Count > 0;

    private IIdentifiedPickerEntity? _selectedRetarget;
    /// <summary>
    /// Acts as a one-shot trigger. It stores the pick and notifies, runs the command with it, then
    /// resets to null and notifies again. The picker goes back to empty, and the same entity can be
    /// picked again later.
    /// </summary>
    public IIdentifiedPickerEntity? SelectedRetarget
    {
        get => _selectedRetarget;
        set
        {
            // Null writes are ignored, so clearing the selection never runs the command.
            if (value is null) return;
            _selectedRetarget = value;
            OnPropertyChanged();
            RetargetCommand?.Execute(value);
            _selectedRetarget = null;
            OnPropertyChanged();
        }
    }
    public string NodeKey { get; }
    public string Title { get; }
    public string PositionText { get; }
    public bool HasPositionText => PositionText.Length > 0;
    public IReadOnlyList<BetaCommentNodeVm> Children { get; }
    public IReadOnlyList<BetaCommentGroupVm> Groups { get; }
    public IReadOnlyList<BetaCommentGroupVm> GroupsInSubtree { get; }

    public IReadOnlyList<BetaQuestionCardVm> Questions { get; }
    public IReadOnlyList<BetaQuestionCardVm> QuestionsInSubtree { get; }
    public ICommand? OpenCommand { get; }
    public bool HasOpenCommand => OpenCommand is not null;

    /// <summary>
    /// True when the place this node was recorded at is no longer in the story,
    /// while its feedback was kept.
    /// </summary>
    public bool IsBrokenLink => IsOrphanTarget;

    /// <summary>
    /// True when this node is a place the story no longer answers to but which still
    /// carries feedback.
    /// </summary>
    public bool IsOrphanTarget => Kind is BetaCommentNodeKind.OrphanFolder or BetaCommentNodeKind.OrphanScene
        && Groups.Count > 0;

    /// <summary>The one line a tether node explains itself with: position and findability.</summary>
    public string Tooltip
    {
        // The checks run in order. An orphan folder with no groups is described as a captured
        // parent folder. Any node that is not a broken link shows "Title · Position", or only the
        // title when no position is set. A broken link gets the "not in the story" text, with or
        // without its position.
        get
        {
            if (Kind == BetaCommentNodeKind.OrphanFolder && Groups.Count == 0)
                return $"{Title}. Captured parent folder from the reviewed package.";
            if (!IsBrokenLink)
                return HasPositionText ? $"{Title} · {PositionText}" : Title;
            return HasPositionText
                ? $"{PositionText}. This place is not in the story any more; its feedback was kept."
                : "This place is not in the story any more. Its feedback was kept, and the file recorded no position for it.";
        }
    }

    /// <summary>
    /// Counts come from the subtree, so a folder shows the totals of everything below it.
    /// </summary>
    public int CommentCount => GroupsInSubtree.Sum(group => group.TotalCount);
    public int AnswerCount => QuestionsInSubtree.Sum(card => card.Answers.Count);
    /// <summary>
    /// For example, 3 comments and 0 answers gives only the comment text. 0 comments and 1 answer
    /// gives "1 answer". 3 comments and 2 answers joins both with " · ".
    /// </summary>
    public string CountText => AnswerCount == 0
        ? BetaFeedbackCountText.Comments(CommentCount)
        : CommentCount == 0
            ? AnswerText
            : BetaFeedbackCountText.Comments(CommentCount) + " · " + AnswerText;

    /// <summary>
    /// N0 adds group separators for the current culture, so 1200 shows as "1,200 answers".
    /// </summary>
    private string AnswerText => AnswerCount == 1 ? "1 answer" : $"{AnswerCount:N0} answers";

    /// <summary>
    /// Adds the groups' own unresolved counts to the subtree answers whose disposition is
    /// unresolved.
    /// </summary>
    public int UnresolvedCount => GroupsInSubtree.Sum(group => group.UnresolvedCount)
        + QuestionsInSubtree.Sum(card => card.Answers.Count(answer => answer.Disposition.IsUnresolved()));
    public bool HasUnresolvedCount => UnresolvedCount > 0;
    public string UnresolvedCountText => UnresolvedCount == 1 ? "1 unresolved" : $"{UnresolvedCount:N0} unresolved";
    /// <summary>
    /// The unresolved part is always included, even when it reads "0 unresolved".
    /// </summary>
    public string BadgeTooltip => CountText + " · " + UnresolvedCountText;

    /// <summary>
    /// Nodes start expanded. The toolkit generates the public IsExpanded property from this field.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded = true;
}
