using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows;

/// <summary>
/// Row for a Draft window's scaffold panel. The Draft's scaffold beats
/// (mirror-only — they live on Draft.MirroredScaffoldBeatIds, not on the
/// Scene's BeatFlow) are flat: no reorder, no indent, no children.
/// Each row carries a checkmark toggle and a dismiss X. The Draft window
/// count view filters using `IsChecked` / `IsDismissed` / `!hasText` to
/// decide which beats count as undrafted or not yet mapped.
/// </summary>
public partial class DraftScaffoldRowVm : ObservableObject
{
    private readonly Action<BeatId, bool> _setChecked;
    private readonly Action<BeatId, bool> _setDismissed;

    public DraftScaffoldRowVm(
        BeatId beatId,
        string title,
        string note,
        bool isChecked,
        bool isDismissed,
        Action<BeatId, bool> setChecked,
        Action<BeatId, bool> setDismissed)
    {
        BeatId = beatId;
        _title = title;
        _note = note;
        // Fields are set directly so building a row never calls setChecked or setDismissed.
        _isChecked = isChecked;
        _isDismissed = isDismissed;
        _setChecked = setChecked;
        _setDismissed = setDismissed;
    }

    public BeatId BeatId { get; }

    [ObservableProperty] private string _title;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNote))]
    private string _note;

    /// <summary>
    /// A null, empty or whitespace-only note all count as no note.
    /// </summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    /// <summary>
    /// The generated setter skips OnIsCheckedChanged when the new value equals the current one, so
    /// re-setting the same state never reaches the domain.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;

    /// <summary>
    /// Changed through the host callbacks behind the Dismiss / Restore commands.
    /// </summary>
    [ObservableProperty]
    private bool _isDismissed;

    /// <summary>
    /// UI-only: whether the note is rendered as full Markdown (true) or as
    /// a single-line plain-text preview (false) in the scaffold notes panel.
    /// Not persisted; resets to false on every navigation into the Draft.
    /// </summary>
    [ObservableProperty] private bool _isNoteExpanded;

    // MVVM Toolkit's generated code for `IsChecked` is
    //   _isChecked = value; OnIsCheckedChanged(value); OnPropertyChanged(...)
    // so overriding OnIsCheckedChanged runs after the field is set but
    // before the PropertyChanged fires — exactly the order the callback
    // needs (the callback reads the freshly-set value).
    [TeardownEchoSafe]
    partial void OnIsCheckedChanged(bool value) => _setChecked(BeatId, value);

    /// <summary>
    /// Neither command writes IsDismissed. The row shows the new state only once the host pushes it
    /// back, for example through SyncFromDomain.
    /// </summary>
    [RelayCommand]
    private void Dismiss() => _setDismissed(BeatId, true);

    [RelayCommand]
    private void Restore() => _setDismissed(BeatId, false);

    /// <summary>
    /// Push the latest domain values into the row's observable properties.
    /// Used after reverting from a snapshot so the existing VM (whose
    /// BeatId hasn't changed) picks up the restored Title / Note /
    /// IsChecked / IsDismissed without being rebuilt.
    /// </summary>
    public void SyncFromDomain(string title, string note, bool isChecked, bool isDismissed)
    {
        _title = title;
        _note = note;
        _isChecked = isChecked;
        _isDismissed = isDismissed;

        // The backing fields are written directly so the checked callback
        // doesn't echo back into the domain; notify explicitly so bindings
        // (Title strikethrough, etc.) re-evaluate.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Note));
        // Direct field writes bypass NotifyPropertyChangedFor, so HasNote must be raised by hand
        // here. IsNoteExpanded is left untouched.
        OnPropertyChanged(nameof(HasNote));
        OnPropertyChanged(nameof(IsChecked));
        OnPropertyChanged(nameof(IsDismissed));
    }
}
