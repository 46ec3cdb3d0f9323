using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Text.Rendering;

namespace Elvoro.AvaloniaUI.TagReading;

public partial class TagPreviewContentView
{
    /// <summary>
    /// Below the 790 narrow width, the w-narrow styles hide the wrapped reference list and show the
    /// stacked one instead.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        Name = "Root";
        nameScope.Register("Root", this);
        ResponsiveWidthClasses.SetIsEnabled(this, true);
        ResponsiveWidthClasses.SetNarrowMax(this, 790.0);

        Resources.Add("RenderedReferenceGroupTemplate", CreateRenderedReferenceGroupTemplate());

        Styles.Add(new Style(x => x.OfType<UserControl>().Class("w-narrow").Descendant().OfType<ItemsControl>().Name("RenderedReferenceWrap"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        Styles.Add(new Style(x => x.OfType<UserControl>().Class("w-narrow").Descendant().OfType<ItemsControl>().Name("RenderedReferenceStack"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, true) }
        });

        DataTemplates.Add(new FuncDataTemplate<ArticleSectionHeadingBlockVm>((_, _) => BuildArticleSectionHeadingBlock()));
        DataTemplates.Add(new FuncDataTemplate<ArticleTraitEntryBlockVm>((_, _) => BuildArticleTraitEntryBlock()));
        DataTemplates.Add(new FuncDataTemplate<ArticleFieldHeadingBlockVm>((_, _) => BuildArticleFieldHeadingBlock()));
        DataTemplates.Add(new FuncDataTemplate<ArticleTraitBlockVm>((_, _) => BuildArticleTraitBlock()));
        DataTemplates.Add(new FuncDataTemplate<ArticleDividerBlockVm>((_, _) => BuildArticleDividerBlock()));
        DataTemplates.Add(new FuncDataTemplate<ArticlePlaceholderBlockVm>((_, _) => BuildArticlePlaceholderBlock()));

        var scrollHost = new ReadSurfaceScrollHost
        {
            SurfaceKind = ReadSurfaceKind.Tag,
            ScrollPadding = new Thickness(12, 10, 8, 12),
        };
        Content = scrollHost;
        scrollHost[!ReadSurfaceScrollHost.ScrollStateProperty] = this[!ScrollStateProperty];
        scrollHost.Bind(ReadSurfaceScrollHost.ScrollKeyProperty, new Binding("Tag.Id"));
        scrollHost.Bind(FormattedTextView.AnnotationPreviewResolverProperty, new Binding("AnnotationPreviewResolver"));

        var banner = new TagIdentityBanner { Margin = new Thickness(12, 10, 8, 0) };
        scrollHost.HeaderContent = banner;
        banner[!Visual.IsVisibleProperty] = this[!ShowIdentityBannerProperty];
        banner[!TagIdentityBanner.ShowNameProperty] = this[!ShowIdentityNameProperty];
        banner.Bind(TagIdentityBanner.ColorHexProperty, new Binding("ColorHex"));
        banner.Bind(TagIdentityBanner.TagNameProperty, new Binding("TagName"));
        banner.Bind(TagIdentityBanner.TypeNameProperty, new Binding("TypeName"));
        banner.Bind(TagIdentityBanner.IsPovCharacterProperty, new Binding("IsPovCharacter"));
        banner.Bind(TagIdentityBanner.ProfileImageProperty, new Binding("ProfileImage"));
        banner.Bind(TagIdentityBanner.ProfileGlyphProperty, new Binding("ProfileGlyph"));
        banner.Bind(TagIdentityBanner.ProfileWeightProperty, new Binding("ProfileWeight"));
        banner.Bind(TagIdentityBanner.ProfileColorHexProperty, new Binding("ProfileColorHex"));
        banner.Bind(TagIdentityBanner.IconImageProperty, new Binding("IconImage"));
        banner.Bind(TagIdentityBanner.IconGlyphProperty, new Binding("IconGlyph"));
        banner.Bind(TagIdentityBanner.IconWeightProperty, new Binding("IconWeight"));
        banner.Bind(TagIdentityBanner.IconColorHexProperty, new Binding("IconColorHex"));
        banner.Bind(TagIdentityBanner.HasProfileImageProperty, new Binding("HasProfileImage"));

        var body = new StackPanel { Classes = { "editor-section-stack" } };
        scrollHost.BodyContent = body;

        // Article sections
        var sections = new ItemsControl();
        body.Children.Add(sections);
        sections.Bind(ItemsControl.ItemsSourceProperty, new Binding("ArticleSections"));
        sections.ItemsPanel = new FuncTemplate<Panel>(BuildSectionItemsPanel);
        sections.ItemTemplate = new FuncDataTemplate<ArticleSectionBlockVm>((_, _) => BuildArticleSectionBlock());

        // Gallery
        var gallerySection = new StackPanel { Spacing = 3 };
        body.Children.Add(gallerySection);
        gallerySection.Bind(Visual.IsVisibleProperty, new Binding("HasGallery"));
        gallerySection.Children.Add(new TextBlock { Classes = { "header-group" }, Text = "GALLERY" });
        var galleryItems = new ItemsControl();
        gallerySection.Children.Add(galleryItems);
        galleryItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("GalleryItems"));
        galleryItems.ItemsPanel = LookupResource("HorizontalWrapItemsPanel") as ITemplate<Panel>;
        galleryItems.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildGalleryItem());

        // Initial relationships
        var relationshipsSection = new StackPanel { Spacing = 6 };
        body.Children.Add(relationshipsSection);
        relationshipsSection.Bind(Visual.IsVisibleProperty, new Binding("HasInitialRelationships"));
        var relationshipsHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        relationshipsSection.Children.Add(relationshipsHeader);
        relationshipsHeader.Children.Add(new TextBlock
        {
            Classes = { "header-group" },
            Text = "INITIAL RELATIONSHIPS",
            Margin = new Thickness(0, 0, 0, 0),
        });
        var relationshipItems = new ItemsControl();
        relationshipsSection.Children.Add(relationshipItems);
        relationshipItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("InitialRelationships"));
        relationshipItems.ItemsPanel = LookupResource("HorizontalWrapItemsPanel") as ITemplate<Panel>;
        relationshipItems.ItemTemplate = new FuncDataTemplate<InitialRelationshipEntryVm>((_, _) => BuildInitialRelationshipEntry());

        // Navigation
        var navigationSection = new StackPanel { Spacing = 3 };
        body.Children.Add(navigationSection);
        navigationSection.Bind(Visual.IsVisibleProperty, new Binding("HasNavigation"));
        navigationSection.Children.Add(new TextBlock { Classes = { "header-group" }, Text = "NAVIGATION" });

        var locationHeader = new TextBlock { Classes = { "header-group" }, Text = "LOCATION" };
        navigationSection.Children.Add(locationHeader);
        locationHeader.Bind(Visual.IsVisibleProperty, new Binding("HasLocation"));

        var locationText = new TextBlock { Classes = { "body-primary" } };
        navigationSection.Children.Add(locationText);
        locationText.Bind(TextBlock.TextProperty, new Binding("LocationName"));
        locationText.Bind(Visual.IsVisibleProperty, new Binding("HasLocation"));

        var breadcrumbs = new ItemsControl();
        navigationSection.Children.Add(breadcrumbs);
        breadcrumbs.Bind(ItemsControl.ItemsSourceProperty, new Binding("LocationBreadcrumbs"));
        breadcrumbs.Bind(Visual.IsVisibleProperty, new Binding("HasLocation"));
        breadcrumbs.ItemsPanel = LookupResource("HorizontalWrapItemsPanel") as ITemplate<Panel>;
        breadcrumbs.ItemTemplate = new FuncDataTemplate<BreadcrumbEntryVm>((_, _) => BuildBreadcrumbEntry());

        var containsHeader = new TextBlock { Classes = { "header-group" }, Text = "Contains" };
        navigationSection.Children.Add(containsHeader);
        containsHeader.Bind(Visual.IsVisibleProperty, new Binding("HasContainedTags"));

        var containedItems = new ItemsControl();
        navigationSection.Children.Add(containedItems);
        containedItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("ContainedTags"));
        containedItems.Bind(Visual.IsVisibleProperty, new Binding("HasContainedTags"));
        containedItems.ItemTemplate = LookupResource("StoryLinkEntryTemplate") as IDataTemplate;

        // References
        var referencesSection = new StackPanel { Spacing = 6 };
        body.Children.Add(referencesSection);
        referencesSection.Bind(Visual.IsVisibleProperty, new Binding("HasReferences"));
        referencesSection.Children.Add(new TextBlock { Classes = { "header-group" }, Text = "REFERENCED IN" });

        var referenceWrap = new ItemsControl { Name = "RenderedReferenceWrap" };
        referencesSection.Children.Add(referenceWrap);
        nameScope.Register("RenderedReferenceWrap", referenceWrap);
        referenceWrap.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReferenceGroups"));
        referenceWrap.Bind(Visual.IsVisibleProperty, new Binding("HasReferenceGroups"));
        referenceWrap.ItemsPanel = new FuncTemplate<Panel>(BuildReferenceItemsPanel);
        referenceWrap.ItemTemplate = new FuncDataTemplate<StoryLinkRelationshipGroupVm>((_, _) => BuildStoryLinkRelationshipGroup());

        var referenceStack = new ItemsControl { Name = "RenderedReferenceStack" };
        referencesSection.Children.Add(referenceStack);
        nameScope.Register("RenderedReferenceStack", referenceStack);
        referenceStack.IsVisible = false;
        referenceStack.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReferenceGroups"));
        referenceStack.ItemTemplate = LookupResource("RenderedReferenceGroupTemplate") as IDataTemplate;

        var backlinksPanel = new StackPanel { Spacing = 2 };
        referencesSection.Children.Add(backlinksPanel);
        backlinksPanel.Bind(Visual.IsVisibleProperty, new Binding("HasBacklinks"));
        backlinksPanel.Children.Add(new TextBlock { Classes = { "header-card" }, Text = "Backlinks" });
        var backlinks = new ItemsControl();
        backlinksPanel.Children.Add(backlinks);
        backlinks.Bind(ItemsControl.ItemsSourceProperty, new Binding("Backlinks"));
        backlinks.ItemTemplate = new FuncDataTemplate<StoryLinkEntryVm>((_, _) => BuildBacklinkEntry());

        // Appearances
        var appearancesSection = new StackPanel { Spacing = 6 };
        body.Children.Add(appearancesSection);
        appearancesSection.Bind(Visual.IsVisibleProperty, new Binding("HasAppearances"));

        var appearancesHeader = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        appearancesSection.Children.Add(appearancesHeader);
        appearancesHeader.Children.Add(new TextBlock
        {
            Classes = { "header-group" },
            Text = "APPEARS IN",
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var appearanceCount = new TextBlock { Classes = { "meta" } };
        appearancesHeader.Children.Add(appearanceCount);
        appearanceCount.Bind(TextBlock.TextProperty, new Binding("Appearances.Count") { StringFormat = "({0})" });
        appearanceCount.VerticalAlignment = VerticalAlignment.Center;

        var structureToggle = new ToggleButton { Classes = { "chip-button", "compact-control" } };
        appearancesHeader.Children.Add(structureToggle);
        structureToggle.Content = "Structure";
        structureToggle.Margin = new Thickness(6, 0, 0, 0);
        structureToggle.VerticalAlignment = VerticalAlignment.Center;
        structureToggle.Bind(Visual.IsVisibleProperty, new Binding("HasAppearanceFolders"));
        structureToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowAppearanceStructure") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(structureToggle, "Show these scenes inside the folders they are filed in");
        AutomationProperties.SetName(structureToggle, "Show scene folder structure");

        var flatAppearances = new ItemsControl();
        appearancesSection.Children.Add(flatAppearances);
        flatAppearances.Bind(ItemsControl.ItemsSourceProperty, new Binding("Appearances"));
        flatAppearances.ItemTemplate = LookupResource("AppearanceEntryTemplate") as IDataTemplate;
        flatAppearances.ItemsPanel = LookupResource("HorizontalWrapItemsPanel") as ITemplate<Panel>;
        flatAppearances.HorizontalAlignment = HorizontalAlignment.Left;
        flatAppearances.Bind(Visual.IsVisibleProperty, new Binding("!ShowAppearanceStructure"));

        var structuredAppearances = new ItemsControl();
        appearancesSection.Children.Add(structuredAppearances);
        structuredAppearances.Bind(ItemsControl.ItemsSourceProperty, new Binding("AppearanceRoots"));
        structuredAppearances.ItemTemplate = LookupResource("AppearanceRootTemplate") as IDataTemplate;
        structuredAppearances.ItemsPanel = LookupResource("HorizontalWrapItemsPanel") as ITemplate<Panel>;
        structuredAppearances.HorizontalAlignment = HorizontalAlignment.Left;
        structuredAppearances.Bind(Visual.IsVisibleProperty, new Binding("ShowAppearanceStructure"));

        // Progression
        var progressionSection = new StackPanel { Spacing = 3 };
        body.Children.Add(progressionSection);
        progressionSection.Bind(Visual.IsVisibleProperty, new Binding("HasProgression"));
        progressionSection.Children.Add(new TextBlock { Classes = { "header-group" }, Text = "PROGRESSION" });

        var progressionItems = new ItemsControl();
        progressionSection.Children.Add(progressionItems);
        progressionItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("ProgressionEntries"));
        progressionItems.Bind(Visual.IsVisibleProperty, new Binding("HasProgressionEntries"));
        progressionItems.ItemTemplate = new FuncDataTemplate<ThreadAppearanceEntryVm>((_, _) => BuildThreadAppearanceEntry());

        var emptyProgression = new TextBlock { Text = "No progression beats yet." };
        progressionSection.Children.Add(emptyProgression);
        emptyProgression.Bind(Visual.IsVisibleProperty, new Binding("!HasProgressionEntries"));
        emptyProgression.Classes.Add("meta");
        emptyProgression.FontStyle = FontStyle.Italic;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private object? LookupResource(string key)
    {
        if (this.TryFindResource(key, out var value))
        {
            return value;
        }

        // Falls back to application resources; a missing key yields null, leaving that panel or
        // template unset.
        return Application.Current is { } app && app.TryFindResource(key, out var appValue) ? appValue : null;
    }
}
