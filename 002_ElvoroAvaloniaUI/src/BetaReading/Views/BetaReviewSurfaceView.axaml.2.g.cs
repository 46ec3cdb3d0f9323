namespace Elvoro.AvaloniaUI.BetaReading.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Elvoro.AvaloniaUI.BetaReading.ViewModels;

    /// <summary>
    /// BetaReviewSurfaceView
    /// </summary>
    public partial class BetaReviewSurfaceView : Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_17
        {
            public static object Build_6(IServiceProvider serviceProvider)
            {
                var groupBox = new Border
                {
                    Padding = new Thickness(16, 16, 16, 16),
                    Margin = new Thickness(0, 0, 0, 4),
                };
                groupBox.Classes.Add("group-box");

                var content = new StackPanel { Spacing = 8 };
                groupBox.Child = content;

                var headerGrid = new Grid();
                headerGrid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                };
                content.Children.Add(headerGrid);

                var header = new TextBlock();
                header.Classes.Add("header-section");
                header.Bind(TextBlock.TextProperty, new Binding("LevelName"));
                headerGrid.Children.Add(header);

                var meta = new TextBlock();
                Grid.SetColumn(meta, 1);
                meta.Classes.Add("meta");
                meta.Bind(TextBlock.TextProperty, new Binding("CountText"));
                headerGrid.Children.Add(meta);

                var rows = new ItemsControl();
                rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
                rows.ItemTemplate = new FuncDataTemplate<BetaReviewScorecardRowVm>((_, _) => (Control)Build_7(serviceProvider));
                content.Children.Add(rows);

                return groupBox;
            }

            public static object Build_7(IServiceProvider serviceProvider)
            {
                var rowButton = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                rowButton.Classes.Add("nav-row");
                rowButton.Bind(Button.CommandProperty, new Binding("JumpCommand"));
                rowButton.Bind(Button.CommandParameterProperty, new Binding());

                var content = new StackPanel { Spacing = 4 };
                rowButton.Content = content;

                var title = new TextBlock();
                title.Bind(TextBlock.TextProperty, new Binding("Response.Title"));
                title.Classes.Add("body-primary");
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                content.Children.Add(title);

                var description = new TextBlock();
                description.Bind(TextBlock.TextProperty, new Binding("Response.StoryPath"));
                description.Classes.Add("chrome-meta");
                description.Bind(Visual.IsVisibleProperty, new Binding("Response.StoryPath") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
                description.TextTrimming = TextTrimming.CharacterEllipsis;
                content.Children.Add(description);

                var processReport = new TextBlock();
                processReport.Bind(TextBlock.TextProperty, new Binding("TimelineName"));
                processReport.Classes.Add("meta");
                content.Children.Add(processReport);

                var metrics = new ItemsControl();
                metrics.Bind(ItemsControl.ItemsSourceProperty, new Binding("Response.Metrics"));
                metrics.Bind(ItemsControl.ItemsPanelProperty, metrics.GetResourceObservable("HorizontalWrapItemsPanel"));
                metrics.ItemTemplate = new FuncDataTemplate<BetaReviewMetricVm>((_, _) => (Control)BetaReviewSurfaceBuilder.BuildContent(serviceProvider)!);
                content.Children.Add(metrics);

                var commentAdded = new TextBlock();
                commentAdded.Classes.Add("chrome-meta");
                commentAdded.Bind(Visual.IsVisibleProperty, new Binding("Response.Comment") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
                commentAdded.Text = "Comment added";
                content.Children.Add(commentAdded);

                return rowButton;
            }
        }
    }
}
