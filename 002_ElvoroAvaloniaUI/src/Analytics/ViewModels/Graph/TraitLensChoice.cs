/*
 * Represents a checkable picker entry for a trait lens whose checked state is forced off whenever
 * it has no links. A user check goes through the generated IsChecked setter, which runs
 * OnIsCheckedChanged and then the onChanged callback. SyncChecked instead writes the backing field
 * directly, so programmatic updates never raise that callback. Sync copies a fresh
 * TraitLensEntryModel into the existing instance, keeping its identity, and returns it for
 * chaining.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Graph;

public sealed partial class TraitLensChoice : ObservableObject, ICheckablePickerEntity
{
    private readonly Action _onChanged;

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private bool _isIndeterminate;

    public TraitLensChoice(
        Guid entityId,
        TraitLensEntryKind kind,
        string name,
        IReadOnlyList<string> groupPath,
        IReadOnlyList<Guid> descendantEntityIds,
        Action onChanged,
        bool hasLinks = true)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Name cannot be empty.", nameof(name));
        }

        EntityId = entityId;
        Kind = kind;
        Name = name;
        GroupPath = groupPath ?? throw new ArgumentNullException(nameof(groupPath));
        DescendantEntityIds = descendantEntityIds ?? throw new ArgumentNullException(nameof(descendantEntityIds));
        _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
        HasLinks = hasLinks;
    }

    public Guid EntityId { get; }

    public TraitLensEntryKind Kind { get; }

    public string Name { get; private set; }

    public IReadOnlyList<string> GroupPath { get; private set; }

    /// <summary>
    /// The constructor always overwrites this initializer with a non-null list.
    /// </summary>
    public IReadOnlyList<Guid> DescendantEntityIds { get; private set; } = Array.Empty<Guid>();

    public bool HasLinks { get; private set; }

    public bool IsEnabled => HasLinks;

    /// <summary>
    /// Uses the first group path segment, else Name; GroupPath ["Mood", "Dark"] gives "Mood", and
    /// an empty path gives Name.
    /// </summary>
    public string TypeName => GroupPath?.Count > 0 ? GroupPath[0] : Name;

    public string Display => Name;

    public string GroupIcon => "folder";

    public string? IconGlyph => Kind == TraitLensEntryKind.Folder ? null : "list-dashes";

    public bool IsGroupHeader => Kind == TraitLensEntryKind.Folder;

    internal TraitLensChoice Sync(TraitLensEntryModel model)
    {
        // Captured so that HasLinks and IsEnabled are announced only when the value actually
        // flips.
        var previousHasLinks = HasLinks;
        Name = model.Name;
        GroupPath = model.GroupPath;
        DescendantEntityIds = model.DescendantEntityIds;
        HasLinks = model.HasLinks;
        // An entry that loses its links is unchecked through SyncChecked, so onChanged does not
        // fire.
        if (!HasLinks && IsChecked)
        {
            SyncChecked(false);
        }

        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(GroupPath));
        OnPropertyChanged(nameof(DescendantEntityIds));
        if (previousHasLinks != HasLinks)
        {
            OnPropertyChanged(nameof(HasLinks));
            OnPropertyChanged(nameof(IsEnabled));
        }

        OnPropertyChanged(nameof(TypeName));
        OnPropertyChanged(nameof(Display));
        return this;
    }

    public void SyncChecked(bool value)
    {
        // Checking only takes effect when HasLinks is true; an unchanged value returns without
        // raising any event.
        var checkedValue = value && HasLinks;
        if (IsChecked == checkedValue)
        {
            return;
        }

        // Writing the field skips the generated setter, so OnIsCheckedChanged and onChanged are
        // not run.
        _isChecked = checkedValue;
        OnPropertyChanged(nameof(IsChecked));
    }

    partial void OnIsCheckedChanged(bool value)
    {
        // At this point the setter has already stored true; reverting through SyncChecked clears
        // it without calling onChanged.
        if (value && !HasLinks)
        {
            SyncChecked(false);
            return;
        }

        _onChanged();
    }
}
