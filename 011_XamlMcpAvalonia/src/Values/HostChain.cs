using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Styling;

namespace XamlMcp.Avalonia.Values;

/// <summary>
/// Reads a styling <see cref="IResourceHost"/>'s three surfaces - its own
/// <see cref="IResourceDictionary"/>, its <see cref="Styles"/>, and its
/// <see cref="ThemeVariant"/> - off whatever <see cref="AvaloniaObject"/> backs a node.
/// </summary>
internal static class HostSurfaces
{
    /// <summary>The host's own resource dictionary, or null when it exposes none.</summary>
    public static IResourceDictionary? ResourcesOf(object host) => host switch
    {
        StyledElement styled => styled.Resources,
        Application application => application.Resources,
        _ => null,
    };

    /// <summary>The host's own styles; null is a legal non-match, not an error condition.</summary>
    public static Styles? StylesOf(object host) => host switch
    {
        StyledElement styled => styled.Styles,
        Application application => application.Styles,
        _ => null,
    };

    /// <summary>
    /// The theme variant the host is actually running under. Null when the host is
    /// neither an element nor an application.
    /// </summary>
    public static ThemeVariant? ThemeVariantOf(object host) => host switch
    {
        StyledElement styled => styled.ActualThemeVariant,
        Application application => application.ActualThemeVariant,
        _ => null,
    };
}

/// <summary>
/// Walks the styling-host chain a value can be defined on, innermost first: the node
/// itself, each enclosing styling element, then the <see cref="Application"/> at the
/// root. The walk rides Avalonia's <see cref="LogicalExtensions.GetLogicalAncestors"/>.
/// </summary>
internal static class LogicalHostChain
{
    /// <summary>
    /// Yields the node itself first, then each StyledElement among its logical ancestors, innermost
    /// first, and always ends with Application.Current when one exists. A node that is not a
    /// StyledElement contributes only the application.
    /// </summary>
    public static IEnumerable<AvaloniaObject> Walk(AvaloniaObject node)
    {
        if (node is StyledElement styled)
        {
            yield return styled;
            // Logical ancestors that are not StyledElement have no resources or styles to read, so
            // they are skipped without ending the walk.
            foreach (var ancestor in styled.GetLogicalAncestors())
            {
                if (ancestor is StyledElement styledAncestor)
                {
                    yield return styledAncestor;
                }
            }
        }

        // This runs even when the node is not a StyledElement, so application-level resources are
        // always reachable from any node.
        if (Application.Current is { } application)
        {
            yield return application;
        }
    }
}
