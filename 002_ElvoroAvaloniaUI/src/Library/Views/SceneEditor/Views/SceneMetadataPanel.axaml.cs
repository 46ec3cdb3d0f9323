/*
 * Builds the scene editor's metadata panel entirely in code against a SceneEditorViewModel
 * DataContext: an on-screen toggle with a point-of-view chip, then marker, metric and note
 * sections, each a titled row of bound chips with an add button. Every control reads and writes
 * view-model state through bindings by property path. Add buttons for markers and metrics open
 * picker flyouts, while the POV chip and note button reveal hidden pickers at the root and open
 * their drop-downs on a later dispatcher pass. Controls that need a name are registered in one
 * name scope once the whole tree exists.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Views;

public partial class SceneMetadataPanel : BoundViewControl<SceneEditorViewModel>
{
    /// <summary>
    /// Named controls kept for code-behind access; all are assigned while InitializeComponent runs,
    /// PovChip and PovGhost inside BuildPovCluster.
    /// </summary>
    private StackPanel PartStrip = null!;
    private StackPanel PartUtilityCluster = null!;
    private Button PovChip = null!;
    private Button PovGhost = null!;
    private StackPanel PartAuthoredStrip = null!;
    private Grid MarkerRow = null!;
    private Button MarkerFlyoutButton = null!;
    private Grid MetricRow = null!;
    private Button MetricFlyoutButton = null!;
    private Grid NoteRow = null!;
    private Button NoteGhost = null!;
    private EntityPickerControl PovPicker = null!;
    private EntityPickerControl NotePicker = null!;

    /// <summary>
    /// Order matters: BuildPovCluster must run before the namedControls array is filled, or PovChip
    /// and PovGhost would still be null there and Register would fail on their names. PovPicker and
    /// NotePicker sit in the root Panel, so they share its single cell with PartStrip and stay
    /// hidden until a click handler shows them. The marker and metric add buttons show only while
    /// both of their flags are true, and the note button follows HasNotes alone.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var noteChipStyle = new Style(x => x.OfType<Button>().Class("note-chip").Template()
            .OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        noteChipStyle.Setters.Add(new Setter(
            ContentPresenter.BorderBrushProperty,
            new DynamicResourceExtension("AccentFillColorDefaultBrush")));
        this.Styles.Add(noteChipStyle);

        var root = new Panel();
        this.Content = root;

        this.PartStrip = new StackPanel { Name = "PartStrip", Spacing = 8 };
        root.Children.Add(this.PartStrip);

        this.PartUtilityCluster = new StackPanel
        {
            Name = "PartUtilityCluster",
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        this.PartUtilityCluster.Children.Add(this.BuildOnScreenToggle());
        this.PartUtilityCluster.Children.Add(this.BuildPovCluster());
        this.PartStrip.Children.Add(this.PartUtilityCluster);

        this.PartAuthoredStrip = new StackPanel { Name = "PartAuthoredStrip", Spacing = 12 };
        this.PartStrip.Children.Add(this.PartAuthoredStrip);

        this.MarkerFlyoutButton = this.BuildAddButton("MarkerFlyoutButton", "Add marker", "Pin a marker to this scene", "IconMapPin");
        this.MarkerFlyoutButton.Bind(Visual.IsVisibleProperty, BothTrue("HasMarkers", "HasAvailableMarkers"));
        this.MarkerFlyoutButton.Flyout = BuildPickerFlyout("ADD MARKER", "Choose a marker…", "AvailableMarkers", "PickedMarker");
        this.MarkerRow = this.BuildSectionRow(
            "MarkerRow",
            "MARKERS",
            "MarkerRows",
            new FuncDataTemplate<SceneMarkerRowVm>((_, _) => this.BuildMarkerRowItem()),
            this.MarkerFlyoutButton);
        this.PartAuthoredStrip.Children.Add(this.MarkerRow);

        this.MetricFlyoutButton = this.BuildAddButton("MetricFlyoutButton", "Add metric", "Score a metric on this scene", "IconMetric");
        this.MetricFlyoutButton.Bind(Visual.IsVisibleProperty, BothTrue("HasMetrics", "HasAvailableMetricKeys"));
        this.MetricFlyoutButton.Flyout = BuildPickerFlyout("ADD METRIC", "Choose a metric…", "AvailableMetricKeys", "PickedMetricKey");
        this.MetricRow = this.BuildSectionRow(
            "MetricRow",
            "METRICS",
            "MetricRows",
            new FuncDataTemplate<SceneMetricRowVm>((_, _) => this.BuildMetricChip()),
            this.MetricFlyoutButton);
        this.PartAuthoredStrip.Children.Add(this.MetricRow);

        this.NoteGhost = this.BuildAddButton("NoteGhost", "Add note", "Attach a background note to this scene", "IconBackgroundNote");
        this.NoteGhost.Click += this.OnOpenNotePicker;
        this.NoteGhost.Bind(Visual.IsVisibleProperty, new Binding("HasNotes"));
        this.NoteRow = this.BuildSectionRow(
            "NoteRow",
            "NOTES",
            "AttachedNoteRows",
            new FuncDataTemplate<AttachedNoteRowVm>((_, _) => this.BuildNoteRowItem()),
            this.NoteGhost);
        this.PartAuthoredStrip.Children.Add(this.NoteRow);

        this.PovPicker = new EntityPickerControl
        {
            Name = "PovPicker",
            IsVisible = false,
            Placeholder = "No POV",
            PreserveOrder = true,
        };
        this.PovPicker.Bind(EntityPickerControl.ItemsSourceProperty, new Binding("PovChoices"));
        this.PovPicker.Bind(EntityPickerControl.SelectedItemProperty, new Binding("SelectedPov") { Mode = BindingMode.TwoWay });
        root.Children.Add(this.PovPicker);

        this.NotePicker = new EntityPickerControl
        {
            Name = "NotePicker",
            IsVisible = false,
            Placeholder = "+ Note",
            Header = "+ Note",
        };
        this.NotePicker.Bind(EntityPickerControl.ItemsSourceProperty, new Binding("AvailableNotesToAttach"));
        this.NotePicker.Bind(EntityPickerControl.SelectedItemProperty, new Binding("SelectedNoteToAttach") { Mode = BindingMode.TwoWay });
        root.Children.Add(this.NotePicker);

        var namedControls = new Control[]
        {
            this.PartStrip, this.PartUtilityCluster, this.PovChip, this.PovGhost,
            this.PartAuthoredStrip, this.MarkerRow, this.MarkerFlyoutButton,
            this.MetricRow, this.MetricFlyoutButton, this.NoteRow, this.NoteGhost,
            this.PovPicker, this.NotePicker,
        };
        foreach (var named in namedControls)
        {
            nameScope.Register(named.Name!, named);
        }

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Both the check state and the glyphs follow OnScreen; glyph visibility is bound to OnScreen
    /// and !OnScreen, so exactly one of the two shows at a time.
    /// </summary>
    private ToggleButton BuildOnScreenToggle()
    {
        var toggle = new ToggleButton();
        toggle.Classes.Add("chip-button");
        // Two-way, so clicking writes the new state back to OnScreen, and the POV cluster's own
        // visibility binding reacts to it.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("OnScreen") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(toggle, "Whether this scene happens on the page or off-screen in the story world");

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };

        var onScreenGlyph = this.BuildIcon("IconOnScreen");
        onScreenGlyph.Classes.Add("state-glyph");
        onScreenGlyph.VerticalAlignment = VerticalAlignment.Center;
        onScreenGlyph.Bind(Visual.IsVisibleProperty, new Binding("OnScreen"));
        content.Children.Add(onScreenGlyph);

        var offScreenGlyph = this.BuildIcon("IconOffScreen");
        offScreenGlyph.Classes.Add("state-glyph");
        offScreenGlyph.VerticalAlignment = VerticalAlignment.Center;
        offScreenGlyph.Bind(Visual.IsVisibleProperty, new Binding("!OnScreen"));
        content.Children.Add(offScreenGlyph);

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("OnScreenText"));
        label.Classes.Add("header-card");
        content.Children.Add(label);

        toggle.Content = content;
        return toggle;
    }

    /// <summary>
    /// The whole cluster hides when OnScreen is false. PovChip and PovGhost test PovName with
    /// opposite converters, so a non-empty name shows the chip and a null or empty name shows the
    /// ghost; both open the same PovPicker.
    /// </summary>
    private StackPanel BuildPovCluster()
    {
        var cluster = new StackPanel { Orientation = Orientation.Horizontal };
        cluster.Bind(Visual.IsVisibleProperty, new Binding("OnScreen"));

        this.PovChip = new Button { Name = "PovChip" };
        this.PovChip.Classes.Add("chip-button");
        this.PovChip.Classes.Add("pov-color-chip");
        this.PovChip.Click += this.OnOpenPovPicker;
        this.PovChip.Bind(Visual.IsVisibleProperty, new Binding("PovName") { Converter = StringConverters.IsNotNullOrEmpty });
        ToolTip.SetTip(this.PovChip, "Point of view");

        var chipContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };

        var povLabel = new TextBlock { Text = "POV", VerticalAlignment = VerticalAlignment.Center };
        povLabel.Classes.Add("micro-label");
        chipContent.Children.Add(povLabel);

        var povTag = new TagReference();
        povTag.Bind(TagReference.TagNameProperty, new Binding("PovName"));
        povTag.Bind(TagReference.ColorHexProperty, new Binding("PovColorHex"));
        povTag.Bind(TagReference.IconImageProperty, new Binding("PovIconImage"));
        povTag.Bind(TagReference.IconGlyphProperty, new Binding("PovIconGlyph"));
        povTag.Bind(TagReference.IconWeightProperty, new Binding("PovIconWeight"));
        chipContent.Children.Add(povTag);

        this.PovChip.Content = chipContent;
        cluster.Children.Add(this.PovChip);

        this.PovGhost = new Button { Name = "PovGhost", Content = "+ POV" };
        this.PovGhost.Classes.Add("chip-button");
        this.PovGhost.Click += this.OnOpenPovPicker;
        this.PovGhost.Bind(Visual.IsVisibleProperty, new Binding("PovName") { Converter = StringConverters.IsNullOrEmpty });
        ToolTip.SetTip(this.PovGhost, "Point of view");
        cluster.Children.Add(this.PovGhost);

        return cluster;
    }

    /// <summary>
    /// One pinned-marker chip (a <see cref="SceneMarkerRowVm"/>): the marker's glyph, or its image
    /// when it has one, and its name; the flyout repeats that header and offers "Unpin marker".
    /// Bindings carry no source, so they resolve against the chip's inherited DataContext.
    /// </summary>
    private Control BuildMarkerRowItem()
    {
        // The tooltip repeats Name so the full name stays readable when the chip label is narrow.
        var chip = new Button();
        chip.Classes.Add("chip-button");
        chip.Classes.Add("color-chip");
        chip.Bind(ToolTip.TipProperty, new Binding("Name"));

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Glyph and image are both added, and their HasIconAsset bindings are opposite, so only
        // one shows; the flyout header uses size 16 against 14 on the chip itself.
        header.Children.Add(BuildMarkerGlyph(16));
        header.Children.Add(BuildMarkerImage(16));
        var headerText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        headerText.Classes.Add("header-group");
        headerText.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(headerText);

        var unpin = new Button();
        unpin.Classes.Add("ghost-add");
        // RemoveCommand is looked up on the row's own view model, so each chip removes only its
        // own marker.
        unpin.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        AutomationProperties.SetName(unpin, "Unpin marker");
        var unpinText = new TextBlock { Text = "Unpin marker" };
        // The brush comes from a resource observable rather than a fixed value, so it follows
        // later resource changes such as a theme switch.
        BindResource(unpinText, TextBlock.ForegroundProperty, "ButtonDangerBrush");
        unpin.Content = unpinText;

        var flyoutContent = new StackPanel { Spacing = 6, Margin = new Thickness(4), MinWidth = 150 };
        flyoutContent.Children.Add(header);
        flyoutContent.Children.Add(unpin);
        chip.Flyout = new Flyout { Placement = PlacementMode.Bottom, Content = flyoutContent };

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(BuildMarkerGlyph(14));
        content.Children.Add(BuildMarkerImage(14));
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        label.Classes.Add("header-card");
        BindResource(label, TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        content.Children.Add(label);
        chip.Content = content;
        return chip;
    }

    /// <summary>The marker's glyph, shown while it has no image asset.</summary>
    private static PhosphorIcon BuildMarkerGlyph(double size)
    {
        // Hidden whenever HasIconAsset is true, leaving the image in BuildMarkerImage to show
        // instead.
        var glyph = new PhosphorIcon { FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        glyph.Bind(PhosphorIcon.IconProperty, new Binding("IconGlyph"));
        glyph.Bind(PhosphorIcon.WeightProperty, new Binding("IconWeight"));
        glyph.Bind(PhosphorIcon.ForegroundProperty, new Binding("IconColorHex"));
        glyph.Bind(Visual.IsVisibleProperty, new Binding("!HasIconAsset"));
        return glyph;
    }

    /// <summary>
    /// The marker's image asset; the converter parameter matches the image's width and height.
    /// </summary>
    private static Image BuildMarkerImage(double size)
    {
        var image = new Image
        {
            Width = size,
            Height = size,
            Stretch = Avalonia.Media.Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        image.Bind(Visual.IsVisibleProperty, new Binding("HasIconAsset"));
        image.Bind(Image.SourceProperty, new Binding("IconAsset")
        {
            Converter = Elvoro.AvaloniaUI.Library.Converters.ImageAssetToImageSourceConverter.Instance,
            ConverterParameter = size.ToString(System.Globalization.CultureInfo.InvariantCulture),
        });
        return image;
    }

    /// <summary>One attached-note chip; built by <see cref="XamlClosure_51.Build_3"/>.</summary>
    private Control BuildNoteRowItem() => (Control)XamlClosure_51.Build_3(this);

    /// <summary>
    /// Lays out a two-row grid: the title sits in row 0, column 0 and the add button in row 0,
    /// column 1; the items list takes row 1 across both columns. The label column's width comes
    /// from the SceneSectionLabelWidth resource, and the second column takes the rest.
    /// </summary>
    private Grid BuildSectionRow(string name, string title, string itemsPath, IDataTemplate itemTemplate, Button addButton)
    {
        var row = new Grid
        {
            Name = name,
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 8,
        };

        var labelColumn = new ColumnDefinition();
        // A ColumnDefinition is passed here, so BindResource resolves the key through this panel
        // whenever the target is not itself a resource host.
        this.BindResource(labelColumn, ColumnDefinition.WidthProperty, "SceneSectionLabelWidth");
        row.ColumnDefinitions.Add(labelColumn);
        row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

        var header = new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center };
        header.Classes.Add("subsection-title");
        Grid.SetRow(header, 0);
        Grid.SetColumn(header, 0);
        row.Children.Add(header);

        var items = new ItemsControl();
        Grid.SetRow(items, 1);
        Grid.SetColumn(items, 0);
        Grid.SetColumnSpan(items, 2);
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        // Runs before the template is set; if no wrap panel resource is found, the list keeps its
        // default items panel.
        this.ApplyWrapItemsPanel(items);
        items.ItemTemplate = itemTemplate;
        row.Children.Add(items);

        Grid.SetRow(addButton, 0);
        Grid.SetColumn(addButton, 1);
        row.Children.Add(addButton);

        return row;
    }

    /// <summary>
    /// The button content is the shared add icon followed by the icon looked up from iconKey, so
    /// each section's button shows a plus sign next to its own symbol.
    /// </summary>
    private Button BuildAddButton(string name, string automationName, string tip, string iconKey)
    {
        var button = new Button
        {
            Name = name,
            Margin = new Thickness(4, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        button.Classes.Add("ghost-add");
        button.Classes.Add("icon-add-action");
        AutomationProperties.SetName(button, automationName);
        ToolTip.SetTip(button, tip);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        content.Children.Add(this.BuildIcon("IconAdd"));
        content.Children.Add(this.BuildIcon(iconKey));
        button.Content = content;

        return button;
    }

    /// <summary>
    /// Builds an inline single-select picker inside a bottom-placed flyout. The two-way
    /// SelectedItem binding writes the user's pick to selectedPath, such as PickedMarker, and the
    /// view model decides what happens to it from there.
    /// </summary>
    private static Flyout BuildPickerFlyout(string title, string placeholder, string itemsPath, string selectedPath)
    {
        var panel = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(4),
            MinWidth = 170,
        };

        var header = new TextBlock { Text = title };
        header.Classes.Add("header-group");
        panel.Children.Add(header);

        var picker = new EntityPickerControl
        {
            Presentation = EntityPickerPresentation.Inline,
            Mode = EntityPickerMode.Single,
            Placeholder = placeholder,
        };
        picker.Bind(EntityPickerControl.ItemsSourceProperty, new Binding(itemsPath));
        picker.Bind(EntityPickerControl.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
        panel.Children.Add(picker);

        return new Flyout
        {
            Placement = PlacementMode.Bottom,
            Content = panel,
        };
    }

    /// <summary>
    /// Combines two boolean paths with a logical AND; for example, HasMarkers true with
    /// HasAvailableMarkers false gives false, which hides the marker add button.
    /// </summary>
    private static MultiBinding BothTrue(string firstPath, string secondPath)
    {
        return new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings = { new Binding(firstPath), new Binding(secondPath) },
        };
    }

    /// <summary>
    /// Every icon built here uses font size 12, and its glyph comes from a resource key, not a
    /// literal value.
    /// </summary>
    private PhosphorIcon BuildIcon(string iconKey)
    {
        var icon = new PhosphorIcon { FontSize = 12 };
        this.BindResource(icon, PhosphorIcon.IconProperty, iconKey);
        return icon;
    }

    private void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // A target that is a resource host resolves the key from its own place in the tree; any
        // other target uses this panel as the lookup root.
        var host = target as IResourceHost ?? this;
        target.Bind(property, host.GetResourceObservable(key));
    }

    private void ApplyWrapItemsPanel(ItemsControl items)
    {
        const string key = "HorizontalWrapItemsPanel";
        // Looks in this control's resource scope first, then falls back to the application's
        // resources when nothing is found there.
        var resource = this.FindResource(key) ?? Application.Current?.FindResource(key);
        // Only a value that is an ITemplate<Panel?> is applied; any other result, or none, leaves
        // ItemsPanel unchanged.
        if (resource is ITemplate<Panel?> panel)
        {
            items.ItemsPanel = panel;
        }
    }

    private void OnOpenPovPicker(object? sender, RoutedEventArgs e)
    {
        // The picker must become visible before its drop-down opens, which is why OpenDropDown is
        // queued instead of called inline.
        this.PovPicker.IsVisible = true;
        // Posting from a thread-pool task queues OpenDropDown at Input priority on the UI thread,
        // so it runs only after this handler has returned and the visibility change has been
        // processed.
        System.Threading.Tasks.Task.Run(() => Dispatcher.UIThread.Post(
            this.PovPicker.OpenDropDown,
            Avalonia.Threading.DispatcherPriority.Input));
        // Marks the click handled so it does not keep routing to parent controls.
        e.Handled = true;
    }

    private void OnOpenNotePicker(object? sender, RoutedEventArgs e)
    {
        // Follows the same steps as OnOpenPovPicker: show the picker, open its drop-down on a
        // later dispatcher pass, then mark the click handled.
        this.NotePicker.IsVisible = true;
        System.Threading.Tasks.Task.Run(() => Dispatcher.UIThread.Post(
            this.NotePicker.OpenDropDown,
            Avalonia.Threading.DispatcherPriority.Input));
        e.Handled = true;
    }
}
