/*
 * Builds the review surface's control tree in code, then copies each named part from the view's
 * name scope into a field, throwing when the scope or any part is absent so the rest of the view
 * can use the fields without null checks. InitializeComponent must run before any part field is
 * read; until then the fields hold null despite their non-null type. The static builders make item
 * templates for the timeline picker, overall questions, scorecard groups and the gaps list,
 * binding by property name against each item's DataContext; each gap group nests a list of blank
 * rows built by BuildBlankItem.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

// The named parts of the code-built review surface and the item templates its lists use: the pieces the
// compiled view held beside the build in BetaReviewSurfaceView.axaml.g.cs.
public partial class BetaReviewSurfaceView : UserControl
{
    /// <summary>
    /// Each field starts as null! and is set only in InitializeComponent, which looks it up by
    /// nameof the field, so a field's name must match the name its part carries in the build.
    /// </summary>
    private Border PartHeaderRow = null!;
    private Button PartCloseButton = null!;
    private EditorTitleBar PartTitleBar = null!;
    private ToggleButton PartReadingModeButton = null!;
    private ToggleButton PartOverallModeButton = null!;
    private EditorPanelControlsBar PartPanelControls = null!;
    private EditorPanelSurface PartPanels = null!;
    private Border PartReviewBody = null!;
    private ProseEditor PartManuscript = null!;
    private Popup PartAnnotatePopup = null!;
    private Border PartAnnotatePopupCard = null!;
    private StackPanel PartAnnotatePill = null!;
    private Button PartAnnotateButton = null!;
    private StackPanel PartAnnotateStamps = null!;
    private StackPanel PartAnnotateMarkPicker = null!;
    private StackPanel PartMarkActionMenu = null!;
    private Button PartMarkEditContentButton = null!;
    private Button PartMarkAdjustSpanButton = null!;
    private AnnotationComposerView PartAnnotateComment = null!;
    private ScrollViewer PartOverallBody = null!;

    /// <summary>
    /// Builds the view in code, then takes each named part out of the view's name scope.
    /// </summary>
    private void InitializeComponent()
    {
        InitializeComponent(null, this);
        var scope = NameScope.GetNameScope(this)
            ?? throw new InvalidOperationException("The review surface was built without a name scope.");
        PartHeaderRow = Part<Border>(scope, nameof(PartHeaderRow));
        PartCloseButton = Part<Button>(scope, nameof(PartCloseButton));
        PartTitleBar = Part<EditorTitleBar>(scope, nameof(PartTitleBar));
        PartReadingModeButton = Part<ToggleButton>(scope, nameof(PartReadingModeButton));
        PartOverallModeButton = Part<ToggleButton>(scope, nameof(PartOverallModeButton));
        PartPanelControls = Part<EditorPanelControlsBar>(scope, nameof(PartPanelControls));
        PartPanels = Part<EditorPanelSurface>(scope, nameof(PartPanels));
        PartReviewBody = Part<Border>(scope, nameof(PartReviewBody));
        PartManuscript = Part<ProseEditor>(scope, nameof(PartManuscript));
        PartAnnotatePopup = Part<Popup>(scope, nameof(PartAnnotatePopup));
        PartAnnotatePopupCard = Part<Border>(scope, nameof(PartAnnotatePopupCard));
        PartAnnotatePill = Part<StackPanel>(scope, nameof(PartAnnotatePill));
        PartAnnotateButton = Part<Button>(scope, nameof(PartAnnotateButton));
        PartAnnotateStamps = Part<StackPanel>(scope, nameof(PartAnnotateStamps));
        PartAnnotateMarkPicker = Part<StackPanel>(scope, nameof(PartAnnotateMarkPicker));
        PartMarkActionMenu = Part<StackPanel>(scope, nameof(PartMarkActionMenu));
        PartMarkEditContentButton = Part<Button>(scope, nameof(PartMarkEditContentButton));
        PartMarkAdjustSpanButton = Part<Button>(scope, nameof(PartMarkAdjustSpanButton));
        PartAnnotateComment = Part<AnnotationComposerView>(scope, nameof(PartAnnotateComment));
        PartOverallBody = Part<ScrollViewer>(scope, nameof(PartOverallBody));
    }

    /// <summary>
    /// A name the scope cannot find throws with that name, so a missing part fails while the view
    /// is constructed rather than at its first use.
    /// </summary>
    private static T Part<T>(INameScope scope, string name) where T : class =>
        scope.Find<T>(name) ?? throw new InvalidOperationException($"The review surface has no part named {name}.");

    private static Styles CreateSharedStyles(IServiceProvider? serviceProvider) => BetaSharedStyles.Create();

    /// <summary>One timeline in the review's timeline picker: its name.</summary>
    private static Control BuildTimelineChoiceItem()
    {
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        // The path is relative to the item's DataContext, a BetaReviewTimelineChoice; trimming
        // keeps a long title to one line in the picker.
        title.Bind(TextBlock.TextProperty, new Binding(nameof(BetaReviewTimelineChoice.Title)));
        return title;
    }

    /// <summary>One overall question with the reviewer's answer box.</summary>
    private static Control BuildQuestionItem() => (Control)XamlClosure_17.Build_5(null!);

    /// <summary>One level's scorecard: its responses, each opening its place again.</summary>
    private static Control BuildScorecardGroupItem() => (Control)XamlClosure_17.Build_6(null!);

    /// <summary>
    /// One heading of the gaps before sending: the answers left blank under it, each opening its place, and
    /// how many places under it were not answered at all.
    /// </summary>
    private static Control BuildGapGroupItem()
    {
        // The bottom margin parts one heading's group from the next.
        var group = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };

        var heading = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        heading.Classes.Add("header-card");
        heading.Bind(TextBlock.TextProperty, new Binding(nameof(BetaReviewGapGroupVm.Heading)));
        group.Children.Add(heading);

        // Each blank under the heading gets a fresh row from BuildBlankItem.
        var blanks = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<BetaReviewBlankVm>((_, _) => BuildBlankItem()),
        };
        blanks.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(BetaReviewGapGroupVm.Blanks)));
        // The blank list and the untouched note each hide while their flag is false, so a heading
        // with no blanks shows only its untouched count.
        blanks.Bind(Visual.IsVisibleProperty, new Binding(nameof(BetaReviewGapGroupVm.HasBlanks)));
        group.Children.Add(blanks);

        var untouched = new TextBlock { TextWrapping = TextWrapping.Wrap };
        untouched.Classes.Add("chrome-meta");
        untouched.Bind(TextBlock.TextProperty, new Binding(nameof(BetaReviewGapGroupVm.UntouchedText)));
        untouched.Bind(Visual.IsVisibleProperty, new Binding(nameof(BetaReviewGapGroupVm.HasUntouched)));
        group.Children.Add(untouched);
        return group;
    }

    /// <summary>One blank: the place and what is still missing there; the row opens the place.</summary>
    private static Control BuildBlankItem()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        button.Classes.Add("nav-row");
        // The command is read through Row and is handed that same Row as its parameter, so
        // clicking the row runs the row's own jump command on itself.
        button.Bind(Button.CommandProperty, new Binding("Row.JumpCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding(nameof(BetaReviewBlankVm.Row)));
        // The tooltip holds the full missing text, while the visible line below shows the
        // MissingText form.
        button.Bind(ToolTip.TipProperty, new Binding(nameof(BetaReviewBlankVm.FullMissingText)));

        var stack = new StackPanel { Spacing = 1 };
        button.Content = stack;

        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Classes.Add("body-primary");
        title.Bind(TextBlock.TextProperty, new Binding(nameof(BetaReviewBlankVm.TargetTitle)));
        stack.Children.Add(title);

        var missing = new TextBlock { TextWrapping = TextWrapping.Wrap };
        missing.Classes.Add("chrome-meta");
        missing.Bind(TextBlock.TextProperty, new Binding(nameof(BetaReviewBlankVm.MissingText)));
        stack.Children.Add(missing);
        return button;
    }
}
