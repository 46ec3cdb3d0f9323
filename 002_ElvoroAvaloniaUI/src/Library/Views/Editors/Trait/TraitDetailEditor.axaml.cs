/*
 * Connects a text editor's selection to an entity picker so that a picked entry becomes an
 * annotation on the selected text. Selection changes and annotate requests refresh the picker's
 * seed text, enabled state and exclusion filter. Picking an entry applies its Id to the selection,
 * clears the pick and refreshes again.
 */
using System.Linq;
using Avalonia.Controls;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.Library.Views.Editors.Trait;

/// <summary>
/// Body editor for trait detail parts. Hosts the text editor together with a tag
/// picker that annotates the selected text.
/// </summary>
public partial class TraitDetailEditor : UserControl
{
    public TraitDetailEditor()
    {
        InitializeComponent();
        PartEditor.AnnotateRequested += OnAnnotateRequested;
        PartEditor.SelectionChanged += (_, _) => SyncAnnotationControls();
        PartTagPicker.PropertyChanged += OnTagPickerPropertyChanged;
    }

    private void SyncAnnotationControls()
    {
        var hasSelection = PartEditor.SelectionLength > 0;
        var selected = hasSelection ? PartEditor.SelectedText : string.Empty;
        PartTagPicker.PriorityText   = selected;
        PartTagPicker.SeedSearchText = selected;
        PartTagPicker.IsEnabled      = hasSelection;

        // Hide tags that are already applied on the selection.
        var applied = PartEditor.MentionTagIdsOnSelection();
        // When nothing is applied, the filter is null rather than a filter that matches nothing.
        PartTagPicker.ExcludeEntity = applied.Count == 0
            ? null
            : entity => entity is ArcEntityChoice choice
                      && applied.Contains(choice.Id);
    }

    private void OnAnnotateRequested()
    {
        // Requests with no selection are ignored, so the flyout opens only over selected text.
        if (PartEditor.SelectionLength <= 0) return;
        // The picker is refreshed before opening so the flyout reflects the current selection.
        SyncAnnotationControls();
        PartTagPicker.OpenFlyoutAt(PartEditor);
    }

    private void OnTagPickerPropertyChanged(
        object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != EntityPickerControl.SelectedItemProperty) return;
        if (PartTagPicker.SelectedItem is not ArcEntityChoice choice) return;

        // Clearing the pick lets the same entry be chosen again; the null value raises another
        // change, which the type check above ignores.
        PartTagPicker.SelectedItem = null;
        PartEditor.AnnotateSelection(choice.Id);
        // Refreshing afterwards excludes the newly applied tag.
        SyncAnnotationControls();
    }

}
