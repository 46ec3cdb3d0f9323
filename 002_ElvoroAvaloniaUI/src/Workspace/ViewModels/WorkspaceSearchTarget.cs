using System;
using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

/// <summary>
/// A uniform "where should we land?" descriptor for the workspace surface.
/// The search box's results and the search-API request both resolve to one of these;
/// the control then focuses, selects, scrolls into view and pulses it. Each target is
/// revealed the same thing the workspace explorer does for its row: set the matching
/// <see cref="Elvoro.AppDomain.Workspace.Support.Enums.WorkspaceTimestampArea"/> pivot and center
/// the real graph node (section, or a specific question inside a section).
/// </summary>
public readonly record struct WorkspaceSearchTarget(
    WorkspaceSearchTargetKind Kind,
    Guid Id,
    Elvoro.AppDomain.Workspace.Support.Enums.WorkspaceTimestampArea Area,
    IReadOnlyList<Guid>? FocusIds = null);
