using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage;

/// <summary>
/// The item factories the tab builders in <c>DetailsView.Xaml.cs</c> hand to their lists: each
/// one builds a single row through the matching row builder of the other parts. The builders take
/// no service provider input any more, so none is passed.
/// </summary>
public partial class DetailsView
{
    private static Control CreateSeverityFacetItem() => (Control)XamlClosure_3.Build_3(null!);

    private static Control CreateReviewKindGroupItem() => (Control)XamlClosure_3.Build_4(null!);

    private static Control CreateExploreCardItem() => (Control)XamlClosure_3.Build_8(null!);

    private static Control CreateAnnotationGroupItem() => (Control)XamlClosure_3.Build_10(null!);

    private static Control CreateMutedReviewTypeItem() => BuildMutedCheckRow();

    private Control CreateIgnoredIssueItem() => BuildFindingRow();

    private Control CreateReviewTierReferenceItem() => BuildCheckGroup();

    private static Control CreateExploreViewReferenceItem() => BuildSection();

    /// <summary>The shared row template for scene annotations, stored as the
    /// <c>SceneAnnotationRowTemplate</c> resource.</summary>
    private static object CreateSceneAnnotationRowTemplate() => XamlClosure_3.Build_1(null!);

    /// <summary>
    /// The panel's own styles for the classes its builders set: cards and rows, pills and badges,
    /// the facet chips and the small row actions.
    /// </summary>
    private static Styles CreateCoverageStyles()
    {
        var styles = new Styles();

        var card = new Style(x => x.OfType<Border>().Class("card"));
        card.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(12, 10)));
        card.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(8)));
        card.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
        card.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ControlStrokeColorDefaultBrush")));
        card.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundFillColorDefaultBrush")));
        styles.Add(card);

        var row = new Style(x => x.OfType<Border>().Class("coverage-row"));
        row.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(8, 6)));
        row.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(6)));
        styles.Add(row);

        var pill = new Style(x => x.OfType<Border>().Class("pill"));
        pill.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(7, 2)));
        pill.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(10)));
        pill.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ControlFillColorSecondaryBrush")));
        styles.Add(pill);

        var badge = new Style(x => x.OfType<Border>().Class("badge"));
        badge.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(6, 1)));
        badge.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(8)));
        badge.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ControlFillColorTertiaryBrush")));
        badge.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        styles.Add(badge);

        var chip = new Style(x => x.OfType<Button>().Class("chip-button"));
        chip.Setters.Add(new Setter(Button.PaddingProperty, new Thickness(8, 3)));
        chip.Setters.Add(new Setter(Button.CornerRadiusProperty, new CornerRadius(12)));
        chip.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 6)));
        styles.Add(chip);

        var selectedChip = new Style(x => x.OfType<Button>().Class("chip-button").Class("selected"));
        selectedChip.Setters.Add(new Setter(Button.BackgroundProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush")));
        selectedChip.Setters.Add(new Setter(Button.ForegroundProperty, new DynamicResourceExtension("TextOnAccentFillColorPrimaryBrush")));
        styles.Add(selectedChip);

        var rowAction = new Style(x => x.OfType<Button>().Class("row-action"));
        rowAction.Setters.Add(new Setter(Button.PaddingProperty, new Thickness(4)));
        rowAction.Setters.Add(new Setter(Button.BackgroundProperty, Brushes.Transparent));
        rowAction.Setters.Add(new Setter(Button.BorderThicknessProperty, new Thickness(0)));
        styles.Add(rowAction);

        var subject = new Style(x => x.OfType<TextBlock>().Class("review-subject"));
        subject.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));
        styles.Add(subject);

        var important = new Style(x => x.OfType<TextBlock>().Class("coverage-important"));
        important.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));
        styles.Add(important);

        return styles;
    }

    /// <summary>
    /// The panel's own spacing resources, which its builders follow by key (insets, gaps, the
    /// meter width, the row anchor's size and the excerpt line cap) and its card list panel.
    /// </summary>
    private static void AddCoverageResources(ResourceDictionary resources)
    {
        resources["CoveragePageInset"] = new Thickness(0);
        resources["CoverageTabContentInset"] = new Thickness(0, 12, 12, 16);
        resources["CoverageMeterWidth"] = 240d;
        resources["CoverageGroupHeaderGap"] = 6d;
        resources["CoverageRowActionGap"] = 8d;
        resources["CoverageAnchorSize"] = 28d;
        resources["CoverageAnchorRadius"] = new CornerRadius(14);
        resources["CoverageExcerptMaxLines"] = 3;
        resources["CoverageRowTextInset"] = new Thickness(0, 0, 0, 4);
        resources["CoverageCardStackPanel"] = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 10 });
    }

    private partial class XamlClosure_3
    {
        /// <summary>
        /// Builds one Explore card: the kind glyph, the title, subheading and evidence, the
        /// suggested follow-up links with their show-more toggle, and the open-view action. Every
        /// binding resolves against the card's <see cref="ExploreCardVm"/>.
        /// </summary>
        public static object Build_8(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("card");

            // Three columns: the icon and the open button take only their own width, and the text
            // column gets whatever is left, so long titles wrap instead of pushing the button off.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 10.0,
            };
            card.Child = grid;

            var icon = new PhosphorIcon
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0.0, 2.0, 0.0, 0.0),
            };
            icon.Bind(PhosphorIcon.IconProperty, new Binding(nameof(ExploreCardVm.Glyph)));
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            var details = new StackPanel { Spacing = 3.0 };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
            title.Bind(TextBlock.TextProperty, new Binding(nameof(ExploreCardVm.Title)));
            title.Classes.Add("header-section");
            title.Classes.Add("coverage-important");
            details.Children.Add(title);

            var meta = new TextBlock { TextWrapping = TextWrapping.Wrap };
            meta.Bind(TextBlock.TextProperty, new Binding(nameof(ExploreCardVm.Subheading)));
            meta.Classes.Add("meta");
            meta.Classes.Add("coverage-important");
            details.Children.Add(meta);

            var body = new TextBlock { TextWrapping = TextWrapping.Wrap };
            body.Bind(TextBlock.TextProperty, new Binding(nameof(ExploreCardVm.Evidence)));
            body.Classes.Add("body");
            details.Children.Add(body);

            // The follow-up links have their own visibility binding, so the row can hide without
            // clearing ItemsSource.
            var followUps = new ItemsControl { Margin = new Thickness(0.0, 2.0, 0.0, 0.0) };
            followUps.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(ExploreCardVm.FollowUps)));
            followUps.Bind(Visual.IsVisibleProperty, new Binding(nameof(ExploreCardVm.HasFollowUps)));
            followUps.Bind(ItemsControl.ItemsPanelProperty, followUps.GetResourceObservable("HorizontalWrapItemsPanel"));
            followUps.ItemTemplate = new FuncDataTemplate<ExploreFollowUpVm>((_, _) => (Control)Build_9(serviceProvider));
            details.Children.Add(followUps);

            // The toggle sits last in the text column, under the follow-ups; it shows only when
            // some follow-ups are hidden.
            var toggle = new Button();
            toggle.Classes.Add("ghost-add");
            toggle.Bind(ContentControl.ContentProperty, new Binding(nameof(ExploreCardVm.FollowUpToggleLabel)));
            toggle.Bind(Button.CommandProperty, new Binding(nameof(ExploreCardVm.ToggleFollowUpsCommand)));
            toggle.Bind(Visual.IsVisibleProperty, new Binding(nameof(ExploreCardVm.HasFollowUpOverflow)));
            details.Children.Add(toggle);

            var open = new Button { VerticalAlignment = VerticalAlignment.Top };
            open.Classes.Add("row-action");
            open.Bind(Button.CommandProperty, new Binding(nameof(ExploreCardVm.ApplyCommand)));
            // The tooltip and the automation name hold the same text, so screen readers announce
            // what sighted users see on hover.
            ToolTip.SetTip(open, "Open view");
            AutomationProperties.SetName(open, "Open view");
            var openIcon = new PhosphorIcon();
            openIcon.Bind(PhosphorIcon.IconProperty, openIcon.GetResourceObservable("IconOpenView"));
            open.Content = openIcon;
            Grid.SetColumn(open, 2);
            grid.Children.Add(open);

            return card;
        }

        /// <summary>
        /// Builds one follow-up link. Its data context is the <see cref="ExploreFollowUpVm"/>, so
        /// its bindings resolve against that item and not the card.
        /// </summary>
        public static object Build_9(IServiceProvider serviceProvider)
        {
            var link = new Button();
            link.Classes.Add("nav-row");
            link.Classes.Add("title-link");
            link.Bind(ContentControl.ContentProperty, new Binding(nameof(ExploreFollowUpVm.Label)));
            link.Bind(Button.CommandProperty, new Binding(nameof(ExploreFollowUpVm.ApplyCommand)));
            // The right margin spaces the links apart inside the wrapping panel; with no left
            // margin the first link in each line stays flush with the text above it.
            link.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
            return link;
        }
    }
}
