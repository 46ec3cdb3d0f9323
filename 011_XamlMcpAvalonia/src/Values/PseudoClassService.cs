/*
 * Turns a pseudo-class on or off for a registered StyledElement and returns the element's class
 * list afterwards; other node kinds and empty names are rejected.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Avalonia.Values;

/// <summary>
/// inspector.setPseudoClass backend: adds or removes a pseudo-class through the element's
/// <see cref="IPseudoClasses"/> with the leading ':' normalized; StyledElement-only, a
/// typed error on other node kinds.
/// </summary>
public sealed class PseudoClassService
{
    private readonly NodeRegistry _nodes;

    public PseudoClassService(NodeRegistry nodes)
    {
        _nodes = nodes;
    }

    public PseudoClassResult Set(PseudoClassRequest request)
    {
        var node = _nodes.Resolve(request.Ref);
        if (node is not StyledElement styled)
        {
            throw new InspectorRpcException(
                InspectorErrorCode.InvalidParams,
                $"node {node.GetType().Name} is not a StyledElement");
        }

        if (string.IsNullOrEmpty(request.Name))
        {
            throw new InspectorRpcException(
                InspectorErrorCode.InvalidParams,
                "pseudo-class name must not be empty");
        }

        // A leading colon is added when missing, so "pointerover" and ":pointerover" both become
        // ":pointerover".
        var name = request.Name[0] == ':' ? request.Name : ":" + request.Name;
        // Edits go through the IPseudoClasses view of Classes rather than through Classes' own Add
        // and Remove.
        IPseudoClasses classes = styled.Classes;
        if (request.On)
        {
            classes.Add(name);
        }
        else
        {
            classes.Remove(name);
        }

        // The reply lists every entry in Classes after the change.
        return new PseudoClassResult(styled.Classes.ToList(), null, null);
    }
}
