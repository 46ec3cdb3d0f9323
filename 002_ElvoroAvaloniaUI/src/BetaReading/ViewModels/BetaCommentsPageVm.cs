/*
 * Backs the Comments page. It builds a flat list of top-level scopes from the optional whole-story
 * node, the root's children and, when it carries items, the root itself. It tracks which node is
 * being browsed and exposes that node's title, position, groups, questions and empty-state text.
 * Changes to the filters and the tree width are not applied here; they are handed to callbacks
 * supplied at construction. Changing the selection raises change notifications for every property
 * derived from the browsed node.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Elvoro.AppDomain.BetaReading;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed partial class BetaCommentsPageVm : ObservableObject, IBetaReadingPage
{
    /// <summary>
    /// Returned by Key as this page's identifier.
    /// </summary>
    public const string CommentsKey = "page:comments";
    /// <summary>
    /// Callbacks that receive user changes. They run from the generated property-changed hooks at
    /// the end of the class.
    /// </summary>
    private readonly Action<double> _onTreeWidthChanged;
    private readonly Action<BetaDispositionFilter> _onDispositionFilterChanged;
    private readonly Action<BetaReactionFilterChoice> _onFlagFilterChanged;
    [ObservableProperty]
    private GridLength _treeWidth;
    [ObservableProperty]
    private double _maxTreeWidth = double.PositiveInfinity;

    /// <summary>
    /// The entry with a null reaction stands for no reaction filter.
    /// </summary>
    public static readonly IReadOnlyList<BetaReactionFilterChoice> ReactionFilterChoices =
    [
        new(null, "All"),
        new(BetaFeedbackReaction.Confused, BetaFeedbackReaderVocabularyDisplay.Label(BetaFeedbackReaction.Confused)),
        new(BetaFeedbackReaction.FeltOff, BetaFeedbackReaderVocabularyDisplay.Label(BetaFeedbackReaction.FeltOff)),
        new(BetaFeedbackReaction.LovedIt, BetaFeedbackReaderVocabularyDisplay.Label(BetaFeedbackReaction.LovedIt)),
    ];

    [ObservableProperty]
    private BetaReactionFilterChoice _selectedReactionFilterChoice;

    /// <summary>
    /// The constructor looks up the starting choice here, so every filter it may receive must have
    /// an entry.
    /// </summary>
    public static readonly IReadOnlyList<BetaDispositionFilterChoice> DispositionFilterChoices =
    [
        new(BetaDispositionFilter.All, "All"),
        new(BetaDispositionFilter.Open, "Open"),
        new(BetaDispositionFilter.Done, "Done"),
        new(BetaDispositionFilter.Declined, "Declined"),
    ];

    [ObservableProperty]
    private BetaDispositionFilterChoice _selectedDispositionFilterChoice;

    private BetaCommentNodeVm _selectedNode;

    public BetaCommentsPageVm(
        BetaCommentNodeVm root,
        int commentCount,
        string selectedNodeKey,
        double treeWidth,
        Action<double> onTreeWidthChanged,
        BetaDispositionFilter selectedDispositionFilter,
        Action<BetaDispositionFilter> onDispositionFilterChanged,
        BetaReactionFilterChoice selectedFlagFilter,
        Action<BetaReactionFilterChoice> onFlagFilterChanged,
        int reactionCount,
        BetaCommentNodeVm? wholeStoryNode,
        int answerCount,
        string filteredEmptyText,
        IReadOnlyList<BetaCommentNodeVm>? lostPlaces = null)
    {
        // A missing lost-places list becomes empty, so HasLostPlaces is false and LostPlaceCount
        // is 0.
        LostPlaces = lostPlaces ?? Array.Empty<BetaCommentNodeVm>();
        FilteredEmptyText = filteredEmptyText ?? throw new ArgumentNullException(nameof(filteredEmptyText));
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(onTreeWidthChanged);
        ArgumentNullException.ThrowIfNull(onDispositionFilterChanged);
        ArgumentNullException.ThrowIfNull(selectedFlagFilter);
        ArgumentNullException.ThrowIfNull(onFlagFilterChanged);
        _onTreeWidthChanged = onTreeWidthChanged;
        _onDispositionFilterChanged = onDispositionFilterChanged;
        _onFlagFilterChanged = onFlagFilterChanged;
        // The width and both filter choices are written to the backing fields, not the generated
        // properties. Setting them at construction therefore does not fire the change callbacks.
        _treeWidth = new GridLength(treeWidth, GridUnitType.Pixel);
        Root = root;
        WholeStoryNode = wholeStoryNode;
        Subtitle = BuildSubtitle(commentCount, reactionCount, answerCount);
        // Scope order is the whole-story node first, then the root's children.
        List<BetaCommentNodeVm> scopes = [];
        if (wholeStoryNode is not null)
            scopes.Add(wholeStoryNode);
        scopes.AddRange(root.Children);
        // The root is added last, and only when it holds groups or questions of its own.
        if (root.Groups.Count > 0 || root.Questions.Count > 0)
            scopes.Add(root);
        // If nothing qualifies, the root alone is used, so Nodes is never empty. FirstBrowsable
        // relies on this when it falls back to nodes[0].
        Nodes = scopes.Count > 0 ? scopes : [root];
        // The requested key is searched in the tree, then among the lost places. If neither has
        // it, the first browsable node is used.
        _selectedNode = FindByKey(Nodes, selectedNodeKey)
            ?? FindByKey(LostPlaces, selectedNodeKey)
            ?? FirstBrowsable(Nodes);
        // First throws InvalidOperationException if the filter has no entry in
        // DispositionFilterChoices.
        _selectedDispositionFilterChoice = DispositionFilterChoices.First(choice => choice.Filter == selectedDispositionFilter);
        _selectedReactionFilterChoice = selectedFlagFilter;
    }

    public string Key => CommentsKey;
    public string Title => "Comments";
    public string Subtitle { get; }
    public IReadOnlyList<BetaCommentNodeVm> Nodes { get; }
    public IReadOnlyList<BetaCommentNodeVm> LostPlaces { get; }
    public BetaCommentNodeVm Root { get; }
    public BetaCommentNodeVm? WholeStoryNode { get; }
    public bool HasWholeStoryQuestions => WholeStoryNode is not null;
    public bool HasLostPlaces => LostPlaces.Count > 0;
    /// <summary>
    /// Counts orphan targets at any depth, not lost-place entries. For example, one lost folder
    /// with no groups that holds two orphan scenes with groups counts 2.
    /// </summary>
    public int LostPlaceCount => LostPlaces.Sum(CountOrphanTargets);
    public string LostPlaceCountText => LostPlaceCount.ToString("N0");

    private static int CountOrphanTargets(BetaCommentNodeVm node)
        => (node.IsOrphanTarget ? 1 : 0) + node.Children.Sum(CountOrphanTargets);

    [RelayCommand]
    private void ToggleLostPlaces() => IsLostPlacesOpen = !IsLostPlacesOpen;

    [ObservableProperty]
    private bool _isLostPlacesOpen;

    public BetaCommentNodeVm SelectedNode
    {
        get => _selectedNode;
        set
        {
            // Null and re-selecting the current node are ignored, so no redundant notifications
            // are raised.
            if (value is null || ReferenceEquals(_selectedNode, value)) return;
            _selectedNode = value;
            OnPropertyChanged();
            NotifyBrowsedChanged();
        }
    }

    /// <summary>
    /// Uses the selection, falling back to the first browsable node.
    /// </summary>
    private BetaCommentNodeVm Browsed => SelectedNode ?? FirstBrowsable(Nodes);

    public string SelectedNodeTitle => Browsed.Title;
    public string SelectedNodePositionText => Browsed.PositionText;
    public bool HasSelectedNodePositionText => SelectedNodePositionText.Length > 0;
    public System.Windows.Input.ICommand? SelectedNodeOpenCommand => Browsed.OpenCommand;
    public bool HasSelectedNodeOpenCommand => SelectedNodeOpenCommand is not null;
    public bool IsSelectedNodeBrokenLink => Browsed.IsBrokenLink;
    public string SelectedNodeTooltip => Browsed.Tooltip;
    public IReadOnlyList<BetaCommentGroupVm> VisibleGroups => Browsed.Groups;
    public IReadOnlyList<BetaQuestionCardVm> VisibleQuestions => Browsed.Questions;
    public bool HasVisibleQuestions => VisibleQuestions.Count > 0;

    /// <summary>
    /// The browsed scope's empty-state line: that it has no answers at all, or that its
    /// comments live a level below. Empty once there is something to show here.
    /// </summary>
    public string ScopeEmptyText
    {
        // An empty result hides the line. The filter message wins over it, and so do any groups or
        // questions on this node.
        get
        {
            if (VisibleGroups.Count > 0 || HasVisibleQuestions || HasFilteredEmptyText)
                return string.Empty;
            string word = Browsed.ScopeWord;
            // Uses subtree counts. For example, a folder at level "Chapter" whose scenes hold 4
            // comments reads "No chapter-level answers. Scenes in this chapter carry …" followed
            // by its CountText.
            return Browsed.CommentCount + Browsed.AnswerCount <= 0
                ? $"No answers for this {word}."
                : $"No {word}-level answers. Scenes in this {word} carry {Browsed.CountText}.";
        }
    }

    public bool HasScopeEmptyText => ScopeEmptyText.Length > 0;

    public string SelectedNodeKey => Browsed.NodeKey;

    /// <summary>Set when the active filter hides everything.</summary>
    public string FilteredEmptyText { get; }
    public bool HasFilteredEmptyText => FilteredEmptyText.Length > 0;

    /// <summary>
    /// Lists every property read through Browsed. A new property derived from it must be added
    /// here, or the view will show the old node's value.
    /// </summary>
    private void NotifyBrowsedChanged()
    {
        OnPropertyChanged(nameof(VisibleGroups));
        OnPropertyChanged(nameof(VisibleQuestions));
        OnPropertyChanged(nameof(HasVisibleQuestions));
        OnPropertyChanged(nameof(ScopeEmptyText));
        OnPropertyChanged(nameof(HasScopeEmptyText));
        OnPropertyChanged(nameof(SelectedNodeKey));
        OnPropertyChanged(nameof(SelectedNodeTitle));
        OnPropertyChanged(nameof(SelectedNodePositionText));
        OnPropertyChanged(nameof(HasSelectedNodePositionText));
        OnPropertyChanged(nameof(SelectedNodeOpenCommand));
        OnPropertyChanged(nameof(HasSelectedNodeOpenCommand));
        OnPropertyChanged(nameof(IsSelectedNodeBrokenLink));
        OnPropertyChanged(nameof(SelectedNodeTooltip));
    }

    /// <summary>
    /// For example, 5 comments, 0 reactions and 2 answers gives the comments-and-reactions text,
    /// then " · 2 answers". 0 comments, 0 reactions and 1 answer gives only "1 answer". With no
    /// answers, only the comments-and-reactions text is returned.
    /// </summary>
    private static string BuildSubtitle(int commentCount, int reactionCount, int answerCount)
    {
        string answers = answerCount == 1 ? "1 answer" : $"{answerCount:N0} answers";
        if (answerCount <= 0) return BetaFeedbackCountText.CommentsAndReactions(commentCount, reactionCount);
        return commentCount > 0 || reactionCount > 0
            ? BetaFeedbackCountText.CommentsAndReactions(commentCount, reactionCount) + " · " + answers
            : answers;
    }

    /// <summary>
    /// Searches depth-first for the first node with its own groups or questions. If none is found,
    /// it takes the first scene, and if there is still none, the first top-level node. nodes must
    /// not be empty.
    /// </summary>
    private static BetaCommentNodeVm FirstBrowsable(IReadOnlyList<BetaCommentNodeVm> nodes)
        => FirstMatching(nodes, node => node.Groups.Count > 0 || node.Questions.Count > 0)
            ?? FirstMatching(nodes, node => node.Kind == BetaCommentNodeKind.Scene)
            ?? nodes[0];

    /// <summary>
    /// Pre-order depth-first search: each node is tested before its children, and siblings are
    /// tried in list order.
    /// </summary>
    private static BetaCommentNodeVm? FirstMatching(IEnumerable<BetaCommentNodeVm> nodes, Func<BetaCommentNodeVm, bool> predicate)
    {
        foreach (BetaCommentNodeVm node in nodes)
        {
            if (predicate(node)) return node;
            var child = FirstMatching(node.Children, predicate);
            if (child is not null) return child;
        }
        return null;
    }

    /// <summary>
    /// Compares keys ordinally and case-sensitively, and returns the first match in pre-order.
    /// </summary>
    private static BetaCommentNodeVm? FindByKey(IEnumerable<BetaCommentNodeVm> nodes, string key)
    {
        foreach (BetaCommentNodeVm node in nodes)
        {
            if (string.Equals(node.NodeKey, key, StringComparison.Ordinal)) return node;
            var child = FindByKey(node.Children, key);
            if (child is not null) return child;
        }
        return null;
    }

    /// <summary>
    /// Passes the chosen reaction choice, including the "All" entry with a null reaction, to the
    /// owner.
    /// </summary>
    partial void OnSelectedReactionFilterChoiceChanged(BetaReactionFilterChoice value)
        => _onFlagFilterChanged(value);

    /// <summary>
    /// Passes on only the filter value, not the display label.
    /// </summary>
    partial void OnSelectedDispositionFilterChoiceChanged(BetaDispositionFilterChoice value)
        => _onDispositionFilterChanged(value.Filter);

    /// <summary>
    /// Only absolute pixel widths are reported. Star or auto lengths are ignored.
    /// </summary>
    partial void OnTreeWidthChanged(GridLength value)
    {
        if (value.IsAbsolute) _onTreeWidthChanged(value.Value);
    }
}
