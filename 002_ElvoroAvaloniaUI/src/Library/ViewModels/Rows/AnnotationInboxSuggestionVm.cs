/*
 * Holds one detected-name suggestion for the annotation inbox. The tag name can be edited and
 * starts as the detected name. The tag type is picked from a choice list handed in by the caller,
 * and the mention count drives the header text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows;

public partial class AnnotationInboxSuggestionVm(string normalizedName, string detectedName, int occurrenceCount, ObservableCollection<TagTypePickerChoice> tagTypeChoices) : ObservableObject
{
    public string NormalizedName { get; } = normalizedName;
    public string DetectedName { get; } = detectedName;
    public ObservableCollection<TagTypePickerChoice> TagTypeChoices { get; } = tagTypeChoices;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(OccurrenceText), nameof(HeaderText))]
    private int _occurrenceCount = occurrenceCount;

    /// <summary>Tag name; starts equal to the detected name and can be edited before creating a tag.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreateTag))]
    private string _editableName = detectedName;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreateTag))]
    private TagTypePickerChoice? _selectedTagType;

    /// <summary>
    /// Only exactly 1 is singular, so a count of 0 reads "0 mentions".
    /// </summary>
    public string OccurrenceText => OccurrenceCount == 1 ? "1 mention" : $"{OccurrenceCount} mentions";
    public string HeaderText => $"{DetectedName} · {OccurrenceText}";
    /// <summary>
    /// Needs both a picked type and a non-blank name, so a name of only spaces keeps it false.
    /// </summary>
    public bool CanCreateTag => SelectedTagType is not null && !string.IsNullOrWhiteSpace(EditableName);

    public void SyncFromDomain(int occurrenceCount)
    {
        // Assigning through the generated property, not the field, raises notifications for
        // OccurrenceText and HeaderText as well.
        OccurrenceCount = occurrenceCount;
    }
}
