using Elvoro.AppDomain.Outcomes;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

/// <summary>
/// A recycled outcome row, displayed read-only.
/// </summary>
public sealed class RecycledOutcomeNodeViewModel : RecycledNodeViewModel
{
    /// <summary>
    /// Takes no receipt, unlike recycled markers and metric keys.
    /// </summary>
    public RecycledOutcomeNodeViewModel(Outcome key) : base(key.Id.Value, key.Name, key.ColorHex)
    {
        Key = key;
    }

    public Outcome Key { get; }
}
