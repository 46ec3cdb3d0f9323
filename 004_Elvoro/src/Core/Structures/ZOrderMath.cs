using System;

namespace Elvoro.Core.Structures;

/// <summary>
/// Pure positional math for object stacking. Lives in Core because it operates
/// on integer collection positions with no UI dependency — reordering is a
/// collection concern, not a rendering concern.
/// </summary>
public static class ZOrderMath
{
    /// <summary>Computes the destination index for a given action.</summary>
    public static int ComputeDropIndex(int currentIndex, int count, ZOrderAction action) =>
        action switch
        {
            ZOrderAction.BringToFront => count - 1,
            ZOrderAction.SendToBack   => 0,
            ZOrderAction.BringForward => Math.Min(currentIndex + 1, count - 1),
            ZOrderAction.SendBackward => Math.Max(currentIndex - 1, 0),
            _ => currentIndex
        };

    /// <summary>
    /// True when the item is already as far in the requested direction as it can go.
    /// Used to decide whether an action should be skipped (no-op) or applied.
    /// </summary>
    public static bool IsAtExtreme(int currentIndex, int count, ZOrderAction action) =>
        action switch
        {
            ZOrderAction.BringToFront => currentIndex >= count - 1,
            ZOrderAction.BringForward => currentIndex >= count - 1,
            ZOrderAction.SendToBack   => currentIndex <= 0,
            ZOrderAction.SendBackward => currentIndex <= 0,
            _ => false
        };
}
