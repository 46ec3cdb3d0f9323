using System;
using System.Collections.Generic;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Ids;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Threads;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;

public partial class ThreadGraphChoice : ObservableObject, ICheckablePickerEntity
{
    private readonly Action _onChanged;

    /// <summary>
    /// onChanged is called with no check for null, so a null callback throws on the first selection
    /// change.
    /// </summary>
    public ThreadGraphChoice(
        BaseTag tag,
        string display,
        bool isSelected,
        Action onChanged)
    {
        Tag = tag;
        Display = display;
        // Set on the field so the initial value does not call _onChanged during construction.
        _isSelected = isSelected;
        _onChanged = onChanged;
    }

    public BaseTag Tag { get; }
    public string Display { get; }

    string IPickerEntity.Name => Tag.Name;
    string IPickerEntity.TypeName => Tag.Type.Name;

    /// <summary>
    /// Picker-facing alias of IsSelected; writes go through the generated setter, so checking an
    /// entry in the picker triggers the same recompute.
    /// </summary>
    public bool IsChecked
    {
        get => IsSelected;
        set => IsSelected = value;
    }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Runs only when the value actually changes. Every change, through IsSelected or IsChecked,
    /// raises IsChecked and then calls _onChanged to recompute the selection.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsChecked));
        _onChanged();
    }

    /// <summary>
    /// Updates without re-firing the selection recompute.
    /// </summary>
    public void SyncSelected(bool value)
    {
        // Writing the field directly skips the generated setter, so OnIsSelectedChanged and
        // _onChanged do not run; both change notifications are raised by hand instead.
        _isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(IsChecked));
    }
}

/// <summary>
/// One (thread, scene) crossing on the timeline.
/// </summary>
public sealed record ThreadTimelinePointVm(
    int RowIndex,
    int SceneIndex,
    TagId ThreadId,
    string ThreadName,
    string ThreadColorHex,
    SceneId SceneId,
    string SceneTitle,
    string Label,
    ThreadRole? PrimaryRole,
    AnalyticsThreadRole? PrimaryAnalyticsRole,
    ThreadEventSource Source,
    IReadOnlyList<ThreadEventBeatVm> BeatRoles);

/// <summary>
/// Close-up alignment point: the scene's own voice, one beat at a time.
/// </summary>
public sealed record ThreadEventBeatVm(
    string? BeatTitle,
    ThreadRole? Role,
    AnalyticsThreadRole? AnalyticsRole,
    ThreadEventSource Source);

public sealed class ThreadTimelineDetailVm : NavigableRowVm
{
    public ThreadTimelineDetailVm(
        string title,
        string subtitle,
        string roleIcon,
        IBrush roleBrush,
        IReadOnlyList<ThreadTimelineEventRowVm> events,
        Action<SceneId> navigateToScene,
        SceneId sceneId)
    {
        Title = title;
        Subtitle = subtitle;
        RoleIcon = roleIcon;
        RoleBrush = roleBrush;
        Events = events;
        // The navigate command is built once here from the given callback and scene id; it keeps
        // this scene for the lifetime of the row.
        NavigateCommand = BuildNavigate(navigateToScene, sceneId);
    }

    public string Title { get; }
    public string Subtitle { get; }
    /// <summary>The scene's primary role icon.</summary>
    public string RoleIcon { get; }
    public IBrush RoleBrush { get; }
    public IReadOnlyList<ThreadTimelineEventRowVm> Events { get; }
}

/// <summary>
/// One scene's statement of the thread; a repeated role is shown with its count.
/// </summary>
public sealed class ThreadTimelineEventRowVm
{
    public ThreadTimelineEventRowVm(
        string? roleLabel,
        string? roleIcon,
        IBrush? roleBrush,
        string sourceBadge,
        string excerpt,
        int repeatCount,
        bool isProseExcerpt)
    {
        // A count of 0 or 1 leaves the label bare; above 1 it becomes e.g. "Setup ×3". With a null
        // label and a count above 1 the result is " ×3", never null.
        RoleLabel = repeatCount > 1 ? $"{roleLabel} ×{repeatCount}" : roleLabel;
        RoleIcon = roleIcon;
        RoleBrush = roleBrush;
        SourceBadge = sourceBadge;
        Excerpt = excerpt;
        IsProseExcerpt = isProseExcerpt;
    }

    /// <summary>Null when the beat has no stated thread function.</summary>
    public string? RoleLabel { get; }
    /// <summary>Null when the beat has no stated thread function.</summary>
    public string? RoleIcon { get; }
    /// <summary>Null when the beat has no stated thread function.</summary>
    public IBrush? RoleBrush { get; }
    public string SourceBadge { get; }
    public string Excerpt { get; }
    /// <summary>The excerpt is real prose (vs. a generic mention label).</summary>
    public bool IsProseExcerpt { get; }
}
