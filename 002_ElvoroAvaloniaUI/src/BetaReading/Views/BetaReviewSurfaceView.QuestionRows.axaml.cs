/*
 * Three static factory methods each build one row control in code and return it as an object, and
 * they share no state. The returned tree gets its values only through bindings, which resolve
 * against whatever data context the row is later given. Build_3 and Build_4 produce clickable
 * navigation rows that run an open-question command, and Build_5 produces an editable
 * question-and-answer block.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class BetaReviewSurfaceView : UserControl
{
    private partial class XamlClosure_17
    {
        /// <summary>
        /// Both the command and its parameter bind through Item, so clicking the row passes that
        /// same Item object to its own OpenQuestionCommand.
        /// </summary>
        public static object Build_3(IServiceProvider serviceProvider)
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            button.Classes.Add("nav-row");
            // The class is applied when IsOptional is true,
            // so optional rows carry "review-blank-optional" and required rows do not.
            button.BindClass("review-blank-optional", new Binding("IsOptional"), null);
            button.Bind(ToolTip.TipProperty, new Binding("Item"));
            button.Bind(Button.CommandProperty, new Binding("Item.OpenQuestionCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding("Item"));

            var stackPanel = new StackPanel
            {
                Spacing = 1.0,
            };
            button.Content = stackPanel;

            var titleText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.Classes.Add("body-primary");
            stackPanel.Children.Add(titleText);

            var subtitleText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            subtitleText.Bind(TextBlock.TextProperty, new Binding("QuestionSubtitle"));
            subtitleText.Classes.Add("chrome-meta");
            // The subtitle is hidden when HasQuestionSubtitle is false, and a hidden child takes
            // no space in the StackPanel.
            subtitleText.Bind(Visual.IsVisibleProperty, new Binding("HasQuestionSubtitle"));
            stackPanel.Children.Add(subtitleText);

            // The note wraps instead of trimming, so it can grow over several lines, while the
            // title and subtitle above stay on one line each.
            var noteText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
            };
            noteText.Bind(TextBlock.TextProperty, new Binding("BlankNodeJumpsNote"));
            noteText.Classes.Add("meta");
            stackPanel.Children.Add(noteText);

            return button;
        }

        /// <summary>
        /// The optional class is added as a fixed value here, not bound, so every row built by this
        /// method is styled as optional.
        /// </summary>
        public static object Build_4(IServiceProvider serviceProvider)
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            button.Classes.Add("nav-row");
            button.Classes.Add("review-blank-optional");
            button.Bind(Button.CommandProperty, new Binding("OpenQuestionCommand"));
            // A Binding with no path binds to the data context itself, so the row's own object
            // becomes the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var blurbText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            button.Content = blurbText;
            blurbText.Bind(TextBlock.TextProperty, new Binding("Blurb.PlainText"));
            blurbText.Classes.Add("body-primary");

            return button;
        }

        public static object Build_5(IServiceProvider serviceProvider)
        {
            var stackPanel = new StackPanel
            {
                Spacing = 4.0,
                Margin = new Thickness(0.0, 0.0, 0.0, 10.0),
            };

            var bodyText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
            };
            bodyText.Bind(TextBlock.TextProperty, new Binding("Prompt"));
            bodyText.Classes.Add("body-primary");
            stackPanel.Children.Add(bodyText);

            // MinHeight keeps the multi-line box at least 88 units tall even when it is empty.
            var answerBox = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 88.0,
                PlaceholderText = "Your answer",
            };
            // TwoWay makes each edit write back to Answer as well as read from it.
            answerBox.Bind(TextBox.TextProperty, new Binding("Answer") { Mode = BindingMode.TwoWay });
            // The prompt becomes the box's accessible name, because the box has no visible label
            // of its own.
            answerBox.Bind(AutomationProperties.NameProperty, new Binding("Prompt"));
            stackPanel.Children.Add(answerBox);

            return stackPanel;
        }
    }
}
