using System;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.Documents;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;

/// <summary>
/// One tagged passage row in the analytics panel, carrying its excerpt, source, role and linked tag
/// for display.
/// </summary>
public sealed class TagPassageRowVm : ObservableObject
{
    public string Excerpt { get; }
    public string Comment { get; }
    public bool HasComment { get; }
    public bool IsDraftSourced { get; }
    public bool IsNoteSourced { get; }
    public bool IsPlanSourced { get; }

    /// <summary>
    /// Unknown source kinds throw rather than falling back to a label, so adding an enum member
    /// without a case here fails at binding time.
    /// </summary>
    public string SourceLabel => SourceKind switch
    {
        AnalyticsSourceKind.Beat => "PLAN · BEAT",
        AnalyticsSourceKind.Shift => "PLAN · SHIFT",
        AnalyticsSourceKind.Draft => "MANUSCRIPT",
        AnalyticsSourceKind.Note => "NOTE",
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

    /// <summary>
    /// True whenever a command object exists, regardless of whether the command can currently
    /// execute.
    /// </summary>
    public bool CanNavigateToTarget => NavigateToTargetCommand is not null;
}
