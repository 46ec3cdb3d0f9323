/*
 * Edits a trait key's name and placeholder text. Both values are copied from the key into
 * observable properties when the editor is built, and the user changes those copies. Apply sends
 * them back as a single EditTraitKeyCommand through the library, and committing before close runs
 * the same step. RefreshFromDomain overwrites any pending edits with the key's current values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Commands.AppDomain.Library.Tags.TagFolder;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;

public partial class TraitKeyEditorViewModel : DockedEditorViewModelBase, ICommittable
{
    private readonly LibraryViewModel _library;
    private readonly TraitKey _key;

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _placeholderText;

    public TraitKeyEditorViewModel(LibraryViewModel library, TraitKey key)
    {
        _library = library;
        _key = key;
        _name = key.Name;
        _placeholderText = key.PlaceholderText;
    }

    public override Guid Id => _key.Id.Value;

    protected override void Execute(Command command) => _library.Execute(command);

    /// <summary>Commit outstanding edits before closing - Apply is the commit.</summary>
    public void CommitAllEdits() => Apply();

    public override void RefreshFromDomain()
    {
        Name = _key.Name;
        PlaceholderText = _key.PlaceholderText;
    }

    [RelayCommand]
    private void Apply()
    {
        // Both values are compared ordinally against the key, so an untouched editor issues no
        // command and adds nothing when committed on close.
        if (string.Equals(Name, _key.Name, StringComparison.Ordinal)
            && string.Equals(PlaceholderText, _key.PlaceholderText, StringComparison.Ordinal))
            return;

        Execute(new EditTraitKeyCommand(_library.Registry, _key, Name, PlaceholderText));
    }
}
