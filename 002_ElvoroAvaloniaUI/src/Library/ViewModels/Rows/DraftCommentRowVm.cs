using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows;

/// <summary>
/// ONE authored draft comment for the Scene editor's right-side comment column. It owns the row's
/// editable state (body text, resolved switch) and forwards both edits through the host's closures.
///
/// IsSelected is the host's concern; locate and remove are forwarded to the host as well. Every
/// authored-side-effect call is a closure constructor arg so this class has no compile-time
/// dependency on Workspace.Items.*.
/// </summary>
public partial class DraftCommentRowVm : ObservableObject
{
    private readonly Action<DraftCommentId, string> _editBody;
    private readonly Action<DraftCommentId, bool> _setResolved;
    private readonly Action<DraftCommentId> _remove;
    private readonly Action<DraftCommentId> _locate;

    public DraftCommentRowVm(
        DraftCommentId commentId,
        string body,
        DateTime createdAt,
        bool resolved,
        Action<DraftCommentId, string> editBody,
        Action<DraftCommentId, bool> setResolved,
        Action<DraftCommentId> remove,
        Action<DraftCommentId> locate)
    {
        CommentId = commentId;
        // Backing fields are set directly so OnBodyChanged and OnResolvedChanged do not echo the
        // initial values back to the host.
        _body = body;
        _createdAt = createdAt;
        _resolved = resolved;
        _editBody = editBody;
        _setResolved = setResolved;
        _remove = remove;
        _locate = locate;
    }

    /// <summary>Stable host-side identity — round-trips through the closures untouched.</summary>
    public DraftCommentId CommentId { get; }

    /// <summary>
    /// Two-way editable body TEXT — every edit fires the host closure; SyncFromDomain
    /// re-reads silently after a host-side authoring pass or scene reload.
    /// </summary>
    [ObservableProperty]
    private string _body;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RowOpacity))]
    private bool _resolved;

    /// <summary>
    /// Selection has no change hook, so it never reaches the host through this row.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CreatedAtText))]
    private DateTime _createdAt;

    /// <summary>
    /// The toolkit setter calls these only when the value actually differs. Setting the same text
    /// or flag again makes no host call.
    /// </summary>
    partial void OnBodyChanged(string value) => _editBody(CommentId, value);
    partial void OnResolvedChanged(bool value) => _setResolved(CommentId, value);

    /// <summary>
    /// Resolved comments read a notch fainter so the eye settles on the still-open ones (the authored
    /// comment is still AUTHORED — its Resolved flag is a flag, not a deletion).
    /// </summary>
    public double RowOpacity => Resolved ? 0.55d : 1.0d;

    /// <summary>
    /// A small stamp ("MMM d · HH:mm" in the local zone).
    /// </summary>
    public string CreatedAtText => CreatedAt.ToLocalTime().ToString("MMM d · HH:mm");

    /// <summary>
    /// The prose the comment is anchored to, clipped for the row's jump button; the host sets it
    /// whenever it reconciles the rows.
    /// </summary>
    [ObservableProperty]
    private string _anchorPreview = string.Empty;

    [RelayCommand]
    private void Locate() => _locate(CommentId);

    [RelayCommand]
    private void Remove() => _remove(CommentId);

    /// <summary>Host-side re-read after a domain mutation outside this row's own authored calls.</summary>
    public void SyncFromDomain(string body, DateTime createdAt, bool resolved)
    {
        // Fields are written directly so the edit and resolve closures stay silent. The dependent
        // CreatedAtText and RowOpacity must be raised here by hand, because
        // NotifyPropertyChangedFor only fires through the generated setters.
        _body = body;
        _createdAt = createdAt;
        _resolved = resolved;
        OnPropertyChanged(nameof(Body));
        OnPropertyChanged(nameof(CreatedAt));
        OnPropertyChanged(nameof(CreatedAtText));
        OnPropertyChanged(nameof(Resolved));
        OnPropertyChanged(nameof(RowOpacity));
    }
}
