using System;
using System.Collections.Generic;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Shared.Consequences;

namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

/// <summary>
/// The edit dialog an inspector's edit button opens. It starts with no pre-committed fields:
/// a relationship carries a single summary, an element carries a name and a description, and
/// each hands its field to its inspector's <c>BeginComposing</c>. Editing happens inside the
/// dialog, which commits the draft the user settled on.
/// </summary>
public partial class WorkspaceEditVm : ObservableObject
{
    private readonly Action<FocusType>? _commitFocusType;
    private readonly FocusType? _originalFocusType;

    /// <summary>
    /// <paramref name="secondaryField"/> is <c>null</c> for a relationship, which edits a single
    /// summary, so the dialog body shows one editor rather than an empty second row.
    /// </summary>
    public WorkspaceEditVm(
        string title,
        string? subtitle,
        IBrush? swatch,
        WorkspaceEditFieldVm primaryField,
        WorkspaceEditFieldVm? secondaryField = null,
        ConsequencesSectionVm? consequencesSection = null,
        FocusType? focusType = null,
        Action<FocusType>? commitFocusType = null)
    {
        // Focus type and its commit action must come as a pair: the value without the action would
        // leave Commit nothing to call, and the action without the value would never fire.
        if (focusType.HasValue != (commitFocusType is not null))
        {
            throw new ArgumentException("Focus type and its commit action must be supplied together.");
        }

        Title = title;
        Subtitle = subtitle;
        Swatch = swatch;
        PrimaryField = primaryField;
        SecondaryField = secondaryField;
        ConsequencesSection = consequencesSection;
        _originalFocusType = focusType;
        // With no focus type the selection holds the enum default only as a placeholder; Commit
        // ignores it because the original is null.
        _selectedFocusType = focusType ?? default;
        _commitFocusType = commitFocusType;
        // An empty list hides the focus picker for editors that have no focus type.
        AvailableFocusTypes = focusType is null
            ? Array.Empty<FocusType>()
            : Enum.GetValues<FocusType>();
    }

    public string Title { get; }

    public string? Subtitle { get; }

    public IBrush? Swatch { get; }

    public bool HasSubtitle => !string.IsNullOrEmpty(Subtitle);

    public bool HasSwatch => Swatch is not null;

    /// <summary>Name for a scene, summary for a relationship.</summary>
    public WorkspaceEditFieldVm PrimaryField { get; }

    public WorkspaceEditFieldVm? SecondaryField { get; }

    public bool HasSecondaryField => SecondaryField is not null;

    public IReadOnlyList<FocusType> AvailableFocusTypes { get; }

    [ObservableProperty]
    private FocusType _selectedFocusType;

    public ConsequencesSectionVm? ConsequencesSection { get; }

    public bool HasConsequencesSection => ConsequencesSection is not null;

    /// <summary>
    /// The width the dialog body grows towards. Every field composes a full inspector, which
    /// wants more room than the dialog's own minimum width.
    /// </summary>
    public double EditorWidth => 400d;

    /// <summary>
    /// Commits both fields, each only when it actually changed, so that confirming an unedited
    /// dialog creates no undo entry and a relationship's discarded second draft is never pushed
    /// into its inspector.
    /// </summary>
    public void Commit()
    {
        // Primary field commits before the secondary one, then the focus type, so callbacks always
        // run in that order.
        PrimaryField.CommitIfChanged();
        SecondaryField?.CommitIfChanged();
        // Commit only when a focus type was supplied and the selection moved away from it; the
        // constructor check guarantees the action is non-null here.
        if (_originalFocusType is { } originalFocusType &&
            SelectedFocusType != originalFocusType)
        {
            _commitFocusType!(SelectedFocusType);
        }
    }
}
