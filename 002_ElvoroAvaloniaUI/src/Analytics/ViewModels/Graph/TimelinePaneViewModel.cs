/*
 * Holds the state of a canvas pane that shows a timeline branch tree. The tree is rebuilt by
 * calling an injected builder with the scope chosen by ShowAllThreads. Both Reconcile and toggling
 * the scope rebuild the tree, so TimelineTreeData follows the latest scope after either path.
 * Changing the scope or any requested focus, frame or connector id first raises
 * ManualSelectorChanged, which tells an owner that the pane was steered by hand. Tag peeks and
 * route preview graphs are handed on to the other injected delegates.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Analysis;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Graph;

public partial class TimelinePaneViewModel : ObservableObject, ICanvasPaneViewModel, IAnalyticsPane
{
    /// <summary>
    /// Receives the current scope, and its result replaces the whole tree on each refresh.
    /// </summary>
    private readonly Func<TimelineTreeScope, TimelineTreeData> _buildTreeModel;
    /// <summary>
    /// Optional; when it is null, BuildRoutePreviewGraph returns null.
    /// </summary>
    private readonly Func<RootedFocusGraph>? _buildRoutePreviewGraph;
    private readonly Action<TagId> _openTagPeek;

    /// <summary>
    /// Setting the tree also raises a change for HasTimelineTreeData, so empty-state bindings
    /// update.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTimelineTreeData))]
    private TimelineTreeData? _timelineTreeData;

    /// <summary>
    /// ScopeToggleLabel is notified too because its text depends on this flag.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ScopeToggleLabel))]
    private bool _showAllThreads;

    [ObservableProperty] private Guid? _requestedFocusId;
    [ObservableProperty] private IReadOnlyList<Guid> _requestedFrameFocusIds = Array.Empty<Guid>();
    [ObservableProperty] private Guid? _requestedConnectorId;

    /// <summary>
    /// Raised on every scope or requested-id change, before the scope change triggers a refresh; if
    /// unset, nothing is notified.
    /// </summary>
    internal Action? ManualSelectorChanged { get; set; }

    /// <summary>
    /// Lists the entity kinds and change aspects this pane reacts to: scenes only for content,
    /// association and metadata changes, while the other kinds also include structure, lifecycle,
    /// ordering and layout.
    /// </summary>
    public MutationInterest MutationInterest { get; } = new(
    [
        new MutationClause(EntityKinds.Scene,
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Content
            | Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Association
            | Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Metadata),

        new MutationClause(
            EntityKinds.Focus
            | EntityKinds.Connection
            | EntityKinds.Timeline
            | EntityKinds.StoryEvent
            | EntityKinds.Workspace
            | EntityKinds.Library,
            ChangeAspects.Content
            | ChangeAspects.Metadata
            | ChangeAspects.Structure
            | ChangeAspects.Association
            | ChangeAspects.Lifecycle
            | ChangeAspects.Ordering
            | ChangeAspects.Layout),

        new MutationClause(
            EntityKinds.Tag | EntityKinds.Trait,
            ChangeAspects.Content
            | ChangeAspects.Metadata
            | ChangeAspects.Structure
            | ChangeAspects.Association
            | ChangeAspects.Lifecycle
            | ChangeAspects.Ordering
            | ChangeAspects.Layout),
    ]);

    public Camera Camera { get; } = new()
    {
        MinScale = 0.001,
    };

    public TimelinePaneViewModel(
        Func<TimelineTreeScope, TimelineTreeData> buildTreeModel,
        Action<TagId> openTagPeek,
        Func<RootedFocusGraph>? buildRoutePreviewGraph = null,
        bool canChangeScope = true,
        string emptyStateText = "Add scenes to your workspace to map its branching timeline structure here.")
    {
        // The tree builder and tag-peek delegates are required, while the route preview builder
        // may be left out.
        _buildTreeModel = buildTreeModel ?? throw new ArgumentNullException(nameof(buildTreeModel));
        _openTagPeek = openTagPeek ?? throw new ArgumentNullException(nameof(openTagPeek));
        _buildRoutePreviewGraph = buildRoutePreviewGraph;
        CanChangeScope = canChangeScope;
        EmptyStateText = emptyStateText;
    }

    public bool CanChangeScope { get; }
    public string EmptyStateText { get; }

    public string ScopeToggleLabel => ShowAllThreads ? "All threads" : "Decisions";
    /// <summary>
    /// A null tree makes the comparison false, so a missing tree and a tree with zero nodes both
    /// count as empty.
    /// </summary>
    public bool HasTimelineTreeData => TimelineTreeData?.Nodes.Length > 0;

    private TimelineTreeScope Scope =>
        ShowAllThreads ? TimelineTreeScope.AllThreads : TimelineTreeScope.Decisions;

    /// <summary>
    /// The filter is not used; every call rebuilds the tree for the current scope.
    /// </summary>
    public void Reconcile(AnalysisFilter filter)
    {
        // Timeline branch analysis is intentionally selector-based because its
        // generated presentation graph is derived from committed authority.
        RefreshTree();
    }

    internal void RefreshTree()
    {
        TimelineTreeData = _buildTreeModel(Scope);
    }

    internal RootedFocusGraph? BuildRoutePreviewGraph()
    {
        return _buildRoutePreviewGraph?.Invoke();
    }

    public void OpenSubjectTagPeek(TagId tagId)
    {
        _openTagPeek(tagId);
    }

    /// <summary>
    /// The selector notification runs before the rebuild, so listeners see the change before the
    /// new tree is assigned.
    /// </summary>
    partial void OnShowAllThreadsChanged(bool value)
    {
        ManualSelectorChanged?.Invoke();
        RefreshTree();
    }

    partial void OnRequestedFocusIdChanged(Guid? value)
    {
        ManualSelectorChanged?.Invoke();
    }

    partial void OnRequestedFrameFocusIdsChanged(IReadOnlyList<Guid> value)
    {
        ManualSelectorChanged?.Invoke();
    }

    partial void OnRequestedConnectorIdChanged(Guid? value)
    {
        ManualSelectorChanged?.Invoke();
    }
}
