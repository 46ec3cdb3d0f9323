using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Elvoro.AvaloniaUI.Library.Views.Editors;

/// <summary>
/// Per-instance tag editor surface. The Tag Library channel settings table
/// (lib.tag.json-defined channels, configurator-driven or text-key fallback,
/// profile-default/inherited/set) lands here: each channel's "current value"
/// once resolved through channel -> descriptor -> profile -> compiled default,
/// with its ChannelSource (authored override / Profile / Default).
/// <see cref="TagEditorViewModel"/> is where the per-tag resolve+materialise logic slots in.
/// </summary>
public sealed partial class TagEditorView
{
    public TagEditorView()
    {
        InitializeComponent();

        // The panel surface drives its controls bar, whose fullscreen switch opens the tag window.
        PartPanels.UseControlsBar(PartPanelControls);
        PartPanels.FullscreenRequested += OnOpenWindowRequested;
        DoubleTapped += OnDoubleTapped;
        LostFocus += OnLostFocus;
        AddHandler(Nav.InlineRenameSlot.RenameCommittedEvent, OnTraitKeyRenameCommitted);
        AddHandler(Nav.InlineRenameSlot.RenameCanceledEvent, OnTraitKeyRenameCanceled);
    }
}
