namespace Elvoro.Persistence.SaveFeatures;

/// <summary>
/// A persistence failure that records the layer or operation in which it
/// occurred, optionally wrapping the underlying error.
/// </summary>
public sealed class PersistenceException : Exception
{
    /// <summary>
    /// layer names the operation that failed, e.g. "extract canonical BackgroundNote record", not
    /// only a save layer number.
    /// </summary>
    public PersistenceException(string message, string layer, Exception? inner = null)
        : base(message, inner)
    {
        Layer = layer;
    }

    public string Layer { get; }
}
