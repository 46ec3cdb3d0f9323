namespace Elvoro.Core.Structures;

/// <summary>
/// BringToFront puts items at the end of the sequence, so later items are drawn on top.
/// </summary>
public enum ZOrderAction
{
    /// <summary>Move selected items to the end of the z-order sequence while preserving relative order.</summary>
    BringToFront,

    /// <summary>Move selected items forward in z-order while preserving relative order.</summary>
    BringForward,

    /// <summary>Move selected items backward in z-order while preserving relative order.</summary>
    SendBackward,

    /// <summary>Move selected items to the start of the z-order sequence while preserving relative order.</summary>
    SendToBack
}
