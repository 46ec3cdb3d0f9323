/*
 * Lets the user pick either a Phosphor glyph, tinted in the current colour and weight, or a
 * project image asset, and hands the choice back through the Result task. The constructor looks up
 * the named XAML controls and wires their events. Initialize splits the assets into icons and
 * images, seeds the colour and weight, fills the section rail and renders once. Rebuild redraws
 * the content host from the search text, or from the selected rail row when the search is blank.
 * Colour and weight changes retint the glyphs already on screen instead of rebuilding them. Result
 * is settled once, by a tile click, an import, Cancel, Escape or closing the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Media.Phosphor;
using Elvoro.Rendering.Media.Phosphor;
using PhosphorGlyphs = Elvoro.AvaloniaUI.Shared.Media.Phosphor.PhosphorGlyphs;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// The icon library modal: a rail of named Phosphor sections plus the
/// project's custom assets, a search field, and a glyph grid. The dialog
/// resolves <see cref="Result"/> with the selected asset.
/// </summary>
public partial class AssetLibraryWindow : Window
{
    /// <summary>
    /// Used only by RunGuardedAsync, which logs the failure context and the exception's type name
    /// but not its message.
    /// </summary>
    private static readonly ILogger<AssetLibraryWindow> Log = AppLogging.CreateLoggerSafe<AssetLibraryWindow>();

    /// <summary>The ListBoxItem.Tag values the section rail can carry.</summary>
    private enum AssetSection
    {
        /// <summary>The project's imported icons and images.</summary>
        Custom,
    }

    /// <summary>
    /// These strings feed the weight combo and are parsed back through PhosphorGlyphs.ParseWeight.
    /// Initialize selects the entry equal to _weight.ToString(), so a name that differs from its
    /// enum member's ToString leaves the combo with no selection.
    /// </summary>
    private static readonly string[] WeightNames = { "Thin", "Light", "Regular", "Bold", "Fill" };

    private const double GlyphIconSize = 26;
    private const double ThumbnailSize = 72;

    /// <summary>
    /// Every PhosphorIcon that GlyphGrid created for the content now shown. RepaintGlyphs retints
    /// this list in place, and Rebuild clears it together with the host children, so icons from a
    /// discarded view are dropped.
    /// </summary>
    private readonly List<PhosphorIcon> _liveGlyphs = new();
    /// <summary>
    /// Settled by whichever comes first, Commit or OnClosed. TrySetResult ignores later attempts,
    /// so closing the window after a pick keeps the pick.
    /// </summary>
    private readonly TaskCompletionSource<AssetPick?> _result = new();

    private readonly TextBox _searchBox;
    private readonly ColorSwatch _swatch;
    private readonly Button _colorButton;
    private readonly ComboBox _weightBox;
    private readonly ListBox _sectionList;
    private readonly ScrollViewer _scroller;
    private readonly StackPanel _contentHost;
    private readonly Button _importButton;
    private readonly Button _cancelButton;

    /// <summary>
    /// Before Initialize runs, the lists are empty and the import source yields null, so Import
    /// does nothing.
    /// </summary>
    private IReadOnlyList<ImageAsset> _icons = Array.Empty<ImageAsset>();
    private IReadOnlyList<ImageAsset> _images = Array.Empty<ImageAsset>();
    private Func<Task<ImageAsset?>> _importFromFile = () => Task.FromResult<ImageAsset?>(null);

    private Color _color;
    private PhosphorWeight _weight = PhosphorWeight.Regular;

    public AssetLibraryWindow()
    {
        InitializeComponent();

        _searchBox = Require<TextBox>("SearchBox");
        _swatch = Require<ColorSwatch>("Swatch");
        _colorButton = Require<Button>("ColorButton");
        _weightBox = Require<ComboBox>("WeightBox");
        _sectionList = Require<ListBox>("SectionList");
        _scroller = Require<ScrollViewer>("Scroller");
        _contentHost = Require<StackPanel>("ContentHost");
        _importButton = Require<Button>("ImportButton");
        _cancelButton = Require<Button>("CancelButton");

        _weightBox.ItemsSource = WeightNames;
        // Non-string selections, such as a cleared selection, are ignored.
        _weightBox.SelectionChanged += (_, _) =>
        {
            if (_weightBox.SelectedItem is string name)
                SetWeight(PhosphorGlyphs.ParseWeight(name));
        };

        _colorButton.Click += OnChangeColorClicked;
        // Cancel settles the result with null and closes the dialog.
        _cancelButton.Click += (_, _) => Commit(null);
        _importButton.Click += OnImportClicked;
        _searchBox.TextChanged += OnSearchTextChanged;
        _sectionList.SelectionChanged += OnSectionSelectionChanged;
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    // ---- Rail / search wiring --------------------------------------------

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e) => Rebuild();

    private void OnSectionSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Picking a rail row means the designer is browsing that section — a
        // search can't sit behind it, or the rail click would read as a no-op.
        ClearSearchTextSilently();
        Rebuild();
    }

    private void ClearSearchTextSilently()
    {
        // The handler is detached so that clearing the text does not trigger a second Rebuild on
        // top of the caller's. The finally block reattaches it even if the setter throws.
        _searchBox.TextChanged -= OnSearchTextChanged;
        try
        {
            _searchBox.Text = string.Empty;
        }
        finally
        {
            _searchBox.TextChanged += OnSearchTextChanged;
        }
    }

    /// <summary>Selects the first rail row without letting SelectionChanged run a <see cref="Rebuild"/> that <see cref="Initialize"/> issues again immediately.</summary>
    private void SelectFirstSectionSilently()
    {
        _sectionList.SelectionChanged -= OnSectionSelectionChanged;
        try
        {
            // Index 0 is the first catalog group when the catalog has any groups. Otherwise it is
            // the Custom assets row.
            _sectionList.SelectedIndex = 0;
        }
        finally
        {
            _sectionList.SelectionChanged += OnSectionSelectionChanged;
        }
    }

    /// <summary>Resolves with the picked asset, or <c>null</c> on cancel/dismiss.</summary>
    public Task<AssetPick?> Result => _result.Task;

    /// <summary>
    /// Lowercase two-digit hex of R, G and B with alpha dropped. For example, R=255, G=128, B=0
    /// gives "#ff8000".
    /// </summary>
    private string ColorHex => $"#{_color.R:x2}{_color.G:x2}{_color.B:x2}";
    /// <summary>
    /// The enum name is used both to select the combo entry and as the weight string in glyph
    /// picks.
    /// </summary>
    private string WeightName => _weight.ToString();

    /// <summary>
    /// Seeds the library with the project's existing image assets, the import
    /// source, and the icon colour/weight the designer is currently using.
    /// </summary>
    public void Initialize(
        IReadOnlyList<ImageAsset> assets,
        Func<Task<ImageAsset?>> importFromFile,
        Color color,
        PhosphorWeight weight)
    {
        // The fields are assigned before the combo is touched. When SelectionChanged echoes the
        // new weight back through SetWeight, it finds the weight unchanged and returns.
        _importFromFile = importFromFile;
        _color = color;
        _weight = weight;

        // Imported glyph SVGs are AssetKind.Icon; some pipelines tag SVGs as
        // generic Image instead, so SVGs count as icons either way.
        _icons = assets.Where(a => a.Kind == AssetKind.Icon || AssetImageSource.IsSvg(a)).ToList();
        _images = assets.Where(a => a.Kind == AssetKind.Image && !AssetImageSource.IsSvg(a)).ToList();

        // Setting SelectedItem raises the combo's SelectionChanged. That event reaches SetWeight,
        // which is a no-op here because _weight already matches.
        _swatch.ColorHex = ColorHex;
        _weightBox.SelectedItem = WeightName;

        // BuildRail reads the split lists for the Custom row's count, so it must come after them.
        // The silent selection is followed by exactly one explicit Rebuild.
        BuildRail();
        SelectFirstSectionSilently();
        Rebuild();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape cancels like the Cancel button. Marking the event handled stops it from routing
        // any further.
        if (e.Key == Key.Escape)
        {
            Commit(null);
            e.Handled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Covers dismissal by the title bar or the system. If Commit already set a pick, this null
        // is ignored.
        _result.TrySetResult(null);
        base.OnClosed(e);
    }

    private void Commit(AssetPick? pick)
    {
        // The result is set before Close so that OnClosed's null cannot win.
        _result.TrySetResult(pick);
        Close();
    }

    // ---- Rail -------------------------------------------------------------

    /// <summary>Curated category sections first, then the custom-assets section.</summary>
    private void BuildRail()
    {
        // One row per catalog group. The group object itself is the row's Tag, and its entry count
        // is the badge.
        foreach (var group in TagGlyphCatalog.AllGroups)
            _sectionList.Items.Add(RailItem(group.RailIcon, group.Title, group.Entries.Count, group));

        // The project's imported icons and images, set apart from the category rows above.
        _sectionList.Items.Add(RailItem("folder-open", "Custom assets", _icons.Count + _images.Count, AssetSection.Custom, new Thickness(0, 14, 0, 1)));
    }

    /// <summary>
    /// Builds a two-column grid: the icon and title take the star column, and the count sits
    /// right-aligned in the auto column. A margin is applied only when one is passed.
    /// </summary>
    private static ListBoxItem RailItem(string icon, string title, int count, object tag, Thickness? margin = null)
    {
        var label = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
        label.Children.Add(new PhosphorIcon { Icon = icon, FontSize = 17, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        label.Children.Add(new TextBlock { Text = title, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });

        var count_ = new TextBlock { Text = count.ToString(), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        count_.Classes.Add("caption");

        var grid = new Avalonia.Controls.Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(label);
        Avalonia.Controls.Grid.SetColumn(count_, 1);
        grid.Children.Add(count_);

        var item = new ListBoxItem { Content = grid, Tag = tag };
        if (margin is Thickness m) item.Margin = m;
        return item;
    }

    // ---- Content ----------------------------------------------------------

    private void Rebuild()
    {
        _contentHost.Children.Clear();
        _liveGlyphs.Clear();
        // Resetting the offset means each rebuilt view starts scrolled to the top.
        _scroller.Offset = default; // land at the top of every section

        var searchText = _searchBox.Text;
        // Whitespace-only text counts as no search. A real term is trimmed before matching, so "
        // moon " searches for "moon".
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            RenderSearch(searchText.Trim());
            return;
        }

        // With no rail row selected, the content stays empty.
        if (_sectionList.SelectedItem is not ListBoxItem item)
            return;

        // Rows are dispatched on their Tag. A tag that matches neither case renders nothing.
        switch (item.Tag)
        {
            case TagGlyphCatalog.GlyphGroup group:
                _contentHost.Children.Add(Section(group.Title, group.Blurb, GlyphGrid(group.Entries)));
                break;
            case AssetSection.Custom:
                _contentHost.Children.Add(Section("Imported icons", "Icon and SVG files you have added to this project.", AssetGrid(_icons, "No icons imported yet. Use “Import” below.")));
                _contentHost.Children.Add(Section("Images", "Pictures you have added to this project.", AssetGrid(_images, "No images imported yet. Use “Import” below.")));
                break;
        }
    }

    /// <summary>The search view: one grid of every matching icon.</summary>
    private void RenderSearch(string term)
    {
        var entries = TagGlyphCatalog.Search(term, 240);
        if (entries.Count == 0)
        {
            _contentHost.Children.Add(Section("No matches", $"Nothing in the Phosphor set is named like “{term}”.", EmptyState("Try a plainer word: “moon”, “door”, “blade”.")));
            return;
        }

        // The heading shows the number of entries Search returned.
        _contentHost.Children.Add(Section($"{entries.Count} matching icons", "Curated icons first, then the rest of the Phosphor set.", GlyphGrid(entries)));
    }

    /// <summary>
    /// Stacks a header-styled title, a wrapping caption and the body with 8 pixels of spacing.
    /// </summary>
    private static Control Section(string title, string blurb, Control body)
    {
        var heading = new TextBlock { Text = title };
        heading.Classes.Add("header-group");
        var caption = new TextBlock { Text = blurb, TextWrapping = TextWrapping.Wrap };
        caption.Classes.Add("caption");

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(heading);
        panel.Children.Add(caption);
        panel.Children.Add(body);
        return panel;
    }

    private static TextBlock EmptyState(string text)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
        block.Classes.Add("empty-state");
        return block;
    }

    /// <summary>The Phosphor glyph grid: one square tile per glyph in the
    /// current colour and weight, with its name as the tooltip.</summary>
    private Control GlyphGrid(IReadOnlyList<TagGlyphCatalog.GlyphEntry> entries)
    {
        // A horizontal WrapPanel flows the tiles onto new rows as the width runs out.
        var grid = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        foreach (var entry in entries)
        {
            var icon = new PhosphorIcon
            {
                Icon = entry.Key,
                FontSize = GlyphIconSize,
                Weight = _weight,
                Foreground = new SolidColorBrush(_color, 1.0),
            };
            // Registering the icon lets later colour or weight changes reach it without a rebuild.
            _liveGlyphs.Add(icon);

            var button = new Button { Content = icon };
            button.Classes.Add("glyph-tile");
            ToolTip.SetTip(button, entry.DisplayName);
            AutomationProperties.SetName(button, entry.DisplayName);

            var key = entry.Key;
            // WeightName and ColorHex are read when the tile is clicked, so the pick carries the
            // colour and weight shown at that moment, not at build time.
            button.Click += (_, _) => Commit(AssetPick.OfGlyph(key, WeightName, ColorHex));
            grid.Children.Add(button);
        }

        return grid;
    }

    private Control AssetGrid(IReadOnlyList<ImageAsset> assets, string emptyText)
    {
        // An empty list shows the hint text instead of an empty grid.
        if (assets.Count == 0)
            return EmptyState(emptyText);

        var grid = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        foreach (var asset in assets)
        {
            // The callback receives the asset as picked and settles the dialog with it.
            var button = AssetThumbnail.Build(
                asset,
                ThumbnailSize,
                picked => Commit(AssetPick.OfAsset(picked)),
                asset.DisplayLabel);
            button.Classes.Add("asset-tile");
            grid.Children.Add(button);
        }
        return grid;
    }

    // ---- Colour + weight --------------------------------------------------

    private async void OnChangeColorClicked(object? sender, RoutedEventArgs e) =>
        await RunGuardedAsync(ChangeColorAsync, "change icon colour");

    /// <summary>Opens the colour picker and retints every glyph already shown
    /// in the dialog.</summary>
    private async Task ChangeColorAsync()
    {
        var picked = await ColorPickerDialog.ShowAsync("Pick icon colour", _color, this);
        // A null from the picker leaves the colour unchanged.
        if (picked is not { } color)
            return;

        _color = color;
        _swatch.ColorHex = ColorHex;
        RepaintGlyphs();
    }

    private void SetWeight(PhosphorWeight weight)
    {
        // Returning early on an unchanged weight skips the repaint and absorbs the combo echo
        // caused by Initialize.
        if (weight == _weight)
            return;

        _weight = weight;
        RepaintGlyphs();
    }

    private void RepaintGlyphs()
    {
        // A single brush is shared by every glyph, unlike GlyphGrid, which creates one brush per
        // icon.
        var brush = new SolidColorBrush(_color, 1.0);
        foreach (var icon in _liveGlyphs)
        {
            icon.Foreground = brush;
            icon.Weight = _weight;
        }
    }

    // ---- Import -----------------------------------------------------------

    private async void OnImportClicked(object? sender, RoutedEventArgs e) =>
        await RunGuardedAsync(async () =>
        {
            var imported = await _importFromFile();
            // A null import leaves the dialog open on its current view.
            if (imported is not null)
                Commit(AssetPick.OfAsset(imported));
        }, "import asset");

    /// <summary>Runs an async handler body behind one catch: a mid-run throw
    /// logs and surfaces a notice instead of vanishing into the dispatcher.</summary>
    private async Task RunGuardedAsync(Func<Task> action, string failureContext)
    {
        // A failure is logged and reported with a warning notice. If the notice itself throws,
        // that is only logged, so no exception escapes into the async void handlers.
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Log.LogError("Asset library {FailureContext} failed ({ExceptionType})", failureContext, ex.GetType().Name);
            try
            {
                await MessageDialog.NoticeAsync(this, "Something went wrong", $"Couldn't {failureContext}. Try again.", MessageTone.Warning);
            }
            catch (Exception reportEx)
            {
                Log.LogError("Asset library failure dialog could not be shown ({ExceptionType})", reportEx.GetType().Name);
            }
        }
    }

    // ---- Helper -----------------------------------------------------------

    private T Require<T>(string name) where T : Control =>
        this.FindControl<T>(name)
        ?? throw new InvalidOperationException($"{name} was not found in AssetLibraryWindow.");
}
