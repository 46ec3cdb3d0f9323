using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.SceneReading;

// The read view's own properties (its model, what it shows, and its scroll keeping) and the item builders
// its lists name: markers, metrics, background notes, beats, outcomes, tags and relations.
public partial class SceneReadView : UserControl
{
    /// <summary>The scene read; the header and body bind to it.</summary>
    public static readonly StyledProperty<ISceneReadPresentation?> ModelProperty =
        AvaloniaProperty.Register<SceneReadView, ISceneReadPresentation?>(nameof(Model));

    /// <summary>Whether the scene's own title heads the view; hosts that show it elsewhere turn it off.</summary>
    public static readonly StyledProperty<bool> ShowTitleProperty =
        AvaloniaProperty.Register<SceneReadView, bool>(nameof(ShowTitle), defaultValue: true);

    /// <summary>Whether the manuscript tab is offered beside the plan.</summary>
    public static readonly StyledProperty<bool> ShowManuscriptProperty =
        AvaloniaProperty.Register<SceneReadView, bool>(nameof(ShowManuscript));

    /// <summary>Whether the status chip shows among the data chips.</summary>
    public static readonly StyledProperty<bool> ShowStatusChipProperty =
        AvaloniaProperty.Register<SceneReadView, bool>(nameof(ShowStatusChip), defaultValue: true);

    /// <summary>The scroll offsets kept for the host, so reopening a scene returns to where it was read.</summary>
    public static readonly StyledProperty<ReadSurfaceScrollState?> ScrollStateProperty =
        AvaloniaProperty.Register<SceneReadView, ReadSurfaceScrollState?>(nameof(ScrollState));

    /// <summary>Which scene the kept scroll offset belongs to.</summary>
    public static readonly StyledProperty<object?> ScrollKeyProperty =
        AvaloniaProperty.Register<SceneReadView, object?>(nameof(ScrollKey));

    public ISceneReadPresentation? Model
    {
        get => GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    public bool ShowTitle
    {
        get => GetValue(ShowTitleProperty);
        set => SetValue(ShowTitleProperty, value);
    }

    public bool ShowManuscript
    {
        get => GetValue(ShowManuscriptProperty);
        set => SetValue(ShowManuscriptProperty, value);
    }

    public bool ShowStatusChip
    {
        get => GetValue(ShowStatusChipProperty);
        set => SetValue(ShowStatusChipProperty, value);
    }

    public ReadSurfaceScrollState? ScrollState
    {
        get => GetValue(ScrollStateProperty);
        set => SetValue(ScrollStateProperty, value);
    }

    public object? ScrollKey
    {
        get => GetValue(ScrollKeyProperty);
        set => SetValue(ScrollKeyProperty, value);
    }

    /// <summary>One assigned marker: its glyph (or image) in the marker's icon colour, then its name.</summary>
    private static Control CreateMarkerItem()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var icon = new PhosphorIcon { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(PhosphorIcon.IconProperty, new Binding(nameof(ISceneMarkerReadPresentation.IconGlyph)));
        icon.Bind(PhosphorIcon.WeightProperty, new Binding(nameof(ISceneMarkerReadPresentation.IconWeight)));
        icon.Bind(PhosphorIcon.ForegroundProperty, new Binding(nameof(ISceneMarkerReadPresentation.IconColorHex)) { Converter = HexBrush });
        row.Children.Add(icon);
        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        name.Classes.Add("header-card");
        name.Bind(TextBlock.TextProperty, new Binding(nameof(ISceneMarkerReadPresentation.Name)));
        row.Children.Add(name);
        return Chip(row, nameof(ISceneMarkerReadPresentation.ColorHex));
    }

    /// <summary>One metric: its key's glyph and name, then its value.</summary>
    private static Control CreateMetricItem()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var icon = new PhosphorIcon { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(PhosphorIcon.IconProperty, new Binding(nameof(ISceneMetricReadPresentation.IconGlyph)));
        icon.Bind(PhosphorIcon.ForegroundProperty, new Binding(nameof(ISceneMetricReadPresentation.ColorHex)) { Converter = HexBrush });
        row.Children.Add(icon);
        var key = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        key.Classes.Add("micro-label");
        key.Bind(TextBlock.TextProperty, new Binding(nameof(ISceneMetricReadPresentation.KeyName)));
        row.Children.Add(key);
        var value = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        value.Classes.Add("header-card");
        value.Bind(TextBlock.TextProperty, new Binding(nameof(ISceneMetricReadPresentation.ValueText)));
        row.Children.Add(value);
        return Chip(row, nameof(ISceneMetricReadPresentation.ColorHex));
    }

    /// <summary>One background note attached to the scene; clicking it opens the note.</summary>
    private static Control CreateAttachedNoteItem()
    {
        var button = new Button { Margin = new Thickness(0, 0, 6, 4) };
        button.Classes.Add("chip-button");
        // The item itself, read through the interface: a row may hide its Guid id behind a public one of another type.
        button.Bind(EditorNavigation.NoteIdProperty, new Binding { Converter = new FuncValueConverter<ISceneAttachedNoteReadPresentation?, Guid?>(note => note?.NoteId) });
        var name = new TextBlock();
        name.Classes.Add("header-card");
        name.Bind(TextBlock.TextProperty, new Binding(nameof(ISceneAttachedNoteReadPresentation.Name)));
        button.Content = name;
        return button;
    }

    /// <summary>One beat of the scene, as a card.</summary>
    private Control CreateBeatItem() => BuildSceneHeader();

    private static Panel CreateConsequencesPanel() => new StackPanel { Spacing = 8 };

    /// <summary>
    /// One outcome: its kind in the kind's colour, its subjects (a pair joined by its connector, or a plain
    /// list), its scale and its text.
    /// </summary>
    private Control CreateConsequenceItem()
    {
        var card = new StackPanel { Spacing = 4 };

        var kind = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var kindIcon = new PhosphorIcon { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        kindIcon.Bind(PhosphorIcon.IconProperty, new Binding(nameof(ISceneConsequenceReadPresentation.IconGlyph)));
        kindIcon.Bind(PhosphorIcon.ForegroundProperty, new Binding(nameof(ISceneConsequenceReadPresentation.KindColorHex)) { Converter = HexBrush });
        kind.Children.Add(kindIcon);
        var kindName = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        kindName.Classes.Add("header-card");
        kindName.Bind(TextBlock.TextProperty, new Binding(nameof(ISceneConsequenceReadPresentation.KindName)));
        kind.Children.Add(kindName);
        card.Children.Add(kind);

        // The paired layout and the plain list bind to opposite flags, so at most one shows.
        var pair = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        pair.Bind(IsVisibleProperty, new Binding(nameof(ISceneConsequenceReadPresentation.HasPairedSubjects)));
        var first = BuildSubjectChip();
        first.Bind(DataContextProperty, new Binding(nameof(ISceneConsequenceReadPresentation.FirstSubject)));
        pair.Children.Add(first);
        var connector = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        connector.Classes.Add("chrome-meta");
        connector.Bind(TextBlock.TextProperty, new Binding(nameof(ISceneConsequenceReadPresentation.SubjectConnector)));
        pair.Children.Add(connector);
        var second = BuildSubjectChip();
        second.Bind(DataContextProperty, new Binding(nameof(ISceneConsequenceReadPresentation.SecondSubject)));
        pair.Children.Add(second);
        card.Children.Add(pair);

        var subjects = new ItemsControl { ItemTemplate = new FuncDataTemplate<ISceneTagReadPresentation>((_, _) => BuildSubjectChip()) };
        subjects.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(ISceneConsequenceReadPresentation.Subjects)));
        subjects.Bind(IsVisibleProperty, new Binding(nameof(ISceneConsequenceReadPresentation.HasUnpairedSubjects)));
        UseWrapItemsPanel(subjects);
        card.Children.Add(subjects);

        var scale = new TextBlock { TextWrapping = TextWrapping.Wrap };
        scale.Classes.Add("chrome-meta");
        scale.Bind(TextBlock.TextProperty, new Binding(nameof(ISceneConsequenceReadPresentation.ScaleText)));
        scale.Bind(IsVisibleProperty, new Binding(nameof(ISceneConsequenceReadPresentation.HasScale)));
        card.Children.Add(scale);

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Classes.Add("body-primary");
        text.Bind(TextBlock.TextProperty, new Binding(nameof(ISceneConsequenceReadPresentation.Text)));
        text.Bind(IsVisibleProperty, new Binding(nameof(ISceneConsequenceReadPresentation.HasText)));
        card.Children.Add(text);

        var border = new Border { Child = card, Padding = new Thickness(10, 8, 10, 8) };
        border.Classes.Add("group-box");
        return border;
    }

    /// <summary>One tag of a beat's tag group; clicking it opens the tag.</summary>
    private static Control BuildTagChip()
    {
        var button = new Button { Margin = new Thickness(0, 0, 6, 4) };
        button.Classes.Add("nav-row");
        button.Bind(EditorNavigation.TagIdProperty, new Binding(nameof(ISceneTagReadPresentation.TagId)));
        button.Content = CreateTagReference();
        return button;
    }

    /// <summary>One relation of a beat: the tag it runs from, its valence, and the tag it runs to.</summary>
    private static Control BuildRelationChip()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Margin = new Thickness(0, 0, 10, 4) };
        row.Children.Add(RelationEnd("From"));
        var valence = new PhosphorIcon { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        valence.Bind(PhosphorIcon.IconProperty, new Binding(nameof(ISceneRelationReadPresentation.ValenceIcon)));
        valence.Bind(IsVisibleProperty, new Binding(nameof(ISceneRelationReadPresentation.ValenceIcon)) { Converter = StringConverters.IsNotNullOrEmpty });
        row.Children.Add(valence);
        row.Children.Add(RelationEnd("To"));
        return row;
    }

    /// <summary>One end of a relation ("From" or "To"): the tag, opening it when clicked.</summary>
    private static Control RelationEnd(string end)
    {
        var button = new Button();
        button.Classes.Add("nav-row");
        button.Bind(EditorNavigation.TagIdProperty, new Binding(end + "TagId"));
        var tag = new TagReference();
        tag.Bind(TagReference.TagNameProperty, new Binding(end + "Name"));
        tag.Bind(TagReference.ColorHexProperty, new Binding(end + "ColorHex"));
        tag.Bind(TagReference.IconImageProperty, new Binding(end + "IconImage"));
        tag.Bind(TagReference.IconGlyphProperty, new Binding(end + "IconGlyph"));
        tag.Bind(TagReference.IconWeightProperty, new Binding(end + "IconWeight"));
        button.Content = tag;
        return button;
    }

    private static Border Chip(Control content, string colorHexPath)
    {
        var chip = new Border { Child = content, Margin = new Thickness(0, 0, 6, 4) };
        chip.Classes.Add("chip");
        chip.Bind(Border.BorderBrushProperty, new Binding(colorHexPath) { Converter = HexBrush });
        return chip;
    }

    /// <summary>"#RRGGBB" to a brush; blank or unreadable text gives no brush, so the theme's own stays.</summary>
    private static readonly IValueConverter HexBrush = new FuncValueConverter<string?, IBrush?>(hex =>
        !string.IsNullOrWhiteSpace(hex) && Color.TryParse(hex, out var color) ? new SolidColorBrush(color) : null);
}
