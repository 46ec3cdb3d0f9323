using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Loader;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace Elvoro.AvaloniaUI.Shared.Hierarchy;

public partial class HierarchyTreeControl : UserControl
{
    [SuppressMessage("Style", "AXSG008:Use AvaloniaProperty", Justification = "Avalonia 12 Styled<> replacement is Register<,,>")]
    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<HierarchyTreeControl, IEnumerable?>(nameof(ItemsSource));

    /// <summary>
    /// Defaults to TwoWay so a host can bind SelectedItem without specifying a mode and still
    /// receive the user's clicks.
    /// </summary>
    [SuppressMessage("Style", "AXSG008:Use AvaloniaProperty", Justification = "Avalonia 12 Styled<> replacement is Register<,,>")]
    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<HierarchyTreeControl, object?>(nameof(SelectedItem), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    [SuppressMessage("Style", "AXSG008:Use AvaloniaProperty", Justification = "Avalonia 12 Styled<> replacement is Register<,,>")]
    public static readonly StyledProperty<SelectionMode> SelectionModeProperty =
        AvaloniaProperty.Register<HierarchyTreeControl, SelectionMode>(nameof(SelectionMode));

    public HierarchyTreeControl()
    {
        InitializeComponent();
    }

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public SelectionMode SelectionMode
    {
        get => GetValue(SelectionModeProperty);
        set => SetValue(SelectionModeProperty, value);
    }

    public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

    /// <summary>
    /// Fires when a leaf row or a group header with a non-null payload is clicked.
    /// Hosts subscribe and dispatch on type.
    /// </summary>
    public event EventHandler<HierarchyNodeInvokedEventArgs>? NodeInvoked;

    private void OnTreeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is TreeView treeView)
        {
            // SetCurrentValue is used instead of the SelectedItem setter so that a host binding on
            // SelectedItem is not replaced by a local value, and two-way sync keeps working.
            SetCurrentValue(SelectedItemProperty, treeView.SelectedItem);
        }

        // This is raised after SelectedItem is updated, so handlers that read SelectedItem see the
        // new selection.
        SelectionChanged?.Invoke(this, e);
    }

    /// <summary>Leaf-row click — fires from the row Button's Click; the payload is the button's DataContext.</summary>
    private void OnPickerEntityInvoked(object? sender, RoutedEventArgs e)
    {
        // A picker row wraps the caller's entity; the payload is that entity (the row's Source),
        // not the wrapper. A null DataContext raises nothing.
        if (sender is Control control && control.DataContext is { } item)
        {
            var entity = item is Picker.PickerEntityRow row ? row.Source : item;
            NodeInvoked?.Invoke(this, new HierarchyNodeInvokedEventArgs(entity));
        }
    }

    /// <summary>Group-header click — the header is a Button whose Tag carries the group's payload.</summary>
    private void OnPickerGroupHeaderInvoked(object? sender, RoutedEventArgs e)
    {
        // Tag holds HeaderEntity. When it is null, no event is raised; the template also hides
        // this Button in that case and shows a plain header instead.
        if (sender is Control control && control.Tag is { } payload)
        {
            NodeInvoked?.Invoke(this, new HierarchyNodeInvokedEventArgs(payload));
        }
    }
}
