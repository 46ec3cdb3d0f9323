/*
 * Builds, in code rather than markup, the visual tree for one results row and the snapshot peek
 * view, as static factories nested inside ResultsView. The row is a vertical stack: a three-column
 * grid holding a status icon, a location label and a move picker, followed by a summary line.
 * Every dynamic value comes from bindings by property path. The tree therefore holds no direct
 * view-model reference and resolves against whatever DataContext it inherits once placed in the
 * view.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
{
    private static class ResultsViewBuilder
    {
        public static object BuildResultsPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Spacing = 1,
                Margin = new Thickness(0, 2, 0, 2)
            };
            // The tooltip sits on the whole stack, so hovering anywhere in the row, the summary
            // line included, shows LocationTooltip.
            panel.Bind(ToolTip.TipProperty, new Binding("LocationTooltip"));

            // Auto,*,Auto gives the icon and picker their natural widths and lets the label take
            // the rest. When space is short the label shrinks and trims with an ellipsis instead
            // of pushing the picker out.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 6
            };
            panel.Children.Add(grid);

            // A plain Panel overlays its children, so both icons share this 16-pixel slot. For a
            // boolean IsResolved their opposite bindings leave exactly one of them visible.
            var iconPanel = new Panel
            {
                Width = 16,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(iconPanel, 0);
            grid.Children.Add(iconPanel);

            var folderIcon = new PhosphorIcon
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            folderIcon.Classes.Add("row-icon");
            folderIcon.Bind(Visual.IsVisibleProperty, new Binding("IsResolved"));
            // Binding to the resource observable, rather than reading the resource once, lets the
            // icon follow later changes to what IconFolder resolves to.
            folderIcon.Bind(PhosphorIcon.IconProperty, folderIcon.GetResourceObservable("IconFolder"));
            iconPanel.Children.Add(folderIcon);

            var brokenLinkIcon = new PhosphorIcon
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            brokenLinkIcon.Classes.Add("row-icon");
            brokenLinkIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsResolved"));
            brokenLinkIcon.Bind(PhosphorIcon.IconProperty, brokenLinkIcon.GetResourceObservable("IconBrokenLink"));
            iconPanel.Children.Add(brokenLinkIcon);

            var label = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding("LocationLabel"));
            label.BindClass("broken-link", new Binding("IsOrphaned"), null);
            grid.Children.Add(label);

            var movePicker = new EntityPickerControl
            {
                Mode = EntityPickerMode.Single,
                FlyoutMinWidth = 0,
                TriggerMinWidth = 0,
                Header = "Move to…",
                Placeholder = "Move responses to…"
            };
            Grid.SetColumn(movePicker, 2);
            movePicker.Bind(Visual.IsVisibleProperty, new Binding("CanMove"));
            movePicker.Bind(EntityPickerControl.ItemsSourceProperty, new Binding("MoveTargets"));
            // The explicit TwoWay mode lets a choice made in the picker write SelectedMoveTarget
            // back to the bound model.
            movePicker.Bind(EntityPickerControl.SelectedItemProperty, new Binding("SelectedMoveTarget") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(movePicker, "Move this feedback to a place the story still has");
            AutomationProperties.SetName(movePicker, "Move responses to");
            grid.Children.Add(movePicker);

            var meta = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            meta.Bind(TextBlock.TextProperty, new Binding("Summary"));
            meta.Classes.Add("chrome-meta");
            // When HasSummary is false the line is hidden, so the row collapses to its single grid
            // line.
            meta.Bind(Visual.IsVisibleProperty, new Binding("HasSummary"));
            panel.Children.Add(meta);

            return panel;
        }

        public static object BuildSnapshotPeekView(IServiceProvider serviceProvider)
        {
            // A new view is created on each call, so callers never share an instance.
            return new BetaSnapshotPeekView();
        }
    }
}
