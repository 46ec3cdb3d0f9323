using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage
{
    public partial class DetailsView : UserControl
    {
        private partial class SubjectTemplates
        {
            /// <summary>
            /// Builds the subject cell with both layouts stacked in one Panel; the bindings to
            /// IsPlainText and IsLink decide which of the two is visible, so a row can show
            /// either, both or neither.
            /// </summary>
            public static object BuildSubjectPanel(IServiceProvider provider)
            {
                var panel = new Panel();

                var subjectText = new TextBlock();
                panel.Children.Add(subjectText);
                subjectText.Bind(Visual.IsVisibleProperty, new Binding("IsPlainText"));
                subjectText.Bind(TextBlock.TextProperty, new Binding("Text"));
                subjectText.Classes.Add("body-primary");
                // Adds the review-subject class only while IsDistinct converts to true; with a
                // null converter the bound value must already be a boolean.
                subjectText.BindClass("review-subject", new Binding("IsDistinct"), null);
                subjectText.TextWrapping = TextWrapping.Wrap;
                subjectText.VerticalAlignment = VerticalAlignment.Center;

                var reviewLink = new Button();
                panel.Children.Add(reviewLink);
                reviewLink.Bind(Visual.IsVisibleProperty, new Binding("IsLink"));
                reviewLink.Classes.Add("nav-row");
                reviewLink.Classes.Add("title-link");
                reviewLink.Bind(ContentControl.ContentProperty, new Binding("Text"));
                reviewLink.Bind(Button.CommandProperty, new Binding("NavigateCommand"));
                // The link stays visible but disabled when no review is available, so the name
                // still shows while the command cannot be run.
                reviewLink.Bind(InputElement.IsEnabledProperty, new Binding("CanNavigate"));
                reviewLink.Bind(ToolTip.TipProperty, new Binding("LinkTooltip"));

                return panel;
            }

            /// <summary>
            /// Builds the link-only layout, with no visibility binding and no tooltip; the link is
            /// always shown and only CanNavigate disables it.
            /// </summary>
            public static object BuildSubjectLinkPanel(IServiceProvider provider)
            {
                var stackPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4.0,
                    Margin = new Thickness(0.0, 0.0, 12.0, 4.0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                var reviewLink = new Button();
                stackPanel.Children.Add(reviewLink);
                reviewLink.Classes.Add("nav-row");
                reviewLink.Classes.Add("title-link");
                reviewLink.Bind(ContentControl.ContentProperty, new Binding("SceneTitle"));
                reviewLink.Bind(Button.CommandProperty, new Binding("NavigateCommand"));
                reviewLink.Bind(InputElement.IsEnabledProperty, new Binding("CanNavigate"));
                reviewLink.HorizontalAlignment = HorizontalAlignment.Left;

                return stackPanel;
            }
        }
    }
}
