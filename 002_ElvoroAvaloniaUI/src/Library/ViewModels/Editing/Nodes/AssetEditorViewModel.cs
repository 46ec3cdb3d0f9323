using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.Commands.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Beats.Glyph;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;

/// <summary>
/// An image asset's properties while selected in a Library or Inspector section — the
/// inline name editor (a rename command) and the read-only source facts (kind, dimensions,
/// file). It shares the same binding family as a node's image tab, so the library and the
/// inspector keep one look and one set of behaviours.
/// </summary>
public partial class AssetEditorViewModel : DockedEditorViewModelBase
{
    private readonly LibraryViewModel _library;

    [ObservableProperty] private string _name;

    /// <inheritdoc />
    public AssetEditorViewModel(LibraryViewModel library, ImageAsset asset)
    {
        _library = library;
        Asset = asset;
        _name = asset.DisplayLabel;
        // Both sides must be present, or the figure stays empty so HasDimensions hides the row;
        // e.g. 1920 and 1080 give "1920 × 1080".
        Dimensions = asset is { Width: { } w, Height: { } h }
            ? $"{w} × {h}"
            : string.Empty;
    }

    /// <inheritdoc />
    public override System.Guid Id => Asset.Id.Value;

    /// <summary>The asset the Editor is showing.</summary>
    public ImageAsset Asset { get; }

    /// <summary>Whether the underlying file is present. Drives the missing-placeholder/dimmed treatment.</summary>
    public bool IsAvailable => Asset.IsAvailable;

    /// <summary>The image's dimensions as one <c>width × height</c> figure, or nothing when the image didn't expose both.</summary>
    public string Dimensions { get; }

    /// <summary>Whether <see cref="Dimensions"/> found anything to show.</summary>
    public bool HasDimensions => Dimensions.Length > 0;

    /// <inheritdoc />
    protected override void Execute(Command command)
    {
        // Every command goes through the library, so edits from this editor share the library's
        // undo history.
        _library.Execute(command);
    }

    /// <inheritdoc />
    public override void RefreshFromDomain()
    {
        // The asset may have been renamed, or swapped for a re-read of the same file,
        // underneath the OPEN editor; never write past what the fresh read reports.
        Name = Asset.DisplayLabel;
        // Asset is a get-only reference, so the binding only re-reads it and IsAvailable when
        // these notifications are raised by hand.
        OnPropertyChanged(nameof(Asset));
        OnPropertyChanged(nameof(IsAvailable));
    }

    // ===== Controls (apply on commit, not per keystroke) =====

    // The rename-on-commit rule for the inline Name box (XAML — tab blur / Enter).
    [RelayCommand]
    private void Rename()
    {
        _library.RenameAsset(Asset, Name);
        // Reseeds the box from the asset after the rename, so it shows the stored label and not
        // the raw typed text.
        Name = Asset.DisplayLabel;
    }
}
