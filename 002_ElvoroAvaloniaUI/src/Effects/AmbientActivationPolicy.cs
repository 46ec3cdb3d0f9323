using Elvoro.Rendering.Effects;

namespace Elvoro.AvaloniaUI.Effects;

/// <summary>
/// One placement's state as <see cref="AmbientActivationPolicy"/> reads it.
/// </summary>
/// <param name="Layer">The effect layer the placement occupies.</param>
/// <param name="Visible">Whether the placement is shown.</param>
/// <param name="HasEffect">Whether an effect (its override or the global one) is set for it.</param>
/// <param name="IgnoreGlobalSuspend">Whether it keeps running through a whole-app suspension.</param>
/// <param name="WindowKey">Its window; equal keys are one window.</param>
/// <param name="SharedFieldViewport">Whether it shares the window's field rather than occupying it.</param>
internal readonly record struct PlacementSnapshot(
    EffectLayer Layer,
    bool Visible,
    bool HasEffect,
    bool IgnoreGlobalSuspend,
    object WindowKey,
    bool SharedFieldViewport);

/// <summary>
/// Decides which ambient placements the renderer's clock drives. A placement can run when it is
/// shown, has an effect, and is not frozen by a suspension (unless it ignores suspensions). Within
/// one window and layer, placements that occupy the field take it: a sharing placement (wallpaper,
/// the canvas viewport) runs only while no occupying placement of its window and layer can run.
/// </summary>
internal static class AmbientActivationPolicy
{
    /// <summary>Liveness per snapshot, in the order given.</summary>
    public static bool[] Compute(IReadOnlyList<PlacementSnapshot> snapshots, int suspendDepth)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        var eligible = new bool[snapshots.Count];
        for (var i = 0; i < snapshots.Count; i++)
        {
            var snapshot = snapshots[i];
            eligible[i] = snapshot.Visible
                && snapshot.HasEffect
                && (suspendDepth <= 0 || snapshot.IgnoreGlobalSuspend);
        }

        var active = new bool[snapshots.Count];
        for (var i = 0; i < snapshots.Count; i++)
        {
            if (!eligible[i])
                continue;
            var snapshot = snapshots[i];
            if (!snapshot.SharedFieldViewport)
            {
                active[i] = true;
                continue;
            }

            var occupied = false;
            for (var j = 0; j < snapshots.Count && !occupied; j++)
            {
                var other = snapshots[j];
                occupied = j != i
                    && eligible[j]
                    && !other.SharedFieldViewport
                    && other.Layer == snapshot.Layer
                    && Equals(other.WindowKey, snapshot.WindowKey);
            }

            active[i] = !occupied;
        }

        return active;
    }
}
