/*
 * Serves property inspection and editing for a registered node. GetProps lists every Avalonia
 * property the node carries, optionally narrowed by name, with each row's owner, type, encoded
 * value, priority and read-only flag, plus the automation patterns and command slots a Control
 * exposes. SetProp resolves one property by name and optional owner, clears or sets it, and reads
 * the result back. Nodes come from the shared NodeRegistry, and failures surface as
 * InspectorRpcException with a typed error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Diagnostics;
using XamlMcp.Avalonia.Interaction;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Avalonia.Values;

/// <summary>
/// inspector.getProps / inspector.setProp backend over the AvaloniaProperty registry;
/// ownership is <c>OwnerType</c>.
/// </summary>
public sealed class PropertyService
{
    private readonly NodeRegistry _nodes;

    public PropertyService(NodeRegistry nodes)
    {
        _nodes = nodes;
    }

    public PropsResult GetProps(PropsRequest request)
    {
        var node = _nodes.Resolve(request.Ref);
        var all = AvaloniaPropertyCollection.CollectAll(node);
        var rows = new List<PropertyInfoDto>(all.Count);
        foreach (var property in all)
        {
            // The filter is a case-insensitive substring match on the property name; a null or
            // empty filter keeps every property, so "back" would keep Background.
            if (!string.IsNullOrEmpty(request.Filter)
                && property.Name.IndexOf(request.Filter!, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            rows.Add(BuildRow(node, property));
        }

        // Sorting by owner type name and then by property name, both ordinal, gives a stable order
        // whatever order the properties were collected in.
        rows.Sort(static (a, b) =>
        {
            var byOwner = string.CompareOrdinal(a.OwnerType, b.OwnerType);
            return byOwner != 0 ? byOwner : string.CompareOrdinal(a.Name, b.Name);
        });

        IReadOnlyList<string> patterns;
        IReadOnlyList<CommandSlotDto> commands;
        // Only a Control gets an automation peer and command slots; any other node reports empty
        // pattern and command lists.
        if (node is Control ownControl)
        {
            (patterns, commands) = DiscoverPatternsAndCommandSlots(ownControl);
        }
        else
        {
            (patterns, commands) =
                (Array.Empty<string>(), Array.Empty<CommandSlotDto>());
        }

        return new PropsResult(rows, patterns, commands);
    }

    private static (IReadOnlyList<string> Patterns, IReadOnlyList<CommandSlotDto> Commands)
        DiscoverPatternsAndCommandSlots(Control control)
    {
        var peer = ControlAutomationPeer.CreatePeerForElement(control);
        var patterns = new List<string>();
        // Each ProviderVerbs entry pairs a support test on the peer with the verbs it unlocks, and
        // every matching entry appends its verbs in table order.
        foreach (var (supports, verbs) in ActionPatterns.ProviderVerbs)
        {
            if (supports(peer))
            {
                patterns.AddRange(verbs);
            }
        }

        var commands = CommandSlots.Discover(control).Select(slot => CommandSlots.Describe(control, slot)).ToList();
        // The extra "command" pattern is added only when at least one command slot was found.
        if (commands.Count > 0)
        {
            patterns.Add("command");
        }

        return (patterns, commands);
    }

    public SetPropResult SetProp(SetPropRequest request)
    {
        var node = _nodes.Resolve(request.Ref);
        var property = ResolveProperty(node, request.Owner, request.Name);
        // Read-only properties are rejected before any conversion or mutation is tried.
        if (property.IsReadOnly)
        {
            throw new InspectorRpcException(
                InspectorErrorCode.NotSettable,
                $"property '{property.Name}' is read-only");
        }

        // An Unset value clears the local value instead of storing one.
        if (request.Value.Kind == ValueKind.Unset)
        {
            Mutate(property, () => node.ClearValue(property));
        }
        else
        {
            // Conversion to the property's declared type runs before and outside Mutate, so only
            // the set itself is wrapped by Mutate's error translation.
            var converted = ValueCodec.ConvertForSet(request.Value, property.PropertyType);
            Mutate(property, () => node.SetValue(property, converted));
        }

        // Value and priority are read back after the change, so the reply reports what the
        // property now holds rather than echoing the request.
        return new SetPropResult(ValueCodec.Encode(node.GetValue(property)), GetPriority(node, property), null, null);
    }

    /// <summary>
    /// Runs the change and turns any failure other than an InspectorRpcException into an
    /// InvalidParams error that names the property; an InspectorRpcException thrown inside passes
    /// through unchanged.
    /// </summary>
    private static void Mutate(AvaloniaProperty property, Action mutate)
    {
        try
        {
            mutate();
        }
        catch (Exception ex) when (ex is not InspectorRpcException)
        {
            throw new InspectorRpcException(
                InspectorErrorCode.InvalidParams,
                $"set failed for '{property.Name}': {ex.Message}");
        }
    }

    private static AvaloniaProperty ResolveProperty(AvaloniaObject node, string? owner, string name)
    {
        // Names match exactly and ordinally; a given owner is compared with the owner type's
        // simple name, so a name shared by two owners fails as ambiguous until owner picks one of
        // them.
        var all = AvaloniaPropertyCollection.CollectAll(node)
            .Where(p => string.Equals(p.Name, name, StringComparison.Ordinal))
            .ToList();
        if (!string.IsNullOrEmpty(owner))
        {
            all = all.Where(p => string.Equals(p.OwnerType.Name, owner, StringComparison.Ordinal)).ToList();
        }

        if (all.Count == 0)
        {
            throw new InspectorRpcException(
                InspectorErrorCode.InvalidParams,
                $"no property '{name}' on {node.GetType().Name}");
        }

        if (all.Count > 1)
        {
            // The candidate owners are listed in ordinal order so the caller can retry with one of
            // them.
            var owners = all.Select(p => p.OwnerType.Name).OrderBy(o => o, StringComparer.Ordinal);
            throw new InspectorRpcException(
                InspectorErrorCode.InvalidParams,
                $"property '{name}' is ambiguous - specify owner: {string.Join(", ", owners)}");
        }

        return all[0];
    }

    private static PropertyInfoDto BuildRow(AvaloniaObject node, AvaloniaProperty property) =>
        new(
            property.OwnerType.Name,
            property.Name,
            property.PropertyType.Name,
            GetValue(node, property),
            GetPriority(node, property),
            property.IsReadOnly);

    private static ValueDto GetValue(AvaloniaObject node, AvaloniaProperty property)
    {
        try
        {
            // A getter that throws yields an Error-kind value carrying the exception type name, so
            // one failing property does not abort the whole listing.
            return ValueCodec.Encode(node.GetValue(property));
        }
        catch (Exception ex)
        {
            // throwing getter - snapshot survives with the error text
            return new ValueDto(ValueKind.Error, null, property.PropertyType.Name, $"<{ex.GetType().Name} in getter>", false);
        }
    }

    private static string GetPriority(AvaloniaObject node, AvaloniaProperty property)
    {
        try
        {
            var diagnostic = node.GetDiagnostic(property);
            // A priority whose integer value is int.MaxValue is reported as "Unset", any other as
            // its enum name; a failed diagnostic read also falls back to "Unset".
            return (int)diagnostic.Priority == int.MaxValue ? "Unset" : diagnostic.Priority.ToString();
        }
        catch (Exception)
        {
            return "Unset";
        }
    }
}
