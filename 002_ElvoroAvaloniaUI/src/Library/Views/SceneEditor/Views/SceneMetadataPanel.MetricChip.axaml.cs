/*
 * Builds, in code, the visual for each metric row of the scene metadata panel: a chip button
 * showing a metric's name and value that opens a flyout for editing it. Every binding is a
 * property path with no explicit source, so it resolves against the data context the chip inherits
 * from the item it is generated for. Edits reach the row through the slider's and text box's
 * two-way bindings and the stepper and remove commands. The text box's key and focus events and
 * the flyout's close event are routed to handlers of this partial class.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Views;

public partial class SceneMetadataPanel : BoundViewControl<SceneEditorViewModel>
{
    /// <summary>
    /// Each read of this property returns a new template, and the factory ignores both the item and
    /// the name scope it is given, so each item gets a freshly built chip whose bindings pick up
    /// that item through the inherited data context.
    /// </summary>
    public FuncDataTemplate<SceneMetricRowVm> MetricChipTemplate =>
        new((_, _) => BuildMetricChip());

    /// <summary>
    /// Chip layout: the chip shows KeyName and ValueText, and its flyout holds a header, a slider,
    /// steppers, a hint and a remove button.
    /// </summary>
    private Control BuildMetricChip()
    {
        var flyoutPanel = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(4),
            MinWidth = 180,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var icon = new PhosphorIcon
        {
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The header icon's glyph and tint both come from the row, so the header matches the
        // metric's own icon and colour.
        icon.Bind(PhosphorIcon.IconProperty, new Binding("IconGlyph"));
        icon.Bind(PhosphorIcon.ForegroundProperty, new Binding("ColorHex"));
        headerRow.Children.Add(icon);

        var header = new TextBlock
        {
            Classes = { "header-group" },
            VerticalAlignment = VerticalAlignment.Center,
        };
        header.Bind(TextBlock.TextProperty, new Binding("KeyName"));
        headerRow.Children.Add(header);
        flyoutPanel.Children.Add(headerRow);

        // With snapping and a tick step of 1, dragging only yields whole values between the bound
        // SliderMin and SliderMax.
        var slider = new Slider
        {
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            MinWidth = 150,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        slider.Bind(RangeBase.MinimumProperty, new Binding("SliderMin"));
        slider.Bind(RangeBase.MaximumProperty, new Binding("SliderMax"));
        // TwoWay binding lets slider drags write SliderValue straight back to the row while the popup is
        // open.
        slider.Bind(RangeBase.ValueProperty, new Binding("SliderValue") { Mode = BindingMode.TwoWay });
        flyoutPanel.Children.Add(slider);

        var stepperRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var decrement = new Button
        {
            Classes = { "tool", "compact-control", "stepper-control" },
            Content = "−",
        };
        // The stepper buttons change the value only through the row's commands; their enabled
        // state follows whatever those commands report.
        decrement.Bind(Button.CommandProperty, new Binding("DecrementCommand"));
        stepperRow.Children.Add(decrement);

        var valueBox = new TextBox();
        // The badge on the chip binds the same ValueText, so text typed here and the value shown
        // on the closed chip come from one row property.
        valueBox.Bind(TextBox.TextProperty, new Binding("ValueText") { Mode = BindingMode.TwoWay });
        // The key and focus handlers are attached per chip, so each generated text box reports to
        // the same panel methods.
        valueBox.KeyDown += OnMetricValueBoxKeyDown;
        valueBox.LostFocus += OnMetricValueBoxLostFocus;
        valueBox.Classes.Add("compact-control");
        valueBox.Classes.Add("stepper-value");
        stepperRow.Children.Add(valueBox);

        var increment = new Button
        {
            Classes = { "tool", "compact-control", "stepper-control" },
            Content = "+",
        };
        increment.Bind(Button.CommandProperty, new Binding("IncrementCommand"));
        stepperRow.Children.Add(increment);
        flyoutPanel.Children.Add(stepperRow);

        var hint = new TextBlock
        {
            Classes = { "meta" },
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        // RangeHint is read-only text under the steppers, shown centred.
        hint.Bind(TextBlock.TextProperty, new Binding("RangeHint"));
        flyoutPanel.Children.Add(hint);

        var remove = new Button { Classes = { "ghost-add" } };
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        // The button's content is a plain text block, so the accessible name is set directly on
        // the button.
        AutomationProperties.SetName(remove, "Remove metric");
        var removeText = new TextBlock { Text = "Remove metric" };
        // GetResourceObservable looks up the resource through this control's resource chain and
        // pushes a new value when that resource changes, so the danger colour follows theme
        // switches.
        removeText.Bind(TextBlock.ForegroundProperty, removeText.GetResourceObservable("ButtonDangerBrush"));
        remove.Content = removeText;
        flyoutPanel.Children.Add(remove);

        var flyout = new Flyout
        {
            Placement = PlacementMode.Bottom,
            Content = flyoutPanel,
        };
        // Closed fires however the flyout is dismissed, including a click outside it.
        flyout.Closed += OnMetricValueFlyoutClosed;

        var chip = new Button { Classes = { "chip-button", "color-chip" } };
        ToolTip.SetTip(chip, "Set value");
        // Assigning the flyout to the button makes a click on the chip open it, placed below the
        // chip.
        chip.Flyout = flyout;

        var chipContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };

        var chipLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        chipLabel.Bind(TextBlock.TextProperty, new Binding("KeyName"));
        chipLabel.Classes.Add("header-card");
        chipLabel.Bind(TextBlock.ForegroundProperty, chipLabel.GetResourceObservable("TextFillColorPrimaryBrush"));
        chipContent.Children.Add(chipLabel);

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        // Hit testing skips the badge, so pointer input over it goes to the chip button
        // underneath.
        var badge = new Border
        {
            Classes = { "badge" },
            IsHitTestVisible = false,
            Child = badgeText,
        };
        chipContent.Children.Add(badge);

        chip.Content = chipContent;
        return chip;
    }
}
