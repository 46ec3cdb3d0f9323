/*
 * Builds the scene read view's control tree in code: a scroll host whose header shows the title
 * and an on-screen/off-screen icon pair, and whose body holds a Plan tab and a Manuscript tab. The
 * header and body subtrees both take the view's Model property as their DataContext, so plain path
 * bindings such as "Title" or "Markers" resolve against that model. Self bindings bypass the
 * DataContext and read the view's own switches (ShowTitle, ShowManuscript, ShowStatusChip, scroll
 * state and key). Named elements go into one NameScope that is attached and completed only after
 * the whole tree exists. Icons, brushes and the wrap panel come from resources by key.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Guidance;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Text.Rendering;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.SceneReading;
public partial class SceneReadView : Avalonia.Controls.UserControl {
    /// <summary>
    /// The NameScope is attached and completed as the last two steps, so every Register call made
    /// inside BuildHeader and BuildBody, including the nested chip and tab builders, runs before
    /// completion. The "ConsequenceSubjectChip" resource is added deferred, so CreateTagTemplate
    /// runs only when that key is first looked up rather than during construction.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        Name = "SceneReadRoot";
        nameScope.Register("SceneReadRoot", this);
        ((ResourceDictionary)Resources).AddDeferred("ConsequenceSubjectChip", _ => CreateTagTemplate());

        var host = new ReadSurfaceScrollHost
        {
            Name = "ReadSurfaceHost",
            SurfaceKind = ReadSurfaceKind.Scene,
            ScrollPadding = new Thickness(12, 10, 8, 12),
        };
        nameScope.Register("ReadSurfaceHost", host);
        host.Bind(ReadSurfaceScrollHost.ScrollStateProperty, SelfBinding(ScrollStateProperty));
        host.Bind(ReadSurfaceScrollHost.ScrollKeyProperty, SelfBinding(ScrollKeyProperty));
        host.HeaderContent = BuildHeader();
        host.BodyContent = BuildBody(nameScope);
        Content = host;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Setting Source to the view makes the path resolve against this control's own property
    /// regardless of the DataContext it sits under, which is why view-level switches still work
    /// inside the model-bound header and body.
    /// </summary>
    private Binding SelfBinding(AvaloniaProperty property) => new Binding(property.Name) { Source = this };

    /// <summary>
    /// The presentation resolves a tag or note id pair; the formatted text views ask per hovered span.
    /// </summary>
    private static Binding AnnotationPreviewBinding() => new("ResolveAnnotationPreview")
    {
        Converter = new FuncValueConverter<Func<Guid?, Guid?, AnnotationHoverItem?>?, Func<AnnotationHoverSpan, object?>?>(
            resolve => resolve is null ? null : span => resolve(span.TagId, span.NoteId)),
    };

    /// <summary>
    /// The whole header row disappears when ShowTitle is false, whatever the model contains. The
    /// annotation resolver is bound on this container, the same way as on the body, rather than on
    /// each text element.
    /// </summary>
    private StackPanel BuildHeader()
    {
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        // From here down, relative paths such as "Title" and "OnScreenText" read the object in the
        // view's Model property, not the view's inherited DataContext.
        header.Bind(DataContextProperty, SelfBinding(ModelProperty));
        header.Bind(FormattedTextView.AnnotationPreviewResolverProperty, AnnotationPreviewBinding());
        header.Bind(IsVisibleProperty, SelfBinding(ShowTitleProperty));

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("header-page");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The title collapses when Title is null or empty, leaving only the screen icon in the
        // row.
        title.Bind(IsVisibleProperty, new Binding("Title") { Converter = StringConverters.IsNotNullOrEmpty });
        header.Children.Add(title);

        // Exactly one of these two icons is visible, because the second binds to the negation of
        // OnScreen. Both share one tooltip label.
        header.Children.Add(CreateHeaderScreenIcon("IconOnScreen", "OnScreen"));
        header.Children.Add(CreateHeaderScreenIcon("IconOffScreen", "!OnScreen"));
        return header;
    }

    /// <summary>
    /// The icon glyph and its secondary-text brush are looked up by resource key through
    /// BindResource, so they follow resource changes instead of being fixed at build time. The
    /// "!OnScreen" path uses the binding negation operator, which is what makes the icon pair
    /// mutually exclusive.
    /// </summary>
    private static PhosphorIcon CreateHeaderScreenIcon(string iconKey, string visibilityPath)
    {
        var icon = new PhosphorIcon
        {
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 0, 0),
        };
        BindResource(icon, PhosphorIcon.IconProperty, iconKey);
        BindResource(icon, PhosphorIcon.ForegroundProperty, "TextFillColorSecondaryBrush");
        icon.Bind(IsVisibleProperty, new Binding(visibilityPath));
        icon.Bind(ToolTip.TipProperty, new Binding("OnScreenText"));
        return icon;
    }

    /// <summary>
    /// The body uses the same DataContext and resolver bindings as the header, so both subtrees see
    /// one model even though they are separate children of the scroll host.
    /// </summary>
    private Grid BuildBody(NameScope nameScope)
    {
        var body = new Grid();
        body.Bind(DataContextProperty, SelfBinding(ModelProperty));
        body.Bind(FormattedTextView.AnnotationPreviewResolverProperty, AnnotationPreviewBinding());

        var tabs = new TabControl
        {
            Name = "SceneContentTabs",
            Background = Brushes.Transparent,
        };
        nameScope.Register("SceneContentTabs", tabs);
        TourAnchors.SetId(tabs, "read-controls");

        var planTab = new TabItem
        {
            Name = "PlanTab",
            Header = "Plan",
        };
        nameScope.Register("PlanTab", planTab);
        planTab.Content = BuildPlan(nameScope);
        tabs.Items.Add(planTab);

        var manuscriptTab = new TabItem
        {
            Name = "ManuscriptTab",
            Header = "Manuscript",
        };
        nameScope.Register("ManuscriptTab", manuscriptTab);
        // Only the Manuscript tab can be hidden, through the view's ShowManuscript switch. The
        // Plan tab is always present.
        manuscriptTab.Bind(IsVisibleProperty, SelfBinding(ShowManuscriptProperty));
        manuscriptTab.Content = BuildManuscript();
        tabs.Items.Add(manuscriptTab);

        body.Children.Add(tabs);
        return body;
    }

    /// <summary>
    /// This builder is static because every binding here is a model path. Text, runs, annotations
    /// and settings all come from the DataContext inherited from the body grid.
    /// </summary>
    private static ManuscriptReadView BuildManuscript()
    {
        var manuscript = new ManuscriptReadView();
        TourAnchors.SetId(manuscript, "read-surface");
        manuscript.Bind(ManuscriptReadView.TextProperty, new Binding("ManuscriptText"));
        manuscript.Bind(ManuscriptReadView.RunsProperty, new Binding("ManuscriptRuns"));
        manuscript.Bind(ManuscriptReadView.AnnotationsProperty, new Binding("ManuscriptAnnotations"));
        manuscript.Bind(ManuscriptReadView.SettingsProperty, new Binding("Settings"));
        return manuscript;
    }

    /// <summary>
    /// Overview comes before Data, and the 18 px spacing separates the two sections.
    /// </summary>
    private StackPanel BuildPlan(NameScope nameScope)
    {
        var plan = new StackPanel
        {
            Spacing = 18,
            Margin = new Thickness(0, 10, 0, 0),
        };
        plan.Children.Add(BuildOverviewSection());
        plan.Children.Add(BuildDataSection(nameScope));
        return plan;
    }

    private static StackPanel BuildOverviewSection()
    {
        var section = new StackPanel { Spacing = 10 };
        section.Classes.Add("editor-section-stack");
        section.Children.Add(CreateLabel("header-section", "OVERVIEW"));

        var overview = new StackPanel { Spacing = 8 };
        // HasOverviewMetadata hides the whole overview block. Each field inside also hides itself when its
        // text is null or empty.
        overview.Bind(IsVisibleProperty, new Binding("HasOverviewMetadata"));
        overview.Children.Add(CreateTextField("SUMMARY", "SummaryText", "lede"));
        overview.Children.Add(CreateTextField("SCENE NOTES", "NotesText", "caption"));
        section.Children.Add(overview);
        return section;
    }

    /// <summary>
    /// The visibility and the text bind the same path, so a null or empty value hides the small
    /// title label along with the text. For example, a scene with no notes shows SUMMARY but no
    /// SCENE NOTES.
    /// </summary>
    private static StackPanel CreateTextField(string title, string path, string textClass)
    {
        var field = new StackPanel { Spacing = 2 };
        field.Bind(IsVisibleProperty, new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty });
        field.Children.Add(CreateLabel("subsection-title", title));

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.Classes.Add(textClass);
        field.Children.Add(text);
        return field;
    }

    /// <summary>
    /// The marker, metric and background-note lists share one layout from CreateItemList. Each list
    /// hides itself through its own Has… flag. Each FuncDataTemplate is typed to a presentation
    /// interface, so it applies only to items that implement that interface; its lambda ignores the
    /// item, and the created control binds through the item as its DataContext.
    /// </summary>
    private StackPanel BuildDataSection(NameScope nameScope)
    {
        var section = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 2, 0, 6),
        };
        section.Classes.Add("editor-section-stack");
        section.Children.Add(CreateLabel("header-section", "DATA"));
        section.Children.Add(BuildChips(nameScope));
        section.Children.Add(CreateItemList("HasAssignedMarkers", "MARKERS", "IconMapPin", "Markers",
            new FuncDataTemplate<ISceneMarkerReadPresentation>((_, _) => CreateMarkerItem())));
        section.Children.Add(CreateItemList("HasMetrics", "METRICS", "IconMetric", "Metrics",
            new FuncDataTemplate<ISceneMetricReadPresentation>((_, _) => CreateMetricItem())));
        section.Children.Add(CreateItemList("HasAttachedNotes", "BACKGROUND NOTES", "IconBackgroundNote", "AttachedNotes",
            new FuncDataTemplate<ISceneAttachedNoteReadPresentation>((_, _) => CreateAttachedNoteItem())));
        section.Children.Add(BuildStorySection());
        return section;
    }

    /// <summary>
    /// A WrapPanel lets the POV, screen and status chips flow onto a new line, 6 px apart, when the
    /// pane is narrow.
    /// </summary>
    private WrapPanel BuildChips(NameScope nameScope)
    {
        var chips = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 9,
            LineSpacing = 6,
        };
        chips.Children.Add(BuildPovChip(nameScope));
        chips.Children.Add(BuildScreenChip());
        chips.Children.Add(BuildStatusChip());
        return chips;
    }

    /// <summary>
    /// The button carries the POV tag id through the EditorNavigation attached property, bound
    /// through the "Value" member of PovTagId. Its visibility depends only on PovName being
    /// non-empty, not on the id.
    /// </summary>
    private static Button BuildPovChip(NameScope nameScope)
    {
        var button = new Button { Name = "PovTagButton" };
        nameScope.Register("PovTagButton", button);
        button.Classes.Add("chip-button");
        button.Classes.Add("pov-color-chip");
        button.Bind(EditorNavigation.TagIdProperty, new Binding("PovTagId.Value"));
        button.Bind(IsVisibleProperty, new Binding("PovName") { Converter = StringConverters.IsNotNullOrEmpty });

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        content.Children.Add(CreateMicroLabel("POV"));

        var tag = new TagReference();
        tag.Bind(TagReference.TagNameProperty, new Binding("PovName"));
        tag.Bind(TagReference.ColorHexProperty, new Binding("PovColorHex"));
        tag.Bind(TagReference.IconImageProperty, new Binding("PovIconImage"));
        tag.Bind(TagReference.IconGlyphProperty, new Binding("PovIconGlyph"));
        tag.Bind(TagReference.IconWeightProperty, new Binding("PovIconWeight"));
        content.Children.Add(tag);

        button.Content = content;
        return button;
    }

    /// <summary>
    /// This uses the same mutually exclusive icon pair as the header, but smaller, with no tooltip
    /// and no foreground binding. The OnScreenText is shown inline as the chip's label instead.
    /// </summary>
    private static Border BuildScreenChip()
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        content.Children.Add(CreateChipScreenIcon("IconOnScreen", "OnScreen"));
        content.Children.Add(CreateChipScreenIcon("IconOffScreen", "!OnScreen"));

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("OnScreenText"));
        label.Classes.Add("header-card");
        content.Children.Add(label);

        var chip = new Border { Child = content };
        chip.Classes.Add("chip");
        return chip;
    }

    private static PhosphorIcon CreateChipScreenIcon(string iconKey, string visibilityPath)
    {
        var icon = new PhosphorIcon { FontSize = 12 };
        BindResource(icon, PhosphorIcon.IconProperty, iconKey);
        icon.Bind(IsVisibleProperty, new Binding(visibilityPath));
        return icon;
    }

    /// <summary>
    /// This is an instance method, unlike the other chip builders, because its visibility is a self
    /// binding to ShowStatusChip.
    /// </summary>
    private Border BuildStatusChip()
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        content.Children.Add(CreateMicroLabel("STATUS"));

        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Classes.Add("header-card");
        status.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(status);

        var chip = new Border { Child = content };
        chip.Classes.Add("chip");
        chip.Bind(IsVisibleProperty, SelfBinding(ShowStatusChipProperty));
        return chip;
    }

    /// <summary>
    /// The BEATS block has no visibility binding, so its header shows even when Beats is empty.
    /// OUTCOMES is hidden by HasConsequences. The FuncTemplate wrappers call BuildItemsPanel and
    /// CreateConsequencesPanel whenever an items panel is needed, rather than once here.
    /// </summary>
    private StackPanel BuildStorySection()
    {
        var section = new StackPanel { Spacing = 10 };
        section.Classes.Add("editor-section-stack");

        var beats = new StackPanel { Spacing = 10 };
        beats.Children.Add(CreateLabel("header-section", "BEATS"));
        beats.Children.Add(CreateItems("Beats",
            new FuncTemplate<Panel?>(() => BuildItemsPanel()),
            new FuncDataTemplate<ISceneBeatReadPresentation>((_, _) => CreateBeatItem())));
        section.Children.Add(beats);

        var outcomes = new StackPanel { Spacing = 8 };
        outcomes.Bind(IsVisibleProperty, new Binding("HasConsequences"));
        outcomes.Children.Add(CreateLabel("header-section", "OUTCOMES"));
        outcomes.Children.Add(CreateItems("Consequences",
            new FuncTemplate<Panel?>(() => CreateConsequencesPanel()),
            new FuncDataTemplate<ISceneConsequenceReadPresentation>((_, _) => CreateConsequenceItem())));
        section.Children.Add(outcomes);
        return section;
    }

    /// <summary>
    /// The row is a two-column grid: the icon takes its natural width in the Auto column, and the
    /// items fill the star column, wrapping within the remaining width. The icon uses the tertiary
    /// text brush, dimmer than the header icons.
    /// </summary>
    private static StackPanel CreateItemList(string visibilityPath, string title, string iconKey, string itemsPath, IDataTemplate itemTemplate)
    {
        var list = new StackPanel { Spacing = 8 };
        list.Bind(IsVisibleProperty, new Binding(visibilityPath));
        list.Children.Add(CreateLabel("subsection-title", title));

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        var icon = new PhosphorIcon
        {
            FontSize = 13,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        BindResource(icon, PhosphorIcon.IconProperty, iconKey);
        BindResource(icon, PhosphorIcon.ForegroundProperty, "TextFillColorTertiaryBrush");
        Grid.SetColumn(icon, 0);
        row.Children.Add(icon);

        // If the "HorizontalWrapItemsPanel" resource cannot be found, FindItemsPanel returns null
        // and the list keeps the ItemsControl's default panel.
        var items = CreateItems(itemsPath, FindItemsPanel("HorizontalWrapItemsPanel"), itemTemplate);
        Grid.SetColumn(items, 1);
        row.Children.Add(items);

        list.Children.Add(row);
        return list;
    }

    /// <summary>
    /// A null itemsPanel leaves the ItemsControl's default panel in place rather than clearing it.
    /// </summary>
    private static ItemsControl CreateItems(string itemsPath, ITemplate<Panel?>? itemsPanel, IDataTemplate itemTemplate)
    {
        var items = new ItemsControl { ItemTemplate = itemTemplate };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        if (itemsPanel != null)
        {
            items.ItemsPanel = itemsPanel;
        }
        return items;
    }

    /// <summary>
    /// The lookup runs once, at build time, against application resources only. It yields null when
    /// there is no current application, when the key is missing, or when the resource is not a
    /// panel template.
    /// </summary>
    private static ITemplate<Panel?>? FindItemsPanel(string key) =>
        Application.Current?.FindResource(key) as ITemplate<Panel?>;

    private static TextBlock CreateLabel(string styleClass, string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add(styleClass);
        return label;
    }

    private static TextBlock CreateMicroLabel(string text)
    {
        var label = CreateLabel("micro-label", text);
        label.VerticalAlignment = VerticalAlignment.Center;
        return label;
    }

    /// <summary>
    /// GetResourceObservable resolves the key from the target up through its ancestors and the
    /// application, and pushes a new value whenever the resource changes, such as on a theme
    /// switch. That is why icons and brushes use this helper instead of a one-time FindResource.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
