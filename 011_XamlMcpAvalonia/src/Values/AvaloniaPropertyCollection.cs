using Avalonia;

namespace XamlMcp.Avalonia.Values;

/// <summary>
/// Collects every registered <see cref="AvaloniaProperty"/> relevant to a node: its registered and
/// registered-attached properties, without duplicates.
/// </summary>
internal static class AvaloniaPropertyCollection
{
    public static List<AvaloniaProperty> CollectAll(AvaloniaObject node)
    {
        IReadOnlyList<AvaloniaProperty> registered = AvaloniaPropertyRegistry.Instance.GetRegistered(node);
        // Attached properties are looked up by runtime type and can overlap the registered list,
        // hence the duplicate check below.
        IReadOnlyList<AvaloniaProperty> attached = AvaloniaPropertyRegistry.Instance.GetRegisteredAttached(node.GetType());

        // Registered properties come first in their original order, and attached ones follow.
        var all = new List<AvaloniaProperty>(registered.Count + attached.Count);
        all.AddRange(registered);
        foreach (AvaloniaProperty property in attached)
        {
            if (!all.Contains(property))
            {
                all.Add(property);
            }
        }

        return all;
    }
}
