/*
 * Builds, in code, the visual tree for one review-kind group: a two-column grid with a collapsible
 * section on the left and a mute button on the right. Every shown value comes from bindings
 * against the data context the grid inherits, namely IsExpanded, IconKind, IconBrush, Label,
 * Count, Explanation, Rows and IgnoreTypeCommand. The section body lists the group's finding rows
 * through an ItemsControl whose template calls Build_5 with the same service provider given to
 * Build_4.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage;

public partial class DetailsView : UserControl
{
    private partial class XamlClosure_3
    {
        public static object Build_4(IServiceProvider param)
        {
            // The star column takes the remaining width for the section, while the Auto column is
            // only as wide as the button, so the button stays at the right edge.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(0, GridUnitType.Auto)
                },
                ColumnSpacing = 8
            };

            var section = new Expander();
            grid.Children.Add(section);
            Grid.SetColumn(section, 0);
            section.Classes.Add("section");
            // TwoWay writes the user's expand or collapse back to IsExpanded and still lets the
            // view model open or close the section.
            section.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            section.Header = header;

            var icon = new PhosphorIcon();
            header.Children.Add(icon);
            icon.Bind(PhosphorIcon.IconProperty, new Binding("IconKind"));
            icon.Bind(PhosphorIcon.ForegroundProperty, new Binding("IconBrush"));
            icon.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock();
            header.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Label"));
            title.Classes.Add("header-section");
            title.VerticalAlignment = VerticalAlignment.Center;

            var badge = new Border();
            header.Children.Add(badge);
            badge.Classes.Add("badge");
            var badgeText = new TextBlock();
            badge.Child = badgeText;
            // Count goes straight to Text, so a non-string value is turned into text by the
            // binding.
            badgeText.Bind(TextBlock.TextProperty, new Binding("Count"));

            var body = new StackPanel
            {
                Spacing = 12,
                Margin = new Thickness(0, 6, 0, 10)
            };
            section.Content = body;

            var text = new TextBlock();
            body.Children.Add(text);
            text.Bind(TextBlock.TextProperty, new Binding("Explanation"));
            text.Classes.Add("body");
            // The inset follows the resource; without it the text keeps its default margin.
            text.Bind(Layoutable.MarginProperty, text.GetResourceObservable("CoverageRowTextInset"));
            text.TextWrapping = TextWrapping.Wrap;

            var rows = new ItemsControl();
            body.Children.Add(rows);
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            // The template ignores its arguments and builds each finding row with the same
            // service provider, so rows resolve resources the same way as this item.
            rows.ItemTemplate = new FuncDataTemplate<ReviewFindingRowVm>((_, _) => (Control)Build_5(param));

            var mute = new Button();
            grid.Children.Add(mute);
            // Column 1 puts the button beside the whole expander rather than inside its header,
            // and top alignment keeps it level with the header when the section opens.
            Grid.SetColumn(mute, 1);
            mute.Classes.Add("row-action");
            mute.Bind(Button.CommandProperty, new Binding("IgnoreTypeCommand"));
            mute.VerticalAlignment = VerticalAlignment.Top;
            ToolTip.SetTip(mute, "Mute check");
            // The button shows only an icon, so the tooltip text is repeated as the automation
            // name for screen readers.
            AutomationProperties.SetName(mute, "Mute check");

            var muteIcon = new PhosphorIcon();
            mute.Content = muteIcon;
            // The icon comes from a resource lookup, not the data context, so it is the same for
            // every group and follows changes to IconMute.
            muteIcon.Bind(PhosphorIcon.IconProperty, muteIcon.GetResourceObservable("IconMute"));

            return grid;
        }
    }
}
