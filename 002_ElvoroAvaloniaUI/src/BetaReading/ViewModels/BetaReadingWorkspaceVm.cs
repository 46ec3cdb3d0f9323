/*
 * Defines the records and view models that back a beta-reading workspace: import-target and
 * timeline filter choices, checkable group and timeline entries for a compare picker, and a
 * comment group that merges comments and annotations under one target. The checkable entries
 * report every IsChecked change through a callback supplied by their owner, so the owner can
 * recompute its selection. The comment group takes its header, position, coverage, availability
 * and open command from an optional target result, and falls back to its own title or empty values
 * when there is none.
 */
using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Elvoro.AppDomain.BetaReading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Shared.ViewModels;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// Holds an optional existing group id alongside a name for a new group; the record does not
/// enforce that only one of them is set.
/// </summary>
public sealed record BetaImportTargetChoice(
    Guid? ExistingGroupId,
    string NewGroupName);

public sealed record BetaFeedbackTimelineChoice(
    Guid? StoryRouteId,
    string Label,
    string Description,
    int ResponseCount,
    bool IsEnabled = true) : ILabeledChoice
{
    public bool IsAll => StoryRouteId is null;
    /// <summary>
    /// N0 formats with the current culture, so a count of 1234 reads "1,234 responses" under comma
    /// grouping, 0 reads "0 responses", and only exactly 1 uses the singular.
    /// </summary>
    public string CountText => ResponseCount == 1 ? "1 response" : $"{ResponseCount:N0} responses";
}

public sealed record BetaFeedbackImportFile(
    string Name,
    string Path);

public sealed partial class BetaCompareGroupChoice : ObservableObject, ICheckablePickerEntity
{
    private readonly Action _onCheckedChanged;

    public BetaCompareGroupChoice(
        Guid groupId,
        string name,
        string responseText,
        bool isChecked,
        Action onCheckedChanged)
    {
        // Name must be non-blank because it also serves as Display, while responseText may be
        // empty but not null.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(responseText);
        ArgumentNullException.ThrowIfNull(onCheckedChanged);

        GroupId = groupId;
        Name = name;
        ResponseText = responseText;
        // Writing the backing field instead of IsChecked keeps the change callback from firing
        // while the entry is still being built.
        _isChecked = isChecked;
        _onCheckedChanged = onCheckedChanged;
    }

    public Guid GroupId { get; }
    public string Name { get; }
    public string TypeName => "Groups";
    public string Display => Name;
    public string IconGlyph => "users-three";
    public string GroupIcon => "users-three";
    public string ResponseText { get; }

    [ObservableProperty]
    private bool _isChecked;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so assigning the same
    /// state again does not notify the owner.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _onCheckedChanged();
}

public sealed partial class BetaCompareTimelineChoice : ObservableObject, ICheckablePickerEntity
{
    private readonly Action _onCheckedChanged;

    public BetaCompareTimelineChoice(
        Guid storyRouteId,
        string name,
        string responseText,
        bool isChecked,
        Action onCheckedChanged)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(responseText);
        ArgumentNullException.ThrowIfNull(onCheckedChanged);

        StoryRouteId = storyRouteId;
        Name = name;
        ResponseText = responseText;
        // Same as the group entry: a direct field write so construction does not trigger the
        // callback.
        _isChecked = isChecked;
        _onCheckedChanged = onCheckedChanged;
    }

    public Guid StoryRouteId { get; }
    public string Name { get; }
    public string TypeName => "Timelines";
    public string Display => Name;
    public string IconGlyph => "git-branch";
    public string GroupIcon => "git-branch";
    public string ResponseText { get; }

    [ObservableProperty]
    private bool _isChecked;

    partial void OnIsCheckedChanged(bool value) => _onCheckedChanged();
}

/// <summary>
/// Record struct equality compares both fields, so a folder and a non-folder target sharing an id
/// give different keys.
/// </summary>
public readonly record struct BetaCommentGroupKey(
    Guid TargetId,
    bool IsFolderTarget);

public sealed partial class BetaCommentGroupVm : ObservableObject
{
    public BetaCommentGroupVm(
        BetaCommentGroupKey key,
        string title,
        IReadOnlyList<BetaCommentVm> comments,
        bool isExpanded = true,
        BetaTargetResultVm? target = null,
        IReadOnlyList<BetaAnnotationRowVm>? annotations = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(comments);

        Key = key;
        Title = title;
        Comments = comments;
        Target = target;
        // A null annotation list becomes empty so the count properties need no null checks.
        Annotations = annotations ?? [];
        _isExpanded = isExpanded;
    }

    public BetaCommentGroupKey Key { get; }
    public string Title { get; }
    public IReadOnlyList<BetaCommentVm> Comments { get; }
    public bool HasComments => Comments.Count > 0;
    public IReadOnlyList<BetaAnnotationRowVm> Annotations { get; }
    public bool HasAnnotations => Annotations.Count > 0;
    public int TotalCount => Comments.Count + Annotations.Count;
    public BetaTargetResultVm? Target { get; }
    /// <summary>
    /// Without a target, the header shows the group's own title and the position, coverage and
    /// availability values fall back to empty or false.
    /// </summary>
    public string HeaderTitle => Target?.Title ?? Title;
    public string PositionText => Target?.PositionText ?? string.Empty;
    public bool HasPositionText => Target?.HasPositionText == true;
    public string CoverageText => Target?.CoverageText ?? string.Empty;
    public bool HasCoverageText => Target?.HasCoverageText == true;
    public bool IsUnavailable => Target?.IsUnavailable == true;
    public string AvailabilityTooltip => Target?.Tooltip ?? string.Empty;
    public System.Windows.Input.ICommand? OpenCommand => Target?.OpenCommand;
    public bool HasOpenCommand => OpenCommand is not null;
    public string CommentCountText => BetaFeedbackCountText.CommentsAndReactions(
        CommentCount,
        ReactionCount);
    /// <summary>
    /// Reaction-only annotations are left out here but counted below; with 2 comments, one
    /// reaction-only annotation and one text annotation with a reaction, CommentCount is 3,
    /// ReactionCount is 2 and TotalCount is 4.
    /// </summary>
    public int CommentCount => Comments.Count + Annotations.Count(annotation => !annotation.IsReactionOnly);
    public int ReactionCount => Annotations.Count(annotation => annotation.HasReaction);
    /// <summary>
    /// Unresolved items are summed across both comments and annotations, using each one's
    /// disposition.
    /// </summary>
    public int UnresolvedCount =>
        Comments.Count(comment => comment.Disposition.IsUnresolved()) +
        Annotations.Count(annotation => annotation.Disposition.IsUnresolved());

    [ObservableProperty]
    private bool _isExpanded;
}
