using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;

/// <summary>
/// One timeline entry in the list, shown by its label (<see cref="Name"/>). Drives the shared
/// picker as an <see cref="IPickerEntity"/> and can be deleted through <see cref="DeleteCommand"/>.
/// Entity identity is the <see cref="Id"/> (set at creation); only the label is renamed.
/// </summary>
public sealed partial class TimelineOptionVm : ObservableObject, IPickerEntity
{
    private readonly System.Action<TimelineOptionVm> _onDelete;

    /// <summary>
    /// The generator emits the Name property; Display is notified too, so the picker's label
    /// follows a rename.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Display))]
    private string _name;

    public TimelineOptionVm(TimelineEntryId id, string name,
        IReadOnlyList<FocusId> pickedFocusIds, bool isBaseEntry, bool canDelete,
        System.Action<TimelineOptionVm> onDelete)
    {
        // Every argument but id is required; a null throws here rather than failing later in
        // Display, PickedFocusIds or Delete.
        System.ArgumentNullException.ThrowIfNull(name);
        System.ArgumentNullException.ThrowIfNull(pickedFocusIds);
        System.ArgumentNullException.ThrowIfNull(onDelete);
        Id = id;
        _name = name;
        PickedFocusIds = pickedFocusIds;
        IsBaseEntry = isBaseEntry;
        CanDelete = canDelete;
        _onDelete = onDelete;
    }

    /// <summary>
    /// Create-only identity. There is no edit path that assigns a new one; only
    /// <see cref="Name"/> may change for the life of the VM.
    /// </summary>
    public TimelineEntryId Id { get; }
    /// <summary>The focuses picked for this entry.</summary>
    public IReadOnlyList<FocusId> PickedFocusIds { get; }
    /// <summary>This row is the base entry.</summary>
    public bool IsBaseEntry { get; }
    /// <summary>Whether this entry may be deleted.</summary>
    public bool CanDelete { get; }

    /// <summary>
    /// Same text for every entry, so the picker groups all of them under one type.
    /// </summary>
    public string TypeName => "Timelines";
    public string Display => Name;

    /// <summary>Updates the label (entity identity is the <see cref="Id"/>, set at creation).</summary>
    internal void Rename(string name) => Name = name;

    /// <summary>
    /// Generates DeleteCommand. The owner's callback gets this instance and decides what deleting
    /// means.
    /// </summary>
    [RelayCommand]
    private void Delete() => _onDelete(this);
}
