/*
 * Builds, in code, the item panels and item templates for UsageView's item lists. There are
 * four-column tool buttons, label-and-count rows, and seven-column grids for day headers and days.
 * Each factory returns a new template instance. The templates ignore the item and scope arguments
 * they receive. Instead they bind to properties of each item through its DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Analytics.ViewModels;

namespace Elvoro.AvaloniaUI.Analytics.Views.Usage
{
    public partial class UsageView : UserControl
    {
        /// <summary>
        /// Tool buttons fill rows of four from left to right, so a fifth item wraps to a second
        /// row.
        /// </summary>
        private static ITemplate<Panel?> CreateToolPanelTemplate() =>
            new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 4 });

        private static IDataTemplate CreateToolButtonTemplate() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                var button = new Button
                {
                    [!ContentControl.ContentProperty] = new Binding("Label"),
                    [!Button.CommandProperty] = new Binding("SelectCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsEnabled"),
                    Margin = new Thickness(2, 2, 2, 2),
                    MinWidth = 52,
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };
                button.Classes.Add("tool");
                // Adds or removes the "current" class as IsCurrent changes, so styles can mark the
                // selected tool alongside the fixed "tool" class.
                button.BindClass("current", new Binding("IsCurrent"), null);
                return button;
            });

        private static IDataTemplate CreateValueRowTemplate() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                // The star column gives the label all leftover width, while the Auto column sizes
                // to the count and pushes it to the row's right edge.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 2, 0, 2)
                };

                var label = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Label"),
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 16, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);

                var value = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Count"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                value.Classes.Add("header-section");
                Grid.SetColumn(value, 1);
                grid.Children.Add(value);

                return grid;
            });

        /// <summary>
        /// Uses the same seven-column count as the day panel, so each header takes one column slot
        /// just as a day cell does.
        /// </summary>
        private static ITemplate<Panel?> CreateDayHeaderPanelTemplate() =>
            new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 7 });

        private static IDataTemplate CreateDayHeaderTemplate() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                var header = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("."),
                    TextAlignment = TextAlignment.Center
                };
                header.Classes.Add("header-group");
                return header;
            });

        private static ITemplate<Panel?> CreateDayPanelTemplate() =>
            new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 7 });
    }
}
