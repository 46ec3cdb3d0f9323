/*
 * Builds item controls in code for the view's flyouts and lists: option check boxes, an icon
 * header, selectable items, and question items with a "Required" chip. Each factory takes no
 * arguments and returns a new control tree on every call, so no two items share controls and the
 * factories share no state. Their bindings have no source, so they resolve against whatever
 * DataContext the item gets, reading Label, IsSelected, Title, Detail and IsRequired. Look comes
 * from style classes such as "flyout-option" rather than from local colours or fonts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views
{
    public partial class SendToReadersView : UserControl
    {
        private static partial class ItemTemplates
        {
            /// <summary>
            /// Plain option: the bound Label is the check box content and IsSelected drives the
            /// check state.
            /// </summary>
            public static Control BuildOptionCheckBox()
            {
                var checkBox = new CheckBox();
                checkBox.Classes.Add("flyout-option");
                checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
                // Right margin of 14 and bottom margin of 2 keep neighbouring options apart.
                checkBox.Margin = new Thickness(0, 0, 14, 2);
                return checkBox;
            }

            public static Control BuildIconHeader()
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };

                var icon = new PhosphorIcon();
                panel.Children.Add(icon);
                // The icon comes from a resource lookup on the "IconReference" key, not from the
                // data item, so it resolves against the resources in scope once the header is
                // placed in the tree.
                icon.Bind(PhosphorIcon.IconProperty, icon.GetResourceObservable("IconReference"));
                icon.Width = 16;
                icon.Height = 16;
                icon.VerticalAlignment = VerticalAlignment.Center;

                var title = new TextBlock();
                panel.Children.Add(title);
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                title.VerticalAlignment = VerticalAlignment.Center;

                return panel;
            }

            /// <summary>
            /// Check box whose content is a horizontal row of title and detail text; ticking it
            /// toggles the bound IsSelected.
            /// </summary>
            public static Control BuildSelectableItem()
            {
                var checkBox = new CheckBox();
                checkBox.Classes.Add("flyout-option");
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
                checkBox.Margin = new Thickness(0, 0, 0, 2);

                var panel = new StackPanel();
                checkBox.Content = panel;
                panel.Orientation = Orientation.Horizontal;
                panel.Spacing = 8;

                var title = new TextBlock();
                panel.Children.Add(title);
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                title.VerticalAlignment = VerticalAlignment.Center;

                var detail = new TextBlock();
                panel.Children.Add(detail);
                detail.Classes.Add("chrome-meta");
                detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
                detail.VerticalAlignment = VerticalAlignment.Center;
                // Long detail text is cut with an ellipsis instead of widening the row.
                detail.TextTrimming = TextTrimming.CharacterEllipsis;

                return checkBox;
            }

            /// <summary>
            /// Same layout as the selectable item, with a "Required" chip added after the detail
            /// text and without trimming the detail.
            /// </summary>
            public static Control BuildQuestionItem()
            {
                var checkBox = new CheckBox();
                checkBox.Classes.Add("flyout-option");
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
                checkBox.Margin = new Thickness(0, 0, 0, 2);

                var panel = new StackPanel();
                checkBox.Content = panel;
                panel.Orientation = Orientation.Horizontal;
                panel.Spacing = 8;

                var title = new TextBlock();
                panel.Children.Add(title);
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                title.VerticalAlignment = VerticalAlignment.Center;

                var detail = new TextBlock();
                panel.Children.Add(detail);
                detail.Classes.Add("chrome-meta");
                detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
                detail.VerticalAlignment = VerticalAlignment.Center;

                var requiredToggle = new ToggleButton();
                panel.Children.Add(requiredToggle);
                requiredToggle.Classes.Add("chip-button");
                requiredToggle.Classes.Add("compact-control");
                requiredToggle.Classes.Add("required-toggle");
                requiredToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsRequired"));
                // The chip is enabled only while its question is selected, so IsRequired can be
                // changed only for chosen questions. Deselecting leaves the current IsRequired
                // value as it is.
                requiredToggle.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding("IsSelected"));
                requiredToggle.Content = "Required";
                // The tooltip states that "Required" is only a request and readers can still skip
                // the question.
                ToolTip.SetTip(requiredToggle, "A request to the reader. They can still skip it.");

                return checkBox;
            }
        }
    }
}
