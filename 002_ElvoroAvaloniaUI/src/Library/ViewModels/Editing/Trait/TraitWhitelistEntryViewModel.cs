/*
 * Represents one trait key row and whether the tag may carry it. Toggle does not change IsAllowed
 * itself; it asks the tag type editor to allow or disallow the key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;
using Elvoro.AvaloniaUI.Shell;
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;

/// <summary>One catalogue entry in the tag's own Attributes inspector: whether the tag is allowed to carry it.</summary>
public partial class TraitWhitelistEntryViewModel : ViewModelBase
{
    private readonly TagTypeEditorViewModel _editor;

    [ObservableProperty] private bool _isAllowed;

    public TraitWhitelistEntryViewModel(TagTypeEditorViewModel editor, TraitKey key, bool isAllowed)
    {
        _editor = editor;
        Key = key;
        _isAllowed = isAllowed;
    }

    public TraitKey Key { get; }

    public string Name => Key.Name;

    [RelayCommand]
    private void Toggle()
    {
        // The current flag decides the direction: an allowed key is disallowed, and any other key
        // is allowed.
        if (IsAllowed)
            _editor.DisallowTraitKey(Key);
        else
            _editor.AllowTraitKey(Key);
    }
}
