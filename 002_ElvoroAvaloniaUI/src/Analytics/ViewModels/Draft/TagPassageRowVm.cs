/*
 * Turns one analytics tag passage into fixed display values for a list row: the excerpt, an
 * optional comment, source-kind flags, role visuals and an optional relationship target. Every
 * value is copied once in the constructor, so the row never raises change notifications and must
 * be rebuilt if the passage changes. Its navigate command calls back through the supplied peek
 * delegate, and only when a target name was resolved.
 */
using System;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.Ids;
using Elvoro.AvaloniaUI.Analytics.Controls.Threads;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Threads;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;

public sealed class TagPassageRowVm : ObservableObject
{
    /// <summary>
    /// Copies everything the row shows from the passage once. A passage that names a target tag is
    /// a relationship passage; its target is shown by name and opens in the tag peek.
    /// </summary>
    public TagPassageRowVm(TagPassage passage, string? targetTagName, Action<TagId> openTagPeek)
    {
        ArgumentNullException.ThrowIfNull(passage);
        ArgumentNullException.ThrowIfNull(openTagPeek);
        Excerpt = passage.Excerpt;
        // A null comment is stored as empty so bindings never see null, and the check below treats
        // null, empty and whitespace-only comments alike.
        Comment = passage.Comment ?? string.Empty;
        HasComment = !string.IsNullOrWhiteSpace(Comment);
        SourceKind = passage.SourceKind;
        IsDraftSourced = passage.SourceKind == AnalyticsSourceKind.DraftAnnotation;
        IsNoteSourced = passage.SourceKind == AnalyticsSourceKind.NoteAnnotation;
        // Both plan kinds, beat and shift, count as plan-sourced; each flag tests different kinds,
        // so at most one of the three is true.
        IsPlanSourced = passage.SourceKind is AnalyticsSourceKind.PlanBeat or AnalyticsSourceKind.PlanShift;
        TargetTagId = passage.TargetTagId;
        IsRelationship = passage.TargetTagId is not null;
        SignedDelta = passage.SignedDelta;
        Role = passage.Role;
        HasRole = passage.Role is not null;
        // Icon, brush and label all derive from this one mapped role, so the three visuals always
        // agree, including for a passage with no role.
        var role = ThreadRoleVisuals.DesktopRole(passage.Role);
        RoleIcon = ThreadRoleVisuals.Icon(role);
        RoleBrush = new SolidColorBrush(ThreadRoleVisuals.RoleColor(role));
        RoleName = ThreadRoleVisuals.Label(role);
        // A target id whose tag is gone from the registry has no name to show.
        HasTargetTag = targetTagName is not null;
        TargetTagName = targetTagName ?? string.Empty;
        // The can-execute check reads HasTargetTag, which is fixed here, so the command's enabled
        // state never changes; the body checks the target id again before wrapping the Guid in a
        // TagId.
        NavigateToTargetCommand = new RelayCommand(
            () =>
            {
                if (passage.TargetTagId is { } target) openTagPeek(new TagId(target));
            },
            () => HasTargetTag);
    }

    public string Excerpt { get; }
    public string Comment { get; }
    public bool HasComment { get; }
    public bool IsDraftSourced { get; }
    public bool IsNoteSourced { get; }
    public bool IsPlanSourced { get; }

    /// <summary>
    /// The label is computed on every read, so a source kind outside the four listed throws when
    /// the label is bound, not when the row is built.
    /// </summary>
    public string SourceLabel => SourceKind switch
    {
        AnalyticsSourceKind.PlanBeat => "PLAN · BEAT",
        AnalyticsSourceKind.PlanShift => "PLAN · SHIFT",
        AnalyticsSourceKind.DraftAnnotation => "MANUSCRIPT",
        AnalyticsSourceKind.NoteAnnotation => "NOTE",
        _ => throw new ArgumentOutOfRangeException(nameof(SourceKind), SourceKind, "Unknown Analytics source kind.")
    };

    public bool IsRelationship { get; }
    public int? SignedDelta { get; }
    public bool HasRole { get; }
    public AnalyticsThreadRole? Role { get; }
    public string RoleIcon { get; }
    public IBrush RoleBrush { get; }
    public string RoleName { get; }
    public bool HasTargetTag { get; }
    public string TargetTagName { get; }
    public AnalyticsSourceKind SourceKind { get; }

    public Guid? TargetTagId { get; }

    public RelayCommand NavigateToTargetCommand { get; }

    public bool CanNavigateToTarget => NavigateToTargetCommand is not null;
}
