/*
 * Builds, in code, the data templates the results view uses: a layer picker with its choice rows,
 * a metric overview row and a comment group. Each FuncDataTemplate ignores its arguments and
 * creates new controls for every item, and those controls bind by property name to the item they
 * display, so names such as "Choices", "Fill" or "AverageText" must match the view model types
 * named in the templates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
{
    // Level picker: the story layer the reading is run against.
    private static IDataTemplate CreateLevelSelectorTemplate() =>
        new FuncDataTemplate<BetaLevelSelectorVm>((_, _) => CreateLevelSelector());

    private static Control CreateLevelSelector()
    {
        // The item template lays out each entry of Choices, while the closed box shows the
        // selected entry with the same layout.
        var comboBox = new ComboBox
        {
            MinWidth = 130,
            ItemTemplate = new FuncDataTemplate<BetaLevelChoice>((_, _) => CreateLevelChoiceItem())
        };
        comboBox.Classes.Add("filter-control");
        // Hidden when the view model's HasChoice is false, such as when there is no layer to
        // choose.
        comboBox.Bind(Visual.IsVisibleProperty, new Binding("HasChoice"));
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        // TwoWay so that a choice made in the picker is written back to Selected; with the
        // default mode the picker would only mirror the view model and a user's choice would not
        // reach it.
        comboBox.Bind(ComboBox.SelectedItemProperty, new Binding("Selected") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(comboBox, "The story layer used for this reading.");
        return comboBox;
    }

    private static Control CreateLevelChoiceItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        // The tooltip sits on the whole row, so hovering over either the icon or the label shows
        // the choice's Description.
        panel.Bind(ToolTip.TipProperty, new Binding("Description"));

        var icon = new PhosphorIcon
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Every choice shows the same icon. It comes from the "IconLayer" resource through an
        // observable, so the icon follows that resource if it changes, for example with the theme.
        icon.Bind(PhosphorIcon.IconProperty, icon.GetResourceObservable("IconLayer"));
        panel.Children.Add(icon);

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        panel.Children.Add(title);

        return panel;
    }

    // One overview row per metric: label, score meter and the formatted score.
    private static IDataTemplate CreateMetricOverviewRowTemplate() =>
        new FuncDataTemplate<BetaMetricOverviewRowVm>((_, _) => CreateMetricOverviewRow());

    private static Control CreateMetricOverviewRow()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

        // A MaxWidth of 130 with ellipsis trimming stops a long metric title from pushing the
        // meter and score to the right.
        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 130,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Title"));
        label.Classes.Add("chrome-meta");
        panel.Children.Add(label);

        // Fill is read as a fraction from 0 to 1. A Fill of 0.75 fills three quarters of the
        // 64-pixel bar, and values outside that range are clamped. MinWidth 0 lets the fixed width
        // apply even if a style sets a larger minimum.
        var meter = new ProgressBar
        {
            Width = 64,
            MinWidth = 0,
            Minimum = 0,
            Maximum = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        meter.Classes.Add("meter");
        meter.Bind(ProgressBar.ValueProperty, new Binding("Fill"));
        panel.Children.Add(meter);

        var value = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        value.Bind(TextBlock.TextProperty, new Binding("AverageText"));
        // The brush is read from resources through an observable, so it updates when the resource
        // changes.
        value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("TextFillColorPrimaryBrush"));
        panel.Children.Add(value);

        return panel;
    }

    /// <summary>
    /// Each comment group is built by BuildCommentGroup for a BetaCommentGroupVm item.
    /// </summary>
    private static IDataTemplate CreateCommentGroupTemplate() =>
        new FuncDataTemplate<BetaCommentGroupVm>((_, _) => BuildCommentGroup());
}
