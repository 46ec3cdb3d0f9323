/*
 * Builds a search result by pairing a target and its display text with a kind label and an icon
 * name, both chosen from the target's kind.
 */
using System;

namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

public sealed record WorkspaceSearchResult(
    WorkspaceSearchTarget Target,
    string DisplayText,
    string KindLabel,
    string Icon)
{
    public static WorkspaceSearchResult Create(
        WorkspaceSearchTarget target,
        string displayText)
    {
        // A kind outside the four listed throws, e.g. a Focus target gets "Focus" and
        // "git-branch".
        var (label, icon) = target.Kind switch
        {
            WorkspaceSearchTargetKind.Scene => ("Scene", "note"),
            WorkspaceSearchTargetKind.Connection => ("Connector", "link"),
            WorkspaceSearchTargetKind.Focus => ("Focus", "git-branch"),
            WorkspaceSearchTargetKind.Timestamp => ("Timestamp", "clock"),
            _ => throw new ArgumentOutOfRangeException(nameof(target))
        };

        return new(
            target,
            displayText,
            label,
            icon);
    }
}
