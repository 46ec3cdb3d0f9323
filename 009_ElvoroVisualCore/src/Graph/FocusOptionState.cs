namespace Elvoro.VisualCore.Graph;

/// <summary>
/// The decision filter's verdict on one fork option, given the picks taken so far.
/// </summary>
public enum FocusOptionState
{
    /// <summary>The option is already among the picks.</summary>
    Picked,
    /// <summary>Some route still completes with this option added to the picks.</summary>
    Available,
    /// <summary>No route completes with this option added to the picks.</summary>
    RuledOut
}
