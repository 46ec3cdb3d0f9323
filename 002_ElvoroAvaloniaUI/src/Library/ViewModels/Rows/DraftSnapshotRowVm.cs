using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows;

/// <summary>
/// Row for one saved Snapshot of a Draft, shown in the Snapshots tab.
/// Inline-editable Name with the rename callback supplied by the host;
/// the view, restore and delete actions are also supplied by the host,
/// which drives a confirm+remove for delete.
/// </summary>
public partial class DraftSnapshotRowVm : ObservableObject
{
    private readonly Action<DraftSnapshotId, string> _rename;
    private readonly Action<DraftSnapshotId> _view;
    private readonly Action<DraftSnapshotId> _restore;
    private readonly Action<DraftSnapshotId> _delete;

    public DraftSnapshotRowVm(
        DraftSnapshotId id,
        string name,
        DateTime createdUtc,
        Action<DraftSnapshotId, string> rename,
        Action<DraftSnapshotId> view,
        Action<DraftSnapshotId> restore,
        Action<DraftSnapshotId> delete)
    {
        SnapshotId = id;
        // Written directly so construction never calls the rename callback.
        _name = name;
        _createdUtc = createdUtc;
        _rename = rename;
        _view = view;
        _restore = restore;
        _delete = delete;
    }

    public DraftSnapshotId SnapshotId { get; }

    [ObservableProperty] private string _name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CreatedAtText))]
    private DateTime _createdUtc;

    /// <summary>
    /// ToLocalTime treats an Unspecified-kind value as UTC. The month abbreviation follows the
    /// current culture, and hours are 24-hour.
    /// </summary>
    public string CreatedAtText => CreatedUtc.ToLocalTime().ToString("MMM d, yyyy · HH:mm");

    [RelayCommand]
    private void View() => _view(SnapshotId);

    [RelayCommand]
    private void Restore() => _restore(SnapshotId);

    [RelayCommand]
    private void Delete() => _delete(SnapshotId);

    /// <summary>
    /// Reapplies fields from the domain model without firing the rename callback.
    /// </summary>
    public void SyncFromDomain(string name, DateTime createdUtc)
    {
        _name = name;
        _createdUtc = createdUtc;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(CreatedUtc));
        // Needed because direct field writes bypass the NotifyPropertyChangedFor on CreatedUtc.
        OnPropertyChanged(nameof(CreatedAtText));
    }

    /// <summary>
    /// Runs for every accepted change through the Name setter, but not when the new name equals the
    /// current one.
    /// </summary>
    partial void OnNameChanged(string value) => _rename(SnapshotId, value);
}
