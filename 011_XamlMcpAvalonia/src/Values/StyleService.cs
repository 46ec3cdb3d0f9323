using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Media;
using Avalonia.Styling;
using XamlMcp.Avalonia.Compat;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Protocol;

namespace XamlMcp.Avalonia.Values;

/// <summary>
/// Read-only applied styles.
///
/// Reads the applied style frames through the compat registry when that member resolves.
/// Otherwise it falls back to the style collections on the element's host chain. Those
/// frames report their declared setters as approximations, and the result carries an
/// explicit fallback signal.
/// </summary>
public sealed class StyleService
{
    private readonly NodeRegistry _nodes;
    private readonly CompatMember<Func<AvaloniaObject, IReadOnlyList<StyleFrameInfo>>> _appliedStyleFrames;

    public StyleService(NodeRegistry nodes, CompatMember<Func<AvaloniaObject, IReadOnlyList<StyleFrameInfo>>> appliedStyleFrames)
    {
        _nodes = nodes;
        _appliedStyleFrames = appliedStyleFrames;
    }

    public StylesResult GetStyles(NodeRef nodeRef)
    {
        var node = _nodes.Resolve(nodeRef);
        // When the compat member resolves, the registry's frames are reported as-is and no
        // fallback signal is set.
        if (_appliedStyleFrames.IsResolved)
        {
            var frames = _appliedStyleFrames.Require()(node);
            return new StylesResult(frames.Select(ToDto).ToList(), Degraded: false, DegradationReason: null);
        }

        // Documented fallback: enumerate the visible Style/Styles objects on the element's
        // host parent chain and report their declared setters as approximations.
        var fallback = new List<StyleFrameDto>();
        // Collections are visited in host-chain order starting from the element, so frames closer
        // to the element come first.
        foreach (var styles in CollectStylesCollections(node))
        {
            CollectFallbackFrames(styles, 0, fallback);
        }

        // The fallback result carries the reason the compat member failed, so callers can see why
        // frames are approximate.
        return new StylesResult(fallback, Degraded: true, _appliedStyleFrames.FailureReason);
    }

    private static StyleFrameDto ToDto(StyleFrameInfo frame)
        => new(
            frame.FrameType,
            frame.SelectorText,
            frame.IsActive,
            frame.Priority,
            frame.Setters.Select(setter => new StyleSetterDto(setter.Property, setter.ValueText)).ToList());

    private static IEnumerable<Styles> CollectStylesCollections(AvaloniaObject node)
    {
        foreach (var host in LogicalHostChain.Walk(node))
        {
            var styles = HostSurfaces.StylesOf(host);
            if (styles != null)
            {
                yield return styles;
            }
        }
    }

    private static void CollectFallbackFrames(IEnumerable<IStyle> styles, int depth, List<StyleFrameDto> result)
    {
        foreach (var style in styles)
        {
            switch (style)
            {
                case Style node:
                    result.Add(BuildFallbackFrame(node));
                    break;
                // Only one level of nested Styles is walked; deeper Styles collections inside a
                // nested one are skipped, and non-Style, non-Styles entries are ignored.
                case Styles nested when depth == 0:
                    CollectFallbackFrames(nested, depth + 1, result);
                    break;
            }
        }
    }

    private static StyleFrameDto BuildFallbackFrame(Style style)
    {
        var setters = new List<StyleSetterDto>();
        foreach (var setterBase in style.Setters)
        {
            if (setterBase is Setter setter)
            {
                var encoded = ValueCodec.Encode(setter.Value);
                // A setter whose value has no text form reports its summary instead; a setter
                // without a property reports "?".
                setters.Add(new StyleSetterDto(setter.Property?.Name ?? "?", encoded.Text ?? encoded.Summary));
            }
        }

        // Fallback frames cannot know whether the selector currently matches, so every frame
        // reports inactive with priority "Unknown".
        return new StyleFrameDto("Style", style.Selector?.ToString(), IsActive: false, "Unknown", setters);
    }
}
