/*
 * Builds the picker flyout's open behaviour and the controls for the type chips and per-type
 * sections. The open handler updates open-state fields and the button's class, then seeds the
 * filter. Focus and highlight visuals are deferred to a later dispatcher pass. The chip and
 * section builders return controls whose values come from reflection bindings on the data context.
 * Their data objects must therefore expose "TypeName", "Icon", "IconWeight", "IconColorHex" and,
 * for sections, "Items".
 */
namespace Elvoro.AvaloniaUI.Shared.Picker;

using System;
using global::Avalonia;
using global::Avalonia.Automation;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Data.Converters;
using global::Avalonia.Input;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using global::Avalonia.Threading;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Controls;

public partial class EntityPickerControl : UserControl
{
    /// <summary>Open handler for the picker flyout: raises PickerOpened,
    /// marks the button open, attaches capture-phase containment for the
    /// search box once, seeds the filter from the current selection and
    /// focuses the search box.</summary>
    void AttachPickerOpened(FlyoutBase flyout, Control content)
    {
        // Each call adds a new handler, and the lambda keeps the passed content for resolving the
        // search box on every open.
        flyout.Opened += (_, _) =>
        {
            PickerOpened?.Invoke(this, EventArgs.Empty);
            _isFlyoutOpen = true;
            PickerButton.Classes.Add(OpenClass);
            // This must run before the _searchBox check below, which reads the field it resolves.
            ResolveSearchBox(content);
            // Opened fires on every opening, so the flag keeps Attach from running again on the
            // same content after the first open.
            if (!_containmentAttached)
            {
                PeekInputContainment.Attach(content);
                _containmentAttached = true;
            }
            // The filter is replaced on every open, so text typed in an earlier session does not
            // carry over.
            SearchText = SeedFilterValue();
            ResetHighlight();
            if (_focusSearchOnOpen
                && _searchBox is { } box)
            {
                // The box captured here is focused later, at Input priority, instead of inside the
                // Opened event. The highlight and selection visuals are applied in the same pass.
                Dispatcher.UIThread.Post(() =>
                {
                    box.Focus();
                    // This puts the caret after the seeded text: "abc" gives index 3, and null
                    // text gives 0.
                    box.CaretIndex = box.Text?.Length ?? 0;
                    ApplyHighlightVisual();
                    ApplySelectedVisual();
                }, DispatcherPriority.Input);
            }
        };
    }

    /// <summary>Horizontal items panel for type chips.</summary>
    static Control BuildTypeItemsPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
    }

    /// <summary>Type chip: icon when the type has one, otherwise a short
    /// wrapped type name.</summary>
    static Control BuildTypeChip()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 0),
        };
        // The tooltip and the automation name both use TypeName, so an icon-only chip still has a
        // readable name.
        panel.Bind(ToolTip.TipProperty, new ReflectionBinding("TypeName"));
        panel.Bind(AutomationProperties.NameProperty, new ReflectionBinding("TypeName"));

        var icon = new PhosphorIcon
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(PhosphorIcon.IconProperty, new ReflectionBinding("Icon"));
        // This and the label's binding test the same Icon value with opposite converters, so only
        // one of icon or label is visible. A null or empty Icon shows the label.
        icon.Bind(Visual.IsVisibleProperty,
            new ReflectionBinding("Icon") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(icon);

        // MaxWidth 50 with wrapping and ellipsis keeps long type names from widening the
        // horizontal chip row.
        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 50,
            TextWrapping = TextWrapping.Wrap,
        };
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("TypeName"));
        label.Bind(Visual.IsVisibleProperty,
            new ReflectionBinding("Icon") { Converter = StringConverters.IsNullOrEmpty });
        panel.Children.Add(label);

        return panel;
    }

    /// <summary>Expandable section per entity type, listing its entities.</summary>
    static Control BuildTypeSection()
    {
        var expander = new Expander
        {
            IsExpanded = true,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 0, 2),
        };
        expander.Classes.Add("section");

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };

        var icon = new PhosphorIcon
        {
            Width = 14,
            Height = 14,
        };
        icon.Bind(PhosphorIcon.IconProperty, new ReflectionBinding("Icon"));
        icon.Bind(PhosphorIcon.WeightProperty, new ReflectionBinding("IconWeight"));
        // The "authored-icon" class is applied only while IconColorHex is non-empty.
        icon.BindClass("authored-icon",
            new ReflectionBinding("IconColorHex") { Converter = StringConverters.IsNotNullOrEmpty }, null);
        icon.Bind(Visual.IsVisibleProperty,
            new ReflectionBinding("Icon") { Converter = StringConverters.IsNotNullOrEmpty });
        header.Children.Add(icon);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("TypeName"));
        header.Children.Add(title);

        expander.Header = header;

        // Each entity in the section is rendered by BuildEntityRow, and the template only matches
        // items that implement IPickerEntity.
        var items = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<IPickerEntity>((_, _) => BuildEntityRow()),
        };
        // The section's data context must supply the entity list through an "Items" property.
        items.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Items"));
        expander.Content = items;

        return expander;
    }
}
