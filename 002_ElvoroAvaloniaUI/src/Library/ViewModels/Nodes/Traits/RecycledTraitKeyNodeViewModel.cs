using Elvoro.AppDomain.Library.Tags.TagItems;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

/// <summary>
/// A recycled trait-key row, displayed read-only.
/// </summary>
public sealed class RecycledTraitKeyNodeViewModel : RecycledNodeViewModel
{
    /// <summary>
    /// Trait keys have no colour of their own and use the shared neutral colour.
    /// </summary>
    public RecycledTraitKeyNodeViewModel(TraitKey key) : base(key.Id.Value, key.Name, NeutralColorHex)
    {
        Key = key;
    }

    public TraitKey Key { get; }

    /// <summary>No user color editing.</summary>
    public override bool HasColorSwatch => false;
}
