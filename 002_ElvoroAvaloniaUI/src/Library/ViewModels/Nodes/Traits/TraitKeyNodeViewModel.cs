using Elvoro.AppDomain.Library.Tags.TagItems;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

/// <summary>
/// A trait-key row. Icon: list-dashes; colour: default neutral.
/// </summary>
public sealed class TraitKeyNodeViewModel : LibraryNodeViewModel
{
    /// <summary>
    /// The built-in list-dashes glyph comes from the base SemanticIcon switch.
    /// </summary>
    public TraitKeyNodeViewModel(TraitKey key) : base(key.Id.Value, key.Name, NeutralColorHex)
    {
        Key = key;
    }

    public TraitKey Key { get; }

    /// <inheritdoc />
    public override bool IsDragSource => true;

    /// <summary>No user color editing.</summary>
    public override bool HasColorSwatch => false;
}
