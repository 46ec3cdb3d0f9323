/*
 * Merges a chain of adjacent background focuses in one lane into the earliest of them. The public
 * constructor picks the earliest-starting focus as the survivor and records the others as
 * dissolved ids. The workspace is reached through a resolver delegate, so the shadow command can
 * run against a clone. Admission rebuilds the chain sorted by start and rejects it with a message
 * unless it has at least two focuses, all in the same background lane, each ending where the next
 * begins. IsMergeable runs the same check on plain ids without building a command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

public sealed class MergeBackgroundFocusesCommand : GroupCommand
{
    private readonly IReadOnlyList<FocusId> _dissolvedFocuses;
    /// <summary>
    /// Every step reads the workspace through this delegate, so the shadow command can point the
    /// same logic at its isolated clone.
    /// </summary>
    private readonly Func<WorkspaceManager> _resolveWorkspace;
    private readonly FocusId _survivorId;

    /// <summary>
    /// Survivor throws on an empty list, while a single focus yields no dissolved ids and is
    /// rejected later at admission. Both helpers sort by Start with a stable OrderBy, so on tied
    /// starts the survivor is never also in the dissolved list.
    /// </summary>
    public MergeBackgroundFocusesCommand(WorkspaceManager workspace, IReadOnlyList<Focus> focuses)
        : this(
            resolveWorkspace: () => workspace,
            survivorId: Survivor(focuses).Id,
            dissolvedFocuses: Dissolved(focuses))
    {
    }

    private MergeBackgroundFocusesCommand(
        Func<WorkspaceManager> resolveWorkspace,
        FocusId survivorId,
        IReadOnlyList<FocusId> dissolvedFocuses)
    {
        _resolveWorkspace = resolveWorkspace;
        _survivorId = survivorId;
        _dissolvedFocuses = dissolvedFocuses;
    }

    public FocusId MergedFocusId => _survivorId;

    public static bool IsMergeable(WorkspaceManager workspace, IReadOnlyList<FocusId> focusIds)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(focusIds);

        // OfType drops ids the workspace cannot find, so a missing id shows up as a count mismatch
        // on the next line instead of an exception.
        List<Focus> chain = focusIds
            .Select(workspace.FindFocus)
            .OfType<Focus>()
            .OrderBy(focus => focus.Start)
            .ToList();
        return chain.Count == focusIds.Count && DescribeIneligibility(workspace, chain) is null;
    }

    protected override Command CreateShadowCommand()
    {
        WorkspaceManager workspace = _resolveWorkspace();
        var exceptFocusIds = new List<FocusId> { _survivorId };
        exceptFocusIds.AddRange(_dissolvedFocuses);
        // The clone is built with the survivor and dissolved ids. Each dissolved id is then
        // resolved against the clone, which throws if any of them is absent there.
        WorkspaceManager workspaceClone = workspace.CloneShallowWithFocusesIsolated(exceptFocusIds);
        List<FocusId> dissolved = _dissolvedFocuses
            .Select(focusId => ResolveFocus(workspaceClone, focusId).Id)
            .ToList();
        return new MergeBackgroundFocusesCommand(() => workspaceClone, _survivorId, dissolved);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        WorkspaceManager workspace = _resolveWorkspace();
        ResolveFocus(workspace, _survivorId);
        foreach (FocusId dissolvedId in _dissolvedFocuses)
        {
            ResolveFocus(workspace, dissolvedId);
        }
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        // Undo only needs the survivor to still exist; dissolved focuses are restored by the
        // removal sub-command's own undo.
        ResolveFocus(_resolveWorkspace(), _survivorId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        WorkspaceManager workspace = _resolveWorkspace();
        List<Focus> chain = BuildChain(workspace);
        string? ineligibility = DescribeIneligibility(workspace, chain);
        if (ineligibility is not null)
        {
            throw new HighLevelValidateException(ineligibility);
        }
    }

    private List<Focus> BuildChain(WorkspaceManager workspace)
    {
        var chain = new List<Focus>
        {
            ResolveFocus(workspace, _survivorId)
        };
        chain.AddRange(_dissolvedFocuses.Select(focusId => ResolveFocus(workspace, focusId)));
        // Sorting by start lets DescribeIneligibility check adjacency by comparing neighbours
        // only.
        return chain.OrderBy(focus => focus.Start).ToList();
    }

    private static string? DescribeIneligibility(WorkspaceManager workspace, IReadOnlyList<Focus> chain)
    {
        if (chain.Count < 2)
        {
            return "Select at least two background focuses to merge.";
        }

        // The lane of the earliest focus is the reference; a focus found in no background lane
        // fails here or in the check below.
        Lane? lane = FindBackgroundLane(workspace, chain[0].Id);
        if (lane is null)
        {
            return "Only background focuses can be merged by this command.";
        }

        if (chain.Any(focus =>
        {
            Lane? focusLane = FindBackgroundLane(workspace, focus.Id);
            return focusLane is null || !focusLane.Id.Equals(lane.Id);
        }))
        {
            return "Background focuses must be in the same lane.";
        }

        for (int index = 0; index < chain.Count - 1; index++)
        {
            // A focus at start 0 with length 10 must be followed by one starting at exactly 10; a
            // start of 11 (gap) or 9 (overlap) both fail.
            if (chain[index].Start + chain[index].Length != chain[index + 1].Start)
            {
                return "Background focuses must be adjacent with no gap between them.";
            }
        }

        return null;
    }

    private static Focus Survivor(IReadOnlyList<Focus> focuses)
    {
        ArgumentNullException.ThrowIfNull(focuses);
        if (focuses.Count == 0)
        {
            throw new HighLevelValidateException("Select at least two background focuses to merge.");
        }

        return focuses
            .OrderBy(focus => focus.Start)
            .First();
    }

    private static IReadOnlyList<FocusId> Dissolved(IReadOnlyList<Focus> focuses)
    {
        return focuses
            .OrderBy(focus => focus.Start)
            .Skip(1)
            .Select(focus => focus.Id)
            .ToList();
    }

    private static Focus ResolveFocus(WorkspaceManager workspace, FocusId focusId)
    {
        return workspace.FindFocus(focusId)
            ?? throw new HighLevelValidateException("The background focus is not in the workspace.");
    }

    private static Lane ResolveBackgroundLane(WorkspaceManager workspace, FocusId focusId)
    {
        return FindBackgroundLane(workspace, focusId)
            ?? throw new HighLevelValidateException("The background focus has no background lane.");
    }

    private static Lane? FindBackgroundLane(WorkspaceManager workspace, FocusId focusId)
    {
        // Yields null when no background lane contains the id, which callers treat as ineligible
        // or as an error.
        return workspace.BackgroundLanes.Items.FirstOrDefault(lane => lane.Focuses.Contains(focusId.Value));
    }

    /// <summary>
    /// The dissolved focuses leave the lane first, so the survivor can then grow over their range;
    /// their scenes are placed on the survivor at the same world positions. A dissolved focus keeps
    /// its own scene track, so undo puts it back whole.
    /// </summary>
    protected override void PopulateCommands()
    {
        WorkspaceManager workspace = _resolveWorkspace();
        List<Focus> chain = BuildChain(workspace);
        Focus survivor = ResolveFocus(workspace, _survivorId);
        LaneId laneId = ResolveBackgroundLane(workspace, survivor.Id).Id;
        // The survivor is the earliest focus, so the merged span runs from its start to the last
        // focus's end. For example, a survivor at 10 and a last focus at 30 with length 5 give 30
        // + 5 - 10 = 25.
        int mergedLength = chain[^1].Start + chain[^1].Length - survivor.Start;
        // Scene starts are moved from each dissolved focus's local time into the survivor's. A
        // scene at 2 in a focus starting at 20, with the survivor at 10, lands at 2 + 20 - 10 =
        // 12. Shallow clones are added, so the dissolved focus keeps its own scene objects.
        List<WorkspaceScene> movedScenes = chain
            .Where(focus => !focus.Id.Equals(survivor.Id))
            .SelectMany(focus => focus.Scenes.Items
                .Select(scene => scene.CloneShallow().WithStart(scene.Start + focus.Start - survivor.Start)))
            .ToList();

        // The lane is looked up again by its id through the resolver when the sub-command runs, so
        // it acts on whichever workspace this command is bound to.
        AddCommand(new SegmentRemoveCommand<Focus>(
            () => _resolveWorkspace().BackgroundLanes.GetById(laneId.Value).Focuses,
            _dissolvedFocuses.Select(focusId => focusId.Value).ToList()));
        AddCommand(new SegmentResizeCommand<Focus>(
            () => _resolveWorkspace().BackgroundLanes.GetById(laneId.Value).Focuses,
            _survivorId.Value,
            mergedLength,
            null));
        // No add step is queued when the dissolved focuses carry no scenes.
        if (movedScenes.Count > 0)
        {
            AddCommand(new SegmentAddCommand<WorkspaceScene>(
                () => ResolveFocus(_resolveWorkspace(), _survivorId).Scenes,
                movedScenes,
                null));
        }
    }
}
