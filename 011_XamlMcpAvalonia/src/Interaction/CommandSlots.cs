using System.Collections.Generic;
using System.Windows.Input;
using Avalonia;
using XamlMcp.Avalonia.Values;
using XamlMcp.Protocol;

namespace XamlMcp.Avalonia.Interaction;

/// <summary>
/// Finds every property whose value is an <see cref="ICommand"/>, together with its optional
/// <c>&lt;Owner&gt;.&lt;Name&gt;Parameter</c> sibling.
/// </summary>
public static class CommandSlots
{
    /// <summary>
    /// Each ICommand-typed property yields one slot, in the order CollectAll returns them, whether
    /// or not it currently holds a value.
    /// </summary>
    public static IReadOnlyList<(AvaloniaProperty command, AvaloniaProperty? parameter)> Discover(AvaloniaObject node)
    {
        var properties = AvaloniaPropertyCollection.CollectAll(node);
        var slots = new List<(AvaloniaProperty, AvaloniaProperty?)>();
        foreach (var property in properties)
        {
            if (!typeof(ICommand).IsAssignableFrom(property.PropertyType))
            {
                continue;
            }

            // The parameter must share the command's owner type and be named exactly
            // <Name>Parameter, e.g. Command pairs with CommandParameter.
            var parameter = properties.Find(candidate =>
                candidate.OwnerType == property.OwnerType
                && System.StringComparer.Ordinal.Equals(candidate.Name, property.Name + "Parameter"));
            slots.Add((property, parameter));
        }

        return slots;
    }

    /// <summary>
    /// Describes a command slot for <c>ui.getNode</c>; a throwing <c>CanExecute</c>
    /// degrades to <c>false</c> rather than failing the node read.
    /// </summary>
    public static CommandSlotDto Describe(
        AvaloniaObject node,
        (AvaloniaProperty command, AvaloniaProperty? parameter) slot)
    {
        var command = (ICommand?)node.GetValue(slot.command);
        var parameter = slot.parameter is not null ? node.GetValue(slot.parameter) : null;
        bool canExecute;
        try
        {
            // An unbound command reports false, the same as a CanExecute that returns false or
            // throws.
            canExecute = command?.CanExecute(parameter) ?? false;
        }
        catch (System.Exception)
        {
            canExecute = false;
        }

        return new CommandSlotDto(slot.command.OwnerType.Name, slot.command.Name, slot.parameter?.Name, canExecute);
    }
}
