/*
 * Builds, in code, two control trees for the coverage details view: a notes section with a header
 * button, an empty-state line and a comment list, and a row for a muted check with an unmute
 * button. No binding here sets a source, so each path resolves against the data context the
 * returned control inherits. The row template, column gap and icon are named resources looked up
 * from each control's place in the tree.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage
{
    public partial class DetailsView : UserControl
    {
        private static Control BuildAnnotationsSection()
        {
            var panel = new StackPanel { Spacing = 4d };

            var header = new Button();
            header.Bind(ContentControl.ContentProperty, new Binding("NoteTitle"));
            header.Classes.Add("title-link");
            header.Classes.Add("header-card");
            header.HorizontalAlignment = HorizontalAlignment.Left;
            header.Bind(Button.CommandProperty, new Binding("OpenNoteCommand"));
            // The button is clickable only when CanOpenNote and the bound command both allow it.
            header.Bind(InputElement.IsEnabledProperty, new Binding("CanOpenNote"));
            panel.Children.Add(header);

            var emptyText = new TextBlock { Text = "No comments" };
            emptyText.Classes.Add("meta");
            // The leading ! negates the bound value, so this line shows only while HasComments is
            // false.
            emptyText.Bind(Visual.IsVisibleProperty, new Binding("!HasComments"));
            panel.Children.Add(emptyText);

            var annotations = new ItemsControl();
            annotations.Bind(ItemsControl.ItemsSourceProperty, new Binding("Comments"));
            // The template is found by key from wherever the list ends up in the tree.
            annotations.Bind(ItemsControl.ItemTemplateProperty, annotations.GetResourceObservable("SceneAnnotationRowTemplate"));
            panel.Children.Add(annotations);

            return panel;
        }

        private static Control BuildMutedCheckRow()
        {
            var border = new Border();
            border.Classes.Add("coverage-row");

            var grid = new Grid();
            border.Child = grid;
            // The star column gives the wrapping title the remaining width and the Auto column
            // fits the button, so long labels wrap instead of pushing the button out.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
            };
            grid.Bind(Grid.ColumnSpacingProperty, grid.GetResourceObservable("CoverageRowActionGap"));

            var title = new TextBlock();
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new Binding("Label"));
            title.Classes.Add("row-title");
            title.TextWrapping = TextWrapping.Wrap;
            title.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(title);

            var unmuteButton = new Button();
            Grid.SetColumn(unmuteButton, 1);
            unmuteButton.Classes.Add("row-action");
            unmuteButton.Bind(Button.CommandProperty, new Binding("RestoreCommand"));
            // The button shows only an icon, so the tooltip and automation name carry its meaning.
            ToolTip.SetTip(unmuteButton, "Unmute check");
            AutomationProperties.SetName(unmuteButton, "Unmute check");

            var icon = new PhosphorIcon();
            unmuteButton.Content = icon;
            icon.Bind(PhosphorIcon.IconProperty, icon.GetResourceObservable("IconRestore"));
            grid.Children.Add(unmuteButton);

            return border;
        }
    }
}
