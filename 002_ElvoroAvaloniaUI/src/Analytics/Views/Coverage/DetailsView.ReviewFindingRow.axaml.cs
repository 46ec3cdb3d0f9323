/*
 * Builds in code the visual tree for one review-finding row, with every binding a path resolved
 * against whatever DataContext the row inherits. A three-column grid holds an anchor (tag avatar
 * or flag icon), a content stack (message chips, then either a single scene link or an expandable
 * list of affected scenes) and the drill-in and ignore action buttons. Sizes, radii, panels and
 * icons come from resource keys through BindResource. Nested list items are built by
 * SubjectTemplates, which receives the same service provider.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;
using Elvoro.AvaloniaUI.Shared.Controls;
using Avalonia.Input;

namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage;
partial class DetailsView {
    private partial class XamlClosure_3 {
        /// <summary>
        /// Each call creates a fresh, unshared tree and sets no DataContext, so it can back a
        /// template that is instantiated once per finding; the returned Border is the root.
        /// </summary>
        public static object Build_5(IServiceProvider serviceProvider) {
            var row = new Border();
            row.Classes.Add("coverage-row");
            // Label becomes the automation name, so assistive tools announce the whole row by its
            // label.
            row.Bind(AutomationProperties.NameProperty, new Binding("Label"));

            var grid = new Grid();
            // The outer columns size to their content and the middle one takes the rest, so long
            // chip text wraps inside the content column instead of pushing the actions out of
            // view.
            grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
            BindResource(grid, Grid.ColumnSpacingProperty, "CoverageRowActionGap");
            row.Child = grid;

            // Anchor column: marker avatar or flag icon
            var anchor = new Panel();
            grid.Children.Add(anchor);
            Grid.SetColumn(anchor, 0);
            // The anchor cell is a fixed square from the same key as the avatar, so the column
            // keeps one width whichever child is shown.
            BindResource(anchor, Layoutable.WidthProperty, "CoverageAnchorSize");
            BindResource(anchor, Layoutable.HeightProperty, "CoverageAnchorSize");
            anchor.VerticalAlignment = VerticalAlignment.Top;

            var avatar = new TagMarkerAvatar();
            anchor.Children.Add(avatar);
            // Avatar and flag are stacked in the same Panel cell; HasTagAnchor and HasNoTagAnchor
            // are bound separately, so exactly one shows only when the view model keeps the two
            // flags opposite.
            avatar.Bind(Visual.IsVisibleProperty, new Binding("HasTagAnchor"));
            BindResource(avatar, Layoutable.WidthProperty, "CoverageAnchorSize");
            BindResource(avatar, Layoutable.HeightProperty, "CoverageAnchorSize");
            BindResource(avatar, TemplatedControl.CornerRadiusProperty, "CoverageAnchorRadius");
            avatar.Bind(TagMarkerAvatar.MarkerBrushProperty, new Binding("TagMarkerBrush"));
            avatar.Bind(TagMarkerAvatar.MarkerImageProperty, new Binding("TagMarkerImage"));
            avatar.Bind(TagMarkerAvatar.InitialProperty, new Binding("TagInitial"));
            avatar.Bind(TagMarkerAvatar.GlyphProperty, new Binding("TagMarkerGlyph"));
            avatar.Bind(TagMarkerAvatar.GlyphWeightProperty, new Binding("TagMarkerGlyphWeight"));

            var anchorFlag = new PhosphorIcon();
            anchor.Children.Add(anchorFlag);
            anchorFlag.Bind(Visual.IsVisibleProperty, new Binding("HasNoTagAnchor"));
            anchorFlag.Bind(PhosphorIcon.IconProperty, new Binding("IconKind"));
            anchorFlag.Bind(PhosphorIcon.ForegroundProperty, new Binding("IconBrush"));
            anchorFlag.HorizontalAlignment = HorizontalAlignment.Center;
            anchorFlag.VerticalAlignment = VerticalAlignment.Center;

            // Content column
            var content = new StackPanel();
            grid.Children.Add(content);
            Grid.SetColumn(content, 1);
            content.Spacing = 6;

            var chips = new WrapPanel();
            content.Children.Add(chips);
            chips.Orientation = Orientation.Horizontal;

            var chipFlag = new PhosphorIcon();
            chips.Children.Add(chipFlag);
            // This flag appears only when the avatar holds the anchor cell, so the icon moves into
            // the chip row rather than being lost; its tooltip carries the label.
            chipFlag.Bind(Visual.IsVisibleProperty, new Binding("HasTagAnchor"));
            chipFlag.Bind(PhosphorIcon.IconProperty, new Binding("IconKind"));
            chipFlag.Bind(PhosphorIcon.ForegroundProperty, new Binding("IconBrush"));
            chipFlag.Margin = new Thickness(0, 0, 6, 0);
            chipFlag.VerticalAlignment = VerticalAlignment.Center;
            chipFlag.Bind(ToolTip.TipProperty, new Binding("Label"));

            var leafScenes = new ItemsControl();
            chips.Children.Add(leafScenes);
            leafScenes.Bind(ItemsControl.ItemsSourceProperty, new Binding("MessageParts"));
            // The items panel comes from a resource, so the message parts wrap across lines like
            // the surrounding WrapPanel.
            BindResource(leafScenes, ItemsControl.ItemsPanelProperty, "HorizontalWrapItemsPanel");
            // The template ignores its data argument. Each built control takes its item as
            // DataContext, so the subject panel's bindings resolve against the message part.
            leafScenes.ItemTemplate = new FuncDataTemplate<ReviewMessagePartVm>((_, _) => (Control)SubjectTemplates.BuildSubjectPanel(serviceProvider));

            var targetScene = new StackPanel();
            content.Children.Add(targetScene);
            targetScene.Orientation = Orientation.Horizontal;
            targetScene.Spacing = 6;
            // Single and multiple scene layouts are toggled by separate flags; with neither set,
            // the row shows no scene area at all.
            targetScene.Bind(Visual.IsVisibleProperty, new Binding("HasSingleAffectedScene"));

            var sceneLabel = new TextBlock();
            targetScene.Children.Add(sceneLabel);
            sceneLabel.Text = @"Scene";
            sceneLabel.Classes.Add("meta");
            sceneLabel.VerticalAlignment = VerticalAlignment.Center;

            var targetLink = new Button();
            targetScene.Children.Add(targetLink);
            targetLink.Classes.Add("nav-row");
            targetLink.Classes.Add("title-link");
            // These paths go through SingleAffectedScene, so title, command and enabled state all
            // update when that object is replaced. IsEnabled is bound to CanNavigate as well as
            // the command.
            targetLink.Bind(ContentControl.ContentProperty, new Binding("SingleAffectedScene.SceneTitle"));
            targetLink.Bind(Button.CommandProperty, new Binding("SingleAffectedScene.NavigateCommand"));
            targetLink.Bind(InputElement.IsEnabledProperty, new Binding("SingleAffectedScene.CanNavigate"));

            var affectedScenes = new Expander();
            content.Children.Add(affectedScenes);
            affectedScenes.Classes.Add("section");
            affectedScenes.Bind(Visual.IsVisibleProperty, new Binding("HasMultipleAffectedScenes"));
            // Expander.IsExpanded binds two-way by default in Avalonia, so user toggling is
            // written back to IsAffectedScenesExpanded and the view model holds the expansion
            // state.
            affectedScenes.Bind(Expander.IsExpandedProperty, new Binding("IsAffectedScenesExpanded"));

            var header = new StackPanel();
            affectedScenes.Header = header;
            header.Orientation = Orientation.Horizontal;
            header.Spacing = 6;

            var headerLabel = new TextBlock();
            header.Children.Add(headerLabel);
            headerLabel.Text = @"Affected scenes";
            headerLabel.Classes.Add("meta");
            headerLabel.VerticalAlignment = VerticalAlignment.Center;

            var badge = new Border();
            header.Children.Add(badge);
            badge.Classes.Add("badge");
            var badgeText = new TextBlock();
            badge.Child = badgeText;
            // AffectedSceneCount is shown in the header badge, so the count stays visible while
            // the expander is collapsed.
            badgeText.Bind(TextBlock.TextProperty, new Binding("AffectedSceneCount"));

            var affectedItems = new ItemsControl();
            affectedScenes.Content = affectedItems;
            affectedItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("AffectedScenes"));
            affectedItems.Margin = new Thickness(0, 4, 0, 6);
            BindResource(affectedItems, ItemsControl.ItemsPanelProperty, "HorizontalWrapItemsPanel");
            // Each affected scene renders as a subject link with that item as its DataContext.
            affectedItems.ItemTemplate = new FuncDataTemplate<AffectedSceneLinkVm>((_, _) => (Control)SubjectTemplates.BuildSubjectLinkPanel(serviceProvider));

            // Action column
            var actions = new StackPanel();
            grid.Children.Add(actions);
            Grid.SetColumn(actions, 2);
            actions.Orientation = Orientation.Horizontal;
            actions.Spacing = 2;
            // Top alignment keeps the buttons level with the first line of content when chips or
            // the scene list make the row tall.
            actions.VerticalAlignment = VerticalAlignment.Top;

            var openView = new Button();
            actions.Children.Add(openView);
            openView.Classes.Add("row-action");
            openView.Bind(Button.CommandProperty, new Binding("DrillInCommand"));
            // The drill-in button is hidden, not disabled, when CanDrillIn is false. Its only
            // content is an icon, so DrillInToolTip serves as both tooltip and automation name.
            openView.Bind(Visual.IsVisibleProperty, new Binding("CanDrillIn"));
            openView.VerticalAlignment = VerticalAlignment.Top;
            openView.Bind(ToolTip.TipProperty, new Binding("DrillInToolTip"));
            openView.Bind(AutomationProperties.NameProperty, new Binding("DrillInToolTip"));
            var openViewIcon = new PhosphorIcon();
            openView.Content = openViewIcon;
            BindResource(openViewIcon, PhosphorIcon.IconProperty, "IconOpenView");

            var ignore = new Button();
            actions.Children.Add(ignore);
            ignore.Classes.Add("row-action");
            ignore.Classes.Add("coverage-ignore");
            ignore.Bind(Button.CommandProperty, new Binding("IgnoreCommand"));
            // Ignore is likewise hidden when CanIgnore is false; the extra coverage-ignore class
            // lets styles target it separately from other row actions.
            ignore.Bind(Visual.IsVisibleProperty, new Binding("CanIgnore"));
            var ignoreIcon = new PhosphorIcon();
            ignore.Content = ignoreIcon;
            BindResource(ignoreIcon, PhosphorIcon.IconProperty, "IconIgnore");

            return row;
        }

        /// <summary>
        /// GetResourceObservable resolves the key from the target through its ancestors and the
        /// application resources. It pushes a new value when the resource changes, for example on a
        /// theme switch, so bound sizes and icons follow without rebuilding the row.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key) {
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
