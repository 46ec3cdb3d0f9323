/*
 * Captures the visual trees under the given top-levels for change detection. The shared hosting
 * capture walks each root through Name and Children and builds DigestNodeFacts for every visited
 * Visual from its path, type, name and a string property map. The result keys facts by Visual
 * instance and flags whether the walk was cut short.
 */
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Input;
using global::Avalonia.VisualTree;
using XamlMcp.Agent.Hosting;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Protocol;

namespace XamlMcp.Avalonia.Observation;

/// <summary>
/// Composite digest input over the Avalonia tree. Properties in the digest's
/// curated set: isVisible, isEnabled, bounds, classes, text. Content controls
/// carry a string Content as text so label changes move the digest.
/// </summary>
public sealed class TreeFingerprint
{
    public const int MaxNodes = 10_000;

    private TreeFingerprint(
        IReadOnlyDictionary<Visual, DigestNodeFacts> nodes,
        bool truncated)
    {
        this.Nodes = nodes;
        this.Truncated = truncated;
    }

    public IReadOnlyDictionary<Visual, DigestNodeFacts> Nodes { get; }

    public bool Truncated { get; }

    public static TreeFingerprint Capture(IReadOnlyList<TopLevel> roots)
    {
        // The hosting capture supplies path and type; this class contributes only names, children
        // and properties.
        var (nodes, truncated) = XamlMcp.Agent.Hosting.TreeFingerprint.Capture<Visual, DigestNodeFacts>(
            roots,
            Name,
            Children,
            (node, path, type, name) => new DigestNodeFacts(
                path, type, name, Properties(node)));
        return new TreeFingerprint(nodes, truncated);
    }

    /// <summary>
    /// An empty name counts as no name, so every unnamed element reports null.
    /// </summary>
    private static string? Name(Visual node) =>
        node is StyledElement { Name: { Length: > 0 } name } ? name : null;

    private static IReadOnlyList<Visual> Children(Visual node) =>
        node.GetVisualChildren().ToArray();

    private static IReadOnlyDictionary<string, string> Properties(Visual node)
    {
        // Visuals that are not input elements report isEnabled false, and those that are not
        // styled elements report empty classes.
        var properties = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["isVisible"] = Bool(node.IsVisible),
            ["isEnabled"] = Bool(node is InputElement input && input.IsEnabled),
            ["bounds"] = node.Bounds.ToString(),
            ["classes"] = node is StyledElement styled
                ? string.Join(" ", styled.Classes)
                : string.Empty,
        };
        // The text key is present only when text can be extracted, and it is not truncated, so a
        // Button whose Content changes from "OK" to "Save" gets different facts.
        var text = NodeText.Extract(node);
        if (text is not null)
        {
            properties["text"] = text;
        }

        return properties;
    }

    /// <summary>
    /// Fixed lowercase literals, because bool.ToString gives "True" and "False".
    /// </summary>
    private static string Bool(bool value) => value ? "true" : "false";
}
