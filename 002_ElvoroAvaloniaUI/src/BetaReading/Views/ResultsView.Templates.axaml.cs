/*
 * Builds the results view's controls in code: a "marked passages" group and a card for each
 * question. Bindings use bare property paths, so each control reads from the DataContext it
 * inherits, which is the view model for the panel and the list item for the templated rows and
 * cards. Each ItemsControl uses a FuncDataTemplate that calls a builder here, so every item gets
 * its own new control tree. Styling comes from the CSS-like class names added to the controls
 * rather than from local brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.BetaReading.Views
{
    public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
    {
        private static partial class ResultsTemplates
        {
            // "Marked passages" group: hidden when there is nothing to show.
            public static Control BuildMarkedPassagesPanel()
            {
                var header = new TextBlock
                {
                    Text = "MARKED PASSAGES",
                };
                header.Classes.Add("header-section");

                // The template ignores both lambda arguments and builds a new row per item; the
                // item container supplies the BetaAnnotationRowVm as that row's DataContext.
                var annotations = new ItemsControl
                {
                    ItemTemplate = new FuncDataTemplate<BetaAnnotationRowVm>((_, _) => BuildAnnotationRow()),
                };
                // Bound by name against the inherited DataContext, so a renamed Annotations
                // property shows up only at runtime, as an empty list.
                annotations.Bind(ItemsControl.ItemsSourceProperty, new Binding("Annotations"));

                var panel = new StackPanel
                {
                    Spacing = 4,
                };
                panel.Children.Add(header);
                panel.Children.Add(annotations);

                var border = new Border
                {
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 0, 0, 8),
                    Child = panel,
                };
                border.Classes.Add("group-box");
                // Visibility follows HasAnnotations alone, not the item count of Annotations, so
                // the two must agree for the group to appear or hide correctly.
                border.Bind(Visual.IsVisibleProperty, new Binding("HasAnnotations"));
                return border;
            }

            public static Control BuildAnnotationRow()
            {
                // Kept as a method so the annotation template and any other caller build the same
                // row type.
                return new BetaAnnotationRow();
            }

            public static IDataTemplate CreateQuestionCardTemplate()
            {
                // FuncDataTemplate<T> matches only items that are BetaQuestionCardVm, so other
                // item types fall through to other templates.
                return new FuncDataTemplate<BetaQuestionCardVm>((_, _) => BuildQuestionCard());
            }

            // One card per question: title row (question, answer count, status) above the answers.
            public static Control BuildQuestionCard()
            {
                var question = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                };
                // Column 0 is the star column, so the prompt gets whatever the two Auto columns
                // and spacing leave. Example: in a 400-wide row with a 60-wide count and an
                // 80-wide status, the prompt gets 400 - 60 - 80 - 2×8 = 244 and wraps inside it.
                Grid.SetColumn(question, 0);
                question.Bind(TextBlock.TextProperty, new Binding("Prompt"));
                question.Classes.Add("body-primary");

                var answerCount = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(answerCount, 1);
                answerCount.Bind(TextBlock.TextProperty, new Binding("AnswerCountText"));
                answerCount.Classes.Add("chrome-meta");
                // When the count text is empty the count is hidden and its Auto column shrinks to
                // its content, leaving only the status beside the question.
                answerCount.Bind(Visual.IsVisibleProperty, new Binding("AnswerCountText") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });

                var status = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(status, 2);
                status.Bind(TextBlock.TextProperty, new Binding("ScopeText"));
                status.Classes.Add("chrome-meta");

                // Column indices 0, 1 and 2 set above map in order onto "*,Auto,Auto".
                var titleRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                    ColumnSpacing = 8,
                };
                titleRow.Children.Add(question);
                titleRow.Children.Add(answerCount);
                titleRow.Children.Add(status);

                var answers = new ItemsControl
                {
                    ItemTemplate = new FuncDataTemplate<BetaQuestionAnswerVm>((_, _) => BuildQuestionAnswer()),
                };
                // Each card lists the Answers of its own question item, with one control per
                // answer built by BuildQuestionAnswer.
                answers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Answers"));

                var panel = new StackPanel
                {
                    Spacing = 6,
                };
                panel.Children.Add(titleRow);
                panel.Children.Add(answers);

                var border = new Border
                {
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 0, 0, 8),
                    Child = panel,
                };
                border.Classes.Add("group-box");
                // Unlike the marked passages group, the card has no visibility binding, so a
                // question with no answers still shows its title row.
                return border;
            }
        }
    }
}
