/*
 * Builds the tag preview view in code rather than markup. A scroll host takes an identity banner
 * as its header and a body stack of sections: article, gallery, relationships, navigation,
 * references, appearances and progression. Every section binds to paths on the inherited data
 * context and hides itself through a boolean binding. When the control carries the "w-narrow"
 * width class, which is enabled below 790, two styles swap the wrapped "referenced in" groups for
 * a stacked copy of the same groups. The item builders share one link-button factory, which reads
 * its paths under an optional prefix.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Text.Rendering;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.TagReading;

public partial class TagPreviewContentView
{
    /// <summary>
    /// The group template must be added to Resources before the references section looks it up by
    /// key. The name scope is attached and completed only after both named reference controls are
    /// registered in it.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        Name = "Root";
        nameScope.Register("Root", this);
        ResponsiveWidthClasses.SetIsEnabled(this, true);
        ResponsiveWidthClasses.SetNarrowMax(this, 790.0);

        Resources.Add("RenderedReferenceGroupTemplate", CreateRenderedReferenceGroupTemplate());

        Styles.Add(new Style(x => x.Is<UserControl>().Class("w-narrow").Descendant().OfType<ItemsControl>().Name("RenderedReferenceWrap"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        Styles.Add(new Style(x => x.Is<UserControl>().Class("w-narrow").Descendant().OfType<ItemsControl>().Name("RenderedReferenceStack"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, true) }
        });

        DataTemplates.Add(new FuncDataTemplate<ArticleSectionHeadingBlockVm>((_, _) => BuildAccentBorder()));
        DataTemplates.Add(new FuncDataTemplate<ArticleTraitEntryBlockVm>((_, _) => BuildPlainContent()));
        DataTemplates.Add(new FuncDataTemplate<ArticleFieldHeadingBlockVm>((_, _) => BuildCaption()));
        DataTemplates.Add(new FuncDataTemplate<ArticleTraitBlockVm>((_, _) => (Control)XamlClosure_72.Build_8(NoServices)));
        DataTemplates.Add(new FuncDataTemplate<ArticleDividerBlockVm>((_, _) => (Control)XamlClosure_72.Build_10(NoServices)));
        DataTemplates.Add(new FuncDataTemplate<ArticlePlaceholderBlockVm>((_, _) => (Control)XamlClosure_72.Build_11(NoServices)));

        var scrollHost = new ReadSurfaceScrollHost
        {
            SurfaceKind = ReadSurfaceKind.Tag,
            ScrollPadding = new Thickness(12, 10, 8, 12),
        };
        Content = scrollHost;
        scrollHost[!ReadSurfaceScrollHost.ScrollStateProperty] = this[!ScrollStateProperty];
        scrollHost.Bind(ReadSurfaceScrollHost.ScrollKeyProperty, new Binding("TagId.Value"));
        // The presentation resolves a tag or note id pair; the text views ask per hovered span.
        scrollHost.Bind(FormattedTextView.AnnotationPreviewResolverProperty, new Binding("ResolveAnnotationPreview")
        {
            Converter = new FuncValueConverter<Func<Guid?, Guid?, AnnotationHoverItem?>?, Func<AnnotationHoverSpan, object?>?>(
                resolve => resolve is null ? null : span => resolve(span.TagId, span.NoteId)),
        });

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
        banner.Bind(TagIdentityBanner.IconGlyphProperty, new Binding("TypeIconGlyph"));
        banner.Bind(TagIdentityBanner.IconWeightProperty, new Binding("TypeIconWeight"));
        banner.Bind(TagIdentityBanner.IconColorHexProperty, new Binding("TypeIconColorHex"));
        banner.Bind(TagIdentityBanner.HasProfileImageProperty, new Binding("HasProfileImage"));

        var body = new StackPanel { Classes = { "editor-section-stack" } };
        scrollHost.BodyContent = body;

        // Article sections
        var sections = new ItemsControl();
        body.Children.Add(sections);
        sections.Bind(ItemsControl.ItemsSourceProperty, new Binding("ArticleSections"));
        sections.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)XamlClosure_72.Build_12(NoServices));
        sections.ItemTemplate = new FuncDataTemplate<ArticleSectionBlockVm>((_, _) => (Control)XamlClosure_72.Build_13(NoServices));

        // Gallery
        var gallerySection = new StackPanel { Spacing = 3 };
        body.Children.Add(gallerySection);
        gallerySection.Bind(Visual.IsVisibleProperty, new Binding("HasGalleryImages"));
        gallerySection.Children.Add(new TextBlock { Classes = { "header-group" }, Text = "GALLERY" });
        var galleryItems = new ItemsControl();
        gallerySection.Children.Add(galleryItems);
        galleryItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("GalleryImages"));
        galleryItems.ItemsPanel = LookupResource("HorizontalWrapItemsPanel") as ITemplate<Panel>;
        galleryItems.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_72.Build_15(NoServices));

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
        navigationSection.Bind(Visual.IsVisibleProperty, new Binding("HasNavigationSection"));
        navigationSection.Children.Add(new TextBlock { Classes = { "header-group" }, Text = "NAVIGATION" });

        var locationHeader = new TextBlock { Classes = { "header-group" }, Text = "LOCATION" };
        navigationSection.Children.Add(locationHeader);
        locationHeader.Bind(Visual.IsVisibleProperty, new Binding("ShowContainmentBreadcrumbs"));

        var locationText = new TextBlock { Classes = { "body-primary" } };
        navigationSection.Children.Add(locationText);
        locationText.Bind(TextBlock.TextProperty, new Binding("ContainmentRelationshipText"));
        locationText.Bind(Visual.IsVisibleProperty, new Binding("ShowContainmentBreadcrumbs"));

        var breadcrumbs = new ItemsControl();
        navigationSection.Children.Add(breadcrumbs);
        breadcrumbs.Bind(ItemsControl.ItemsSourceProperty, new Binding("ContainmentBreadcrumbs"));
        breadcrumbs.Bind(Visual.IsVisibleProperty, new Binding("ShowContainmentBreadcrumbs"));
        breadcrumbs.ItemsPanel = LookupResource("HorizontalWrapItemsPanel") as ITemplate<Panel>;
        breadcrumbs.ItemTemplate = new FuncDataTemplate<BreadcrumbEntryVm>((_, _) => BuildBreadcrumbEntry());

        var containsHeader = new TextBlock { Classes = { "header-group" }, Text = "Contains" };
        navigationSection.Children.Add(containsHeader);
        containsHeader.Bind(Visual.IsVisibleProperty, new Binding("HasContainedEntries"));

        var containedItems = new ItemsControl();
        navigationSection.Children.Add(containedItems);
        containedItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("ContainedEntries"));
        containedItems.Bind(Visual.IsVisibleProperty, new Binding("HasContainedEntries"));
        containedItems.ItemTemplate = LookupResource("StoryLinkEntryTemplate") as IDataTemplate;

        // References
        var referencesSection = new StackPanel { Spacing = 6 };
        body.Children.Add(referencesSection);
        referencesSection.Bind(Visual.IsVisibleProperty, new Binding("HasReferenceSection"));
        referencesSection.Children.Add(new TextBlock { Classes = { "header-group" }, Text = "REFERENCED IN" });

        var referenceWrap = new ItemsControl { Name = "RenderedReferenceWrap" };
        referencesSection.Children.Add(referenceWrap);
        nameScope.Register("RenderedReferenceWrap", referenceWrap);
        referenceWrap.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReverseRelationshipGroups"));
        referenceWrap.Bind(Visual.IsVisibleProperty, new Binding("HasReverseRelationshipGroups") { Priority = BindingPriority.Style });
        referenceWrap.ItemsPanel = new FuncTemplate<Panel>(BuildReferenceItemsPanel);
        referenceWrap.ItemTemplate = new FuncDataTemplate<StoryLinkRelationshipGroupVm>((_, _) => BuildStoryLinkRelationshipGroup());

        var referenceStack = new ItemsControl { Name = "RenderedReferenceStack" };
        referencesSection.Children.Add(referenceStack);
        nameScope.Register("RenderedReferenceStack", referenceStack);
        referenceStack.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Style);
        referenceStack.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReverseRelationshipGroups"));
        referenceStack.ItemTemplate = LookupResource("RenderedReferenceGroupTemplate") as IDataTemplate;

        var backlinksPanel = new StackPanel { Spacing = 2 };
        referencesSection.Children.Add(backlinksPanel);
        backlinksPanel.Bind(Visual.IsVisibleProperty, new Binding("HasBacklinks"));
        backlinksPanel.Children.Add(new TextBlock { Classes = { "header-card" }, Text = "Backlinks" });
        var backlinks = new ItemsControl();
        backlinksPanel.Children.Add(backlinks);
        backlinks.Bind(ItemsControl.ItemsSourceProperty, new Binding("BacklinkEntries"));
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
        appearanceCount.Bind(TextBlock.TextProperty, new Binding("AppearanceEntries.Count") { StringFormat = "({0})" });
        appearanceCount.VerticalAlignment = VerticalAlignment.Center;

        var structureToggle = new ToggleButton { Classes = { "chip-button", "compact-control" } };
        appearancesHeader.Children.Add(structureToggle);
        structureToggle.Content = "Structure";
        structureToggle.Margin = new Thickness(6, 0, 0, 0);
        structureToggle.VerticalAlignment = VerticalAlignment.Center;
        structureToggle.Bind(Visual.IsVisibleProperty, new Binding("HasDuplicateAppearanceTitles"));
        structureToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowAppearanceContext") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(structureToggle, "Show these scenes inside the folders they are filed in");
        AutomationProperties.SetName(structureToggle, "Show scene folder structure");

        var flatAppearances = new ItemsControl();
        appearancesSection.Children.Add(flatAppearances);
        flatAppearances.Bind(ItemsControl.ItemsSourceProperty, new Binding("AppearanceEntries"));
        flatAppearances.ItemTemplate = LookupResource("AppearanceEntryTemplate") as IDataTemplate;
        flatAppearances.ItemsPanel = LookupResource("HorizontalWrapItemsPanel") as ITemplate<Panel>;
        flatAppearances.HorizontalAlignment = HorizontalAlignment.Left;
        flatAppearances.Bind(Visual.IsVisibleProperty, new Binding("!ShowAppearanceContext"));

        var structuredAppearances = new ItemsControl();
        appearancesSection.Children.Add(structuredAppearances);
        structuredAppearances.Bind(ItemsControl.ItemsSourceProperty, new Binding("AppearanceRoots"));
        structuredAppearances.ItemTemplate = LookupResource("AppearanceRootTemplate") as IDataTemplate;
        structuredAppearances.ItemsPanel = LookupResource("HorizontalWrapItemsPanel") as ITemplate<Panel>;
        structuredAppearances.HorizontalAlignment = HorizontalAlignment.Left;
        structuredAppearances.Bind(Visual.IsVisibleProperty, new Binding("ShowAppearanceContext"));

        // Progression
        var progressionSection = new StackPanel { Spacing = 3 };
        body.Children.Add(progressionSection);
        progressionSection.Bind(Visual.IsVisibleProperty, new Binding("IsThreadTag"));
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

    /// <summary>
    /// The item builders of <see cref="XamlClosure_72"/> take a service provider but read nothing
    /// from it, so they are handed one that offers no services.
    /// </summary>
    private static readonly IServiceProvider NoServices = new EmptyServiceProvider();

    /// <summary>
    /// Answers null for every service type. The builders that receive it therefore get nothing from
    /// any lookup.
    /// </summary>
    private sealed class EmptyServiceProvider : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }

    /// <summary>The wide "referenced in" layout: groups flow side by side and wrap.</summary>
    private static Panel BuildReferenceItemsPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    /// <summary>
    /// The narrow "referenced in" layout stacks the same groups; each group renders as in the
    /// wide layout.
    /// </summary>
    private IDataTemplate CreateRenderedReferenceGroupTemplate() =>
        new FuncDataTemplate<StoryLinkRelationshipGroupVm>((_, _) => BuildStoryLinkRelationshipGroup());

    /// <summary>
    /// One relationship group (a <see cref="StoryLinkRelationshipGroupVm"/>): its label over the
    /// linked tags, each of which opens its tag.
    /// </summary>
    private Control BuildStoryLinkRelationshipGroup()
    {
        // The right and bottom margins space groups apart when the wide layout wraps them side by
        // side.
        var group = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 12, 4) };
        var label = new TextBlock { Classes = { "header-card" } };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        group.Children.Add(label);

        var entries = new ItemsControl();
        entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));
        // Every entry in a group renders exactly like a backlink.
        entries.ItemTemplate = new FuncDataTemplate<StoryLinkEntryVm>((_, _) => BuildBacklinkEntry());
        group.Children.Add(entries);
        return group;
    }

    /// <summary>
    /// One linked tag (a <see cref="StoryLinkEntryVm"/>): its glyph, name and type; clicking opens
    /// the tag.
    /// </summary>
    private static Control BuildBacklinkEntry() => BuildTagLinkButton(string.Empty, null);

    /// <summary>
    /// One starting relationship (an <see cref="InitialRelationshipEntryVm"/>): the linked tag as in
    /// <see cref="BuildBacklinkEntry"/>, followed by the relationship's score.
    /// </summary>
    private static Control BuildInitialRelationshipEntry() => BuildTagLinkButton("Target.", "Score");

    /// <summary>
    /// A nav-row button that opens the tag at <c>{prefix}TargetTagId</c>, showing the tag's glyph,
    /// name and type, and an optional trailing value.
    /// </summary>
    private static Button BuildTagLinkButton(string prefix, string? trailingPath)
    {
        // Clicking navigates through the attached tag id bound below, not through a Click handler
        // in this file.
        var button = new Button
        {
            Classes = { "nav-row" },
            Margin = new Thickness(0, 0, 8, 2),
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        // The prefix points the bindings at a nested object. For an initial relationship the path
        // becomes "Target.TargetTagId.Value"; for a backlink it is "TargetTagId.Value".
        button.Bind(EditorNavigation.TagIdProperty, new Binding(prefix + "TargetTagId.Value"));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var glyph = new PhosphorIcon { VerticalAlignment = VerticalAlignment.Center };
        glyph.Bind(PhosphorIcon.IconProperty, new Binding(prefix + "IconGlyph"));
        glyph.Bind(PhosphorIcon.WeightProperty, new Binding(prefix + "IconWeight"));
        glyph.Bind(PhosphorIcon.ForegroundProperty, new Binding(prefix + "ColorHex"));
        // The glyph is collapsed when the item has no icon, so the name starts at the left edge.
        glyph.Bind(Visual.IsVisibleProperty, new Binding(prefix + "IconGlyph") { Converter = ObjectConverters.IsNotNull });
        content.Children.Add(glyph);

        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding(prefix + "Name"));
        content.Children.Add(name);

        var type = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center };
        type.Bind(TextBlock.TextProperty, new Binding(prefix + "TypeName"));
        content.Children.Add(type);

        // Backlinks and breadcrumbs pass null and get three children. Initial relationships pass
        // "Score" and get a fourth, which is read from the entry itself rather than under the
        // prefix.
        if (trailingPath is not null)
        {
            var trailing = new TextBlock { Classes = { "meta" }, VerticalAlignment = VerticalAlignment.Center };
            trailing.Bind(TextBlock.TextProperty, new Binding(trailingPath));
            content.Children.Add(trailing);
        }

        button.Content = content;
        return button;
    }

    /// <summary>
    /// One step of the location path (a <see cref="BreadcrumbEntryVm"/>): opens that tag, except
    /// the current tag itself, which shows but does not navigate.
    /// </summary>
    private static Control BuildBreadcrumbEntry()
    {
        var button = BuildTagLinkButton(string.Empty, null);
        // The "!" path negates IsCurrent, so only the current tag's step is disabled.
        button.Bind(InputElement.IsEnabledProperty, new Binding("!IsCurrent"));
        return button;
    }

    /// <summary>
    /// One scene in the thread's progression (a <see cref="ThreadAppearanceEntryVm"/>): the scene
    /// title, the roles the thread plays there and its beat count; clicking opens the scene.
    /// </summary>
    private static Control BuildThreadAppearanceEntry()
    {
        var button = new Button
        {
            Classes = { "nav-row" },
            Margin = new Thickness(0, 0, 0, 2),
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        // Navigation targets a scene id here rather than a tag id.
        button.Bind(EditorNavigation.SceneIdProperty, new Binding("SceneId.Value"));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        title.Bind(TextBlock.TextProperty, new Binding("SceneTitle"));
        content.Children.Add(title);

        var roles = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center };
        roles.Bind(TextBlock.TextProperty, new Binding("RoleSummary"));
        content.Children.Add(roles);

        var beats = new TextBlock { Classes = { "meta" }, VerticalAlignment = VerticalAlignment.Center };
        beats.Bind(TextBlock.TextProperty, new Binding("BeatSummary"));
        content.Children.Add(beats);

        button.Content = content;
        return button;
    }

    /// <summary>
    /// Searches this control's resource chain first, then the application's resources. Returns null
    /// when neither has the key, so the "as" casts at the call sites then assign null.
    /// </summary>
    private object? LookupResource(string key)
    {
        if (this.TryFindResource(key, out var value))
        {
            return value;
        }

        // Application.Current can be null, for example outside a running app. The pattern match
        // skips the application lookup in that case.
        return Application.Current is { } app && app.TryFindResource(key, out var appValue) ? appValue : null;
    }
}
