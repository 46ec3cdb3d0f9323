using Elvoro.AppDomain.Outcomes;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

/// <summary>
/// An outcome (temporal terminal) row. Color is just a tag, so the semantic colour swatch is suppressed.
/// </summary>
public sealed class OutcomeNodeViewModel : LibraryNodeViewModel
{
    /// <summary>
    /// Colour is shown through the colour icon rather than a swatch.
    /// </summary>
    public OutcomeNodeViewModel(Outcome key)
        : base(key.Id.Value, key.Name, key.ColorHex)
    {
        Key = key;
    }

    public Outcome Key { get; }

    /// <inheritdoc />
    public override bool IsDragSource => true;

    /// <inheritdoc />
    public override bool HasColorSwatch => false;

    /// <inheritdoc />
    public override bool UseColorIcon => true;
}
