/*
 * Builds in code the expandable control that shows one group of reader comments in the results
 * view. Every element binds by property name to the group's data context, so the returned Expander
 * only fills in when that context exposes IsExpanded, HasOpenCommand, OpenCommand, HeaderTitle and
 * the other names used here. The header row carries the title, position and coverage text, an
 * unavailability icon and the comment count. The body lists each comment through BuildCommentRow
 * and ends with the panel from ResultsTemplates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
{
    /// <summary>
    /// Creates a new control tree on every call and keeps no state, so no controls are shared
    /// between groups.
    /// </summary>
    private static Control BuildCommentGroup()
    {
        var group = new Expander { Margin = new Thickness(0, 0, 0, 10) };
        group.Classes.Add("comment-group");
        // TwoWay writes a user's expand or collapse back to IsExpanded, so the open state is kept
        // in the data context rather than only in this Expander.
        group.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The header's children appear left to right in the order they are added below.
        group.Header = header;

        var navButton = new Button();
        header.Children.Add(navButton);
        // The title appears twice: inside this button when HasOpenCommand is true, and as plainTitle
        // below when it is false. Both bind the same HeaderTitle, so only visibility differs.
        navButton.Bind(Visual.IsVisibleProperty, new Binding("HasOpenCommand"));
        navButton.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        navButton.Classes.Add("nav-row");
        ToolTip.SetTip(navButton, "Open the place peek");

        var navTitle = new TextBlock();
        navButton.Content = navTitle;
        navTitle.Bind(TextBlock.TextProperty, new Binding("HeaderTitle"));
        navTitle.Classes.Add("header-card");
        navTitle.TextTrimming = TextTrimming.CharacterEllipsis;

        var plainTitle = new TextBlock();
        header.Children.Add(plainTitle);
        // The "!" prefix negates HasOpenCommand, keeping exactly one of navButton and plainTitle
        // visible at a time.
        plainTitle.Bind(Visual.IsVisibleProperty, new Binding("!HasOpenCommand"));
        plainTitle.Bind(TextBlock.TextProperty, new Binding("HeaderTitle"));
        plainTitle.Classes.Add("header-card");
        plainTitle.VerticalAlignment = VerticalAlignment.Center;
        plainTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        // Only the plain title shows AvailabilityTooltip, while the button keeps the fixed tip set
        // on it above.
        plainTitle.Bind(ToolTip.TipProperty, new Binding("AvailabilityTooltip"));

        var meta = new TextBlock();
        header.Children.Add(meta);
        meta.Bind(TextBlock.TextProperty, new Binding("PositionText"));
        meta.Classes.Add("chrome-meta");
        // Visibility follows HasPositionText alone, not whether PositionText is empty; the caption
        // below works the same way with HasCoverageText.
        meta.Bind(Visual.IsVisibleProperty, new Binding("HasPositionText"));
        meta.VerticalAlignment = VerticalAlignment.Center;

        var caption = new TextBlock();
        header.Children.Add(caption);
        caption.Bind(TextBlock.TextProperty, new Binding("CoverageText"));
        caption.Classes.Add("caption");
        caption.Bind(Visual.IsVisibleProperty, new Binding("HasCoverageText"));
        caption.VerticalAlignment = VerticalAlignment.Center;

        var brokenLink = new PhosphorIcon();
        header.Children.Add(brokenLink);
        brokenLink.Bind(Visual.IsVisibleProperty, new Binding("IsUnavailable"));
        // GetResourceObservable looks up IconBrokenLink from the icon's place in the tree, so the
        // icon resolves once attached and updates if that resource changes.
        brokenLink.Bind(PhosphorIcon.IconProperty, brokenLink.GetResourceObservable("IconBrokenLink"));
        brokenLink.Bind(ToolTip.TipProperty, new Binding("AvailabilityTooltip"));
        brokenLink.VerticalAlignment = VerticalAlignment.Center;

        var count = new TextBlock();
        header.Children.Add(count);
        // The count has no visibility binding, so it is always shown.
        count.Bind(TextBlock.TextProperty, new Binding("CommentCountText"));
        count.Classes.Add("caption");
        count.VerticalAlignment = VerticalAlignment.Center;

        var body = new StackPanel { Margin = new Thickness(10, 0, 10, 8) };
        group.Content = body;

        var comments = new ItemsControl();
        body.Children.Add(comments);
        comments.Bind(ItemsControl.ItemsSourceProperty, new Binding("Comments"));
        // Each BetaCommentVm item gets a freshly built row; both lambda arguments are ignored, so
        // the row depends only on the data context the ItemsControl gives it.
        comments.ItemTemplate = new FuncDataTemplate<BetaCommentVm>((_, _) => BuildCommentRow());

        // The passages this place's readers marked, under its typed comments.
        body.Children.Add(ResultsTemplates.BuildMarkedPassagesPanel());

        return group;
    }
}
