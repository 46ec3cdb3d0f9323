/*
 * Builds a display label for a timeline axis layer at a zero-based depth. It prefers a configured
 * name and falls back to a numbered default. The ImmutableArray overload routes into the list
 * overload.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics;

/// <summary>Resolves optional timeline axis layer labels: configured non-blank names, else <c>Layer N</c> (1-based).</summary>
public static class AxisLayerNameDisplay
{
    public static string Label(int depth, IReadOnlyList<string>? configuredLayerNames)
    {
        if (depth < 0)
            throw new ArgumentOutOfRangeException(nameof(depth));

        // A null list, or a depth past its end, falls through to the default. For example, depth 2
        // with two names gives "Layer 3".
        if (configuredLayerNames is not null && depth < configuredLayerNames.Count)
        {
            var raw = configuredLayerNames[depth];
            // Blank or whitespace-only entries also fall back, and kept names are trimmed.
            if (!string.IsNullOrWhiteSpace(raw))
                return raw.Trim();
        }

        return $"Layer {depth + 1}";
    }

    /// <summary>
    /// A default ImmutableArray is passed as null, since reading its Count would throw.
    /// </summary>
    public static string Label(int depth, ImmutableArray<string> configuredLayerNames) =>
        Label(depth, configuredLayerNames.IsDefault ? null : (IReadOnlyList<string>)configuredLayerNames);
}
