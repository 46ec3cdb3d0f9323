/*
 * A navigation row with a fixed id, key, icon and content index, and a label that raises
 * property-change notification when UpdateLabel replaces it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elvoro.AvaloniaUI.Shared.Reordering;

/// <summary>
/// Flat, icon/label sibling for navigation lists. It keeps stable identity,
/// display state, and a content index together without a folder aggregate.
/// </summary>
public class ReorderableNavigationItem : ObservableObject, IReorderNode
{
    private string _label;

    public ReorderableNavigationItem(
        Guid id,
        string key,
        string label,
        string? icon = null,
        int contentIndex = -1,
        bool iconOnly = false)
    {
        Id = id;
        Key = key ?? throw new ArgumentNullException(nameof(key));
        _label = label ?? throw new ArgumentNullException(nameof(label));
        Icon = icon;
        ContentIndex = contentIndex;
        IconOnly = iconOnly;
    }

    public Guid Id { get; }
    public string Key { get; }
    public string Label
    {
        get => _label;
        private set => SetProperty(ref _label, value);
    }

    internal void UpdateLabel(string label)
    {
        // Rejects empty or whitespace labels, while the constructor rejects only null.
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        Label = label;
    }
    public string? Icon { get; }
    public bool IconOnly { get; }
    public int ContentIndex { get; }

    /// <summary>
    /// These are fixed answers to the reorder node contract: a flat row can be dragged but never
    /// contains others or accepts drops into itself. Writes to IsDropInto are ignored.
    /// </summary>
    public bool IsContainer => false;
    public bool IsDragSource => true;

    public bool IsDropInto
    {
        get => false;
        set { }
    }
}
